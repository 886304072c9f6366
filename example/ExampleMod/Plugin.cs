using System.Collections.Generic;
using AGD.ModAPI;
using AGDKit;
using UnityEngine;

namespace ExampleMod
{
    // The kit's example mod: registers one placeable, a glowing beacon that spins and bobs, that a
    // map pack can place by its id "ExampleMod:beacon" (map-editor arg "spin", degrees per second).
    public class Plugin : IModPlugin
    {
        public void OnLoad(IModContext context)
        {
            Kit.Init(context);
            MapPlaceables.Register("beacon", Beacon);
        }

        public void OnUnload()
        {
            Kit.Shutdown();
        }

        static GameObject Beacon(Vector3 at, Quaternion rot, Dictionary<string, string> args)
        {
            GameObject go = new GameObject("Beacon");
            go.transform.position = at;
            go.transform.rotation = rot;
            go.AddComponent<FishNet.Object.NetworkObject>();
            go.AddComponent<Spin>().Speed = MapPlaceables.Arg(args, "spin", 90f);
            // the lamp: a box that bobs and glows, with a point light
            GameObject lamp = new GameObject("Lamp");
            lamp.transform.SetParent(go.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 1f, 0f);
            lamp.AddComponent<MeshRenderer>().sharedMaterial = Models.Material(Color.yellow);
            lamp.AddComponent<Bob>().Amplitude = 0.2f;
            lamp.AddComponent<Glow>().Color = Color.yellow;
            Lights.Point(lamp.transform, Color.yellow);
            FishNet.InstanceFinder.ServerManager.Spawn(go);
            return go;
        }
    }
}

using System.Linq;
using AGDKit;
using Character;
using FishNet;
using KinematicCharacterController;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // Puts characters who fall into the map back on their feet:
    //   "dunk": { "to": [x, y, z], "y": -5 }
    // "to" is where they come back, "y" (default 0) the level below which a character counts as
    // dunked.
    internal static class Dunk
    {
        public static string Build(Scene scene, JObject o)
        {
            JArray to = o["to"] as JArray;
            if (to == null || to.Count != 3 || to.Any(t => t.Type != JTokenType.Float && t.Type != JTokenType.Integer))
                return "dunk: 'to' needs three numbers";
            Vector3 back = new Vector3((float)to[0], (float)to[1], (float)to[2]);
            float y = o["y"] != null ? (float)o["y"] : 0f;
            // The driver goes into the map's scene, so it unloads with the map.
            GameObject go = new GameObject("AGD_MapKitDunk");
            SceneManager.MoveGameObjectToScene(go, scene);
            DunkDriver d = go.AddComponent<DunkDriver>();
            d.Below = y;
            d.To = back;
            return "dunk: below y " + y.ToString("0.0") + ", back to " + back;
        }
    }

    // Four times a second, on the server only, brings back every living character below the
    // level.
    internal class DunkDriver : MonoBehaviour
    {
        public float Below;
        public Vector3 To;
        /// <summary>Characters brought back, by every driver.</summary>
        public static int Dunked;
        float _next;

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            if (!InstanceFinder.IsServerStarted) return;
            foreach (CoreCharacterController c in FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None))
            {
                if (c == null || !c.IsAlive) continue;
                RagdollController r = c.RagdollController;
                bool ragdoll = r != null && r.IsRagdoll;
                // A ragdoll has left the character's transform behind, so its root body tells
                // where it is.
                Vector3 pos = ragdoll && r.RootRigidbody != null ? r.RootRigidbody.position : c.transform.position;
                if (pos.y >= Below) continue;
                if (ragdoll) r.SetRagdoll(false, null);
                // The motor would put a moved transform back, so it is moved through the motor.
                KinematicCharacterMotor motor = c.GetComponent<KinematicCharacterMotor>();
                if (motor != null) motor.SetPosition(To);
                else c.transform.position = To;
                Dunked++;
                Kit.Log("dunk: " + c.name + " back to " + To);
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FishNet;
using Game;
using Items;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // The "racks" section: spots where the game's item drop pedestal keeps putting down
    // one named item, the first after `first` seconds and the next `every`
    // seconds after the last one was taken
    internal static class Rack
    {
        public static string Build(Scene scene, JObject o)
        {
            var at = o["at"] as JArray;
            // With no spots, no object or driver is created at all.
            if (at == null || at.Count == 0) return "racks: no 'at'";
            var go = new GameObject("AGD_MapKitRacks");
            SceneManager.MoveGameObjectToScene(go, scene);
            var d = go.AddComponent<RackDriver>();
            // A missing item gives an empty name. Find turns that into no item, and the racks turn
            // themselves off on the first server check.
            d.ItemName = o["item"] != null ? (string)o["item"] : "";
            d.First = o["first"] != null ? (float)o["first"] : 4f;
            // Every is clamped to at least 1 s. First is not clamped, so a zero or negative first
            // drops on the first check.
            d.Every = o["every"] != null ? Mathf.Max(1f, (float)o["every"]) : 12f;
            foreach (var a in at)
            {
                var p = a as JArray;
                // Entries that are not three-element arrays are skipped without a warning.
                if (p != null && p.Count == 3)
                    d.Spots.Add(new Vector3((float)p[0], (float)p[1], (float)p[2]));
            }
            return "racks: " + d.Spots.Count + " x " + d.ItemName + ", first " + d.First + " s, then " + d.Every + " s after each pickup";
        }
    }

    // The racks' driver: on the server it drops a pedestal on each spot when
    // its time comes and waits until that pedestal is gone before counting
    // down to the next
    internal class RackDriver : MonoBehaviour
    {
        public readonly List<Vector3> Spots = new List<Vector3>();
        public string ItemName;
        public float First;
        public float Every;
        // how many pedestals were dropped
        public static int Drops;
        /// <summary>
        /// Drops is static, so it counts the drops of every driver together.
        /// </summary>
        private Item _item;
        private bool _looked;
        private bool _failed;
        private readonly List<Spot> _spots = new List<Spot>();
        private float _tick;

        private class Spot { public Vector3 At; public GameObject Ped; public bool Had; public float Next; }

        private void Start()
        {
            // Every spot's first drop is due First seconds after this driver starts.
            foreach (var at in this.Spots)
                this._spots.Add(new Spot { At = at, Next = Time.time + this.First });
        }

        private void Update()
        {
            // Clients never drop anything. Once _failed is set it stays set, and this driver does
            // nothing more.
            if (!InstanceFinder.IsServerStarted || _failed) return; // the host drops the pickups
            if (Time.time < this._tick) return;
            this._tick = Time.time + 0.25f;
            if (!_looked)
            {
                _looked = true;
                // The item is looked up only once. A failed lookup turns off every spot for good.
                _item = Find(this.ItemName);
                if (_item == null) { _failed = true; AGDKit.Kit.Warn("racks: no item '" + this.ItemName + "' (its mod is not installed?): no racks"); return; }
            }
            try
            {
                foreach (var s in this._spots)
                {
                    // Unity's null check is used here, so a pedestal that was destroyed or taken
                    // reads as null.
                    if (s.Ped != null) continue; // the last pedestal is still there
                    // The wait restarts from the first check that sees the pedestal gone. With
                    // every 12 and the loss seen at t=50, the next drop is at t=62.
                    if (s.Had) { s.Had = false; s.Next = Time.time + this.Every; }
                    if (Time.time < s.Next) continue;
                    // A failed drop is retried Every seconds later.
                    s.Ped = Drop(s.At, _item);
                    s.Had = s.Ped != null;
                    if (s.Had) { RackDriver.Drops++; }
                    else s.Next = Time.time + this.Every;
                }
            }
            catch (Exception e)
            {
                // Any exception stops every spot of this driver for good.
                _failed = true;
                AGDKit.Kit.Error("racks: " + e);
            }
        }

        private static Item Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Item item = null;
            // Errors from the kit lookup are ignored. The fallback takes any loaded Item whose
            // asset name matches exactly.
            try { item = AGDKit.Kit.FindItem(name); } catch { }
            if (item != null) return item;
            foreach (var i in Resources.FindObjectsOfTypeAll<Item>())
                if (i != null && i.name == name) return i;
            return null;
        }

        // Puts the spawn manager's pedestal prefab on the ground under pos with
        // the item on it, spawns it on the network and lists it with the
        // manager's spawned items
        private static GameObject Drop(Vector3 pos, Item item)
        {
            var manager = ItemSpawnManager.Instance;
            // With no manager or prefab, Drop returns null and the spot retries later.
            if (manager == null || manager.itemDropPrefab == null) return null;
            // The ray starts half a metre above the spot and reaches 10 m down, so it finds ground
            // up to 9.5 m below the spot. On a miss, the spot itself is used.
            var rayStart = pos + Vector3.up * 0.5f;
            var at = pos;
            RaycastHit hit;
            if (Physics.Raycast(rayStart, Vector3.down, out hit, 10f, manager.groundMask, QueryTriggerInteraction.Ignore))
                at = hit.point;
            var go = UnityEngine.Object.Instantiate(manager.itemDropPrefab, at, Quaternion.identity);
            var ped = go.GetComponent<ItemDropPedestal>();
            if (ped == null) { UnityEngine.Object.Destroy(go); AGDKit.Kit.Warn("racks: itemDropPrefab has no ItemDropPedestal"); return null; }
            ped.item = item;
            AGDKit.Reflect.Set(ped, "itemSpawnManager", manager);
            // If spawning throws, the instance is destroyed and the exception goes on to Update,
            // which turns the racks off.
            try { InstanceFinder.ServerManager.Spawn(go); }
            catch { UnityEngine.Object.Destroy(go); throw; }
            var live = AGDKit.Reflect.Get<List<GameObject>>(manager, "_spawnedItems");
            // The pedestal is added to the manager's list only if that field could be read.
            if (live != null) live.Add(go);
            // The coroutine runs on the manager, not on this driver.
            manager.StartCoroutine(Activate(go));
            return go;
        }

        private static IEnumerator Activate(GameObject go)
        {
            // fires the spawn manager's Activate trigger on the pedestal a
            // second and a half after it was dropped
            yield return new WaitForSeconds(1.5f);
            // The pedestal can be taken or destroyed during the wait.
            if (go == null) yield break;
            var a = go.GetComponent<Animator>();
            var f = typeof(ItemSpawnManager).GetField("Activate",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The trigger id is read from a static field on the manager type. If the field or the
            // Animator is missing, nothing fires.
            if (a != null && f != null) a.SetTrigger((int)f.GetValue(null));
        }
    }
}

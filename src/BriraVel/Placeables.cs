/*
 * Turns a map's JSON list of placed objects into entries held by a runner component, which then
 * spawns and removes them on the server in step with the dispute round. Build parses each object
 * into an Entry on a PlaceablesRunner added to a new GameObject in the map's scene, and reports
 * ids no mod registered. The runner checks four times a second: when a round is in progress it
 * spawns each entry once, notices when one is gone and respawns it after its delay. When the round
 * ends it despawns everything and resets each entry, so the next round starts fresh.
 */
using System.Collections.Generic;
using System.Globalization;
using FishNet;
using FishNet.Object;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // A map's placed objects: its "placeables" section lists mod object ids with a
    // position, a yaw, optional args and an optional respawn time
    internal static class Placeables
    {
        // One entry per listed object, each with its own optional respawn.
        // Ids that no mod registered are named in the returned summary
        public static string Build(Scene scene, JArray list)
        {
            var go = new GameObject("AGD_MapKitPlaceables");
            // Living in the map's scene ties the runner to that scene, and its OnDestroy despawns
            // whatever is still live.
            SceneManager.MoveGameObjectToScene(go, scene);
            var runner = go.AddComponent<PlaceablesRunner>();
            var missing = new List<string>();
            foreach (var token in list)
            {
                var o = token as JObject;
                // Tokens that are not objects or lack an id are dropped silently and are not
                // counted.
                if (o == null || (string)o["id"] == null) continue;
                var entry = new PlaceablesRunner.Entry();
                entry.Id = (string)o["id"];
                entry.Pos = new Vector3(F(o, "x"), F(o, "y"), F(o, "z"));
                entry.Rot = Quaternion.Euler(0f, F(o, "yaw"), 0f);
                // A missing, non-numeric or negative respawn becomes 0, meaning never respawn.
                entry.Respawn = Mathf.Max(0f, F(o, "respawn"));
                var args = o["args"] as JObject;
                if (args != null)
                    foreach (var p in args.Properties())
                        entry.Args[p.Name] = p.Value.Type == JTokenType.Float || p.Value.Type == JTokenType.Integer
                            ? ((double)p.Value).ToString(CultureInfo.InvariantCulture)
                            : p.Value.ToString();
                runner.Entries.Add(entry);
                // Unregistered ids are still kept as entries; Spawn marks them Failed on the first
                // try.
                if (!AGDKit.MapPlaceables.Has(entry.Id) && !missing.Contains(entry.Id))
                    missing.Add(entry.Id);
            }
            return runner.Entries.Count + " placeables"
                + (missing.Count > 0 ? " (no mod registered " + string.Join(", ", missing.ToArray()) + ": skipped, is that mod installed?)" : "");
        }
        private static float F(JObject j, string k)
        {
            var t = j[k];
            // Only numeric tokens are read, so a quoted value such as "x": "5" yields 0.
            return t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? (float)t : 0f;
        }
    }

    // Spawns every entry when a dispute is in progress, respawns the ones that
    // are gone after their own delay, and despawns them all when it ends
    public class PlaceablesRunner : MonoBehaviour
    {
        public class Entry
        {
            public string Id;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Respawn; // seconds after the last one is gone, 0 = never
            public Dictionary<string, string> Args = new Dictionary<string, string>();
            public GameObject Live;
            /// <summary>
            /// Started says whether this round's first spawn was done; Failed stays set for the
            /// runner's lifetime.
            /// </summary>
            public bool Started;
            public bool Failed;
            public float DueAt = -1f; // when the next one is due, -1 = not counting
        }
        public readonly List<Entry> Entries = new List<Entry>();
        private float _nextCheck;
        private bool _wasPlaying;

        private void Update()
        {
            // The throttle runs before the server check, so clients also return early; only the
            // server spawns.
            if (Time.time < this._nextCheck) return;
            this._nextCheck = Time.time + 0.25f;
            if (!InstanceFinder.IsServerStarted) return;
            var dispute = Core.DisputeManager.Instance;
            var playing = dispute != null
                && dispute.StateMachine.CurrentState == Core.DisputeRoundState.DisputeInProgress;
            if (!playing)
            {
                // The cleanup runs once, on the change from playing to not playing.
                if (this._wasPlaying)
                {
                    this._wasPlaying = false;
                    this.DespawnAll();
                    foreach (var entry in this.Entries)
                    {
                        // Clearing Started makes the next round spawn every non-failed entry again
                        // at once.
                        entry.Started = false;
                        entry.DueAt = -1f;
                    }
                }
                return;
            }
            this._wasPlaying = true;
            foreach (var entry in this.Entries)
            {
                if (entry.Failed) continue;
                if (!entry.Started)
                {
                    entry.Started = true;
                    this.Spawn(entry);
                    continue;
                }
                // Alive also treats a despawned NetworkObject as gone even if its GameObject
                // remains.
                if (PlaceablesRunner.Alive(entry.Live)) continue;
                entry.Live = null;
                if (entry.Respawn <= 0f) continue;
                // The delay counts from when the loss is noticed: gone seen at t=50 with respawn
                // 10 gives DueAt 60, spawned at the first check from 60 on.
                if (entry.DueAt < 0f) entry.DueAt = Time.time + entry.Respawn;
                else if (Time.time >= entry.DueAt) { entry.DueAt = -1f; this.Spawn(entry); }
            }
        }

        private void Spawn(Entry entry)
        {
            if (!AGDKit.MapPlaceables.Has(entry.Id)) { entry.Failed = true; AGDKit.Kit.Warn("placeable " + entry.Id + " at " + entry.Pos + ": no mod registered it, skipped"); return; }
            entry.Live = AGDKit.MapPlaceables.Spawn(entry.Id, entry.Pos, entry.Rot, entry.Args);
            // A spawner that returns null also fails the entry, so it is never retried.
            if (entry.Live == null) { entry.Failed = true; AGDKit.Kit.Warn("placeable " + entry.Id + " at " + entry.Pos + ": its spawner returned nothing"); return; }
            AGDKit.Kit.Log("placeable " + entry.Id + " spawned at " + entry.Pos + (entry.Respawn > 0f ? ", respawns " + entry.Respawn + " s after it is gone" : ""));
        }
        private static bool Alive(GameObject go)
            => go != null && (go.GetComponent<NetworkObject>() == null || go.GetComponent<NetworkObject>().IsSpawned);

        private void OnDestroy() => this.DespawnAll();
        private void DespawnAll()
        {
            // On a client nothing is removed and Live is left set.
            if (!InstanceFinder.IsServerStarted) return;
            foreach (var entry in this.Entries)
            {
                if (entry.Live == null) continue;
                var no = entry.Live.GetComponent<NetworkObject>();
                // A despawn that throws is ignored, so the remaining entries still get despawned.
                // One without a NetworkObject is destroyed. Live is cleared either way.
                try { if (no != null && no.IsSpawned) InstanceFinder.ServerManager.Despawn(no); else if (no == null) Destroy(entry.Live); } catch { }
                entry.Live = null;
            }
        }
    }
}

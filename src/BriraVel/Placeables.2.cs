/*
 * Reads a JSON list of placeables into Entry records held by a PlaceablesRunner, and returns a
 * one-line summary. The runner sits on a new object moved into the given scene. It checks four
 * times a second, and only where the fishnet server is started. While the dispute round is Playing
 * it spawns each entry once, then respawns any whose object is gone after that entry's Respawn
 * delay. When play stops it despawns everything and resets the per-round state. An entry marked
 * Failed stays skipped for the runner's whole life, because the reset leaves Failed untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AGDKit;
using Core;
using FishNet;
using FishNet.Managing.Server;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    internal static class Placeables
    {
        public static string Build(Scene scene, JArray list)
        {
            // Placing the runner in the map scene ties it to that scene, so its OnDestroy clears
            // whatever it spawned.
            GameObject go = new GameObject("AGD_MapKitPlaceables");
            SceneManager.MoveGameObjectToScene(go, scene);
            PlaceablesRunner runner = go.AddComponent<PlaceablesRunner>();
            List<string> missing = new List<string>();
            foreach (JToken t in list)
            {
                JObject o = t as JObject;
                // Tokens that are not objects, or that have no id, are dropped silently and left
                // out of the count.
                if (o == null || (string)o["id"] == null) continue;
                PlaceablesRunner.Entry e = new PlaceablesRunner.Entry();
                e.Id = (string)o["id"];
                // Missing or non-numeric coordinates become 0 through F.
                e.Pos = new Vector3(F(o, "x"), F(o, "y"), F(o, "z"));
                e.Rot = Quaternion.Euler(0f, F(o, "yaw"), 0f);
                // A negative respawn is clamped to 0, which Update treats as never respawn.
                e.Respawn = Mathf.Max(0f, F(o, "respawn"));
                JObject args = o["args"] as JObject;
                // Numbers are written with invariant culture, so 2.5 becomes "2.5" on any locale.
                // Other values use the token's ToString.
                if (args != null) foreach (JProperty p in args.Properties())
                    e.Args[p.Name] = (p.Value.Type == JTokenType.Float || p.Value.Type == JTokenType.Integer)
                        ? ((double)p.Value).ToString(CultureInfo.InvariantCulture) : p.Value.ToString();
                runner.Entries.Add(e);
                // An unregistered id is still kept as an entry, and Spawn later marks it Failed.
                // Each missing id is listed only once.
                if (!MapPlaceables.Has(e.Id) && !missing.Contains(e.Id)) missing.Add(e.Id);
            }
            // For example, three entries where one has the unregistered id "lamp" give "3
            // placeables (no mod registered lamp: skipped, is that mod installed?)".
            return runner.Entries.Count + " placeables" + (missing.Count > 0
                ? " (no mod registered " + string.Join(", ", missing.ToArray()) + ": skipped, is that mod installed?)" : "");
        }

        /// <summary>
        /// Gives 0 for an absent key and for non-numeric tokens, including a string such as "5".
        /// </summary>
        private static float F(JObject j, string k)
        {
            JToken t = j[k];
            return t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? (float)t : 0f;
        }
    }

    /// <summary>Spawns the placeables during a round and despawns them between rounds, on
    /// whichever side runs fishnet.</summary>
    public class PlaceablesRunner : MonoBehaviour
    {
        /// <summary>
        /// Holds the config read by Build plus runtime state. Started means spawned this round, and
        /// DueAt -1 means no respawn countdown is running.
        /// </summary>
        public class Entry
        {
            public string Id;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Respawn;
            public Dictionary<string, string> Args = new Dictionary<string, string>();
            public GameObject Live;
            public bool Started;
            public bool Failed;
            public float DueAt = -1f;
        }
        public readonly List<Entry> Entries = new List<Entry>();

        private float _nextCheck;
        private bool _wasPlaying;

        private void Update()
        {
            // Throttles the checks to one every 0.25 s of game time.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.25f;
            if (!InstanceFinder.IsServerStarted) return; // the host's server does the spawning

            DisputeManager dm = DisputeManager.Instance;
            // A missing DisputeManager counts as not playing.
            bool playing = dm != null && dm.StateMachine.CurrentState == DisputeRoundState.Playing;
            if (!playing)
            {
                // The despawn runs once, on the change from playing to not playing.
                if (_wasPlaying)
                {
                    _wasPlaying = false;
                    DespawnAll();
                    // fresh countdown for the next round
                    foreach (Entry e in Entries) { e.Started = false; e.DueAt = -1f; }
                }
                return;
            }
            _wasPlaying = true;

            foreach (Entry e in Entries)
            {
                if (e.Failed) continue;
                if (!e.Started)
                {
                    e.Started = true;
                    Spawn(e);
                    continue;
                }
                // still there, or counting down to its next one?
                if (Alive(e.Live)) continue;
                e.Live = null;
                if (e.Respawn <= 0f) continue;
                // The countdown starts on the first check that finds the object gone. For example,
                // Respawn 10 noticed at t=50 gives DueAt 60, and the spawn happens at the first
                // check at or after 60.
                if (e.DueAt < 0f) e.DueAt = Time.time + e.Respawn;
                else if (Time.time >= e.DueAt) { e.DueAt = -1f; Spawn(e); }
            }
        }

        private void Spawn(Entry e)
        {
            if (!MapPlaceables.Has(e.Id))
            {
                e.Failed = true;
                Kit.Warn("placeable " + e.Id + " at " + e.Pos + ": no mod registered it, skipped");
                return;
            }
            e.Live = MapPlaceables.Spawn(e.Id, e.Pos, e.Rot, e.Args);
            if (e.Live == null)
            {
                e.Failed = true;
                Kit.Warn("placeable " + e.Id + " at " + e.Pos + ": its spawner returned nothing");
                return;
            }
            Kit.Log("placeable " + e.Id + " spawned at " + e.Pos
                + (e.Respawn > 0f ? ", respawns " + e.Respawn + " s after it is gone" : ""));
        }

        private static bool Alive(GameObject go)
        {
            if (go == null) return false;
            var no = go.GetComponent<FishNet.Object.NetworkObject>();
            // An object without a NetworkObject always counts as alive, so it is never respawned.
            return no == null || no.IsSpawned;   // no network object: nothing to watch, let it stand
        }

        private void OnDestroy() { DespawnAll(); }

        private void DespawnAll()
        {
            // On a non-server side this returns early and leaves the Live references in place.
            if (!InstanceFinder.IsServerStarted) return;
            foreach (Entry e in Entries)
            {
                if (e.Live == null) continue;
                var no = e.Live.GetComponent<FishNet.Object.NetworkObject>();
                // Despawn errors are swallowed so one bad object does not stop the others from
                // being cleared. One without a network object is destroyed.
                try { if (no != null && no.IsSpawned) InstanceFinder.ServerManager.Despawn(no); else if (no == null) Destroy(e.Live); }
                catch (Exception) { }
                e.Live = null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGD.ModAPI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriraVel.Tests
{
    /// <summary>
    /// The tests' one frame-stepping helper: a clean engine, the log as it comes, a mod folder of its own
    /// under a temp "mods" folder, and Step to run frames. Disposing shuts the kit down and resets the engine.
    /// </summary>
    public sealed class World : IDisposable
    {
        public readonly List<string> Log = new List<string>();
        public readonly string Mods, ModDir;

        public World()
        {
            EngineLoop.Reset();
            // The zones' shared character list is refreshed on the game clock, which Reset restarts.
            typeof(StatusZone).GetField("_chars", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // So is the movers' rider list.
            typeof(MoverDriver).GetField("_ridersAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -99f);
            Mods = Path.Combine(Path.GetTempPath(), "briravel-" + Guid.NewGuid().ToString("N"), "mods");
            ModDir = Path.Combine(Mods, "BriraVel");
            Directory.CreateDirectory(ModDir);
            Application.logMessageReceived += OnLog;
        }

        void OnLog(string condition, string stackTrace, LogType type) { Log.Add(type + ": " + condition); }

        public IModContext Context(IModNetwork network = null, IDictionary<string, Character.StatusEffectDefinition> effects = null)
        {
            return new ModContext("BriraVel", ModDir, network, effects);
        }

        /// <summary>The kit set up for the mod, as Plugin.OnLoad does first.</summary>
        public World Kit(IModNetwork network = null, IDictionary<string, Character.StatusEffectDefinition> effects = null)
        {
            AGDKit.Kit.Init(Context(network, effects));
            return this;
        }

        /// <summary>A loaded, active scene for a test map; new objects land in it.</summary>
        public Scene Map(string name = "TestMap")
        {
            Scene s = SceneManager.CreateScene(name);
            SceneManager.SetActiveScene(s);
            return s;
        }

        /// <summary>An object with a box collider (a floor, a wall, a marker).</summary>
        public GameObject Box(string name, Vector3 at, Vector3 size, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>The network manager with the server started as host.</summary>
        public FishNet.Managing.NetworkManager Server()
        {
            var nm = new GameObject("NetworkManager").AddComponent<FishNet.Managing.NetworkManager>();
            nm.ServerManager.StartConnection();
            return nm;
        }

        /// <summary>The local player's character (owned by client 0).</summary>
        public Character.CoreCharacterController Player(Vector3 at, string name = "Player")
        {
            return Character.CoreCharacterController.Create(name, at, 0, true);
        }

        /// <summary>Writes the pack's mapkit/&lt;scene&gt;.json (single quotes are fine) and applies it as a pack map's load does.</summary>
        public void Apply(Scene scene, string mapkitJson)
        {
            string pack = Path.Combine(Mods, "Pack");
            Directory.CreateDirectory(Path.Combine(pack, "mapkit"));
            File.WriteAllText(Path.Combine(pack, "mapkit", scene.name + ".json"), mapkitJson);
            Overlay.Apply(scene, pack, "test: ");
        }

        /// <summary>Writes a content pack mods/&lt;folder&gt;: mod.json, maps.json and, when given, the bundle
        /// &lt;folder&gt;.bundle (single quotes are fine). Returns the pack's folder.</summary>
        public string Pack(string folder, string maps, string bundle = null, string mod = "{}")
        {
            string dir = Path.Combine(Mods, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "mod.json"), mod);
            File.WriteAllText(Path.Combine(dir, "maps.json"), maps);
            if (bundle != null) File.WriteAllText(Path.Combine(dir, folder + ".bundle"), bundle);
            return dir;
        }

        /// <summary>Runs frames for that many seconds.</summary>
        public void Step(float seconds) { EngineLoop.Run(seconds); }

        public bool Logged(string part) { return Log.Any(l => l.Contains(part)); }

        public void Dispose()
        {
            if (AGDKit.Kit.Context != null) AGDKit.Kit.Shutdown();
            EngineLoop.Reset();
            Application.logMessageReceived -= OnLog;
            try { Directory.Delete(Path.GetDirectoryName(Mods), true); } catch (IOException) { }
        }
    }
}

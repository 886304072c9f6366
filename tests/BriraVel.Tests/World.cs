using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGD.ModAPI;
using UnityEngine;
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

using System;
using System.Collections.Generic;
using System.IO;
using AGD.ModAPI;
using UnityEngine;

namespace AGDKit
{
    // The kit's state for the mod that compiles it in: the game's context, a host object that
    // lives across scene loads, the log, and the hooks that run when the mod is unloaded.
    public static class Kit
    {
        static readonly List<Action> _shutdown = new List<Action>();
        static Core.GameDesignData _design;

        public static IModContext Context { get; private set; }
        public static string ModId { get { return Context != null ? Context.ModId : null; } }
        /// <summary>The mod's folder.</summary>
        public static string Root { get { return Context != null ? Context.ModDirectory : null; } }
        /// <summary>Named after the mod and kept across scene loads; coroutines and drivers can live here.</summary>
        public static GameObject Host { get; private set; }
        /// <summary>
        /// An inactive child of Host. Prefab copies placed under it never run, so they serve as
        /// templates to instantiate from.
        /// </summary>
        public static Transform Templates { get; private set; }

        public static void Init(IModContext context)
        {
            Context = context;
            Host = new GameObject(context.ModId);
            UnityEngine.Object.DontDestroyOnLoad(Host);
            GameObject t = new GameObject("Templates");
            t.SetActive(false);
            t.transform.SetParent(Host.transform, false);
            Templates = t.transform;
        }

        public static void Log(string message) { Debug.Log("[" + ModId + "] " + message); }
        public static void Warn(string message) { Debug.LogWarning("[" + ModId + "] " + message); }
        public static void Error(string message) { Debug.LogError("[" + ModId + "] " + message); }

        // Runs a step of the mod's setup; a failure is logged and goes no further.
        public static void Try(string what, Action body)
        {
            try { body(); }
            catch (Exception e) { Error(what + " failed: " + e); }
        }

        /// <summary>
        /// The full path of a file in the mod's folder. '/' in the relative path works on every
        /// OS.
        /// </summary>
        public static string Asset(string relative)
        {
            return Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        public static void OnShutdown(Action hook) { _shutdown.Add(hook); }

        // Runs the hooks newest first, each on its own so one failure does not stop the rest,
        // then drops the host and the context.
        public static void Shutdown()
        {
            for (int i = _shutdown.Count - 1; i >= 0; i--)
            {
                try { _shutdown[i](); }
                catch (Exception e) { Error("shutdown hook failed: " + e); }
            }
            _shutdown.Clear();
            if (Host != null) UnityEngine.Object.Destroy(Host);
            Host = null;
            Templates = null;
            Context = null;
            _design = null;
        }

        /// <summary>The game's design data (maps and items), or null when the game has none loaded.</summary>
        public static Core.GameDesignData Design
        {
            get
            {
                // Cached once found; a destroyed one reads as null and is looked up again.
                if (_design == null)
                {
                    Core.GameDesignData[] all = Resources.FindObjectsOfTypeAll<Core.GameDesignData>();
                    _design = all.Length > 0 ? all[0] : null;
                }
                return _design;
            }
        }

        // The game's item of that name, ignoring case, or null.
        public static Items.Item FindItem(string name)
        {
            Core.GameDesignData d = Design;
            if (d == null || d.items == null) return null;
            foreach (Items.Item it in d.items)
                if (it != null && string.Equals(it.name, name, StringComparison.OrdinalIgnoreCase)) return it;
            return null;
        }
    }
}

/*
 * Loads AssetBundles by path relative to the mod's assets and hands out typed lookups on them.
 * Load caches each bundle under its relative path. Before loading from disk it reuses a bundle
 * already loaded in the game under the same lower-cased file name. It returns a BundleRef that may
 * wrap null, so every getter degrades to returning null after the load warning. Prefab
 * instantiates a bundle prefab under Kit.Templates and passes every renderer material slot through
 * FixMaterial. That step keeps the bundle's materials, converts built-in-shader ones to URP/Lit,
 * or reattaches another material to the runtime's own shader of the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AGDKit
{
    // AssetBundles from the mod folder, loaded once each and unloaded at shutdown.
    public static class Bundles
    {
        static readonly Dictionary<string, AssetBundle> _loaded = new Dictionary<string, AssetBundle>();

        public static BundleRef Load(string relative)
        {
            AssetBundle b;
            // A cached bundle that Unity has since destroyed compares equal to null, so it is
            // looked up and loaded again rather than returned dead.
            if (!_loaded.TryGetValue(relative, out b) || b == null)
            {
                string path = Kit.Asset(relative);
                if (!File.Exists(path)) { Kit.Warn("missing bundle " + path); return new BundleRef(null); }
                // If the game already has that bundle loaded it holds the same assets; reuse
                // it rather than loading a second copy.
                string want = Path.GetFileName(path).ToLowerInvariant();
                // Array.Find yields null when no loaded bundle has that name, which falls through
                // to LoadFromFile.
                b = Array.Find(AssetBundle.GetAllLoadedAssetBundles(), x => x.name == want) ?? AssetBundle.LoadFromFile(path);
                if (b == null) { Kit.Warn("could not load bundle " + path + " (built with a different Unity version?)"); return new BundleRef(null); }
                // The cleanup is registered only while the cache is empty, so one callback serves
                // all bundles; after it clears the cache, the next load registers a fresh one.
                if (_loaded.Count == 0) Kit.OnShutdown(() => { foreach (AssetBundle x in _loaded.Values) if (x != null) x.Unload(false); _loaded.Clear(); });
                _loaded[relative] = b;
            }
            // Each call wraps the same cached bundle in a new BundleRef.
            return new BundleRef(b);
        }
    }

    public class BundleRef
    {
        public readonly AssetBundle Bundle;
        public BundleRef(AssetBundle b) { Bundle = b; }

        public T Asset<T>(string name) where T : UnityEngine.Object
        {
            // A null bundle means the load already warned, so lookups return null quietly.
            if (Bundle == null) return null;
            T a = Bundle.LoadAsset<T>(name);
            // Listing the bundle's asset names in the warning shows the names actually available
            // when a lookup misses.
            if (a == null) Kit.Warn("bundle " + Bundle.name + " has no " + typeof(T).Name + " '" + name + "'. Contains: " + string.Join(", ", Bundle.GetAllAssetNames()));
            return a;
        }

        public GameObject Prefab(string name)
        {
            GameObject p = Asset<GameObject>(name);
            if (p == null) return null;
            // The copy is renamed to the requested name, which drops the "(Clone)" suffix Unity
            // adds.
            GameObject go = UnityEngine.Object.Instantiate(p, Kit.Templates);
            go.name = name;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the swaps to take effect.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = FixMaterial(mats[i]);
                r.sharedMaterials = mats;
            }
            return go;
        }

        // The game is URP (_BaseColor / _BaseMap); bundle materials on built-in shaders
        // (Standard / Legacy / Mobile / Autodesk) draw magenta, so they are rebuilt as URP/Lit.
        // Any other shader is swapped for the game's own copy when that is supported.
        public static Material FixMaterial(Material m)
        {
            if (m == null || m.shader == null) return m;
            Shader supported = Shader.Find(m.shader.name);
            bool builtin = m.shader.name == "Standard"
                    || m.shader.name.StartsWith("Standard (")
                    || m.shader.name.StartsWith("Legacy Shaders/")
                    || m.shader.name.StartsWith("Mobile/")
                    || m.shader.name.StartsWith("Autodesk");
            // A non-built-in shader that the runtime has and supports is reattached, and the same
            // material is returned, modified in place.
            if (!builtin && supported != null && supported.isSupported) { m.shader = supported; return m; }

            // Each property is read from its URP name first, then its built-in name, then a
            // default: white, no texture, metallic 0, smoothness 0.3, and black emission unless
            // _EMISSION is on.
            Color baseC = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor")
                        : (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white);
            Texture albedo = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap")
                           : (m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null);
            float metallic = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f;
            float smooth = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness")
                         : (m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : 0.3f);
            Color emis = (m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor"))
                         ? m.GetColor("_EmissionColor") : Color.black;
            Material u = AGDKit.Models.Material(baseC, null, smooth, metallic, emis, null);
            if (albedo != null) u.SetTexture("_BaseMap", albedo);
            u.name = m.name + " (URP)";
            Kit.Log("bundle material '" + m.name + "' used " + m.shader.name + " -> converted to URP/Lit");
            return u;
        }

        public AnimationClip Clip(string name) { return Asset<AnimationClip>(name); }
        public Texture2D Texture(string name) { return Asset<Texture2D>(name); }
        public Sprite Sprite(string name) { return Asset<Sprite>(name); }
    }
}

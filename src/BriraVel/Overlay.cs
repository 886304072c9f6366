/*
 * Builds per-scene extras for content packs and registers the packs themselves. Overlay.Apply
 * reads a pack's mapkit JSON for a scene and hands each recognised section to its builder, logging
 * each result with a caller-supplied prefix. PackLoader.Register scans the folders beside the
 * kit's root, lets the first pack in ordinal folder order claim each scene, and, unless the game
 * loads packs itself, loads bundles and adds map entries modelled on the first existing level,
 * with title strings added later by a coroutine. Register also records claimed scenes in a static
 * table and hooks scene loading, so each claimed scene gets a contract check and then its overlay.
 * Shutdown unhooks and clears that table.
 */
using System;
using System.IO;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using AGDKit;

namespace BriraVel
{
    /// <summary>
    /// The kit's scene extras: reads mapkit/{scene}.json from a pack and
    /// builds each section it names. A failing section is logged and the
    /// rest still run.
    /// </summary>
    internal static class Overlay
    {
        /// <summary>
        /// The file path is packDir/mapkit/&lt;scene&gt;.json; no file means no extras, and an
        /// unparsable file logs one error and builds nothing. Each section below has its own try,
        /// so one failing builder does not stop the sections after it.
        /// </summary>
        public static void Apply(Scene scene, string packDir, string tag)
        {
            string file = Path.Combine(Path.Combine(packDir, "mapkit"), scene.name + ".json");
            if (!File.Exists(file)) return;
            JObject j;
            try { j = JObject.Parse(File.ReadAllText(file)); }
            catch (Exception e) { Kit.Error(tag + "mapkit/" + scene.name + ".json unreadable: " + e.Message); return; }
            // Sections are run in this fixed order; a key holding the wrong JSON type is skipped
            // without a message, and water additionally needs a y value.
            if (j["water"] is JObject water && water["y"] != null)
            {
                try { Kit.Log(tag + Water.Build(scene, water)); }
                catch (Exception e) { Kit.Error(tag + "water failed: " + e); }
            }
            if (j["placeables"] is JArray plc && plc.Count > 0)
            {
                try { Kit.Log(tag + Placeables.Build(scene, plc)); }
                catch (Exception e) { Kit.Error(tag + "placeables failed: " + e); }
            }
            if (j["dunk"] is JObject dunk && dunk["to"] != null)
            {
                try { Kit.Log(tag + Dunk.Build(scene, dunk)); }
                catch (Exception e) { Kit.Error(tag + "dunk failed: " + e); }
            }
            // Tram, crane, racks and gust run whenever their object is present, even if it is
            // empty.
            if (j["tram"] is JObject tram)
            {
                try { Kit.Log(tag + Tram.Build(scene, tram)); }
                catch (Exception e) { Kit.Error(tag + "tram failed: " + e); }
            }
            if (j["crane"] is JObject crane)
            {
                try { Kit.Log(tag + Crane.Build(scene, crane)); }
                catch (Exception e) { Kit.Error(tag + "crane failed: " + e); }
            }
            if (j["racks"] is JObject racks)
            {
                try { Kit.Log(tag + Rack.Build(scene, racks)); }
                catch (Exception e) { Kit.Error(tag + "racks failed: " + e); }
            }
            if (j["movers"] is JArray movers && movers.Count > 0)
            {
                try { Kit.Log(tag + Mover.Build(scene, movers)); }
                catch (Exception e) { Kit.Error(tag + "movers failed: " + e); }
            }
            if (j["collapse"] is JArray collapse && collapse.Count > 0)
            {
                // Collapse and gust also receive packDir.
                try { Kit.Log(tag + Collapse.Build(scene, collapse, packDir)); }
                catch (Exception e) { Kit.Error(tag + "collapse failed: " + e); }
            }
            if (j["gust"] is JObject gust)
            {
                try { Kit.Log(tag + Gust.Build(scene, gust, packDir)); }
                catch (Exception e) { Kit.Error(tag + "gust failed: " + e); }
            }
            if (j["zones"] is JArray zones && zones.Count > 0)
            {
                try { Kit.Log(tag + Zones.Build(scene, zones)); }
                catch (Exception e) { Kit.Error(tag + "zones failed: " + e); }
            }
            if (j["bell"] is JObject bell && bell["center"] != null)
            {
                try { Kit.Log(tag + Bell.Build(scene, bell)); }
                catch (Exception e) { Kit.Error(tag + "bell failed: " + e); }
            }
        }
    }

    /// <summary>Host for the kit's coroutines.</summary>
    internal class Runner : MonoBehaviour { }

    /// <summary>
    /// Content packs: finds the pack folders next to the kit (maps.json plus
    /// mod.json). When the game loads packs itself they are only indexed;
    /// otherwise their bundles are loaded and their maps registered with the
    /// game's map system here. Each pack scene gets its overlay when loaded.
    /// </summary>
    internal static class PackLoader
    {
        /// <summary>
        /// Scene name to the pack map that claimed it, filled by Register and read by
        /// OnSceneLoaded; it persists across Register calls until shutdown, so later calls see
        /// earlier claims.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, PackMap> _scenes = new();
        static bool _hooked;

        /// <summary>
        /// Mult defaults to 1 when maps.json gives no maxItemSpawnMultiplier.
        /// </summary>
        sealed class PackMap { public string Pack, Dir, Id, Title, TitleKey, Scene, Icon; public float Mult = 1f; }

        /// <summary>
        /// The type is looked up by name in every loaded assembly; if found, packs are only indexed
        /// here and their bundles and map entries are left alone.
        /// </summary>
        static bool GameLoadsPacks()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetType("AGD.Modding.ModMapLoader", false) != null) return true;
            return false;
        }

        public static void Register()
        {
            bool native = GameLoadsPacks();
            // The trailing separator is trimmed first so that GetDirectoryName returns the parent:
            // a root of Mods/Kit/ becomes Mods/Kit and then Mods.
            string mods = Path.GetDirectoryName(Kit.Root.TrimEnd('\\', '/'));
            var maps = new System.Collections.Generic.List<PackMap>();
            // sort pack dirs ordinally so the first pack to claim a scene is the same on every host
            foreach (string dir in Directory.GetDirectories(mods).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal))
            {
                string mapsFile = Path.Combine(dir, "maps.json");
                string modFile = Path.Combine(dir, "mod.json");
                // A folder is a pack only if it holds both maps.json and mod.json.
                if (!File.Exists(mapsFile) || !File.Exists(modFile)) continue;
                try
                {
                    var mod = JObject.Parse(File.ReadAllText(modFile));
                    // A mod with an entryAssembly is skipped unless it also declares
                    // contentApiVersion; an explicit enabled false is skipped as well.
                    if (mod["entryAssembly"] != null && mod["contentApiVersion"] == null) continue; // a code mod, not a content pack
                    if (mod["enabled"] != null && !(bool)mod["enabled"]) continue;
                    var doc = JObject.Parse(File.ReadAllText(mapsFile));
                    string modId = (string)mod["modId"] ?? Path.GetFileName(dir);
                    string owned = null;
                    // Only the first scene of each map is compared, and one collision skips the
                    // whole pack before any of its bundles load.
                    foreach (JToken m in (JArray)doc["maps"] ?? new JArray())
                    {
                        var s = (JArray)((JObject)m)["scenes"];
                        if (s != null && s.Count > 0 && _scenes.ContainsKey((string)s[0])) { owned = (string)s[0]; break; }
                    }
                    if (owned != null)
                    {
                        Kit.Warn("pack " + modId + " skipped: scene " + owned + " already comes from " + _scenes[owned].Pack);
                        continue;
                    }
                    // A missing or unloadable bundle only warns, and the pack's maps are still
                    // indexed.
                    if (!native)
                        foreach (JToken b in (JArray)doc["bundles"] ?? new JArray())
                        {
                            string path = Path.Combine(dir, ((string)b).Replace('/', Path.DirectorySeparatorChar));
                            var bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
                            if (bundle == null) Kit.Warn("pack " + modId + ": could not load " + path);
                            else Kit.Log("pack " + modId + ": " + b + " scenes " + string.Join(", ", bundle.GetAllScenePaths()));
                        }
                    // Maps without scenes are ignored, and only the first scene is used; the title
                    // falls back to the id.
                    foreach (JToken m in (JArray)doc["maps"] ?? new JArray())
                    {
                        var mo = (JObject)m;
                        var scenes = (JArray)mo["scenes"];
                        if (scenes == null || scenes.Count == 0) continue;
                        var pm = new PackMap { Pack = modId, Dir = dir, Id = (string)mo["id"], Title = (string)mo["title"] ?? (string)mo["id"],
                            TitleKey = (string)mo["titleKey"], Scene = (string)scenes[0] };
                        string iconPath = (string)mo["iconPath"];
                        if (!string.IsNullOrEmpty(iconPath)) pm.Icon = Path.Combine(dir, iconPath.Replace('/', Path.DirectorySeparatorChar));
                        if (mo["maxItemSpawnMultiplier"] != null) pm.Mult = (float)mo["maxItemSpawnMultiplier"];
                        maps.Add(pm);
                        _scenes[pm.Scene] = pm;
                    }
                }
                catch (Exception e) { Kit.Error("pack " + Path.GetFileName(dir) + " skipped: " + e.Message); }
            }
            Kit.Log(maps.Count + " pack map(s) found" + (native ? " (the game loads packs itself)" : ""));

            if (!native && maps.Count > 0)
            {
                // register the entries with the game's map system
                var levels = Kit.Design.levels;
                // The first existing level supplies availability, the fallback icon and the
                // title's string table.
                var template = levels.Count > 0 ? levels[0] : null;
                foreach (var pm in maps)
                {
                    // A scene that some level already lists is not added again.
                    if (levels.Any(l => l.scenes != null && l.scenes.Contains(pm.Scene))) continue;
                    var e = new Core.GameDesignData.MapEntry();
                    e.scenes = new[] { pm.Scene };
                    e.maxItemSpawnMultiplier = pm.Mult;
                    if (template != null) e.availability = template.availability;
                    e.icon = LoadIcon(pm.Icon) ?? (template != null ? template.icon : null);
                    var title = new UnityEngine.Localization.LocalizedString();
                    if (template != null && template.levelTitle != null) title.TableReference = template.levelTitle.TableReference;
                    title.TableEntryReference = Key(pm);
                    e.levelTitle = title;
                    levels.Add(e);
                    Kit.Log("registered pack map '" + pm.Title + "' (" + pm.Scene + ") at index " + (levels.Count - 1));
                }
                // Titles are added asynchronously because localization may not be ready yet; each
                // Register call adds a new Runner to Kit.Host to host the coroutine.
                Kit.Host.AddComponent<Runner>().StartCoroutine(AddStrings(maps));
            }

            // The hook is installed once even when the game loads packs itself, so overlays apply
            // either way; shutdown undoes it so a later Register can hook again.
            if (!_hooked && maps.Count > 0)
            {
                _hooked = true;
                SceneManager.sceneLoaded += OnSceneLoaded;
                Kit.OnShutdown(() =>
                {
                    SceneManager.sceneLoaded -= OnSceneLoaded;
                    _scenes.Clear();
                    _hooked = false;
                });
            }
        }

        static string Key(PackMap pm)
        {
            // Without an explicit key the title key is pack/id.title, e.g. pack p and map m give
            // p/m.title.
            if (!string.IsNullOrEmpty(pm.TitleKey)) return pm.TitleKey;
            return pm.Pack + "/" + pm.Id + ".title";
        }

        static Sprite LoadIcon(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // The 2×2 texture is only a placeholder that LoadImage resizes; a missing or
            // undecodable file yields null so the caller uses the template icon.
            var tex = new Texture2D(2, 2);
            if (!UnityEngine.ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return null;
            // The sprite covers the whole image with its pivot at the centre.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Title strings must exist in the tables or names show the key; wait for localization, then add per table+locale.</summary>
        static System.Collections.IEnumerator AddStrings(System.Collections.Generic.List<PackMap> maps)
        {
            var tref = Kit.Design.levels[0].levelTitle.TableReference;
            var init = UnityEngine.Localization.Settings.LocalizationSettings.InitializationOperation;
            while (!init.IsDone) yield return null;
            foreach (var locale in UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales)
            {
                var op = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetTableAsync(tref, locale);
                while (!op.IsDone) yield return null;
                var table = op.Result;
                // Locales whose table cannot be loaded are skipped, and existing entries are left
                // alone, so only missing keys get the untranslated title.
                if (table == null) continue;
                foreach (var pm in maps)
                    if (table.GetEntry(Key(pm)) == null) table.AddEntry(Key(pm), pm.Title);
            }
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Scenes not claimed by a pack are ignored; the contract check and the overlay each
            // have their own try, so a failed check still lets the overlay run.
            if (!_scenes.TryGetValue(scene.name, out var pm)) return;
            try { MapContract.Check(scene, pm.Pack); }
            catch (Exception e) { Kit.Error("checking pack map " + scene.name + " failed: " + e); }
            try { Overlay.Apply(scene, pm.Dir, "pack map " + scene.name + " (" + pm.Pack + "): "); }
            catch (Exception e) { Kit.Error("map kit extras for " + scene.name + " failed: " + e); }
        }
    }
}

/*
 * Checks a loaded pack map scene against a fixed list of gameplay component types, resolved by
 * name across all loaded assemblies. It logs a count for each type, the objects with missing
 * scripts, renderer and shader figures, the lightmap count and a navmesh figure. If any object has
 * a missing script, Rebuild re-adds the expected components by object-name convention and wires
 * their fields through reflection. Check then passes the same object list to Destructibles.Build
 * and last adds CannonSpawner hosts for cannon markers. Cannon prefabs come from the FishNet
 * NetworkManager's spawnable prefab list, so that manager must be available for markers to be
 * filled.
 */
using AGDKit;
using Map;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // The map contract, checked against every pack map at load.
    internal static class MapContract
    {
        /// <summary>
        /// Full type names including namespace; the counts log drops everything up to the first
        /// dot.
        /// </summary>
        static readonly string[] Contract =
        {
            "Game.SpawnPoint", "Game.ItemSpawnPoint", "Game.StageBounds", "Map.StageConfig",
            "Game.KingOfTheHillMapZone", "Map.CannonSpawnPoint", "Map.CannonSpawner"
        };
        static Type T(string name)
        {
            // The first assembly that defines the name wins. Passing false to GetType makes an
            // absent type return null instead of throwing, so a name no loaded assembly defines
            // gives null.
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(name, false);
                if (t != null) return t;
            }
            return null;
        }
        public static void Check(Scene scene, string pack)
        {
            string tag = "pack map " + scene.name + " (" + pack + "): ";
            // Passing true includes inactive objects, and every descendant of every root is taken,
            // so each scene object appears once. This one list is shared with Rebuild and
            // Destructibles.Build.
            List<GameObject> all = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true))
                .Select(t => t.gameObject).ToList();
            List<string> counts = new List<string>();
            foreach (string fq in Contract)
            {
                Type t = T(fq);
                if (t == null) { counts.Add(fq + "=no such type"); continue; }
                // Counts objects holding at least one such component. For example, one StageConfig
                // from an assembly named AGD logs "StageConfig=1"; a type from any other assembly
                // gets that assembly's name appended in brackets.
                counts.Add(fq.Substring(fq.IndexOf('.') + 1) + "=" + all.Count(g => g.GetComponent(t) != null)
                    + (t.Assembly.GetName().Name != "AGD" ? "(" + t.Assembly.GetName().Name + ")" : ""));
            }
            Kit.Log(tag + "components " + string.Join(", ", counts.ToArray()));
            // A null entry from GetComponents marks a component whose script could not be loaded.
            // Objects with such entries are what trigger Rebuild below.
            List<GameObject> broken = all.Where(g => g.GetComponents<Component>().Any(c => c == null)).ToList();
            Kit.Log(tag + broken.Count + " object(s) with missing scripts"
                + (broken.Count > 0 ? ": " + string.Join(", ", broken.Select(g => g.name).Distinct().Take(20).ToArray()) : ""));
            int renderers = 0, unsupported = 0;
            foreach (Renderer rend in all.SelectMany(g => g.GetComponents<Renderer>()))
            {
                renderers++;
                // Counts per material slot, not per renderer: a null slot, a material without a
                // shader, or a shader unsupported on this device each add one.
                foreach (Material m in rend.sharedMaterials)
                    if (m == null || m.shader == null || !m.shader.isSupported) unsupported++;
            }
            Kit.Log(tag + renderers + " renderers, " + unsupported + " materials with an unsupported shader, "
                + LightmapSettings.lightmaps.Length + " lightmaps, navmesh triangles "
                + UnityEngine.AI.NavMesh.CalculateTriangulation().vertices.Length);
            // Rebuild runs only when at least one missing script was found; Destructibles and
            // cannon spawners are handled for every map.
            if (broken.Count > 0) Rebuild(scene, all, tag);
            Destructibles.Build(scene, all, tag);
            AddCannonSpawner(scene, tag);
        }
        // Restores the components of a map whose inspector references were not serialized.
        static void Rebuild(Scene scene, List<GameObject> all, string tag)
        {
            // Any of these may be null when no loaded assembly defines the name, and its rule
            // below is then skipped.
            Type tSpawn = T("Game.SpawnPoint"), tItem = T("Game.ItemSpawnPoint"), tBounds = T("Game.StageBounds"),
                tCfg = T("Map.StageConfig"), tHill = T("Game.KingOfTheHillMapZone"), tCannonMarker = T("Map.CannonSpawnPoint");
            int spawns = 0, items = 0, bound = 0, hills = 0, markers = 0, configs = 0;
            List<string> types = new List<string>();
            // Rules are tried in order, and a matching rule ends the object's turn, so each object
            // gets at most one added component. Objects already holding the component are skipped,
            // so a second pass adds nothing.
            foreach (GameObject g in all)
            {
                string n = g.name;
                // Spawn and item rules match only leaf objects, those without children, by name
                // prefix.
                if (tSpawn != null && n.StartsWith("SpawnPoint") && g.transform.childCount == 0 && g.GetComponent(tSpawn) == null)
                { g.AddComponent(tSpawn); spawns++; continue; }
                if (tItem != null && n.StartsWith("ItemSpawn") && g.transform.childCount == 0 && g.GetComponent(tItem) == null)
                { types.Add(SetItemType(g.AddComponent(tItem), n)); items++; continue; }
                if (tBounds != null && n == "StageBounds" && g.GetComponent(tBounds) == null && g.GetComponent<BoxCollider>() != null)
                {
                    BoxCollider area = g.GetComponent<BoxCollider>();
                    // The existing box is made a trigger before it is handed to StageBounds
                    // through its _bounds field.
                    area.isTrigger = true;
                    Reflect.Set(g.AddComponent(tBounds), "_bounds", area);
                    bound++;
                    continue;
                }
                if (tCannonMarker != null && n.StartsWith("CannonSpawnPoint") && g.GetComponent(tCannonMarker) == null)
                { g.AddComponent(tCannonMarker); markers++; continue; }
                if (tHill != null && n.StartsWith("KothZone") && g.GetComponent(tHill) == null && g.GetComponent<BoxCollider>() != null)
                {
                    Component hill = g.AddComponent(tHill);
                    Reflect.Set(hill, "spawnVolume", g.GetComponent<BoxCollider>());
                    hills++;
                    try
                    {
                        // A mask value of 0 selects no layers, so it is replaced by 1, which is
                        // layer 0 alone. A failure here is only warned; the zone and its spawn
                        // volume stay in place.
                        if (Reflect.Has(hill, "groundLayers") && Reflect.Get<LayerMask>(hill, "groundLayers").value == 0)
                            Reflect.Set(hill, "groundLayers", (LayerMask)1);
                    }
                    catch (Exception e) { Kit.Warn(tag + "hill groundLayers not set: " + e.Message); }
                    continue;
                }
                if (tCfg != null && n == "StageConfig" && g.GetComponent(tCfg) == null)
                {
                    Component cfg = g.AddComponent(tCfg);
                    // Both the camera and the sun are the first match in list order. If none is
                    // found, that field is left unset.
                    GameObject cam = all.FirstOrDefault(x => x.name == "SpectateCamera");
                    if (cam != null) Reflect.Set(cfg, "spectateCamera", cam.transform);
                    Light sun = all.Select(x => x.GetComponent<Light>()).FirstOrDefault(l => l != null && l.type == LightType.Directional);
                    if (sun != null) Reflect.Set(cfg, "directionalLight", sun);
                    configs++;
                }
            }
            Kit.Log(tag + "rebuilt " + spawns + " spawns, " + items + " item spawns (" + string.Join(" ", types.ToArray()) + "), "
                + bound + " bounds, " + configs + " stage config, " + hills + " koth zones, " + markers + " cannon markers");
        }
        // The itemSpawnType is the object name suffix: ItemSpawn_<Type>.
        static string SetItemType(Component it, string objectName)
        {
            // For example, "ItemSpawn_Weapon" yields the suffix "Weapon". A name without an
            // underscore keeps the component's default value.
            int i = objectName.LastIndexOf('_');
            if (i < 0) return "default";
            string suffix = objectName.Substring(i + 1);
            System.Reflection.FieldInfo f = it.GetType().GetField("itemSpawnType",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // The suffix must exactly match an enum member name, case included, on a field named
            // itemSpawnType; otherwise the field is left unchanged.
            if (f == null || !f.FieldType.IsEnum || Array.IndexOf(Enum.GetNames(f.FieldType), suffix) < 0) return "default";
            f.SetValue(it, Enum.Parse(f.FieldType, suffix));
            return suffix;
        }
        // A player-built map without a CannonSpawner still gets its marked cannon positions spawned.
        // Maps without markers are untouched.
        static void AddCannonSpawner(Scene scene, string tag)
        {
            // Passing true includes inactive markers.
            List<CannonSpawnPoint> marked = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<CannonSpawnPoint>(true)).ToList();
            if (marked.Count == 0) return;
            // FindObjectsByType skips inactive objects by default, so only an active CannonSpawner
            // already in this scene stops the markers from being handled here.
            if (UnityEngine.Object.FindObjectsByType<CannonSpawner>(FindObjectsSortMode.None).Any(s => s.gameObject.scene == scene)) return;
            // Markers whose names end in "_Catapult", in any case, feed a Catapult spawner; all
            // other markers feed a Cannon spawner.
            List<CannonSpawnPoint> catapults = marked.Where(m => m.name.EndsWith("_Catapult", StringComparison.OrdinalIgnoreCase)).ToList();
            Spawner(scene, tag, "Cannon", marked.Except(catapults).ToList());
            Spawner(scene, tag, "Catapult", catapults);
        }
        static void Spawner(Scene scene, string tag, string prefabName, List<CannonSpawnPoint> markers)
        {
            if (markers.Count == 0) return;
            GameObject prefab = FindCannonPrefab(prefabName);
            if (prefab == null) { Kit.Warn(tag + "no '" + prefabName + "' prefab among the network prefabs; " + markers.Count + " markers stay empty"); return; }
            GameObject host = new GameObject("CannonSpawner " + prefabName + " (map kit)");
            // Moving the host into the map scene makes it unload with the map rather than stay in
            // the active scene.
            SceneManager.MoveGameObjectToScene(host, scene);
            // The host is deactivated before CannonSpawner is added, so Unity runs none of its
            // Awake or OnEnable until prefab, count and marker children are set. SetActive(true)
            // then starts it with complete data.
            host.SetActive(false);
            CannonSpawner spawner = host.AddComponent<CannonSpawner>();
            spawner.cannonPrefab = prefab;
            spawner.count = markers.Count;
            // Passing true keeps each marker's world position while it becomes a child of the
            // host.
            foreach (CannonSpawnPoint m in markers) m.transform.SetParent(host.transform, true);
            host.SetActive(true);
            Kit.Log(tag + "added a CannonSpawner (" + prefab.name + ") for " + markers.Count + " markers");
        }
        static GameObject FindCannonPrefab(string prefabName)
        {
            // With no NetworkManager or no prefab list, the result is null and the caller warns
            // and leaves the markers empty.
            FishNet.Managing.Object.PrefabObjects list = FishNet.InstanceFinder.NetworkManager != null ? FishNet.InstanceFinder.NetworkManager.SpawnablePrefabs : null;
            if (list == null) return null;
            for (int i = 0; i < list.GetObjectCount(); i++)
            {
                FishNet.Object.NetworkObject prefab = list.GetObject(true, i);
                // The first prefab with exactly this name and a Hazards.Cannon component is
                // returned.
                if (prefab != null && prefab.name == prefabName && prefab.GetComponent<Hazards.Cannon>() != null) return prefab.gameObject;
            }
            return null;
        }
    }
}

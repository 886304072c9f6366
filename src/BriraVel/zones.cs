/*
 * Builds trigger volumes over named scene objects from a JSON "zones" array and applies status
 * effects inside them. Build indexes the scene's transforms by name and sizes each zone from the
 * named object's world bounds. It creates a zone object in that scene with a kinematic rigidbody
 * and trigger box. Depending on the entry, it adds a generated water mesh (hiding the object's own
 * renderers), the game's water trigger, and a StatusZone. It returns a one-line summary of every
 * entry. Each StatusZone works only on the server, on its own interval. It resolves its effect
 * definition lazily and applies the effect to live characters inside its box, using a character
 * list shared by all zones.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNet;
using Character;
using AGD.ModAPI;
using AGDKit;

namespace BriraVel
{
    // Region extras. "zones" is an array of boxes that ride along with a region:
    //   { "root": "Outdoor_BeachShare_GroundSlope", "height": 2.5, "water": "none" }
    // the renderers (else colliders) under the object of that name give the footprint.
    //   water       a look for a water surface drawn over the footprint
    //   extinguish  puts out fire; on by default when water is set
    //   status      mod:id, applied every "every" seconds (default 0.5) to characters
    //               inside (server side), seconds = how long each application lasts
    internal static class Zones
    {
        public static string Build(Scene scene, JArray list)
        {
            // Inactive objects are included; when several transforms share a name, the first one
            // found is kept.
            Dictionary<string, Transform> index = new Dictionary<string, Transform>();
            foreach (GameObject r in scene.GetRootGameObjects())
                foreach (Transform t in r.GetComponentsInChildren<Transform>(true))
                    if (!index.ContainsKey(t.name)) index[t.name] = t;

            List<string> made = new List<string>();
            int entry = 0;
            foreach (JToken v in list)
            {
                JObject o = v as JObject; if (o == null) continue;
                string root = (string)o["root"];
                Transform parent;
                // entry numbers only JSON objects and appears in the message for entries whose
                // root is absent or not found.
                if (root == null || !index.TryGetValue(root, out parent)) { made.Add("zone " + entry++ + ": no object " + (root ?? "(no root)")); continue; }

                // the footprint: the region's own renderers, else anything collidable under it.
                Bounds b = new Bounds(parent.position, Vector3.zero); bool any = false;
                foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true))
                {
                    // The first bounds replace the zero-size seed at the pivot, so the pivot does
                    // not stretch the box.
                    if (!any) b = r.bounds; else b.Encapsulate(r.bounds);
                    any = true;
                }
                if (!any) foreach (Collider c in parent.GetComponentsInChildren<Collider>(true))
                {
                    if (!any) b = c.bounds; else b.Encapsulate(c.bounds);
                    any = true;
                }
                // A footprint thinner than 0.1 m on x or z is rejected; a flat y extent is
                // allowed.
                if (!any || b.size.x < 0.1f || b.size.z < 0.1f) { made.Add(root + ": no renderer or collider to size the zone"); entry++; continue; }

                float height = o["height"] != null ? (float)o["height"] : 2.0f;
                string water = (string)o["water"];
                // An explicit "extinguish" wins; otherwise it is true exactly when "water" is
                // given.
                bool extinguish = o["extinguish"] != null ? (bool)o["extinguish"] : water != null;

                GameObject go = new GameObject("AGD_MapKitZone_" + root);
                // New objects go to the active scene, so the zone is moved into the region's scene
                // to share its lifetime.
                SceneManager.MoveGameObjectToScene(go, scene);
                int owLayer = LayerMask.NameToLayer("OuterWall");
                // NameToLayer returns -1 when the layer does not exist, leaving the default layer.
                if (owLayer >= 0) go.layer = owLayer;
                // feet at the top of the region's bounds, not its bottom: geometry can dip.
                go.transform.position = new Vector3(b.center.x, b.max.y, b.center.z);

                List<string> info = new List<string>();
                if (water != null)
                {
                    // suppress the region's own copy of that water, or we draw on top of it
                    foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    // Surface builds the mesh under the zone object and reports the material's
                    // description through sinfo.
                    string sinfo; Surface(go.transform, b, Water.LookNamed(water), out sinfo);
                    info.Add(sinfo);
                }

                Rigidbody rb = go.AddComponent<Rigidbody>();
                // The kinematic, gravity-free body lets the trigger report contacts without
                // physics moving the zone.
                rb.isKinematic = true; rb.useGravity = false;
                BoxCollider col = go.AddComponent<BoxCollider>(); col.isTrigger = true;
                // The box sinks below the region's top by its thickness plus 0.3 m, at most 0.6 m,
                // and rises height above it. With a bounds height of 0.1 and height 2.5, sink is
                // 0.4, the size is 2.9, and the centre is 1.05, spanning −0.4 to 2.5.
                float sink = Mathf.Min(0.6f, b.size.y + 0.3f);
                col.size = new Vector3(b.size.x, sink + height, b.size.z);
                col.center = new Vector3(0, (height - sink) * 0.5f, 0);
                // The game's water trigger is added with noFishing set.
                if (extinguish) { go.AddComponent<Hazards.WaterTrigger>().noFishing = true; info.Add("puts out fire"); }
                string status = (string)o["status"];
                if (!string.IsNullOrEmpty(status))
                {
                    StatusZone sz = go.AddComponent<StatusZone>();
                    // Splits at the first colon: "fx:wet" gives mod "fx" and id "wet". A missing
                    // colon, or one at index 0, leaves the whole string as the id with no mod.
                    int i = status.IndexOf(':');
                    sz.ModId = i > 0 ? status.Substring(0, i) : null;
                    sz.Id = i > 0 ? status.Substring(i + 1) : status;
                    // Duration defaults to 4 s with a floor of 0.5 s; the interval defaults to 0.5
                    // s, clamped to 0.1–5 s.
                    sz.Seconds = o["seconds"] != null ? Mathf.Max(0.5f, (float)o["seconds"]) : 4f;
                    sz.Every = o["every"] != null ? Mathf.Clamp((float)o["every"], 0.1f, 5f) : 0.5f;
                    sz.Name = root; sz.Box = col;
                    info.Add(status + " " + sz.Seconds.ToString("0.#") + " s");
                }
                // For example: "Pool 6.0x4.5 m (look info, puts out fire, fx:wet 4 s)".
                made.Add(root + " " + b.size.x.ToString("0.0") + "x" + b.size.z.ToString("0.0") + " m (" + (info.Count > 0 ? string.Join(", ", info.ToArray()) : "nothing") + ")");
                entry++;
            }
            return "zones: " + string.Join("; ", made.ToArray());
        }

        static void Surface(Transform parent, Bounds b, Water.Look look, out string info)
        {
            Material mat = Water.WaterMaterial(look, out info);
            GameObject go = new GameObject("AGD_MapKitZoneWater");
            go.transform.SetParent(parent, false);
            // 2 cm below the zone origin, which sits at the top of the region's bounds.
            go.transform.localPosition = new Vector3(0, -0.02f, 0);
            // on the water camera's layer when the water shader is available
            int wcLayer = LayerMask.NameToLayer("WaterCamera");
            if (wcLayer >= 0 && Water.HasShader) go.layer = wcLayer;

            // A 7.3 m side gives ceil(14.6) = 15 cells; beyond 60 m the 120-cell cap makes cells
            // larger than 0.5 m.
            int nx = Mathf.Clamp(Mathf.CeilToInt(b.size.x / 0.5f), 2, 120);   // one cell ~0.5 m
            int nz = Mathf.Clamp(Mathf.CeilToInt(b.size.z / 0.5f), 2, 120);
            // Vertices run row by row along z, nx+1 per row, centred on the parent and flat at
            // local y 0.
            Vector3[] verts = new Vector3[(nx + 1) * (nz + 1)];
            Vector2[] uvs = new Vector2[verts.Length];
            for (int j = 0; j <= nz; j++)
                for (int i = 0; i <= nx; i++)
                {
                    verts[j * (nx + 1) + i] = new Vector3(((float)i / nx - 0.5f) * b.size.x, 0f, ((float)j / nz - 0.5f) * b.size.z);
                    uvs[j * (nx + 1) + i] = new Vector2((float)i / nx, (float)j / nz);
                }
            int[] tris = new int[nx * nz * 6];
            int k = 0;
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
                {
                    // a is a cell's near-left corner and c the one a row further along z; both
                    // triangles are wound so RecalculateNormals points up.
                    int a = j * (nx + 1) + i;
                    int c = a + nx + 1;
                    tris[k++] = a; tris[k++] = c; tris[k++] = a + 1;
                    tris[k++] = a + 1; tris[k++] = c; tris[k++] = c + 1;
                }
            Mesh mesh = new Mesh(); mesh.name = "AGD_MapKitZoneWater";
            mesh.vertices = verts; mesh.uv = uvs; mesh.triangles = tris;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();

            // The runtime-created mesh and material are handed to Owned along with the object.
            Owned owned = go.AddComponent<Owned>(); owned.Mesh = mesh; owned.Mat = mat;
            MeshFilter mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
    }

    // Applies a status effect to characters inside our box, on the server only.
    internal class StatusZone : MonoBehaviour
    {
        public string ModId, Id;
        public string Name;
        public float Seconds, Every;
        public BoxCollider Box;
        /// <summary>
        /// Shared count of successful applications across all zones.
        /// </summary>
        public static int Applied;

        StatusEffectDefinition _def;
        bool _missing;
        float _next, _lookAt;
        /// <summary>
        /// Starts far in the past so the first update fetches the character list.
        /// </summary>
        static float _charsAt = -9f;
        static CoreCharacterController[] _chars;

        void Update()
        {
            if (Time.time < _next) return;
            // The next tick is scheduled before the server check, so clients and zones with no box
            // just wait out each interval.
            _next = Time.time + Every;
            if (!InstanceFinder.IsServerStarted || Box == null) return;
            if (_def == null)
            {
                // After a miss, the lookup is retried only every 10 s, and the miss is logged
                // once.
                if (_missing && Time.time < _lookAt) return;   // not found yet: ask again now and then
                bool found;
                try
                {
                    // A mod-qualified id is resolved through Mods, a bare one through the kit's
                    // own context; any exception counts as not found.
                    found = ModId != null
                        ? Mods.TryGetStatusEffect(ModId, Id, out _def)
                        : Kit.Context.TryGetStatusEffect(Id, out _def);
                }
                catch (Exception) { found = false; }
                if (!found || _def == null)
                {
                    if (!_missing) Kit.Log("zone " + Name + ": status " + (ModId != null ? ModId + ":" : "") + Id + " is not registered (mod not loaded?): no status here");
                    _missing = true; _lookAt = Time.time + 10f; _def = null;
                    return;
                }
                if (_missing) Kit.Log("zone " + Name + ": status " + Id + " found");
                _missing = false;
            }
            // the character list is shared by all zones and refreshed at most once a second
            if (Time.time - _charsAt > 1f || _chars == null)
            {
                _charsAt = Time.time;
                _chars = UnityEngine.Object.FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None);
            }
            Bounds b = Box.bounds;
            float now = Time.time;
            // Round time is used while a round manager exists, falling back to Time.time, and
            // EndTime is compared against it.
            try { if (Core.RoundManager.Instance != null) now = Core.RoundManager.GetRoundTime(); } catch (Exception) { }
            for (int i = 0; i < _chars.Length; i++)
            {
                CoreCharacterController c = _chars[i];
                if (c == null || !c.IsAlive || c.isGhost) continue;
                Rigidbody hip = (c.Model != null) ? c.Model.rootRigidbody : null;
                // Ragdolled characters are placed by their hip body; others by their root raised
                // 0.3 m, so someone standing on the box's floor is inside.
                Vector3 pos = (c.RagdollController != null && c.RagdollController.IsRagdoll && hip != null)
                    ? hip.position : c.transform.position + Vector3.up * 0.3f;
                if (!b.Contains(pos)) continue;
                Character.StatusEffectController s = c.statusEffectController;
                try
                {
                    // skip while a still-running application covers the next beat, so it
                    // does not flicker off at the edge
                    Character.StatusEffectController.StatusEffectData cur = s.GetCustomStatusEffect(_def);
                    // With Seconds 4 and Every 0.5, an effect with more than 3 s left is skipped;
                    // once it falls to 3 s or less it is reapplied.
                    if (cur != null && cur.EndTime - now > Seconds - Every * 2) continue;
                    s.AddCustomStatusEffect(_def, Seconds, null, null);
                    Applied++;
                    // The log fires only when the character had no running application.
                    if (cur == null) Kit.Log("zone " + Name + ": " + Id + " on " + c.name);
                }
                catch (Exception e) { Kit.Warn("zone " + Name + ": " + Id + " on " + c.name + " failed: " + e.Message); }
            }
        }
    }
}

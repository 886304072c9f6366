using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FishNet.Managing.Object;
using Game;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // Water for a map: a shaded surface plus a trigger volume under it that carries the game's
    // WaterHazard. Anyone who falls in is sent back to a return point, with the shark effect
    // taken from the game's SharkHazard prefab. The return points sit on the floor under the
    // scene's spawn points and item spots.
    // There is an optional tide: after a start time the water moves from its low level to a
    // high one over a number of seconds. It can also go back and forth. The surface and the
    // volume move with it. Return points under water are put aside, and when all of them are
    // under water the highest ones are used.
    static class Water
    {
        /// <summary>
        /// Depth of the trigger volume below the surface; the scene bounds are also pushed down by
        /// this much plus 2 so the volume stays inside them.
        /// </summary>
        const float Depth = 30f;
        /// <summary>
        /// Half the side of the surface grid, so the surface spans 5000 by 5000 around the map
        /// centre.
        /// </summary>
        const float SurfaceHalf = 2500f;

        // Clear blue-green sea.
        public static readonly Look Sea = new Look
        {
            Shallow = new Color(0.459f, 0.698f, 0.697f),
            Deep = new Color(0.302f, 0.525f, 0.722f),
            Caustic = new Color(0.761f, 0.849f, 0.822f),
            Foam = new Color(0.761f, 0.851f, 0.82f),
            Fog = new Color(0.426f, 0.741f, 0.792f)
        };

        // Dirty harbour water: brown-yellow murk.
        public static readonly Look Murk = new Look
        {
            Shallow = new Color(0.36f, 0.30f, 0.18f),
            Deep = new Color(0.21f, 0.17f, 0.10f),
            Caustic = new Color(0.52f, 0.44f, 0.27f),
            Foam = new Color(0.66f, 0.60f, 0.44f),
            Fog = new Color(0.30f, 0.25f, 0.15f)
        };

        // Cold dusk water: grey-blue.
        public static readonly Look Dusk = new Look
        {
            Shallow = new Color(0.30f, 0.46f, 0.55f),
            Deep = new Color(0.12f, 0.22f, 0.38f),
            Caustic = new Color(0.50f, 0.64f, 0.70f),
            Foam = new Color(0.70f, 0.78f, 0.82f),
            Fog = new Color(0.20f, 0.34f, 0.46f)
        };

        public class Look
        {
            public Color Shallow;
            public Color Deep;
            public Color Caustic;
            public Color Foam;
            public Color Fog;
        }

        static GameObject _sharkPrefab;

        static Shader _waterShader;

        static GameObject FindSharkPrefab()
        {
            // The prefab is cached after the first successful lookup; a failed lookup leaves it
            // null, so the search runs again on the next build.
            if (_sharkPrefab != null) return _sharkPrefab;
            var nm = FishNet.InstanceFinder.NetworkManager;
            if (nm == null || nm.SpawnablePrefabs == null) return null;
            PrefabObjects prefabs = nm.SpawnablePrefabs;
            for (int i = 0; i < prefabs.GetObjectCount(); i++)
            {
                // Only the first spawnable prefab that carries a SharkHazard is used.
                var p = prefabs.GetObject(true, i);
                if (p != null && p.GetComponent<SharkHazard>() != null)
                {
                    _sharkPrefab = p.gameObject;
                    break;
                }
            }
            return _sharkPrefab;
        }

        // The scene's outer boundary may be a plain (unrotated, unit-scaled) box collider. If it
        // is, its bottom is pushed down to minY so that it also covers the depth of the water.
        static void ExtendBoundsDown(BoxCollider box, float minY)
        {
            if (box == null) return;
            Transform t = box.transform;
            // Only a box with unit scale and no rotation is handled, because the size and centre
            // below are written in world units straight into local values.
            if (Mathf.Abs(t.lossyScale.x - 1f) > 0.01f || Mathf.Abs(t.lossyScale.y - 1f) > 0.01f
                || Mathf.Abs(t.lossyScale.z - 1f) > 0.01f || Quaternion.Angle(t.rotation, Quaternion.identity) > 0.1f)
                return;
            Bounds b = box.bounds;
            // Without this, a box that already reaches lower would be shrunk.
            if (b.min.y <= minY) return;    // already goes that low
            float top = b.max.y;
            Vector3 c = b.center;
            // Example: top 50, minY -40 gives centre y 5 and size y 90.
            c.y = (top + minY) * 0.5f;
            Vector3 s = b.size;
            s.y = top - minY;
            t.position = c - box.center;    // world center = transform position + box center offset
            box.size = s;
        }

        internal static Look LookNamed(string n)
        {
            if (string.Equals(n, "Murk", StringComparison.OrdinalIgnoreCase)) return Murk;
            if (string.Equals(n, "Dusk", StringComparison.OrdinalIgnoreCase)) return Dusk;
            // Any other name, null included, falls back to Sea.
            return Sea;
        }

        public static string Build(Scene scene, JObject w)
        {
            var prefab = FindSharkPrefab();
            if (prefab == null) return "no SharkBite prefab, no water";

            var tide = new Tide();
            // "y" is required; without it the cast throws and nothing is built.
            tide.Low = (float)w["y"];
            tide.High = tide.Low;
            JObject to = w["tide"] as JObject;
            // A tide only exists when "to" is given; otherwise High equals Low and Moves stays
            // false.
            if (to != null && to["to"] != null)
            {
                tide.High = (float)to["to"];
                // A negative start is clamped to 0.
                tide.Start = to["start"] != null ? Mathf.Max(0f, (float)to["start"]) : 0f;
                // The duration is kept at 1 s or more, so HeightAt never divides by zero.
                tide.Duration = to["duration"] != null ? Mathf.Max(1f, (float)to["duration"]) : 60f;
                tide.Loop = to["loop"] != null && (bool)to["loop"];
            }
            Look look = LookNamed((string)w["look"]);
            var all = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true)).ToList();
            Transform bounds = all.FirstOrDefault(t=>t.name=="StageBounds"&&t.GetComponent<BoxCollider>()!=null);
            BoxCollider outer = bounds!=null ? bounds.GetComponent<BoxCollider>() : null;
            var spots = all.Where(t=>t.GetComponent<SpawnPoint>()!=null||t.GetComponent<ItemSpawnPoint>()!=null)
                .Select(t=>t.position).ToList();
            // The same layers are cast against in FloorUnder when looking for a floor under each
            // spot.
            int floorMask = LayerMask.GetMask("OuterWall", "Default");
            var floored = new HashSet<Vector3>();
            var returns = new List<Vector3>();
            foreach(Vector3 pp in spots)
            {
                Vector3 floor;
                if(FloorUnder(pp, floorMask, out floor))
                {
                    Vector3 rp = floor + Vector3.up;
                    // The key rounds each axis to half a unit, so spots whose return points fall
                    // within about 0.25 of each other give a single return point.
                    if(floored.Add(new Vector3(Mathf.Round(rp.x*2f), Mathf.Round(rp.y*2f), Mathf.Round(rp.z*2f))))
                        returns.Add(rp);
                }
            }
            // The hazard needs at least one return point to send players to.
            if(returns.Count==0) return "no spawn or item spot over a floor to throw players back to, no water";
            Bounds bnd = outer != null ? outer.bounds : new Bounds(returns[0], Vector3.zero);
            // Without a StageBounds box, the area is the box around the return points, widened by
            // 40 on each side in x and z but flat in y.
            if(outer==null) { foreach(Vector3 rp in returns) bnd.Encapsulate(rp); bnd.Expand(new Vector3(40f,0,40f)); }

            // The lower of the two tide levels sets how far down the scene bounds must reach.
            float bottom = Mathf.Min(tide.Low, tide.High);
            ExtendBoundsDown(outer, bottom - Depth - 2f);

            var go = new GameObject("AGD_MapKitWater");
            // The object stays inactive until every component and the tide are set up, so no
            // component runs on half-built state.
            go.SetActive(false);
            SceneManager.MoveGameObjectToScene(go, scene);
            int owLayer = LayerMask.NameToLayer("OuterWall");
            if (owLayer >= 0) go.layer = owLayer;
            // The volume's top sits 0.42 above the water line, and the collider centre below puts
            // the volume from the surface down to Depth under it.
            go.transform.position = new Vector3(bnd.center.x, tide.Low + 0.42f, bnd.center.z);
            var rb = go.AddComponent<Rigidbody>();
            // A kinematic rigidbody lets the trigger report contacts and be moved each frame
            // without physics acting on it.
            rb.isKinematic = true;
            rb.useGravity = false;
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(bnd.size.x, Depth, bnd.size.z);
            col.center = new Vector3(0f, -0.42f - Depth*0.5f, 0f);

            // two holders for the return points: the ones in use and the ones under water
            var holder = new GameObject("AGD_MapKitWaterReturns");
            SceneManager.MoveGameObjectToScene(holder, scene);
            // The hazard picks from the children of On, so moving a point to Off takes it out of
            // use.
            tide.On = new GameObject("ReturnSpawns").transform;
            tide.On.SetParent(holder.transform, false);
            tide.Off = new GameObject("SubmergedSpawns").transform;
            tide.Off.SetParent(holder.transform, false);
            for(int i=0;i<returns.Count;i++)
            {
                Transform t = new GameObject("ReturnPoint"+i).transform;
                t.SetParent(tide.On, false);
                // The position is set after parenting so the point lands on the world return spot
                // whatever the holder transform is.
                t.position = returns[i];
                tide.Points.Add(t);
            }

            var hazard = go.AddComponent<WaterHazard>();
            hazard.sharkEffectPrefab = prefab;
            hazard.verticalOffset = 0f;
            hazard.chooseClosest = true;
            hazard.shouldSharkFloat = false;
            hazard.sharkFloatHeight = 0f;
            hazard.maxReturnDistance = 1000;
            hazard.spawnParent = tide.On;

            // the shark launch gets the positions of the return points that are in use
            tide.Launch = go.AddComponent<SharkLaunch>();
            tide.Launch.Returns = new List<Vector3>();

            tide.Surface = MakeSurface(scene, new Vector3(bnd.center.x, tide.Low, bnd.center.z), look, out string surfaceInfo);
            tide.Hazard = go.transform;
            go.AddComponent<TideDriver>().T = tide;
            // The first Apply runs with returns set, so the On and Off split is right before the
            // hazard is active.
            tide.Apply(tide.Low, true);    // start at the low level
            go.SetActive(true);
            return "sea " + bnd.size.x.ToString("0") + "x" + bnd.size.z.ToString("0") + " at y " + tide.Low.ToString("0.0")
                + (tide.Moves ? ", tide to " + tide.High.ToString("0.0") + " from " + tide.Start.ToString("0") + " s over " + tide.Duration.ToString("0") + " s" + (tide.Loop ? ", ebb and flow" : "") : "")
                + ", " + returns.Count + " return points, " + surfaceInfo;
        }

        // Finds the nearest static, solid collider below a point that isn't part of a spawn marker.
        static bool FloorUnder(Vector3 p, int mask, out Vector3 floor)
        {
            floor = p;
            RaycastHit[] hs = Physics.RaycastAll(p + Vector3.up * 0.3f, Vector3.down, 40f, mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order; sorting makes the nearest floor win.
            Array.Sort(hs, (a,b) => a.distance.CompareTo(b.distance));
            foreach(RaycastHit h in hs)
            {
                if (h.collider == null) continue;
                // Anything with a rigidbody can move, so it doesn't count as floor.
                if (h.collider.attachedRigidbody != null) continue;
                if (h.collider.GetComponentInParent<SpawnPoint>() != null) continue;
                if (h.collider.GetComponentInParent<ItemSpawnPoint>() != null) continue;
                floor = h.point; return true;
            }
            return false;
        }

        // Whether the game's Unlit/Water shader was found.
        internal static bool HasShader { get { return _waterShader != null; } }

        // The game's Unlit/Water material in the look's colours, or a plain one when that shader
        // isn't loaded.
        internal static Material WaterMaterial(Look look, out string info)
        {
            if (_waterShader == null) _waterShader = Shader.Find("Unlit/Water");
            Material mat;
            if (_waterShader != null)
            {
                mat = new Material(_waterShader);
                SetCol(mat, "_ShallowColor", look.Shallow);
                SetCol(mat, "_DeepColor", look.Deep);
                SetCol(mat, "_CausticColor", look.Caustic);
                SetCol(mat, "_FoamColor", look.Foam);
                SetCol(mat, "_FogColor", look.Fog);
                SetF(mat, "_HasFog", 1f);
                SetF(mat, "_GlobalScale", 1f);
                SetF(mat, "_WorleyScale", 5f);
                SetF(mat, "_RippleScale", 27f);
                SetF(mat, "_CausticFade", 0.441f);
                SetF(mat, "_CausticBlur", 0.15f);
                SetF(mat, "_HasFoam", 1f);
                SetF(mat, "_FoamScale", 10f);
                SetF(mat, "_FoamSize", 1f);
                SetF(mat, "_FoamBlur", 0.1f);
                SetF(mat, "_DepthFade", 1f);
                SetF(mat, "_IsMoving", 1f);
                SetF(mat, "_Speed", 0.08f);
                SetF(mat, "_SimplexScale", 27f);
                SetF(mat, "_IsDeforming", 1f);
                SetF(mat, "_Amp", 1f);
                SetF(mat, "_OffsetSpeed", 0f);
                SetF(mat, "_OffsetDirection", 0f);
                mat.EnableKeyword("_HASFOAM_ON");
                mat.EnableKeyword("_HASFOG_ON");
                mat.EnableKeyword("_ISDEFORMING_ON");
                mat.EnableKeyword("_ISMOVING_ON");
                mat.renderQueue = 2020;
                info = "Unlit/Water surface";
            }
            else
            {
                mat = AGDKit.Models.Material(look.Deep, null, 0.95f, 0f);
                info = "plain surface (no Unlit/Water shader loaded)";
            }
            mat.name = "AGD_MapKitWater";
            return mat;
        }

        // Builds a large grid mesh in the game's Unlit/Water shader, or in a plain material when that
        // shader isn't loaded. With the shader the mesh goes on the WaterCamera layer.
        static GameObject MakeSurface(Scene scene, Vector3 at, Look look, out string info)
        {
            Material mat = WaterMaterial(look, out info);

            var go = new GameObject("AGD_MapKitWaterSurface");
            SceneManager.MoveGameObjectToScene(go, scene);
            int layer = LayerMask.NameToLayer("WaterCamera");
            if (layer >= 0 && _waterShader != null) go.layer = layer;
            go.transform.position = at;
            var mesh = GridMesh(SurfaceHalf, 160);
            var owner = go.AddComponent<Owned>();
            owner.Mesh = mesh;
            owner.Mat = mat;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return go;
        }

        static void SetCol(Material m, string n, Color c)
        {
            if (m.HasProperty(n)) m.SetColor(n, c);
        }

        static void SetF(Material m, string n, float v)
        {
            if (m.HasProperty(n)) m.SetFloat(n, v);
        }

        static Mesh GridMesh(float half, int cells)
        {
            int w = cells + 1;
            var verts = new Vector3[w * w];
            var uvs = new Vector2[w * w];
            for (int y = 0; y < w; y++)
                for (int x = 0; x < w; x++)
                {
                    // u and v run from -1 to 1 across the grid.
                    float u = x / (float)cells * 2f - 1f, v = y / (float)cells * 2f - 1f;
                    // squared spacing: small cells near the centre, wide ones towards the edges
                    verts[y * w + x] = new Vector3(half * u * Mathf.Abs(u), 0f, half * v * Mathf.Abs(v));
                    uvs[y * w + x] = new Vector2(x / (float)cells, y / (float)cells);
                }
            var tris = new int[cells * cells * 6];
            int k = 0;
            for (int y = 0; y < cells; y++)
                for (int x = 0; x < cells; x++)
                {
                    int i = y * w + x;
                    // Two triangles per cell, wound so the face points up.
                    tris[k++] = i; tris[k++] = i + w; tris[k++] = i + 1;
                    tris[k++] = i + 1; tris[k++] = i + w; tris[k++] = i + w + 1;
                }
            var m = new Mesh();
            m.name = "AGD_MapKitWaterGrid";
            m.vertices = verts; m.uv = uvs; m.triangles = tris;
            // The bounds are set by hand with 20 units of height, so the grid is not culled when
            // the shader displaces its vertices.
            m.bounds = new Bounds(Vector3.zero, new Vector3(half * 2f, 20f, half * 2f));
            return m;
        }
    }

    // Moves the surface and the kill volume between two levels over time. It also tracks which
    // return points are above the water.
    class Tide
    {
        /// <summary>
        /// A return point counts as dry only if it is more than 1.1 above the water.
        /// </summary>
        const float DryAbove = 1.1f;
        public float Low, High, Start, Duration = 60f;
        public bool Loop;
        public Transform Hazard;          // the kill volume
        public Transform On;              // the return point group while in use
        public Transform Off;             // the other holder, for the ones put away
        public GameObject Surface;
        public SharkLaunch Launch;
        public readonly List<Transform> Points = new List<Transform>();
        public bool Flooded;
        public bool Moves { get { return Mathf.Abs(High - Low) > 0.01f; } }

        // Smoothstep from Low to High after Start. With Loop it goes back and forth; without it,
        // it stays at High.
        public float HeightAt(float t)
        {
            // Before Start, and when there is no tide, the level stays at Low.
            if (!Moves || t <= Start) return Low;
            float p = (t - Start) / Duration;
            // p is folded into 0..1..0 every two durations. Example: p 1.4 becomes 0.6.
            if (Loop) { p %= 2f; if (p > 1f) p = 2f - p; }
            else p = Mathf.Clamp01(p);
            // Smoothstep eases the motion in and out at both ends.
            float e = p*p*(3f-2f*p);
            return Mathf.Lerp(Low, High, e);
        }

        /// <summary>
        /// NaN makes the first distance check in TideDriver true, so the first frame always
        /// applies.
        /// </summary>
        float _lastY = float.NaN;

        public void Apply(float y, bool returns)
        {
            if (Surface != null) { Vector3 sp = Surface.transform.position; sp.y = y; Surface.transform.position = sp; }
            // This keeps the same 0.42 gap between the surface and the volume top as in Build.
            if (Hazard != null) { Vector3 hp = Hazard.position; hp.y = y + 0.42f; Hazard.position = hp; }
            _lastY = y;
            if (returns) UpdateReturns(y);
        }

        public float LastY { get { return _lastY; } }

        // Return points above the water are in use. When none are, the highest ones are used. The
        // unused points go under the Off holder, and the shark launch gets the positions of the used ones.
        void UpdateReturns(float y)
        {
            List<Transform> on = Points.Where(t=>t!=null && t.position.y > y+DryAbove).ToList();
            // If no point is dry, Flooded is set and the highest points are used so players still
            // have somewhere to go.
            Flooded = on.Count == 0;
            if (Flooded)
            {
                List<Transform> live = Points.Where(t=>t!=null).ToList();
                float top = live.Count > 0 ? live.Max(t=>t.position.y) : 0f;
                // Points within 0.3 of the highest one are all counted as highest.
                on = live.Where(t=>t.position.y >= top-0.3f).ToList();
            }
            var used = new HashSet<Transform>(on);
            foreach (Transform t in Points)
            {
                if (t == null) continue;
                Transform holder = used.Contains(t) ? On : Off;
                // Parents are only changed when they differ, so a steady tide does no reparenting.
                if (t.parent != holder) t.SetParent(holder, true);
            }
            if (Launch != null && Launch.Returns != null)
            {
                Launch.Returns.Clear();
                // Positions are read after reparenting; SetParent with true keeps the world
                // position, so the values don't change.
                foreach (Transform t in on) Launch.Returns.Add(t.position);
            }
        }
    }

    // Moves the tide with the round clock. The return points are updated four times a second and
    // the state is logged every five seconds.
    class TideDriver : MonoBehaviour
    {
        public Tide T;
        float _nextReturns;
        float _nextLog;

        void Update()
        {
            if (T == null || !T.Moves) return;
            float t = 0f;
            // Any error from the round clock leaves the time at 0, which holds the water at Low.
            try { if (Core.RoundManager.Instance != null) t = Core.RoundManager.GetRoundTime(); } catch {}
            float y = T.HeightAt(t);
            bool returns = Time.time >= _nextReturns;
            if (returns) _nextReturns = Time.time + 0.25f;
            // The surface only moves when the level changes by more than 0.0005, but every quarter
            // second the return points are updated anyway.
            if (returns || Mathf.Abs(y - T.LastY) > 0.0005f) T.Apply(y, returns);
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 5f;
                AGDKit.Kit.Log("tide: round time " + t.ToString("0.0") + " s, sea y " + y.ToString("0.00")
                    + ", " + (T.Flooded ? "all " + T.Points.Count + " return points under water (using the highest)" : "dry return points " + (T.On!=null?T.On.childCount:0) + "/" + T.Points.Count));
            }
        }
    }

    class Owned : MonoBehaviour
    {
        public Mesh Mesh;
        public Material Mat;
        /// <summary>
        /// The mesh and material were created in code, so they are destroyed here along with the
        /// surface.
        /// </summary>
        void OnDestroy()
        {
            if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
            if (Mat != null) UnityEngine.Object.Destroy(Mat);
        }
    }
}

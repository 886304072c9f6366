// Stand-in for Unity's physics, on box colliders only: queries (ray, ray-all, sphere casts) against the
// colliders' world bounds with layer masks and trigger handling, trigger messages (OnTriggerEnter/Stay/Exit)
// at each fixed step, and rigidbodies that fall with gravity and stop on the first collider below them.
// The layer table is fixed: Default, TransparentFX, Ignore Raycast, Water, UI, OuterWall, WaterCamera.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { Interpolate = 1 }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "OuterWall", "WaterCamera" };
        int m_Mask;
        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(Names, layerName); }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        bool _enabled = true;
        public Collider() { All.Add(this); }
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool isTrigger { get; set; }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        internal bool Live { get { return _enabled && _go != null && !_destroyed && _go.scene.isLoaded && _go.activeInHierarchy; } }
        protected internal override void OnDestroyed() { All.Remove(this); Physics.Forget(this); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        // The world box's axis-aligned bounds: the eight corners through the transform.
        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                var b = new Bounds(t.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        public Rigidbody() { All.Add(this); }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// Sets the transform at once, unlike Unity, which moves the body during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
        /// <summary>
        /// Changes linearVelocity at once, where Unity applies the force during the next physics
        /// step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (dt / mass); break;
                case ForceMode.Acceleration: linearVelocity += force * dt; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
        protected internal override void OnDestroyed() { All.Remove(this); }

        // One fixed step: gravity and damping, then the move, cut short by the first solid collider in the way.
        internal void Step(float dt)
        {
            if (isKinematic || !_go.activeInHierarchy || !_go.scene.isLoaded) return;
            Vector3 v = linearVelocity;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + linearDamping * dt);
            Vector3 move = v * dt;
            float len = move.magnitude;
            // The body moves as a single point along a ray from its position, and its own root's
            // colliders are skipped, unlike Unity, which sweeps the body's colliders.
            if (len > 1e-6f && Physics.Cast(transform.position, move / len, 0f, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore, transform.root, out RaycastHit hit))
            {
                transform.position = hit.point + hit.normal * 0.001f;
                v -= hit.normal * Vector3.Dot(v, hit.normal);
            }
            else transform.position += move;
            linearVelocity = v;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        static readonly HashSet<KeyValuePair<Collider, Collider>> _touching = new HashSet<KeyValuePair<Collider, Collider>>();

        internal static void Clear() { _touching.Clear(); Collider.All.Clear(); Rigidbody.All.Clear(); }

        static bool Hits(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Live || (mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;
            return true;
        }

        // Ray against an axis-aligned box grown by radius; a ray starting inside the box misses it, as in Unity.
        static bool RayBox(Vector3 o, Vector3 d, Bounds b, float radius, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.zero;
            Vector3 min = b.min - Vector3.one * radius, max = b.max + Vector3.one * radius;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Math.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0) return false;
            dist = tmin;
            normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return true;
        }

        static List<RaycastHit> CastAll(Vector3 origin, Vector3 dir, float radius, float maxDistance, int mask, QueryTriggerInteraction q, Transform skip)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir = dir.normalized;
            foreach (Collider c in Collider.All.ToArray())
            {
                if (!Hits(c, mask, q) || skip != null && c.transform.IsChildOf(skip)) continue;
                if (RayBox(origin, dir, c.bounds, radius, out float dist, out Vector3 n) && dist <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * dist, normal = n, distance = dist, collider = c });
            }
            return hits;
        }
        internal static bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, int mask, QueryTriggerInteraction q, Transform skip, out RaycastHit hit)
        {
            List<RaycastHit> all = CastAll(origin, dir, radius, maxDistance, mask, q, skip);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out _);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();
        }
        /// <summary>
        /// The sphere is treated as the target's box grown by radius on every axis, so near box
        /// edges and corners it hits farther out than Unity's sphere sweep.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        }

        internal static void Forget(Collider c) { _touching.RemoveWhere(p => ReferenceEquals(p.Key, c) || ReferenceEquals(p.Value, c)); }

        // The fixed step: bodies move, then trigger pairs are found from overlapping bounds and messaged.
        internal static void Step()
        {
            foreach (Rigidbody rb in Rigidbody.All.ToArray()) if (rb) rb.Step(Time.fixedDeltaTime);
            var now = new HashSet<KeyValuePair<Collider, Collider>>();
            Collider[] live = Collider.All.Where(c => c.Live).ToArray();
            foreach (Collider t in live)
            {
                if (!t.isTrigger) continue;
                Bounds tb = t.bounds;
                foreach (Collider o in live)
                    if (o != t && o.gameObject != t.gameObject && (!o.isTrigger || o.GetInstanceID() > t.GetInstanceID()) && tb.Intersects(o.bounds))
                        now.Add(new KeyValuePair<Collider, Collider>(t, o));
            }
            foreach (var p in now) Tell(p, _touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var p in _touching.ToArray()) if (!now.Contains(p) && p.Key && p.Value) Tell(p, "OnTriggerExit");
            _touching.Clear();
            _touching.UnionWith(now);
        }
        static void Tell(KeyValuePair<Collider, Collider> p, string message)
        {
            if (!p.Key || !p.Value) return;
            foreach (MonoBehaviour m in p.Key.gameObject.GetComponents<MonoBehaviour>()) if (m && m.enabled) EngineLoop.Send(m, message, p.Value);
            if (!p.Key || !p.Value) return;
            foreach (MonoBehaviour m in p.Value.gameObject.GetComponents<MonoBehaviour>()) if (m && m.enabled) EngineLoop.Send(m, message, p.Key);
        }
    }
}

/*
 * Flings a shark's ragdolled victim toward a return point on the server, and shows a pair of
 * flapping wings in place of a character's floating pack. SharkLaunch polls for sharks it has not
 * yet seen. For each new shark it starts a coroutine that waits for the bite, simulates candidate
 * flights with FreeFraction and applies the chosen velocity to the victim's ragdoll. WingsLook is
 * driven from outside: Scan collects characters, Late opens, folds and poses their wings each
 * frame, and Dispose tears everything down. Both use AGDKit reflection to read private game fields
 * by name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using AGDKit;
using Character;
using FishNet;
using Game;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // Shark launch. Once a shark has launched its victim into a ragdoll, the
    // victim is flung on a ballistic arc toward one of the nearest return
    // points, choosing the flight that stays clear of walls the longest.
    // Server only.
    internal class SharkLaunch : MonoBehaviour
    {
        /// <summary>
        /// Candidate landing points for the flight. When this list is null or empty, the victim is
        /// left where the bite threw it.
        /// </summary>
        public List<Vector3> Returns;
        /// <summary>
        /// Instance IDs of sharks already handled, so each shark gets at most one coroutine.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        private WaterHazard _own;
        /// <summary>
        /// False until one full tick has run while this hazard is the active one.
        /// </summary>
        private bool _wasActive;
        private float _next;

        private void Awake()
        {
            _own = GetComponent<WaterHazard>();
        }

        private void Update()
        {
            // Runs only on a started server, and at most once every 0.1 s.
            if (!InstanceFinder.IsServerStarted || Time.time < _next) return;
            // When another WaterHazard is the active instance, this one stands down. It also
            // forgets it was active, so on returning it treats the sharks then present as old.
            if (_own != null && WaterHazard.Instance != null && WaterHazard.Instance != _own)
            {
                _wasActive = false;
                return;
            }
            _next = Time.time + 0.1f;
            bool wasActive = _wasActive;
            _wasActive = true;
            SharkHazard[] sharks = FindObjectsByType<SharkHazard>(FindObjectsSortMode.None);
            for (int i = 0; i < sharks.Length; i++)
            {
                SharkHazard s = sharks[i];
                // On the first active tick, every shark is recorded but none is launched. Only
                // sharks that appear on later ticks start a Fix coroutine.
                if (s == null || !_seen.Add(s.GetInstanceID()) || !wasActive) continue;
                StartCoroutine(Fix(s));
            }
            // Bounds the set. After a clear, the sharks still in the scene are recorded again, so
            // none of them counts as new on the next tick.
            if (_seen.Count > 200)
            {
                _seen.Clear();
                for (int i = 0; i < sharks.Length; i++) if (sharks[i] != null) _seen.Add(sharks[i].GetInstanceID());
            }
        }

        /// <summary>
        /// Uses the ragdoll's root body when it exists, since the controller's transform may not
        /// follow the ragdoll.
        /// </summary>
        private static Vector3 RootOf(CoreCharacterController c)
        {
            RagdollController r = c.RagdollController;
            return r != null && r.RootRigidbody != null ? r.RootRigidbody.position : c.transform.position;
        }

        // The share of a flight from a with start velocity v, under gravity and
        // drag c for T seconds, that passes before a sphere cast hits a wall.
        internal static float FreeFraction(Vector3 a, Vector3 v, float T, float c)
        {
            float g = Mathf.Abs(Physics.gravity.y);
            if (g < 1f) g = 9.81f;
            int mask = LayerMask.GetMask("OuterWall", "Default");
            Vector3 p = a;
            const float dt = 0.05f;
            // Step count for the flight. For T = 1 s, n = 20 steps of 0.05 s. For T of zero or
            // less, n = 0, the loop is skipped and the whole flight counts as clear.
            int n = Mathf.CeilToInt(T / dt);
            for (int i = 0; i < n; i++)
            {
                // Gravity is added first, then drag divides the speed by 1 + c·dt. Each step's
                // displacement uses the average of the old and new velocities.
                Vector3 w = v + Vector3.down * g * dt;
                w /= 1f + c * dt;
                Vector3 mid = p + (v + w) * 0.5f * dt;
                Vector3 d = mid - p;
                float len = d.magnitude;
                // A 0.4 m sphere is swept along each step against the OuterWall and Default
                // layers, ignoring triggers. Steps shorter than 1 mm are not tested.
                if (len > 0.001f && Physics.SphereCast(p, 0.4f, d / len, out RaycastHit h,
                    len, mask, QueryTriggerInteraction.Ignore))
                    return (float)i / n;
                p = mid;
                v = w;
            }
            return 1f;
        }

        private IEnumerator Fix(SharkHazard s)
        {
            CoreCharacterController c = null;
            float best = float.MaxValue;
            // The victim is the living, ragdoll-capable character whose root is nearest the shark.
            // Ties keep the first one found.
            CoreCharacterController[] all = UnityEngine.Object.FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                CoreCharacterController x = all[i];
                if (x == null || !x.IsAlive || x.RagdollController == null) continue;
                float d = (RootOf(x) - s.transform.position).sqrMagnitude;
                if (d < best) { best = d; c = x; }
            }
            if (c == null) yield break;
            // The shark's LaunchTime field is read by name. A value of zero or less falls back to
            // 1 s.
            float T = AGDKit.Reflect.Get<float>(s, "LaunchTime");
            if (T <= 0f) T = 1f;
            float t0 = Time.time;
            // Waits until LaunchTime has passed and the victim is in ragdoll. It gives up waiting
            // after LaunchTime + 2.5 s, or sooner if the shark or victim is destroyed.
            while (s != null && c != null && Time.time - t0 < T + 2.5f &&
                !(Time.time - t0 >= T && c.RagdollController.IsRagdoll))
                yield return null;
            // The bite has launched the victim, or the fish or victim is gone.
            if (s == null || c == null || !c.IsAlive) yield break;
            // A further 0.12 s passes before the start position and drag are read.
            yield return new WaitForSeconds(0.12f);
            if (c == null || !c.IsAlive || Returns == null || Returns.Count == 0) yield break;
            Vector3 from = RootOf(c);
            Rigidbody body = c.RagdollController.RootRigidbody;
            // The ragdoll root's linear damping is used as the drag term, so the solver and the
            // simulation model the same slowdown.
            float drag = body != null ? body.linearDamping : 0f;
            List<Vector3> spots = new List<Vector3>(Returns);
            // Orders the points by squared horizontal distance plus a quarter of the height
            // difference. For example, a point 3 m away and 4 m higher scores 9 + 1 = 10, while
            // one 4 m away on the same level scores 16.
            spots.Sort((p, q) =>
            {
                float dp = new Vector2(p.x - from.x, p.z - from.z).sqrMagnitude + Mathf.Abs(p.y - from.y) * 0.25f;
                float dq = new Vector2(q.x - from.x, q.z - from.z).sqrMagnitude + Mathf.Abs(q.y - from.y) * 0.25f;
                return dp.CompareTo(dq);
            });
            // Try the five nearest return points over a range of flight times and
            // keep the launch whose flight stays clear the longest.
            Vector3 v = Vector3.up * 14f;
            Vector3 target = spots[0];
            float free = -1f;
            bool clear = false;
            for (int i = 0; i < spots.Count && i < 5 && !clear; i++)
            {
                // Flight times run 0.9 s, 1.1 s and so on up to about 4.9 s.
                for (float t = 0.9f; t <= 5f; t += 0.2f)
                {
                    // Ballistic.Solve returns the start velocity that reaches the point in t
                    // seconds with this drag, and reports the arc's highest height.
                    Vector3 w = Ballistic.Solve(from, spots[i], t, drag, out float apex);
                    // Rejects arcs that peak less than 2 m above the higher of start and end, and
                    // any whose horizontal speed exceeds 14 m/s.
                    if (apex < Mathf.Max(from.y, spots[i].y) + 2f) continue;
                    if (new Vector2(w.x, w.z).magnitude > 14f) continue;
                    float f = FreeFraction(from, w, t, drag);
                    // Strictly greater, so on a tie the earlier point and shorter time win.
                    if (f > free)
                    {
                        free = f;
                        v = w;
                        target = spots[i];
                    }
                    // A flight that is practically wall-free ends both loops at once.
                    if (f >= 0.999f)
                    {
                        clear = true;
                        break;
                    }
                }
            }
            // Sets the ragdoll's velocity rather than adding a force, so the chosen arc starts
            // exactly.
            c.RagdollController.ApplyForce(v, RagdollController.RagdollForceType.Velocity);
            AGDKit.Kit.Log("shark launch: " + c.name + " from " + from + " to " + target +
                " v " + v + " free " + free.ToString("0.00"));
        }
    }

    /// <summary>
    /// Replaces each character's floating pack with a pair of wing meshes while the pack is active.
    /// It hides the pack's renderers, poses the wings on the visible rig's matching bone and flaps
    /// them over time. Particle bursts play when the wings open and fold. Meshes, materials and
    /// textures are built on first use and shared by every character.
    /// </summary>
    internal class WingsLook
    {
        // The wing model at 0.55 of its size.
        private const float Scale = 0.55f;
        /// <summary>
        /// Sweep, Raise and FlapDeg combine in Pose. The wing's up angle swings between 12 − 18 =
        /// −6 and 12 + 18 = 30 degrees.
        /// </summary>
        private const float Sweep = 18f;     // Degrees out each side.
        private const float Raise = 12f;     // Degrees up at rest.
        private const float FlapDeg = 18f;   // Each stroke.
        private const float FlapHz = 0.7f;   // Strokes per second.
        private const float Unfurl = 0.35f;  // Seconds spreading open.
        private const float Back = 0.06f;    // Metres behind the pack.

        /// <summary>
        /// The host's scene receives every object this class creates.
        /// </summary>
        private readonly MonoBehaviour _host;
        private readonly List<Rig> _rigs = new List<Rig>();
        private GameObject _template;    // The shared source mesh, kept and cloned.
        private Material _feather;
        private Material _gold;
        private Texture2D _featherTex;
        private Texture2D _sparkTex;
        /// <summary>
        /// Starts far in the past so the first Scan runs at once.
        /// </summary>
        private float _scanAt = -10f;
        /// <summary>
        /// Once the wing model fails to load, no further loads are tried and no wings are built.
        /// </summary>
        private bool _noModel;
        private bool _logged;
        /// <summary>
        /// Counts how many times wings have opened, across all instances.
        /// </summary>
        public static int Shown;
        /// <summary>
        /// Cached field lookup shared by all instances. It is cleared after a failure so the next
        /// Mute looks it up again.
        /// </summary>
        private static FieldInfo _soundField;
        private static bool _boneLogged;

        public WingsLook(MonoBehaviour host)
        {
            _host = host;
        }

        public void Scan()
        {
            // Searches the scene at most every 0.5 s, including inactive objects.
            if (Time.time - _scanAt < 0.5f) return;
            _scanAt = Time.time;
            CharacterVisuals[] all = UnityEngine.Object.FindObjectsByType<CharacterVisuals>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                bool have = false;
                for (int j = 0; j < _rigs.Count && !have; j++) have = _rigs[j].V == all[i];
                if (have) continue;
                // A character is tracked only when both private fields, floatingEffect and
                // characterModel, can be read and are non-null.
                GameObject fx = AGDKit.Reflect.Get<GameObject>(all[i], "floatingEffect");
                CharacterModelController m = AGDKit.Reflect.Get<CharacterModelController>(all[i], "characterModel");
                if (fx == null || m == null) continue;
                _rigs.Add(new Rig { V = all[i], C = m.CharacterController, Fx = fx });
            }
        }

        public void Late()
        {
            // Walks backwards so RemoveAt does not skip the next rig.
            for (int i = _rigs.Count - 1; i >= 0; i--)
            {
                Rig r = _rigs[i];
                // The character went away.
                if (r.V == null || r.Fx == null)
                {
                    Drop(r);
                    _rigs.RemoveAt(i);
                    continue;
                }
                // The pack's active state drives the wings. Opening or folding happens only on a
                // change, not every frame.
                bool on = r.Fx.activeInHierarchy;
                if (on && !r.On) Open(r);
                else if (!on && r.On) Fold(r);
                if (r.On) Pose(r);
            }
        }

        private void Open(Rig r)
        {
            r.On = true;
            r.Since = Time.time;
            // Only renderers that were enabled are hidden and remembered, so Fold and Drop
            // re-enable exactly those and leave already-disabled ones off.
            r.Hidden.Clear();
            // Hide the pack's own renderers while the wings show.
            Renderer[] pack = r.Fx.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < pack.Length; i++)
            {
                if (!pack[i].enabled) continue;
                pack[i].enabled = false;
                r.Hidden.Add(pack[i]);
            }
            if (!_logged)
            {
                _logged = true;
                UnityEngine.Transform stem = r.Fx.transform.parent;
                AGDKit.Kit.Log("[wings] propeller pack " + r.Fx.name + " on " +
                    (stem != null ? stem.name : "none") + " local " +
                    r.Fx.transform.localPosition.ToString("F2") + ", " + r.Hidden.Count +
                    " renderer(s) hidden, " +
                    (r.C != null ? (r.Fx.transform.position - r.C.transform.position).ToString("F2") : "?") +
                    " from the root");
            }
            // The wing objects are built once per rig and kept, inactive, between openings.
            if (r.Root == null && !Build(r)) return;
            // The anchor is looked up afresh on each opening.
            r.Anchor = VisibleBone(r);
            r.Root.SetActive(true);
            Pose(r);
            Mute(r);
            Vector3 at = r.Root.transform.position;
            AGDKit.Sfx.Play("sounds/wings_chime.wav", at, 0.9f, 1f);
            // A fast burst of 40 gold sparks that rise slightly under negative gravity, then 26
            // slower feathers that drift down.
            Emit(at, 40, 1.5f, 3.5f, 0.9f, 0.04f, 0.08f, -0.05f, _gold, 1.0f);
            Emit(at, 26, 0.6f, 2f, 2.2f, 0.07f, 0.12f, 0.06f, _feather, 1.0f);
            r.Drift.Play();
            // Counted only when the wings actually appeared. A failed build returns before this
            // line.
            Shown++;
            AGDKit.Kit.Log("[wings] " + (r.C != null ? r.C.name : "?") +
                (r.C != null && r.C.IsOwner ? " (own)" : "") + " spreads its wings at " +
                at.ToString("F1"));
        }

        private void Fold(Rig r)
        {
            r.On = false;
            for (int i = 0; i < r.Hidden.Count; i++)
            {
                if (r.Hidden[i] != null) r.Hidden[i].enabled = true;
            }
            r.Hidden.Clear();
            if (r.Root == null) return;
            Emit(r.Root.transform.position, 30, 0.8f, 2.5f, 2f, 0.07f, 0.12f, 0.06f, _feather, 1.0f);
            // Stops emitting but lets drifting feathers already in the air finish.
            if (r.Drift != null) r.Drift.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            r.Root.SetActive(false);
        }

        private void Pose(Rig r)
        {
            if (r.Root == null) return;
            Vector3 facing = r.C != null ? r.C.transform.forward : r.Fx.transform.forward;
            facing.y = 0f;
            // Falls back to world forward when the facing points almost straight up or down, since
            // LookRotation needs a horizontal direction.
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            facing.Normalize();
            UnityEngine.Transform root = r.Root.transform;
            UnityEngine.Transform bone = r.Anchor != null ? r.Anchor : r.Fx.transform.parent;
            // The pack's local offset is replayed on the anchor bone, so the wings follow the
            // visible model. They are then moved Back metres behind it.
            root.position = (bone != null ? bone.TransformPoint(r.Fx.transform.localPosition) : r.Fx.transform.position) -
                facing * Back;
            root.rotation = Quaternion.LookRotation(facing, Vector3.up);
            float age = Time.time - r.Since;
            // SmoothStep clamps its input, so the wings grow from 5% to full size over Unfurl
            // seconds. For example, at 0.175 s the input is 0.5 and the scale is about 0.53.
            root.localScale = Vector3.one * Mathf.SmoothStep(0.05f, 1f, age / Unfurl);
            // At FlapHz 0.7 one full up-and-down cycle takes about 1.43 s.
            float lift = Raise + FlapDeg * Mathf.Sin(2f * Mathf.PI * FlapHz * age);
            r.R.localRotation = Quaternion.Euler(0f, Sweep, lift);
            // The left wing mirrors the right by negating both sweep and lift.
            r.L.localRotation = Quaternion.Euler(0f, -Sweep, -lift);
            // The hover sound is set silent again every frame for the first second after opening,
            // not just once.
            if (age < 1f) Mute(r);
        }

        // The bone of the same name in the visible model, when the pack hangs
        // on a different copy of the rig.
        private static UnityEngine.Transform VisibleBone(Rig r)
        {
            try
            {
                // The pack's parent bone names the bone to look for in the visible model.
                UnityEngine.Transform stem = r.Fx.transform.parent;
                Rigidbody body = r.C != null && r.C.Model != null ? r.C.Model.rootRigidbody : null;
                if (stem == null || body == null) return null;
                // Searches below the model's root body first, then below that body's parent.
                UnityEngine.Transform found = Find(body.transform, stem.name);
                if (found == null && body.transform.parent != null)
                    found = Find(body.transform.parent, stem.name);
                // When the found bone is the pack's own parent, the pack already sits on the
                // visible rig. Null is returned and Pose uses the parent directly.
                if (found == stem) return null;
                if (!_boneLogged)
                {
                    _boneLogged = true;
                    AGDKit.Kit.Log("[wings] anchored on the visible " + (found != null
                        ? found.name + ", " + (found.position - stem.position).magnitude.ToString("0.00") + " m from the pack's bone"
                        : "rig: no " + stem.name + ", using the pack"));
                }
                return found;
            }
            catch (System.Exception e)
            {
                AGDKit.Kit.Log("[wings] anchor: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first transform with a matching name, checking t
        /// itself before its children.
        /// </summary>
        private static UnityEngine.Transform Find(UnityEngine.Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                UnityEngine.Transform found = Find(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        // Silences the pack's hover sound.
        private void Mute(Rig r)
        {
            try
            {
                if (_soundField == null)
                    _soundField = typeof(CharacterVisuals).GetField("_floatingInstance",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_soundField == null) return;
                // EventInstance is a struct, so the sound is adjusted through the copy's handle.
                // An invalid handle is left alone.
                FMOD.Studio.EventInstance sound = (FMOD.Studio.EventInstance)_soundField.GetValue(r.V);
                if (sound.isValid()) sound.setVolume(0f);
            }
            catch (System.Exception e)
            {
                // Logs only the first failure after a successful lookup, then clears the cache.
                if (_soundField != null)
                {
                    AGDKit.Kit.Log("[wings] mute: " + e.Message);
                    _soundField = null;
                }
            }
        }

        /// <summary>
        /// Builds the rig's wing objects and returns false when no wing model is available.
        /// </summary>
        private bool Build(Rig r)
        {
            if (_noModel) return false;
            if (_template == null)
            {
                try
                {
                    // The loaded template is kept and cloned for every rig. Dispose destroys it.
                    _template = AGDKit.Models.LoadObj("models/wing.obj", null);
                }
                catch (System.Exception e)
                {
                    AGDKit.Kit.Warn("[wings] no wing model: " + e.Message);
                    _noModel = true;
                    return false;
                }
            }
            Mats();
            r.Root = new GameObject("AGD_Wings");
            SceneManager.MoveGameObjectToScene(r.Root, _host.gameObject.scene);
            // The wings have local pivots 0.07 m each side of the root. The left mesh is mirrored
            // by a negative x scale.
            r.R = Side(r.Root.transform, "R", 1f);
            r.L = Side(r.Root.transform, "L", -1f);
            GameObject drift = new GameObject("AGD_WingsDrift");
            drift.transform.SetParent(r.Root.transform, false);
            drift.transform.localPosition = new Vector3(0f, 0.1f, -0.15f);
            // A burst count of 0 means only the looping 7-per-second emission below produces
            // feathers.
            ParticleSystem ps = Particles(drift, 0, 0.1f, 0.4f, 2.6f, 0.06f, 0.1f, 0.05f, _feather, true);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1.4f, 0.5f, 0.2f);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 7f;
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            r.Drift = ps;
            return true;
        }

        private UnityEngine.Transform Side(UnityEngine.Transform root, string name, float side)
        {
            UnityEngine.Transform pivot = new GameObject("Wing" + name).transform;
            pivot.SetParent(root, false);
            pivot.localPosition = new Vector3(0.07f * side, 0f, 0f);
            GameObject mesh = UnityEngine.Object.Instantiate(_template, pivot, false);
            mesh.name = "WingMesh";
            mesh.SetActive(true);
            mesh.transform.localScale = new Vector3(Scale * side, Scale, Scale);
            foreach (Renderer rend in mesh.GetComponentsInChildren<Renderer>())
                rend.shadowCastingMode = ShadowCastingMode.Off;
            return pivot;
        }

        private void Emit(Vector3 at, int count, float vMin, float vMax, float life, float sMin, float sMax,
            float gravity, Material mat, float radius)
        {
            // Materials come from Mats, which Build calls. Before the first build, no burst is
            // shown.
            if (_feather == null) return;
            GameObject burst = new GameObject("AGD_WingsBurst");
            SceneManager.MoveGameObjectToScene(burst, _host.gameObject.scene);
            burst.transform.position = at;
            ParticleSystem ps = Particles(burst, count, vMin, vMax, life, sMin, sMax, gravity, mat, mat == _feather);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius * 0.4f;
            ps.Play();
            // Destroyed half a second after the longest particle lifetime, so no particle is cut
            // off.
            UnityEngine.Object.Destroy(burst, life + 0.5f);
        }

        private static ParticleSystem Particles(GameObject go, int count, float vMin, float vMax, float life,
            float sMin, float sMax, float gravity, Material mat, bool tumble)
        {
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, since Unity refuses to change a particle system's
            // duration while it is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.2f;
            // Each particle lives between 60% and 100% of life.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(vMin, vMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sMin, sMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At least 120 slots, or the burst count if it is larger.
            main.maxParticles = Mathf.Max(count, 120);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            if (count > 0)
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.drag = tumble ? 2.5f : 1.2f;
            // Tumble mode, used for feathers, adds spin and noise, more drag, and a smaller shrink
            // to 70% size. Sparks shrink to 10% instead.
            if (tumble)
            {
                ParticleSystem.RotationOverLifetimeModule spin = ps.rotationOverLifetime;
                spin.enabled = true;
                spin.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.35f;
                noise.frequency = 0.6f;
            }
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, tumble ? 0.7f : 0.1f));
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            return ps;
        }

        private void Mats()
        {
            // The materials and textures are created once and shared, with _feather as the guard.
            if (_feather != null) return;
            _featherTex = Tex("AGD_Feather", true);
            _sparkTex = Tex("AGD_Spark", false);
            _feather = Cut(new Color(0.97f, 0.96f, 0.92f), new Color(0.32f, 0.3f, 0.24f), _featherTex);
            _gold = Cut(new Color(1f, 0.8f, 0.35f), new Color(1.3f, 0.95f, 0.35f), _sparkTex);
        }

        // A 32 px cut-out: a feather with a darker quill, or a round spark.
        private static Texture2D Tex(string name, bool feather)
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Maps pixel centres onto −1 to 1. Pixel 0 gives about −1 and pixel 31 gives
                    // about 1.
                    float u = (x - 15.5f) / 15.5f;
                    float v = (y - 15.5f) / 15.5f;
                    bool inside;
                    float shade = 1f;
                    if (feather)
                    {
                        // Feather half-width follows an ellipse, narrowed on the upper half. At v
                        // = 0 it is 0.36, which covers pixels 10 to 21. At v = 0.5 it is about
                        // 0.26.
                        float half = 0.36f * Mathf.Sqrt(Mathf.Clamp01(1f - v * v)) * (v < 0f ? 1f : 1f - 0.35f * v);
                        inside = Mathf.Abs(u) < half;
                        if (Mathf.Abs(u) < 0.05f) shade = 0.85f;
                    }
                    else
                    {
                        // Spark is a disc of radius √0.8, about 0.89 of the half-size.
                        inside = u * u + v * v < 0.8f;
                    }
                    tex.SetPixel(x, y, new Color(shade, shade, shade, inside ? 1f : 0f));
                }
            }
            tex.Apply();
            return tex;
        }

        private static Material Cut(Color tint, Color glow, Texture2D tex)
        {
            // Material built through AGDKit with tint and glow colours. The remaining settings
            // switch it to alpha-clipped cut-out.
            Material mat = AGDKit.Models.Material(tint, null, 0.5f, 0f, glow, null);
            mat.SetTexture("_BaseMap", tex);
            mat.mainTexture = tex;
            mat.SetFloat("_AlphaClip", 1f);
            mat.EnableKeyword("_ALPHATEST_ON");
            mat.SetFloat("_Cutoff", 0.5f);
            // A _Cull value of 0 turns culling off, so the particle quads show from both sides.
            mat.SetFloat("_Cull", 0f);
            // 2450 is Unity's alpha-test queue.
            mat.renderQueue = 2450;
            return mat;
        }

        /// <summary>
        /// Tears down one rig for good. The character's pack renderers are restored and the wing
        /// objects destroyed.
        /// </summary>
        private void Drop(Rig r)
        {
            if (r.Root != null) UnityEngine.Object.Destroy(r.Root);
            for (int i = 0; i < r.Hidden.Count; i++)
            {
                if (r.Hidden[i] != null) r.Hidden[i].enabled = true;
            }
        }

        /// <summary>
        /// Burst objects are not tracked here. They remove themselves through their timed Destroy.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _rigs.Count; i++) Drop(_rigs[i]);
            _rigs.Clear();
            if (_feather != null) UnityEngine.Object.Destroy(_feather);
            if (_gold != null) UnityEngine.Object.Destroy(_gold);
            if (_featherTex != null) UnityEngine.Object.Destroy(_featherTex);
            if (_sparkTex != null) UnityEngine.Object.Destroy(_sparkTex);
            if (_template != null) UnityEngine.Object.Destroy(_template);
        }

        /// <summary>
        /// Per-character state. V is the character's visuals, C its controller, Fx the floating
        /// pack, and Root the built wing hierarchy with its R and L pivots. Anchor is the visible
        /// bone to follow, On and Since give the open state and when it opened, and Hidden lists
        /// the pack renderers that were turned off.
        /// </summary>
        private class Rig
        {
            public CharacterVisuals V;
            public CoreCharacterController C;
            public GameObject Fx;
            public GameObject Root;
            public UnityEngine.Transform L;
            public UnityEngine.Transform R;
            public UnityEngine.Transform Anchor;
            public ParticleSystem Drift;
            public bool On;
            public float Since;
            public List<Renderer> Hidden = new List<Renderer>();
        }
    }
}

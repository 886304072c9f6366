/*
 * Turns a JSON object into a SlapBell component on a new object in the given scene, filling in
 * defaults for missing numbers and looking up an optional pivot transform by name. SlapBell polls
 * the characters and tracks what each one holds in a per-character Watch record. A default slap
 * whose use state goes from Using to Finished or Interrupted counts as a landed swing. If that
 * swing is close enough to the bell and facing it, Ring plays sounds, starts a decaying swing of
 * the pivot and emits dust. On a server instance, a high charge also ragdolls nearby characters,
 * using the character list that Update refreshes.
 */
using System.Collections;
using AGDKit;
using Character;
using Game;
using HeldItems;
using Items;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // A bell hung in the map: a slap rings it, harder with more charge. A full charge also sends a
    // shockwave that knocks the players standing around it over; the shockwave runs on the server only.
    internal static class Bell
    {
        /// <summary>
        /// Returns a one-line summary for the caller's log. A missing key takes its default, while
        /// a present value that cannot convert to float makes the cast throw.
        /// </summary>
        public static string Build(UnityEngine.SceneManagement.Scene scene, JObject o)
        {
            var go = new GameObject("AGD_MapKitBell");
            SceneManager.MoveGameObjectToScene(go, scene);
            var b = go.AddComponent<SlapBell>();

            // the bell: a point and radii
            b.Center = V(o["center"], Vector3.zero);
            b.Radius = F(o, "radius", 1.6f);
            b.Height = F(o, "height", 3.2f);
            b.Reach = F(o, "reach", 1.4f);
            b.Shock = F(o, "shock", 5f);
            b.ShockSpeed = F(o, "shockSpeed", 11f);
            b.ShockUp = F(o, "shockUp", 4f);
            b.Cooldown = F(o, "cooldown", 2.5f);
            // The default dust point sits 1.5 above the top of the bell: a center of (0,0,0) with
            // height 3.2 gives (0,4.7,0).
            b.Dust = V(o["dust"], b.Center + Vector3.up * (b.Height + 1.5f));

            // The pivot: the scene object that swings when the bell is rung.
            var want = o["pivot"] != null ? (string)o["pivot"] : null;
            // Roots are searched in the order GetRootGameObjects gives them, depth-first within
            // each, and the first match wins. An empty or unmatched name leaves Pivot null, so
            // Update never swings anything.
            if (!string.IsNullOrEmpty(want))
            {
                GameObject[] roots = scene.GetRootGameObjects();
                for (int i = 0; i < roots.Length; i++)
                {
                    Transform p = Find(roots[i].transform, want);
                    if (p != null) { b.Pivot = p; break; }
                }
            }

            return "bell: at " + b.Center + " r " + b.Radius + ", shock " + b.Shock + " m, pivot " +
                   (b.Pivot != null ? b.Pivot.name : "none");
        }

        /// <summary>
        /// Pre-order depth-first search that returns the node itself if its name matches, otherwise
        /// the first match among its children in order, or null.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }
        private static float F(JObject o, string k, float def) { return o[k] != null ? (float)o[k] : def; }
        /// <summary>
        /// Anything but a three-element array falls back to def, including arrays of two or four
        /// numbers.
        /// </summary>
        private static Vector3 V(JToken t, Vector3 def)
        {
            JArray a = t as JArray;
            return a != null && a.Count == 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : def;
        }
    }

    internal class SlapBell : MonoBehaviour
    {
        public Vector3 Center;
        public Vector3 Dust;
        public float Radius, Height, Reach, Shock, ShockSpeed, ShockUp, Cooldown;
        public Transform Pivot;
        /// <summary>
        /// Static, so these counters are summed over every bell and never reset here.
        /// </summary>
        public static int Rings = 0, Shocks = 0;

        /// <summary>
        /// GoId is the instance id of the held object last seen (0 when empty-handed), Slap and
        /// Item are null unless that object is a default slap, UsingSince is when Using began (-1
        /// when not using), and LastRing feeds the 0.25 s debounce.
        /// </summary>
        private class Watch { public int GoId; public Melee Slap; public HeldItem Item; public CoreCharacterController.ItemUseState Last = CoreCharacterController.ItemUseState.None; public float UsingSince = -1f, LastRing = -10f; }
        private readonly System.Collections.Generic.Dictionary<int, Watch> _watch = new System.Collections.Generic.Dictionary<int, Watch>();
        private CoreCharacterController[] _chars = new CoreCharacterController[0];
        /// <summary>
        /// Starting at -10 makes the first Update refresh the list at once; the other -10 fields
        /// likewise let the first ring and the first shock through.
        /// </summary>
        private float _charsAt = -10f;
        private Vector3 _axis = Vector3.right;
        private float _phase0 = -10f;
        private float _amp;
        private Quaternion _rest = Quaternion.identity;
        private float _lastShock = -10f;
        /// <summary>
        /// Captured once; Update rebuilds localRotation from this pose every frame, so the swings
        /// never accumulate error.
        /// </summary>
        private void Start()
        {
            // the pivot's rest pose, which the swing is added to
            if (Pivot != null) _rest = Pivot.localRotation;
        }

        private void Update()
        {
            // the players, looked up every half second rather than every frame
            if (Time.time - _charsAt > 0.5f)
            {
                // With FindObjectsSortMode.None the order of characters is unspecified.
                _chars = FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None);
                _charsAt = Time.time;
            }
            for (int i = 0; i < _chars.Length; i++)
            {
                // Each character is isolated so one throwing Tick does not stop the rest; only the
                // first exception is logged, through _failed.
                try { Tick(_chars[i]); }
                catch (System.Exception e) { if (!_failed) { _failed = true; Kit.Error("bell: " + e); } }
            }
            // the slow after-swing
            if (Pivot != null)
            {
                float t = Time.time - _phase0;
                // A damped sine in degrees. For example, at t = 0.65 after a full-charge ring
                // (_amp 24), exp(-0.3575) ≈ 0.70 and sin(1.56) ≈ 1, giving about 16.8°. Past 8 s
                // it is 0, and since _phase0 starts at -10 the bell rests until its first ring.
                float decay = t < 8f ? _amp * Mathf.Exp(-0.55f * t) * Mathf.Sin(t * 2.4f) : 0f;
                // _axis is in world space, but localRotation is relative to the parent, so the
                // axis is moved into the parent's space and the swing turns the rest pose about it.
                Vector3 axis = Pivot.parent != null ? Pivot.parent.InverseTransformDirection(_axis) : _axis;
                // Written every frame even at rest, so any other change to the pivot's
                // localRotation is overwritten.
                Pivot.localRotation = Quaternion.AngleAxis(decay, axis) * _rest;
            }
        }

        private bool _failed = false;

        private void Tick(CoreCharacterController ch)
        {
            if (ch == null || !ch.IsAlive) return;
            int id = ch.GetInstanceID();
            Watch w;
            if (!_watch.TryGetValue(id, out w)) { w = new Watch(); _watch[id] = w; }

            // find out what (if anything) this player holds now
            GameObject held = ch.Model != null ? ch.Model.HeldItemObject : null;
            // Clearing GoId makes picking the same object up again count as a fresh item.
            if (held == null) { w.GoId = 0; w.Slap = null; return; }
            // Comparing instance ids means GetComponent only runs when the held object changes.
            if (held.GetInstanceID() != w.GoId)
            {
                w.GoId = held.GetInstanceID();
                Melee m = held.GetComponent<Melee>();
                w.Slap = m != null && m.isDefaultSlap ? m : null;      // only the default slap rings the bell
                w.Item = w.Slap != null ? w.Slap.GetComponent<HeldItem>() : null;
                w.Last = CoreCharacterController.ItemUseState.None; w.UsingSince = -1f;   // a fresh item, not the last swing still stuck in the state
            }
            if (w.Item == null) return;

            var st = w.Item.UseState;
            // usingFor is non-zero only on the frame Using ends, and holds how long it lasted:
            // Using from 10.0 to 10.6 gives 0.6.
            float usingFor = 0f;
            if (st == CoreCharacterController.ItemUseState.Using)
            {
                if (w.UsingSince < 0f) w.UsingSince = Time.time;
            }
            else if (w.UsingSince >= 0f) { usingFor = Time.time - w.UsingSince; w.UsingSince = -1f; }

            // the swing lands when the use state leaves Using for Finished or Interrupted
            bool landed = w.Last == CoreCharacterController.ItemUseState.Using
                && (st == CoreCharacterController.ItemUseState.Finished || st == CoreCharacterController.ItemUseState.Interrupted);
            // Last is stored before the range checks, so a swing that misses still consumes its
            // transition and cannot ring later.
            w.Last = st;
            if (!landed) return;

            Vector3 eye = ch.transform.position + Vector3.up * 1.2f;
            Vector3 fwd = ch.transform.forward; fwd.y = 0f;
            // A forward pointing almost straight up or down has no usable horizontal facing.
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            // Distance and facing are horizontal only; the vertical limit is checked separately
            // below.
            Vector3 to = Center - eye;
            to.y = 0f;
            float dist = to.magnitude;
            // the server is a little more lenient
            bool srv = FishNet.InstanceFinder.IsServerStarted;
            // With the defaults, 1.6 + 1.4 gives a 3.0 reach, or 3.2 on the server.
            float reach = Radius + Reach + (srv ? 0.2f : 0f);
            // The lower bound also keeps the division in the facing test away from zero.
            if (dist > reach || dist < 0.01f) return;
            // it has to be in front of them, and within the bell's height
            if (Vector3.Dot(fwd, to / dist) < (srv ? 0.25f : 0.35f)) return;
            // With Center.y = 0 and height 3.2, the eye must be between -0.6 and 3.2, so the
            // character's position must be between -1.8 and 2.0.
            if (eye.y < Center.y - 0.6f || eye.y > Center.y + Height) return;
            if (Time.time - w.LastRing < 0.25f) return;            // one swing, one toll
            w.LastRing = Time.time;

            float charge = 0f;
            // Example: held for 0.6 s with a charge period of 1.2 gives 0.5. The 0.05 floor avoids
            // dividing by zero, and a failing read leaves the charge at 0.
            try { charge = Mathf.Clamp01(usingFor / Mathf.Max(0.05f, w.Slap.chargePeriodDuration)); }
            catch { }
            // The 0.5 cap keeps an interrupted swing below both the 0.8 shockwave and the 0.95
            // grand thresholds.
            if (st == CoreCharacterController.ItemUseState.Interrupted) charge = Mathf.Min(charge, 0.5f);

            Ring(ch, fwd, charge);
        }

        // ---- the ring: sound, swing and dust on every machine, the shockwave on the server only ----
        private void Ring(CoreCharacterController slapper, Vector3 fwd, float charge)
        {
            Rings++;
            // Charges from 0.8 up to 0.95 can still trigger the shockwave without the grand sound
            // or the upward dust ring.
            bool grand = charge >= 0.95f;
            Vector3 at = Center + Vector3.up * (Height * 0.5f);
            if (grand) Sfx.Play("sounds/bell_grand.wav", at, 1f, 1f);
            // Charge 0 tolls at volume 0.55 and pitch 1.08, and charge 0.5 at 0.775 and 1.01. A
            // grand ring drops the toll to 0.45 under the grand clip.
            Sfx.Play("sounds/bell_toll.wav", at, grand ? 0.45f : Mathf.Lerp(0.55f, 1f, charge), Mathf.Lerp(1.08f, 0.94f, charge));

            // The axis is horizontal and perpendicular to the slapper's facing. Resetting _phase0
            // and _amp restarts the swing from zero rather than adding to the current one.
            _axis = Vector3.Cross(Vector3.up, fwd);
            _amp = Mathf.Lerp(7f, 24f, charge);
            _phase0 = Time.time;

            // From 40 particles at charge 0 to 140 at full charge, in a downward cone from the
            // dust point.
            Burst(Dust, Vector3.down, (int)Mathf.Lerp(40f, 140f, charge), 0.2f, 1.2f, 2.6f, 0.05f, 0.11f, 70f, 1.6f, 0.35f, ParticleSystemShapeType.Cone);
            if (grand)
            {
                // 160 particles thrown upward from a horizontal circle of the bell's radius, just
                // below its center; the velocity limit in Burst slows them quickly.
                Burst(new Vector3(Center.x, Center.y - 0.85f, Center.z), Vector3.up,
                    160, 9f, 13f, 0.6f, 0.08f, 0.16f, 0f, Radius, 0f, ParticleSystemShapeType.Circle);
            }
            Kit.Log("bell: rung by " + slapper.name + " charge " + charge.ToString("0.00") + (grand ? " (shockwave)" : ""));

            // the shockwave: strong strikes only, pushed by the server
            if (charge < 0.8f || !FishNet.InstanceFinder.IsServerStarted) return;
            // The cooldown belongs to the bell and is shared by every slapper.
            if (Time.time - _lastShock < Cooldown) return;
            _lastShock = Time.time;
            Shocks++;
            // Uses the list from the last refresh, which may be up to half a second old; the null
            // check covers characters destroyed since.
            for (int i = 0; i < _chars.Length; i++)
            {
                CoreCharacterController c = _chars[i];
                if (c == null || c == slapper || !c.IsAlive) continue;
                RagdollController r = c.RagdollController;
                // A character already ragdolled is measured from its root rigidbody rather than
                // its transform.
                Vector3 pos = r != null && r.IsRagdoll && r.RootRigidbody != null ? r.RootRigidbody.position : c.transform.position;
                Vector3 away = pos - Center;
                float ay = away.y;
                away.y = 0f;
                // Only characters within Shock horizontally and between 2.5 below and Height + 1
                // above the center are hit.
                if (away.magnitude > Shock || ay < -2.5f || ay > Height + 1f) continue;
                // A character standing on the bell's axis is pushed along the slapper's facing
                // instead.
                Vector3 from = away.sqrMagnitude > 0.01f ? away.normalized : fwd;
                // The falloff runs from 1 at the center to 0.5 at the edge: 2.5 m out of 5 gives
                // 0.75, so 8.25 horizontally plus 4 up with the defaults.
                float falloff = 1f - Mathf.Clamp01(away.magnitude / Shock) * 0.5f;
                // ragdoll them and set the velocity, again one physics frame on
                StartCoroutine(Knock(c, from * ShockSpeed * falloff + Vector3.up * ShockUp));
            }
        }

        /// <summary>
        /// A failure in the first step logs the error and ends the coroutine; errors in the second
        /// setting are ignored.
        /// </summary>
        private static IEnumerator Knock(CoreCharacterController ch, Vector3 v)
        {
            try
            {
                RagdollController ctl = ch.RagdollController;
                ctl.SetRagdoll(true, null);
                ctl.SetRagdollVelocity(v);
            }
            catch (System.Exception e) { Kit.Log("bell: knock failed " + e.Message); yield break; }
            // C# forbids yield inside a try that has a catch, so the wait sits between the two try
            // blocks.
            yield return new WaitForFixedUpdate();
            try { if (ch != null) ch.RagdollController.SetRagdollVelocity(v); }
            catch { }
        }

        // ---- the dust ----
        private Material _dust;
        private Texture2D _tex;
        /// <summary>
        /// The material and texture are created on the first burst and shared by all later ones;
        /// each call makes its own particle object, destroyed after life + 0.5 s.
        /// </summary>
        private void Burst(Vector3 at, Vector3 dir, int count, float vMin, float vMax, float life, float sMin, float sMax, float angle, float radius, float gravity, ParticleSystemShapeType shape)
        {
            if (_dust == null)
            {
                _tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "AGD_BellDust", wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        // Alpha is 1 inside a circle of normalized radius √0.9 ≈ 0.95 around the
                        // pixel center 7.5, so with alpha testing each particle is a round dot.
                        float dx = (x - 7.5f) / 7.5f, dy = (y - 7.5f) / 7.5f;
                        _tex.SetPixel(x, y, new Color(1, 1, 1, dx * dx + dy * dy < 0.9f ? 1f : 0f));
                    }
                _tex.Apply();
                _dust = Models.Material(new Color(0.72f, 0.62f, 0.48f), null, 0.95f, 0f, new Color(0.55f, 0.46f, 0.34f), null);
                _dust.SetTexture("_BaseMap", _tex);
                _dust.mainTexture = _tex;
                // Alpha clipping at 0.5, culling off (double-sided), and queue 2450, which is
                // Unity's AlphaTest queue.
                _dust.SetFloat("_AlphaClip", 1f);
                _dust.EnableKeyword("_ALPHATEST_ON");
                _dust.SetFloat("_Cutoff", 0.5f);
                _dust.SetFloat("_Cull", 0f);
                _dust.renderQueue = 2450;
            }
            var go = new GameObject("AGD_BellDust");
            SceneManager.MoveGameObjectToScene(go, gameObject.scene);
            go.transform.position = at;
            // dir is used only for the cone; the circle is laid flat into the horizontal plane.
            go.transform.rotation = shape == ParticleSystemShapeType.Circle ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.LookRotation(dir);
            var ps = go.AddComponent<ParticleSystem>();
            // The duration can only be set while the system is stopped, and a freshly added system
            // may already be playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(vMin, vMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sMin, sMax);
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At least 200, and raised to fit a larger burst.
            main.maxParticles = Mathf.Max(count, 200);
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shp = ps.shape;
            shp.shapeType = shape;
            shp.angle = angle;
            shp.radius = radius;
            if (shape == ParticleSystemShapeType.Circle)
            {
                // Speeds above 1.5 are damped by 0.12 of the excess, pulling the 9–13 launch down
                // quickly.
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.dampen = 0.12f;
                limit.limit = 1.5f;
            }
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Particles shrink linearly to 30% of their start size over their lifetime.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var rd = go.GetComponent<ParticleSystemRenderer>();
            rd.sharedMaterial = _dust;
            rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            Destroy(go, life + 0.5f);
        }

        /// <summary>
        /// The material and texture are created at runtime, so they are destroyed with the bell.
        /// </summary>
        private void OnDestroy()
        {
            if (_dust != null) Destroy(_dust);
            if (_tex != null) Destroy(_tex);
        }
    }
}

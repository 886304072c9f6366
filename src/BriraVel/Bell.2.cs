/*
 * Builds a bell from a JSON object and rings it when characters slap it. Bell.Build adds a
 * SlapBell component to a new object in the scene, fills its fields from the JSON or from
 * defaults, and looks up an optional pivot transform by name. Every frame, SlapBell tracks each
 * character's default slap through its use states. When a slap is released while aimed at the bell
 * and within reach, it plays sounds, swings the pivot, throws dust and, on the server after a
 * strong enough charge, knocks the nearby characters. The dust material and texture are built on
 * first use and released in OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AGDKit;
using Character;
using FishNet;
using HeldItems;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // A bell you slap. A charged swing of the default slap near the bell rings it; a full charge
    // throws dust and, on the server, knocks the characters around it.
    internal static class Bell
    {
        /// <summary>
        /// Returns a one-line summary of the bell it built, for logging.
        /// </summary>
        public static string Build(Scene scene, JObject o)
        {
            var go = new GameObject("AGD_MapKitBell");
            SceneManager.MoveGameObjectToScene(go, scene);
            var bell = go.AddComponent<SlapBell>();
            bell.Center = V(o["center"], Vector3.zero);
            bell.Radius = F(o, "radius", 1.6f);
            bell.Height = F(o, "height", 3.2f);
            bell.Reach = F(o, "reach", 1.4f);
            bell.Shock = F(o, "shock", 5f);
            bell.ShockSpeed = F(o, "shockSpeed", 11f);
            bell.ShockUp = F(o, "shockUp", 4f);
            bell.Cooldown = F(o, "cooldown", 2.5f);
            // The default dust point is 1.5 above the bell's top, so Center and Height must be
            // assigned before this line.
            bell.Dust = V(o["dust"], bell.Center + Vector3.up * (bell.Height + 1.5f));
            // The pivot is searched depth-first through every root object and the first match
            // wins; with no match Pivot stays null and the bell rings without swinging.
            string name = o["pivot"] == null ? null : (string)o["pivot"];
            if (!string.IsNullOrEmpty(name))
                foreach (var root in scene.GetRootGameObjects())
                {
                    Transform p = Find(root.transform, name);
                    if (p != null) { bell.Pivot = p; break; }
                }
            return $"bell: at {bell.Center} r {bell.Radius}, shock {bell.Shock} m, pivot {(bell.Pivot != null ? bell.Pivot.name : "none")}";
        }

        /// <summary>
        /// Pre-order depth-first search that checks t itself before its children, returning null
        /// when nothing matches.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// A missing key gives the default.
        /// </summary>
        private static float F(JObject o, string k, float def) { return o[k] == null ? def : (float)o[k]; }
        private static Vector3 V(JToken t, Vector3 def)
        {
            JArray a = t as JArray;
            // Anything that is not a three-element array gives def, for example [1, 2] or a plain
            // number.
            return a == null || a.Count != 3 ? def : new Vector3((float)a[0], (float)a[1], (float)a[2]);
        }
    }

    internal class SlapBell : MonoBehaviour
    {
        public Vector3 Center, Dust;
        public float Radius, Height, Reach, Shock, ShockSpeed, ShockUp, Cooldown;
        public Transform Pivot;
        public static int Rings;     // times the bell has been rung
        public static int Shocks;    // times a full hit has knocked the characters around it

        // Per slapper, keyed by the character's instance id: the held item and its last use state.
        private readonly Dictionary<int, Watch> _watch = new Dictionary<int, Watch>();
        /// <summary>
        /// Cached list of characters, refreshed in Update; Ring reuses it to find whom to knock.
        /// </summary>
        private CoreCharacterController[] _chars = new CoreCharacterController[0];
        /// <summary>
        /// Starts at -10 so the first Update refreshes the list at once.
        /// </summary>
        private float _charsAt = -10f;
        private Vector3 _axis = Vector3.right;
        /// <summary>
        /// Starts at -10 so before any ring the swing has already run past eight seconds and the
        /// pivot rests at angle 0.
        /// </summary>
        private float _phase0 = -10f;

        // The pivot's rotation at start; the swing is applied on top of it.
        private Quaternion _rest = Quaternion.identity;

        /// <summary>
        /// Makes sure only the first exception thrown by Tick is logged.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Starts at -10 so the first shock is not held back by the cooldown.
        /// </summary>
        private float _lastShock = -10f;
        /// <summary>
        /// Peak swing angle in degrees, set by each ring.
        /// </summary>
        private float _amp;
        private Material _dust;
        private Texture2D _tex;

        private void Start()
        {
            if (Pivot != null) _rest = Pivot.localRotation;
        }

        private void Update()
        {
            // The list is rebuilt at most every half second, so a character that appears in
            // between is ignored until the next refresh.
            if (Time.time - _charsAt > 0.5f)
            {
                _chars = UnityEngine.Object.FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None);
                _charsAt = Time.time;
            }
            for (int i = 0; i < _chars.Length; i++)
                try
                {
                    // Each character is ticked inside its own try, so one that throws does not
                    // stop the others.
                    Tick(_chars[i]);
                }
                catch (Exception e)
                {
                    if (!_failed) { _failed = true; Kit.Error("bell: " + e); }
                }
            if (Pivot == null) return;
            // A decaying swing that settles within eight seconds.
            float t = Time.time - _phase0;
            // Example: with _amp 24, at t = 1 the angle is 24 × e^-0.55 × sin(2.4) ≈ 9.4 degrees;
            // by t = 8 the envelope is below 0.3 degrees, so the cut to zero is barely visible.
            float a = t < 8f ? _amp * Mathf.Exp(-0.55f * t) * Mathf.Sin(t * 2.4f) : 0f;
            // The axis is a world direction, so it is turned into the parent's space before it is
            // applied over the local rest rotation.
            Pivot.localRotation = Quaternion.AngleAxis(a,
                                                               Pivot.parent != null ? Pivot.parent.InverseTransformDirection(_axis)
                                                                                    : _axis) * _rest;
        }

        /// <summary>
        /// Runs once per character per frame, so each use state is seen one frame at a time; a
        /// Watch is created on first sight and kept.
        /// </summary>
        private void Tick(CoreCharacterController ch)
        {
            if (ch == null || !ch.IsAlive) return;
            int who = ch.GetInstanceID();
            Watch w;
            if (!_watch.TryGetValue(who, out w)) { w = new Watch(); _watch[who] = w; }
            GameObject go = ch.Model != null ? ch.Model.HeldItemObject : null;
            // With nothing held the record is cleared, so picking up any object later is read
            // afresh.
            if (go == null) { w.GoId = 0; w.Slap = null; return; }
            // The components are read again only when the held object changes, and the charge
            // tracking is reset so a swing begun with another item cannot count.
            if (go.GetInstanceID() != w.GoId)
            {
                w.GoId = go.GetInstanceID();
                var m = go.GetComponent<Melee>();
                w.Slap = m != null && m.isDefaultSlap ? m : null;   // only the default slap rings the bell
                // Item stays null for anything but the default slap, so the check below ends the
                // tick.
                w.Item = w.Slap != null ? w.Slap.GetComponent<HeldItem>() : null;
                w.Last = 0;
                w.UsingSince = -1f;
            }
            if (w.Item == null) return;

            CoreCharacterController.ItemUseState s = w.Item.UseState;
            float charged = 0f;
            // The time state 1 begins is kept; the first frame in another state turns it into the
            // charge time, e.g. entering at 10.0 and leaving at 10.6 gives 0.6.
            if (s == (CoreCharacterController.ItemUseState)1)
            {
                if (w.UsingSince < 0f) w.UsingSince = Time.time;
            }
            else if (w.UsingSince >= 0f)
            {
                charged = Time.time - w.UsingSince;   // how long the swing was charged: 0 is a tap
                w.UsingSince = -1f;
            }
            // Landed only on the frame the state goes straight from 1 to 2 or 3, which is the same
            // frame the charge time is measured.
            bool landed = w.Last == (CoreCharacterController.ItemUseState)1
                          && (s == (CoreCharacterController.ItemUseState)3 || s == (CoreCharacterController.ItemUseState)2);
            w.Last = s;
            if (!landed) return;

            // The swing is released: check that it was aimed at the bell from within reach.
            Vector3 eye = ch.transform.position + Vector3.up * 1.2f;
            Vector3 fwd = ch.transform.forward;
            fwd.y = 0f;
            // A forward vector that is nearly vertical has no usable facing, so the slap is
            // ignored.
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            Vector3 to = Center - eye;
            to.y = 0f;
            float d = to.magnitude;
            // The server is a little more lenient on reach and on angle.
            bool onServer = InstanceFinder.IsServerStarted;
            // Example: with Radius 1.6 and Reach 1.4 the eye may be at most 3.0 away sideways, 3.2
            // on the server; very small distances are dropped before dividing by d.
            if (d > Radius + Reach + (onServer ? 0.2f : 0f) || d < 0.01f) return;
            // The facing must be within about 69.5 degrees of the bell, or about 75.5 on the
            // server.
            if (Vector3.Dot(fwd, to / d) < (onServer ? 0.25f : 0.35f)) return;
            // The eye, 1.2 above the feet, must be between 0.6 below the bell's base and its top.
            if (eye.y < Center.y - 0.6f || eye.y > Center.y + Height) return;
            // At most one ring every quarter second per slapper.
            if (Time.time - w.LastRing < 0.25f) return;
            w.LastRing = Time.time;
            float c = 0f;
            // Charge is the fraction of the slap's charge period, floored at 0.05 s: 0.6 s against
            // a 1.2 s period gives 0.5. If reading the period fails, the charge stays 0, as for a
            // tap.
            try { c = Mathf.Clamp01(charged / Mathf.Max(0.05f, w.Slap.chargePeriodDuration)); } catch { }
            // This use state caps the charge at half.
            if (s == (CoreCharacterController.ItemUseState)2) c = Mathf.Min(c, 0.5f);
            Ring(ch, fwd, c);
        }

        /// <summary>
        /// Rings the bell with a charge from 0 to 1; 0.95 or more counts as a grand ring, and 0.8
        /// or more can shock.
        /// </summary>
        private void Ring(CoreCharacterController slapper, Vector3 fwd, float charge)
        {
            Rings++;
            bool grand = charge >= 0.95f;
            Vector3 boom = Center + Vector3.up * (Height * 0.5f);
            if (grand) Sfx.Play("sounds/bell_grand.wav", boom, 1f, 1f);
            // The last two arguments run from 0.55 to 1 and from 1.08 to 0.94 as the charge rises;
            // when the grand sound plays, the toll drops to 0.45.
            Sfx.Play("sounds/bell_toll.wav", boom, grand ? 0.45f : Mathf.Lerp(0.55f, 1f, charge),
                                                                          Mathf.Lerp(1.08f, 0.94f, charge));
            // Dust off the head, and the bell swinging away from the slapper.
            _axis = Vector3.Cross(Vector3.up, fwd);
            _amp = Mathf.Lerp(7f, 24f, charge);
            _phase0 = Time.time;
            // Flecks run from 40 to 140 with the charge; 0.5 gives 90.
            Burst(Dust, Vector3.down, (int)Mathf.Lerp(40f, 140f, charge), 0.2f, 1.2f, 2.6f, 0.05f, 0.11f,
                  70f, 1.6f, 0.35f, ParticleSystemShapeType.Cone);
            if (grand)
                Burst(new Vector3(Center.x, Center.y - 0.85f, Center.z), Vector3.up, 160, 9f, 13f, 0.6f,
                      0.08f, 0.16f, 0f, Radius, 0f, ParticleSystemShapeType.Circle);
            Kit.Log("bell: rung by " + slapper.name + " charge " + charge.ToString("0.00")
                    + (grand ? " (shockwave)" : ""));
            // A knock needs charge 0.8 or more, so it can happen without the grand ring's floor
            // dust; it only runs on the server and once per Cooldown for the whole bell.
            if (charge < 0.8f || !InstanceFinder.IsServerStarted || Time.time - _lastShock < Cooldown) return;
            _lastShock = Time.time;
            Shocks++;
            for (int i = 0; i < _chars.Length; i++)
            {
                CoreCharacterController v = _chars[i];
                if (v == null || v == slapper || !v.IsAlive) continue;
                RagdollController rc = v.RagdollController;
                // A ragdolled character is measured from its root body, since its transform may be
                // left behind.
                Vector3 to = (rc != null && rc.IsRagdoll && rc.RootRigidbody != null
                                  ? rc.RootRigidbody.position : v.transform.position) - Center;
                float dz = to.y;                              // height above the bell's base
                to.y = 0f;
                if (to.magnitude > Shock) continue;           // within Shock metres sideways
                if (dz < -2.5f || dz > Height + 1f) continue; // and within reach up and down
                // A character standing right at the centre is thrown along the slapper's facing.
                Vector3 dir = to.sqrMagnitude > 0.01f ? to.normalized : fwd;
                // Speed falls from full at the centre to half at the edge: with Shock 5 and
                // ShockSpeed 11, a character 2.5 away gets 0.75 × 11 = 8.25 sideways plus ShockUp
                // upward.
                float fall = 1f - Mathf.Clamp01(to.magnitude / Shock) * 0.5f;
                StartCoroutine(Knock(v, dir * ShockSpeed * fall + Vector3.up * ShockUp));
            }
        }

        // Ragdolls the character and sets its velocity, then sets it again after the next physics step.
        private static IEnumerator Knock(CoreCharacterController ch, Vector3 v)
        {
            // If ragdolling fails, the knock is logged and abandoned before the second velocity
            // set.
            try
            {
                RagdollController rc = ch.RagdollController;
                rc.SetRagdoll(true, null);
                rc.SetRagdollVelocity(v);
            }
            catch (Exception e)
            {
                Kit.Log("bell: knock failed " + e.Message);
                yield break;
            }
            yield return new WaitForFixedUpdate();
            // The character may have been destroyed during the physics step, hence the null check.
            try { if (ch != null) ch.RagdollController.SetRagdollVelocity(v); } catch { }
        }

        // A burst of dust flecks: a cone from the head, or a ring spreading along the floor.
        private void Burst(Vector3 at, Vector3 dir, int count, float vMin, float vMax, float life,
                           float sMin, float sMax, float angle, float radius, float gravity,
                           ParticleSystemShapeType shape)
        {
            // On first use a 16 × 16 texture is drawn with an opaque disc on a clear ground and
            // cut out at alpha 0.5, giving round flecks; queue 2450 is Unity's alpha-test queue.
            if (_dust == null)
            {
                var t = new Texture2D(16, 16, TextureFormat.RGBA32, false)
                    { name = "AGD_BellDust", wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        // a and b run from -1 to 1 across the grid; a corner pixel gives 2,
                        // outside the 0.9 disc, so it is clear.
                        float a = (x - 7.5f) / 7.5f, b = (y - 7.5f) / 7.5f;
                        t.SetPixel(x, y, new Color(1f, 1f, 1f, a * a + b * b < 0.9f ? 1f : 0f));
                    }
                t.Apply();
                _tex = t;
                _dust = Models.Material(new Color(0.72f, 0.62f, 0.48f), null, 0.95f, 0f,
                                        new Color(0.55f, 0.46f, 0.34f), null);
                _dust.SetTexture("_BaseMap", _tex);
                _dust.mainTexture = _tex;
                _dust.SetFloat("_AlphaClip", 1f);
                _dust.EnableKeyword("_ALPHATEST_ON");
                _dust.SetFloat("_Cutoff", 0.5f);
                _dust.SetFloat("_Cull", 0f);
                _dust.renderQueue = 2450;
            }
            var go = new GameObject("AGD_BellDust");
            SceneManager.MoveGameObjectToScene(go, gameObject.scene);
            go.transform.position = at;
            // The Circle ring lies flat in its own X-Y plane, the Cone is the other way round.
            go.transform.rotation = shape == ParticleSystemShapeType.Circle ? Quaternion.Euler(90f, 0f, 0f)
                                                                            : Quaternion.LookRotation(dir);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, because Unity only accepts a new duration on a stopped
            // system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(vMin, vMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sMin, sMax);
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Capacity is at least 200 so the burst is never cut short.
            main.maxParticles = Mathf.Max(count, 200);
            var em = ps.emission;
            em.rateOverTime = 0f;
            // The whole count is emitted in one burst at time 0.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var sh = ps.shape;
            sh.shapeType = shape;
            sh.angle = angle;
            sh.radius = radius;
            // The floor ring is slowed down so its flecks stay close around the bell.
            if (shape == ParticleSystemShapeType.Circle)
            {
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.dampen = 0.12f;
                limit.limit = 1.5f;
            }
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Each fleck shrinks to 30 percent of its size over its life.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = _dust;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            // Removed half a second after the longest possible lifetime.
            UnityEngine.Object.Destroy(go, life + 0.5f);
        }

        private void OnDestroy()
        {
            // The material and texture built in Burst belong to this component and are destroyed
            // with it.
            if (_dust != null) UnityEngine.Object.Destroy(_dust);
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
        }

        /// <summary>
        /// Per-character record, kept across frames for as long as the bell exists.
        /// </summary>
        private class Watch
        {
            public int GoId;
            public Melee Slap;
            public HeldItem Item;
            /// <summary>
            /// Use state on the previous tick; a ring needs it to have been 1.
            /// </summary>
            public CoreCharacterController.ItemUseState Last;
            /// <summary>
            /// Negative while the slap is not charging.
            /// </summary>
            public float UsingSince = -1f;
            /// <summary>
            /// Starts at -10 so a character's first ring is not throttled.
            /// </summary>
            public float LastRing = -10f;
        }
    }
}

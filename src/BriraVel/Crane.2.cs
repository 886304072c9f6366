using System;
using AGDKit;
using Character;
using FMODUnity;
using Hazards;
using Items;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // The crane. A named part of the scene turns about the vertical axis in fixed steps, with a wait
    // between swings, warning lights ahead of and during a swing, an optional FMOD bell, and a
    // hitbox on the arm that knocks characters outward while it moves.
    internal static class Crane
    {
        /// <summary>
        /// Finds the slewing part and warning lights by name, adds the driver and a trigger hitbox,
        /// and returns a summary or the reason the crane is missing or has no hit.
        /// </summary>
        public static string Build(Scene scene, JObject o)
        {
            string rootName = o["root"] != null ? (string)o["root"] : "CraneSlew";
            string warn = o["warn"] != null ? (string)o["warn"] : null;   // the warning lights' parent
            Transform root = null, warnT = null;
            foreach (var go in scene.GetRootGameObjects())
            {
                // The first match across the scene's roots is kept for each name.
                if (root == null) root = Find(go.transform, rootName);
                if (warnT == null && !string.IsNullOrEmpty(warn)) warnT = Find(go.transform, warn);
            }
            if (root == null) return "crane: no '" + rootName + "' in the scene";

            var drive = root.gameObject.AddComponent<CraneDriver>();
            drive.Step = F(o, "step", 180f);
            // A swing shorter than half a second is raised to 0.5 s; a wait below zero is raised
            // to 0, so the cycle can never be zero.
            drive.Swing = Mathf.Max(0.5f, F(o, "swing", 7f));
            drive.Wait = Mathf.Max(0f, F(o, "wait", 6f));
            drive.WarnLead = F(o, "warnLead", 2.5f);
            drive.Warn = warnT;
            drive.Bell = o["bell"] != null ? (string)o["bell"] : null;
            // Taken before the driver turns it, so every angle is applied on top of the pose
            // placed in the scene.
            drive.Rest = root.rotation;
            // A kinematic, interpolated body, so the arm is turned in the physics step.
            var rb = root.GetComponent<Rigidbody>();
            if (rb == null) rb = root.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.useGravity = false;
            drive.Body = rb;

            var h = o["hitbox"] as JArray;
            // Six numbers: the hitbox centre in the root's local space, then its size. Any other
            // count uses the defaults.
            Vector3 c = h != null && h.Count == 6 ? new Vector3((float)h[0], (float)h[1], (float)h[2])
                                                  : new Vector3(10.5f, 5.7f, 0f),
                     s = h != null && h.Count == 6 ? new Vector3((float)h[3], (float)h[4], (float)h[5])
                                                   : new Vector3(8f, 1.2f, 1f);
            Item weapon = null;       // the item the hit is credited to, if the game has it
            // If the item lookup fails, the hit is credited to no item.
            try { weapon = Kit.FindItem("Train"); } catch (Exception) { }

            // Off until the Damager's fields are set and checked.
            var box = new GameObject("CraneHitbox");
            // Stays inactive unless the check below passes; on failure the box is destroyed and
            // the crane swings without a hit.
            box.SetActive(false);
            box.transform.SetParent(root, false);
            box.transform.localPosition = c;
            var col = box.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = s;
            // The point the knock is thrown away from; moved next to each victim when it is hit.
            var fromGo = new GameObject("CraneKnockFrom");
            fromGo.transform.SetParent(root, false);
            fromGo.transform.localPosition = c;
            var d = box.AddComponent<Damager>();
            float damage = F(o, "damage", 15f);
            float outward = F(o, "out", 0.8f);    // how much of the knock points away from the crane
            Reflect.Set(d, "mainCollider", col);
            Reflect.Set(d, "active", true);
            Reflect.Set(d, "kill", false);
            Reflect.Set(d, "damage", damage);
            Reflect.Set(d, "forceMagnitude", F(o, "force", 180f));
            Reflect.Set(d, "upwardForce", F(o, "up", 120f));
            Reflect.Set(d, "flattenForce", true);
            Reflect.Set(d, "includeRagdolls", true);
            Reflect.Set(d, "forcePoint", fromGo.transform);
            Reflect.Set(d, "forceType", Damager.ForceType.AwayFromRigidbodyLocalPoint);
            if (weapon != null) Reflect.Set(d, "item", weapon);
            // On a hit, place the force point so the victim is thrown along the swing and outward
            // from the crane.
            // The direction of the turn decides which way along the swing victims are thrown.
            float sign = drive.Step >= 0f ? 1f : -1f;
            d.OnHitCharacter += (CoreCharacterController victim) =>
            {
                try
                {
                    Vector3 vp = victim.transform.position, craneP = root.position;
                    Vector3 flat = new Vector3(vp.x - craneP.x, 0f, vp.z - craneP.z);
                    if (flat.sqrMagnitude < 0.01f) flat = root.right;   // dead centre: fall back to the crane's own +X
                    flat.y = 0f; flat.Normalize();
                    // Tangent plus outward push: with 0.8, the throw is about 39 degrees out from
                    // the line of the swing.
                    Vector3 dir = (Vector3.Cross(Vector3.up, flat) * sign + outward * flat).normalized;
                    // Sets the point 20 m behind the victim along that direction, so the force
                    // aimed away from it points along the direction.
                    fromGo.transform.position = vp - dir * 20f;
                }
                catch (Exception) { }
            };

            // Check that the fields were really set.
            object kill = Reflect.Get<object>(d, "kill"), dam = Reflect.Get<object>(d, "damage");
            // The fields are set by reflection; if they did not take, the box could kill or deal
            // the wrong damage, so it is removed instead.
            if (!(kill is bool) || (bool)kill || !(dam is float) || Mathf.Abs((float)dam - damage) > 0.01f)
            {
                UnityEngine.Object.Destroy(box);
                return "crane: Damager fields did not take (kill " + kill + ", damage " + dam
                       + "): the crane swings without a hit";
            }
            drive.Hit = col;
            box.SetActive(true);
            return "crane: " + root.name + " " + drive.Step + " deg in " + drive.Swing + " s, wait " + drive.Wait
                   + " s, hitbox " + s + " at " + c + ", damage " + damage + ", force " + F(o, "force", 180f)
                   + " + up " + F(o, "up", 120f) + ", warn " + (warnT != null ? warnT.name : "none");
        }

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
        private static float F(JObject o, string k, float def) { return o[k] == null ? def : (float)o[k]; }
    }

    internal class CraneDriver : MonoBehaviour
    {
        public float Step, Swing, Wait, WarnLead;
        public Quaternion Rest;   // the model's own rotation, composed under every angle
        public Transform Warn;    // the warning lights that light up ahead of a swing
        public string Bell;        // FMOD event guid, rung as the warning starts
        public Rigidbody Body;     // the kinematic body that is turned
        public Collider Hit;       // the arm's reach, off between swings
        public static float LastAngle; // where the swing stands, for probes
        public static bool LastMoving;
        private GameObject _warnA, _warnB;
        private bool _warnLooked, _wasWarn;
        private float _flash;
        private double _clock;      // the swing's timebase, see Clock
        private bool _clockSet;

        // A whole cycle: the swing, then the wait.
        private float Cycle { get { return Swing + Wait; } }

        // The swing's timebase: the network tick when there is one, so all clients agree, else the
        // frame clock. Small differences are eased in, big jumps are taken at once.
        private double Clock()
        {
            // The frame clock is used when there is no network time manager, when it has no tick
            // yet, or when reading it fails.
            double t = Time.timeAsDouble;
            try
            {
                var tm = FishNet.InstanceFinder.TimeManager;
                if (tm != null && tm.Tick > 0)
                    t = (tm.Tick + tm.GetTickPercentAsDouble()) * tm.TickDelta;
            }
            catch (Exception) { }
            // A jump over half a second, or the first read, is taken at once. Smaller drift is
            // closed by a fifth each call to avoid a visible snap.
            if (!_clockSet || Math.Abs(t - _clock) > 0.5) { _clock = t; _clockSet = true; }
            else _clock += (t - _clock) * 0.2;
            return _clock;
        }

        private float Phase(double t)
        {
            double p = t % Cycle;
            // C# % keeps the sign of the dividend, so a negative time is folded back into 0 to
            // Cycle.
            if (p < 0) p += Cycle;
            return (float)p;
        }

        // The absolute angle the arm stands at t. Each cycle turns it one Step further from where
        // the last one rested.
        public float AngleAt(double t)
        {
            // The number of whole cycles before t, and so how many steps have already been taken.
            double pos = Math.Floor(t / Cycle);
            float p = Phase(t);
            float u = p < Swing ? p / Swing : 1f;
            u = u * u * (3f - 2f * u);                    // smoothstep
            // For example, with step 180, swing 7 and wait 6, at t = 16.5 the cycle count is 1 and
            // the phase 3.5, so u is 0.5 and the angle is 270 degrees.
            double deg = (pos + u) * Step;
            deg %= 360.0;
            if (deg < 0) deg += 360.0;
            return (float)deg;
        }

        private void FixedUpdate()
        {
            // One fixed step ahead; the hitbox is on only while the arm moves.
            double t = Clock() + Time.fixedDeltaTime;
            float a = AngleAt(t);
            LastAngle = a;
            LastMoving = Phase(t) < Swing;
            // Only written on a change, so the collider's trigger state is not reset every step.
            if (Hit != null && Hit.enabled != LastMoving) Hit.enabled = LastMoving;
            Quaternion q = Quaternion.Euler(0f, a, 0f) * Rest;
            if (Body != null) Body.MoveRotation(q);
            else transform.rotation = q;
        }

        private void Update()
        {
            // The lights read the clock as the physics step last left it.
            float p = Phase(_clock);
            // The warning covers the whole swing and the last WarnLead seconds of the wait.
            bool warn = p < Swing || p > Cycle - WarnLead;   // moving, or about to
            if (Warn != null)
            {
                _flash += Time.deltaTime;
                // Lights A and B alternate every 0.45 s.
                bool a = (int)(_flash / 0.45f) % 2 == 0;
                if (!_warnLooked)
                {
                    // The children are looked up once; a missing light is skipped from then on.
                    _warnLooked = true;
                    var ta = Warn.Find("A");
                    var tb = Warn.Find("B");
                    _warnA = ta != null ? ta.gameObject : null;
                    _warnB = tb != null ? tb.gameObject : null;
                }
                if (_warnA != null) _warnA.SetActive(warn && a);
                if (_warnB != null) _warnB.SetActive(warn && !a);
            }
            // The bell rings once a cycle, as the warning starts.
            if (warn && !_wasWarn && _clockSet) Ring();
            _wasWarn = warn;
        }
        private void Ring()
        {
            if (string.IsNullOrEmpty(Bell)) return;
            // The bell sounds 13 m above the crane's root.
            try { RuntimeManager.PlayOneShot(FMOD.GUID.Parse(Bell), transform.position + Vector3.up * 13f); }
            catch (Exception e) { Kit.Log("[crane] bell: " + e.Message); Bell = null; }  // a bad guid is reported once
        }
    }
}

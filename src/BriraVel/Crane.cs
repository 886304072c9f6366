using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using AGDKit;
using Hazards;

namespace BriraVel
{
    /// <summary>
    /// A turning set piece. The arm turns `step` degrees over `swing` seconds and then rests for `wait` seconds.
    /// Anything the arm's Damager touches is hurt and pushed along the turn. Before each turn the warning
    /// lights flash and a bell rings, so the player can step clear. The piece is built from the "crane" section
    /// with these keys:
    /// {"root":"CraneSlew","step":180,"swing":7,"wait":6,"warnLead":2.5,
    ///  "hitbox":[x,y,z,w,h,d],"damage":15,"force":180,"up":120,"out":0.8,"warn":"...","bell":"(FMOD event GUID)"}
    /// The angles come from the network clock, so every client turns the arm together. The Damager box rides
    /// on the arm and is switched off while the arm rests, so nobody is hurt for standing still.
    /// </summary>
    static class Crane
    {
        public static string Build(Scene scene, JObject o)
        {
            var rootName = o["root"] != null ? (string)o["root"] : "CraneSlew";
            string warnName = o["warn"] != null ? (string)o["warn"] : null;
            Transform root = null, warn = null;
            foreach (var r in scene.GetRootGameObjects())
            {
                if (root == null) root = Find(r.transform, rootName);
                if (warn == null && !string.IsNullOrEmpty(warnName)) warn = Find(r.transform, warnName);
            }
            if (root == null) return "crane: no '" + rootName + "' in the scene";
            var d = root.gameObject.AddComponent<CraneDriver>();
            d.Step = F(o, "step", 180f);
            // Swing stays at least 0.5 s, so p / Swing in AngleAt never divides by zero and Cycle
            // is never zero for the modulo.
            d.Swing = Math.Max(0.5f, F(o, "swing", 7f));
            d.Wait = Math.Max(0f, F(o, "wait", 6f));
            d.WarnLead = F(o, "warnLead", 2.5f);
            d.Warn = warn;
            d.Bell = o["bell"] != null ? (string)o["bell"] : null;
            // The pose at build time is angle zero, and every turn is applied on top of it.
            d.Rest = root.rotation;
            // a kinematic rigidbody is turned with MoveRotation every fixed step and carries the hitbox with it
            var body = root.GetComponent<Rigidbody>();
            if (body == null) body = root.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.useGravity = false;
            d.Body = body;

            // the hitbox sits on the arm
            var h = o["hitbox"] as JArray;
            Vector3 at = (h != null && h.Count == 6) ? new Vector3((float)h[0], (float)h[1], (float)h[2]) : new Vector3(10.5f, 5.7f, 0f);
            Vector3 size = (h != null && h.Count == 6) ? new Vector3((float)h[3], (float)h[4], (float)h[5]) : new Vector3(8f, 1.2f, 1f);
            Items.Item killItem = null; // optional: a missing item leaves the damager without one
            try { killItem = AGDKit.Kit.FindItem("Train"); } catch (Exception) { }
            var box = new GameObject("CraneHitbox");
            // The box stays inactive until the Damager fields are checked. It is switched on only
            // once the checks pass.
            box.SetActive(false);
            box.transform.SetParent(root, false);
            box.transform.localPosition = at;
            var col = box.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = size;
            // the Damager pushes away from this point. Each hit moves the point behind the victim on the
            // turn, so the push follows the way the arm is turning.
            var knockFrom = new GameObject("CraneKnockFrom").transform;
            knockFrom.SetParent(root, false);
            knockFrom.localPosition = at;
            var dm = box.AddComponent<Damager>();
            float dmg = F(o, "damage", 15f), outward = F(o, "out", 0.8f);
            Reflect.Set(dm, "mainCollider", col);
            Reflect.Set(dm, "active", true);
            Reflect.Set(dm, "kill", false);
            Reflect.Set(dm, "damage", dmg);
            Reflect.Set(dm, "forceMagnitude", F(o, "force", 180f));
            Reflect.Set(dm, "upwardForce", F(o, "up", 120f));
            Reflect.Set(dm, "flattenForce", true);
            Reflect.Set(dm, "includeRagdolls", true);
            Reflect.Set(dm, "forcePoint", knockFrom);
            Reflect.Set(dm, "forceType", Damager.ForceType.Away);
            if (killItem != null) Reflect.Set(dm, "item", killItem);

            // on each hit the push point goes behind the victim along the turn, tilted outward from the pivot
            float sign = d.Step >= 0f ? 1f : -1f;
            dm.OnHitCharacter += (victim) =>
            {
                try
                {
                    var p = victim.transform.position;
                    var pr = root.position;
                    var along = new Vector3(p.x - pr.x, 0f, p.z - pr.z);
                    // A victim within 0.1 m of the pivot, measured flat, gives no direction, so
                    // the arm's right is used.
                    if (along.sqrMagnitude < 0.01f) along = root.right;
                    along.y = 0f;
                    along.Normalize();
                    // Example with the pivot at the origin, a victim at (5,0,0), sign 1 and out
                    // 0.8: along is (1,0,0) and the cross is (0,0,-1). The tangent is (0.8,0,-1)
                    // normalized, about (0.62,0,-0.78). A negative Step flips the sideways part.
                    var tangent = (Vector3.Cross(Vector3.up, along) * sign + outward * along).normalized;
                    // The point sits 20 m behind the victim, so an away-push points along the
                    // tangent.
                    knockFrom.position = p - tangent * 20f;
                }
                catch (Exception) { }
            };
            // Reflect.Set only logs on failure. If the build no longer has one of these names, the hitbox is
            // dropped rather than left as a damager with kill on and no damage.
            var kill = Reflect.Get<object>(dm, "kill");
            var dealt = Reflect.Get<object>(dm, "damage");
            // The hitbox is dropped if kill reads as anything but false, or if damage does not
            // read back as the value set.
            if (!(kill is bool) || (bool)kill || !(dealt is float) || Math.Abs((float)dealt - dmg) > 0.01f)
            {
                UnityEngine.Object.Destroy(box);
                return "crane: Damager fields did not take (kill " + kill + ", damage " + dealt + "): the crane swings without a hit";
            }
            d.Hit = col;
            box.SetActive(true);
            return "crane: " + root.name + " " + d.Step + " deg in " + d.Swing + " s, wait " + d.Wait + " s, hitbox " + size + " at " + at
                + ", damage " + dmg + ", force " + F(o, "force", 180f) + " + up " + F(o, "up", 120f)
                + ", warn " + (warn != null ? warn.name : "none");
        }

        /// <summary>
        /// Depth first, this returns the first transform with that exact name, or null if there is
        /// none.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        static float F(JObject o, string k, float def)
        {
            // A missing key gives the default. A key present with a value that can't convert to
            // float throws.
            return o[k] == null ? def : (float)o[k];
        }
    }

    class CraneDriver : MonoBehaviour
    {
        public float Step, Swing, Wait, WarnLead;
        public Quaternion Rest;
        public Transform Warn;
        public string Bell;
        public Rigidbody Body;
        public Collider Hit;
        /// <summary>
        /// These are shared by every crane, and the last FixedUpdate to run wins.
        /// </summary>
        public static float LastAngle;
        public static bool LastMoving;
        GameObject _warnA, _warnB;
        bool _warnLooked;
        bool _wasWarn;
        float _flash;
        double _clock;
        bool _clockSet;

        float Cycle { get { return Swing + Wait; } }

        double Clock()
        {
            // the arm follows the network clock, so every client sees the same angle at the same time
            double now = Time.timeAsDouble;
            try
            {
                var tm = FishNet.InstanceFinder.TimeManager;
                if (tm != null && tm.Tick > 0)
                    now = (tm.Tick + tm.GetTickPercentAsDouble()) * tm.TickDelta;
            }
            catch (Exception) { }
            // easing toward the tick time smooths out its steps. A jump of more than half a second re-seeds the clock.
            if (!_clockSet || Math.Abs(now - _clock) > 0.5) { _clock = now; _clockSet = true; }
            else _clock += (now - _clock) * 0.2;
            return _clock;
        }

        float Phase(double t)
        {
            double c = Cycle;
            double p = t % c;
            // C# % keeps the dividend's sign, so a negative time is shifted into [0, cycle).
            if (p < 0) p += c;
            return (float)p;
        }

        public float AngleAt(double t)
        {
            double c = Cycle;
            // n counts finished cycles, and each adds one Step. With Step 180, Swing 7 and Wait 6
            // the cycle is 13 s. At t = 30, n = 2 and p = 4, so f = 4/7 = 0.571, which eases to
            // 0.606. The angle is 2.606 × 180 = 469.1, which wraps to 109.1 degrees.
            double n = Math.Floor(t / c);
            float p = Phase(t);
            float f = p < Swing ? p / Swing : 1f;
            f = f * f * (3f - 2f * f); // smooth out, smooth in: the arm never lurches
            double a = (n + f) * Step;
            a %= 360.0;
            if (a < 0) a += 360.0;
            return (float)a;
        }

        void FixedUpdate()
        {
            double now = Clock() + Time.fixedDeltaTime; // the angle for after this physics step applies
            float a = AngleAt(now);
            LastAngle = a;
            bool moving = Phase(now) < Swing;
            LastMoving = moving;
            if (Hit != null && Hit.enabled != moving) Hit.enabled = moving; // off while the arm rests
            var rot = Quaternion.Euler(0f, a, 0f) * Rest;
            if (Body != null) Body.MoveRotation(rot);
            else transform.rotation = rot;
        }

        void Update()
        {
            // This reads the clock as the last FixedUpdate left it, without the one-step lead.
            float p = Phase(_clock);
            // The warning covers the whole swing and the last WarnLead seconds of the rest. With
            // Cycle 13 and WarnLead 2.5 it is on for p < 7 and p > 10.5.
            bool warnOn = p < Swing || p > Cycle - WarnLead;
            if (Warn != null)
            {
                _flash += Time.deltaTime;
                // The lights swap every 0.45 s, with A and B always opposite.
                bool a = ((int)(_flash / 0.45f)) % 2 == 0;
                // The children named A and B are looked up once. A missing child is simply
                // skipped.
                if (!_warnLooked)
                {
                    _warnLooked = true;
                    var wa = Warn.Find("A");
                    var wb = Warn.Find("B");
                    _warnA = wa != null ? wa.gameObject : null;
                    _warnB = wb != null ? wb.gameObject : null;
                }
                if (_warnA != null) _warnA.SetActive(warnOn && a);
                if (_warnB != null) _warnB.SetActive(warnOn && !a);
            }
            // the bell rings once as the warning starts
            if (warnOn && !_wasWarn && _clockSet) Ring();
            _wasWarn = warnOn;
        }

        void Ring()
        {
            if (string.IsNullOrEmpty(Bell)) return;
            // The bell plays 13 m above the pivot.
            try { FMODUnity.RuntimeManager.PlayOneShot(FMOD.GUID.Parse(Bell), transform.position + Vector3.up * 13f); }
            catch (Exception e) { AGDKit.Kit.Log("[crane] bell: " + e.Message); Bell = null; } // a bad id is one failed try
        }
    }
}

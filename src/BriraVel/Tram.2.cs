using System;
using FishNet;
using FishNet.Managing.Timing;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using AGDKit;
using Hazards;
using Items;

namespace BriraVel
{
    internal static class Tram
    {
        /// <summary>
        /// Finds the tram root, plus the optional warning-light holder, by name anywhere under the
        /// scene's root objects. The first match wins. Build then adds the driver, a kinematic body
        /// and a hitbox, and returns a one-line summary.
        /// </summary>
        public static string Build(Scene scene, JObject o)
        {
            string rootName = o["root"] != null ? (string)o["root"] : "TramMover";
            Transform root = null, warn = null;
            string warnName = o["warn"] != null ? (string)o["warn"] : null;
            foreach (GameObject r in scene.GetRootGameObjects())
            {
                if (root == null) root = Find(r.transform, rootName);
                if (warn == null && !string.IsNullOrEmpty(warnName)) warn = Find(r.transform, warnName);
            }
            if (root == null) return "tram: no '" + rootName + "' in the scene";

            TramDriver d = root.gameObject.AddComponent<TramDriver>();
            d.AlongX = o["axis"] != null && (string)o["axis"] == "x";
            JArray ends = o["ends"] as JArray;
            // "ends" is read only at indices 0 and 1. These are offsets from the root's starting
            // position, not world coordinates.
            d.A = ends != null ? (float)ends[0] : -120f;
            d.B = ends != null ? (float)ends[1] : 120f;
            d.Speed = F(o, "speed", 16f);
            d.Accel = F(o, "accel", 4f);
            d.Wait = F(o, "wait", 9f);
            d.WarnRange = F(o, "warnRange", 45f);
            d.Warn = warn;
            d.Bell = o["bell"] != null ? (string)o["bell"] : null;
            d.Loop = o["loop"] != null ? (string)o["loop"] : null;
            // Every offset is added to this starting position, so the scene's own placement is the
            // zero point of the track.
            d.Rest = root.position;

            JArray hb = o["hitbox"] as JArray;
            Vector3 hbSize = hb != null && hb.Count == 3
                ? new Vector3((float)hb[0], (float)hb[1], (float)hb[2])
                : new Vector3(2.9f, 3.2f, 14.4f);
            // The default size has the car's length on z. When the tram runs along x, length and
            // width swap to keep the box lengthwise.
            if (d.AlongX) hbSize = new Vector3(hbSize.z, hbSize.y, hbSize.x);

            Rigidbody body = root.GetComponent<Rigidbody>();
            if (body == null) body = root.gameObject.AddComponent<Rigidbody>();
            // Kinematic, so that MovePosition carries the car without gravity or collisions
            // pushing it off its computed track.
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.useGravity = false;
            d.Body = body;

            // the same Damager the hazards use: a trigger the size of the train car, under the
            // root so it goes wherever the car goes. Its fields are set by reflection, then read
            // back; if they did not take, the hitbox is dropped.
            string hitDesc = "no Damager type";
            Item trainItem = null;
            try { trainItem = Kit.FindItem("Train"); } catch (Exception) { }
            GameObject hb2 = new GameObject("TramHitbox");
            // The hitbox stays inactive until its fields are set.
            hb2.SetActive(false);          // stays inactive until its fields are set
            hb2.transform.SetParent(root, false);
            // The hitbox is raised by half its height so its bottom sits level with the root.
            hb2.transform.localPosition = new Vector3(0f, hbSize.y / 2f, 0f);
            BoxCollider col = hb2.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = hbSize;
            // the point the push comes from, moved beside the car on each hit
            Transform from = new GameObject("TramKnockFrom").transform;
            from.SetParent(root, false);
            from.localPosition = new Vector3(0f, 1f, 0f);
            Damager dmg = hb2.AddComponent<Damager>();
            Reflect.Set(dmg, "mainCollider", col);
            Reflect.Set(dmg, "active", true);
            Reflect.Set(dmg, "kill", false);
            Reflect.Set(dmg, "damage", F(o, "damage", 30f));
            Reflect.Set(dmg, "forceMagnitude", F(o, "force", 200f));
            Reflect.Set(dmg, "upwardForce", F(o, "up", 150f));
            Reflect.Set(dmg, "flattenForce", true);
            Reflect.Set(dmg, "includeRagdolls", true);
            Reflect.Set(dmg, "forcePoint", from);
            Reflect.Set(dmg, "forceType", Damager.ForceType.Direct);
            if (trainItem != null) Reflect.Set(dmg, "item", trainItem);
            // on each hit, put the force point 20 m from the car's centre on the side away from
            // the victim and 1 m up, so the push throws the victim off the track
            dmg.OnHitCharacter += victim =>
            {
                try
                {
                    Vector3 p = victim.transform.position, c = root.position;
                    if (d.AlongX)
                    {
                        float side = p.z >= c.z ? 1f : -1f;
                        // For a tram along x, a victim at greater z than the centre gets the push
                        // point 20 m on the lower-z side. The push then runs across the track
                        // toward +z.
                        from.position = new Vector3(p.x, c.y + 1f, c.z - side * 20f);
                    }
                    else
                    {
                        float side = p.x >= c.x ? 1f : -1f;
                        from.position = new Vector3(c.x - side * 20f, c.y + 1f, p.z);
                    }
                }
                catch (Exception) { }
            };
            object kill = Reflect.Get<object>(dmg, "kill");
            object dmgv = Reflect.Get<object>(dmg, "damage");
            // If the reflected writes did not take, "kill" is not false or damage differs from the
            // configured value by more than 0.01. The hitbox is then destroyed, so a wrongly set
            // Damager cannot kill.
            if (!(kill is bool) || (bool)kill
                || !(dmgv is float) || Mathf.Abs((float)dmgv - F(o, "damage", 30f)) > 0.01f)
            {
                UnityEngine.Object.Destroy(hb2);
                return "tram: Damager fields did not take (kill " + kill + ", damage " + dmgv
                    + "): the tram runs without a hit";
            }
            hitDesc = "damage " + F(o, "damage", 30f) + ", force " + F(o, "force", 200f) + " + up "
                + F(o, "up", 150f) + " sideways, item "
                + (trainItem != null ? trainItem.name : "none");
            hb2.SetActive(true);

            return "tram: " + root.name + " along " + (d.AlongX ? "x" : "z") + " " + d.A + ".." + d.B
                + " at " + d.Speed + " m/s, wait " + d.Wait + " s, cycle " + d.Cycle.ToString("F1")
                + " s, hitbox " + hbSize + ", " + hitDesc + ", warn " + (warn != null ? warn.name : "none");
        }

        /// <summary>
        /// Depth-first search by exact name that returns the first match, including t itself.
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

        private static float F(JObject o, string k, float def)
        {
            // Any field present is cast to float; only a missing field falls back to the default.
            return o[k] != null ? (float)o[k] : def;
        }
    }

    /// <summary>The tram itself: one trapezoid cycle, pushed every physics tick on every
    /// machine, with the warning lights read off the same clock.</summary>
    internal class TramDriver : MonoBehaviour
    {
        public bool AlongX;
        public float A, B, Speed, Accel, Wait, WarnRange;
        public Vector3 Rest;
        public Transform Warn;   // child lights A and B, flashing in turn while the car is near
        public string Bell;      // event GUID rung once when the car comes near
        public string Loop;      // event GUID played while the car moves
        // set by Build: when present the car is moved through this kinematic rigidbody
        public Rigidbody Body;
        private GameObject _warnA, _warnB;
        private bool _warnLooked;
        /// <summary>
        /// Static, so it holds the offset from the most recent FixedUpdate of any tram.
        /// </summary>
        public static float LastOffset;
        private float _offset;   // this car's own, for its warning

        private float L { get { return Mathf.Abs(B - A); } }
        /// <summary>
        /// Ta is the time to reach full speed. The accel floor of 0.1 keeps the division finite.
        /// </summary>
        private float Ta { get { return Speed / Mathf.Max(0.1f, Accel); } }
        private float Da { get { return 0.5f * Accel * Ta * Ta; } }
        public float Drive
        {
            get
            {
                // With the defaults of 240 m, 16 m/s and 4 m/s²: Ta is 4 s and Da is 32 m. Drive
                // is then 2·4 + (240 − 64)/16 = 19 s, and Cycle is 2·(19 + 9) = 56 s.
                return L > 2f * Da
                    ? 2f * Ta + (L - 2f * Da) / Speed
                    : 2f * Mathf.Sqrt(L / Mathf.Max(0.1f, Accel));
            }
        }
        public float Cycle { get { return 2f * (Drive + Wait); } }

        // how far along the move the car is u seconds in: ramped up, held, ramped down
        private float Along(float u)
        {
            float drive = Drive;
            if (L <= 2f * Da)
            {
                float half = drive / 2f;
                return u < half ? 0.5f * Accel * u * u : L - 0.5f * Accel * (drive - u) * (drive - u);
            }
            if (u < Ta) return 0.5f * Accel * u * u;
            if (u < drive - Ta) return Da + Speed * (u - Ta);
            return L - 0.5f * Accel * (drive - u) * (drive - u);
        }

        // the network tick time when fishnet is up, so every machine agrees on where the car
        // is; smoothed, and snapped when it jumps by more than half a second
        private double _clock; private bool _clockSet;
        /// <summary>
        /// The raw tick time is blended 20% per call toward the target, which hides tick jitter. A
        /// gap over 0.5 s, such as the first tick arriving or a resync, jumps straight to it.
        /// </summary>
        private double Clock()
        {
            double t = Time.timeAsDouble;
            try
            {
                TimeManager tm = InstanceFinder.TimeManager;
                if (tm != null && tm.Tick > 0) t = (tm.Tick + tm.GetTickPercentAsDouble()) * tm.TickDelta;
            }
            catch (Exception) { }
            if (!_clockSet || Math.Abs(t - _clock) > 0.5) { _clock = t; _clockSet = true; }
            else _clock += (t - _clock) * 0.2;
            return _clock;
        }
        /// <summary>
        /// The phase order is drive B→A, wait at A, drive A→B, wait at B. The wrap handles negative
        /// times.
        /// </summary>
        public float OffsetAt(double t)
        {
            float drive = Drive, cycle = Cycle;
            float p = (float)(t % cycle);
            if (p < 0f) p += cycle;
            if (p < drive) return B + (A - B) * (Along(p) / L);
            p -= drive;
            if (p < Wait) return A;
            p -= Wait;
            if (p < drive) return A + (B - A) * (Along(p) / L);
            return B;
        }

        private void FixedUpdate()
        {
            // one physics step ahead, absolute placement, nothing accumulates
            float offset = OffsetAt(Clock() + Time.fixedDeltaTime);
            LastOffset = _offset = offset;
            Vector3 p = Rest + (AlongX ? new Vector3(offset, 0f, 0f) : new Vector3(0f, 0f, offset));
            if (Body != null) Body.MovePosition(p);
            else transform.position = p;
        }

        private void Update()
        {
            // Near means moving and within WarnRange of the starting position (offset 0), not near
            // the player.
            bool near = Mathf.Abs(_offset) < WarnRange && Moving();
            if (Warn != null)
            {
                // A and B flash in turn while the car is near, both dark otherwise
                _flash += Time.deltaTime;
                // Each light stays on for 0.45 s, then the other takes over.
                bool on = near && ((int)(_flash / 0.45f) % 2) == 0;
                if (!_warnLooked)
                {
                    _warnLooked = true;
                    Transform a = Warn.Find("A"), b = Warn.Find("B");
                    _warnA = a != null ? a.gameObject : null;
                    _warnB = b != null ? b.gameObject : null;
                }
                if (_warnA != null) _warnA.SetActive(near && on);
                if (_warnB != null) _warnB.SetActive(near && !on);
            }
            // The bell rings once each time the car enters the near zone.
            if (near && !_wasNear) Ring();
            _wasNear = near;
            Sound(Moving());
        }
        private bool _wasNear;
        private float _flash;

        // whether the car is under way in either direction, read from the phase of the cycle
        private bool Moving()
        {
            // This reads the clock as last smoothed in FixedUpdate, so it lags by at most one
            // physics step.
            double t = _clock;
            float drive = Drive, cycle = Cycle;
            float p = (float)(t % cycle);
            if (p < 0f) p += cycle;
            return p < drive || (p >= drive + Wait && p < 2f * drive + Wait);
        }

        private void Ring()
        {
            if (string.IsNullOrEmpty(Bell)) return;
            try { FMODUnity.RuntimeManager.PlayOneShot(FMOD.GUID.Parse(Bell), transform.position); }
            catch (Exception e) { Kit.Log("[tram] bell: " + e.Message); Bell = null; }
        }

        private FMOD.Studio.EventInstance _loop;
        private bool _loopOn, _loopTried;

        // play the loop in 3D at the car while it moves, stop it while parked
        private void Sound(bool moving)
        {
            if (string.IsNullOrEmpty(Loop)) return;
            try
            {
                if (!_loopTried)
                {
                    _loopTried = true;
                    _loop = FMODUnity.RuntimeManager.CreateInstance(FMOD.GUID.Parse(Loop));
                }
                // The position is updated every frame even while the loop is stopped, so a restart
                // begins at the car.
                if (!_loop.isValid()) return;
                _loop.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position + Vector3.up));
                if (moving && !_loopOn) { _loop.start(); _loopOn = true; }
                else if (!moving && _loopOn) { _loop.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT); _loopOn = false; }
            }
            catch (Exception e)
            {
                Kit.Log("[tram] loop: " + e.Message);
                Loop = null;
            }
        }

        private void OnDestroy()
        {
            try
            {
                if (_loop.isValid()) { _loop.stop(FMOD.Studio.STOP_MODE.IMMEDIATE); _loop.release(); }
            }
            catch (Exception) { }
        }
    }
}

using System;
using FishNet;
using FMOD.Studio;
using FMODUnity;
using Hazards;
using Items;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BriraVel
{
    // The "tram" section: a tram that runs a fixed line back and forth, up to speed and
    // then back down to a stop at each end with a wait between. A trigger box
    // on the car carries the game's own Damager, which hits and shoves anyone
    // it touches sideways off the line
    internal static class Tram
    {
        public static string Build(Scene scene, JObject o)
        {
            var rootName = o["root"] != null ? (string)o["root"] : "TramMover";
            Transform root = null, warn = null;
            foreach (var r in scene.GetRootGameObjects())
            {
                // Both searches are depth-first from each scene root in order, by exact name, and
                // the first match wins.
                if (root == null) root = Find(r.transform, rootName);
                if (warn == null && !string.IsNullOrEmpty(o["warn"] != null ? (string)o["warn"] : null))
                    warn = Find(r.transform, (string)o["warn"]);
            }
            if (root == null) return "tram: no '" + rootName + "' in the scene";
            var d = root.gameObject.AddComponent<TramDriver>();
            d.AlongX = o["axis"] != null && (string)o["axis"] == "x";
            var ends = o["ends"] as JArray;
            // When ends is given, it must hold two numbers. A and B are offsets from the car's
            // placed position, not world coordinates.
            d.A = ends != null ? (float)ends[0] : -120f;
            d.B = ends != null ? (float)ends[1] : 120f;
            d.Speed = F(o, "speed", 16f);
            d.Accel = F(o, "accel", 4f);
            d.Wait = F(o, "wait", 9f);
            d.WarnRange = F(o, "warnRange", 45f);
            d.Warn = warn;
            d.Bell = o["bell"] != null ? (string)o["bell"] : null;
            d.Loop = o["loop"] != null ? (string)o["loop"] : null;
            // the hitbox is given with its length along z: a tram running
            // along x swaps its x and z sizes
            d.Rest = root.position;
            var h = o["hitbox"] as JArray;
            var size = h != null && h.Count == 3
                ? new Vector3((float)h[0], (float)h[1], (float)h[2])
                : new Vector3(2.9f, 3.2f, 14.4f);
            // The default 2.9 x 3.2 x 14.4 box becomes 14.4 x 3.2 x 2.9 for a tram running along
            // x.
            if (d.AlongX) size = new Vector3(size.z, size.y, size.x);
            // a kinematic, interpolated rigidbody on the car, moved with
            // MovePosition
            var body = root.GetComponent<Rigidbody>();
            if (body == null) body = root.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.useGravity = false;
            d.Body = body;
            var damage = "no Damager type";
            Item train = null;
            try { train = AGDKit.Kit.FindItem("Train"); } catch { }
            var go = new GameObject("TramHitbox");
            // The hitbox stays inactive until the Damager fields are checked. It is activated only
            // if they took.
            go.SetActive(false);
            go.transform.SetParent(root, false);
            // The box is raised by half its height, so its bottom sits at the car's origin.
            go.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            var from = new GameObject("TramKnockFrom").transform;
            from.SetParent(root, false);
            from.localPosition = new Vector3(0f, 1f, 0f);
            var damager = go.AddComponent<Damager>();
            AGDKit.Reflect.Set(damager, "mainCollider", box);
            AGDKit.Reflect.Set(damager, "active", true);
            AGDKit.Reflect.Set(damager, "kill", false);
            AGDKit.Reflect.Set(damager, "damage", F(o, "damage", 30f));
            AGDKit.Reflect.Set(damager, "forceMagnitude", F(o, "force", 200f));
            AGDKit.Reflect.Set(damager, "upwardForce", F(o, "up", 150f));
            AGDKit.Reflect.Set(damager, "flattenForce", true);
            AGDKit.Reflect.Set(damager, "includeRagdolls", true);
            AGDKit.Reflect.Set(damager, "forcePoint", from);
            AGDKit.Reflect.Set(damager, "forceType", default(Damager.ForceType));
            if (train != null)
                AGDKit.Reflect.Set(damager, "item", train);
            // the shove comes from 20 m off the side the victim is not on, so
            // it pushes them sideways away from the track
            // The side is found on the cross axis relative to the car's centre, and a victim
            // exactly on the centre line counts as the + side. Along x, a car at z=0 and a victim
            // at z=0.5 put the force point at z=-20, level with the victim along the line.
            damager.OnHitCharacter += victim =>
            {
                try
                {
                    var at = victim.transform.position;
                    var car = root.position;
                    if (d.AlongX)
                    {
                        var side = at.z >= car.z ? 1f : -1f;
                        from.position = new Vector3(at.x, car.y + 1f, car.z - side * 20f);
                    }
                    else
                    {
                        var side = at.x >= car.x ? 1f : -1f;
                        from.position = new Vector3(car.x - side * 20f, car.y + 1f, at.z);
                    }
                }
                catch { }
            };
            // The fields are read back to check that the reflected writes took. If kill is not
            // false, or damage is off by more than 0.01, the hitbox is destroyed and the tram runs
            // without a hit.
            var kill = AGDKit.Reflect.Get<object>(damager, "kill");
            var dealt = AGDKit.Reflect.Get<object>(damager, "damage");
            if (!(kill is bool) || (bool)kill || !(dealt is float) || Mathf.Abs((float)dealt - F(o, "damage", 30f)) > 0.01f)
            {
                UnityEngine.Object.Destroy(go);
                return "tram: Damager fields did not take (kill " + (kill != null ? kill.ToString() : null)
                    + ", damage " + (dealt != null ? dealt.ToString() : null) + "): the tram runs without a hit";
            }
            damage = "damage " + F(o, "damage", 30f) + ", force " + F(o, "force", 200f) + " + up " + F(o, "up", 150f)
                + " sideways, item " + (train != null ? train.name : "none");
            go.SetActive(true);
            return "tram: " + root.name + " along " + (d.AlongX ? "x" : "z") + " " + d.A + ".." + d.B + " at " + d.Speed
                + " m/s, wait " + d.Wait + " s, cycle " + d.Cycle.ToString("F1") + " s"
                + ", hitbox " + size + ", " + damage + ", warn " + (warn != null ? warn.name : "none");
        }
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (var i = 0; i < t.childCount; i++)
            {
                var f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }
        /// <summary>
        /// A key that is present but not a number throws here.
        /// </summary>
        private static float F(JObject o, string k, float def) => o[k] != null ? (float)o[k] : def;
    }

    // Moves the car along its line by the network clock, flashes the warning
    // lights, rings the bell and plays the running sound
    internal class TramDriver : MonoBehaviour
    {
        public bool AlongX;
        public float A, B, Speed, Accel, Wait, WarnRange;
        public Vector3 Rest;
        public Transform Warn;
        public string Bell, Loop;
        public Rigidbody Body;
        private GameObject _warnA, _warnB;
        private bool _warnLooked;

        public static float LastOffset;
        private float _offset;
        private float L => Mathf.Abs(this.B - this.A);
        /// <summary>
        /// Ta is the time to reach speed, with Accel floored at 0.1. Da is the distance covered
        /// while doing so. With speed 16 and accel 4, Ta is 4 s and Da is 32 m.
        /// </summary>
        private float Ta => this.Speed / Mathf.Max(0.1f, this.Accel);
        private float Da => 0.5f * this.Accel * this.Ta * this.Ta;
        /// <summary>
        /// A line no longer than two ramps never reaches speed. With accel 4 and a 40 m line, a run
        /// takes 2·√10 ≈ 6.3 s. With the defaults (240 m), a run takes 8 + 176/16 = 19 s.
        /// </summary>
        public float Drive // run time, end to end
            => this.L <= 2f * this.Da ? 2f * Mathf.Sqrt(this.L / Mathf.Max(0.1f, this.Accel))
             : 2f * this.Ta + (this.L - 2f * this.Da) / this.Speed;
        /// <summary>
        /// Two runs and two waits. With the defaults this is 2 × (19 + 9) = 56 s.
        /// </summary>
        public float Cycle => 2f * (this.Drive + this.Wait);

        // distance along one end-to-end run for a time u in [0, Drive]: up to
        // speed, along, back down to 0
        private float Along(float u)
        {
            var dr = this.Drive;
            if (this.L <= 2f * this.Da)
            {
                // On a short line the profile is symmetric: it accelerates for the first half and
                // mirrors that for the second half.
                var half = dr / 2f;
                return u < half ? 0.5f * this.Accel * u * u : this.L - 0.5f * this.Accel * (dr - u) * (dr - u);
            }
            if (u < this.Ta) return 0.5f * this.Accel * u * u;
            if (u < dr - this.Ta) return this.Da + this.Speed * (u - this.Ta);
            return this.L - 0.5f * this.Accel * (dr - u) * (dr - u);
        }

        // the network tick clock when there is one, else local time, eased
        // toward: a jump of more than half a second is taken at once
        private double _clock;
        private bool _clockSet;
        private double Clock()
        {
            var raw = Time.timeAsDouble;
            try
            {
                var tm = InstanceFinder.TimeManager;
                if (tm != null && tm.Tick > 0u)
                    raw = (tm.Tick + tm.GetTickPercentAsDouble()) * tm.TickDelta;
            }
            catch { }
            // Each call closes 20% of the gap, so raw 10.0 against a clock of 9.9 gives 9.92. A
            // gap of 0.6 s snaps straight to the raw time.
            if (!_clockSet || Math.Abs(raw - this._clock) > 0.5) { this._clock = raw; _clockSet = true; }
            else this._clock += (raw - this._clock) * 0.2;
            return this._clock;
        }

        // the car's offset along its axis at time t: B to A, wait, A to B, wait
        public float OffsetAt(double t)
        {
            float cyc = this.Cycle, dr = this.Drive;
            // Time is wrapped into [0, cycle), even when it is negative. The position comes only
            // from the clock, so peers that share the tick clock compute the same offset.
            float c = (float)(t % cyc);
            if (c < 0f) c += cyc;
            if (c < dr) return this.B + (this.A - this.B) * (this.Along(c) / this.L);
            c -= dr;
            if (c < this.Wait) return this.A;
            c -= this.Wait;
            if (c < dr) return this.A + (this.B - this.A) * (this.Along(c) / this.L);
            return this.B;
        }

        private void FixedUpdate()
        {
            // where the car should be at the end of this fixed step
            var off = this.OffsetAt(this.Clock() + Time.fixedDeltaTime);
            LastOffset = _offset = off;
            var pos = this.Rest + (this.AlongX ? new Vector3(off, 0f, 0f) : new Vector3(0f, 0f, off));
            if (this.Body != null) this.Body.MovePosition(pos);
            else this.transform.position = pos;
        }

        private void Update()
        {
            // near means this car's last computed offset is within WarnRange of the rest position
            // and the car is on a run, not waiting at an end.
            var near = Mathf.Abs(_offset) < this.WarnRange && Moving();
            if (this.Warn != null)
            {
                _flash += Time.deltaTime;
                // h flips every 0.45 s, so lights A and B alternate while near.
                var h = near && (int)(_flash / 0.45f) % 2 == 0;
                if (!_warnLooked)
                {
                    _warnLooked = true;
                    // the two lights are the warning object's children A and B
                    var oa = this.Warn.Find("A");
                    var ob = this.Warn.Find("B");
                    _warnA = oa != null ? oa.gameObject : null;
                    _warnB = ob != null ? ob.gameObject : null;
                }
                if (_warnA != null) _warnA.SetActive(near && h);
                if (_warnB != null) _warnB.SetActive(near && !h);
            }
            // The bell rings once each time near switches on.
            if (near && !_wasNear) Ring();
            _wasNear = near;
            Sound(Moving());
        }

        private bool Moving()
        {
            var cyc = this.Cycle;
            var dr = this.Drive;
            // _clock is the value eased in the last FixedUpdate. A run counts as moving, and both
            // waits count as stopped.
            var c = (float)(_clock % cyc);
            if (c < 0f) c += cyc;
            return c < dr || (c >= dr + this.Wait && c < 2f * dr + this.Wait);
        }

        private void Ring()
        {
            if (string.IsNullOrEmpty(this.Bell)) return;
            // An unparsable GUID or a play failure is logged once. Bell is then cleared, so it is
            // never retried.
            try { RuntimeManager.PlayOneShot(FMOD.GUID.Parse(this.Bell), this.transform.position); }
            catch (Exception e) { AGDKit.Kit.Log("[tram] bell: " + e.Message); this.Bell = null; }
        }

        // the running sound starts while the car moves and fades out when it
        // stops; it follows the car each frame
        private EventInstance _loop;
        private bool _loopOn, _loopTried;
        private void Sound(bool moving)
        {
            if (string.IsNullOrEmpty(this.Loop)) return;
            try
            {
                // The instance is created only once. If it is invalid, the running sound never
                // plays.
                if (!_loopTried) { _loopTried = true; _loop = RuntimeManager.CreateInstance(FMOD.GUID.Parse(this.Loop)); }
                if (!_loop.isValid()) return;
                // The sound is placed 1 m above the car's origin.
                _loop.set3DAttributes(RuntimeUtils.To3DAttributes(this.transform.position + Vector3.up));
                if (moving && !_loopOn) { _loop.start(); _loopOn = true; }
                else if (!moving && _loopOn) { _loop.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT); _loopOn = false; }
            }
            catch (Exception e) { AGDKit.Kit.Log("[tram] loop: " + e.Message); this.Loop = null; }
        }
        private float _flash;
        private bool _wasNear;
        private void OnDestroy()
        {
            // On destroy the sound stops without a fade, and the instance is released.
            try { if (_loop.isValid()) { _loop.stop(FMOD.Studio.STOP_MODE.IMMEDIATE); _loop.release(); } }
            catch { }
        }
    }
}

/*
 * Drives a transform or rigidbody around a looping cycle of key poses, where the pose is computed
 * from a shared clock plus Offset rather than accumulated frame by frame. The clock is network
 * tick time once FishNet's TimeManager is ticking, otherwise local time, and it is smoothed in
 * Clock. FixedUpdate sets the clock, evaluates the pose one fixed step ahead, toggles the
 * collider, carries riders and moves the body. Update does nothing until FixedUpdate has set the
 * clock; it then reads the same clock to flash the beacon, ring the bell when a warning begins and
 * start or stop the loop sound. The statics LastPos, LastMoving, Carried and the rider cache are
 * shared by every mover.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using FishNet;
using UnityEngine;
using AGDKit;

namespace BriraVel
{
    /// <summary>
    /// One predefined motion: steps through its key poses, holding at each
    /// and travelling to the next. Poses are relative to RestPos. A warning
    /// beacon (children A and B) flashes and a bell rings while a run is
    /// about to start; a loop sound plays while moving. With Carry the local
    /// player standing on it goes along.
    /// </summary>
    internal class MoverDriver : MonoBehaviour
    {
        public readonly List<Key> Keys = new List<Key>();

        public bool Linear; // straight travel instead of eased
        public bool Always; // the collider stays on while parked
        public bool Carry; // riders go with the lift
        /// <summary>
        /// Offset shifts this mover's phase in the cycle, in seconds; WarnLead is how many seconds
        /// before a travel the warning starts.
        /// </summary>
        public float Offset, WarnLead;
        public Vector3 Spin; // degrees/s
        public Vector3 RestPos;
        public Quaternion RestRot;
        public Transform Warn;
        public string Bell; // rung as a warning starts
        public string Loop; // running sound while moving
        public Rigidbody Body;
        public Collider Hit;

        /// <summary>
        /// At and Rot (Euler degrees) are offsets from the rest pose, Hold is seconds parked at
        /// this key, and Travel is seconds spent arriving at this key from the previous one, so the
        /// first key's Travel is the wrap from the last key.
        /// </summary>
        public class Key { public Vector3 At, Rot; public float Travel, Hold; }
        public static int Count;
        /// <summary>
        /// Every mover writes these in FixedUpdate, so they describe whichever mover ran last.
        /// </summary>
        public static Vector3 LastPos; // last position a mover drove
        public static bool LastMoving; // it is mid-run

        /// <summary>
        /// The beacon children are looked up once; _wasWarn holds the previous warning state for
        /// edge detection.
        /// </summary>
        GameObject _warnA, _warnB; bool _warnLooked, _wasWarn;
        float _flash;
        double _clock; bool _clockSet;
        Vector3 _lastPos; Quaternion _lastRot; bool _posed;
        public static int Carried;
        /// <summary>
        /// Only one attempt is made to create the loop instance, even if the result is invalid.
        /// </summary>
        EventInstance _loop; bool _loopOn, _loopTried;
        /// <summary>
        /// Static, so a refresh by any mover serves all movers for the next half second.
        /// </summary>
        static readonly List<KinematicCharacterController.KinematicCharacterMotor> _riders = new();
        static float _ridersAt = -99f;

        public float Cycle
        {
            get
            {
                float total = 0f;
                // Travel counts only with two or more keys; for example keys with Hold 2, Travel 3
                // and Hold 1, Travel 4 give 10 seconds, while a single key with Hold 2 gives 2.
                foreach (var k in Keys) total += k.Hold + (Keys.Count > 1 ? k.Travel : 0f);
                return Mathf.Max(0.1f, total);
            }
        }

        // network tick time where available, so every client shows the same pose
        double Clock()
        {
            double now = Time.timeAsDouble;
            try
            {
                var tm = InstanceFinder.TimeManager;
                // Tick count plus the fraction into the current tick, times the tick length, gives
                // seconds that agree across clients.
                if (tm != null && tm.Tick > 0) now = (tm.Tick + tm.GetTickPercentAsDouble()) * tm.TickDelta;
            }
            catch (Exception) { } // FishNet not up yet
            // A jump of more than half a second snaps straight to the source; smaller gaps close
            // by 20% per call, e.g. a clock at 10.0 with source 10.1 becomes 10.02.
            if (!_clockSet || Math.Abs(now - _clock) > 0.5)
            {
                _clock = now;
                _clockSet = true;
            }
            else _clock += (now - _clock) * 0.2;
            return _clock;
        }

        void Awake() { Count++; }

        // which segment the clock is in, and how far along it
        void At(double t, out Key from, out Key to, out float u, out float untilTravel)
        {
            double cycle = Cycle;
            float p = (float)((t + Offset) % cycle);
            // C# % keeps the sign of the dividend, so a negative time plus offset is wrapped into
            // 0..cycle here.
            if (p < 0) p += (float)cycle;
            int n = Keys.Count;
            for (int i = 0; i < n; i++)
            {
                var k = Keys[i];
                // During a hold untilTravel is the hold time left; with a single key there is
                // never a travel, so MaxValue keeps the lead warning from firing.
                if (p < k.Hold) { from = to = k; u = 0; untilTravel = n > 1 ? k.Hold - p : float.MaxValue; return; }
                p -= k.Hold;
                if (n < 2) break;
                var b = Keys[(i + 1) % n];
                // Using the earlier example at p = 3.5: past the first hold p is 1.5, which is
                // under the second key's Travel of 4, so this is first to second key with u =
                // 0.375.
                if (p < b.Travel) { from = k; to = b; u = p / b.Travel; untilTravel = 0; return; }
                p -= b.Travel;
            }
            // Reached only if rounding leaves p beyond every segment; it is treated as the start
            // of the first key's hold.
            from = to = Keys[0]; u = 0; untilTravel = n > 1 ? Keys[0].Hold : float.MaxValue;
        }

        void FixedUpdate()
        {
            double t = Clock() + Time.fixedDeltaTime; // the transform applied next frame
            At(t, out var from, out var to, out float u, out _);
            // Smoothstep easing: u = 0.25 gives 0.0625 × 2.5 = 0.15625, starting and ending with
            // zero speed.
            float s = Linear ? u : u * u * (3f - 2f * u);
            Vector3 pos = RestPos + Vector3.LerpUnclamped(from.At, to.At, s);
            // Euler angles are interpolated component by component, so going from 0 to 270 on y
            // turns three quarters of a circle.
            Quaternion rot = Quaternion.Euler(Vector3.LerpUnclamped(from.Rot, to.Rot, s));
            if (Spin != Vector3.zero)
            {
                double st = t + Offset;
                // The spin angle comes from absolute time, so all clients agree; it is applied on
                // the left, outside the key rotation, and RestRot is applied innermost.
                rot = Quaternion.Euler((float)(st * Spin.x % 360d), (float)(st * Spin.y % 360d), (float)(st * Spin.z % 360d)) * rot;
            }
            rot *= RestRot;
            bool moving = from != to || Spin != Vector3.zero;
            LastPos = pos;
            LastMoving = moving;
            // With Always off the collider exists only while moving or spinning; it is written
            // only on change.
            if (Hit != null) { bool on = Always || moving; if (Hit.enabled != on) Hit.enabled = on; }
            // Carrying needs the previous pose, so it is skipped on the first step and runs before
            // _lastPos is overwritten.
            if (Carry && _posed) CarryRiders(pos, rot);
            _lastPos = pos; _lastRot = rot; _posed = true;
            if (Body != null) { Body.MovePosition(pos); Body.MoveRotation(rot); }
            else { transform.position = pos; transform.rotation = rot; }
        }

        void CarryRiders(Vector3 pos, Quaternion rot)
        {
            // Nothing to carry when the pose has not changed.
            if (pos == _lastPos && rot == _lastRot) return;
            // the local player's motors, looked up again every half second
            if (Time.time - _ridersAt > 0.5f)
            {
                _ridersAt = Time.time;
                _riders.Clear();
                foreach (var c in FindObjectsByType<Character.CoreCharacterController>(FindObjectsSortMode.None))
                {
                    // Only owned controllers with a Player, that is the local player, are carried.
                    if (c == null || !c.IsOwner || c.Player == null) continue;
                    var motor = c.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                    if (motor != null) _riders.Add(motor);
                }
            }
            var delta = rot * Quaternion.Inverse(_lastRot);
            for (int n = 0; n < _riders.Count; n++)
            {
                var km = _riders[n];
                if (km == null || !km.enabled) continue;
                var ground = km.GroundingStatus;
                // A rider counts only if stably grounded on a collider inside this mover's
                // hierarchy.
                if (!ground.IsStableOnGround || ground.GroundCollider == null || !ground.GroundCollider.transform.IsChildOf(transform)) continue;
                try
                {
                    var c = km.GetComponent<Character.CoreCharacterController>();
                    // Dead, ghost or ragdolled characters are skipped, and any exception while
                    // checking skips that rider.
                    if (c == null || !c.IsAlive || c.isGhost || c.RagdollController.IsRagdoll) continue;
                }
                catch (Exception) { continue; }
                // The rider's offset from the old position is rotated by this step's rotation and
                // added to the new position; for example a pure lift of 0.1 up takes a rider at
                // old + (1,0,0) to new + (1,0,0).
                km.SetPosition(pos + delta * (km.TransientPosition - _lastPos), false);
                Carried++;
            }
        }

        void Update()
        {
            if (!_clockSet) return;
            At(_clock, out var from, out var to, out _, out float untilTravel);
            bool moving = from != to;
            // Spin alone does not trigger the warning; travel or the last WarnLead seconds of a
            // hold does.
            bool warn = moving || (WarnLead > 0 && untilTravel <= WarnLead);
            if (Warn != null)
            {
                _flash += Time.deltaTime;
                // The lit child alternates every 0.45 s; at _flash 0.5 the quotient is 1, so B is
                // lit.
                bool a = (int)(_flash / 0.45f) % 2 == 0;
                if (!_warnLooked)
                {
                    _warnLooked = true;
                    var aChild = Warn.Find("A"); var bChild = Warn.Find("B");
                    _warnA = aChild != null ? aChild.gameObject : null;
                    _warnB = bChild != null ? bChild.gameObject : null;
                }
                if (_warnA != null) _warnA.SetActive(warn && a);
                if (_warnB != null) _warnB.SetActive(warn && !a);
            }
            // The bell rings only on the rising edge of the warning.
            if (warn && !_wasWarn) Ring();
            _wasWarn = warn;
            Sound(moving || Spin != Vector3.zero);
        }

        void Ring()
        {
            if (string.IsNullOrEmpty(Bell)) return;
            try { RuntimeManager.PlayOneShot(FMOD.GUID.Parse(Bell), transform.position); }
            catch (Exception e) { Kit.Log("[movers] bell: " + e.Message); Bell = null; }
        }

        void Sound(bool moving)
        {
            if (string.IsNullOrEmpty(Loop)) return;
            try
            {
                if (!_loopTried) { _loopTried = true; _loop = RuntimeManager.CreateInstance(FMOD.GUID.Parse(Loop)); }
                if (!_loop.isValid()) return;
                // The 3D position follows the mover every frame; start and stop happen only on
                // state changes.
                _loop.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                if (moving && !_loopOn) { _loop.start(); _loopOn = true; }
                else if (!moving && _loopOn) { _loop.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT); _loopOn = false; }
            }
            catch (Exception e) { Kit.Log("[movers] loop: " + e.Message); Loop = null; }
        }

        void OnDestroy()
        {
            // Stops without fade and releases the instance, since no later Update will stop it.
            try { if (_loop.isValid()) { _loop.stop(FMOD.Studio.STOP_MODE.IMMEDIATE); _loop.release(); } }
            catch (Exception) { }
        }
    }
}

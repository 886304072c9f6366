using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AGDKit;
using AGD.ModAPI;
using Character;
using Items;
using Animancer;
using FishNet;
using FishNet.Object;

namespace BriraVel
{
    /// <summary>
    /// A gust: every round it blows out of one spot on the compass, a few seconds warning
    /// first (horn, bust holding its breath), then shoves whatever is standing there,
    /// for real: its physics (clients) and its character-controller velocity (own char).
    /// </summary>
    public class GustDriver : MonoBehaviour
    {
        public float Period, Offset, Warn, Blow, Calm0;
        public float Push, Speed;
        public float Ramp, Shelter;
        /// Where the bust floats: Ring metres out from Centre toward the wind, Height up.
        public float Ring, Height;
        public int Seed, Dirs, Lines, Calm;
        public bool Props;
        public Vector3 Centre;
        /// Optional 'wind horn/launcher' node; its localScale is the breath it takes.
        public Transform Bust;
        /// Optional 'cheeks' node: puffed as it draws breath.
        public Transform Cheeks;
        /// Optional 'mouth' node: where the mouth streaks start.
        public Transform Mouth;
        /// Optional sounds: the horn plays at the warning, the other as the gust blows.
        public string Horn;
        public string Sound;
        public string PackDir;
        /// 'Anim|Clip|Frame': the clip a braced character holds, frozen at that frame; a bare
        /// name is a looping clip from the Map Kit bundle, falling back to Fallback; empty: lean only.
        public string BraceAnim;
        public bool Brace;
        /// Knock-down launch speed (m/s) for a character caught out in the open; 0 = off.
        public float Knock, Lift;
        public static GustDriver Instance;

        // the tick clock, smoothed
        private double _clock;
        private bool _clockSet;
        // the client's shared clock: host time minus our unscaled time
        private double _hostT0; private double _hostOffset; private bool _hostT0Set, _hostSynced;
        private float _clockSentAt = -9f;

        // what everyone sees
        public long Cycle;
        public int Phase, PushFrames, Sheltered, Knocked;
        public int BracedFrames;
        public float LastMoved;
        public Vector3 Wind;

        /// <summary>
        /// The static network handlers reach the driver through Instance; the last one to wake
        /// wins.
        /// </summary>
        void Awake() { Instance = this; }

        void OnDestroy()
        {
            // Cleared only if no other driver has taken the slot since.
            if (Instance == this) Instance = null;
            if (_bar != null) _bar.Destroy();
            foreach (Line l in _pool)
                if (l.R != null) Destroy(l.R.gameObject);
        }

        Character.CoreCharacterController _me;
        Character.CoreCharacterController[] _chars;
        int _lastPhase = -1;
        long _lastCycle = long.MinValue;
        Dictionary<int, Vector3> _prev = new Dictionary<int, Vector3>();
        List<Rigidbody> _bodies = new List<Rigidbody>();
        Vector3 _meStart;
        bool _wasLive;
        int _lowSamples;
        float _charsAt = -9f;
        Vector3 _bustScale = Vector3.one, _cheekScale = Vector3.one;

        // bracing: holding CTRL braces your character against the wind, which shrugs most of it off
        private const string BraceMsg = "gust_brace", BracedMsg = "gust_braced", ClockMsg = "gust_clock";
        public static bool TestKey;
        public static readonly Dictionary<int, bool> ForceBrace = new Dictionary<int, bool>();
        bool _myBrace, _sentBrace;
        float _sentAt = -9f, _castAt = -9f;
        Dictionary<int, float> _heard = new Dictionary<int, float>(); // host: when a client said it holds the brace
        HashSet<int> _braced = new HashSet<int>();                    // everyone: who holds one right now
        HashSet<int> _knocked = new HashSet<int>();                   // host: knocked this gust, already
        long _knockCycle = long.MinValue;
        int _barState = -1;
        float _shelterAt = -9f, _barMadeAt = -9f;

        public int BracedSeen { get { return _braced.Count; } }

        static readonly Color Storm = new Color(0.33f, 0.56f, 0.78f);
        static readonly Color Gold = new Color(0.86f, 0.66f, 0.24f);
        static readonly Color Covered = new Color(0.46f, 0.50f, 0.54f);
        static readonly Color Blown = new Color(0.78f, 0.30f, 0.24f);

        class Bracer
        {
            public Character.CoreCharacterController C;
            public AnimancerLayer Layer;
            public Transform Spine;
            public float Weight;
            public bool On;
        }
        Dictionary<int, Bracer> _bracers = new Dictionary<int, Bracer>();
        const string Fallback = "SledgeHammer|Using_NoItem|0.35"; // the item the storm knight already carries
        const int BraceLayer = 3;
        float _braceFrame = 0.35f;

        StatusBar _bar;
        bool _shelter;
        Material _mat;

        int _shelterMask;

        void Start()
        {
            _shelterMask = LayerMask.GetMask("OuterWall", "Default");
            if (Bust != null)  _bustScale = Bust.localScale;
            if (Cheeks != null) _cheekScale = Cheeks.localScale;
        }

        /// The shared clock: with a mod network, the host's own time, sent to the clients
        /// once a second; without one, FishNet's tick time, smoothed.
        bool Clock(out double t)
        {
            IModNetwork net = AGDKit.Kit.Context != null ? AGDKit.Kit.Context.Network : null;
            if (net == null)
            {
                t = TickClock();
                return true;
            }
            // Uses unscaled time, so a paused or slowed time scale does not stretch the shared
            // clock.
            double now = Time.unscaledTimeAsDouble;
            if (InstanceFinder.IsServerStarted)
            {
                if (!_hostT0Set)
                {
                    // a random whole number of periods back: every host starts at a calm,
                    // but on its own run of directions
                    _hostT0 = now - Period * UnityEngine.Random.Range(0, 1000);
                    _hostT0Set = true;
                }
                t = now - _hostT0;
                if (Time.unscaledTime - _clockSentAt > 1f)
                {
                    _clockSentAt = Time.unscaledTime;
                    float t32 = (float)t;
                    try { net.SendToClients(ClockMsg, delegate(ModWriter w) { w.WriteFloat(t32); }); }
                    catch (Exception) { }
                }
                return true;
            }
            t = now + _hostOffset;
            // Stays false until the first clock message arrives, so before then Update does
            // nothing on a client.
            return _hostSynced;
        }

        static void GotClock(ModReader r)
        {
            float ht = r.ReadFloat();
            GustDriver g = Instance;
            if (g == null || InstanceFinder.IsServerStarted) return;
            double offset = ht - Time.unscaledTimeAsDouble;
            // The first sample, or one more than a second ahead, replaces the offset outright and
            // restarts the count of low samples.
            if (!g._hostSynced || offset - g._hostOffset > 1.0)
            {
                g._hostOffset = offset;
                g._lowSamples = 0;
            }
            else if (g._hostOffset - offset > 1.0)
            {
                // consistently behind by more than a second (host hitched, or we stalled):
                // a couple in a row and we stop waiting for that old offset to be believed
                if (++g._lowSamples >= 2) { g._hostOffset = offset; g._lowSamples = 0; }
            }
            else
            {
                // A sample at or above the held offset is taken at once. A lower one, by under a
                // second, only lets the offset sink 2 ms per sample. Network delay can only make a
                // sample lower, so the offset settles near the least delayed one: held 10.000,
                // sample 9.950 gives 9.998, and sample 10.030 gives 10.030.
                g._hostOffset = Math.Max(g._hostOffset - 0.002, offset);
                g._lowSamples = 0;
            }
            g._hostSynced = true;
        }
        double TickClock()
        {
            // Used when there is no tick yet.
            double t = Time.timeAsDouble;
            try
            {
                FishNet.Managing.Timing.TimeManager tm = InstanceFinder.TimeManager;
                if (tm != null && tm.Tick > 0)
                    t = (tm.Tick + tm.GetTickPercentAsDouble()) * tm.TickDelta;
            }
            catch (Exception) { }
            // A jump of more than half a second snaps the clock; a smaller difference closes by
            // 20% each frame.
            if (!_clockSet || Math.Abs(t - _clock) > 0.5) { _clock = t; _clockSet = true; }
            else _clock += (t - _clock) * 0.2;
            return _clock;
        }

        static int Mix(int seed, long n)
        {
            int h = seed * unchecked((int)0x9E3779B1) ^ unchecked((int)n) * unchecked((int)0x85EBCA77)
                  ^ unchecked((int)(n >> 32)) * unchecked((int)0xC2B2AE35);
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x2C1B3C6D);
            h = (h ^ (int)((uint)h >> 12)) * unchecked((int)0x297A2D39);
            h = h ^ (int)((uint)h >> 15);
            // Masked to non-negative so the callers' % never yields a negative direction.
            return h & 0x7fffffff;
        }
        public int DirOf(long n)
        {
            int d = Mix(Seed, n) % Dirs, prev = Mix(Seed, n - 1) % Dirs;
            // Dirs must be at least 2, because with 1 the modulo by Dirs - 1 divides by zero. A
            // repeat of the previous cycle's raw pick is moved on by 1 to Dirs - 1 steps, which
            // can never land back on it: Dirs 8, d = prev = 3, Mix % 7 = 5 gives (3 + 1 + 5) % 8 =
            // 1. The comparison is against n - 1's raw pick, not its adjusted direction.
            return d != prev ? d : (d + 1 + Mix(Seed + 1, n) % (Dirs - 1)) % Dirs;
        }
        float Angle(long n) { return DirOf(n) * 360f / Dirs; }
        static Vector3 Compass(float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            // 0 degrees is +Z and 90 is +X, so the points run clockwise seen from above. With Dirs
            // 8, point 3 sits at 135 degrees.
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        void Update()
        {
            RefreshChars();
            double c;
            if (!Clock(out c)) return;
            // Kept for the bust's bob in Pose. With a mod network this is the shared time, not the
            // smoothed tick.
            _clock = c;
            c += Offset;
            // Floor rather than truncation, so even a negative time (a negative Offset) leaves p
            // between 0 and Period.
            long cycle = (long)Math.Floor(c / Period);
            float p = (float)(c - cycle * (double)Period);
            // p runs from 0 to Period: calm until Calm0, then Warn seconds of warning, then phase
            // 2 for the rest of the period. That holds even past Blow, where force is already
            // zero.
            int phase = p < Calm0 ? 0 : p < Calm0 + Warn ? 1 : 2;
            float a = Angle(cycle);
            Vector3 to = Compass(a), w = -to;               // blowing from `to`, so it pushes along `w`
            Cycle = cycle; Phase = phase; Wind = w;
            // Runs before _lastPhase and _lastCycle are updated, so Enter can still see the
            // previous phase.
            if (phase != _lastPhase || cycle != _lastCycle) Enter(cycle, phase, w);
            _lastPhase = phase; _lastCycle = cycle;

            float force = 0f, q = 0f;
            if (phase == 2)
            {
                q = p - Calm0 - Warn;
                // Ramps up over Ramp seconds, falls over the last 0.4 s of Blow, and is zero after
                // that. With Ramp 1 and Blow 5: q 0.5 gives 0.5, q 3 gives 1, and q 4.8 gives 0.5.
                force = Mathf.Clamp01(q / Ramp) * Mathf.Clamp01((Blow - q) / 0.4f);
            }
            Bracing(phase);
            Hud(phase, p);
            // Knock-downs wait until 0.4 s into the blow and need more than 30% force.
            if (phase == 2 && force > 0.3f && q > 0.4f) KnockDown(cycle, w, to);
            PushMe(w, to, force);
            if (Props && force > 0f)
            {
                for (int i = 0; i < _bodies.Count; i++)
                {
                    Rigidbody r = _bodies[i];
                    // Half the push as an acceleration over this frame's time, the same at any frame rate.
                    if (r != null && !r.isKinematic) r.AddForce(w * (Push * 0.5f * force * Time.deltaTime), ForceMode.VelocityChange);
                }
            }

            Pose(cycle, p, phase);
            Streaks(phase, w);
        }

        void Enter(long n, int phase, Vector3 w)
        {
            AGDKit.Kit.Log("[gust] cycle " + n + " " + (phase == 1 ? "warn" : phase == 0 ? "calm" : "blow")
                + " from point " + DirOf(n) + "/" + Dirs + " (wind " + w.ToString("F2") + ")"
                + (InstanceFinder.IsServerStarted ? " host" : " client")
                + (_me != null ? ", me at " + _me.transform.position.ToString("F1") : ""));
            Camera cam = Camera.main;
            // the horn sits opposite the wind: wherever you stand, it comes from behind you
            Vector3 hornAt = cam != null ? cam.transform.position - w * 12f : Centre;
            if (phase == 1) Play(Horn, hornAt, 0.9f);
            if (phase == 2)
            {
                Play(Sound, hornAt, 1f);
                PushFrames = Sheltered = Knocked = BracedFrames = 0;
                if (_me != null) _meStart = _me.transform.position;
                _bodies.Clear();
                if (Props)
                    foreach (Rigidbody r in UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                    {
                        // Gathered once, as the blow begins, up to 200. Anything under a
                        // NetworkObject or a character is left out; characters are pushed by
                        // PushMe.
                        if (r.isKinematic || _bodies.Count >= 200) continue;
                        if (r.GetComponentInParent<NetworkObject>() != null
                            || r.GetComponentInParent<CoreCharacterController>() != null) continue;
                        _bodies.Add(r);
                    }
            }
            // _lastPhase still holds the phase being left here, because Update sets it only after
            // Enter. The calm opens the next cycle, so the finished gust is n - 1.
            if (phase == 0 && _lastPhase == 2 && _me != null)
            {
                LastMoved = Vector3.Distance(Flat(_me.transform.position), Flat(_meStart));
                AGDKit.Kit.Log("[gust] cycle " + (n - 1) + " done: my character moved " + LastMoved.ToString("F1") + " m, "
                    + PushFrames + " push frames, " + Sheltered + " sheltered, " + BracedFrames + " braced"
                    + (InstanceFinder.IsServerStarted ? ", host knocked " + Knocked : ""));
            }
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>The characters in the scene, found every half second (sooner while ours is gone or dead), and the one we play.</summary>
        void RefreshChars()
        {
            bool dead = false;
            try { dead = _me == null || !_me.IsAlive || _me.isGhost; } catch (Exception) { dead = true; }
            // Rescans every half second, or every tenth of a second while our character is
            // missing, dead or a ghost.
            if (Time.time - _charsAt <= 0.5f && !(dead && Time.time - _charsAt > 0.1f)) return;
            _charsAt = Time.time;
            _chars = UnityEngine.Object.FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None);
            CoreCharacterController best = null;
            int bestScore = -1;
            for (int i = 0; i < _chars.Length; i++)
            {
                CoreCharacterController c = _chars[i];
                if (c == null || !c.IsOwner || c.Player == null) continue;
                // the character you play, not a stray that also reports an owner (a wanderer's spare)
                int score = 0;
                try
                {
                    if (c.IsAlive && !c.isGhost) score += 2;
                    if (c.PlayerCamera != null && c.PlayerCamera.isActiveAndEnabled) score += 1;
                }
                catch (Exception) { }
                // Alive and not a ghost scores 2, and an active camera scores 1. On a tie the
                // first one found stays.
                if (score > bestScore) { best = c; bestScore = score; }
            }
            _me = best;
        }

        /// <summary>
        /// Pushes the characters we own along the wind, on our own client; the owning
        /// client's controller wins, so it is their velocity, not a fight over one we lost.
        /// </summary>
        void PushMe(Vector3 w, Vector3 upwind, float f)
        {
            if (_chars == null) return;
            for (int i = 0; i < _chars.Length; i++)
            {
                CoreCharacterController c = _chars[i];
                if (c == null || !c.IsOwner || c.Player == null) continue;
                int id = c.GetInstanceID();
                Vector3 pos = c.transform.position;
                Vector3 last;
                float vel = _prev.TryGetValue(id, out last) && Time.deltaTime > 0f
                    ? Vector3.Dot(pos - last, w) / Time.deltaTime : 0f;
                // Stored before any of the skips below, so next frame's speed is measured against
                // this frame even when nothing was pushed.
                _prev[id] = pos;
                if (f <= 0f || !c.IsAlive || c.isGhost) continue;
                try { if (c.RagdollController != null && c.RagdollController.IsRagdoll) continue; }
                catch (Exception) { }
                // vel is this character's speed along the wind since the last frame. Once it
                // reaches Speed the push stops, which caps how fast the wind carries anyone.
                if (Floating(c) || vel >= Speed) continue;
                float scale = 1f;
                // `upwind` is the direction the wind comes from. A braced character in the open keeps
                // 10% of the push, and a sheltered one keeps 15% whether braced or not.
                if (Exposed(pos, upwind))
                {
                    // standing square into it, bracing
                    if (IsBraced(c)) { scale = 0.1f; if (c == _me) BracedFrames++; }
                }
                else { scale = 0.15f; if (c == _me) Sheltered++; }   // out of the wind in a building
                CharacterMovementController m = c.GetComponent<CharacterMovementController>();
                if (m == null) continue;
                float stride = m.playerAcceleration * 2f;
                // Push plus twice the controller's acceleration. With Push 20, acceleration 5,
                // full force, open ground and 60 fps: 30 × 1 × 1 / 60 = 0.5 m/s is added each
                // frame.
                m.AddVelocityImpulse(w * ((Push + stride) * f * scale * Time.deltaTime));
                if (c == _me) PushFrames++;
            }
        }

        /// <summary>
        /// A look into the wind from chest height: anything on the shelter layers within
        /// Shelter metres covers you.
        /// </summary>
        bool Exposed(Vector3 pos, Vector3 upwind)
        {
            // A Shelter of 0 or less means nobody is ever covered. The ray is cast from 1.3 m
            // above the feet toward where the wind comes from, and ignores triggers.
            return Shelter <= 0f
                || !Physics.Raycast(pos + Vector3.up * 1.3f, upwind, Shelter, _shelterMask, QueryTriggerInteraction.Ignore);
        }

        // registers the gust's messages with the mod network
        public static void Register()
        {
            IModNetwork net = AGDKit.Kit.Context != null ? AGDKit.Kit.Context.Network : null;
            if (net == null) { AGDKit.Kit.Warn("[gust] no mod network: bracing works on the host only"); return; }
            bool a = net.RegisterServerHandler(BraceMsg, GotBrace);
            bool b = net.RegisterClientHandler(BracedMsg, GotBraced);
            bool c = net.RegisterClientHandler(ClockMsg, GotClock);
            if (!a || !b || !c)
                AGDKit.Kit.Warn("[gust] handlers not registered (server " + a + ", client " + b + ", clock " + c + ")");
        }

        static void GotBrace(IModPlayer sender, ModReader r)
        {
            bool h = r.ReadBool();
            GustDriver g = Instance;
            CoreCharacterController c = AGDKit.Players.Char(sender);
            if (g == null || c == null) return;
            if (h) g._heard[c.ObjectId] = Time.time;
            else g._heard.Remove(c.ObjectId);
        }

        static void GotBraced(ModReader r)
        {
            GustDriver g = Instance;
            int n = r.ReadInt();
            if (g == null) { for (int i = 0; i < n; i++) r.ReadInt(); return; }
            g._braced.Clear();
            for (int i = 0; i < n; i++) g._braced.Add(r.ReadInt());
        }

        /// ctrl or C on the keyboard, L3 on a controller (or always, while TestKey is set);
        /// read straight off the input system, asked every frame for our own character
        static bool KeyHeld()
        {
            if (TestKey) return true;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && (kb.leftCtrlKey.isPressed || kb.cKey.isPressed)) return true;
            var gp = UnityEngine.InputSystem.Gamepad.current;
            return gp != null && gp.leftStickButton.isPressed;
        }

        /// who shrugs the wind off: what every client was told to show,
        /// with our own held key as provisional before that arrives
        bool IsBraced(CoreCharacterController c)
        {
            if (!Brace || c == null) return false;
            // Our own held key counts before the host's list arrives.
            if (c == _me && _myBrace) return true;
            return _braced.Contains(c.ObjectId);
        }

        /// our own key every frame (sent on change, and refreshed while held, since
        /// UDP can lose one); the host decides who is braced, for everyone
        void Bracing(int phase)
        {
            if (!Brace) return;
            bool active = phase != 0;                  // bracing counts in the warning and the blow
            _myBrace = active && _me != null && _me.IsAlive && !_me.isGhost && KeyHeld();
            IModNetwork net = AGDKit.Kit.Context != null ? AGDKit.Kit.Context.Network : null;
            // Sent on every change, and again every 0.5 s while held.
            if (net != null && _me != null && (_myBrace != _sentBrace || (_myBrace && Time.time - _sentAt > 0.5f)))
            {
                bool h = _myBrace;
                try { net.SendToServer(BraceMsg, delegate(ModWriter w) { w.WriteBool(h); }); }
                catch (Exception) { }
                _sentBrace = h; _sentAt = Time.time;
            }
            if (!InstanceFinder.IsServerStarted)
            {
                // A client keeps the last list it was sent during a gust, and drops it in the calm
                // without waiting for the host.
                if (!active) _braced.Clear();           // between gusts nobody is braced
                Poses();
                return;
            }
            _braced.Clear();
            if (active)
            {
                foreach (KeyValuePair<int, float> h in _heard)
                    if (Time.time - h.Value < 1.2f) _braced.Add(h.Key);
                foreach (KeyValuePair<int, bool> f in ForceBrace)   // the host's own play-test hand
                    if (f.Value) _braced.Add(f.Key); else _braced.Remove(f.Key);
            }
            else if (_wasLive) _heard.Clear();          // a turn is fresh: no one starts it braced
            _wasLive = active;
            // Broadcast four times a second while active. On going calm there is one more send, of
            // the now-empty set; after it _castAt is -9 and sending stops until the next warning.
            if (net != null && (active || _castAt > 0f) && Time.time - _castAt > 0.25f)
            {
                List<int> ids = new List<int>(_braced);
                try
                {
                    net.SendToClients(BracedMsg, delegate(ModWriter w)
                    {
                        w.WriteInt(ids.Count);
                        for (int i = 0; i < ids.Count; i++) w.WriteInt(ids[i]);
                    });
                }
                catch (Exception) { }
                _castAt = active ? Time.time : -9f;
            }
            Poses();
        }

        /// <summary>A float or fly effect holding the character up.</summary>
        static bool Floating(CoreCharacterController c)
        {
            try
            {
                StatusEffectController sec = c.statusEffectController;
                return sec != null
                    && (sec.HasStatusEffect(StatusEffectController.StatusEffect.FLOAT)
                        || sec.HasStatusEffect(StatusEffectController.StatusEffect.FLY));
            }
            catch (Exception) { return false; }
        }

        /// <summary>Whoever stands exposed and does not hold the brace is thrown into
        /// ragdoll, once per gust, by the host.</summary>
        void KnockDown(long n, Vector3 w, Vector3 upwind)
        {
            if (!Brace || Knock <= 0f || !InstanceFinder.IsServerStarted || _chars == null) return;
            // A new cycle empties the list, so each character can be knocked down at most once per
            // gust.
            if (_knockCycle != n) { _knockCycle = n; _knocked.Clear(); }
            for (int i = 0; i < _chars.Length; i++)
            {
                CoreCharacterController c = _chars[i];
                if (c == null || c.Player == null || !c.IsAlive || c.isGhost) continue;
                if (_knocked.Contains(c.ObjectId) || IsBraced(c) || !Exposed(c.transform.position, upwind)) continue;
                RagdollController rc = c.RagdollController;
                if (rc == null) continue;
                try { if (rc.IsRagdoll) continue; }
                catch (Exception) { continue; }
                if (Floating(c)) continue;
                // Marked before the launch, so a character whose launch throws is not tried again
                // this gust either.
                _knocked.Add(c.ObjectId);
                Knocked++;
                Vector3 v = w * Knock + Vector3.up * Lift;
                try { rc.SetRagdoll(true, null); rc.SetRagdollVelocity(v); }
                catch (Exception e) { AGDKit.Kit.Log("[gust] knock " + c.name + ": " + e.Message); continue; }
                // launching a body that was still falling on its own toward the street: one
                // physics step later the game's ground test overwrites the launch; say it again
                StartCoroutine(Reknock(c, v));
                AGDKit.Kit.Log("[gust] knocked " + c.name + " over (unbraced, exposed) at " + c.transform.position.ToString("F1"));
            }
        }

        static IEnumerator Reknock(CoreCharacterController c, Vector3 v)
        {
            // Waits one fixed step, past the physics step described above, then sets the same
            // velocity again.
            yield return new WaitForFixedUpdate();
            try { if (c != null) c.RagdollController.SetRagdollVelocity(v); }
            catch (Exception) { }
        }

        AnimationClip BraceClip()
        {
            // Tried only once. A failure is remembered as null, and every later brace gets the
            // lean only.
            if (_clipTried) return _braceClip;
            _clipTried = true;
            try
            {
                string spec = BraceAnim ?? "";
                if (spec.Length > 0 && spec.IndexOf('|') < 0)
                {
                    // a bare clip name: looked up in the Map Kit's own bundle
                    if (System.IO.File.Exists(AGDKit.Kit.Asset("bundles/briravel")))
                        _braceClip = AGDKit.Bundles.Load("bundles/briravel").Clip(spec);
                    _braceLoop = _braceClip != null;
                    if (_braceClip == null)
                    {
                        AGDKit.Kit.Log("[gust] no brace clip '" + spec + "' in the Map Kit bundle: " + Fallback);
                        // The fallback spec gives a frozen clip, so _braceLoop stays false.
                        spec = Fallback;
                    }
                }
                string[] parts = spec.Split('|');
                if (_braceClip == null && parts.Length >= 2) _braceClip = Anim.Clip(parts[0], parts[1]);
                // The third part is the normalized time the clip is frozen at. It is read with the
                // invariant culture, so "0.35" parses the same in every locale. Text that fails to
                // parse leaves the frame at 0.
                if (parts.Length >= 3) float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _braceFrame);
            }
            catch (Exception e) { AGDKit.Kit.Log("[gust] brace clip: " + e.Message); }
            if (_braceClip == null) AGDKit.Kit.Log("[gust] no brace clip '" + BraceAnim + "': lean only");
            else AGDKit.Kit.Log("[gust] brace clip " + _braceClip.name + (_braceLoop ? " (loop)" : " (frozen)"));
            return _braceClip;
        }
        AnimationClip _braceClip;
        bool _clipTried, _braceLoop;

        /// holders get the brace clip on an Animancer layer, fading in; the others fade it out
        void Poses()
        {
            if (_chars == null) return;
            for (int i = 0; i < _chars.Length; i++)
            {
                CoreCharacterController c = _chars[i];
                if (c == null) continue;
                int id = c.GetInstanceID();
                bool h = IsBraced(c) && c.IsAlive && !c.isGhost;
                try { if (h && c.RagdollController != null && c.RagdollController.IsRagdoll) h = false; }
                catch (Exception) { }
                Bracer b;
                if (!_bracers.TryGetValue(id, out b))
                {
                    // A Bracer is made only the first time a character braces, and is kept from
                    // then on.
                    if (!h) continue;
                    b = new Bracer { C = c };
                    try
                    {
                        CharacterModelController mc = Reflect.Get<CharacterModelController>(c, "characterModelController");
                        AnimancerComponent ac = mc != null ? Reflect.Get<AnimancerComponent>(mc, "animancerComponent") : null;
                        if (ac != null)
                        {
                            if (ac.Animator != null && ac.Animator.isHuman) b.Spine = ac.Animator.GetBoneTransform(HumanBodyBones.Spine);
                            if (BraceClip() != null)
                            {
                                // Makes sure layer 3 exists before it is indexed.
                                ac.Layers.SetMinCount(BraceLayer + 1);
                                b.Layer = ac.Layers[BraceLayer];
                            }
                        }
                    }
                    catch (Exception e) { AGDKit.Kit.Log("[gust] brace pose on " + c.name + ": " + e.Message); }
                    _bracers[id] = b;
                }
                // Only a change starts a fade, so the clip is not restarted every frame.
                if (h == b.On) continue;
                b.On = h;
                try
                {
                    // Any failure below drops the layer for good, leaving this character the lean
                    // only.
                    if (b.Layer != null && h)
                    {
                        AnimancerState s = b.Layer.Play(_braceClip, 0.2f);
                        if (_braceLoop) s.Speed = 1f;   // a looping clip: the item's stance, not one frozen frame
                        else
                        {
                            s.Speed = 0f;               // frozen at the brace frame
                            // A normalized time, so 0.35 is 35% of the way into the clip.
                            s.NormalizedTime = _braceFrame;
                        }
                        b.Layer.StartFade(1f, 0.2f);
                    }
                    else if (b.Layer != null) b.Layer.StartFade(0f, 0.2f);
                }
                catch (Exception e) { AGDKit.Kit.Log("[gust] brace pose: " + e.Message); b.Layer = null; }
            }
        }

        /// <summary>Leans a braced character's spine into the wind, fading with its weight;
        /// a looping brace clip carries its own stance and gets no lean.</summary>
        void LateUpdate()
        {
            if (_bracers.Count == 0) return;
            Vector3 lean = -Wind;
            float dt = Time.deltaTime;
            foreach (Bracer b in _bracers.Values)
            {
                // Weight moves at 1 per 0.2 s, matching the 0.2 s layer fade.
                b.Weight = Mathf.MoveTowards(b.Weight, b.On ? 1f : 0f, dt / 0.2f);
                if (b.Weight <= 0f || b.Spine == null || b.C == null || _braceLoop) continue;
                Vector3 axis = Vector3.Cross(Vector3.up, lean);
                // A zero or vertical wind gives no lean axis.
                if (axis.sqrMagnitude < 0.0001f) continue;
                // Runs after animation has posed the bones, so the tilt is added on top every
                // frame. The top of the spine tips toward -Wind, into the wind, by 25 degrees at
                // full weight.
                b.Spine.rotation = Quaternion.AngleAxis(25f * b.Weight, axis.normalized) * b.Spine.rotation;
            }
        }

        /// <summary>A meter on your own screen while the storm warns and blows; bracing turns the fill to gold.</summary>
        void Hud(int phase, float p)
        {
            if (!Brace || phase == 0 || _me == null || !_me.IsAlive || _me.isGhost)
            {
                if (_bar != null && _barState != -1) _bar.Hide();
                _barState = -1;
                return;
            }
            // Destroy ends a frame after it was asked for: one more look and the slot is free again
            if (_bar != null && _bar.Root == null && Time.unscaledTime - _barMadeAt > 1f) _bar = null;
            bool flung;
            float full;
            int state;
            string word, sub;
            Color col;
            float pulse;
            if (_bar == null)
            {
                _barMadeAt = Time.unscaledTime;
                Texture2D icon = null;
                try { icon = Art.Texture("icons/status/wind.png"); } catch (Exception) { }
                _bar = StatusBar.Create("gust", icon, Storm);
            }
            try
            {
                // kept inside your own camera's viewport
                Camera cam = _me.PlayerCamera;
                if (cam != null && cam.isActiveAndEnabled) _bar.Viewport = cam.rect;
            }
            catch (Exception) { }
            flung = false;
            try
            {
                flung = phase == 2
                    && _me.RagdollController != null && _me.RagdollController.IsRagdollNetworked.Value;
            }
            catch (Exception) { }
            // whether you stand sheltered, checked five times a second
            if (Time.time - _shelterAt > 0.2f)
            {
                _shelterAt = Time.time;
                // -Wind is where the wind comes from, the same direction PushMe casts toward.
                _shelter = !Exposed(_me.transform.position, -Wind);
            }
            // Both fills run from 1 down to 0; for example Calm0 10, Warn 4 and p 12 give before =
            // 0.5. The 0.01 floor keeps a zero Warn or Blow from dividing by zero.
            float before = Mathf.Clamp01((Calm0 + Warn - p) / Mathf.Max(0.01f, Warn));
            float during = Mathf.Clamp01((Calm0 + Warn + Blow - p) / Mathf.Max(0.01f, Blow));
            full = phase == 1 ? before : during;
            pulse = 0f;
            // Precedence: blown, then braced, then sheltered (only in the blow), then the plain
            // prompt.
            if (flung) { state = 3; word = "BLOWN AWAY"; sub = ""; col = Blown; }
            else if (IsBraced(_me)) { state = 2; word = "BRACED"; sub = phase == 1 ? "hold on" : "holding"; col = Gold; }
            else if (phase == 2 && _shelter) { state = 4; word = "SHELTERED"; sub = ""; col = Covered; }
            else { state = 1; word = "BRACE!"; sub = "hold CTRL"; col = Storm; pulse = phase == 1 ? 1f - before : 1f; }
            // Shakes only on a change into braced or blown, never when the bar first shows.
            if (_barState != -1 && state != _barState && (state == 2 || state == 3)) _bar.Shake();
            _barState = state;
            _bar.Tint = col;
            _bar.Pulse = pulse;
            _bar.Show(full, word, sub);
        }

        void Pose(long n, float p, int phase)
        {
            if (Bust == null) return;
            float a = Angle(n);
            if (phase == 0)  // between gusts it turns from the last direction to the next one
                a = Mathf.LerpAngle(Angle(n - 1), a, Mathf.SmoothStep(0f, 1f, p / Mathf.Min(10f, Calm0 * 0.6f)));
            Vector3 to = Compass(a);
            // Bobs ±0.8 m, one swing every 2π / 0.6 ≈ 10.5 s of clock.
            float bob = Mathf.Sin((float)(_clock * 0.6)) * 0.8f;
            Bust.position = Centre + to * Ring + Vector3.up * (Height + bob);

            float pitch = 0f, belly = 0f, cheek = 0f;
            if (phase == 1)      { float s = Mathf.SmoothStep(0f, 1f, (p - Calm0) / Mathf.Max(0.01f, Warn)); belly = 0.9f * s; cheek = 0.06f * s; pitch = -4f * s; }
            else if (phase == 2) { float q = p - Calm0 - Warn; belly = q < 0.3f ? Mathf.Lerp(0.9f, -0.2f, q / 0.3f) : Mathf.Lerp(-0.2f, 0f, (q - 0.3f) / Mathf.Max(0.01f, Blow - 0.3f));
                                   cheek = q < 0.3f ? Mathf.Lerp(0.06f, 0f, q / 0.3f) : 0f;
                                   pitch = q < 0.3f ? Mathf.Lerp(-4f, 8f, q / 0.3f) : Mathf.Lerp(8f, 0f, (q - 0.3f) / Mathf.Max(0.01f, Blow - 0.3f)); }
            Bust.rotation = Quaternion.LookRotation(-to, Vector3.up) * Quaternion.Euler(pitch, 0f, 0f);
            Bust.localScale = _bustScale * (1f + cheek);
            if (Cheeks != null) Cheeks.localScale = _cheekScale * (1f + belly);
        }

        /// <summary>
        /// Fixed seed and local to each client: the streaks are looks only and match nothing the
        /// others see.
        /// </summary>
        System.Random _rnd = new System.Random(12345);
        float Rf(float a, float b) { return a + (float)_rnd.NextDouble() * (b - a); }

        class Line
        {
            public LineRenderer R;
            public Vector3 O, W, Side;
            public float Len, Curl, Speed, Trail, Age, Amp, K, Ph, Width;
            public bool On;
        }
        List<Line> _pool = new List<Line>();
        Vector3[] _pts = new Vector3[14];

        void Streaks(int phase, Vector3 w)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            int want = phase == 2 ? Lines : phase == 1 ? Mathf.Max(Calm, Lines / 3) : Calm;
            int on = 0;
            for (int i = 0; i < _pool.Count; i++) if (_pool[i].On) on++;
            // Negative when more are on than wanted, which means no spawns. At most 4 new lines a
            // frame in the blow, 1 otherwise.
            int spawn = Mathf.Min(want - on, phase == 2 ? 4 : 1);
            Vector3 eye = cam.transform.position;
            for (int i = 0; i < spawn; i++)
            {
                // some lines come out of the bust's mouth while it blows;
                // the rest stream past around the camera
                bool mouth = phase == 2 && Bust != null && _rnd.NextDouble() < 0.15;
                Vector3 side = Vector3.Cross(Vector3.up, w).normalized;
                Vector3 o = mouth
                    ? (Mouth != null ? Mouth.position : Bust.position) + side * Rf(-3f, 3f) + Vector3.up * Rf(-2f, 2f)
                    : eye + side * (Rf(4f, 22f) * (_rnd.NextDouble() < 0.5 ? -1f : 1f))
                        + Vector3.up * Rf(-1.5f, 7f) - w * Rf(4f, 30f);
                Spawn(o, w, side, phase, mouth);
            }
            float dt = Time.deltaTime;
            for (int i = 0; i < _pool.Count; i++)
            {
                Line l = _pool[i];
                if (!l.On) continue;
                l.Age += dt;
                float head = l.Age * l.Speed;
                float tail = head - l.Trail;
                // The curl adds one loop of circumference 2π·Curl. With Len 15, Curl 1, Speed 25
                // and Trail 8, the total is about 21.3 m and the line lives (21.3 + 8) / 25 ≈ 1.17
                // s.
                float total = l.Len + l.Curl * Mathf.PI * 2f;
                if (tail >= total) { l.On = false; l.R.enabled = false; continue; }
                float head0 = Mathf.Max(0f, tail), tail1 = Mathf.Min(total, head);
                for (int k = 0; k < _pts.Length; k++)
                    _pts[k] = At(l, Mathf.Lerp(head0, tail1, k / (float)(_pts.Length - 1)));
                l.R.SetPositions(_pts);
                // Fades in over the first 0.25 s and out as the tail nears the end.
                float env = Mathf.Clamp01(l.Age / 0.25f) * Mathf.Clamp01((total - tail) / Mathf.Max(0.5f, l.Trail * 0.6f));
                l.R.widthMultiplier = l.Width * env;
                l.R.enabled = true;
            }
        }

        void Spawn(Vector3 o, Vector3 w, Vector3 side, int phase, bool mouth)
        {
            Line l = null;
            for (int i = 0; i < _pool.Count; i++) if (!_pool[i].On) { l = _pool[i]; break; }
            if (l == null)
            {
                if (_pool.Count >= 140) return;            // at the cap, streams skip a frame
                if (_mat == null)
                    _mat = Models.Material(Color.white, null, 0f, 0f, new Color(1f, 0.97f, 0.9f));
                GameObject go = new GameObject("GustLine");
                go.transform.SetParent(transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = _pts.Length;
                lr.sharedMaterial = _mat;
                lr.widthCurve = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.35f, 1f), new Keyframe(0.8f, 0.85f), new Keyframe(1f, 0.25f));
                lr.numCapVertices = 0; lr.numCornerVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
                l = new Line { R = lr };
                _pool.Add(l);
            }
            l.O = o; l.W = w; l.Side = side; l.Age = 0f; l.On = true;
            bool gust = phase == 2;
            l.Len = mouth ? Ring * Rf(0.35f, 0.55f) : Rf(10f, 22f);
            l.Curl = mouth || _rnd.NextDouble() < 0.25 ? 0f : Rf(0.9f, 1.8f);   // a few just end
            l.Speed = mouth ? Rf(45f, 60f) : gust ? Rf(22f, 30f) : phase == 1 ? Rf(13f, 18f) : Rf(7f, 10f);
            l.Trail = mouth ? Rf(18f, 26f) : gust ? Rf(7f, 11f) : Rf(4f, 7f);
            l.Amp = Rf(0.3f, 0.9f); l.K = Rf(0.25f, 0.5f); l.Ph = Rf(0f, 6.28f);
            l.Width = mouth ? Rf(0.45f, 0.7f) : gust ? Rf(0.3f, 0.45f) : Rf(0.15f, 0.25f);
            // Hidden until Streaks sets its points, so a reused line never shows its old shape.
            l.R.enabled = false;
        }
        static Vector3 Wave(Line l, float s)
        {
            return l.O + l.W * s + l.Side * (l.Amp * Mathf.Sin(l.K * s + l.Ph))
                + Vector3.up * (l.Amp * 0.4f * Mathf.Sin(0.7f * l.K * s + 2f * l.Ph));
        }
        /// <summary>Past its length a line curls up into a loop.</summary>
        static Vector3 At(Line l, float s)
        {
            if (l.Curl <= 0f || s <= l.Len) return Wave(l, s);
            Vector3 p = Wave(l, l.Len) + Vector3.up * l.Curl;   // up: the loop rises out of the crowd of streaks
            float a = (s - l.Len) / l.Curl;                     // out, over the top, and back under
            // At a = 0 this is exactly Wave(l, Len), so the loop joins the line. a is arc length
            // over the radius, so the loop closes at 2π, which is where total ends. The sideways
            // drift keeps it from crossing itself.
            return p + l.W * (l.Curl * Mathf.Sin(a)) - Vector3.up * (l.Curl * Mathf.Cos(a)) + l.Side * (0.15f * a);
        }

        static readonly Dictionary<string, FMOD.Sound> Sounds = new Dictionary<string, FMOD.Sound>();
        /// plays a one-shot WAV from sounds/ in the pack (or the Map Kit), spatial, from a point in
        /// the world; an empty name is no sound at all, and a missing file
        /// says so once, not once a gust
        void Play(string name, Vector3 at, float volume)
        {
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                FMOD.Sound snd;
                if (!Sounds.TryGetValue(name, out snd))
                {
                    string file = null;
                    // The pack's sounds folder is searched before the Map Kit's.
                    foreach (string dir in new[] { System.IO.Path.Combine(PackDir, "sounds"), AGDKit.Kit.Asset("sounds") })
                    {
                        string f = System.IO.Path.Combine(dir, name + ".wav");
                        if (System.IO.File.Exists(f)) { file = f; break; }
                    }
                    // A missing file caches an empty Sound as well, so it is logged once per name.
                    if (file == null) { AGDKit.Kit.Log("[gust] no sounds/" + name + ".wav in the pack or the Map Kit"); Sounds[name] = snd; return; }
                    FMOD.MODE mode = FMOD.MODE._3D | FMOD.MODE.CREATESAMPLE | FMOD.MODE.LOOP_OFF | FMOD.MODE._3D_LINEARSQUAREROLLOFF;
                    if (FMODUnity.RuntimeManager.CoreSystem.createSound(file, mode, out snd) != FMOD.RESULT.OK)
                    { Sounds[name] = snd; return; }   // a null: that is the answer, not a Dictionary miss
                    snd.set3DMinMaxDistance(8f, 90f);
                    Sounds[name] = snd;
                }
                // Cached failures have no handle and stop here.
                if (!snd.hasHandle()) return;
                FMOD.ChannelGroup mg;
                FMODUnity.RuntimeManager.CoreSystem.getMasterChannelGroup(out mg);
                FMOD.Channel ch;
                // Started paused so position and volume are set before it can be heard.
                FMODUnity.RuntimeManager.CoreSystem.playSound(snd, mg, true, out ch);
                FMOD.VECTOR pos = new FMOD.VECTOR { x = at.x, y = at.y, z = at.z };
                FMOD.VECTOR vel = new FMOD.VECTOR();
                ch.set3DAttributes(ref pos, ref vel);
                ch.setVolume(volume);
                ch.setPaused(false);
            }
            catch (Exception e) { AGDKit.Kit.Log("[gust] sound: " + e.Message); }
        }
    }
}

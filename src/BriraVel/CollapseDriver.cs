using System;
using UnityEngine;
using Character;
using Game;
using AGDKit;

namespace BriraVel
{
    /// <summary>
    /// A prop that collapses once enough clusters of destructible pieces are gone. It either sags `Drop`
    /// meters and tilts by `Tilt` over `Seconds`, or, with Fall, it drops away and switches off at the end.
    /// A cluster counts as gone once every piece still present in it is destroyed. While the destructible
    /// manager is spawned, its DestructionHistory is read; otherwise each piece's own Destructed flag is used.
    /// When the pieces come back, the prop returns to its rest. Each start and each landing shakes nearby
    /// players' screens, throws dust and plays the pack's sound.
    /// </summary>
    class CollapseDriver : MonoBehaviour
    {
        enum Phase { Rest, Moving, Done }

        public Transform Root;
        public Transform DustAt;
        /// <summary>The destructibles, as groups: the collapse fires once `Need` whole groups are gone.</summary>
        public DestructibleChild[][] Groups;
        public int Need;
        public bool Fall;
        public bool RestActive;
        public float Drop, Seconds, Shake, ShakeRange;
        public Vector3 Tilt;
        public Vector3 RestPos;
        public Quaternion RestRot;
        public string Sound;
        public string PackDir;

        /// <summary>How many collapse drivers were created.</summary>
        public static int Count;
        /// <summary>
        /// The cache is keyed by sound name and shared by every driver.
        /// </summary>
        readonly static System.Collections.Generic.Dictionary<string, FMOD.Sound> Sounds = new System.Collections.Generic.Dictionary<string, FMOD.Sound>();

        /// <summary>The live drivers, one per collapse entry.</summary>
        static readonly System.Collections.Generic.List<CollapseDriver> All = new System.Collections.Generic.List<CollapseDriver>();

        /// <summary>One prop, one leader. If another driver on the same prop is already moving it, and it was
        /// listed earlier or would pose the prop the same way, this entry backs off. Otherwise this entry takes
        /// over and the other driver hands the prop back.</summary>
        bool ClaimRoot()
        {
            foreach (var d in All)
            {
                if (d == this || d == null || d.Root != Root || d._phase == Phase.Rest) continue;
                // The lower Index leads. A driver that would pose the prop the same way also
                // yields, whatever its Index.
                if (d.Index < Index || SamePose(d))
                {
                    // the listing order picks the leader, and a same-pose entry leaves the prop where it is
                    return false;
                }
                Kit.Log("[collapse] " + Root.name + ": entry " + Index + " takes over from entry " + d.Index);
                // The earlier leader is put back at rest, and this entry moves the prop from
                // there.
                d.Release();
            }
            return true;
        }

        /// <summary>Two drivers that would pull the same prop the same way.</summary>
        bool SamePose(CollapseDriver d)
        {
            // Vector3 == is approximate in Unity, so a tiny difference in tilt still counts as the
            // same pose.
            return d.Fall == Fall && Mathf.Approximately(d.Drop, Drop) && d.Tilt == Tilt;
        }

        /// <summary>Hands the prop back at its rest.</summary>
        void Release()
        {
            if (Hit != null) Hit.enabled = false;
            Root.gameObject.SetActive(RestActive);
            Root.position = RestPos;
            Root.rotation = RestRot;
            // The body is set as well, so the physics pose matches the transform at once.
            if (Body != null)
            {
                Body.position = RestPos;
                Body.rotation = RestRot;
            }
            _phase = Phase.Rest;
        }

        bool _endFx;

        public int Index;

        /// <summary>
        /// The dust material and its round cutout texture. They are built once, shared by every collapse,
        /// and destroyed with a driver.
        /// </summary>
        static Material _dust;
        static Texture2D _tex;

        void Awake()
        {
            // Count only goes up, so it counts drivers created, not drivers alive.
            Count++;
            All.Add(this);
        }

        bool _sawSession;

        /// <summary>
        /// Tells which of the pieces have gone. 0 means wait and 1 means fire. -1 means there is no verdict:
        /// the scene is unloading, the session that was up is gone, or every piece is missing.
        /// </summary>
        int BrokenState()
        {
            if (!gameObject.scene.isLoaded) return -1;
            Core.DestructibleManager mgr = null;
            try { mgr = Core.DestructibleManager.Instance; } catch (Exception) { }
            bool live = false;
            try { live = mgr != null && mgr.IsSpawned; } catch (Exception) { }
            // a session that was up and is gone gives no verdict; before any session, the flags are read
            if (live) _sawSession = true;
            else if (_sawSession) return -1;
            else mgr = null;
            int empty = 0, gone = 0;
            foreach (var grp in Groups)
            {
                int n = 0;
                bool all = true;
                foreach (var d in grp)
                {
                    // A missing piece is skipped, so a group counts as gone once all of its
                    // remaining pieces are destroyed.
                    if (d == null) continue;
                    n++;
                    bool g;
                    try { g = mgr != null ? mgr.DestructionHistory.ContainsKey(d.DestructibleGuid) : d.Destructed; }
                    catch (Exception) { g = d.Destructed; } // the history could not be read: the flag still reads
                    // One intact piece keeps the whole group standing.
                    if (!g) { all = false; break; }
                }
                // A group with every piece missing is neither gone nor intact.
                if (n == 0) empty++; // every piece of the group is missing: not a verdict
                else if (all) gone++;
            }
            // When every group has no pieces left, or there are no groups at all, there is no
            // verdict.
            if (empty == Groups.Length) return -1;
            // A Need of zero or less fires as soon as any group still has a piece.
            return gone >= Need ? 1 : 0;
        }
        Phase _phase = Phase.Rest;
        float _t0, _next;
        bool _waitLogged;
        public Rigidbody Body;
        /// <summary>Switched on while the prop moves.</summary>
        public Collider Hit;

        void FixedUpdate()
        {
            if (Root == null) return;
            // The pieces are checked every 0.1 s, while the motion below runs every fixed step.
            if (Time.time >= _next)
            {
                _next = Time.time + 0.1f;
                int s = BrokenState();
                // -1 leaves the prop as it is. A verdict of 0 brings it back from Moving or from
                // Done.
                if (_phase == Phase.Rest && s == 1) Begin();
                else if (_phase != Phase.Rest && s == 0) Restore();
            }
            if (_phase != Phase.Moving) return;
            var k = Mathf.Clamp01((Time.time - _t0) / Seconds);
            // Example with Drop 4 at half time: a fall has dropped 4 × 0.25 = 1 m, a sag 4 × 0.5 =
            // 2 m.
            float s2 = Fall ? k * k : k * k * (3f - 2f * k); // a fall accelerates, a sag eases in and out
            var pos = RestPos + Vector3.down * (Drop * s2);
            var rot = Quaternion.Euler(Tilt * s2) * RestRot;
            if (Body != null) { Body.MovePosition(pos); Body.MoveRotation(rot); }
            else { Root.position = pos; Root.rotation = rot; }
            // Done stops the motion until a Restore.
            if (k >= 1f) Finish(pos, rot);
        }

        /// <summary>Collapses started this session.</summary>
        public static int Fired;
        public static string LastFiredRoot;
        /// <summary>When a collapse last started (-1 = never this session).</summary>
        public static float LastFiredAt = -1f;

        void Begin()
        {
            // The phase stays Rest, so the next poll tries again. The wait is logged once per
            // wait.
            if (!ClaimRoot())
            {
                if (!_waitLogged)
                {
                    _waitLogged = true;
                    Kit.Log("[collapse] " + Root.name + ": entry " + Index + " waits, another entry already moved it");
                }
                return;
            }
            _waitLogged = false;
            _phase = Phase.Moving;
            _t0 = Time.time;
            _endFx = false;
            // This counts every start, including starts again after a restore.
            Fired++;
            LastFiredAt = Time.time;
            LastFiredRoot = Root.name;
            // the hitbox comes on as the collapse starts, so it covers the fall
            if (Hit != null) Hit.enabled = true;
            Kit.Log("[collapse] " + Root.name + (Fall ? " falls" : " sags") + " (" + Drop.ToString("0.0") + " m, " + Seconds.ToString("0.0") + " s)");
            Cue(0.8f, 70, 1f);
        }

        void Finish(Vector3 pos, Quaternion rot)
        {
            _phase = Phase.Done;
            if (Hit != null) Hit.enabled = false;
            // The prop stays off until Restore sets it back to RestActive.
            if (Fall) Root.gameObject.SetActive(false); // gone for good
            else if (Body != null) { Body.position = pos; Body.rotation = rot; }
            Kit.Log("[collapse] " + Root.name + " settled at y " + pos.y.ToString("F2") + " (rest " + RestPos.y.ToString("F2") + ")");
            // the landing gets a second cue, with a stronger shake and more dust
            if (!_endFx)
            {
                _endFx = true;
                Cue(1.25f, 120, 0.7f);
            }
        }

        /// <summary>
        /// The pieces are intact again, so the prop goes back to its rest.
        /// </summary>
        void Restore()
        {
            Kit.Log("[collapse] " + Root.name + " restored (pieces intact again)");
            Root.gameObject.SetActive(RestActive);
            if (Hit != null) Hit.enabled = false;
            Root.position = RestPos;
            Root.rotation = RestRot;
            if (Body != null)
            {
                Body.position = RestPos;
                Body.rotation = RestRot;
            }
            _phase = Phase.Rest;
        }

        void Cue(float shakeScale, int dustCount, float volume)
        {
            var at = DustAt != null ? DustAt.position : transform.position;
            try
            {
                if (Shake > 0f)
                    foreach (var c in UnityEngine.Object.FindObjectsByType<Character.CoreCharacterController>(FindObjectsSortMode.None))
                    {
                        // Only the locally owned character is shaken, so each client shakes its
                        // own player.
                        if (c == null || !c.IsOwner) continue;
                        float d = Vector3.Distance(c.transform.position, at);
                        if (d > ShakeRange) continue;
                        // The shake falls from full at the spot to a quarter at ShakeRange. With a
                        // ShakeRange of 20, a player 10 m away gets 0.625 of it.
                        c.ScreenShake(Shake * shakeScale * Mathf.Lerp(1.0f, 0.25f, d / ShakeRange));
                    }
            }
            catch (Exception e) { Kit.Log("[collapse] shake: " + e.Message); }
            // Each effect has its own try, so one failure does not stop the others.
            try { Burst(at, dustCount); }
            catch (Exception e) { Kit.Log("[collapse] dust: " + e.Message); }
            try { Play(at, volume); }
            catch (Exception e) { Kit.Log("[collapse] sound: " + e.Message); }
        }

        /// <summary>
        /// Plays the sound file from the pack's sounds folder, or from the Map Kit's own, as a 3D one-shot.
        /// The file is loaded once and cached. A missing or unloadable file is cached as empty, so it is not
        /// looked up again.
        /// </summary>
        void Play(Vector3 at, float volume)
        {
            if (string.IsNullOrEmpty(Sound)) return;
            FMOD.Sound snd;
            if (!Sounds.TryGetValue(Sound, out snd))
            {
                string file = null;
                // The pack's folder is searched before the Map Kit's.
                foreach (var dir in new[] { System.IO.Path.Combine(PackDir, "sounds"), Kit.Asset("sounds") })
                {
                    var f = System.IO.Path.Combine(dir, Sound + ".wav");
                    if (System.IO.File.Exists(f)) { file = f; break; }
                }
                if (file == null)
                {
                    Kit.Log("[collapse] no sounds/" + Sound + ".wav in the pack or the Map Kit");
                    Sounds[Sound] = default;
                    return;
                }
                var sys = FMODUnity.RuntimeManager.CoreSystem;
                var mode = FMOD.MODE.LOOP_OFF | FMOD.MODE._3D | FMOD.MODE.CREATESAMPLE | FMOD.MODE._3D_LINEARROLLOFF;
                // A failed load is cached too. hasHandle then stops playback, and the file is not
                // loaded again.
                if (sys.createSound(file, mode, out snd) != FMOD.RESULT.OK) { Sounds[Sound] = snd; return; }
                snd.set3DMinMaxDistance(4f, 90f);
                Sounds[Sound] = snd;
            }
            if (!snd.hasHandle()) return;
            var core = FMODUnity.RuntimeManager.CoreSystem;
            core.getMasterChannelGroup(out var group);
            // The sound starts paused, so its position and volume are set before it is heard.
            core.playSound(snd, group, true, out var ch);
            var a = new FMOD.VECTOR { x = at.x, y = at.y, z = at.z };
            var v = new FMOD.VECTOR();
            ch.set3DAttributes(ref a, ref v);
            ch.setVolume(volume);
            ch.setPaused(false);
        }

        /// <summary>
        /// Makes the prop's drop visible: a one-off burst of small dust particles around the spot. The
        /// particles drift up and out, sink slowly and grow as they fade. The burst removes itself after
        /// four seconds.
        /// </summary>
        void Burst(Vector3 at, int count)
        {
            if (_dust == null)
            {
                _tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                _tex.name = "AGD_CollapseDust";
                _tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        // a round cutout: opaque inside the circle, clear outside
                        float dx = (x - 7.5f) / 7.5f, dy = (y - 7.5f) / 7.5f;
                        // Example: the corner pixel (0,0) gives 1 + 1 = 2, so it is clear. Pixels
                        // near the center give close to 0, so they are opaque.
                        _tex.SetPixel(x, y, new Color(1f, 1f, 1f, dx * dx + dy * dy < 0.9f ? 1f : 0f));
                    }
                _tex.Apply();
                _dust = Models.Material(new Color(0.62f, 0.58f, 0.52f), null, 0.95f, 0f, new Color(0.48f, 0.45f, 0.4f), null);
                _dust.SetTexture("_BaseMap", _tex);
                _dust.mainTexture = _tex;
                _dust.SetFloat("_AlphaClip", 1f);
                _dust.EnableKeyword("_ALPHATEST_ON");
                _dust.SetFloat("_Cutoff", 0.5f);
                _dust.SetFloat("_Cull", 0f); // two sided
                // 2450 is Unity's alpha-test queue, which matches the cutout.
                _dust.renderQueue = 2450;
            }
            var go = new GameObject("AGD_CollapseDust");
            // The dust lives in the prop's scene, so it unloads with it.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
            go.transform.position = at;
            go.transform.rotation = Quaternion.identity;
            var ps = go.AddComponent<ParticleSystem>();
            // This clears anything the new system would emit, so only the burst below appears.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 3.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.4f);
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At least 200 particles, so a burst of 70 or 120 is never capped.
            main.maxParticles = Mathf.Max(count, 200);
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.4f;
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _dust;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            // Four seconds covers the 0.5 s emission plus the longest lifetime of 3.2 s.
            Destroy(go, 4f);
        }

        void OnDestroy()
        {
            All.Remove(this);
            // The material and texture are shared. Destroying any driver removes them, and the
            // next Burst builds them again.
            if (_dust != null)
            {
                Destroy(_dust);
                _dust = null;
            }
            if (_tex != null)
            {
                Destroy(_tex);
                _tex = null;
            }
        }
    }
}

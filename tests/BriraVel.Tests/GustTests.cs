/*
 * Drives the gust feature through a simulated world: each test loads the plugin, builds a map,
 * applies a 'gust' config written as JSON and steps time, then checks the phase, log lines, played
 * sounds, status bar, ragdolls and loopback messages. A cycle's clock position is time plus
 * offset, modulo period. The warning starts at period − blow − warn into the cycle and the blow
 * fills the rest of it, so each step length is chosen to land inside a known phase.
 * GustDriver.Instance exists only after Apply, and private members are read by reflection, so
 * renaming them breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AGD.ModAPI;
using Character;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BriraVel.Tests
{
    public class GustTests
    {
        /// <summary>
        /// Drops the height so the bust's position is compared on the ground plane only.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Runs one full host cycle: the warning with its horn and bar, a braced blow, a sheltered
        /// blow, a blow that knocks the player over, and the calm afterwards with its summary log
        /// and message counts.
        /// </summary>
        [Fact]
        public void GustWarnsBlowsAndIsBracedOverTheModNetwork()
        {
            using (var w = new World())
            {
                // Seeds UnityEngine.Random so any draws from it repeat between runs.
                UnityEngine.Random.InitState(1);
                // The host player; net.Sent records each message sent, for the counts checked at
                // the end.
                var net = new LoopbackNetwork(new ModPlayer(0, "Host"));
                new Plugin().OnLoad(w.Context(net));
                var scene = w.Map();
                w.Server();
                var me = w.Player(Vector3.zero);
                // A Spine bone is mapped on the Animator so the brace lean can be measured on it
                // later.
                var spine = new GameObject("Spine").transform;
                spine.SetParent(me.transform, false);
                me.gameObject.AddComponent<Animator>().SetBoneTransform(HumanBodyBones.Spine, spine);
                // no brace clip in the kit's bundle: the fallback item's clip
                var item = ScriptableObject.CreateInstance<Items.Item>();
                // The brace falls back to this item's clip, which is expected on animation layer 3
                // while braced.
                item.name = "SledgeHammer";
                item.OverrideController = new AnimatorOverrideController(new RuntimeAnimatorController(new AnimationClip { name = "Using_NoItem" }));
                ScriptableObject.CreateInstance<Core.GameDesignData>().items = new List<Items.Item> { item };
                // The bust is found by the name 'Bust' given in the config, and its Cheeks and
                // Mouth children are checked during the warning and the blow.
                var bust = new GameObject("Bust").transform;
                var cheeks = new GameObject("Cheeks").transform;
                cheeks.SetParent(bust, false);
                var mouth = new GameObject("Mouth").transform;
                mouth.SetParent(bust, false);
                // Without gravity, only the gust changes the crate's velocity.
                var crate = new GameObject("Crate").AddComponent<Rigidbody>();
                crate.useGravity = false;
                // The horn lies in another mod's folder (Pack) and the gust sound lies in this
                // mod's folder, so both lookup places are covered; a few bytes are enough for the
                // file to count as present.
                string horn = Path.Combine(w.Mods, "Pack", "sounds", "gt_horn.wav"), gust = Path.Combine(w.ModDir, "sounds", "gt_gust.wav");
                foreach (string f in new[] { horn, gust }) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, "RIFF"); }
                // A fresh keyboard lets left Ctrl be pressed as the brace input.
                var kb = Keyboard.current = new Keyboard();
                // calm until 1 s, warning to 2 s, blow to 5 s
                w.Apply(scene, "{'gust': {'period': 10, 'offset': 5, 'warn': 1, 'blow': 3, 'horn': 'gt_horn', 'sound': 'gt_gust', 'bust': 'Bust'}}");
                var g = GustDriver.Instance;
                RectTransform bar = null;
                // The helpers read bar, which is assigned once the bar exists in the warning
                // phase.
                string Label() => bar.Find("Label").GetComponent<TMPro.TextMeshProUGUI>().text;
                float Fill() => ((RectTransform)bar.Find("Track/Fill")).offsetMax.x;
                // A shaking bar is offset sideways from its rest position.
                bool Shaking() => bar.anchoredPosition.x != 0f;

                // 1.3 s lies inside the warning, which runs from 1 s to 2 s.
                w.Step(1.3f);
                Assert.Equal(1, g.Phase);
                // The log gives the cycle number and the point the wind comes from, out of eight.
                Assert.True(w.Logged("[gust] cycle " + g.Cycle + " warn from point " + g.DirOf(g.Cycle) + "/8"));
                Assert.Contains("sound " + horn, FMODUnity.RuntimeManager.Played);
                // The bar exists only while a gust is under way and is gone again in the calm.
                bar = (RectTransform)GameObject.Find("StatusBar_gust").transform;
                Assert.Equal("BRACE!", Label());
                // Kept so the fill can be seen to shrink while the warning counts down.
                float fill = Fill();
                // the bust floats 120 m toward the wind and draws breath
                Assert.True(Vector3.Distance(Flat(bust.position), -g.Wind * 120f) < 0.01f);
                Assert.True(cheeks.localScale.x > 1.05f);

                kb.leftCtrlKey.SetPressed(true);
                w.Step(0.1f);
                Assert.Equal("BRACED", Label());
                Assert.True(Shaking());
                w.Step(0.4f);
                Assert.True(Fill() < fill);

                // 1.3 + 0.1 + 0.4 + 0.7 = 2.5 s, inside the blow from 2 s to 5 s.
                w.Step(0.7f);
                Assert.Equal(2, g.Phase);
                Assert.Contains("sound " + gust, FMODUnity.RuntimeManager.Played);
                // The host's own braced character is the one entry seen.
                Assert.Equal(1, g.BracedSeen);
                var layer = me.GetComponent<Animancer.AnimancerComponent>().Layers[3];
                Assert.Equal("Using_NoItem", layer.CurrentState.Clip.name);
                Assert.Equal(1f, layer.Weight);
                // Nothing poses the bone here, so it is reset to let the next frame's lean show
                // alone.
                spine.rotation = Quaternion.identity;   // as the animation would pose it
                w.Step(1f / 60f);
                // A dot of 0.4 to 0.45 between spine.up and the horizontal −Wind is a lean of
                // about 24° to 27° into the wind.
                Assert.InRange(Vector3.Dot(spine.up, -g.Wind), 0.4f, 0.45f);
                // streaks out of the bust's mouth and around the camera
                var lines = g.GetComponentsInChildren<LineRenderer>().Where(l => l.enabled).ToList();
                Assert.Contains(lines, l => Vector3.Distance(l.GetPosition(0), mouth.position) < 12f);
                Assert.Contains(lines, l => Vector3.Distance(l.GetPosition(0), Camera.main.transform.position) < 50f);

                // At 3.1 s the brace is released, so only shelter can keep the player standing.
                w.Step(0.4f);
                kb.leftCtrlKey.SetPressed(false);
                // A 2 m box 2 m upwind at chest height stands between the player and the wind.
                var wall = w.Box("Wall", me.transform.position - g.Wind * 2f + Vector3.up * 1.3f, Vector3.one * 2f);
                w.Step(0.4f);
                Assert.Equal("SHELTERED", Label());
                Assert.False(Shaking());
                Assert.False(me.RagdollController.IsRagdoll);
                // Once the wall is gone, 0.2 s is enough for the unbraced player to be knocked
                // over.
                UnityEngine.Object.Destroy(wall);
                w.Step(0.2f);
                Assert.True(me.RagdollController.IsRagdoll);
                Assert.Equal("BLOWN AWAY", Label());
                Assert.True(Shaking());
                // The crate is pushed along the wind.
                Assert.True(Vector3.Dot(crate.linearVelocity, g.Wind) > 1f);
                Assert.True(g.BracedFrames > 0 && g.Sheltered > 0);

                // Kept before stepping past the end of the blow, so the summary log can be matched
                // to this cycle.
                long cycle = g.Cycle;
                w.Step(2f);
                Assert.Equal(0, g.Phase);
                // The distance comes from the ragdoll's flight after being knocked over.
                Assert.True(g.LastMoved > 0.05f);
                Assert.True(w.Logged("[gust] cycle " + cycle + " done: my character moved " + g.LastMoved.ToString("F1") + " m"));
                Assert.Null(GameObject.Find("StatusBar_gust"));
                // the clock once a second, the braced list four times a second while it blows
                Assert.InRange(net.Sent.Count(s => s == "clients gust_clock"), 6, 7);
                Assert.InRange(net.Sent.Count(s => s == "clients gust_braced"), 15, 18);
                // The host's own brace is also sent as a server message.
                Assert.Contains("server gust_brace", net.Sent);
            }
        }
        /// <summary>
        /// DirOf must return the raw pick Mix(seed, n) % dirs unless that equals the raw pick of
        /// cycle n − 1, in which case it must return another point. These seeds and counts are
        /// chosen so that repeats do occur in the range, and negative cycle numbers are covered
        /// too.
        /// </summary>
        [Theory]
        [InlineData(7, 8)]
        [InlineData(3, 2)]
        public void DirOfMovesARepeatedRawPickToAnotherPoint(int seed, int dirs)
        {
            using (new World())
            {
                // No config is applied here; Seed and Dirs are set directly on a new driver.
                var g = new GameObject("Gust").AddComponent<GustDriver>();
                g.Seed = seed;
                g.Dirs = dirs;
                // Mix is private and static, so it is called by reflection with (seed, n).
                var mix = typeof(GustDriver).GetMethod("Mix", BindingFlags.NonPublic | BindingFlags.Static);
                int Raw(long n) => (int)mix.Invoke(null, new object[] { seed, n }) % dirs;
                int repeats = 0;
                for (long n = -50; n < 200; n++)
                {
                    int d = g.DirOf(n);
                    Assert.InRange(d, 0, dirs - 1);
                    if (Raw(n) != Raw(n - 1)) Assert.Equal(Raw(n), d);
                    else { repeats++; Assert.NotEqual(Raw(n), d); }
                }
                Assert.True(repeats > 0);
            }
        }

        /// <summary>
        /// Checks each frame's push against the ramp shape and checks that full force is reached.
        /// </summary>
        [Fact]
        public void ForceRampsUpOverRampAndFallsOverTheLastTenthsOfTheBlow()
        {
            using (var w = new World())
            {
                new Plugin().OnLoad(w.Context(new LoopbackNetwork(new ModPlayer(0, "Host"))));
                var scene = w.Map();
                w.Server();
                var crate = new GameObject("Crate").AddComponent<Rigidbody>();
                crate.useGravity = false;
                // calm to 1 s, warning to 2 s, blow to 4 s; a push of 120 is 60 m/s² on props, so each
                // 1/60 s frame adds the force to the crate's speed (not more with frames shorter than the physics step)
                w.Apply(scene, "{'gust': {'period': 10, 'offset': 6, 'warn': 1, 'blow': 2, 'ramp': 0.5, 'push': 120, 'horn': '', 'sound': ''}}");
                var g = GustDriver.Instance;
                float top = 0f;
                // 270 frames = 4.5 s, which covers the whole blow from 2 s to 4 s.
                for (int i = 0; i < 270; i++)
                {
                    Vector3 v = crate.linearVelocity;
                    w.Step(1f / 60f);
                    // the host's clock started at the first frame, a whole number of periods back
                    double q = (Time.timeAsDouble - 1 / 60.0 + 6) % 10 - 8;
                    // E.g. at q = 0.25 the rise gives 0.5 and the fall gives 1, so the force is
                    // 0.5; at q = 1.8 the rise gives 1 and the fall gives (2 − 1.8) / 0.4 = 0.5.
                    float force = q < 0 ? 0f : Mathf.Clamp01((float)q / 0.5f) * Mathf.Clamp01((2f - (float)q) / 0.4f);
                    Assert.Equal(force, Vector3.Dot(crate.linearVelocity - v, g.Wind), 3);
                    top = Mathf.Max(top, force);
                }
                // Exactly 1 shows that the plateau between q = 0.5 and q = 1.6 is reached.
                Assert.Equal(1f, top);
            }
        }

        /// <summary>
        /// A client logs no cycle before the host clock arrives, then adopts samples under the
        /// rules in the data lines, and takes the braced list it is sent.
        /// </summary>
        [Theory]
        [InlineData(new[] { 105f }, 105f)]              // the first sample is taken
        [InlineData(new[] { 105f, 108f }, 108f)]        // one more than a second ahead replaces the offset
        [InlineData(new[] { 105f, 104.5f }, 104.998f)]  // a little lower only lets it sink 2 ms
        [InlineData(new[] { 105f, 102f }, 105f)]        // one far lower is not believed
        [InlineData(new[] { 105f, 102f, 102f }, 102f)]  // two in a row are
        public void ClientWaitsForTheHostClockThenFollowsItAndItsBracedList(float[] samples, float host)
        {
            using (var w = new World())
            {
                // Player 1 makes this instance a client.
                var net = new LoopbackNetwork(new ModPlayer(1, "Client"));
                new Plugin().OnLoad(w.Context(net));
                var scene = w.Map();
                w.Apply(scene, "{'gust': {'period': 10, 'horn': '', 'sound': ''}}");
                var g = GustDriver.Instance;
                w.Step(0.5f);
                // Without a host clock the client does not start a cycle.
                Assert.False(w.Logged("[gust] cycle"));
                // Loopback delivery is handled before SendToClients returns, so the offset can be
                // read right away.
                foreach (float s in samples) net.SendToClients("gust_clock", m => m.WriteFloat(s));
                double offset = (double)typeof(GustDriver).GetField("_hostOffset", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g);
                // _hostOffset is kept as host time minus local unscaled time, e.g. 105 sampled at
                // local time t gives an offset of 105 − t.
                Assert.Equal(host, offset + Time.unscaledTimeAsDouble, 3);
                w.Step(1f / 60f);
                // Every sample set leaves the host time between 102 and 108, which is cycle 10
                // with a period of 10 and no offset.
                Assert.Equal(10, g.Cycle);
                Assert.True(w.Logged("[gust] cycle 10 "));
                // The list is a count followed by that many ids, so BracedSeen becomes 2.
                net.SendToClients("gust_braced", m => { m.WriteInt(2); m.WriteInt(41); m.WriteInt(42); });
                Assert.Equal(2, g.BracedSeen);
            }
        }

        /// <summary>
        /// Without a mod network the clock runs on the server's tick time; a braced player stands,
        /// and an unbraced one falls once per gust even after getting up again.
        /// </summary>
        [Fact]
        public void BracedCharacterInTheOpenStandsAndAnUnbracedOneIsKnockedOncePerGust()
        {
            using (var w = new World())
            {
                new Plugin().OnLoad(w.Context());
                var scene = w.Map();
                var me = w.Player(Vector3.zero);
                // Other stands 5 m away and has no brace input.
                var other = CoreCharacterController.Create("Other", new Vector3(5f, 0f, 0f), 1, false);
                (Gamepad.current = new Gamepad()).leftStickButton.SetPressed(true);
                w.Apply(scene, "{'gust': {'period': 10, 'offset': 6.9, 'warn': 1, 'blow': 2, 'horn': 'gt_missing', 'sound': ''}}");
                // These five seconds come before the server starts, so they do not move the gust
                // clock.
                w.Step(5f);
                // no mod network: FishNet's tick time, from the server's start: warning from 0.1 s, blow from 1.1 s to 3.1 s
                w.Server();
                // 2 s from the server's start lies in the blow from 1.1 s to 3.1 s.
                w.Step(2f);
                Assert.True(other.RagdollController.IsRagdoll);
                Assert.False(me.RagdollController.IsRagdoll);
                other.RagdollController.SetRagdoll(false);   // up again while it still blows
                // 3.5 s in, the blow is over; the earlier knock is not repeated in the same gust.
                w.Step(1.5f);
                Assert.False(other.RagdollController.IsRagdoll);
                Assert.Equal(1, w.Log.Count(l => l.Contains("knocked Other over")));
                // 12.5 s in is inside the next blow, from 11.1 s to 13.1 s, so Other falls again.
                w.Step(9f);
                Assert.True(other.RagdollController.IsRagdoll);
                Assert.Equal(2, w.Log.Count(l => l.Contains("knocked Other over")));
                Assert.False(me.RagdollController.IsRagdoll);
                // The missing horn is reported only once, although two gusts tried to play it.
                Assert.Equal(1, w.Log.Count(l => l.Contains("no sounds/gt_missing.wav")));
            }
        }
    }
}

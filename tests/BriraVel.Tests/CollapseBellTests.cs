/*
 * Checks the scene-mod collapse and bell features end to end. Each test builds a mapped world with
 * World().Kit(), places named props and destructible supports, applies a JSON patch with w.Apply,
 * then advances time with w.Step. It then checks positions, colliders, sounds, screen shakes,
 * ragdolls and the log. Collapse entries watch groups of DestructibleChild pieces under named
 * supports: the pieces' own flags are read until a spawned DestructibleManager's history takes
 * over, and the entry sags or drops a root. The bell tests drive a held default slap through its
 * use states, so the charge comes from hold time and is checked against the log, the sounds and
 * the static ring and shock counters.
 */
using System;
using System.IO;
using System.Linq;
using Character;
using FMODUnity;
using Game;
using HeldItems;
using UnityEngine;
using Xunit;

namespace BriraVel.Tests
{
    public class CollapseBellTests
    {
        // a support: an object holding n destructible pieces
        static DestructibleChild[] Support(string name, int n)
        {
            var s = new GameObject(name);
            var pieces = new DestructibleChild[n];
            for (int i = 0; i < n; i++)
            {
                var p = new GameObject(name + "_" + i);
                p.transform.SetParent(s.transform, false);
                pieces[i] = p.AddComponent<DestructibleChild>();
                // Each piece gets its own Guid, because the manager's DestructionHistory is keyed
                // by it later in the collapse test.
                pieces[i].DestructibleGuid = Guid.NewGuid();
            }
            return pieces;
        }

        static Transform Prop(string name, Vector3 at)
        {
            // A prop is a bare named transform with no collider; the patch refers to it by that
            // name.
            var t = new GameObject(name).transform;
            t.position = at;
            return t;
        }

        [Fact]
        public void CollapseSagsWhenSupportsGoAndComesBack()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                var house = Prop("House", new Vector3(0f, 5f, 0f));
                Prop("Roof", new Vector3(0f, 8f, 0f)).SetParent(house, true);
                var tower = Prop("Tower", new Vector3(30f, 0f, 0f));
                var a = Support("PillarA", 2);
                var b = Support("PillarB", 1);
                var c = Support("PillarC", 1);
                var me = w.Player(new Vector3(0f, 0f, 3f));
                var other = CoreCharacterController.Create("Other", new Vector3(1f, 0f, 3f), 1, false);
                // Seven entries, of which three are accepted: the House sag over PillarA (two
                // pieces) and PillarB (one), the House fall on PillarB and the Tower fall. The
                // rest are rejected for a support with no pieces, an unknown mode, a need above
                // the one listed group and a missing root, all reported in one log line.
                w.Apply(scene, "{'collapse': ["
                    + "{'root': 'House', 'supports': ['PillarA', 'PillarB'], 'need': 1, 'drop': 2, 'tilt': [0, 0, 10], 'seconds': 1,"
                    + " 'hitbox': [0, 1, 0, 4, 2, 4], 'sound': 'crash', 'dust': 'Roof', 'shake': 0.5, 'shakeRange': 10},"
                    + "{'root': 'House', 'supports': ['PillarB'], 'mode': 'fall'},"
                    + "{'root': 'Tower', 'supports': ['PillarC'], 'mode': 'fall', 'seconds': 1},"
                    + "{'root': 'House', 'supports': ['Nope']}, {'root': 'House', 'supports': ['PillarA'], 'mode': 'melt'},"
                    + "{'root': 'House', 'supports': ['PillarA'], 'need': 2}, {'supports': ['PillarA']}]}");
                // 3 piece(s) is PillarA's two plus PillarB's one; need 1 of 2 means either group
                // gone is enough.
                Assert.True(w.Logged("House sag on 1 of 2 group(s) / 3 piece(s), drop 2.0 m, 1.0 s"));
                Assert.True(w.Logged("House: no destructible pieces in Nope; House: mode must be sag or fall, got 'melt'; House: need must be 1..1, got 2; no 'root'"));
                // The sound file is written only after Apply, yet crash.wav is played below, so
                // the sound is resolved after Apply, by the time the collapse starts.
                string pack = Path.Combine(w.Mods, "Pack", "sounds");
                Directory.CreateDirectory(pack);
                File.WriteAllBytes(Path.Combine(pack, "crash.wav"), new byte[4]);
                var hit = house.Find("MoverHitbox").GetComponent<Collider>();

                // Nothing is destroyed yet: the House rests at y 5 and its MoverHitbox stays off.
                w.Step(0.3f);
                Assert.Equal(5f, house.position.y, 2);
                Assert.False(hit.enabled);
                // one whole group gone (by the pieces' flags, no manager): both House entries fire, the earlier leads
                b[0].Destruct();
                // Half a second into the one-second sag the House lies between its start (5) and
                // end (3), and the hitbox is on while it moves. The player at (0,0,3) is about 5.8
                // m from the House, inside shakeRange 10; Other, standing beside, records no
                // shake.
                w.Step(0.5f);
                Assert.InRange(house.position.y, 3.1f, 4.9f);
                Assert.True(hit.enabled);
                Assert.True(w.Logged("entry 1 waits"));
                Assert.NotEmpty(me.ScreenShakes);
                Assert.Empty(other.ScreenShakes);
                Assert.Contains(RuntimeManager.Played, p => p.EndsWith("crash.wav"));
                Assert.NotNull(GameObject.Find("AGD_CollapseDust"));
                // At 1.3 s, past the 1 s: y is 5 minus drop 2, so 3, with the 10 degree tilt on z;
                // a sag leaves the root active and turns the hitbox off again.
                w.Step(0.8f);
                Assert.Equal(3f, house.position.y, 2);   // sagged, not fallen
                Assert.Equal(10f, house.eulerAngles.z, 1);
                Assert.True(house.gameObject.activeSelf);
                Assert.False(hit.enabled);
                Assert.Equal(2, me.ScreenShakes.Count);  // the start and the landing

                // intact again: back at rest
                b[0].Restore();
                // With its flags restored, the House is back at y 5 within 0.3 s.
                w.Step(0.3f);
                Assert.Equal(5f, house.position.y, 2);
                // with the manager spawned its history is read, not the flags
                var mgr = new GameObject("Destructibles").AddComponent<Core.DestructibleManager>();
                mgr.IsSpawned = true;
                // Only PillarA's pieces are in the history while their flags are intact, so the
                // sag that follows shows the history is read instead of the flags.
                foreach (var p in a) mgr.DestructionHistory[p.DestructibleGuid] = 0f;
                w.Step(1.5f);
                Assert.Equal(3f, house.position.y, 2);

                // a fall drops away and is switched off at the end
                c[0].Destruct();
                // With the manager spawned, the piece is also entered in its history. The Tower
                // entry has 'seconds': 1, so after 1.5 s its fall has ended and the root is
                // deactivated.
                mgr.DestructionHistory[c[0].DestructibleGuid] = 0f;
                w.Step(1.5f);
                Assert.False(tower.gameObject.activeSelf);
                // Whether rejected or carried out, no entry may log an error or exception.
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
            }
        }

        [Fact]
        public void CollapseEntryWithABadNumberLeavesTheSceneAsItWas()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                var shed = Prop("Shed", new Vector3(0f, 2f, 0f));
                Support("Pillar", 1);
                // 'drop' and one hitbox number are strings, and each entry fails on its own.
                w.Apply(scene, "{'collapse': [{'root': 'Shed', 'supports': ['Pillar'], 'drop': 'far'},"
                    + " {'root': 'Shed', 'supports': ['Pillar'], 'hitbox': [0, 1, 0, 'wide', 2, 4]}]}");
                Assert.True(w.Logged("#0 failed") && w.Logged("#1 failed"));
                w.Step(0.1f);
                // A failed entry builds nothing: no AGD_Collapse_Shed object is left and no
                // Rigidbody is added to the root.
                Assert.Null(GameObject.Find("AGD_Collapse_Shed"));
                Assert.Null(shed.GetComponent<Rigidbody>());
            }
        }

        [Fact]
        public void CollapseGroupWithEveryPieceMissingGivesNoVerdict()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                var shed = Prop("Shed", new Vector3(0f, 2f, 0f));
                var a = Support("GroupA", 2);
                var b = Support("GroupB", 1);
                // No 'drop' is given; the shed ends below at -0.5 from 2, so it falls 2.5 m.
                w.Apply(scene, "{'collapse': [{'root': 'Shed', 'supports': ['GroupA', 'GroupB'], 'need': 1, 'seconds': 0.5}]}");
                // every piece of A gone from the scene: A is neither gone nor standing, B stands
                foreach (var p in a) UnityEngine.Object.Destroy(p.gameObject);
                // With A unresolved and B standing, need 1 is not met, so the shed stays at 2.
                w.Step(1f);
                Assert.Equal(2f, shed.position.y, 2);
                b[0].Destruct();
                // B gone meets need 1 on its own, and the 0.5 s move is over within the 1 s step:
                // 2 minus 2.5 gives -0.5.
                w.Step(1f);
                Assert.Equal(-0.5f, shed.position.y, 2);
                // every group missing: no verdict, so it is not brought back either
                UnityEngine.Object.Destroy(b[0].gameObject);
                // Had the missing groups counted as standing, the shed would have been brought
                // back to 2.
                w.Step(1f);
                Assert.Equal(-0.5f, shed.position.y, 2);
            }
        }

        // The slapper's default slap, held for that long and then ended that way.
        static void Slap(World w, HeldItem item, float seconds, CoreCharacterController.ItemUseState end)
        {
            // Holding in Using builds charge over chargePeriodDuration, which Hand sets to 1 s, so
            // 0.3 s gives 0.3 and 1.2 s reaches the 1.00 cap. The end state is then held 0.1 s,
            // and None resets the hand for the next slap.
            item.UseState = CoreCharacterController.ItemUseState.Using;
            w.Step(seconds);
            item.UseState = end;
            w.Step(0.1f);
            item.UseState = CoreCharacterController.ItemUseState.None;
            w.Step(0.2f);
        }

        static HeldItem Hand(CoreCharacterController c)
        {
            // The slap is a Melee marked as the default slap with a one-second charge period, hung
            // on the character's model as its held item; Slap drives the HeldItem on that same
            // object.
            var go = new GameObject("Slap");
            var m = go.AddComponent<Melee>();
            m.isDefaultSlap = true;
            m.chargePeriodDuration = 1f;
            c.Model.HeldItemObject = go;
            return go.AddComponent<HeldItem>();
        }

        [Fact]
        public void BellRingsWithChargeAndKnocksOthersOver()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                // Runs as the server, where the full-charge shockwave is dealt out.
                w.Server();
                var pivot = Prop("BellPivot", new Vector3(0f, 4f, 5f));
                pivot.rotation = Quaternion.Euler(0f, 90f, 0f);   // turned at rest, as an imported model may be
                var slapper = w.Player(new Vector3(0f, 0f, 3f));   // facing +z, the bell 2 m ahead
                // Near stands 3 m from the bell center, inside the 5 m shock; Far stands 7 m out.
                var near = CoreCharacterController.Create("Near", new Vector3(3f, 0f, 5f), 1, false);
                var far = CoreCharacterController.Create("Far", new Vector3(0f, 0f, 12f), 2, false);
                Directory.CreateDirectory(Path.Combine(w.ModDir, "sounds"));
                foreach (var f in new[] { "bell_toll.wav", "bell_grand.wav" }) File.WriteAllBytes(Path.Combine(w.ModDir, "sounds", f), new byte[4]);
                w.Apply(scene, "{'bell': {'center': [0, 0, 5], 'pivot': 'BellPivot'}}");
                // The patch gives only center and pivot, so radius 1.6 and shock 5 m are the
                // defaults.
                Assert.True(w.Logged("bell: at (0.00, 0.00, 5.00) r 1.6, shock 5 m, pivot BellPivot"));
                var hand = Hand(slapper);
                // Shocks is a static running counter, so its value is taken before any slap.
                int shocks = SlapBell.Shocks;

                Slap(w, hand, 0.3f, CoreCharacterController.ItemUseState.Finished);
                // The weak ring's channel is kept to compare its volume and pitch with the
                // half-charge ring.
                var weak = RuntimeManager.Channels.Last(ch => ch.Source.EndsWith("bell_toll.wav"));
                Assert.True(w.Logged("rung by Player charge 0.3"));
                // The pivot is yawed 90 degrees, yet its up leans towards +z, the side away from
                // the slapper at z 3, so the swing follows the slapper's side, not the pivot's
                // rest yaw.
                Assert.True(pivot.transform.up.z > 0.05f, "swings away from the slapper: " + pivot.transform.up);
                Assert.NotNull(GameObject.Find("AGD_BellDust"));
                // an interrupted swing is capped at half
                Slap(w, hand, 1.2f, CoreCharacterController.ItemUseState.Interrupted);
                var half = RuntimeManager.Channels.Last(ch => ch.Source.EndsWith("bell_toll.wav"));
                Assert.True(w.Logged("rung by Player charge 0.50"));
                // More charge rings louder and lower.
                Assert.True(half.Volume > weak.Volume && half.Pitch < weak.Pitch);
                // Half charge brings no shockwave.
                Assert.False(near.RagdollController.IsRagdoll);

                // a full charge: the grand ring and, on the server, the shockwave for the others within reach
                Slap(w, hand, 1.2f, CoreCharacterController.ItemUseState.Finished);
                Assert.True(w.Logged("charge 1.00 (shockwave)"));
                Assert.Contains(RuntimeManager.Played, p => p.EndsWith("bell_grand.wav"));
                Assert.True(near.RagdollController.IsRagdoll);
                // Near stands at x 3 from a center at x 0 and is thrown along +x, away from the
                // bell.
                Assert.True(near.RagdollController.RootRigidbody.linearVelocity.x > 3f);
                // Far at 7 m is beyond the shock, and the slapper is never thrown.
                Assert.False(far.RagdollController.IsRagdoll || slapper.RagdollController.IsRagdoll);
                // again at once: rung, but no second shockwave within the cooldown
                Slap(w, hand, 1.2f, CoreCharacterController.ItemUseState.Finished);
                // Rung again at once but still only one more shockwave, because of the cooldown.
                Assert.Equal(shocks + 1, SlapBell.Shocks);
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
            }
        }

        [Theory]
        [InlineData(2.9f, 0f, true)]
        [InlineData(3.1f, 0f, false)]     // beyond radius + reach (3 m off the server)
        [InlineData(2f, 65f, true)]
        [InlineData(2f, 75f, false)]      // facing less than 0.35 towards it
        public void BellReachAndFacing(float distance, float yaw, bool rings)
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                // The slapper stands distance metres short of the center along z and faces +z
                // before the yaw.
                var slapper = w.Player(new Vector3(0f, 0f, 5f - distance));
                // The cosine of 65 degrees is about 0.42, above the 0.35 facing limit; the cosine
                // of 75 degrees is about 0.26, below it.
                slapper.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                w.Apply(scene, "{'bell': {'center': [0, 0, 5]}}");
                int before = SlapBell.Rings;
                Slap(w, Hand(slapper), 0.3f, CoreCharacterController.ItemUseState.Finished);
                // Rings is a static running counter, compared with its value before the slap.
                Assert.Equal(rings ? before + 1 : before, SlapBell.Rings);
            }
        }
    }
}

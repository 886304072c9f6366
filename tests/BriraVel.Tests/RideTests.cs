/*
 * Runs the map's moving hazards in the World harness: a tram shuttling between two ends, a crane
 * that swings by a fixed step, and general movers that follow keys or spin. Each scene test
 * creates the objects a config names, applies the JSON config with w.Apply, steps time, and checks
 * positions, warning lights, sound plays recorded by RuntimeManager.Played, and hits on a player's
 * ragdoll. Two theories test the drivers' timing math with no config: TramDriver.Drive and
 * OffsetAt, and CraneDriver.AngleAt.
 */
using System.Linq;
using FMODUnity;
using UnityEngine;
using Xunit;

namespace BriraVel.Tests
{
    public class RideTests
    {
        /// <summary>
        /// Sound event ids used only to count plays.
        /// </summary>
        const string BellId = "{11111111-2222-3333-4444-555555555555}", LoopId = "{66666666-7777-8888-9999-000000000000}";

        /// <summary>
        /// A warning rig: a parent at the given point with children A and B, which a hazard lights
        /// one at a time while it is active.
        /// </summary>
        static GameObject Warn(string name, Vector3 at)
        {
            var warn = new GameObject(name);
            warn.transform.position = at;
            new GameObject("A").transform.SetParent(warn.transform, false);
            new GameObject("B").transform.SetParent(warn.transform, false);
            return warn;
        }

        /// <summary>
        /// Counts recorded plays that equal a string such as "oneshot " + id or "event " + id + "
        /// start".
        /// </summary>
        static int Count(string played) { return RuntimeManager.Played.Count(p => p == played); }

        [Fact]
        public void TramRunsItsLineAndShovesSideways()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                w.Server();
                var car = new GameObject("TramMover").transform;
                var warn = Warn("TramWarn", new Vector3(3f, 3f, 0f));
                var victim = w.Player(new Vector3(1f, 0f, -2f));
                w.Apply(scene, "{'tram': {'ends': [-20, 20], 'speed': 8, 'accel': 4, 'wait': 2, 'warnRange': 10, 'warn': 'TramWarn',"
                    + " 'bell': '" + BellId + "', 'loop': '" + LoopId + "', 'damage': 30, 'force': 200, 'up': 150}}");
                // 40 m at 8 m/s with 4 m/s² ramps: 2 s up to speed, 3 s along, 2 s down; cycle 2 × (7 + 2)
                Assert.True(w.Logged("tram: TramMover along z -20..20 at 8 m/s, wait 2 s, cycle 18.0 s"));
                var body = car.GetComponent<Rigidbody>();
                // The car is made a kinematic body with an active hitbox child.
                Assert.True(body.isKinematic);
                Assert.True(car.Find("TramHitbox").gameObject.activeSelf);

                w.Step(1f);
                Assert.InRange(car.position.z, 17f, 19.5f);   // leaving B (+20) towards A, still ramping
                // The bell count is taken while the car at z 17 to 19.5 is still more than
                // warnRange 10 from the warn rig at z 0.
                int rung = Count("oneshot " + BellId);
                w.Step(2.5f);
                Assert.InRange(car.position.z, 0f, 6f);
                // near and moving: one light of the two, then the other
                var a = warn.transform.Find("A").gameObject;
                var b = warn.transform.Find("B").gameObject;
                Assert.NotEqual(a.activeSelf, b.activeSelf);
                bool first = a.activeSelf;
                // Within 0.45 s the lit light has swapped, and the bell has rung once as the car
                // came near.
                w.Step(0.45f);
                Assert.NotEqual(first, a.activeSelf);
                Assert.Equal(rung + 1, Count("oneshot " + BellId));
                Assert.Equal(1, Count("event " + LoopId + " start"));

                // the car has passed the victim beside the line: a hit, pushed away from the track
                var rc = victim.RagdollController;
                Assert.True(rc.IsRagdoll);
                // The knock point sits at x -20, so the victim at x 1 is pushed in +x, away from
                // the line.
                Assert.Equal(-20f, car.Find("TramKnockFrom").position.x, 2);
                Assert.True(rc.RootRigidbody.linearVelocity.x > 5f, "pushed " + rc.RootRigidbody.linearVelocity);

                // waiting at A: lights off, the sound stops
                w.Step(3.5f);
                Assert.Equal(-20f, car.position.z, 1);
                Assert.False(a.activeSelf || b.activeSelf);
                Assert.Equal(1, Count("event " + LoopId + " stop"));
                // and back to B, ringing again as it comes near
                w.Step(9f);
                Assert.Equal(20f, car.position.z, 1);
                Assert.Equal(rung + 2, Count("oneshot " + BellId));
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
            }
        }

        [Theory]
        [InlineData(40f, 4f, 16f, 6.325f)]     // never up to speed: 2·√(40/4)
        [InlineData(240f, 4f, 16f, 19f)]       // 4 s up, 176 m at 16, 4 s down
        public void TramRunTime(float length, float accel, float speed, float seconds)
        {
            using (new World())
            {
                var d = new GameObject("Car").AddComponent<TramDriver>();
                // Only the ends, ramp, top speed and wait are set; Drive is the time of one run
                // from end to end.
                d.A = 0f; d.B = length; d.Accel = accel; d.Speed = speed; d.Wait = 1f;
                Assert.Equal(seconds, d.Drive, 2);
                // The ramps up and down are symmetric, so half the run time covers half the
                // length. OffsetAt reaches 0 at Drive, the A end, which means a run starts at B.
                Assert.Equal(length / 2f, d.OffsetAt(d.Drive / 2f), 2);
                Assert.Equal(0f, d.OffsetAt(d.Drive), 2);
            }
        }

        [Fact]
        public void CraneSwingsAndHitsAlongTheTurn()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                var arm = new GameObject("CraneSlew").transform;
                var warn = Warn("CraneWarn", new Vector3(0f, 5f, 0f));
                // in the arm's path half way through its first swing (+x turning towards -z)
                var victim = w.Player(new Vector3(3.5f, 0f, -3.5f));
                // Each swing turns 90 degrees in 2 s and then waits 2 s, and the warning starts
                // warnLead 1 s before a swing.
                w.Apply(scene, "{'crane': {'step': 90, 'swing': 2, 'wait': 2, 'warnLead': 1, 'hitbox': [5, 1, 0, 4, 2, 1],"
                    + " 'damage': 15, 'force': 180, 'up': 120, 'out': 0.8, 'warn': 'CraneWarn', 'bell': '" + BellId + "'}}");
                Assert.True(w.Logged("crane: CraneSlew 90 deg in 2 s, wait 2 s"));
                var hit = arm.Find("CraneHitbox").GetComponent<Collider>();

                w.Step(0.5f);
                float early = arm.eulerAngles.y;
                Assert.InRange(early, 1f, 30f);   // eased: slow at first
                // While swinging, the hitbox is on and the two lights alternate.
                Assert.True(hit.enabled);
                Assert.True(warn.transform.Find("A").gameObject.activeSelf != warn.transform.Find("B").gameObject.activeSelf);
                w.Step(1.5f);
                // the victim was swept along the turn: pushed tangentially (-x, -z here) and outward
                var rc = victim.RagdollController;
                Assert.True(rc.IsRagdoll);
                Vector3 v = rc.RootRigidbody.linearVelocity;
                Assert.True(v.z < -5f && Vector3.Dot(new Vector3(v.x, 0f, v.z).normalized, new Vector3(-1f, 0f, -1f).normalized) > 0.5f, "pushed " + v);

                // resting at 90: no hitbox, no warning until warnLead before the next swing
                w.Step(0.5f);
                // By 2.5 s the 2 s swing has ended at 90, and both the hitbox and the lights are
                // off.
                Assert.Equal(90f, arm.eulerAngles.y, 0);
                Assert.False(hit.enabled);
                Assert.False(warn.transform.Find("A").gameObject.activeSelf || warn.transform.Find("B").gameObject.activeSelf);
                int rung = Count("oneshot " + BellId);
                // At 3.5 s the next swing, due at 4 s, is within warnLead, so the bell rings once
                // and a light comes on.
                w.Step(1f);
                Assert.Equal(rung + 1, Count("oneshot " + BellId));
                Assert.True(warn.transform.Find("A").gameObject.activeSelf || warn.transform.Find("B").gameObject.activeSelf);
                w.Step(2f);
                // At 5.5 s the second swing, from 90 towards 180, is three quarters done.
                Assert.InRange(arm.eulerAngles.y, 130f, 180f);
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
            }
        }

        [Theory]
        [InlineData(180f, 30.0, 109.15f)]   // 2.6064 × 180 = 469.15
        [InlineData(180f, -8.0, 324.31f)]   // before the clock's zero: -0.1983 × 180, wrapped up
        [InlineData(-90f, 30.0, 125.42f)]   // turning the other way: 2.6064 × -90
        public void CraneAngleWraps(float step, double t, float angle)
        {
            using (new World())
            {
                var d = new GameObject("Arm").AddComponent<CraneDriver>();
                // A cycle is 7 + 6 = 13 s and adds step degrees, so t = 30 is two full cycles (360
                // for step 180) plus 4 s into the third swing, and the result is wrapped into
                // 0..360.
                d.Step = step; d.Swing = 7f; d.Wait = 6f;
                Assert.Equal(angle, d.AngleAt(t), 0.02f);
            }
        }

        [Fact]
        public void MoversRunTheirKeysAndCarryRiders()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                var lift = new GameObject("Lift").transform;
                // The rider placed at the origin stands on this deck, which moves with Lift.
                w.Box("Deck", new Vector3(0f, -0.1f, 0f), new Vector3(3f, 0.2f, 3f), lift);
                var fan = new GameObject("Fan").transform;
                fan.position = new Vector3(20f, 0f, 0f);
                new GameObject("Net").AddComponent<FishNet.Object.NetworkObject>();
                new GameObject("Phys").AddComponent<Rigidbody>();
                var warn = Warn("LiftWarn", new Vector3(2f, 2f, 0f));
                var rider = w.Player(Vector3.zero);
                // Net and Phys are refused because one is networked and the other already has a
                // physics Rigidbody; the second Lift entry is refused as already driven.
                w.Apply(scene, "{'movers': [{'root': 'Lift', 'keys': [{'at': [0, 0, 0]}, {'at': [0, 0, 4]}], 'travel': 2, 'hold': 1,"
                    + " 'warn': 'LiftWarn', 'warnLead': 0.5, 'bell': '" + BellId + "', 'loop': '" + LoopId + "', 'carry': true, 'hitbox': [0, 1, 2, 3, 2, 0.5]},"
                    + " {'root': 'Fan', 'spin': [0, 90, 0], 'always': true, 'hitbox': [0, 1, 0, 4, 1, 1]},"
                    + " {'root': 'Net'}, {'root': 'Phys'}, {'root': 'Lift'}]}");
                // The cycle is a 1 s hold at each of the two keys plus a 2 s travel each way: 1 +
                // 2 + 1 + 2 = 6.
                Assert.True(w.Logged("Lift 2 key(s), cycle 6.0 s"));
                Assert.True(w.Logged("Net is networked") && w.Logged("Phys has a physics Rigidbody") && w.Logged("Lift is already driven"));
                var hit = lift.Find("MoverHitbox").GetComponent<Collider>();
                var a = warn.transform.Find("A").gameObject;
                var b = warn.transform.Find("B").gameObject;

                w.Step(0.25f);   // holding at the first key
                Assert.Equal(0f, lift.position.z, 2);
                Assert.False(hit.enabled || a.activeSelf || b.activeSelf);
                w.Step(0.5f);    // within warnLead of the travel
                Assert.True(a.activeSelf != b.activeSelf);
                // The bell rings once at the start of the warning, and the hitbox stays off until
                // travel begins.
                Assert.Equal(1, Count("oneshot " + BellId));
                Assert.False(hit.enabled);
                w.Step(0.75f);   // a quarter into the travel, eased: well short of a quarter of the way
                Assert.InRange(lift.position.z, 0.3f, 0.75f);
                Assert.True(hit.enabled);
                Assert.Equal(1, Count("event " + LoopId + " start"));
                w.Step(2f);      // holding at the second key, the rider carried along
                Assert.Equal(4f, lift.position.z, 2);
                // With carry on, the rider moves with the deck to z 4.
                Assert.Equal(4f, rider.transform.position.z, 1);
                Assert.False(hit.enabled);
                Assert.Equal(1, Count("event " + LoopId + " stop"));
                // the spinner turns all the time, its hitbox always on
                Assert.InRange(fan.eulerAngles.y, 305f, 316f);   // 3.5 s at 90°/s
                Assert.True(fan.Find("MoverHitbox").GetComponent<Collider>().enabled);
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
            }
        }

        [Fact]
        public void MoverEntryWithABadNumberLeavesNoDriverOrBody()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                var lift = new GameObject("Lift").transform;
                var gate = new GameObject("Gate").transform;
                // 'up' and 'wide' stand where numbers are required, and each entry fails on its
                // own.
                w.Apply(scene, "{'movers': [{'root': 'Lift', 'keys': [{'at': [0, 'up', 0]}]}, {'root': 'Gate', 'hitbox': [0, 1, 0, 'wide', 2, 4]}]}");
                Assert.True(w.Logged("#0 failed") && w.Logged("#1 failed"));
                w.Step(0.1f);
                // A failed entry leaves neither a driver nor an added Rigidbody on its root.
                Assert.Null(lift.GetComponent<MoverDriver>());
                Assert.Null(gate.GetComponent<MoverDriver>());
                Assert.Null(gate.GetComponent<Rigidbody>());
                // The failures are logged per entry and not as uncaught exceptions.
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Exception"));
            }
        }

        [Fact]
        public void MoverOffsetBeforeTheClockFoldsIntoTheCycle()
        {
            using (var w = new World().Kit())
            {
                var scene = w.Map();
                var early = new GameObject("Early").transform;
                var late = new GameObject("Late").transform;
                // cycle 6: hold 0..1 at 0, travel 1..3, hold 3..4 at 4, travel back 4..6
                const string keys = "'keys': [{'at': [0, 0, 0]}, {'at': [0, 0, 4]}], 'travel': 2, 'hold': 1";
                // Times before the clock's zero fold into the 6 s cycle instead of stopping at the
                // first key: for Late, 0.5 - 4.5 = -4, plus 6, gives 2.
                w.Apply(scene, "{'movers': [{'root': 'Early', " + keys + ", 'offset': -3}, {'root': 'Late', " + keys + ", 'offset': -4.5}]}");
                w.Step(0.5f);
                Assert.Equal(4f, early.position.z, 2);            // 0.5 - 3 → 3.5: holding at the second key
                Assert.InRange(late.position.z, 1.4f, 2.2f);      // 0.5 - 4.5 → 2: mid travel
            }
        }
    }
}

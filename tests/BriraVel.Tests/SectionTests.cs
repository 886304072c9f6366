/*
 * Tests the map-kit sections for zones, placeables and item racks. Each one builds a World through
 * Kit, usually starts the server, makes a map scene with Map and adds geometry with Box. It then
 * feeds a section string to Apply and advances time with Step. It checks the resulting scene
 * objects and the log through Logged and Log. Zone and rack tests read their timings off Step
 * totals. Placeable tests drive a DisputeManager's StateMachine directly, because spawning follows
 * its CurrentState.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Character;
using Core;
using FishNet.Object;
using Items;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BriraVel.Tests
{
    public class SectionTests
    {
        [Fact]
        public void ZoneAppliesAModStatusToCharactersInsideOnceItIsRegistered()
        {
            // Kit keeps this dictionary, so adding an entry to it after Apply is how the test
            // makes the status become registered partway through.
            var effects = new Dictionary<string, StatusEffectDefinition>();
            using (var w = new World().Kit(effects: effects))
            {
                w.Server();
                Scene s = w.Map();
                w.Box("Slab", Vector3.zero, new Vector3(8, 1, 8));
                // The second zone has only a root, and the expected log reports Rail as unsizable
                // while Slab still builds, so one bad entry does not stop the others.
                w.Box("Rail", new Vector3(20, 0, 0), new Vector3(8, 1, 0.05f));
                // At y 0.5 this character lies inside the zone's -0.1 to 3.0 span. The second one,
                // at y 3.5, is above the 3.0 top.
                var inside = w.Player(new Vector3(1, 0.5f, 1), "Inside");
                var outside = w.Player(new Vector3(1, 3.5f, 1), "Outside");
                w.Apply(s, "{'zones': [{'root': 'Slab', 'height': 2.5, 'status': 'fx:slick', 'seconds': 3}, {'root': 'Rail'}]}");
                Assert.True(w.Logged("zones: Slab 8.0x8.0 m (fx:slick 3 s); Rail: no renderer or collider to size the zone"));
                // from -sink (0.6) to height above the top of the slab
                Bounds box = GameObject.Find("AGD_MapKitZone_Slab").GetComponent<BoxCollider>().bounds;
                // The slab is centred at 0 with height 1, so its top is at 0.5; 0.5 - 0.6 gives
                // -0.1 and 0.5 + 2.5 gives 3.0.
                Assert.Equal(-0.1f, box.min.y, 3);
                Assert.Equal(3f, box.max.y, 3);

                w.Step(1f);
                var def = ScriptableObject.CreateInstance<StatusEffectDefinition>();
                def.name = "slick";
                effects["fx:slick"] = def;
                // Five seconds after the status is registered, the character inside still lacks
                // it. It appears only after the next five-second step, so the zone notices the new
                // registration some time after it happens rather than at once.
                w.Step(5f);
                Assert.Null(inside.statusEffectController.GetCustomStatusEffect(def));
                w.Step(5f);
                Assert.NotNull(inside.statusEffectController.GetCustomStatusEffect(def));
                Assert.Null(outside.statusEffectController.GetCustomStatusEffect(def));
                // Exactly one "not registered" line appears over eleven seconds of checks, so a
                // missing status is reported once, not on every check.
                Assert.Single(w.Log, l => l.Contains("status fx:slick is not registered"));
                Assert.True(w.Logged("zone Slab: status slick found"));
            }
        }

        [Fact]
        public void ZoneWithWaterGetsItsSurfaceAndReportsThePlainOne()
        {
            // The server is never started here, yet the zone and its water surface are still
            // built.
            using (var w = new World().Kit())
            {
                Scene s = w.Map();
                var pool = new GameObject("Pool");
                var own = new GameObject("PoolWater");
                own.transform.SetParent(pool.transform, false);
                // The zone is sized from this child's renderer, and the 6 by 4 footprint is what
                // appears in the log and in the surface width.
                own.transform.localScale = new Vector3(6, 0.2f, 4);
                var ownRenderer = own.AddComponent<MeshRenderer>();
                w.Apply(s, "{'zones': [{'root': 'Pool', 'water': 'Dusk'}]}");

                Assert.True(w.Logged("Pool 6.0x4.0 m (plain surface (no Unlit/Water shader loaded), puts out fire)"));
                // The map's own water mesh is hidden, and the zone's generated AGD_MapKitZoneWater
                // child takes its place.
                Assert.False(ownRenderer.enabled);
                var zone = GameObject.Find("AGD_MapKitZone_Pool");
                Assert.True(zone.GetComponent<Hazards.WaterTrigger>().noFishing);
                var surface = zone.transform.Find("AGD_MapKitZoneWater").GetComponent<MeshRenderer>();
                Assert.True(surface.enabled);
                // Without the Unlit/Water shader, the plain surface carries the Deep colour of the
                // named look.
                Assert.Equal(Water.Dusk.Deep, surface.sharedMaterial.color);
                Assert.Equal(6f, surface.bounds.size.x, 3);
            }
        }

        [Theory]
        [InlineData(3.5f, false)]   // more than 4 - 2 * 0.5 left
        [InlineData(2.5f, true)]
        public void ZoneRenewsARunningEffectOnlyNearItsEnd(float left, bool renewed)
        {
            var effects = new Dictionary<string, StatusEffectDefinition>();
            using (var w = new World().Kit(effects: effects))
            {
                // The same definition object is the registry entry and the effect that is already
                // running, so the zone's lookup finds the effect the character already has.
                var def = effects["wet"] = ScriptableObject.CreateInstance<StatusEffectDefinition>();
                w.Server();
                Scene s = w.Map();
                w.Box("Slab", Vector3.zero, new Vector3(8, 1, 8));
                var c = w.Player(new Vector3(0, 0.5f, 0));
                c.statusEffectController.AddCustomStatusEffect(def, left, null, null);
                w.Apply(s, "{'zones': [{'root': 'Slab', 'status': 'wet', 'seconds': 4, 'every': 0.5}]}");
                w.Step(0.1f);
                float end = c.statusEffectController.GetCustomStatusEffect(def).EndTime;
                // A renewal at the first check near time zero sets the end to 4 s, which is
                // Time.time (0.1 after the step) plus 3.9. Without renewal the end stays at left,
                // the end set by AddCustomStatusEffect with the clock starting at zero.
                Assert.Equal(renewed ? Time.time + 3.9f : left, end, 1);
            }
        }

        // A registered placeable: a network object spawned with its args kept.
        static List<GameObject> Crates()
        {
            var made = new List<GameObject>();
            // The section text refers to this registration as BriraVel:crate.
            AGDKit.MapPlaceables.Register("crate", (pos, rot, args) =>
            {
                // The name encodes the args as key=value pairs joined by commas, so a test can
                // read back both their order and their string form.
                var go = new GameObject("Crate " + string.Join(",", args.Select(a => a.Key + "=" + a.Value)), typeof(NetworkObject));
                go.transform.position = pos;
                go.transform.rotation = rot;
                FishNet.InstanceFinder.ServerManager.Spawn(go);
                // The returned list fills in spawn order, so crates[0] is always the first one
                // made.
                made.Add(go);
                return go;
            });
            return made;
        }

        [Fact]
        public void PlaceablesSpawnWhileADisputeIsInProgress()
        {
            using (var w = new World().Kit())
            {
                w.Server();
                var crates = Crates();
                // A fresh state machine is not in DisputeInProgress, so nothing spawns until the
                // test sets that state.
                var round = new GameObject("Dispute").AddComponent<DisputeManager>().StateMachine;
                Scene s = w.Map();
                // the args stay "1.5" under a comma locale
                var culture = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    w.Apply(s, "{'placeables': [{'id': 'BriraVel:crate', 'x': 1, 'z': 2, 'yaw': 90, 'args': {'size': 1.5, 'n': 3, 'tag': 'a'}},"
                        + " {'id': 'gone:bench'}, {'id': 'gone:bench'}]}");
                }
                finally { CultureInfo.CurrentCulture = culture; }
                // Both gone:bench entries count toward the three placeables, but they have no
                // registered mod and are skipped.
                Assert.True(w.Logged("3 placeables (no mod registered gone:bench: skipped"));
                w.Step(1f);
                Assert.Empty(crates);

                round.CurrentState = DisputeRoundState.DisputeInProgress;
                w.Step(1f);
                GameObject first = Assert.Single(crates);
                Assert.Equal("Crate size=1.5,n=3,tag=a", first.name);
                Assert.Equal(new Vector3(1, 0, 2), first.transform.position);
                Assert.Equal(90f, first.transform.eulerAngles.y, 2);
                // Each of the two missing entries is logged once, when the round first starts.
                Assert.Equal(2, w.Log.Count(l => l.Contains("placeable gone:bench at")));

                round.CurrentState = DisputeRoundState.DisputeEnded;
                w.Step(1f);
                // Ending the dispute destroys the spawned crate, and Unity's overloaded == reports
                // a destroyed object as null.
                Assert.True(first == null);
                round.CurrentState = DisputeRoundState.DisputeInProgress;
                w.Step(1f);
                Assert.Equal(2, crates.Count);
                Assert.True(crates[1].GetComponent<NetworkObject>().IsSpawned);
                // The count of gone:bench lines is unchanged in the second round, so missing
                // placeables are reported only in the first.
                Assert.Equal(2, w.Log.Count(l => l.Contains("placeable gone:bench at")));
            }
        }

        [Fact]
        public void PlaceableRespawnsItsDelayAfterItIsGone()
        {
            using (var w = new World().Kit())
            {
                w.Server();
                var crates = Crates();
                new GameObject("Dispute").AddComponent<DisputeManager>().StateMachine.CurrentState = DisputeRoundState.DisputeInProgress;
                Scene s = w.Map();
                w.Apply(s, "{'placeables': [{'id': 'BriraVel:crate', 'respawn': 5}]}");
                w.Step(0.5f);
                FishNet.InstanceFinder.ServerManager.Despawn(crates[0].GetComponent<NetworkObject>());
                // The crate is despawned at 0.5 s. Its 5 s respawn delay counts from then, so at
                // 5.0 s (4.5 s after despawn) there is still only one.
                w.Step(4.5f);
                Assert.Single(crates);
                // By 6.25 s, which is 5.75 s after the despawn, a second crate has been made.
                w.Step(1.25f);
                Assert.Equal(2, crates.Count);
            }
        }

        [Fact]
        public void RacksDropThePedestalAndTheNextAfterThePickup()
        {
            using (var w = new World().Kit())
            {
                w.Server();
                Scene s = w.Map();
                w.Box("Ground", Vector3.zero, new Vector3(10, 1, 10));
                var manager = new GameObject("Items").AddComponent<ItemSpawnManager>();
                // The rack drops this prefab, and groundMask lets it settle onto the Ground box.
                manager.itemDropPrefab = EngineLoop.Prefab("Pedestal", typeof(NetworkObject), typeof(ItemDropPedestal), typeof(Animator));
                manager.groundMask = LayerMask.GetMask("Default");
                var bat = ScriptableObject.CreateInstance<Item>();
                // The section's item is matched by this name.
                bat.name = "Bat";
                // The rack point at height 3 is dropped to the ground top: the box is centred at 0
                // with height 1, giving y 0.5.
                w.Apply(s, "{'racks': {'item': 'Bat', 'at': [[2, 3, 0]], 'first': 2, 'every': 5}}");
                Assert.True(w.Logged("racks: 1 x Bat, first 2 s, then 5 s after each pickup"));

                w.Step(1.5f);
                // At 1.5 s the 2 s first delay has not passed; by 2.5 s the pedestal exists.
                Assert.Empty(Object.FindObjectsByType<ItemDropPedestal>(FindObjectsSortMode.None));
                w.Step(1f);
                var ped = Assert.Single(Object.FindObjectsByType<ItemDropPedestal>(FindObjectsSortMode.None));
                Assert.Same(bat, ped.item);
                Assert.Equal(new Vector3(2, 0.5f, 0), ped.transform.position);
                Assert.True(ped.GetComponent<NetworkObject>().IsSpawned);
                // The pedestal is wired into the manager's private list and back-reference just as
                // a normal item drop would be.
                Assert.Contains(ped.gameObject, AGDKit.Reflect.Get<List<GameObject>>(manager, "_spawnedItems"));
                Assert.Same(manager, AGDKit.Reflect.Get<ItemSpawnManager>(ped, "itemSpawnManager"));
                Assert.Empty(ped.GetComponent<Animator>().Triggers);
                w.Step(1.5f);
                // One Animator trigger is set between 2.5 s and 4.0 s after the pedestal appears.
                Assert.Single(ped.GetComponent<Animator>().Triggers);

                // Destroying the pedestal stands in for a pickup. The next drop comes 5 s later:
                // there is none at 4.5 s and one by 5.75 s.
                Object.Destroy(ped.gameObject);
                w.Step(4.5f);
                Assert.Empty(Object.FindObjectsByType<ItemDropPedestal>(FindObjectsSortMode.None));
                w.Step(1.25f);
                Assert.Single(Object.FindObjectsByType<ItemDropPedestal>(FindObjectsSortMode.None));
            }
        }
    }
}

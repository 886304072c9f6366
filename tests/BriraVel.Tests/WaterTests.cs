/*
 * Tests the water-related sections: the sea with its tide, the water surfaces drawn by shader or
 * plain material, the conditions the sea needs, the tide height curve, the return points chosen
 * when the sea floods them, the shark launch arc and the dunk teleport. SharkPrefab registers a
 * SharkBite network prefab with the server, and the sea refuses to build without it. Spot places a
 * SpawnPoint that becomes a return point when a floor lies under it. Most tests Apply a section
 * and then check generated objects by their AGD_MapKit names and by the log.
 */
using System.Linq;
using Core;
using FishNet.Object;
using Game;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BriraVel.Tests
{
    public class WaterTests
    {
        static void SharkPrefab(World w)
        {
            // Besides registering the prefab, this starts the server through w.Server(), and the
            // hazard later finds the prefab by this name.
            w.Server().SpawnablePrefabs.AddObject(EngineLoop.Prefab("SharkBite", typeof(NetworkObject), typeof(SharkHazard)).GetComponent<NetworkObject>());
        }

        static void Spot(Vector3 at)
        {
            // A spot only yields a return point when a floor lies beneath it.
            new GameObject("Spawn").AddComponent<SpawnPoint>().transform.position = at;
        }

        [Fact]
        public void WaterBuildsAndTheTideRisesOnTheRoundClock()
        {
            using (var w = new World().Kit())
            {
                SharkPrefab(w);
                Scene s = w.Map();
                w.Box("Floor", Vector3.zero, new Vector3(10, 1, 10));
                Spot(new Vector3(0, 2, 0));
                // an item spot within the same half unit gives no second point
                new GameObject("Item").AddComponent<ItemSpawnPoint>().transform.position = new Vector3(0.1f, 3, 0);
                // The sea's 100 by 100 footprint in the log matches this trigger's x and z size.
                var bounds = w.Box("StageBounds", new Vector3(0, 10, 0), new Vector3(100, 40, 100)).GetComponent<BoxCollider>();
                bounds.isTrigger = true;
                new GameObject("RoundManager").AddComponent<RoundManager>();
                w.Apply(s, "{'water': {'y': -1, 'look': 'Murk', 'tide': {'to': 3, 'start': 1, 'duration': 2}}}");

                // The single return point shows that the item spot was merged with the spawn spot.
                Assert.True(w.Logged("sea 100x100 at y -1.0, tide to 3.0 from 1 s over 2 s, 1 return points, plain surface"));
                // The spot at y 2 sits over a floor whose top is 0.5, and the point lands one unit
                // above that top.
                Assert.Equal(new Vector3(0, 1.5f, 0), GameObject.Find("ReturnPoint0").transform.position);
                var hazard = Object.FindFirstObjectByType<WaterHazard>();
                Assert.Equal("SharkBite", hazard.sharkEffectPrefab.name);
                Assert.True(hazard.GetComponent<BoxCollider>().isTrigger);
                // The stage bounds begin centred at 10 with height 40, so their bottom is at -10;
                // after Apply it has been moved down to -33.
                Assert.Equal(-33f, bounds.bounds.min.y, 3);
                var surface = GameObject.Find("AGD_MapKitWaterSurface");
                Assert.Equal(Water.Murk.Deep, surface.GetComponent<MeshRenderer>().sharedMaterial.color);

                w.Step(5.1f);
                // The tide starts at 1 s and lasts 2 s, so by 5.1 s it has reached its target of
                // 3, and both the surface and the hazard trigger's top follow it.
                Assert.Equal(3f, surface.transform.position.y, 3);
                Assert.Equal(3f, hazard.GetComponent<BoxCollider>().bounds.max.y, 3);
                Assert.True(w.Logged("tide: round time 0.0 s, sea y -1.00, dry return points 1/1"));
                // At sea y 3 the only return point, at 1.5, is under water, so the fallback to the
                // highest points is logged.
                Assert.True(w.Logged("sea y 3.00, all 1 return points under water (using the highest)"));
            }
        }

        [Fact]
        public void SeaAndWaterZoneUseTheGameShaderWhenItIsLoaded()
        {
            using (var w = new World().Kit())
            {
                // Loading the shader with these property names is what switches the surfaces from
                // plain colour to the Unlit/Water material.
                Shader.Load("Unlit/Water", "_ShallowColor", "_DeepColor", "_FoamColor");
                SharkPrefab(w);
                Scene s = w.Map();
                w.Box("Floor", Vector3.zero, new Vector3(10, 1, 10));
                Spot(new Vector3(0, 2, 0));
                new GameObject("Pool").AddComponent<BoxCollider>().size = new Vector3(6, 1, 4);
                w.Apply(s, "{'water': {'y': -1, 'look': 'Murk'}, 'zones': [{'root': 'Pool', 'water': 'Dusk'}]}");

                Assert.True(w.Logged("1 return points, Unlit/Water surface"));
                Assert.True(w.Logged("Pool 6.0x4.0 m (Unlit/Water surface, puts out fire)"));
                int waterCamera = LayerMask.NameToLayer("WaterCamera");
                var sea = GameObject.Find("AGD_MapKitWaterSurface");
                var zone = GameObject.Find("AGD_MapKitZone_Pool").transform.Find("AGD_MapKitZoneWater").gameObject;
                Assert.Equal(waterCamera, sea.layer);
                Assert.Equal(waterCamera, zone.layer);
                Material seaMat = sea.GetComponent<MeshRenderer>().sharedMaterial, zoneMat = zone.GetComponent<MeshRenderer>().sharedMaterial;
                Assert.Equal("Unlit/Water", seaMat.shader.name);
                Assert.Equal(Water.Murk.Shallow, seaMat.GetColor("_ShallowColor"));
                Assert.Equal(Water.Murk.Foam, seaMat.GetColor("_FoamColor"));
                // The zone takes the Dusk look while the sea uses Murk, so each surface gets its
                // own palette.
                Assert.Equal(Water.Dusk.Deep, zoneMat.GetColor("_DeepColor"));
                Assert.False(seaMat.HasProperty("_CausticColor"));   // not declared, so not set
            }
        }

        [Fact]
        public void WaterNeedsASharkPrefabAndASpotOverAFloor()
        {
            using (var w = new World().Kit())
            {
                Scene s = w.Map();
                Spot(new Vector3(0, 2, 0));
                // Without a registered SharkBite prefab the water is refused, and this is checked
                // before anything else.
                w.Apply(s, "{'water': {'y': 0}}");
                Assert.True(w.Logged("no SharkBite prefab, no water"));
                SharkPrefab(w);
                // Now the prefab exists, but the spot has no floor under it, so it is refused for
                // lack of a return point.
                w.Apply(s, "{'water': {'y': 0}}");
                Assert.True(w.Logged("no spawn or item spot over a floor to throw players back to, no water"));
                // FindObjectsInactive.Include shows that no hazard was built at all, not even a
                // disabled one.
                Assert.Empty(Object.FindObjectsByType<WaterHazard>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            }
        }

        [Theory]
        [InlineData(5f, false, 0f)]        // before the start
        [InlineData(12f, false, 2f)]       // halfway
        [InlineData(19f, false, 4f)]       // held high
        [InlineData(13f, true, 3.375f)]    // rising
        [InlineData(19f, true, 0.625f)]    // ebbing again
        public void TideHeightCurve(float t, bool loop, float y)
        {
            // Without Loop, the height is 0 before Start, rises to 4 over Start to Start +
            // Duration and then holds. At 12 s, halfway, it is 2.
            var tide = new Tide { Low = 0f, High = 4f, Start = 10f, Duration = 4f, Loop = loop };
            // At 13 s, three quarters of the way from Start to Start + Duration, the looped height
            // is 3.375 rather than the 3 a straight line would give.
            Assert.Equal(y, tide.HeightAt(t), 3);
        }

        [Fact]
        public void FloodedWaterFallsBackToTheHighestReturnPoints()
        {
            using (var w = new World().Kit())
            {
                SharkPrefab(w);
                Scene s = w.Map();
                // floors topping at 0.5, 3.5 and 3.3: return points at 1.5, 4.5 and 4.3
                w.Box("Low", Vector3.zero, new Vector3(3, 1, 3));
                w.Box("High", new Vector3(10, 3, 0), new Vector3(3, 1, 3));
                w.Box("Near", new Vector3(20, 2.8f, 0), new Vector3(3, 1, 3));
                Spot(new Vector3(0, 2, 0));
                Spot(new Vector3(10, 5, 0));
                Spot(new Vector3(20, 5, 0));
                // At sea y 6 all three points are submerged. Both the 4.5 and the 4.3 point are
                // kept as the highest, and only the 1.5 point is set aside.
                w.Apply(s, "{'water': {'y': 6}}");

                var on = GameObject.Find("ReturnSpawns").transform.Cast<Transform>().Select(t => t.position.y).OrderBy(y => y);
                var off = GameObject.Find("SubmergedSpawns").transform.Cast<Transform>().Select(t => t.position.y);
                Assert.Equal(new[] { 4.3f, 4.5f }, on.Select(y => Mathf.Round(y * 10f) / 10f));
                Assert.Equal(new[] { 1.5f }, off);
                // The launcher targets only the points kept in ReturnSpawns.
                Assert.Equal(2, Object.FindFirstObjectByType<SharkLaunch>().Returns.Count);
            }
        }

        [Fact]
        public void SharkLaunchFlingsTheVictimOverTheWallToAClearReturnPoint()
        {
            using (var w = new World().Kit())
            {
                SharkPrefab(w);
                Scene s = w.Map();
                w.Box("FloorA", Vector3.zero, new Vector3(3, 1, 3));
                w.Box("FloorB", new Vector3(20, 0, 0), new Vector3(3, 1, 3));
                // every arc to the nearer point A runs into this wall
                w.Box("Wall", new Vector3(3, 0, 0), new Vector3(1, 200, 40));
                Spot(new Vector3(0, 2, 0));
                Spot(new Vector3(20, 2, 0));
                // The return points are (0, 1.5, 0) and (20, 1.5, 0), and the wall at x 3 stands
                // between the sea and the nearer one.
                w.Apply(s, "{'water': {'y': -1}}");
                w.Step(0.2f);

                // The character starts below the sea surface at y -1, on the far side of the wall
                // from point A.
                var c = w.Player(new Vector3(6, -4, 0));
                w.Step(1.6f);
                Assert.True(c.RagdollController.IsRagdoll);
                // The launch picks the farther point B because every arc to A is blocked, and the
                // positive x velocity sends the ragdoll toward it.
                Assert.True(w.Logged("to (20.00, 1.50, 0.00)"));
                Assert.True(w.Logged("free 1.00"));
                Assert.True(c.RagdollController.RootRigidbody.linearVelocity.x > 0f);
                // an arc that only descends peaks where it starts
                Ballistic.Solve(Vector3.zero, new Vector3(2f, -4f, 0f), 0.9f, 1f, out float apex);
                Assert.Equal(0f, apex);
            }
        }

        [Fact]
        public void SharkLaunchLeavesSharksAlreadyThereAloneAfterItForgetsThoseSeen()
        {
            using (var w = new World().Kit())
            {
                SharkPrefab(w);
                Scene s = w.Map();
                w.Box("Floor", Vector3.zero, new Vector3(3, 1, 3));
                Spot(new Vector3(0, 2, 0));
                w.Apply(s, "{'water': {'y': -1}}");
                var c = w.Player(new Vector3(6, 0, 0));
                // more sharks than the seen list keeps, none of them biting
                for (int i = 0; i < 201; i++) new GameObject("Shark").AddComponent<SharkHazard>();
                w.Step(5f);
                // After 5 s no launch is logged and the character never goes ragdoll.
                Assert.False(w.Logged("shark launch"));
                Assert.False(c.RagdollController.IsRagdoll);
            }
        }

        [Fact]
        public void DunkBringsAFallenCharacterBackAndLeavesOneAboveAlone()
        {
            using (var w = new World().Kit())
            {
                w.Server();
                Scene s = w.Map();
                // The player at -10 is below the dunk line of -5, while the one at -2 is above it.
                var fallen = w.Player(new Vector3(0, -10, 0), "Fallen");
                var above = w.Player(new Vector3(3, -2, 0), "Above");
                w.Apply(s, "{'dunk': {'to': [0, 5, 0], 'y': -5}}");
                w.Step(0.5f);
                // The fallen character is placed exactly on the "to" point, and the log names it
                // by the name passed to Player.
                Assert.Equal(new Vector3(0, 5, 0), fallen.transform.position);
                Assert.Equal(new Vector3(3, -2, 0), above.transform.position);
                Assert.True(w.Logged("dunk: Fallen back to"));
            }
        }
    }
}

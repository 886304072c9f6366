/*
 * Loads a map pack into the World harness and checks what the mod does when one of the pack's
 * scenes loads. It first logs a report of game components, missing scripts, renderers and
 * destructible ids, then adds game components to objects by their names, wires their references
 * and spawns networked cannons at markers. Load puts things in place in order: the design data,
 * the pack, a server network manager, the loaded plugin, and then the Cannon prefab taken from the
 * pack's bundle. Each test then loads a scene through SceneManager and asserts on log lines and on
 * the components found by object name.
 */
using System;
using System.Linq;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BriraVel.Tests
{
    public class MapCheckTests
    {
        /// <summary>
        /// Shared is the id both Wall objects in Ruins carry; Own is carried by Tower alone.
        /// </summary>
        const string Shared = "11111111-1111-1111-1111-111111111111", Own = "22222222-2222-2222-2222-222222222222";

        // One pack "Zed" with three maps; SpawnPoint1 and the Items map's Lost carry a script the game lacks.
        const string Bundle = "{'scenes':[{'path':'Assets/Maps/Isle.unity','objects':["
            + "{'name':'SpawnPoints','children':[{'name':'SpawnPoint1','components':[{'type':'Gone.Script'}]},"
            + "{'name':'SpawnPoint2','components':[{'type':'Game.SpawnPoint'}]}]},"
            + "{'name':'ItemSpawn_Weapon'},{'name':'StageBounds','components':[{'type':'UnityEngine.BoxCollider'}]},"
            + "{'name':'KothZone','components':[{'type':'UnityEngine.BoxCollider'}]},{'name':'StageConfig'},{'name':'SpectateCamera'},"
            + "{'name':'Lamp','components':[{'type':'UnityEngine.Light'}]},{'name':'Sun','components':[{'type':'UnityEngine.Light'}]},"
            + "{'name':'Rock','components':[{'type':'UnityEngine.MeshRenderer','sharedMaterials':[{'shader':'Old','supported':false},{'shader':'Universal Render Pipeline/Lit'}]}]},"
            + "{'name':'CannonSpawnPoint1','position':[4,0,2]},{'name':'CannonSpawnPoint2_Catapult'}]},"
            + "{'path':'Assets/Maps/Items.unity','objects':[{'name':'Lost','components':[{'type':'Gone.Script'}]},"
            + "{'name':'ItemSpawn_A_Rack'},{'name':'ItemSpawn_Weapon_A'},{'name':'ItemSpawn_rack'},{'name':'ItemSpawn'}]},"
            + "{'path':'Assets/Maps/Ruins.unity','objects':[{'name':'Wall','components':[{'type':'Game.DestructibleChild','DestructibleGuid':'" + Shared + "'}]},"
            + "{'name':'Wall','components':[{'type':'Game.DestructibleChild','DestructibleGuid':'" + Shared + "'}]},"
            + "{'name':'Tower','components':[{'type':'Game.DestructibleChild','DestructibleGuid':'" + Own + "'}]}]},"
            + "{'path':'Assets/Maps/Menu.unity','objects':[{'name':'Title','components':[{'type':'Gone.Script'}]}]}],"
            + "'prefabs':[{'name':'Cannon','components':[{'type':'FishNet.Object.NetworkObject'},{'type':'Hazards.Cannon'}]}]}";

        // The game's map list, the pack, the host's network manager with the Cannon prefab, the mod loaded.
        static void Load(World w)
        {
            // The map list the pack's maps are added to must exist before the plugin loads.
            ScriptableObject.CreateInstance<Core.GameDesignData>();
            w.Pack("Zed", "{'bundles':['Zed.bundle'],'maps':[{'id':'isle','scenes':['Isle']},{'id':'items','scenes':['Items']},"
                + "{'id':'ruins','scenes':['Ruins']}]}", Bundle);
            var nm = w.Server();
            // Each test loads scenes in Single mode, which would otherwise unload the manager
            // together with the prefabs registered on it.
            UnityEngine.Object.DontDestroyOnLoad(nm.gameObject);
            new Plugin().OnLoad(w.Context());
            // The prefab comes from the pack's bundle, so it can only be added after OnLoad has
            // loaded that bundle; Zed's bundle is the only one loaded here.
            nm.SpawnablePrefabs.AddObject(AssetBundle.GetAllLoadedAssetBundles()[0].LoadAsset<GameObject>("Cannon").GetComponent<NetworkObject>());
        }

        /// <summary>
        /// Looks up the object by name alone and returns its component of type T, which is null
        /// when the object lacks one.
        /// </summary>
        static T Get<T>(string name) where T : Component { return GameObject.Find(name).GetComponent<T>(); }

        [Fact]
        public void PackMapIsCheckedAndRebuiltOnLoad()
        {
            using (var w = new World())
            {
                // the bundle format has no way to name a light's type: Sun is made directional as the scene loads
                UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sun = (s, m) => Get<Light>("Sun").type = LightType.Directional;
                // This handler is subscribed before Load and removed once Isle is loaded, so Sun
                // is already directional when the stage light is picked, and Lamp is not.
                SceneManager.sceneLoaded += sun;
                Load(w);
                SceneManager.LoadScene("Isle", LoadSceneMode.Single);
                SceneManager.sceneLoaded -= sun;
                string tag = "[BriraVel] pack map Isle (Zed): ";
                // Only SpawnPoint2 carries a game component in the bundle; SpawnPoint1's script is
                // missing, which gives 1 and then zeros.
                Assert.True(w.Logged(tag + "components SpawnPoint=1, ItemSpawnPoint=0, StageBounds=0, StageConfig=0, "
                    + "KingOfTheHillMapZone=0, CannonSpawnPoint=0, CannonSpawner=0"));
                Assert.True(w.Logged(tag + "1 object(s) with missing scripts: SpawnPoint1"));
                // Rock has two materials and only the first is flagged unsupported.
                Assert.True(w.Logged(tag + "1 renderers, 1 materials with an unsupported shader, 0 lightmaps, navmesh triangles 0"));
                // The counts come from names: SpawnPoint1 (SpawnPoint2 already has one),
                // ItemSpawn_Weapon, StageBounds, StageConfig, KothZone, and both CannonSpawnPoint
                // markers.
                Assert.True(w.Logged(tag + "rebuilt 1 spawns, 1 item spawns (Weapon), 1 bounds, 1 stage config, 1 koth zones, 2 cannon markers"));
                Assert.True(w.Logged(tag + "destructibles: 0 piece(s), 0 id(s) set"));
                // CannonSpawnPoint2_Catapult names a prefab the manager lacks, so only
                // CannonSpawnPoint1 is served by the Cannon spawner.
                Assert.True(w.Logged("Warning: " + tag + "no 'Catapult' prefab among the network prefabs; 1 markers stay empty"));
                Assert.True(w.Logged(tag + "added a CannonSpawner (Cannon) for 1 markers"));
                // The SpawnPoints group shares the name prefix but gets no spawn point; only its
                // children do.
                Assert.Null(Get<Game.SpawnPoint>("SpawnPoints"));
                Assert.NotNull(Get<Game.SpawnPoint>("SpawnPoint1"));
                Assert.Equal(Game.ItemSpawnPoint.ItemSpawnType.Weapon, Get<Game.ItemSpawnPoint>("ItemSpawn_Weapon").itemSpawnType);
                // The stage bounds keep their own object's BoxCollider in the private _bounds
                // field, and that collider becomes a trigger.
                Assert.Same(Get<BoxCollider>("StageBounds"), AGDKit.Reflect.Get<BoxCollider>(Get<Game.StageBounds>("StageBounds"), "_bounds"));
                Assert.True(Get<BoxCollider>("StageBounds").isTrigger);
                var hill = Get<Game.KingOfTheHillMapZone>("KothZone");
                // A layer mask value of 1 has only bit 0 set, that is layer 0.
                Assert.True(hill.spawnVolume == Get<BoxCollider>("KothZone") && hill.groundLayers.value == 1);
                var cfg = Get<Map.StageConfig>("StageConfig");
                Assert.True(cfg.spectateCamera == GameObject.Find("SpectateCamera").transform && cfg.directionalLight == Get<Light>("Sun"));
                // The cannon is looked for only after a step. It must be spawned on the network
                // and placed at the marker position the bundle gives, (4, 0, 2).
                w.Step(0.1f);
                Hazards.Cannon cannon = UnityEngine.Object.FindObjectsByType<Hazards.Cannon>(FindObjectsSortMode.None).Single();
                Assert.True(cannon.GetComponent<NetworkObject>().IsSpawned);
                Assert.Equal(new Vector3(4, 0, 2), cannon.transform.position);
                // a scene no pack map names is not checked
                SceneManager.LoadScene("Menu", LoadSceneMode.Single);
                Assert.False(w.Logged("pack map Menu"));
            }
        }

        [Fact]
        public void RebuildAddsNothingTwiceWhenCheckedAgain()
        {
            using (var w = new World())
            {
                Load(w);
                SceneManager.LoadScene("Isle", LoadSceneMode.Single);
                // Running the check by hand on an already rebuilt scene must add nothing, so every
                // count in the rebuild line reads zero.
                MapContract.Check(SceneManager.GetActiveScene(), "Zed");
                Assert.True(w.Logged("rebuilt 0 spawns, 0 item spawns (), 0 bounds, 0 stage config, 0 koth zones, 0 cannon markers"));
                foreach (string name in new[] { "SpawnPoint1", "SpawnPoint2", "ItemSpawn_Weapon", "StageBounds", "KothZone", "StageConfig", "CannonSpawnPoint1" })
                    Assert.Single(GameObject.Find(name).GetComponents<MonoBehaviour>().Where(c => c != null));
                Assert.Single(UnityEngine.Object.FindObjectsByType<Map.CannonSpawner>(FindObjectsSortMode.None));
            }
        }

        [Fact]
        public void ItemSpawnTypeIsTheLastSuffixWhenTheGameKnowsIt()
        {
            using (var w = new World())
            {
                Load(w);
                SceneManager.LoadScene("Items", LoadSceneMode.Single);
                // Only a known last suffix with exact case picks a type. A_Rack ends in Rack;
                // Weapon_A ends in A, rack is lower case, and a bare ItemSpawn has no suffix, so
                // those three stay Default.
                Assert.True(w.Logged("4 item spawns (Rack default default default)"));
                Assert.Equal(Game.ItemSpawnPoint.ItemSpawnType.Rack, Get<Game.ItemSpawnPoint>("ItemSpawn_A_Rack").itemSpawnType);
                foreach (string name in new[] { "ItemSpawn_Weapon_A", "ItemSpawn_rack", "ItemSpawn" })
                    Assert.Equal(Game.ItemSpawnPoint.ItemSpawnType.Default, Get<Game.ItemSpawnPoint>(name).itemSpawnType);
            }
        }

        [Fact]
        public void DestructiblesSharingAnIdGetTheSameOwnIdsOnEveryLoad()
        {
            using (var w = new World())
            {
                Load(w);
                Guid[] first = null;
                for (int run = 0; run < 2; run++)
                {
                    // Each run reloads Ruins from the bundle, so both Walls start out with Shared
                    // again.
                    SceneManager.LoadScene("Ruins", LoadSceneMode.Single);
                    Guid[] ids = SceneManager.GetActiveScene().GetRootGameObjects()
                        .Select(g => g.GetComponent<Game.DestructibleChild>().DestructibleGuid).ToArray();
                    // The first Wall keeps Shared, the second gets a new non-empty id, and Tower
                    // keeps Own.
                    Assert.Equal(new Guid(Shared), ids[0]);
                    Assert.NotEqual(Guid.Empty, ids[1]);
                    Assert.NotEqual(ids[0], ids[1]);
                    Assert.Equal(new Guid(Own), ids[2]);
                    // On the first pass first is null, so ids is compared with itself; the second
                    // pass requires the same ids as the first load.
                    Assert.Equal(first ?? ids, ids);
                    first = ids;
                }
                // One report per load: three pieces, of which one had its id changed.
                Assert.Equal(2, w.Log.Count(l => l.Contains("pack map Ruins (Zed): destructibles: 3 piece(s), 1 id(s) set")));
            }
        }
    }
}

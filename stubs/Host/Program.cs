// Stand-in for the game's part: sets up the game as a mod sees it (design data, network, managers,
// status effects), loads every code mod of a mods folder, plays each pack map the game then lists
// with the local player in it, and unloads the mods. Usage: Host <mods folder> [seconds per map].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AGD.ModAPI;
using Character;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;

string modsDir = Path.GetFullPath(args.Length > 0 ? args[0] : "mods");
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 60f;
Application.logMessageReceived += (text, stack, type) =>
    Console.WriteLine((type == LogType.Log ? "" : type + ": ") + text + (type == LogType.Exception ? "\n" + stack : ""));

// the game's design data: one map of its own, titled in a string table of one locale, and two items
var design = ScriptableObject.CreateInstance<Core.GameDesignData>();
var table = ScriptableObject.CreateInstance<StringTable>();
table.AddEntry("lighthouse.title", "Lighthouse");
LocalizationSettings.AddTable(Locale.CreateLocale("en"), "Maps", table);
var iconTex = new Texture2D(4, 4);
design.levels.Add(new Core.GameDesignData.MapEntry
{
    scenes = new[] { "Lighthouse" }, availability = 3,
    icon = Sprite.Create(iconTex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)),
    levelTitle = new LocalizedString { TableReference = "Maps", TableEntryReference = "lighthouse.title" }
});
int ownMaps = design.levels.Count;
ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>().name = "Caprasimo";   // the game's UI font
Shader.Load("Unlit/Water", "_ShallowColor", "_DeepColor", "_CausticColor", "_FoamColor", "_FogColor", "_HasFog",
    "_GlobalScale", "_WorleyScale", "_RippleScale", "_CausticFade", "_CausticBlur", "_HasFoam", "_FoamScale", "_FoamSize",
    "_FoamBlur", "_DepthFade", "_IsMoving", "_Speed", "_SimplexScale", "_IsDeforming", "_Amp", "_OffsetSpeed",
    "_OffsetDirection");                                                       // the game's water shader
foreach (string item in new[] { "Train", "Anchor" })
{
    var it = ScriptableObject.CreateInstance<Items.Item>();
    it.name = item;
    design.items.Add(it);
}

// the network: the server started as host, its spawnable prefabs and the pedestal for the item spawns
var net = new GameObject("NetworkManager");
UnityEngine.Object.DontDestroyOnLoad(net);
var nm = net.AddComponent<FishNet.Managing.NetworkManager>();
var pedestal = EngineLoop.Prefab("ItemDropPedestal", typeof(FishNet.Object.NetworkObject), typeof(Items.ItemDropPedestal), typeof(Animator));
nm.SpawnablePrefabs.AddObject(EngineLoop.Prefab("SharkBite", typeof(FishNet.Object.NetworkObject), typeof(Game.SharkHazard)).GetComponent<FishNet.Object.NetworkObject>());
nm.SpawnablePrefabs.AddObject(EngineLoop.Prefab("Cannon", typeof(FishNet.Object.NetworkObject), typeof(Hazards.Cannon)).GetComponent<FishNet.Object.NetworkObject>());
nm.SpawnablePrefabs.AddObject(EngineLoop.Prefab("Catapult", typeof(FishNet.Object.NetworkObject), typeof(Hazards.Cannon)).GetComponent<FishNet.Object.NetworkObject>());
nm.SpawnablePrefabs.AddObject(pedestal.GetComponent<FishNet.Object.NetworkObject>());
nm.ServerManager.StartConnection();

// the managers, kept across scene loads
var game = new GameObject("GameManagers");
UnityEngine.Object.DontDestroyOnLoad(game);
var spawns = game.AddComponent<Items.ItemSpawnManager>();
spawns.itemDropPrefab = pedestal;
spawns.groundMask = 1;
var rounds = game.AddComponent<Core.RoundManager>();
var dispute = game.AddComponent<Core.DisputeManager>();

// the mod network in loopback and the status effects: the game's own and one another mod registered
var network = new LoopbackNetwork(new ModPlayer(0, "Host"));
var effects = new Dictionary<string, StatusEffectDefinition>();
foreach (string id in new[] { "wet", "othermod:sticky" })
{
    effects[id] = ScriptableObject.CreateInstance<StatusEffectDefinition>();
    effects[id].name = id;
}

// every code mod: its entry assembly from its folder, else from beside the host
var plugins = new List<IModPlugin>();
foreach (string dir in Directory.GetDirectories(modsDir).OrderBy(d => d, StringComparer.Ordinal))
{
    string modFile = Path.Combine(dir, "mod.json");
    if (!File.Exists(modFile)) continue;
    JObject mod = JObject.Parse(File.ReadAllText(modFile));
    string entry = (string)mod["entryAssembly"];
    if (entry == null) continue;
    string dll = File.Exists(Path.Combine(dir, entry)) ? Path.Combine(dir, entry) : Path.Combine(AppContext.BaseDirectory, entry);
    string modId = (string)mod["modId"] ?? Path.GetFileName(dir);
    foreach (Type t in Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(IModPlugin).IsAssignableFrom(t) && !t.IsAbstract))
    {
        Debug.Log("[game] loading " + modId + " (" + t.FullName + ")");
        var plugin = (IModPlugin)Activator.CreateInstance(t);
        plugin.OnLoad(new ModContext(modId, dir, network, effects));
        plugins.Add(plugin);
    }
}
EngineLoop.Step();
Debug.Log("[game] maps: " + string.Join(", ", design.levels.Select(l => l.scenes[0] + " '"
    + table.GetEntry(l.levelTitle.TableEntryReference.Key)?.Value + "'")));

// each pack map: load its scene, spawn the local player, start the round after two seconds, play
foreach (var level in design.levels.Skip(ownMaps).ToList())
{
    Debug.Log("[game] loading map " + level.scenes[0]);
    dispute.StateMachine.CurrentState = Core.DisputeRoundState.Waiting;
    rounds.RoundStart = Time.time;   // each map's round clock starts with that map
    SceneManager.LoadScene(level.scenes[0], LoadSceneMode.Single);
    Scene scene = SceneManager.GetActiveScene();
    var spawn = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Game.SpawnPoint>()).First();
    var player = CoreCharacterController.Create("Player", spawn.transform.position, 0, true);
    Debug.Log("[game] player spawned at " + player.transform.position);
    EngineLoop.Run(2f);
    rounds.RoundStart = Time.time;
    dispute.StateMachine.CurrentState = Core.DisputeRoundState.DisputeInProgress;
    Debug.Log("[game] round started");
    EngineLoop.Run(Math.Max(0f, seconds - 2f));
    dispute.StateMachine.CurrentState = Core.DisputeRoundState.DisputeEnded;
    EngineLoop.Step();
    Debug.Log("[game] round over, unloading " + scene.name);
    SceneManager.UnloadSceneAsync(scene);
    EngineLoop.Step();
}

foreach (var plugin in plugins) plugin.OnUnload();
EngineLoop.Step();
Debug.Log("[game] mods unloaded");
return 0;

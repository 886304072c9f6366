// Stand-in for FishNet (networking), one process acting as the host: a NetworkManager with its
// spawnable prefabs, a ServerManager that is started by hand and spawns and despawns objects, and a
// TimeManager that ticks while the server runs. Nothing is sent anywhere.
using System.Collections.Generic;
using UnityEngine;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;

namespace FishNet
{
    public static class InstanceFinder
    {
        static NetworkManager _nm;

        /// <summary>The first live NetworkManager, or null.</summary>
        public static NetworkManager NetworkManager
        {
            get
            {
                if (_nm == null) _nm = UnityEngine.Object.FindFirstObjectByType<NetworkManager>();
                return _nm;
            }
        }

        public static ServerManager ServerManager
        {
            get
            {
                var nm = NetworkManager;
                return nm != null ? nm.ServerManager : null;
            }
        }

        public static TimeManager TimeManager
        {
            get
            {
                var nm = NetworkManager;
                return nm != null ? nm.TimeManager : null;
            }
        }

        public static bool IsServerStarted
        {
            get
            {
                var sm = ServerManager;
                return sm != null && sm.Started;
            }
        }
    }
}

namespace FishNet.Managing
{
    /// <summary>Adds its ServerManager and TimeManager to its GameObject when it is attached.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public PrefabObjects SpawnablePrefabs;
        public ServerManager ServerManager { get; private set; }
        public TimeManager TimeManager { get; private set; }

        protected internal override void OnAttached()
        {
            if (SpawnablePrefabs == null) SpawnablePrefabs = ScriptableObject.CreateInstance<PrefabObjects>();
            ServerManager = GetComponent<ServerManager>();
            if (ServerManager == null) ServerManager = gameObject.AddComponent<ServerManager>();
            ServerManager.NetworkManager = this;
            TimeManager = GetComponent<TimeManager>();
            if (TimeManager == null) TimeManager = gameObject.AddComponent<TimeManager>();
            TimeManager.NetworkManager = this;
        }
    }
}

namespace FishNet.Managing.Object
{
    public class PrefabObjects : ScriptableObject
    {
        List<FishNet.Object.NetworkObject> _prefabs = new List<FishNet.Object.NetworkObject>();

        public int GetObjectCount() => _prefabs.Count;

        /// <summary>The prefab with that id (its index), or null.</summary>
        public FishNet.Object.NetworkObject GetObject(bool asServer, int id)
            => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        /// <summary>Registers a spawnable prefab; its id is its index.</summary>
        public void AddObject(FishNet.Object.NetworkObject networkObject)
        {
            if (networkObject != null && !_prefabs.Contains(networkObject)) _prefabs.Add(networkObject);
        }

        protected internal override void AfterClone()
        {
            _prefabs = new List<FishNet.Object.NetworkObject>(_prefabs);
        }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; internal set; }

        public bool Started { get; private set; }

        /// <summary>Starts the server; this process is the host.</summary>
        public bool StartConnection()
        {
            Started = true;
            return true;
        }

        /// <summary>Marks the object's NetworkObject spawned and activates it. Needs a started server
        /// and a NetworkObject on the object.</summary>
        public void Spawn(GameObject go, int ownerId = -1)
        {
            if (!Started) { Debug.LogWarning("Cannot spawn " + (go != null ? go.name : "null") + ": the server is not active."); return; }
            var nob = go != null ? go.GetComponent<FishNet.Object.NetworkObject>() : null;
            if (nob == null) { Debug.LogError("Cannot spawn " + (go != null ? go.name : "null") + ": it has no NetworkObject."); return; }
            nob.IsSpawned = true;
            nob.OwnerId = ownerId;
            go.SetActive(true);
        }

        /// <summary>Despawns and destroys the object.</summary>
        public void Despawn(FishNet.Object.NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned) { Debug.LogWarning("Cannot despawn an object that is not spawned."); return; }
            networkObject.IsSpawned = false;
            UnityEngine.Object.Destroy(networkObject.gameObject);
        }
    }
}

namespace FishNet.Managing.Timing
{
    /// <summary>Counts ticks of 1/TickRate s of Time.deltaTime while the server is started.</summary>
    public class TimeManager : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; internal set; }

        public uint Tick { get; private set; }
        public ushort TickRate { get; private set; } = 30;
        public double TickDelta => 1.0 / TickRate;

        double _elapsed;

        /// <summary>How far the current tick is towards the next, 0 to 1.</summary>
        public double GetTickPercentAsDouble() => _elapsed / TickDelta;

        void Update()
        {
            if (NetworkManager == null || NetworkManager.ServerManager == null || !NetworkManager.ServerManager.Started) return;
            _elapsed += Time.deltaTime;
            while (_elapsed >= TickDelta)
            {
                _elapsed -= TickDelta;
                Tick++;
            }
        }
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public int OwnerId { get; internal set; } = -1;
    }
}

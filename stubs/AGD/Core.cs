// Stand-in for the game's core managers and design data (namespace Core): the dispute round state, the
// round clock, the destruction history and the list of levels and items. Each manager's static Instance
// is its live object and is cleared when that object is destroyed.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

namespace Core
{
    public enum DisputeRoundState
    {
        Waiting,
        DisputeInProgress,
        DisputeEnded
    }

    public class DisputeManager : MonoBehaviour
    {
        public class RoundStateMachine
        {
            public DisputeRoundState CurrentState { get; set; }
        }

        public static DisputeManager Instance { get; private set; }

        public RoundStateMachine StateMachine { get; private set; } = new RoundStateMachine();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public class RoundManager : MonoBehaviour
    {
        public static RoundManager Instance { get; private set; }

        // the Time.time the round started at; the manager's Awake time unless set
        public float RoundStart { get; set; }

        private void Awake()
        {
            Instance = this;
            RoundStart = Time.time;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // Seconds since the round started. Throws InvalidOperationException without a RoundManager.
        public static float GetRoundTime()
        {
            if (Instance == null) throw new InvalidOperationException("no RoundManager");
            return Time.time - Instance.RoundStart;
        }
    }

    public class DestructibleManager : MonoBehaviour
    {
        private static DestructibleManager _instance;

        // Throws InvalidOperationException without a DestructibleManager.
        public static DestructibleManager Instance
        {
            get
            {
                if (_instance == null) throw new InvalidOperationException("no DestructibleManager");
                return _instance;
            }
        }

        // the live manager or null, for the destructible pieces
        internal static DestructibleManager Current => _instance != null ? _instance : null;

        // stand-in: set by the host once the manager is spawned on the network
        public bool IsSpawned { get; set; }

        // the ids of the destroyed pieces, with the time each went
        public Dictionary<Guid, float> DestructionHistory { get; private set; } = new Dictionary<Guid, float>();

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        protected override void AfterClone()
        {
            base.AfterClone();
            DestructionHistory = new Dictionary<Guid, float>(DestructionHistory);
        }
    }

    public class GameDesignData : ScriptableObject
    {
        [Serializable]
        public class MapEntry
        {
            public string[] scenes;
            public float maxItemSpawnMultiplier = 1f;
            // which modes and lobbies offer the map; copied as is
            public int availability;
            public Sprite icon;
            public LocalizedString levelTitle;
        }

        public List<MapEntry> levels = new List<MapEntry>();
        public List<Items.Item> items = new List<Items.Item>();
    }
}

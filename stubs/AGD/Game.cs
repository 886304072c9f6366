// Stand-in for the game's map and hazard types (namespaces Game, Items, Hazards, Map): spawn markers,
// the water hazard and its shark, destructible pieces, items and the item spawn manager, the damager and
// the cannon spawner. Plain behaviour only. DestructibleChild.Destruct/Restore, SharkHazard.Victim and
// Damager.Hits are stand-in extras for the host program and the tests.
using System;
using System.Collections.Generic;
using Character;
using UnityEngine;

namespace Game
{
    public class SpawnPoint : MonoBehaviour
    {
    }

    public class ItemSpawnPoint : MonoBehaviour
    {
        public enum ItemSpawnType
        {
            Default,
            Weapon,
            Throwable,
            Rack
        }

        public ItemSpawnType itemSpawnType;
    }

    public class StageBounds : MonoBehaviour
    {
        private BoxCollider _bounds;
    }

    public class KingOfTheHillMapZone : MonoBehaviour
    {
        public BoxCollider spawnVolume;
        public LayerMask groundLayers;
    }

    // Drops a shark at a living character that enters the water; the shark ragdolls it.
    public class WaterHazard : MonoBehaviour
    {
        public static WaterHazard Instance { get; private set; }

        public GameObject sharkEffectPrefab;
        public float verticalOffset;
        public bool chooseClosest;
        public bool shouldSharkFloat;
        public float sharkFloatHeight;
        public float maxReturnDistance;
        // the holder of the return points
        public Transform spawnParent;

        private readonly List<SharkHazard> _sharks = new List<SharkHazard>();

        private void OnEnable()
        {
            Instance = this;
        }

        private void OnDisable()
        {
            if (Instance == this) Instance = null;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!enabled || sharkEffectPrefab == null || other == null) return;
            CoreCharacterController c = other.GetComponentInParent<CoreCharacterController>();
            if (c == null || !c.IsAlive) return;
            // a character is taken while its shark is still there
            _sharks.RemoveAll(s => s == null);
            if (_sharks.Exists(s => s.Victim == c)) return;
            GameObject fx = Instantiate(sharkEffectPrefab, c.transform.position + Vector3.up * verticalOffset, Quaternion.identity);
            SharkHazard shark = fx.GetComponent<SharkHazard>();
            if (shark == null) return;
            shark.Victim = c;
            _sharks.Add(shark);
        }
    }

    // Ragdolls its victim LaunchTime seconds after it appears, then goes a little later.
    public class SharkHazard : MonoBehaviour
    {
        // seconds from appearing to the bite
        private float LaunchTime = 1.2f;
        // seconds the shark stays after the bite
        private const float Linger = 2f;

        // stand-in extra: the character this shark takes (set by the water hazard)
        public CoreCharacterController Victim;

        private float _born;
        private bool _launched;

        private void Awake()
        {
            _born = Time.time;
        }

        private void Update()
        {
            if (_launched || Victim == null || Time.time - _born < LaunchTime) return;
            _launched = true;
            if (Victim.IsAlive && Victim.RagdollController != null) Victim.RagdollController.SetRagdoll(true);
            Destroy(gameObject, Linger);
        }
    }

    public class DestructibleChild : MonoBehaviour
    {
        // Guid.Empty: no id
        public Guid DestructibleGuid { get; set; }
        public bool Destructed { get; private set; }

        // Stand-in extra: breaks the piece. It is recorded in the manager's history when there is a
        // manager and the piece has an id, and its object is switched off.
        public void Destruct()
        {
            Destructed = true;
            Core.DestructibleManager mgr = Core.DestructibleManager.Current;
            if (mgr != null && DestructibleGuid != Guid.Empty) mgr.DestructionHistory[DestructibleGuid] = Time.time;
            gameObject.SetActive(false);
        }

        // Stand-in extra: the reverse of Destruct.
        public void Restore()
        {
            Destructed = false;
            Core.DestructibleManager mgr = Core.DestructibleManager.Current;
            if (mgr != null) mgr.DestructionHistory.Remove(DestructibleGuid);
            gameObject.SetActive(true);
        }
    }
}

namespace Items
{
    public class Item : ScriptableObject
    {
        public AnimatorOverrideController OverrideController;
    }

    public class ItemSpawnManager : MonoBehaviour
    {
        // the pedestal animator's trigger id
        private static int Activate = 0x41637476;

        public static ItemSpawnManager Instance { get; private set; }

        public GameObject itemDropPrefab;
        public LayerMask groundMask;
        private List<GameObject> _spawnedItems = new List<GameObject>();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        protected override void AfterClone()
        {
            base.AfterClone();
            _spawnedItems = new List<GameObject>(_spawnedItems);
        }
    }

    public class ItemDropPedestal : MonoBehaviour
    {
        public Item item;
        private ItemSpawnManager itemSpawnManager;
    }
}

namespace Hazards
{
    // Knocks over a character that enters its trigger while it is enabled and active.
    public class Damager : MonoBehaviour
    {
        public enum ForceType
        {
            // from forcePoint to the victim when one is set, else along the damager's forward
            Direct = 0,
            // from forcePoint to the victim
            Away,
            // from the damager to the victim
            AwayFromSelf
        }

        private BoxCollider mainCollider;
        private bool active;
        private bool kill;
        private float damage;
        private float forceMagnitude;
        private float upwardForce;
        private bool flattenForce;
        private bool includeRagdolls;
        private Transform forcePoint;
        private ForceType forceType;
        private Items.Item item;

        public event Action<CoreCharacterController> OnHitCharacter;

        // stand-in extra: characters hit so far
        public int Hits { get; private set; }

        private void OnTriggerEnter(Collider other)
        {
            if (!enabled || !active || other == null) return;
            CoreCharacterController victim = other.GetComponentInParent<CoreCharacterController>();
            if (victim == null || !victim.IsAlive) return;
            RagdollController rc = victim.RagdollController;
            if (!includeRagdolls && rc != null && rc.IsRagdoll) return;
            Hits++;
            // raised first: a listener may move forcePoint
            if (OnHitCharacter != null) OnHitCharacter(victim);
            if (rc == null) return;
            Vector3 dir;
            if (forceType == ForceType.Away || forceType == ForceType.Direct && forcePoint != null)
                dir = victim.transform.position - (forcePoint != null ? forcePoint.position : transform.position);
            else if (forceType == ForceType.AwayFromSelf)
                dir = victim.transform.position - transform.position;
            else
                dir = transform.forward;
            if (flattenForce) dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero;
            rc.SetRagdoll(true);
            // the forces are an impulse on the ragdoll's root body
            Rigidbody body = rc.RootRigidbody;
            if (body != null) body.AddForce(dir * forceMagnitude + Vector3.up * upwardForce, ForceMode.Impulse);
        }
    }

    public class Cannon : MonoBehaviour
    {
    }

    public class WaterTrigger : MonoBehaviour
    {
        public bool noFishing;
    }
}

namespace Map
{
    public class CannonSpawnPoint : MonoBehaviour
    {
    }

    public class StageConfig : MonoBehaviour
    {
        public Transform spectateCamera;
        public Light directionalLight;
    }

    // On the server, puts a cannon at each child CannonSpawnPoint (up to count) and spawns it.
    public class CannonSpawner : MonoBehaviour
    {
        public GameObject cannonPrefab;
        public int count;

        private void Start()
        {
            if (!FishNet.InstanceFinder.IsServerStarted || cannonPrefab == null) return;
            CannonSpawnPoint[] points = GetComponentsInChildren<CannonSpawnPoint>(true);
            for (int i = 0; i < points.Length && i < count; i++)
            {
                Transform at = points[i].transform;
                GameObject cannon = Instantiate(cannonPrefab, at.position, at.rotation);
                FishNet.InstanceFinder.ServerManager.Spawn(cannon);
            }
        }
    }
}

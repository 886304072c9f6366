// Stand-in for the game's character types (namespaces Character and HeldItems): the character and its
// ragdoll, model, movement, status effects and visuals, and the held items. Plain behaviour only: a
// ragdoll is one root body, movement is a decaying velocity, screen shakes are recorded.
// CoreCharacterController.Create is a stand-in extra that builds a whole character.
using System.Collections.Generic;
using Animancer;
using KinematicCharacterController;
using UnityEngine;

namespace Character
{
    // A custom status effect; its name is its id.
    public class StatusEffectDefinition : ScriptableObject
    {
    }

    public class CoreCharacterController : MonoBehaviour
    {
        public enum ItemUseState
        {
            None = 0,
            Using = 1,
            Interrupted = 2,
            Finished = 3
        }

        private static int _lastObjectId;

        public int OwnerId { get; set; }
        public bool IsOwner { get; set; }
        // non-null for a player's character
        public object Player { get; set; }
        public int ObjectId { get; private set; } = ++_lastObjectId;
        public bool IsAlive { get; set; } = true;
        public bool isGhost;
        public StatusEffectController statusEffectController;

        // stand-in extra: every ScreenShake amount, oldest first
        public List<float> ScreenShakes { get; private set; } = new List<float>();

        private CharacterModelController characterModelController;
        private RagdollController ragdollController;
        private Camera playerCamera;

        public RagdollController RagdollController => ragdollController;
        public CharacterModelController Model => characterModelController;
        public Camera PlayerCamera => playerCamera;

        private void Awake()
        {
            if (characterModelController == null) characterModelController = GetComponent<CharacterModelController>();
            if (ragdollController == null) ragdollController = GetComponent<RagdollController>();
            if (statusEffectController == null) statusEffectController = GetComponent<StatusEffectController>();
            if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>(true);
        }

        public void ScreenShake(float amount)
        {
            ScreenShakes.Add(amount);
        }

        protected override void AfterClone()
        {
            base.AfterClone();
            ObjectId = ++_lastObjectId;
            ScreenShakes = new List<float>(ScreenShakes);
        }

        // Stand-in extra: a whole character at "at" (feet), 0.6 x 1.8 x 0.6, with its controllers, a
        // ragdoll root body at the hips, a motor and a camera. It sits on the Ignore Raycast layer, so
        // the map's ground and wall casts do not hit it.
        public static CoreCharacterController Create(string name, Vector3 at, int ownerId, bool isOwner)
        {
            GameObject go = new GameObject(name);
            go.layer = 2;
            go.transform.position = at;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.6f, 1.8f, 0.6f);
            box.center = new Vector3(0f, 0.9f, 0f);

            GameObject hips = new GameObject("Hips");
            hips.layer = 2;
            hips.transform.SetParent(go.transform, false);
            hips.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            Rigidbody body = hips.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            // a Damager's force is an impulse on this mass
            body.mass = 20f;

            GameObject cam = new GameObject("PlayerCamera");
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 2.5f, -4f);
            cam.AddComponent<Camera>();

            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<AnimancerComponent>();
            go.AddComponent<CharacterModelController>().rootRigidbody = body;
            go.AddComponent<RagdollController>().rootRigidbody = body;
            go.AddComponent<CharacterMovementController>();
            go.AddComponent<StatusEffectController>();
            // added last, so its Awake finds the others
            CoreCharacterController c = go.AddComponent<CoreCharacterController>();
            c.OwnerId = ownerId;
            c.IsOwner = isOwner;
            c.Player = new AGD.ModAPI.ModPlayer(ownerId, name);
            return c;
        }
    }

    public class RagdollController : MonoBehaviour
    {
        public enum RagdollForceType
        {
            Velocity
        }

        // the networked copy of the ragdoll flag
        public sealed class NetworkedBool
        {
            public bool Value { get; internal set; }
        }

        internal Rigidbody rootRigidbody;
        private Vector3 _rest;

        public NetworkedBool IsRagdollNetworked { get; private set; } = new NetworkedBool();
        public bool IsRagdoll => IsRagdollNetworked.Value;
        public Rigidbody RootRigidbody => rootRigidbody;

        // On: the root body falls freely from the hips. Off: the character's feet go where the body
        // lies and the body rests at the hips again.
        public void SetRagdoll(bool ragdoll, object source = null)
        {
            if (ragdoll == IsRagdoll) return;
            IsRagdollNetworked.Value = ragdoll;
            Rigidbody body = rootRigidbody;
            if (body == null) return;
            if (ragdoll)
            {
                _rest = body.transform.localPosition;
                body.linearVelocity = Vector3.zero;
                body.isKinematic = false;
                body.useGravity = true;
                return;
            }
            Vector3 lies = body.position;
            body.isKinematic = true;
            body.useGravity = false;
            body.linearVelocity = Vector3.zero;
            CharacterMovementController.Place(this, lies);
            body.transform.localPosition = _rest;
        }

        public void SetRagdollVelocity(Vector3 velocity)
        {
            if (rootRigidbody != null) rootRigidbody.linearVelocity = velocity;
        }

        public void ApplyForce(Vector3 force, RagdollForceType type)
        {
            // Velocity: the force is the body's new velocity
            if (type == RagdollForceType.Velocity) SetRagdollVelocity(force);
        }

        protected override void AfterClone()
        {
            base.AfterClone();
            bool on = IsRagdoll;
            IsRagdollNetworked = new NetworkedBool { Value = on };
        }
    }

    public class CharacterModelController : MonoBehaviour
    {
        public Rigidbody rootRigidbody;
        private AnimancerComponent animancerComponent;

        // what the hand holds, if anything
        public GameObject HeldItemObject { get; set; }
        public CoreCharacterController CharacterController => GetComponentInParent<CoreCharacterController>();

        private void Awake()
        {
            if (animancerComponent == null) animancerComponent = GetComponentInParent<AnimancerComponent>();
        }
    }

    // Velocity impulses move the character and die away.
    public class CharacterMovementController : MonoBehaviour
    {
        // the velocity lost per second, as a share of what is left
        private const float Drag = 4f;

        public float playerAcceleration = 5f;
        private Vector3 _velocity;

        public void AddVelocityImpulse(Vector3 impulse)
        {
            _velocity += impulse;
        }

        private void Update()
        {
            RagdollController rc = GetComponent<RagdollController>();
            if (rc != null && rc.IsRagdoll)
            {
                // the body is loose: the feet no longer carry any speed
                _velocity = Vector3.zero;
                return;
            }
            if (_velocity.sqrMagnitude < 1e-6f) return;
            float dt = Time.deltaTime;
            Place(this, transform.position + _velocity * dt);
            _velocity *= Mathf.Exp(-Drag * dt);
        }

        // Puts the character's feet at "at", through its motor when it has one.
        internal static void Place(Component c, Vector3 at)
        {
            c.transform.position = at;
            KinematicCharacterMotor motor = c.GetComponent<KinematicCharacterMotor>();
            if (motor != null) motor.SetPosition(at, true);
        }
    }

    public class StatusEffectController : MonoBehaviour
    {
        public enum StatusEffect
        {
            FLOAT,
            FLY
        }

        public class StatusEffectData
        {
            // on the round clock when a RoundManager exists, else on Time.time
            public float EndTime;
        }

        private Dictionary<StatusEffectDefinition, StatusEffectData> _custom = new Dictionary<StatusEffectDefinition, StatusEffectData>();
        private Dictionary<StatusEffect, float> _builtIn = new Dictionary<StatusEffect, float>();

        // A new application replaces a running one of the same definition.
        public void AddCustomStatusEffect(StatusEffectDefinition def, float seconds, object source, object data)
        {
            _custom[def] = new StatusEffectData { EndTime = Now() + seconds };
        }

        // The running effect of that definition, or null once it has ended.
        public StatusEffectData GetCustomStatusEffect(StatusEffectDefinition def)
        {
            StatusEffectData d;
            if (def != null && _custom.TryGetValue(def, out d) && d.EndTime > Now()) return d;
            return null;
        }

        public bool HasStatusEffect(StatusEffect effect)
        {
            float end;
            return _builtIn.TryGetValue(effect, out end) && end > Now();
        }

        protected override void AfterClone()
        {
            base.AfterClone();
            _custom = new Dictionary<StatusEffectDefinition, StatusEffectData>(_custom);
            _builtIn = new Dictionary<StatusEffect, float>(_builtIn);
        }

        private static float Now()
        {
            return Core.RoundManager.Instance != null ? Core.RoundManager.GetRoundTime() : Time.time;
        }
    }

    public class CharacterVisuals : MonoBehaviour
    {
        private GameObject floatingEffect;
        private CharacterModelController characterModel;
        private FMOD.Studio.EventInstance _floatingInstance;
    }
}

namespace HeldItems
{
    public class Melee : MonoBehaviour
    {
        public bool isDefaultSlap;
        // seconds of holding for a full charge
        public float chargePeriodDuration = 1f;
    }

    public class HeldItem : MonoBehaviour
    {
        // stand-in: set by whoever drives the swing (tests)
        public Character.CoreCharacterController.ItemUseState UseState { get; set; }
    }
}

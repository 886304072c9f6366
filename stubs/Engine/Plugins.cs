// Stand-in for the smaller Unity plug-ins the mod calls: Animancer (layers that play clips and fade
// their weight, no posing), Kinematic Character Controller (a motor that finds its ground by a short
// raycast and moves its transform), the Input System (a keyboard and a gamepad whose buttons are set
// by hand) and Localization (string tables registered by hand, loaded at once).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Animancer
{
    public class AnimancerComponent : MonoBehaviour
    {
        Animator _Animator;
        AnimancerLayerList _layers;

        /// <summary>The Animator it drives; the one on its GameObject unless set.</summary>
        public Animator Animator
        {
            get
            {
                if (_Animator == null) _Animator = GetComponent<Animator>();
                return _Animator;
            }
            set { _Animator = value; }
        }

        /// <summary>Starts with the base layer, at weight 1.</summary>
        public AnimancerLayerList Layers => _layers ?? (_layers = new AnimancerLayerList());

        protected internal override void AfterClone()
        {
            _layers = null;
        }

        // layer fades run on the frame clock
        void Update()
        {
            if (_layers == null) return;
            for (int i = 0; i < _layers.Count; i++) _layers[i].Advance(Time.deltaTime);
        }
    }

    public class AnimancerLayerList
    {
        readonly List<AnimancerLayer> _list = new List<AnimancerLayer> { new AnimancerLayer(1f) };

        public int Count => _list.Count;

        public AnimancerLayer this[int index] => _list[index];

        /// <summary>Adds layers, each at weight 0, until there are at least min.</summary>
        public void SetMinCount(int min)
        {
            while (_list.Count < min) _list.Add(new AnimancerLayer(0f));
        }
    }

    public class AnimancerLayer
    {
        readonly List<AnimancerState> _states = new List<AnimancerState>();
        float _fadeSpeed;

        internal AnimancerLayer(float weight) { Weight = TargetWeight = weight; }

        /// <summary>The state played last, or null.</summary>
        public AnimancerState CurrentState { get; private set; }
        public float Weight { get; private set; }
        public float TargetWeight { get; private set; }

        /// <summary>Makes the clip's state (one per clip, kept) the current one.</summary>
        public AnimancerState Play(AnimationClip clip, float fadeDuration)
        {
            AnimancerState state = null;
            foreach (var s in _states)
                if (s.Clip == clip) { state = s; break; }
            if (state == null) { state = new AnimancerState(clip); _states.Add(state); }
            CurrentState = state;
            return state;
        }

        /// <summary>Moves Weight to targetWeight over fadeDuration seconds; 0 s sets it at once.</summary>
        public void StartFade(float targetWeight, float fadeDuration)
        {
            TargetWeight = targetWeight;
            if (fadeDuration <= 0f) { Weight = targetWeight; _fadeSpeed = 0f; }
            else _fadeSpeed = Mathf.Abs(targetWeight - Weight) / fadeDuration;
        }

        internal void Advance(float dt)
        {
            if (Weight == TargetWeight) return;
            Weight = _fadeSpeed > 0f ? Mathf.MoveTowards(Weight, TargetWeight, _fadeSpeed * dt) : TargetWeight;
        }
    }

    public class AnimancerState
    {
        internal AnimancerState(AnimationClip clip) { Clip = clip; }

        public AnimationClip Clip { get; }
        public float Speed { get; set; } = 1f;
        public float NormalizedTime { get; set; }
    }
}

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
        public Collider GroundCollider;
    }

    /// <summary>Its transform's position is the character's feet.</summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CharacterGroundingReport GroundingStatus;

        public Vector3 TransientPosition => transform.position;

        /// <summary>Moves the character at once.</summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
        }

        // Ground is the nearest non-trigger collider, not the character's own, within 0.2 m
        // below the feet (the ray starts 0.1 m above them).
        void FixedUpdate()
        {
            var report = new CharacterGroundingReport();
            Vector3 start = transform.position + Vector3.up * 0.1f;
            var hits = Physics.RaycastAll(start, Vector3.down, 0.3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            foreach (var h in hits)
            {
                if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.distance >= best) continue;
                best = h.distance;
                report.IsStableOnGround = true;
                report.GroundCollider = h.collider;
            }
            GroundingStatus = report;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        static Keyboard() { EngineLoop.Resetting += () => current = null; }

        /// <summary>Null until set (stand-in extra: the host or a test sets it).</summary>
        public static Keyboard current { get; set; }

        public KeyControl leftCtrlKey { get; } = new KeyControl();
        public KeyControl cKey { get; } = new KeyControl();
    }

    public class Gamepad
    {
        static Gamepad() { EngineLoop.Resetting += () => current = null; }

        /// <summary>Null until set (stand-in extra: the host or a test sets it).</summary>
        public static Gamepad current { get; set; }

        public ButtonControl leftStickButton { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }

        /// <summary>Stand-in extra: presses or releases the button.</summary>
        public void SetPressed(bool pressed) { isPressed = pressed; }
    }

    public class KeyControl : ButtonControl
    {
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }

        public string Code { get; }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = code;
            locale.name = code;
            return locale;
        }
    }

    public class LocalizedString
    {
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; set; }

        public static implicit operator TableReference(string tableCollectionName)
            => new TableReference { TableCollectionName = tableCollectionName };
        public override string ToString() => TableCollectionName;
    }

    public struct TableEntryReference
    {
        public string Key { get; set; }

        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public override string ToString() => Key;
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value) { Key = key; Value = value; }

        public string Key { get; }
        public string Value { get; set; }
    }

    public class StringTable : ScriptableObject
    {
        Dictionary<string, StringTableEntry> _entries = new Dictionary<string, StringTableEntry>();

        public LocaleIdentifier LocaleIdentifier { get; set; }

        /// <summary>The entry with that key, or null.</summary>
        public StringTableEntry GetEntry(string key)
            => key != null && _entries.TryGetValue(key, out var e) ? e : null;

        /// <summary>Adds the entry, or sets the value of the one with that key.</summary>
        public StringTableEntry AddEntry(string key, string value)
        {
            var e = GetEntry(key);
            if (e != null) e.Value = value;
            else _entries[key] = e = new StringTableEntry(key, value);
            return e;
        }

        protected internal override void AfterClone()
        {
            var old = _entries;
            _entries = new Dictionary<string, StringTableEntry>();
            foreach (var e in old.Values) _entries[e.Key] = new StringTableEntry(e.Key, e.Value);
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
    }

    public class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public class LocalizedStringDatabase
    {
        /// <summary>Loads at once: the table registered under that name for the locale (the first
        /// available one when null), or a null Result.</summary>
        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference tableReference, Locale locale = null)
        {
            if (locale == null && LocalizationSettings.AvailableLocales.Locales.Count > 0)
                locale = LocalizationSettings.AvailableLocales.Locales[0];
            StringTable table = null;
            if (locale != null) LocalizationSettings.Tables.TryGetValue((tableReference.TableCollectionName, locale.Identifier.Code), out table);
            return new AsyncOperationHandle<StringTable>(table);
        }
    }

    public class LocalizationSettings
    {
        static readonly LocalizationSettings Instance = new LocalizationSettings();
        static readonly LocalesProvider Provider = new LocalesProvider();
        internal static readonly Dictionary<(string, string), StringTable> Tables = new Dictionary<(string, string), StringTable>();

        static LocalizationSettings()
        {
            EngineLoop.Resetting += () => { Provider.Locales.Clear(); Tables.Clear(); };
        }

        /// <summary>Done at once.</summary>
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
            => new AsyncOperationHandle<LocalizationSettings>(Instance);

        public static ILocalesProvider AvailableLocales => Provider;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        /// <summary>Stand-in extra: registers the table for the locale under the table name, and adds the
        /// locale to AvailableLocales if it is not there yet.</summary>
        public static void AddTable(Locale locale, string tableName, StringTable table)
        {
            if (!Provider.Locales.Contains(locale)) Provider.Locales.Add(locale);
            table.LocaleIdentifier = locale.Identifier;
            Tables[(tableName, locale.Identifier.Code)] = table;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        internal AsyncOperationHandle(T result) { Result = result; IsDone = true; }

        public bool IsDone { get; }
        public T Result { get; }
    }
}

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AGDKit
{
    // A weapon's look is a set of animation clips that replace the base weapon's in the matching
    // AnimatorOverrideController slot, routed through a new controller so the base asset stays untouched.
    public static class Anim
    {
        // The clip a game item's override controller holds in a slot, to borrow an existing look.
        public static AnimationClip Clip(string itemName, string slot)
        {
            // Slots are matched by the name of the original clip. The first match wins, and an
            // empty override falls back to that original clip.
            Items.Item it = Kit.FindItem(itemName);
            if (it == null || it.OverrideController == null) { Kit.Warn("Anim.Clip: no item/controller " + itemName); return null; }
            List<KeyValuePair<AnimationClip, AnimationClip>> ov = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            it.OverrideController.GetOverrides(ov);
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in ov)
                if (pair.Key != null && pair.Key.name == slot) return pair.Value ?? pair.Key;
            Kit.Warn("Anim.Clip: slot " + slot + " not found on " + itemName);
            return null;
        }

        public static AnimatorOverrideController Override(AnimatorOverrideController baseOc, Dictionary<string, AnimationClip> slots, string name)
        {
            // A fresh controller over the same runtime controller, so the base override controller
            // is never changed.
            AnimatorOverrideController oc = new AnimatorOverrideController(baseOc.runtimeAnimatorController);
            oc.name = name;
            List<KeyValuePair<AnimationClip, AnimationClip>> ov = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            baseOc.GetOverrides(ov);
            for (int i = 0; i < ov.Count; i++)
            {
                if (ov[i].Key == null) continue;
                AnimationClip repl;
                // A slot mapped to null keeps the base's current clip. Every slot sharing that
                // name is replaced.
                if (slots.TryGetValue(ov[i].Key.name, out repl) && repl != null) ov[i] = new KeyValuePair<AnimationClip, AnimationClip>(ov[i].Key, repl);
            }
            oc.ApplyOverrides(ov);
            // Only names that match no slot at all are reported.
            foreach (string s in slots.Keys)
                if (!ov.Any(p => p.Key != null && p.Key.name == s)) Kit.Warn("Anim.Override: unknown slot " + s);
            return oc;
        }

        /// <summary>
        /// Names of the original clips in the base controller; they must match exactly.
        /// </summary>
        public static class Slots
        {
            public const string Idle     = "root|Idle-NonOrnate";
            public const string Move     = "root|ForwardMovement(ArmsTest2)";
            public const string Aim      = "Aiming_NoItem";
            public const string Use      = "Using_NoItem";
            public const string UsePhase2 = "UsingPhase2_NoItem";
            public const string UsePhase3 = "UsingPhase3_NoItem";
        }
    }

    // Spins whatever it is on.
    public class Spin : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        public float Speed = 360f;
        /// <summary>
        /// Speed is in degrees per second about the local axis, so 360 is one turn per second.
        /// </summary>
        void Update() { transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self); }
    }

    // Bob a child up and down about its starting position.
    public class Bob : MonoBehaviour
    {
        public Vector3 Direction = Vector3.up;
        public float Amplitude = 0.05f;
        public float Frequency = 1.5f;
        Vector3 _start;
        /// <summary>
        /// The centre is taken once. Moves by other code after Awake are overwritten every frame.
        /// </summary>
        void Awake() { _start = transform.localPosition; }
        /// <summary>
        /// Frequency is in cycles per second: 1.5 gives a period of about 0.67 s and a swing of
        /// ±0.05 m.
        /// </summary>
        void Update() { transform.localPosition = _start + Direction * Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f) * Amplitude; }
    }

    // Pulse a material's emission between two intensities. Enables the material's _EMISSION
    // keyword and drives _EmissionColor each frame, the simplest "thing that lights up".
    public class Glow : MonoBehaviour
    {
        public Color Color = Color.cyan;
        public float Min = 0.5f;
        public float Max = 2f;
        public float Frequency = 1.0f;
        Material _m;
        void Awake()
        {
            Renderer r = GetComponent<Renderer>();
            // Reading .material gives this renderer its own instance, so other objects sharing the
            // material do not pulse. Without a renderer the component does nothing.
            if (r != null) { _m = r.material; _m.EnableKeyword("_EMISSION"); }
        }
        void Update()
        {
            if (_m == null) return;
            // Swings between Min and Max, Frequency times per second. The multiply also scales the
            // colour's alpha.
            float v = Mathf.Lerp(Min, Max, 0.5f + 0.5f * Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f));
            _m.SetColor("_EmissionColor", Color * v);
        }
    }

    // A shadowless point light under the given parent.
    public static class Lights
    {
        public static Light Point(Transform parent, Color color, float intensity = 1.5f, float range = 3f)
        {
            GameObject go = new GameObject("Light");
            go.transform.SetParent(parent, false);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            return l;
        }
    }
}

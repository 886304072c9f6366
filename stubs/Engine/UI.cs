// Stand-in for Unity UI (uGUI) and TextMeshPro as plain values: graphics, images, masks, the canvas
// scaler and text components hold what is set on them; nothing is laid out or drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        // UI objects are made with a RectTransform.
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity's Image.Type also has Tiled and Filled, but this stub lists only Simple and
        /// Sliced, with Unity's values for those two.
        /// </summary>
        public enum Type { Simple = 0, Sliced = 1 }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class CanvasScaler : MonoBehaviour
    {
        /// <summary>
        /// Unity's CanvasScaler.ScaleMode also has ConstantPhysicalSize, which this stub leaves
        /// out.
        /// </summary>
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, BottomLeft = 1025, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow = 0 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public abstract class TMP_Text : MaskableGraphic
    {
        TMP_FontAsset _font;
        Material _sharedMaterial;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public float characterSpacing { get; set; }

        [Obsolete("enableWordWrapping is obsolete in newer TextMeshPro.")]
        public bool enableWordWrapping { get; set; } = true;

        // A new font brings its own material.
        public TMP_FontAsset font
        {
            get { return _font; }
            set { _font = value; _sharedMaterial = null; }
        }

        // The font's material unless another was set.
        public Material fontSharedMaterial
        {
            get { return _sharedMaterial != null ? _sharedMaterial : _font != null ? _font.material : null; }
            set { _sharedMaterial = value; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AGDKit
{
    // Loads image files straight from disk, cached by relative path.
    public static class Art
    {
        static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Keyed by the exact relative string. "linear" only matters on the first load, and a
        /// destroyed texture is loaded again.
        /// </summary>
        public static Texture2D Texture(string relative, bool linear = false)
        {
            Texture2D t;
            if (_tex.TryGetValue(relative, out t) && t != null) return t;
            string path = Kit.Asset(relative);
            // A missing file is not cached, so every call checks and warns again.
            if (!File.Exists(path)) { Kit.Warn("missing texture " + path); return null; }
            // LoadImage resizes the 2x2 placeholder. Passing false to it keeps the pixels
            // readable.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            UnityEngine.ImageConversion.LoadImage(t, File.ReadAllBytes(path), false);
            t.name = Path.GetFileNameWithoutExtension(path);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            _tex[relative] = t;
            return t;
        }

        // A sprite from a whole image, 50 px per unit by default.
        public static Sprite Sprite(string relative, float pixelsPerUnit = 50f)
        {
            Texture2D t = Texture(relative);
            if (t == null) return null;
            // This changes the cached texture, so every other user of the same path sees Clamp
            // too.
            t.wrapMode = TextureWrapMode.Clamp;
            Sprite s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            s.name = t.name;
            return s;
        }

        // A readable RGBA32 copy of a sprite's region, read back through a render texture, so
        // sprites on compressed or unreadable textures can be recoloured.
        public static Texture2D ReadableCopy(Sprite src)
        {
            Rect r;
            // textureRect throws for tightly packed sprites, which fall back to rect.
            try { r = src.textureRect; } catch { r = src.rect; }
            Texture2D tex = src.texture;
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            // ReadPixels reads from the active render texture. The previous one is restored
            // afterwards.
            RenderTexture prev = RenderTexture.active; RenderTexture.active = rt;
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            copy.Apply();
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        // Recolour a sprite by its own luminance: it keeps the sprite's own shading and
        // retints it, dark pixels go dark, light ones light, alpha untouched.
        public static Sprite Recolor(Sprite src, Color tint, string name)
        {
            if (src == null) return null;
            Texture2D tex = ReadableCopy(src);
            Color[] px = tex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                // Mixes 60% of the brightest channel with 40% of the average. Pure red gives 0.6 +
                // 0.133 = 0.733.
                float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * 0.6f + ((c.r + c.g + c.b) / 3f) * 0.4f;
                Color np = new Color(tint.r * lum * 1.35f, tint.g * lum * 1.35f, tint.b * lum * 1.35f);
                // Keeps 30% of the original colour. White scales the tint by 1.35, and RGBA32
                // clamps anything above 1.
                Color outC = Color.Lerp(c, np, 0.7f);
                outC.a = c.a;
                px[i] = outC;
            }
            tex.SetPixels(px); tex.Apply();
            tex.name = name;
            Sprite s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            s.name = name;
            return s;
        }

        // Write a texture to a png, creating the folder if needed.
        public static void SavePng(Texture2D t, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, t.EncodeToPNG());
        }
    }
}

using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace AGDKit {
    // A HUD status pill. All bars share one canvas, so several of them line up in a
    // column instead of overlapping: each anchors at the viewport's bottom-center and
    // lifts itself one plate above every active sibling sharing that anchor. It is
    // dressed in the book's palette: an ink plate with a cream outline, a pill-shaped
    // fill track, a hand-drawn medallion, and a pulse that can be turned up.
    public sealed class StatusBar {
        public const string CanvasName = "AGDStatusBars";
        public const float  Width      = 440f;
        public const float  Height     = 64f;
        public const float  Gap        = 14f;       // space between stacked bars
        public const float  Bottom     = 150f;      // resting lift above the screen edge

        // Palette sampled from the book art: ink is what the backdrops are built on,
        // cream is the page, red is the ribbon, gold the titlecard band.
        public static readonly Color Ink       = new Color(0.086f, 0.078f, 0.071f);
        public static readonly Color Cream     = new Color(0.945f, 0.918f, 0.816f);
        public static readonly Color CreamDark = new Color(0.840f, 0.800f, 0.680f);
        public static readonly Color Red       = new Color(0.788f, 0.157f, 0.176f);

        GameObject _root;
        View       _view;

        public GameObject Root       => _root;
        public int  Frames           => _view != null ? _view.Frames : 0;
        public bool Shown            => _view != null && _view.Want;

        // 0..1: how strongly the fill, medallion and glow pulse.
        public float Pulse { get { return _view != null ? _view.Pulse : 0f; } set { if (_view != null) _view.Pulse = Mathf.Clamp01(value); } }
        // The colour of the fill and the medallion.
        public Color Tint { get { return _view != null ? _view.Tint : Color.white; } set { if (_view != null) _view.Tint = value; } }
        // Where the viewport sits on this screen, in 0..1 coords.
        public Rect Viewport { get { return _view != null ? _view.Viewport : new Rect(0, 0, 1, 1); } set { if (_view != null) _view.Viewport = value; } }

        public static Canvas Canvas {
            // GameObject.Find sees only active objects, so this is null until a bar has been
            // created.
            get { var go = GameObject.Find(CanvasName); return go != null ? go.GetComponent<Canvas>() : null; }
        }

        public static StatusBar Create(string id, Texture2D icon, Color tint) {
            var bar = new StatusBar();
            try {
                var canvasTransform = SharedCanvas();
                var go = new GameObject("StatusBar_" + id, typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(canvasTransform, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.sizeDelta = new Vector2(Width, Height);
                rt.anchoredPosition = new Vector2(0, Bottom);

                bar._root = go;
                bar._view = go.AddComponent<View>();
                bar._view.Build(icon, tint);
                // Bars start hidden. Show turns the object on again, including after a fade-out
                // has switched it off.
                go.SetActive(false);
            } catch (Exception e) {
                Kit.Warn("status bar " + id + " failed: " + e.Message);
                // Create never returns null. On failure it returns a bar whose members are null,
                // so every call on it does nothing.
                if (bar._root != null) UnityEngine.Object.Destroy(bar._root);
                bar._root = null; bar._view = null;
            }
            return bar;
        }

        public void Show(float fill, string label, string value) {
            if (_view == null) return;
            if (!_root.activeSelf) _root.SetActive(true);
            _view.Set(fill, label, value);
        }
        public void Hide() { if (_view != null) _view.Want = false; }
        public void Shake() { if (_view != null) _view.ShakeAt = Time.unscaledTime; }

        const int CANVAS_ORDER = 30980;
        static Transform SharedCanvas() {
            // The lookup is by name, so any active object named AGDStatusBars is used as the
            // stack.
            var go = GameObject.Find(CanvasName);
            if (go != null) return go.transform;
            go = new GameObject(CanvasName);
            // The canvas outlives scene loads, and so do the bars parented to it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws the bars over overlay canvases with a lower one.
            c.sortingOrder = CANVAS_ORDER;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 1 makes scaling follow screen height only: 1080 tall gives scale 1, 2160
            // tall gives 2.
            scaler.matchWidthOrHeight = 1f;
            return go.transform;
        }

        public void Destroy() {
            if (_root != null) {
                var canvasTransform = _root.transform.parent;
                _root.transform.SetParent(null, false);   // drop out of the stack now, not "at end of frame"
                UnityEngine.Object.Destroy(_root);
                // The bar has already been unparented, so childCount no longer includes it, and
                // the last bar removed takes the shared canvas with it. It is switched off first,
                // so a bar created before the end of the frame gets a new canvas.
                if (canvasTransform != null && canvasTransform.childCount == 0) {
                    canvasTransform.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(canvasTransform.gameObject);
                }
            }
            _root = null; _view = null;
        }

        private class View : MonoBehaviour {
            public bool Want;
            /// <summary>
            /// ShakeAt starts 10 s in the past, so a new bar does not shake.
            /// </summary>
            public float Pulse, ShakeAt = -10f;
            public Color Tint = Color.white;
            public int Frames;
            public Rect Viewport = new Rect(0, 0, 1, 1);

            RectTransform _rt, _fillRt, _trackRt;
            CanvasGroup _group;
            Image _fill, _glow;
            RawImage _stripes, _disc, _icon;
            TextMeshProUGUI _label, _value;
            float _alpha, _fill01, _shownFill, _y;
            string _lastLabel, _lastValue;

            static Texture2D _plate, _ring, _discTex, _stripeTex;
            static Sprite _pill, _pillLine;
            static TMP_FontAsset _font;
            static float _fontNextLook;
            static bool _fontWarned;
            static Material _textMat;

            // Geometry, bar-space (the root is 440x64, anchored bottom-center).
            const float TrackX = 84f;    // track's left edge, after the medallion
            const float TrackRight = 20f;
            const float TrackY = 11f, TrackH = 17f;   // the track, anchored from the bottom
            const float FillH = TrackH - 6f;          // the fill, 3 in from the track's top and bottom
            const float Medal = 82f;

            public void Build(Texture2D icon, Color tint) {
                Tint = tint;
                _rt = (RectTransform)transform;
                _group = gameObject.AddComponent<CanvasGroup>();
                // The HUD never takes clicks or raycasts from the game beneath it.
                _group.blocksRaycasts = false;
                _group.interactable = false;
                _group.alpha = 0f;
                Textures();

                // Ink plate with a soft black shadow under it.
                Stretch(Raw("Shadow", _rt, _plate, new Color(0, 0, 0, .45f)).rectTransform, new Vector2(5, -5));
                Stretch(Raw("Plate", _rt, _plate, Color.white).rectTransform, Vector2.zero);

                // Track: the hand-drawn pill outline, then a glow, then the fill inside it.
                var trackGo = Img("Track", _rt, _pillLine, Color.white, TrackH);
                _trackRt = trackGo.rectTransform;
                _trackRt.anchorMin = new Vector2(0, 0); _trackRt.anchorMax = new Vector2(1, 0);
                _trackRt.pivot = new Vector2(0, 0);
                _trackRt.offsetMin = new Vector2(TrackX, TrackY);
                _trackRt.offsetMax = new Vector2(-TrackRight, TrackY + TrackH);

                // 29 is the 17 track height plus the 6 the glow spills out on each side.
                _glow = Img("Glow", _trackRt, _pill, new Color(1, 1, 1, 0), 29f);
                Stretch(_glow.rectTransform, Vector2.zero);
                _glow.rectTransform.offsetMin = new Vector2(-6f, -6f);
                _glow.rectTransform.offsetMax = new Vector2(6f, 6f);

                // The fill's height is the 17 track minus 3 at the top and 3 at the bottom, so its
                // sliced ends come out round.
                _fill = Img("Fill", _trackRt, _pill, tint, FillH);
                _fillRt = _fill.rectTransform;
                _fillRt.anchorMin = new Vector2(0, 0); _fillRt.anchorMax = new Vector2(0, 1);
                _fillRt.pivot = new Vector2(0, .5f);
                _fillRt.offsetMin = new Vector2(3f, 3f);
                _fillRt.offsetMax = new Vector2(TrackRight, -3f);
                // The stripes ride on the fill and get masked away with it (RectMask2D
                // would round off, so it has to be a real mask).
                _fill.gameObject.AddComponent<Mask>().showMaskGraphic = true;
                _stripes = Raw("Stripes", _fillRt, _stripeTex, new Color(1, 1, 1, .22f));
                Stretch(_stripes.rectTransform, Vector2.zero);

                // Medallion: disc + icon + ring, centred on the plate's left edge.
                var medalGo = new GameObject("Medal", typeof(RectTransform));
                var mr = (RectTransform)medalGo.transform;
                mr.SetParent(_rt, false);
                mr.anchorMin = mr.anchorMax = new Vector2(0, .5f);
                mr.pivot = new Vector2(.5f, .5f);
                mr.sizeDelta = new Vector2(Medal, Medal);
                // The medallion's centre sits 30 in from the plate's left edge. At 82 wide, it
                // sticks out 11 past that edge.
                mr.anchoredPosition = new Vector2(30f, 2f);
                Stretch(Raw("Shadow", mr, _discTex, new Color(0, 0, 0, .45f)).rectTransform, new Vector2(4, -4));
                _disc = Raw("Disc", mr, _discTex, tint);
                Stretch(_disc.rectTransform, Vector2.zero);
                if (icon != null) {
                    _icon = Raw("Icon", mr, icon, Cream);
                    Stretch(_icon.rectTransform, Vector2.zero);
                    _icon.rectTransform.offsetMin = new Vector2(13f, 13f);
                    _icon.rectTransform.offsetMax = new Vector2(-13f, -13f);
                }
                Stretch(Raw("Ring", mr, _ring, Color.white).rectTransform, Vector2.zero);

                // Text: label above the track, value at the right end of it.
                _label = Text("Label", TextAlignmentOptions.BottomLeft, 25f);
                _label.rectTransform.offsetMin = new Vector2(TrackX + 2f, 29f);
                _label.rectTransform.offsetMax = new Vector2(-90f, -2f);
                _value = Text("Value", TextAlignmentOptions.BottomRight, 22f);
                _value.rectTransform.offsetMin = new Vector2(300, 29f);
                _value.rectTransform.offsetMax = new Vector2(-(TrackRight + 2f), -3f);
                _value.color = CreamDark;
            }

            // Texts are only touched when they change; null shows as empty.
            public void Set(float fill, string label, string value) {
                Want = true;
                _fill01 = Mathf.Clamp01(fill);
                // Only the raw strings are compared, so a repeated value costs no text rebuild.
                if (label != _lastLabel) { _label.text = label ?? ""; _lastLabel = label; }
                if (value != _lastValue) { _value.text = value ?? ""; _lastValue = value; }
            }

            void LateUpdate() {
                float dt = Time.unscaledDeltaTime;
                // The fade-in runs at 7 per second (about .14 s), the fade-out at 4 per second
                // (.25 s), using unscaled time so paused games still animate.
                _alpha = Mathf.MoveTowards(_alpha, Want ? 1f : 0f, dt * (Want ? 7f : 4f));
                if (_alpha <= 0f && !Want) { gameObject.SetActive(false); return; }
                Want = false;
                Frames++;

                // The Caprasimo asset may show up after the texts were built; look for it
                // now and then and repaint this bar's texts once it is there.
                if ((_font == null || _label.font != _font) && Frames % 30 == 0 && Font() != null) { Face(_label); Face(_value); }

                _group.alpha = _alpha;

                // Anchor at the viewport's bottom-center and climb above every active
                // sibling sharing that anchor, scaled to the viewport's size.
                var area = Viewport;
                Vector2 vp = new Vector2(Mathf.Clamp01(area.center.x), Mathf.Clamp01(area.yMin));
                // The anchors are written only when the viewport moves, so a steady viewport
                // leaves them untouched.
                if ((_rt.anchorMin - vp).sqrMagnitude > 1e-8f) _rt.anchorMax = _rt.anchorMin = vp;
                // The scale follows the viewport's width, or 1.6 times its height, clamped to
                // .45..1, so a quarter-screen viewport still gets readable bars.
                float vh = Mathf.Clamp(Mathf.Min(area.width, area.height * 1.6f), .45f, 1f);
                int idx = 0;
                var stack = transform.parent;
                // Only siblings created earlier count, so older bars sit lower. Inactive bars are
                // skipped, but a bar still fading out stays active and keeps its slot until it
                // deactivates.
                for (int k = 0; k < transform.GetSiblingIndex(); k++) {
                    var rt = stack.GetChild(k) as RectTransform;
                    if (rt == null || !rt.gameObject.activeSelf) continue;
                    var a = rt.anchorMin - vp;
                    // A tolerance of 1e-6 on the squared distance means anchors within about 0.001
                    // count as the same stack.
                    if (a.sqrMagnitude < 1e-6f) idx++;
                }
                // Full-screen viewport with two bars below: (150*1 + 2*(64+14))*1 = 306. A
                // bottom-half viewport (height .5) with none below: vh = .8, so 150*.7*.8 = 84.
                float top = (Bottom * Mathf.Min(1f, area.height * 1.4f) + idx * (Height + Gap)) * vh;
                // Snaps only on the first frame this bar ever draws. Frames is never reset, so a
                // bar shown again glides from its last height. The exponential rate of 12/s keeps
                // the glide the same at any frame rate.
                _y = Frames == 1 ? top : Mathf.Lerp(_y, top, 1f - Mathf.Exp(-dt * 12f));

                // Scale in with the fade; a short horizontal shake after Shake().
                float draw = (.9f + .1f * Mathf.SmoothStep(0f, 1f, _alpha)) * vh;
                float shakeX = 0f;
                float since = Time.unscaledTime - ShakeAt;
                // The shake lasts .35 s with a 7-unit swing that fades linearly; sin(70t) gives
                // about 11 swings per second.
                if (since < .35f) shakeX = Mathf.Sin(since * 70f) * 7f * (1f - since / .35f);
                _rt.anchoredPosition = new Vector2(shakeX, _y);
                _rt.localScale = new Vector3(draw, draw, 1f);

                _shownFill = Mathf.Lerp(_shownFill, _fill01, 1f - Mathf.Exp(-dt * 14f));
                // Snapping within .002 lets the fill settle exactly instead of creeping toward the
                // target forever.
                if (Mathf.Abs(_shownFill - _fill01) < .002f) _shownFill = _fill01;
                float inner = _trackRt.rect.width - 6f;           // room inside the track
                // The fill is never narrower than 11, its own height, so at any fill above zero it
                // shows as a round lozenge. The fill's width equals cap: with a 336-wide track,
                // inner is 330, and a fill of .5 gives 170.5.
                float cap = Mathf.Lerp(FillH, inner, _shownFill); // never thinner than a lozenge
                _fillRt.offsetMax = new Vector2(3f + cap, -3f);
                // Below .005 the fill is hidden, since the 11-wide lozenge would otherwise still
                // show at zero.
                _fill.enabled = _shownFill > .005f;
                _stripes.enabled = _fill.enabled;

                // The flare swings between 0 and Pulse, with a period of 2π/4, about 1.57 s. A
                // Pulse of 0 leaves the colours flat.
                float flare = Pulse * (.5f + .5f * Mathf.Sin(Time.unscaledTime * 4f));
                var lit = Color.Lerp(Tint, Color.white, .25f * flare);
                _fill.color = lit;
                _disc.color = Color.Lerp(Tint * .8f, Tint, .5f + .5f * flare);
                _glow.color = new Color(Tint.r, Tint.g, Tint.b, .55f * flare);

                // Stripes drift and stay square-scaled to the fill's size.
                float drift = Time.unscaledTime * .35f;
                var ab = _fillRt.rect;
                // One 48-pixel stripe tile spans 24 units in both directions, so stripes keep
                // their angle at any fill width. The negative offset scrolls them at .35 tiles per
                // second.
                _stripes.uvRect = new Rect(-drift, 0,
                    Mathf.Max(1, ab.width) / 24f, Mathf.Max(1, ab.height) / 24f);
            }

            // ---- helpers ----

            RawImage Raw(string name, Transform parent, Texture tex, Color col) {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var ri = go.AddComponent<RawImage>();
                ri.texture = tex; ri.color = col; ri.raycastTarget = false;
                return ri;
            }
            Image Img(string name, Transform parent, Sprite sp, Color col, float height = 0f) {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var im = go.AddComponent<Image>();
                im.sprite = sp; im.type = Image.Type.Sliced; im.color = col; im.raycastTarget = false;
                // Sprite.Create's PPU scales against the 48px pill, so a sliced element
                // gets its ends shrunk once it gets thinner than that; keep them square.
                im.pixelsPerUnitMultiplier = 48f / Mathf.Max(1f, height);
                return im;
            }
            static void Stretch(RectTransform r, Vector2 offset) {
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(.5f, .5f);
                r.offsetMin = offset; r.offsetMax = offset;
            }
            TextMeshProUGUI Text(string name, TextAlignmentOptions align, float size) {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(_rt, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(.5f, .5f);
                var t = go.AddComponent<TextMeshProUGUI>();
                Face(t);
                t.fontSize = size; t.color = Cream; t.alignment = align;
                t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Overflow;
                t.raycastTarget = false;
                t.characterSpacing = 2f;
                return t;
            }
            // The handwritten title font, shared by every bar. Until the asset is found
            // the text keeps TMP's default font, and LateUpdate repaints once it appears.
            static void Face(TextMeshProUGUI t) {
                var f = Font();
                if (f != null) t.font = f;
                try {
                    // A hard shadow is the page's ink: the presets all blur.
                    if (_textMat == null || _textMat.mainTexture != t.font.material.mainTexture) {
                        _textMat = new Material(t.font.material);
                        _textMat.EnableKeyword("UNDERLAY_ON");
                        _textMat.SetColor("_UnderlayColor", new Color(0, 0, 0, .7f));
                        _textMat.SetFloat("_UnderlayOffsetX", .6f);
                        _textMat.SetFloat("_UnderlayOffsetY", -.6f);
                    }
                    t.fontSharedMaterial = _textMat;
                } catch (Exception) { }
            }
            static TMP_FontAsset Font() {
                // After a miss, the search waits 5 s. Once the font is found, it is cached for
                // good.
                if (_font != null || Time.unscaledTime < _fontNextLook) return _font;
                _fontNextLook = Time.unscaledTime + 5f;
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f != null && f.name == "Caprasimo") { _font = f; break; }
                // The warning is logged once per session, not on every miss.
                if (_font == null && !_fontWarned) { _fontWarned = true; Kit.Warn("status bar: Caprasimo font not found yet, using the TMP default"); }
                return _font;
            }

            // ---- textures (drawn once per session) ----

            static void Textures() {
                if (_plate != null) return;
                // The plate is drawn at twice the bar's 440x64 size, so it stays crisp when scaled
                // up.
                _plate = Plate(880, 128, 30, 5);                 // 30 corner radius, 5 ring
                _discTex = Disc(192, false);
                _ring = Disc(192, true);
                _pill = PillSprite(false);
                _pillLine = PillSprite(true);
                _stripeTex = Stripes(48);
            }

            // Hand-drawn edges: two slow sines along and one across, summing to about -1..1.
            static float Wobble(float x, float y, float seed) {
                return Mathf.Sin(x * 0.071f + seed) * .6f
                     + Mathf.Sin(y * 0.13f + x * 0.023f + seed * 2.1f) * .5f
                     + Mathf.Sin(x * 0.19f + y * 0.07f + seed * .7f) * .35f;
            }

            // Signed distance to a rounded rectangle's surface (negative inside).
            static float RoundRectSd(float x, float y, float w, float h, float r) {
                float qx = Mathf.Abs(x - w * .5f) - (w * .5f - r);
                float qy = Mathf.Abs(y - h * .5f) - (h * .5f - r);
                float ax = Mathf.Max(qx, 0), ay = Mathf.Max(qy, 0);
                return Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
            }

            static Texture2D New(int w, int h, bool repeat) {
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.hideFlags = HideFlags.DontSave;
                return tex;
            }

            // Ink plate with a cream ring running inside its outline.
            static Texture2D Plate(int w, int h, float radius, float line) {
                var tex = New(w, h, false);
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                    // The 2-pixel inset leaves room for the wobble, which is at most ±1.45 × 1.1 ≈
                    // 1.6, so edges never touch the texture border.
                    float d = RoundRectSd(x + .5f - 2f, y + .5f - 2f, w - 4f, h - 4f, radius) + Wobble(x, y, 1.3f) * 1.1f;
                    float ring = line + Wobble(y, x, 4.2f) * .6f;   // wobble runs along the ribbon, not across it
                    // This gives a one-pixel soft edge: fully opaque .5 inside the outline, clear
                    // .5 outside it.
                    float a = Mathf.Clamp01(.5f - d);
                    float ri = Mathf.Clamp01(.5f - (d + ring));
                    // A touch lighter at the top, so the ink reads as pigment not flat.
                    float shade = Mathf.Clamp01((y - h * .55f) / (h * .45f)) * .05f;
                    var inner = new Color(Ink.r + shade, Ink.g + shade, Ink.b + shade, 0.9f);
                    var c = Color.Lerp(Cream, inner, ri);
                    c.a = Mathf.Lerp(1f, inner.a, ri) * a;
                    px[y * w + x] = c;
                }
                tex.SetPixels32(px); tex.Apply(false, true);
                return tex;
            }

            // The medallion's face (white, tinted later), or its ink-and-cream ring.
            static Texture2D Disc(int s, bool ring) {
                var tex = New(s, s, false);
                var px = new Color32[s * s];
                float c = s * .5f;
                float R = s * .5f - 2f;
                // For s = 192, R is 94 and band is 79.6. The ink ring covers 76.6..94, with a
                // cream ribbon at 79.6..91.
                float band = R - s * .075f;
                for (int y = 0; y < s; y++) for (int x = 0; x < s; x++) {
                    float dx = x + .5f - c, dy = y + .5f - c;
                    float ang = Mathf.Atan2(dy, dx);
                    // The radius wobbles by up to ±1 pixel around the circle, giving a hand-drawn
                    // edge.
                    float rr = Mathf.Sqrt(dx * dx + dy * dy) + (Mathf.Sin(ang * 5f + .8f) * .6f + Mathf.Sin(ang * 11f + 2.1f) * .4f);
                    Color col;
                    if (ring) {
                        float outer = Mathf.Clamp01(R - rr + .5f);
                        float inner = Mathf.Clamp01(rr - (band - 3f) + .5f);
                        float ribbon = Mathf.Clamp01(R - 3f - rr + .5f) * Mathf.Clamp01(rr - band + .5f);
                        col = Color.Lerp(Ink, Cream, ribbon);
                        col.a = outer * inner;
                    } else {
                        col = Color.white;
                        // The face ends 1 pixel inside the ring band, so the ring overlaps it.
                        col.a = Mathf.Clamp01(band - 1f - rr + .5f);
                        // Flat face; a touch of vertical light on it.
                        float lift = Mathf.Clamp01((dy + c) / (2f * c));
                        col.r = col.g = col.b = .82f + .18f * lift;
                    }
                    px[y * s + x] = col;
                }
                tex.SetPixels32(px); tex.Apply(false, true);
                return tex;
            }

            // The track's outline or its fill. A stadium, independent of the bar's height.
            static Sprite PillSprite(bool line) {
                const int WW = 96, HH = 48;
                var tex = New(WW, HH, false);
                var px = new Color32[WW * HH];
                float r = HH * .5f - 1f;
                for (int y = 0; y < HH; y++) for (int x = 0; x < WW; x++) {
                    float d = RoundRectSd(x + .5f - 1f, y + .5f - 1f, WW - 2f, HH - 2f, r);
                    float a = Mathf.Clamp01(.5f - d);
                    Color c;
                    if (line) {
                        float inner = Mathf.Clamp01(.5f - (d + 4f));   // ~4px line, flat-ish across the pill
                        c = Color.Lerp(Cream, new Color(.035f, .03f, .03f, .95f), inner);
                        c.a = Mathf.Lerp(1f, .95f, inner) * a;
                    } else {
                        // Inset glass on the fill; a brighter band near its top and a
                        // darker base towards the bottom.
                        float u = y / (float)(HH - 1);
                        float tip = Mathf.Clamp01((u - .55f) / .20f) * (1f - Mathf.Clamp01((u - .8f) / .12f));
                        float @base = Mathf.Clamp01((.35f - u) / .35f);
                        float v = .86f + .14f * tip - .18f * @base;
                        c = new Color(v + .25f * tip, v + .25f * tip, v + .25f * tip, a);
                        c.r = Mathf.Min(1, c.r); c.g = Mathf.Min(1, c.g); c.b = Mathf.Min(1, c.b);
                    }
                    px[y * WW + x] = c;
                }
                tex.SetPixels32(px); tex.Apply(false, true);
                float m = HH * .5f;
                // Borders of 24 on every side make each end cap a full half-circle of the 48-pixel
                // pill.
                return Sprite.Create(tex, new Rect(0, 0, WW, HH), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(m, m, m, m));
            }

            // Diagonal highlight stripes, tiling; each fades to nothing on both sides.
            static Texture2D Stripes(int s) {
                var tex = New(s, s, true);
                var px = new Color32[s * s];
                for (int y = 0; y < s; y++) for (int x = 0; x < s; x++) {
                    // The stripe is opaque where the position across its period lies within .2 of
                    // the middle, and fades out by .325.
                    float d = Mathf.Clamp01(Mathf.Abs((((x + y) % s) / (float)s) - .5f) * 8f - 1.6f); // stripe centred on half
                    px[y * s + x] = new Color(1, 1, 1, 1f - d);
                }
                tex.SetPixels32(px); tex.Apply(false, true);
                return tex;
            }
        }
    }
}

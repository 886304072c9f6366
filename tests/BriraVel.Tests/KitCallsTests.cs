/*
 * Exercises the kit's shared helpers in a World set up with Kit(): placeable factories, FMOD sound
 * playback, on-screen status bars, texture and sprite loading, bundles and materials, borrowed
 * animation clips and small per-frame behaviours. Each test creates its assets in the mod folder
 * or in memory, calls the helpers, and checks the results along with the log lines written on bad
 * input. Two tests call Kit.Shutdown to check that it undoes only what this mod registered or
 * started.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AGDKit;
using FMOD;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Factory = System.Func<UnityEngine.Vector3, UnityEngine.Quaternion, System.Collections.Generic.Dictionary<string, string>, UnityEngine.GameObject>;

namespace BriraVel.Tests
{
    // The kit's calls that other mods use: one test per call group, then its rules.
    public class KitCallsTests
    {
        /// <summary>
        /// Content of the Props.bundle file: a prefab Lamp whose child Shade has a MeshRenderer
        /// with a Standard material tinted (1, 0.5, 0), a clip Brace and an 8×4 texture icon.
        /// </summary>
        const string BundleJson = @"{ 'prefabs': [ { 'name': 'Lamp', 'children': [ { 'name': 'Shade', 'components': [
            { 'type': 'UnityEngine.MeshRenderer', 'sharedMaterials': [ { 'shader': 'Standard', 'name': 'Brass', 'colors': { '_Color': [1, 0.5, 0] } } ] } ] } ] } ],
            'clips': [ 'Brace' ], 'textures': [ { 'name': 'icon', 'width': 8, 'height': 4 } ] }";

        [Fact]
        public void PlaceablesRegisterSpawnAndShutdownRemovesOnlyTheModsOwn()
        {
            using (var w = new World().Kit())
            {
                Dictionary<string, string> seen = null;
                // The factory stores the arguments it receives, to check what Spawn passes on for
                // null.
                MapPlaceables.Register("crate", (p, r, a) => { seen = a; var g = new GameObject("Crate"); g.transform.position = p; return g; });
                // A throwing factory must make Spawn return null and log the failure.
                MapPlaceables.Register("bad", (p, r, a) => throw new InvalidOperationException("no crate"));
                MapPlaceables.Register("lamp", (p, r, a) => null);
                // another mod's copy of the kit sees the same table in the AppDomain, and replaces the lamp
                var table = (Dictionary<string, Factory>)AppDomain.CurrentDomain.GetData("agd.placeables");
                table["BriraVel:lamp"] = (p, r, a) => null;
                // Registering inside a loop over Ids is expected not to throw.
                foreach (string id in MapPlaceables.Ids) MapPlaceables.Register("late", (p, r, a) => null);
                Assert.True(MapPlaceables.Has("BriraVel:crate"));
                Assert.Equal(new Vector3(1, 2, 3), MapPlaceables.Spawn("BriraVel:crate", new Vector3(1, 2, 3), Quaternion.identity, null).transform.position);
                // Null arguments reach the factory as an empty dictionary.
                Assert.Empty(seen);
                // An id that was never registered gives null.
                Assert.Null(MapPlaceables.Spawn("Other:crate", Vector3.zero, Quaternion.identity, null));
                Assert.Null(MapPlaceables.Spawn("BriraVel:bad", Vector3.zero, Quaternion.identity, null));
                Assert.True(w.Logged("placeable BriraVel:bad failed"));
                CultureInfo was = CultureInfo.CurrentCulture;
                // Under German culture a culture-sensitive parse of "1.5" would not give 1.5, so
                // Arg is shown to read numbers culture-independently.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var args = new Dictionary<string, string> { { "size", "1.5" }, { "bad", "wide" } };
                float[] got = new[] { "size", "bad", "none" }.Select(k => MapPlaceables.Arg(args, k, 2f)).ToArray();
                CultureInfo.CurrentCulture = was;
                // A value that is not a number and a missing key both fall back to the default of
                // 2.
                Assert.Equal(new[] { 1.5f, 2f, 2f }, got);
                Kit.Shutdown();
                Assert.False(MapPlaceables.Has("BriraVel:crate") || MapPlaceables.Has("BriraVel:bad"));
                // The lamp, replaced by another copy's factory, survives Shutdown, so only entries
                // still holding this mod's factories are removed.
                Assert.True(table.Remove("BriraVel:lamp"));
            }
        }

        [Fact]
        public void SfxPlaysOnTheBusesLoopsAndReleasesAtShutdown()
        {
            using (var w = new World().Kit())
            {
                Directory.CreateDirectory(Path.Combine(w.ModDir, "Sounds"));
                File.WriteAllBytes(Path.Combine(w.ModDir, "Sounds", "horn.ogg"), new byte[8]);
                // Loads are cached by path; passing false yields a sound other than the cached
                // one.
                Assert.Equal(Sfx.Load("Sounds/horn.ogg"), Sfx.Load("Sounds/horn.ogg"));
                Assert.NotEqual(Sfx.Load("Sounds/horn.ogg"), Sfx.Load("Sounds/horn.ogg", false));
                Assert.False(Sfx.Load("Sounds/none.ogg").hasHandle());
                Sfx.Load("Sounds/none.ogg");
                // A missing file gives no handle and is logged on every call.
                Assert.Equal(2, w.Log.Count(l => l.Contains("missing sound")));

                PlayState one = Sfx.Play("Sounds/horn.ogg", new Vector3(1, 2, 3), 0.5f, 1.2f).State;
                // The defaults shown are the diegetic bus, unpaused, with a max distance of 60;
                // the position, volume and pitch come from the call.
                Assert.Equal((Sfx.DiegeticBus, false, 3f, 0.5f, 1.2f, 60f), (one.Group, one.Paused, one.Position.z, one.Volume, one.Pitch, one.MaxDistance));
                PlayState ui = Sfx.Play2D("Sounds/horn.ogg").State;
                // 2D sounds go on the UI bus in 2D mode.
                Assert.Equal((Sfx.UiBus, MODE._2D), (ui.Group, ui.Mode & (MODE._2D | MODE._3D)));
                Channel loop = Sfx.PlayLoop("Sounds/horn.ogg", Vector3.zero, 1f, 5f, 30f);
                Sfx.SetPosition(loop, new Vector3(4, 0, 0));
                // A loop count of −1 makes FMOD loop without end; min 5 and max 30 come from the
                // call, and x = 4 comes from SetPosition.
                Assert.Equal((MODE.LOOP_NORMAL, -1, 5f, 30f, 4f), (loop.State.Mode & (MODE.LOOP_OFF | MODE.LOOP_NORMAL), loop.State.LoopCount, loop.State.MinDistance, loop.State.MaxDistance, loop.State.Position.x));
                Assert.Equal(3, RuntimeManager.Played.Count);
                Assert.True(Sfx.IsPlaying(loop));
                // Shutdown stops the loops this kit started.
                Kit.Shutdown();
                Assert.False(Sfx.IsPlaying(loop));
            }
        }

        [Fact]
        public void StatusBarShowsFadesShakesAndTakesTheCanvasWithIt()
        {
            using (var w = new World().Kit())
            {
                Scene map = w.Map();
                StatusBar bar = StatusBar.Create("gust", null, Color.red), other = StatusBar.Create("b", null, Color.blue);
                // A new bar starts hidden.
                Assert.False(bar.Root.activeSelf);
                Canvas canvas = StatusBar.Canvas;
                Assert.Same(canvas.transform, other.Root.transform.parent);
                // The shared canvas must outlive the map scene it was made in.
                SceneManager.UnloadSceneAsync(map);
                var rt = (RectTransform)bar.Root.transform;
                Image fill = rt.Find("Track/Fill").GetComponent<Image>();
                bar.Tint = Color.green;
                // Calling Show every frame for 30 frames fades the bar fully in.
                for (int i = 0; i < 30; i++) { bar.Show(0.5f, "BRACE!", "hold"); EngineLoop.Step(); }
                Assert.True(canvas);
                Assert.Equal(1f, bar.Root.GetComponent<CanvasGroup>().alpha);
                Assert.Equal("BRACE!", rt.Find("Label").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(Color.green, fill.color);
                bar.Pulse = 1f;
                bar.Shake();
                bar.Viewport = new Rect(0.5f, 0.5f, 0.5f, 0.5f);
                bar.Show(0.5f, "BRACE!", "hold");
                EngineLoop.Step();
                Assert.NotEqual(0f, rt.anchoredPosition.x);
                Assert.NotEqual(Color.green, fill.color);
                // The viewport (0.5, 0.5, 0.5, 0.5) puts the anchor at its horizontal centre, 0.5
                // + 0.5 / 2 = 0.75, and at its bottom edge, 0.5.
                Assert.Equal(new Vector2(0.75f, 0.5f), rt.anchorMin);
                bar.Hide();
                // Hide fades the bar out and deactivates it within half a second.
                w.Step(0.5f);
                Assert.False(bar.Root.activeSelf);
                bar.Destroy();
                w.Step(0.05f);
                // The canvas stays while another bar still uses it.
                Assert.True(canvas);
                other.Destroy();
                // a bar replacing the last one in the same frame gets a canvas of its own
                StatusBar next = StatusBar.Create("next", null, Color.red);
                w.Step(0.05f);
                Assert.False(canvas);
                Assert.True(next.Root && StatusBar.Canvas);
            }
        }

        [Fact]
        public void ArtLoadsCachesSpritesCopiesAndSaves()
        {
            using (var w = new World().Kit())
            {
                var src = new Texture2D(2, 1);
                src.SetPixels(new[] { Color.red, new Color(0, 0, 1, 0.5f) });
                // SavePng writes into a folder that does not exist yet.
                Art.SavePng(src, Kit.Asset("icons/new/dot.png"));
                Texture2D t = Art.Texture("icons/new/dot.png");
                // Textures are cached by path.
                Assert.Same(t, Art.Texture("icons/new/dot.png"));
                Assert.Equal((2, 1, Color.red), (t.width, t.height, t.GetPixel(0, 0)));
                Assert.Null(Art.Texture("icons/none.png"));
                Art.Texture("icons/none.png");
                // A missing texture gives null and is logged on each call.
                Assert.Equal(2, w.Log.Count(l => l.Contains("missing texture")));
                Sprite s = Art.Sprite("icons/new/dot.png", 100f);
                // The sprite covers the whole texture at the given pixels per unit.
                Assert.Equal((new Rect(0, 0, 2, 1), 100f), (s.rect, s.pixelsPerUnit));
                // The copy is a new texture with the same pixels.
                Texture2D copy = Art.ReadableCopy(s);
                Assert.NotSame(t, copy);
                Assert.Equal(t.GetPixels(), copy.GetPixels());
            }
        }

        [Fact]
        public void RecolorMixesPureRedsLuminanceIntoTheTintAndKeepsAlpha()
        {
            using (var w = new World().Kit())
            {
                var tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, new Color(1f, 0f, 0f, 0.5f));
                Sprite r = Art.Recolor(Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f)), Color.blue, "blue");
                Color c = r.texture.GetPixel(0, 0);
                // luminance 0.6 + 0.4 / 3 = 0.733, times 1.35, 70 % of the way from red to the tint
                Assert.Equal(new[] { 0.30, 0.00, 0.69, 0.50 }, new double[] { c.r, c.g, c.b, c.a }.Select(x => Math.Round(x, 2)));
                Assert.Equal("blue", r.name);
            }
        }

        [Fact]
        public void BundlesLoadOnceReuseTheGamesAndBuildPrefabs()
        {
            using (var w = new World().Kit())
            {
                Directory.CreateDirectory(Path.Combine(w.ModDir, "bundles"));
                string path = Path.Combine(w.ModDir, "bundles", "Props.bundle");
                File.WriteAllText(path, BundleJson);
                File.WriteAllText(Path.Combine(w.ModDir, "bundles", "broken.bundle"), "not json");
                // Loading the file directly first lets the test show that Bundles.Load reuses the
                // bundle already loaded instead of loading it a second time.
                AssetBundle game = AssetBundle.LoadFromFile(path);
                BundleRef b = Bundles.Load("bundles/Props.bundle");
                Assert.Same(game, b.Bundle);
                Assert.Same(game, Bundles.Load("bundles/Props.bundle").Bundle);
                // A missing bundle still returns a ref, whose asset lookups give null.
                Assert.Null(Bundles.Load("bundles/none.bundle").Asset<GameObject>("Lamp"));
                // A file that cannot be read as a bundle gives a null Bundle.
                Assert.Null(Bundles.Load("bundles/broken.bundle").Bundle);

                GameObject lamp = b.Prefab("Lamp");
                Assert.Equal("Lamp", lamp.name);
                // Prefabs are built under Kit.Templates rather than in the scene.
                Assert.Same(Kit.Templates, lamp.transform.parent);
                Material m = lamp.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
                // The Standard material is rebuilt on the lit shader, with _Color moved to
                // _BaseColor.
                Assert.Equal((Shader.LitName, new Color(1, 0.5f, 0)), (m.shader.name, m.GetColor("_BaseColor")));
                Assert.Equal(("Brace", "icon", 8), (b.Clip("Brace").name, b.Sprite("icon").name, b.Texture("icon").width));
                Assert.Null(b.Clip("Wave"));
                // A failed lookup logs everything the bundle holds.
                Assert.True(w.Logged("has no AnimationClip 'Wave'. Contains: Lamp, icon, Brace"));
            }
        }

        [Fact]
        public void FixMaterialKeepsASupportedShaderAndRebuildsAStandardOne()
        {
            using (var w = new World().Kit())
            {
                var lit = new Material(Shader.Find(Shader.LitName));
                // A material already on the lit shader is returned as the same instance.
                Assert.Same(lit, BundleRef.FixMaterial(lit));

                var map = new Texture2D(2, 2);
                var std = new Material(Shader.Named("Standard", true));
                std.SetColor("_Color", Color.red);
                std.SetTexture("_MainTex", map);
                std.SetFloat("_Metallic", 0.7f);
                std.SetFloat("_Glossiness", 0.4f);
                std.EnableKeyword("_EMISSION");
                std.SetColor("_EmissionColor", Color.green);
                Material u = BundleRef.FixMaterial(std);
                Assert.Equal(Shader.LitName, u.shader.name);
                // Standard properties map to lit ones: _Color to _BaseColor, _MainTex to _BaseMap
                // and _Glossiness to _Smoothness, with _Metallic kept.
                Assert.Equal((Color.red, map, 0.7f, 0.4f), (u.GetColor("_BaseColor"), u.GetTexture("_BaseMap"), u.GetFloat("_Metallic"), u.GetFloat("_Smoothness")));
                Assert.Equal((Color.green, true), (u.GetColor("_EmissionColor"), u.IsKeywordEnabled("_EMISSION")));
            }
        }

        [Fact]
        public void AnimBorrowsAnItemsClipAndOverridesIntoANewController()
        {
            using (var w = new World().Kit())
            {
                AnimationClip idle = new AnimationClip { name = "Idle" }, use = new AnimationClip { name = "Use" };
                AnimationClip swordIdle = new AnimationClip { name = "SwordIdle" }, mine = new AnimationClip { name = "Mine" };
                // The base controller has Idle and Use, and only Idle is overridden, with
                // SwordIdle.
                var baseOc = new AnimatorOverrideController(new RuntimeAnimatorController(idle, use));
                baseOc[idle] = swordIdle;
                var item = ScriptableObject.CreateInstance<Items.Item>();
                item.name = "Sword";
                item.OverrideController = baseOc;
                ScriptableObject.CreateInstance<Core.GameDesignData>().items = new List<Items.Item> { item };

                // The item name matches regardless of case, and the item's override wins.
                Assert.Same(swordIdle, Anim.Clip("sword", "Idle"));
                // A slot the item does not override gives the controller's own clip.
                Assert.Same(use, Anim.Clip("Sword", "Use"));
                AnimatorOverrideController oc = Anim.Override(baseOc, new Dictionary<string, AnimationClip> { { "Use", mine }, { "Jump", mine } }, "Mine");
                Assert.NotSame(baseOc, oc);
                // The new controller keeps the base override for Idle, gets Mine for Use, and
                // leaves the base controller unchanged.
                Assert.Equal((swordIdle, mine, use), (oc[idle], oc[use], baseOc[use]));
                // A slot name that the controller does not have is logged and skipped.
                Assert.True(w.Logged("Anim.Override: unknown slot Jump"));
            }
        }

        [Fact]
        public void SpinBobGlowAndAPointLightWorkOverFrames()
        {
            using (var w = new World().Kit())
            {
                w.Map();
                var go = new GameObject("Gem");
                go.transform.localPosition = new Vector3(0, 1, 0);
                go.AddComponent<MeshRenderer>().sharedMaterial = Models.Material(Color.white);
                go.AddComponent<Spin>().Speed = 360f;
                Bob bob = go.AddComponent<Bob>();
                bob.Amplitude = 0.5f;
                bob.Frequency = 1f;
                Glow glow = go.AddComponent<Glow>();
                Light l = Lights.Point(go.transform, Color.yellow, 2f, 5f);
                w.Step(0.25f);
                // 360°/s over 0.25 s turns the gem 90°.
                Assert.Equal(90f, go.transform.localEulerAngles.y, 1);
                // A quarter period at 1 Hz is the peak of the bob: 1 + 0.5 = 1.5.
                Assert.Equal(1.5f, go.transform.localPosition.y, 3);
                Material m = go.GetComponent<MeshRenderer>().sharedMaterial;
                Assert.True(m.IsKeywordEnabled("_EMISSION"));
                Assert.Equal(2f * Color.cyan.g, m.GetColor("_EmissionColor").g, 3);
                Assert.Equal(("Light", go.transform, LightType.Point, Color.yellow, 2f, 5f, LightShadows.None),
                    (l.name, l.transform.parent, l.type, l.color, l.intensity, l.range, l.shadows));
            }
        }

        [Fact]
        public void ThirdShownBarStandsTwoPlatesUpPastAHiddenOne()
        {
            using (var w = new World().Kit())
            {
                // The bar named off is created but never shown.
                StatusBar[] bars = new[] { "a", "off", "b", "c" }.Select(n => StatusBar.Create(n, null, Color.red)).ToArray();
                foreach (StatusBar b in bars) if (b != bars[1]) b.Show(1f, "x", "");
                // One frame lets the shown bars take their slots.
                EngineLoop.Step();
                // (150 + 2 * (64 + 14)) * 1 on a full-screen viewport; the bar never shown takes no slot
                Assert.Equal(306f, ((RectTransform)bars[3].Root.transform).anchoredPosition.y, 3);
            }
        }
    }
}

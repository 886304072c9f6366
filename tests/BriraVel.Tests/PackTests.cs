/*
 * Covers how the mod finds map packs in the mods folder, which packs it skips, how their bundles
 * load, and how each pack map joins the game's level list with a title, an icon and a spawn
 * multiplier. Maps builds a pack's maps.json text holding one map with id isle. Design builds the
 * game's list with one Harbor level and a Maps string table in two locales. Each test writes packs
 * through the World, loads the plugin, and checks log lines and the design data.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;
using Xunit;

namespace BriraVel.Tests
{
    public class PackTests
    {
        /// <summary>
        /// Bundle text with one scene, whose file name Isle is what the maps.json scene list refers
        /// to.
        /// </summary>
        const string Isle = "{'scenes':[{'path':'Assets/Maps/Isle.unity','objects':[{'name':'Dock'}]}]}";

        static string Maps(string scene, string extra = "", string bundle = "")
        {
            // extra is spliced in just before 'scenes', so it must end with a comma; bundle is the
            // body of the bundle list, and an empty string means none.
            return "{'bundles':[" + bundle + "],'maps':[{'id':'isle'," + extra + "'scenes':['" + scene + "']}]}";
        }

        // The game's map list: one level with its availability, icon and title table, and a
        // string table of that name for two locales.
        static Core.GameDesignData Design(out StringTable en, out StringTable fr)
        {
            var d = ScriptableObject.CreateInstance<Core.GameDesignData>();
            var icon = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            // The maps a pack adds take Harbor's availability, icon and title table, as the
            // registration test checks.
            d.levels.Add(new Core.GameDesignData.MapEntry { scenes = new[] { "Harbor" }, availability = 5, icon = icon,
                levelTitle = new LocalizedString { TableReference = "Maps", TableEntryReference = "harbor" } });
            // Two locales share the table name Maps, so a title entry has to be written into each
            // of them.
            LocalizationSettings.AddTable(Locale.CreateLocale("en"), "Maps", en = ScriptableObject.CreateInstance<StringTable>());
            LocalizationSettings.AddTable(Locale.CreateLocale("fr"), "Maps", fr = ScriptableObject.CreateInstance<StringTable>());
            return d;
        }

        [Fact]
        public void PacksAreFoundAndTheirBundlesLoaded()
        {
            using (var w = new World())
            {
                Design(out _, out _);
                w.Pack("Zed", Maps("Isle", "", "'Zed.bundle'"), Isle);
                // Cove's bundle file does not exist, so it gets a warning, yet its map still
                // counts.
                w.Pack("Cove", Maps("Cove", "", "'gone.bundle'"));
                Directory.CreateDirectory(Path.Combine(w.Mods, "Loose"));
                // Loose holds only a maps.json and is not counted: the two maps found are Zed's
                // and Cove's.
                File.WriteAllText(Path.Combine(w.Mods, "Loose", "maps.json"), Maps("Loose"));
                new Plugin().OnLoad(w.Context());
                Assert.True(w.Logged("Log: [BriraVel] pack Zed: Zed.bundle scenes Assets/Maps/Isle.unity"));
                Assert.True(w.Logged("Warning: [BriraVel] pack Cove: could not load " + Path.Combine(w.Mods, "Cove", "gone.bundle")));
                Assert.True(w.Logged("Log: [BriraVel] 2 pack map(s) found"));
            }
        }

        // Beside the pack "Zed" holding Isle, "alpha" (after "Zed" in ordinal order) is kept or skipped.
        [Theory]
        [InlineData("{'entryAssembly':'Code.dll'}", "Cove", 1, null)]
        [InlineData("{'entryAssembly':'Code.dll','contentApiVersion':1}", "Cove", 2, null)]
        [InlineData("{'enabled':false}", "Cove", 1, null)]
        [InlineData("{'enabled':true}", "Isle", 1, "Warning: [BriraVel] pack alpha skipped: scene Isle already comes from Zed")]
        [InlineData("{'modId':", "Cove", 1, "Error: [BriraVel] pack alpha skipped: ")]
        public void PackSkipRules(string mod, string scene, int found, string logged)
        {
            using (var w = new World())
            {
                Design(out _, out _);
                // In ordinal order 'Z' (90) comes before 'a' (97), so Zed already holds Isle when
                // alpha is read.
                w.Pack("Zed", Maps("Isle"));
                // By the cases, alpha is skipped when it has an entryAssembly without a
                // contentApiVersion, when it is disabled, when it claims Zed's scene Isle (with a
                // warning), and when its manifest text is broken (with an error).
                w.Pack("alpha", Maps(scene), null, mod);
                new Plugin().OnLoad(w.Context());
                Assert.True(w.Logged(found + " pack map(s) found"));
                if (logged != null) Assert.True(w.Logged(logged));
            }
        }

        [Fact]
        public void PackMapsAreRegisteredWithTheGame()
        {
            using (var w = new World())
            {
                Core.GameDesignData d = Design(out StringTable en, out StringTable fr);
                fr.AddEntry("Zed/cove.title", "Crique");
                // isle brings a title, a multiplier and an icon path; cove brings nothing; harbor
                // names the scene the game already has.
                string dir = w.Pack("Zed", "{'maps':[{'id':'isle','title':'Isle of Zed','scenes':['Isle'],'maxItemSpawnMultiplier':2.5,'iconPath':'art/icon.png'},"
                    + "{'id':'cove','scenes':['Cove']},{'id':'harbor','scenes':['Harbor']}]}");
                Directory.CreateDirectory(Path.Combine(dir, "art"));
                File.WriteAllBytes(Path.Combine(dir, "art", "icon.png"), new Texture2D(3, 2).EncodeToPNG());
                new Plugin().OnLoad(w.Context());
                w.Step(0.1f);
                // Harbor is not added a second time, and the pack's other maps follow the game's
                // entry in pack order.
                Assert.Equal(new[] { "Harbor", "Isle", "Cove" }, d.levels.Select(l => l.scenes.Single()));
                Core.GameDesignData.MapEntry isle = d.levels[1], cove = d.levels[2];
                Assert.Equal(2.5f, isle.maxItemSpawnMultiplier);
                // Values a map leaves out fall back: multiplier 1, and availability 5 and the icon
                // from the game's first level; isle's own icon is the 3-pixel-wide PNG.
                Assert.Equal(1f, cove.maxItemSpawnMultiplier);
                Assert.True(isle.availability == 5 && cove.availability == 5);
                Assert.Equal(3, isle.icon.texture.width);
                Assert.Same(d.levels[0].icon, cove.icon);
                Assert.Equal("Maps", isle.levelTitle.TableReference.TableCollectionName);
                // The key is pack/id in the Maps table. A given title is written to every locale;
                // without one the id is used, except where a locale already has the entry, as fr's
                // Crique for cove.
                Assert.Equal("Zed/isle.title", isle.levelTitle.TableEntryReference.Key);
                Assert.Equal("Isle of Zed", en.GetEntry("Zed/isle.title").Value);
                Assert.Equal("Isle of Zed", fr.GetEntry("Zed/isle.title").Value);
                Assert.Equal("cove", en.GetEntry("Zed/cove.title").Value);
                Assert.Equal("Crique", fr.GetEntry("Zed/cove.title").Value);
                // Passing over the pack's harbor logs nothing that names it.
                Assert.False(w.Logged("(Harbor)"));
            }
        }

        [Theory]
        [InlineData("{}", "", "Zed/isle.title")]
        [InlineData("{'modId':'zed.maps'}", "", "zed.maps/isle.title")]
        [InlineData("{}", "'titleKey':'maps/isle',", "maps/isle")]
        public void TitleKeyFallsBackToPackAndId(string mod, string extra, string key)
        {
            using (var w = new World())
            {
                Core.GameDesignData d = Design(out StringTable en, out _);
                // The key prefix is titleKey when given, otherwise modId from the manifest,
                // otherwise the pack folder name, followed by /id.
                w.Pack("Zed", Maps("Isle", extra), null, mod);
                new Plugin().OnLoad(w.Context());
                // Index 1, because Harbor stays at index 0; with no title given, the stored text
                // is the id isle.
                Assert.Equal(key, d.levels[1].levelTitle.TableEntryReference.Key);
                Assert.Equal("isle", en.GetEntry(key).Value);
            }
        }

        [Fact]
        public void UnloadUnhooksThePackScenesAndALaterLoadFindsThemAgain()
        {
            using (var w = new World())
            {
                Design(out _, out _);
                w.Pack("Zed", Maps("Isle", "", "'Zed.bundle'"), Isle);
                var plugin = new Plugin();
                plugin.OnLoad(w.Context());
                SceneManager.LoadScene("Isle", LoadSceneMode.Single);
                // After unload, loading Isle again logs no new report, so the plugin's scene hook
                // is gone.
                plugin.OnUnload();
                SceneManager.LoadScene("Isle", LoadSceneMode.Single);
                Assert.Single(w.Log, l => l.Contains("pack map Isle (Zed): components"));
                // The same plugin instance can load again: it finds the pack a second time, and
                // the next Isle load is checked again.
                plugin.OnLoad(w.Context());
                Assert.Equal(2, w.Log.Count(l => l.Contains("1 pack map(s) found")));
                SceneManager.LoadScene("Isle", LoadSceneMode.Single);
                Assert.Equal(2, w.Log.Count(l => l.Contains("pack map Isle (Zed): components")));
            }
        }
    }
}

/*
 * Loads the plugin with no packs, both with and without a mod network, then checks that unload
 * releases what the kit holds for the mod: its context, loaded sounds, bundles and registered
 * placeables. With a LoopbackNetwork the gust's handler names must already be taken; without one,
 * a warning says bracing is host only.
 */
using System.IO;
using AGD.ModAPI;
using Xunit;

namespace BriraVel.Tests
{
    public class PluginTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LoadWithNoPacksThenUnload(bool network)
        {
            using (var w = new World())
            {
                var net = network ? new LoopbackNetwork(new ModPlayer(0, "Host")) : null;
                var plugin = new Plugin();
                plugin.OnLoad(w.Context(net));
                Assert.True(w.Logged("0 pack map(s) found"));
                Assert.Equal(!network, w.Logged("Warning: [BriraVel] [gust] no mod network: bracing works on the host only"));
                if (network)
                {
                    // the gust's handlers hold their names, so registering them again fails
                    Assert.False(net.RegisterServerHandler("gust_brace", (p, r) => { }));
                    Assert.False(net.RegisterClientHandler("gust_braced", r => { }));
                    Assert.False(net.RegisterClientHandler("gust_clock", r => { }));
                }
                // what the kit caches for the mod goes at unload
                File.WriteAllText(Path.Combine(w.ModDir, "hum.wav"), "RIFF");
                File.WriteAllText(Path.Combine(w.ModDir, "kit.bundle"), "{}");
                // These are loaded through the kit after OnLoad so that they belong to this mod
                // and unload has something to release.
                FMOD.Sound sound = AGDKit.Sfx.Load("hum.wav");
                AGDKit.BundleRef bundle = AGDKit.Bundles.Load("kit.bundle");
                // Registered as post and looked up as BriraVel:post, so the kit adds the mod's
                // name as a prefix.
                AGDKit.MapPlaceables.Register("post", (at, rot, args) => null);
                Assert.True(sound.hasHandle() && bundle.Bundle != null && AGDKit.MapPlaceables.Has("BriraVel:post"));
                plugin.OnUnload();
                // Release is checked only after a step.
                w.Step(0.1f);
                Assert.Null(AGDKit.Kit.Context);
                // A released sound returns an invalid-handle result on any call.
                Assert.Equal(FMOD.RESULT.ERR_INVALID_HANDLE, sound.set3DMinMaxDistance(1f, 2f));
                Assert.True(bundle.Bundle == null);
                Assert.False(AGDKit.MapPlaceables.Has("BriraVel:post"));
                // In both cases, unload must log no errors or exceptions.
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
            }
        }
    }
}

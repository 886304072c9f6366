using Xunit;

namespace BriraVel.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadWithNoPacksThenUnload()
        {
            using (var w = new World())
            {
                var plugin = new Plugin();
                plugin.OnLoad(w.Context());
                Assert.True(w.Logged("0 pack map(s) found"));
                plugin.OnUnload();
                w.Step(0.1f);
                Assert.Null(AGDKit.Kit.Context);
                Assert.DoesNotContain(w.Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
            }
        }
    }
}

using AGD.ModAPI;

namespace BriraVel
{
    // The mod's entry point: sets up the kit and registers the pack loader and
    // the gust driver
    public class Plugin : IModPlugin
    {
        public void OnLoad(IModContext context)
        {
            // The kit is set up before any of the registrations that log or warn through it.
            AGDKit.Kit.Init(context);
            AGDKit.Kit.Try("packs", PackLoader.Register);
            AGDKit.Kit.Try("gust net", GustDriver.Register);
            AGDKit.Kit.Log("loaded");
        }
        public void OnUnload()
        {
            AGDKit.Kit.Shutdown();
        }
    }
}

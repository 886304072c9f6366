/*
 * Initialises the kit on load, registers pack loading through a guarded Kit.Try call, and shuts
 * down on unload.
 */
using AGD.ModAPI;
using AGDKit;

namespace BriraVel
{
    public class Plugin : IModPlugin
    {
        public void OnLoad(IModContext context)
        {
            Kit.Init(context);
            Kit.Try("packs", PackLoader.Register);
            Kit.Log("loaded");
        }

        public void OnUnload() { Kit.Shutdown(); }
    }
}

using Character;

namespace AGDKit
{
    // What other mods registered with the game.
    public static class Mods
    {
        /// <summary>
        /// A status effect that mod registered. The game keys them "modId:id".
        /// </summary>
        public static bool TryGetStatusEffect(string modId, string id, out StatusEffectDefinition def)
        {
            def = null;
            if (Kit.Context == null) return false;
            return Kit.Context.TryGetStatusEffect(modId + ":" + id, out def);
        }
    }
}

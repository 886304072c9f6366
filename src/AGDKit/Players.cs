using AGD.ModAPI;
using Character;
using UnityEngine;

namespace AGDKit
{
    // The game's characters as the mod API's players see them.
    public static class Players
    {
        // The character a player controls: the one owned by that player's client that has a
        // Player, or null.
        public static CoreCharacterController Char(IModPlayer player)
        {
            if (player == null) return null;
            foreach (CoreCharacterController c in UnityEngine.Object.FindObjectsByType<CoreCharacterController>(FindObjectsSortMode.None))
                if (c != null && c.Player != null && c.OwnerId == player.ClientId) return c;
            return null;
        }
    }
}

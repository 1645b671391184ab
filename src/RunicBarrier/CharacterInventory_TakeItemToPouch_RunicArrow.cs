/*
 * Harmony prefix on CharacterInventory.TakeItemToPouch. For one item ID and a character with no
 * player system, it returns false so the game's method is skipped. A master client, or a client
 * outside a room, also destroys the item by UID. Up to LOG_LIMIT such skips are logged.
 */
using System;
using HarmonyLib;

namespace RunicBarrier
{
    // A Runic Arrow (-88001) never goes into the pouch of a character no
    // player owns; the master client destroys it instead.
    [HarmonyPatch(typeof(CharacterInventory), "TakeItemToPouch")]
    internal static class CharacterInventory_TakeItemToPouch_RunicArrow
    {
        private static int _logged;
        private const int LOG_LIMIT = 3;

        /// <summary>
        /// ___m_character is the inventory's private m_character field, injected by Harmony.
        /// </summary>
        private static bool Prefix(Character ___m_character, Item _item)
        {
            try
            {
                if (!_item || _item.ItemID != -88001)
                {
                    return true;
                }

                if (!___m_character || ___m_character.OwnerPlayerSys != null)
                {
                    return true;
                }

                // Non-master clients in a room still skip the pouch but do not destroy the item.
                if (!PhotonNetwork.isNonMasterClientInRoom)
                {
                    ItemManager.Instance.DestroyItem(_item.UID);
                }

                if (_logged < LOG_LIMIT)
                {
                    _logged++;
                    RunicBarrierPlugin.Log.LogMessage(
                        "[RunicArrow] (" + _logged + "/" + LOG_LIMIT
                        + ") kept a Runic Arrow out of " + ___m_character.Name + "'s pouch");
                }
                return false;
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicArrow] pouch check threw: " + e);
                // On any exception the original method runs as if unpatched.
                return true;
            }
        }
    }
}

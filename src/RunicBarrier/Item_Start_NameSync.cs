/*
 * Harmony postfix on Item.Start. It rebuilds the expected default GameObject name from the item's
 * fields and renames the object only when its current name matches that exactly and differs from
 * ToShortString().
 */
using System;
using HarmonyLib;

namespace RunicBarrier
{
    // Once Item.Start has run, an item still named after its raw name
    // (ItemID + "_" + rawName without spaces + "_" + short UID) is renamed
    // to ToShortString(), so every client uses the same name for it.
    [HarmonyPatch(typeof(Item), "Start")]
    internal static class Item_Start_NameSync
    {
        /// <summary>
        /// Compiled accessor for the private m_name field, read once per Start call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Item, string> ItemRawName =
            AccessTools.FieldRefAccess<Item, string>("m_name");

        private static int _logged;
        private const int LOG_LIMIT = 5;

        /// <summary>
        /// Priority.Last runs this after other Item.Start postfixes, so the name they leave is the
        /// one compared.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Item __instance)
        {
            try
            {
                if (!__instance || string.IsNullOrEmpty(__instance.UID))
                {
                    return;
                }

                string raw = ItemRawName(__instance);
                if (string.IsNullOrEmpty(raw))
                {
                    return;
                }

                // UIDs longer than ten characters are cut. Example: ItemID 2000010, m_name 'Iron
                // Sword' and UID 'abcdefghijklmn' give '2000010_IronSword_abcdefghij'.
                string uid = __instance.UID.Length > 10
                    ? __instance.UID.Substring(0, 10)
                    : __instance.UID;
                string oldName = __instance.ItemID.ToString() + "_"
                    + raw.Replace(" ", string.Empty) + "_" + uid;
                string newName = __instance.ToShortString();

                // A name that anything else has changed no longer matches and is kept, and equal
                // old and new names need no write.
                if (__instance.name != oldName
                    || oldName == newName)
                {
                    return;
                }

                __instance.name = newName;

                // Capped so a busy log is not swamped.
                if (_logged < LOG_LIMIT)
                {
                    _logged++;
                    RunicBarrierPlugin.Log.LogMessage(
                        "[NameSync] (" + _logged + "/" + LOG_LIMIT
                        + ") renamed '" + oldName + "' -> '" + newName
                        + "' to match the other clients");
                }
            }
            catch (Exception e)
            {
                // The exception is only logged, since Start itself has already completed.
                RunicBarrierPlugin.Log.LogError(
                    "[NameSync] rename check threw: " + e);
            }
        }
    }
}

/*
 * Works around arrow shots on a client whose projectile weapon loadout has no loaded visual yet.
 * Before ShootProjectileAmmoVisuals.ActivateLocally runs, the prefix fills in that visual from the
 * loaded item ID or, when there is none, from the equipped ammunition. The finalizer turns a
 * NullReferenceException from the method into a log note. Both paths log through Note, which caps
 * messages at five in total.
 */
using HarmonyLib;
using System;

namespace RunicBarrier
{
    [HarmonyPatch(typeof(ShootProjectileAmmoVisuals), "ActivateLocally")]
    internal static class ShootProjectileAmmoVisuals_ActivateLocally_LoadedVisual
    {
        /// <summary>
        /// Shared by the prefix and the finalizer, so together they log at most LOG_LIMIT notes.
        /// </summary>
        private static int _logged;
        private const int LOG_LIMIT = 5;

        private static readonly AccessTools.FieldRef<WeaponLoadout, ItemVisual> LoadedVisual =
            AccessTools.FieldRefAccess<WeaponLoadout, ItemVisual>("m_loadedVisual");
        private static readonly AccessTools.FieldRef<WeaponLoadout, int> LoadedItemID =
            AccessTools.FieldRefAccess<WeaponLoadout, int>("m_loadedItemID");

        private static void Prefix(ShootProjectileAmmoVisuals __instance)
        {
            try
            {
                Character owner = __instance.OwnerCharacter;
                if (!owner)
                {
                    return;
                }

                ProjectileWeapon weapon = owner.CurrentWeapon as ProjectileWeapon;
                WeaponLoadoutItem loadout = weapon ? weapon.Loadout as WeaponLoadoutItem : null;

                // Nothing to prepare, or a loaded visual already there.
                if (!loadout || LoadedVisual(loadout))
                {
                    return;
                }

                // Without a loaded item ID, fall back to the equipped ammunition.
                int itemID = LoadedItemID(loadout);
                // -1 means the loadout records no loaded item.
                if (itemID == -1 && owner.Inventory)
                {
                    Ammunition ammo = owner.Inventory.GetEquippedAmmunition();
                    if (ammo)
                    {
                        itemID = ammo.ItemID;
                    }
                }

                if (itemID == -1)
                {
                    return;
                }

                ItemVisual prefab = ItemManager.GetVisuals(itemID);
                if (!prefab)
                {
                    return;
                }

                // The visual is activated and stored together with its ID, so the loadout's two
                // fields name the same item.
                prefab.gameObject.SetActive(true);
                LoadedVisual(loadout) = prefab;
                LoadedItemID(loadout) = itemID;

                Note("gave " + owner.Name + "'s " + weapon.Name
                    + " its loaded arrow visual (" + itemID + ") before the shot - this client's copy had none yet");
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[ShotArrow] loaded visual check threw: " + e);
            }
        }

        // A NullReferenceException from the arrow visual is swallowed and noted, so the rest
        // of the shot's effects still run; any other exception passes through.
        private static Exception Finalizer(Exception __exception, ShootProjectileAmmoVisuals __instance)
        {
            if (__exception is NullReferenceException)
            {
                Character owner = __instance ? __instance.OwnerCharacter : null;
                Note("arrow visual skipped for "
                    + (owner ? owner.Name : "?") + " (" + __exception.Message + ") - the rest of the shot's effects still run");
                // Returning null tells Harmony the exception is handled.
                return null;
            }
            return __exception;
        }

        private static void Note(string message)
        {
            // After LOG_LIMIT notes, further ones are dropped silently.
            if (_logged >= LOG_LIMIT)
            {
                return;
            }
            _logged++;
            RunicBarrierPlugin.Log.LogMessage("[ShotArrow] (" + _logged + "/" + LOG_LIMIT + ") " + message);
        }
    }
}

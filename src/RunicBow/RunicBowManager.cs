using System;

namespace RunicBow
{
    /// <summary>
    /// The bow's SideLoader handlers. The bow (-88000) shoots Runic Arrows (-88001), conjured
    /// ammunition that never stays with a character no player owns. Before packs load, the last
    /// load's prefabs are forgotten; once they have loaded, the bow and arrow prefabs are resolved
    /// and checked; after each level load, the master takes Runic Arrows back from characters no
    /// player owns.
    /// </summary>
    internal static class RunicBowManager
    {
        private const int BOW_ID = -88000;
        private const int ARROW_ID = -88001;

        // The prefabs the packs built; null until OnPacksLoaded resolves them.
        private static Item _bow;
        private static Item _arrow;

        internal static void BeforePacksLoaded()
        {
            try
            {
                // A pack reload rebuilds the prefabs, so the old ones are not used meanwhile.
                _bow = null;
                _arrow = null;
                RunicBowPlugin.Log.LogMessage("[RunicBow] packs loading - the bow's prefabs are resolved once they have loaded.");
            }
            catch (Exception e)
            {
                RunicBowPlugin.Log.LogError("[RunicBow] before packs loaded threw: " + e);
            }
        }

        internal static void OnPacksLoaded()
        {
            try
            {
                ResourcesPrefabManager prefabs = ResourcesPrefabManager.Instance;
                _bow = prefabs != null ? prefabs.GetItemPrefab(BOW_ID) : null;
                _arrow = prefabs != null ? prefabs.GetItemPrefab(ARROW_ID) : null;

                string faults = "";
                if (!(_bow as ProjectileWeapon))
                {
                    faults += "\n    WARNING item " + BOW_ID + (_bow ? " '" + _bow.Name + "' is not a projectile weapon" : " not found");
                }
                if (!(_arrow as Ammunition))
                {
                    faults += "\n    WARNING item " + ARROW_ID + (_arrow ? " '" + _arrow.Name + "' is not ammunition" : " not found");
                    // Without the arrow there is nothing for the sweep to take back.
                    _arrow = null;
                }
                else if (!ItemManager.GetVisuals(ARROW_ID))
                {
                    faults += "\n    WARNING item " + ARROW_ID + " has no visual - the bow shows no loaded arrow";
                }

                if (faults.Length > 0)
                {
                    RunicBowPlugin.Log.LogWarning("[RunicBow] packs loaded, the bow is incomplete:" + faults);
                    return;
                }
                RunicBowPlugin.Log.LogMessage("[RunicBow] packs loaded: bow " + BOW_ID + " '" + _bow.Name
                    + "' shoots " + ARROW_ID + " '" + _arrow.Name + "', loaded visual ready.");
            }
            catch (Exception e)
            {
                RunicBowPlugin.Log.LogError("[RunicBow] packs loaded threw: " + e);
            }
        }

        // A level has loaded: conjured arrows saved with characters no player owns are destroyed,
        // as the pouch guard would have done, offline or on the master only.
        internal static void OnGameplayResumed()
        {
            try
            {
                if (!_arrow)
                {
                    RunicBowPlugin.Log.LogWarning("[RunicBow] gameplay resumed with no Runic Arrow prefab - nothing to take back.");
                    return;
                }
                // Other clients leave the world's items to the master.
                if (PhotonNetwork.isNonMasterClientInRoom || CharacterManager.Instance == null || ItemManager.Instance == null)
                {
                    return;
                }

                int taken = 0;
                foreach (Character c in CharacterManager.Instance.Characters.Values)
                {
                    if (!c || c.OwnerPlayerSys != null || !c.Inventory)
                    {
                        continue;
                    }
                    Ammunition ammo = c.Inventory.GetEquippedAmmunition();
                    if (!ammo || ammo.ItemID != ARROW_ID)
                    {
                        continue;
                    }
                    ItemManager.Instance.DestroyItem(ammo.UID);
                    taken++;
                    RunicBowPlugin.Log.LogMessage("[RunicBow] took the Runic Arrows back from " + c.Name + " - no player owns them.");
                }
                if (taken == 0)
                {
                    RunicBowPlugin.Log.LogMessage("[RunicBow] gameplay resumed - no Runic Arrows with characters no player owns.");
                }
            }
            catch (Exception e)
            {
                RunicBowPlugin.Log.LogError("[RunicBow] gameplay resumed threw: " + e);
            }
        }
    }
}

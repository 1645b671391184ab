using System;
using SideLoader;

namespace RunicBarrier
{
    /// <summary>
    /// The Fal Rune's summoned rune traps stand behind the RunicTrap statuses (RunicTrapStatus).
    /// Once packs have loaded, each of those statuses shows its trap item's icon.
    /// </summary>
    internal static class SummonIcon
    {
        // Each status and the trap item whose icon it shows, pair by pair.
        private static readonly string[] Statuses = { "RunicTrap", "RunicTrapAmplified" };
        private static readonly int[] Traps = { 8000001, 8000002 };

        /// <summary>
        /// Guards against a second subscription.
        /// </summary>
        private static bool _installed;

        internal static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // Runs at once when the packs have already loaded, and again on every later load.
            if (SL.PacksLoaded) { Run(); }
            SL.OnPacksLoaded += Run;
        }

        private static void Run()
        {
            try
            {
                if (ResourcesPrefabManager.Instance == null)
                {
                    RunicBarrierPlugin.Log.LogWarning("[SummonIcon] no prefab manager - the trap statuses keep their icons.");
                    return;
                }

                string report = "[SummonIcon] summon icons:";
                for (int i = 0; i < Statuses.Length; i++)
                {
                    StatusEffect status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Statuses[i]);
                    Item trap = ResourcesPrefabManager.Instance.GetItemPrefab(Traps[i]);
                    if (!status)
                    {
                        report += "\n    status '" + Statuses[i] + "' not found - left as it is";
                        continue;
                    }
                    if (!trap || !trap.ItemIcon)
                    {
                        report += "\n    status '" + Statuses[i] + "': item " + Traps[i] + " has no icon - left as it is";
                        continue;
                    }

                    status.StatusIcon = trap.ItemIcon;
                    report += "\n    status '" + Statuses[i] + "' shows item " + Traps[i] + "'s icon '" + trap.ItemIcon.name + "'";
                }
                RunicBarrierPlugin.Log.LogMessage(report);
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[SummonIcon] threw: " + e);
            }
        }
    }
}

/*
 * Lengthens a RunicBlade's summoned weapon for one activation, when the affected character has
 * learned item 8205200. The prefix multiplies SummonLifeSpan by 1.5 and passes the old value to
 * the finalizer through __state. The finalizer writes that value back after ActivateLocally, so
 * the field holds its normal lifespan between activations.
 */
using System;
using HarmonyLib;

namespace RunicBarrier
{
    [HarmonyPatch(typeof(RunicBlade), "ActivateLocally")]
    internal static class RunicBlade_ActivateLocally_PrefixLifespan
    {
        private const int RUNIC_PREFIX = 8205200;
        private const float PREFIX_MULTIPLIER = 1.5f;

        private static void Prefix(RunicBlade __instance, Character _affectedCharacter, out float __state)
        {
            __state = -1f;

            try
            {
                // Unity's bool conversion treats destroyed objects as missing, so any missing
                // character, inventory or skill knowledge leaves the summon unchanged.
                if (!_affectedCharacter || !_affectedCharacter.Inventory
                    || _affectedCharacter.Inventory.SkillKnowledge == null)
                {
                    return;
                }

                if (!_affectedCharacter.Inventory.SkillKnowledge.IsItemLearned(RUNIC_PREFIX))
                {
                    return;
                }

                __state = __instance.SummonLifeSpan;
                // Example: a lifespan of 40 s becomes 40 × 1.5 = 60 s for this activation only.
                __instance.SummonLifeSpan = __state * PREFIX_MULTIPLIER;
                RunicBarrierPlugin.Log.LogMessage(
                    "[PrefixLifespan] Runic Prefix: " + _affectedCharacter.Name + "'s conjured weapon lasts "
                    + __instance.SummonLifeSpan + "s");
            }
            catch (Exception ex)
            {
                RunicBarrierPlugin.Log.LogError("[PrefixLifespan] could not extend the summon: " + ex);
            }
        }

        // Puts the original lifespan back once the method has run, if it was extended.
        private static void Finalizer(RunicBlade __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.SummonLifeSpan = __state;
            }
        }
    }
}

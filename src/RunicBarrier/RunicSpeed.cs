/*
 * Drives two Runic Speed statuses that count alike: either name enables every effect here. Tick
 * charges a local player who is sprinting and moving under either status a mana cost scaled by
 * Time.deltaTime, so it is meant to run once per frame. When mana reaches zero, Spend removes both
 * statuses. Harmony postfixes apply while the character moves under either status. They raise
 * noise and visual detectability to at least fixed sprint levels and halve stamina spent under the
 * sprint tag.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunicBarrier
{
    internal static class RunicSpeed
    {
        // The two tiers.
        internal const string BASIC = "RunicSpeed";
        internal const string AMPLIFIED = "RunicSpeedAmplified";

        /// <summary>
        /// Sprint movement magnitude fed into both detectability formulas below.
        /// </summary>
        internal const float SPRINT_MAGNITUDE = 6.9f;

        /// <summary>
        /// With SPRINT_MAGNITUDE this gives 16 × 6.9 = 110.4 noise before the detectability
        /// multiplier.
        /// </summary>
        private const float NOISE_PER_MAGNITUDE = 16f;

        /// <summary>
        /// Compared with the squared animation move magnitude, so 0.01 means a move magnitude above
        /// 0.1.
        /// </summary>
        private const float MOVING_SQ = 0.01f;

        /// <summary>
        /// Direct access to the private m_mana field, read and written in Spend.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterStats, float> Mana = AccessTools.FieldRefAccess<CharacterStats, float>("m_mana");

        /// <summary>
        /// Resolved by reflection and may be null, in which case Spend still takes mana but burns
        /// none.
        /// </summary>
        private static readonly MethodInfo IncreaseBurntMana
            = AccessTools.Method(typeof(CharacterStats), "IncreaseBurntMana", new[] { typeof(float) });

        /// <summary>
        /// A single argument array reused by every Invoke call in Spend.
        /// </summary>
        private static readonly object[] _burnArgs = new object[1];

        internal static bool Has(Character c)
        {
            StatusEffectManager m = c.StatusEffectMngr;
            return m && (m.HasStatusEffect(BASIC) || m.HasStatusEffect(AMPLIFIED));
        }

        internal static bool Moving(Character c)
        {
            return c.AnimMoveSqMagnitude > MOVING_SQ;
        }

        internal static float SprintNoise(Character c)
        {
            // The sprint's noise, scaled by the character's detectability multiplier.
            return NOISE_PER_MAGNITUDE * SPRINT_MAGNITUDE * c.DetectabilityMult;
        }

        internal static float SprintVisual(Character c)
        {
            // VISUAL_PER_MAGNITUDE × SPRINT_MAGNITUDE is 2 × 6.9 = 13.8. With a base of 10 and
            // a multiplier of 1, the result is 10 + 13.8 + 61 = 84.8.
            return (c.VisualDetectabilityBase + VISUAL_PER_MAGNITUDE * SPRINT_MAGNITUDE + VISUAL_LIGHT) * c.DetectabilityMult;
        }

        // Mana spent per second of sprinting, and the share of it that is burnt.
        private const float MANA_PER_SECOND = 2f;
        private const float BURN_RATIO = 0.025f;

        private const float VISUAL_PER_MAGNITUDE = 2f;
        private const float VISUAL_LIGHT = 61f;

        internal static void Tick()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null)
            {
                return;
            }

            foreach (Character c in cm.Characters.Values)
            {
                // Only local players are charged, and only while sprinting with real movement
                // under a Runic Speed status.
                if (c && c.IsLocalPlayer && c.Sprinting && Moving(c) && Has(c))
                {
                    Spend(c);
                }
            }
        }

        private static void Spend(Character c)
        {
            CharacterStats s = c.Stats;
            if (!s)
            {
                return;
            }

            float mana = Mana(s);
            // Example: a final consumption of 2 per second at a 0.02 s frame is 0.04 mana. Capping
            // at the current mana keeps the stored value from going below zero.
            float spend = Mathf.Min(s.GetFinalManaConsumption(null, MANA_PER_SECOND) * Time.deltaTime, mana);

            Mana(s) = mana - spend;
            if (spend > 0f && IncreaseBurntMana != null && s.MaxMana > 0f)
            {
                // The burn is given as a fraction of max mana: 0.04 spent with 100 max mana gives
                // 0.04 × 0.025 / 100 = 0.00001.
                _burnArgs[0] = spend * BURN_RATIO / s.MaxMana;
                IncreaseBurntMana.Invoke(s, _burnArgs);
            }

            // Reaching zero ends both tiers at once, whichever one the character had.
            if (mana - spend <= 0f)
            {
                c.StatusEffectMngr.CleanseStatusEffect(BASIC);
                c.StatusEffectMngr.CleanseStatusEffect(AMPLIFIED);
                RunicBarrierPlugin.Log.LogMessage(
                    "[RunicSpeed] " + c.Name + " ran out of mana while sprinting - Runic Speed ended.");
            }
        }
    }

    // A moving Runic Speed runner is at least as visible as the sprint's glow makes it.
    [HarmonyPatch(typeof(DetectabilityEmitter), "VisualDetectability", MethodType.Getter)]
    internal static class DetectabilityEmitter_VisualDetectability_RunicSpeed
    {
        private static void Postfix(DetectabilityEmitter __instance, ref float __result)
        {
            Character c = __instance.OwnerChar;
            if (!c || !RunicSpeed.Moving(c) || !RunicSpeed.Has(c))
            {
                return;
            }

            float lit = RunicSpeed.SprintVisual(c);
            // Only raises the value, never lowers one that is already higher.
            if (__result < lit)
            {
                __result = lit;
            }
        }
    }

    // Sprinting under Runic Speed costs half the stamina.
    [HarmonyPatch(typeof(CharacterStats), "GetFinalStaminaConsumption", new[] { typeof(Tag), typeof(float) })]
    internal static class CharacterStats_GetFinalStaminaConsumption_RunicSpeed
    {
        private const float SPRINT_STAMINA_MULT = 0.5f;

        private static void Postfix(Character ___m_character, Tag _tag, ref float __result)
        {
            // Only positive costs for the sprint tag are halved, with tags compared by UID value.
            if (__result <= 0f || !___m_character || _tag.UID.Value != TagSourceManager.Sprint.UID.Value)
            {
                return;
            }

            if (RunicSpeed.Has(___m_character))
            {
                __result *= SPRINT_STAMINA_MULT;
            }
        }
    }

    // A moving Runic Speed runner is at least as loud as the sprint makes it.
    [HarmonyPatch(typeof(DetectabilityEmitter), "Detectability", MethodType.Getter)]
    internal static class DetectabilityEmitter_Detectability_RunicSpeed
    {
        private static void Postfix(DetectabilityEmitter __instance, ref float __result)
        {
            Character c = __instance.OwnerChar;
            if (!c || !RunicSpeed.Moving(c) || !RunicSpeed.Has(c))
            {
                return;
            }

            // With a detectability multiplier of 1 this is 110.4.
            float loud = RunicSpeed.SprintNoise(c);
            if (__result < loud)
            {
                __result = loud;
            }
        }
    }
}

/*
 * Harmony postfixes add RunicFlameBlast handling to blasts carrying RunicFlameMark after either
 * Shoot overload runs, and pass every GetActivationInfos result through RunicFlameBlast.Aim. Both
 * postfixes log exceptions instead of letting them escape into the game's shooting code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunicBarrier
{
    // Marker on the RunicFlash blast that gets the custom shoot handling.
    public class RunicFlameMark : MonoBehaviour { }

    // Runs the custom shoot handling on marked blasts, for both Shoot overloads:
    //   (Vector3,Vector3,float)
    //   (Transform,Vector3,Vector3,float)
    [HarmonyPatch]
    public class Blast_Shoot_RunicFlame
    {
        /// <summary>
        /// Harmony patches each method this yields, so one postfix covers both overloads, each
        /// picked by its exact parameter types.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Blast), "Shoot", new Type[] { typeof(Vector3), typeof(Vector3), typeof(float) });
            yield return AccessTools.Method(typeof(Blast), "Shoot", new Type[] { typeof(Transform), typeof(Vector3), typeof(Vector3), typeof(float) });
        }

        [HarmonyPostfix]
        public static void Postfix(Blast __instance)
        {
            try
            {
                // Unity's bool conversion also rejects destroyed objects, and unmarked blasts are
                // left untouched.
                if (__instance && __instance.GetComponent<RunicFlameMark>())
                {
                    RunicFlameBlast.OnShoot(__instance);
                }
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicLightning] orb swell threw: " + e);
            }
        }
    }

    // Lets the flash adjust its launch direction.
    [HarmonyPatch(typeof(Shooter), "GetActivationInfos")]
    public class Shooter_GetActivationInfos_RunicFlame
    {
        [HarmonyPostfix]
        public static void Postfix(Shooter __instance, Character __0, ref Vector3 __1, ref Vector3 __2)
        {
            try
            {
                // This runs for every shooter, not only marked ones; only __2 goes to Aim by ref,
                // so only it can be changed.
                RunicFlameBlast.Aim(__instance, __0, __1, ref __2);
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicLightning] aim threw: " + e);
            }
        }
    }
}

/*
 * Narrows area targeting for projectiles under a transform named in SHOOTERS. A transpiler swaps
 * the Physics.OverlapSphere call in ShootProjectile.ProcessAffectInfos for OverlapVisible. The
 * prefix sets Current to the shooter only when it is a rune one, and the finalizer clears it. As a
 * result, OverlapVisible filters only during a rune shooter's call and returns the plain result
 * otherwise. The filter linecasts from the owner to each target against environment geometry.
 * Faction data only shapes the log counts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RunicBarrier
{
    // Rune projectiles only pick targets that are in line of sight of their owner.
    internal static class SightTargeting
    {
        /// <summary>
        /// Transform names matched from the shooter upward through its parents.
        /// </summary>
        private static readonly string[] SHOOTERS = { "RunicMissiles", "RunicCursedOrbs" };

        private const int LOG_LIMIT = 6;

        internal static bool IsRunic(ShootProjectile shooter)
        {
            // Checks the shooter and each ancestor; a null shooter yields false.
            for (Transform t = shooter ? shooter.transform : null; t; t = t.parent)
            {
                if (Array.IndexOf(SHOOTERS, t.name) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Built on first use. After a failure, _factionsFailed stops further attempts.
        /// </summary>
        private static AccessTools.FieldRef<ShootProjectile, Character.Factions[]> _factionsField;
        private static bool _factionsFailed;

        // The shooter whose `ProcessAffectInfos` is running, if it is a rune one.
        internal static ShootProjectile Current;

        /// <summary>
        /// Counts sight log lines against LOG_LIMIT.
        /// </summary>
        private static int _logged;
        private static bool _faultLogged;

        // Falls back to the plain overlap result if the filter throws, logging once.
        public static Collider[] OverlapVisible(Vector3 center, float radius, int mask)
        {
            // Takes the same arguments as the replaced OverlapSphere call and returns the same
            // type, so it drops into the IL with the stack unchanged.
            Collider[] all = Physics.OverlapSphere(center, radius, mask);

            ShootProjectile shooter = Current;
            // Current is null outside a rune shooter's ProcessAffectInfos.
            if (!shooter)
            {
                return all;
            }

            try
            {
                return Filter(shooter, center, all);
            }
            catch (Exception e)
            {
                if (!_faultLogged)
                {
                    _faultLogged = true;
                    RunicBarrierPlugin.Log.LogError(
                        "[SightTargeting] filter threw (logged once) - plain targeting used: " + e);
                }
                return all;
            }
        }

        private static Collider[] Filter(ShootProjectile shooter, Vector3 center, Collider[] all)
        {
            Character owner = shooter.OwnerCharacter;

            // The owner's centre is the line's start; the overlap centre stands in without one.
            Vector3 from = owner ? owner.CenterPosition : center;

            Character.Factions[] targetable = TargetableFactions(shooter);

            List<Collider> visible = new List<Collider>(all.Length);

            // Enemies out of sight and in sight, for the log.
            HashSet<Character> shadowed = new HashSet<Character>();
            HashSet<Character> spotted = new HashSet<Character>();

            foreach (Collider collider in all)
            {
                // A collider without a LockingPoint has no target, is never linecast and is always
                // kept.
                LockingPoint point = collider ? collider.GetComponent<LockingPoint>() : null;
                Character target = point ? point.OwnerChar : null;

                // Used only for the log counts. A null faction list makes every other character
                // count as an enemy.
                bool enemy = target && target != owner
                    && (targetable == null || Array.IndexOf(targetable, target.Faction) >= 0);

                // A wall between owner and target drops the candidate.
                bool blocked = target
                    && Physics.Linecast(from, target.CenterPosition, Global.LargeEnvironmentMask);
                if (blocked)
                {
                    if (enemy)
                    {
                        shadowed.Add(target);
                    }
                    continue;
                }

                if (enemy)
                {
                    spotted.Add(target);
                }
                visible.Add(collider);
            }

            if (shadowed.Count > 0 && _logged < LOG_LIMIT)
            {
                _logged++;
                RunicBarrierPlugin.Log.LogMessage("[SightTargeting] (" + _logged + "/" + LOG_LIMIT + ") " + ShooterName(shooter) + ": "
                    + Enemies(shadowed.Count) + " out of sight dropped, " + spotted.Count + " in sight kept");
            }

            // Example: 5 colliders with 2 behind walls give an array of 3.
            return visible.ToArray();
        }

        // Read once and guarded: if the field can't be read, every character counts.
        private static Character.Factions[] TargetableFactions(ShootProjectile shooter)
        {
            if (_factionsFailed)
            {
                return null;
            }

            try
            {
                if (_factionsField == null)
                {
                    _factionsField = AccessTools.FieldRefAccess<ShootProjectile, Character.Factions[]>("m_targetableFactions");
                }
                // A null array read here also means every character counts.
                return _factionsField(shooter);
            }
            catch (Exception e)
            {
                _factionsFailed = true;
                RunicBarrierPlugin.Log.LogWarning(
                    "[SightTargeting] targetable factions unreadable - the log counts every character: " + e.Message);
                return null;
            }
        }

        private static string Enemies(int count)
        {
            return count + (count == 1 ? " enemy" : " enemies");
        }

        private static string ShooterName(ShootProjectile shooter)
        {
            for (Transform t = shooter.transform; t; t = t.parent)
            {
                if (Array.IndexOf(SHOOTERS, t.name) >= 0)
                {
                    return t.name;
                }
            }
            return shooter.name;
        }
    }

    // The finalizer clears the current shooter whatever happens in the method.
    [HarmonyPatch(typeof(ShootProjectile), "ProcessAffectInfos")]
    internal static class ShootProjectile_ProcessAffectInfos_Sight
    {
        private static void Prefix(ShootProjectile __instance)
        {
            // Set on every call, so a non-rune shooter clears any earlier value.
            SightTargeting.Current = SightTargeting.IsRunic(__instance) ? __instance : null;
        }

        private static Exception Finalizer(Exception __exception)
        {
            SightTargeting.Current = null;
            return __exception;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Every OverlapSphere call is swapped; exactly one is expected.
            MethodInfo sphere = AccessTools.Method(typeof(Physics), "OverlapSphere",
                new[] { typeof(Vector3), typeof(float), typeof(int) });
            MethodInfo visible = AccessTools.Method(typeof(SightTargeting), "OverlapVisible");
            int swapped = 0;
            // Any matching call is retargeted and switched to a plain static call.
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(sphere))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = visible;
                    swapped++;
                }
                yield return instruction;
            }

            // Only the log depends on the count; the instructions are yielded either way.
            if (swapped == 1)
            {
                RunicBarrierPlugin.Log.LogMessage(
                    "[SightTargeting] ShootProjectile.ProcessAffectInfos: OverlapSphere swapped for the sight-checked one.");
            }
            else
            {
                RunicBarrierPlugin.Log.LogWarning(
                    "[SightTargeting] ShootProjectile.ProcessAffectInfos: expected 1 OverlapSphere call, swapped " + swapped + ".");
            }
        }
    }
}

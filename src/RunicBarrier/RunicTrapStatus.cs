/*
 * Keeps the Runic Trap statuses tied to their traps. Each tick, every local player holding either
 * status needs a live trap of the matching item ID that they placed. The trap is cached per
 * character and status, and the status is cleansed once no such trap exists and the grace period
 * is over. For five seconds after each level load, the master client destroys leftover traps of
 * both IDs that no player's Fal Rune summon holds. Loading resets the cache and the record of
 * queued traps.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RunicBarrier
{
    internal static class RunicTrapStatus
    {
        private const string BASIC = "RunicTrap";
        private const string AMPLIFIED = "RunicTrapAmplified";

        private const int BASIC_ID = 8000001;
        private const int AMPLIFIED_ID = 8000002;
        private const int FAL_RUNE_ID = 8100240;

        /// <summary>
        /// Seconds a status may exist without its trap before it is cleansed.
        /// </summary>
        private const float GRACE = 2f;
        /// <summary>
        /// Length of the window after a load during which Sweep runs every tick.
        /// </summary>
        private const float SWEEP_SECONDS = 5f;

        /// <summary>
        /// Summon's private array of last summoned objects, read in Sweep to spare held traps.
        /// </summary>
        private static readonly AccessTools.FieldRef<Summon, Transform[]> LastSummoned
            = AccessTools.FieldRefAccess<Summon, Transform[]>("m_lastSummonedObject");

        /// <summary>
        /// Keyed by the character's UID value followed by the status name.
        /// </summary>
        private static readonly Dictionary<string, DeployableTrap> _cached = new Dictionary<string, DeployableTrap>();
        /// <summary>
        /// UIDs of traps already queued for destruction since the last load.
        /// </summary>
        private static readonly HashSet<string> _swept = new HashSet<string>();

        /// <summary>
        /// Starts true, so the first tick after startup also opens a sweep window.
        /// </summary>
        private static bool _loading = true;
        private static float _loadDone;
        private static float _sweepUntil;

        internal static void Tick()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null || ItemManager.Instance == null)
            {
                return;
            }

            // While a level loads the cache and sweep state are reset; the first tick after
            // loading starts the sweep window and the grace clock.
            if (NetworkLevelLoader.Instance && !NetworkLevelLoader.Instance.IsOverallLoadingDone)
            {
                _loading = true;
                _cached.Clear();
                _swept.Clear();
                return;
            }

            if (_loading)
            {
                _loading = false;
                _loadDone = Time.time;
                _sweepUntil = Time.time + SWEEP_SECONDS;
            }

            // Master client only: the world items are the host's.
            if (Time.time < _sweepUntil && PhotonNetwork.isMasterClient)
            {
                Sweep(cm);
            }

            foreach (Character c in cm.Characters.Values)
            {
                if (!c || !c.IsLocalPlayer || !c.StatusEffectMngr)
                {
                    continue;
                }

                Check(c, BASIC, BASIC_ID);
                Check(c, AMPLIFIED, AMPLIFIED_ID);
            }
        }

        private static void Check(Character c, string status, int trapID)
        {
            StatusEffect se = c.StatusEffectMngr.GetStatusEffectOfName(status);
            if (!se)
            {
                return;
            }

            string key = c.UID.Value + status;

            DeployableTrap cached;
            // A cached trap is reused while it is still alive; otherwise the world items are
            // scanned.
            if (_cached.TryGetValue(key, out cached) && Alive(cached, c, trapID))
            {
                return;
            }

            cached = FindTrap(c, trapID);
            if (cached)
            {
                _cached[key] = cached;
                return;
            }

            _cached.Remove(key);

            // A status younger than the grace period may have arrived before its trap.
            if (se.Age < Time.time - _loadDone && se.Age < GRACE)
            {
                return;
            }

            c.StatusEffectMngr.CleanseStatusEffect(status);
            RunicBarrierPlugin.Log.LogMessage(
                "[RunicTrap] " + c.Name + "'s " + status + " ended - its trap is gone.");
        }

        private static bool Alive(DeployableTrap trap, Character c, int trapID)
        {
            // A trap counts only with the matching ID, not pending destruction, and placed by this
            // character.
            return trap
                && trap.ItemID == trapID
                && !trap.IsActivatingAndPendingDestroy
                && trap.SourceCharacter == c;
        }

        private static DeployableTrap FindTrap(Character c, int trapID)
        {
            foreach (Item item in ItemManager.Instance.WorldItems.Values)
            {
                DeployableTrap trap = item as DeployableTrap;
                if (Alive(trap, c, trapID))
                {
                    return trap;
                }
            }
            return null;
        }

        private static void Sweep(CharacterManager cm)
        {
            // Traps the players' Fal Rune summons currently hold are kept.
            HashSet<Transform> held = new HashSet<Transform>();

            foreach (Character c in cm.Characters.Values)
            {
                // Only non-AI characters with skill knowledge can hold Fal Rune summons.
                if (!c || c.IsAI || c.Inventory == null || !c.Inventory.SkillKnowledge)
                {
                    continue;
                }

                Item spell = c.Inventory.SkillKnowledge.GetItemFromItemID(FAL_RUNE_ID);
                if (!spell)
                {
                    continue;
                }

                foreach (Summon summon in spell.GetComponentsInChildren<Summon>(true))
                {
                    // Null while the summon has not produced anything.
                    Transform[] summoned = LastSummoned(summon);
                    if (summoned != null)
                    {
                        foreach (Transform t in summoned)
                        {
                            if (t)
                            {
                                held.Add(t);
                            }
                        }
                    }
                }
            }

            // `DestroyItem` only queues, so each trap is destroyed once per load.
            List<string> doomed = new List<string>();
            foreach (Item item in ItemManager.Instance.WorldItems.Values)
            {
                DeployableTrap trap = item as DeployableTrap;
                if (!trap)
                {
                    continue;
                }

                if (trap.ItemID != BASIC_ID && trap.ItemID != AMPLIFIED_ID)
                {
                    continue;
                }

                if (trap.IsActivatingAndPendingDestroy || held.Contains(trap.transform))
                {
                    continue;
                }

                // HashSet.Add returns false for a UID that an earlier sweep already queued.
                if (!_swept.Add(trap.UID))
                {
                    continue; // Already queued by an earlier sweep.
                }

                doomed.Add(trap.UID);
            }

            for (int i = 0; i < doomed.Count; i++)
            {
                ItemManager.Instance.DestroyItem(doomed[i]);
            }

            if (doomed.Count > 0)
            {
                RunicBarrierPlugin.Log.LogMessage(
                    "[RunicTrap] removed " + doomed.Count + " trap(s) left over from before the load.");
            }
        }
    }
}

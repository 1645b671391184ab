/*
 * Marks the blasts under the rune item's flash branch with RunicFlameMark, then reshapes each
 * marked shot. TryOnce retries Apply on each call until Apply succeeds, throws, or MAX_ATTEMPTS
 * calls have found nothing. After that, OnShoot shrinks a shot orb and records it, and repeated
 * Tick calls grow it back by elapsed Time.time; without Tick calls the orb stays small. Aim
 * redirects only marked shooters. All state is static and is never reset here, so once marking is
 * done or abandoned it stays that way for the rest of the run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunicBarrier
{
    // The rune's flash: its blasts are marked with RunicFlameMark once, each shot orb swells from
    // small to full size, and the flash is launched toward the caster's target.
    internal static class RunicFlameBlast
    {
        private const int RUNE_ITEM_ID = 8100210;
        private const string BRANCH = "RunicFlash";
        /// <summary>
        /// The fifteenth call that still finds nothing sets _gaveUp and logs the warning.
        /// </summary>
        private const int MAX_ATTEMPTS = 15;

        /// <summary>
        /// The orb starts at this share of its size and reaches full size after SWELL_SECONDS.
        /// </summary>
        private static readonly float SWELL_FROM = 0.2f;
        private static readonly float SWELL_SECONDS = 0.3f;
        /// <summary>
        /// A target closer to the launch point than this keeps the original direction.
        /// </summary>
        private static readonly float MIN_AIM_DISTANCE = 0.1f;
        /// <summary>
        /// Caps Aim's log to its first three redirects, counted across all casters.
        /// </summary>
        private const int LOG_LIMIT = 3;

        /// <summary>
        /// Set once Apply returns true; after that TryOnce returns at once.
        /// </summary>
        private static bool _done;
        private static int _attempts;
        /// <summary>
        /// Set after an exception or after MAX_ATTEMPTS, and never cleared.
        /// </summary>
        private static bool _gaveUp;
        private static int _aimLogged;
        /// <summary>
        /// Keeps Tick's error to a single log line.
        /// </summary>
        private static bool _tickFaultLogged;

        /// <summary>
        /// Full is the blast's localScale before its first shrink. Start is the Time.time of its
        /// latest shot.
        /// </summary>
        private class Swell
        {
            public Blast Blast;
            public Vector3 Full;
            public float Start;
        }

        // Keyed by the blast's instance id, so a blast shot again restarts its swell.
        private static readonly Dictionary<int, Swell> _swelling = new Dictionary<int, Swell>();
        /// <summary>
        /// Keys to drop are gathered here and removed after the loop, because removing from a
        /// Dictionary while enumerating it throws. The list is reused and cleared on each Tick.
        /// </summary>
        private static readonly List<int> _finished = new List<int>();

        internal static void TryOnce()
        {
            if (_done || _gaveUp)
            {
                return;
            }
            // Counted before Apply, so calls made before the prefab manager exists also use up
            // attempts.
            _attempts++;

            try
            {
                // Apply returns false when something it needs is not there yet, and the next call
                // tries again.
                _done = Apply();
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicLightning] flash marking threw: " + e);
                // Any exception ends retrying at once, without waiting for MAX_ATTEMPTS.
                _gaveUp = true;
                return;
            }

            if (!_done && _attempts >= MAX_ATTEMPTS)
            {
                _gaveUp = true;
                RunicBarrierPlugin.Log.LogWarning(
                    "[RunicLightning] flash marking gave up after " + _attempts
                    + " attempts - no '" + BRANCH + "' blast found on item " + RUNE_ITEM_ID
                    + ". The flash shoots without its swell and aim.");
            }
        }

        private static bool Apply()
        {
            if (ResourcesPrefabManager.Instance == null)
            {
                return false;
            }

            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(RUNE_ITEM_ID);
            if (!item)
            {
                return false;
            }

            Transform branch = item.transform.Find(BRANCH);
            if (!branch)
            {
                return false;
            }

            // includeInactive is true, so disabled shooters under the branch are marked too.
            ShootBlast[] shooters = branch.GetComponentsInChildren<ShootBlast>(true);
            if (shooters.Length == 0)
            {
                return false;
            }

            string report = "[RunicLightning] flash, " + shooters.Length + " blast(s) under '" + BRANCH + "'";
            for (int i = 0; i < shooters.Length; i++)
            {
                Blast blast = shooters[i].BaseBlast;
                report += "\n    [" + i + "] ";
                if (!blast)
                {
                    report += "no BaseBlast - left alone";
                }
                else if (blast.GetComponent<RunicFlameMark>())
                {
                    report += "'" + blast.name + "' already marked";
                }
                else
                {
                    // A blast that already carries the mark is skipped, so it never gets a second
                    // component.
                    blast.gameObject.AddComponent<RunicFlameMark>();
                    report += "'" + blast.name + "' marked: swells x" + SWELL_FROM.ToString("0.##")
                        + " -> x1 over " + SWELL_SECONDS.ToString("0.##") + " s, aims at the caster's target";
                }
            }

            RunicBarrierPlugin.Log.LogMessage(report);
            // Returns true once the branch has shooters, even if none had a BaseBlast, so that
            // case also ends retrying.
            return true;
        }

        // A marked blast was shot: its orb starts small and Tick grows it.
        internal static void OnShoot(Blast blast)
        {
            int id = blast.GetInstanceID();
            Swell swell;
            // A blast shot again mid-swell keeps the full size recorded the first time.
            if (!_swelling.TryGetValue(id, out swell))
            {
                swell = new Swell { Blast = blast, Full = blast.transform.localScale };
                _swelling[id] = swell;
            }
            // Reset on every shot, so a second shot restarts from SWELL_FROM. For example, a Full
            // of (2,2,2) becomes (0.4,0.4,0.4).
            swell.Start = Time.time;
            blast.transform.localScale = swell.Full * SWELL_FROM;
        }

        internal static void Tick()
        {
            if (_swelling.Count == 0)
            {
                return;
            }

            try
            {
                _finished.Clear();
                foreach (KeyValuePair<int, Swell> pair in _swelling)
                {
                    Swell s = pair.Value;
                    // Destroyed blasts are dropped.
                    if (!s.Blast)
                    {
                        _finished.Add(pair.Key);
                        continue;
                    }

                    // For example, with a shot at time 10.0 and a Tick at 10.15, t is 0.5 and the
                    // scale is Full * Lerp(0.2, 1, 0.5), which is Full * 0.6. From 10.3 on, t is
                    // at least 1, so the scale snaps to Full and the entry is dropped.
                    float t = (Time.time - s.Start) / SWELL_SECONDS;
                    if (t >= 1f)
                    {
                        s.Blast.transform.localScale = s.Full;
                        _finished.Add(pair.Key);
                        continue;
                    }
                    s.Blast.transform.localScale = s.Full * Mathf.Lerp(SWELL_FROM, 1f, t);
                }
                for (int i = 0; i < _finished.Count; i++)
                {
                    _swelling.Remove(_finished[i]);
                }
            }
            catch (Exception e)
            {
                // Dropped so a broken entry is not retried every frame.
                _swelling.Clear();
                if (!_tickFaultLogged)
                {
                    _tickFaultLogged = true;
                    RunicBarrierPlugin.Log.LogError("[RunicLightning] orb swell tick threw (logged once): " + e);
                }
            }
        }

        // A marked shooter launches from position toward the caster's target, when there is one.
        // Every other shooter keeps its direction.
        internal static void Aim(Shooter shooter, Character caster, Vector3 position, ref Vector3 direction)
        {
            ShootBlast flash = shooter as ShootBlast;
            // A null shooter, a shooter that is not a ShootBlast, or one whose blast is unmarked
            // leaves direction untouched.
            if (!flash || !flash.BaseBlast || !flash.BaseBlast.GetComponent<RunicFlameMark>())
            {
                return;
            }

            // With no caster or no targeting system there is no target, and the direction stays as
            // it is.
            Character target = caster && caster.TargetingSystem != null ? caster.TargetingSystem.LockedCharacter : null;
            if (!target || target == caster)
            {
                return;
            }

            Vector3 to = target.CenterPosition - position;
            // For example, a target 0.05 m away keeps the original direction; normalizing a
            // near-zero vector would give no usable aim.
            if (to.magnitude < MIN_AIM_DISTANCE)
            {
                return;
            }

            // Written back through the ref parameter as a unit vector, replacing the caller's
            // direction.
            direction = to.normalized;
            if (_aimLogged < LOG_LIMIT)
            {
                // Incremented before logging, so the messages read 1/3, 2/3 and 3/3.
                _aimLogged++;
                RunicBarrierPlugin.Log.LogMessage("[RunicLightning] (" + _aimLogged + "/" + LOG_LIMIT + ") "
                    + caster.Name + "'s flash aimed at " + target.Name + ", " + to.magnitude.ToString("F1") + " m away");
            }
        }
    }
}

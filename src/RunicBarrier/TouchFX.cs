using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunicBarrier
{
    /// <summary>
    /// Rewrites the FX prefabs of the Runic Touch statuses in place, so their particles stay on
    /// the wearer they touch instead of being left in the world. Every instance spawned afterwards
    /// inherits the change, so each status is rewritten once and then skipped.
    /// </summary>
    internal static class TouchFX
    {
        private const ParticleSystemSimulationSpace SPACE = ParticleSystemSimulationSpace.Local;
        private const int MAX_ATTEMPTS = 15;
        private static readonly string[] Statuses = { "RunicTouch", "RunicTouchAmplified" };
        private static readonly HashSet<string> _rewritten = new HashSet<string>();

        private static bool _done;
        private static int _attempts;
        private static bool _gaveUp;
        private static string _report = "";

        /// <summary>
        /// VFXTrim's rules: called until every status resolves; stops for good after a full
        /// success, after any exception, or after MAX_ATTEMPTS calls that left a status unresolved.
        /// </summary>
        internal static void TryOnce()
        {
            if (_done || _gaveUp)
            {
                return;
            }
            _attempts++;

            try
            {
                _done = DoStatuses();
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[TouchFX] threw: " + e);
                _gaveUp = true;
                return;
            }

            if (!_done && _attempts >= MAX_ATTEMPTS)
            {
                _gaveUp = true;
                RunicBarrierPlugin.Log.LogWarning("[TouchFX] gave up after " + _attempts
                    + " attempts - a Runic Touch status never resolved; its FX keeps the prefab's space." + _report);
            }
        }

        private static bool DoStatuses()
        {
            if (ResourcesPrefabManager.Instance == null)
            {
                return false;
            }
            bool all = true;
            for (int i = 0; i < Statuses.Length; i++)
            {
                if (_rewritten.Contains(Statuses[i]))
                {
                    continue;
                }
                Transform root = VFXTrim.ResolveFX(Statuses[i], ref all);
                if (root)
                {
                    _report += "\n    status '" + Statuses[i] + "': root '" + root.name + "'" + SpeedFX.SetSpace(root, SPACE);
                    _rewritten.Add(Statuses[i]);
                }
            }
            if (all)
            {
                RunicBarrierPlugin.Log.LogMessage("[TouchFX] touch fx, particles in " + SPACE + " space:"
                    + (_report.Length > 0 ? _report : " no status had an FX prefab"));
            }
            return all;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunicBarrier
{
    /// <summary>
    /// Rewrites the FX prefabs of the Runic Stealth statuses in place, so they do not give the
    /// wearer away: their lights are switched off and their particles thinned. Every instance
    /// spawned afterwards inherits the change, so each status is rewritten once and then skipped.
    /// </summary>
    internal static class StealthFX
    {
        private static readonly float DENSITY = 0.5f; // rateOverTimeMultiplier and burst counts *
        private const int MAX_ATTEMPTS = 15;
        private static readonly string[] Statuses = { "RunicStealth", "RunicStealthAmplified" };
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
                RunicBarrierPlugin.Log.LogError("[StealthFX] threw: " + e);
                _gaveUp = true;
                return;
            }

            if (!_done && _attempts >= MAX_ATTEMPTS)
            {
                _gaveUp = true;
                RunicBarrierPlugin.Log.LogWarning("[StealthFX] gave up after " + _attempts
                    + " attempts - a Runic Stealth status never resolved; its FX still glows." + _report);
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
                    _report += "\n    status '" + Statuses[i] + "': root '" + root.name + "'" + Quiet(root);
                    _rewritten.Add(Statuses[i]);
                }
            }
            if (all)
            {
                RunicBarrierPlugin.Log.LogMessage("[StealthFX] stealth fx, lights off, density x" + DENSITY.ToString("0.##") + ":"
                    + (_report.Length > 0 ? _report : " no status had an FX prefab"));
            }
            return all;
        }

        private static string Quiet(Transform root)
        {
            string s = "";
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
                s += "\n        light '" + light.name + "' OFF";
            }
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                s += "\n        " + ps.name + VFXTrim.ThinEmission(ps, DENSITY);
            }
            return s.Length > 0 ? s : "\n        no light or particle system - nothing to quiet";
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunicBarrier
{
    /// <summary>
    /// Rewrites the FX prefabs of the Runic Speed statuses in place, so their particles are left
    /// behind in the world as the runner moves: a trail. Every instance spawned afterwards inherits
    /// the change, so each status is rewritten once and then skipped.
    /// </summary>
    internal static class SpeedFX
    {
        private const ParticleSystemSimulationSpace SPACE = ParticleSystemSimulationSpace.World;
        private const int MAX_ATTEMPTS = 15;
        private static readonly string[] Statuses = { RunicSpeed.BASIC, RunicSpeed.AMPLIFIED };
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
                RunicBarrierPlugin.Log.LogError("[SpeedFX] threw: " + e);
                _gaveUp = true;
                return;
            }

            if (!_done && _attempts >= MAX_ATTEMPTS)
            {
                _gaveUp = true;
                RunicBarrierPlugin.Log.LogWarning("[SpeedFX] gave up after " + _attempts
                    + " attempts - a Runic Speed status never resolved; its FX keeps the prefab's space." + _report);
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
                // A missing status clears all; one with no FXPrefab is logged there and does not
                // block.
                Transform root = VFXTrim.ResolveFX(Statuses[i], ref all);
                if (root)
                {
                    _report += "\n    status '" + Statuses[i] + "': root '" + root.name + "'" + SetSpace(root, SPACE);
                    _rewritten.Add(Statuses[i]);
                }
            }
            if (all)
            {
                RunicBarrierPlugin.Log.LogMessage("[SpeedFX] speed fx, particles in " + SPACE + " space:"
                    + (_report.Length > 0 ? _report : " no status had an FX prefab"));
            }
            return all;
        }

        // Every particle system under root, inactive ones included, simulated in space. Shared
        // with TouchFX.
        internal static string SetSpace(Transform root, ParticleSystemSimulationSpace space)
        {
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0)
            {
                return "\n        no particle system - nothing to change";
            }
            string s = "";
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem.MainModule main = systems[i].main;
                ParticleSystemSimulationSpace was = main.simulationSpace;
                main.simulationSpace = space;
                s += "\n        " + systems[i].name + " space " + was + " -> " + main.simulationSpace;
            }
            return s;
        }
    }
}

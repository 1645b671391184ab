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
        private static readonly StatusFXRewrite Setup = new StatusFXRewrite("SpeedFX",
            new[] { RunicSpeed.BASIC, RunicSpeed.AMPLIFIED }, root => SetSpace(root, SPACE),
            "speed fx, particles in " + SPACE + " space:",
            "a Runic Speed status never resolved; its FX keeps the prefab's space.");

        internal static void TryOnce()
        {
            Setup.TryOnce();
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

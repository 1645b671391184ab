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
        private static readonly StatusFXRewrite Setup = new StatusFXRewrite("TouchFX",
            new[] { "RunicTouch", "RunicTouchAmplified" }, root => SpeedFX.SetSpace(root, SPACE),
            "touch fx, particles in " + SPACE + " space:",
            "a Runic Touch status never resolved; its FX keeps the prefab's space.");

        internal static void TryOnce()
        {
            Setup.TryOnce();
        }
    }
}

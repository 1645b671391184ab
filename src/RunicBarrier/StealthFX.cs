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
        private static readonly StatusFXRewrite Setup = new StatusFXRewrite("StealthFX",
            new[] { "RunicStealth", "RunicStealthAmplified" }, Quiet,
            "stealth fx, lights off, density x" + DENSITY.ToString("0.##") + ":",
            "a Runic Stealth status never resolved; its FX still glows.");

        internal static void TryOnce()
        {
            Setup.TryOnce();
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

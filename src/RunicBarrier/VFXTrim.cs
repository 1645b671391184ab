/*
 * Edits the particle effects of three status-effect prefabs once they can be loaded, retrying on
 * each TryOnce call until every status resolves or fifteen attempts pass. DoStatuses looks each
 * status up through ResolveFX. It sends the two barrier statuses through Trim and the overcharge
 * status through TrimFlare, and records each in _trimmed so a later retry never edits it a second
 * time. Both trims hide the root renderer, deactivate or retune named child particle systems and
 * capture the Ember child's start colour. That colour tints a rune particle system that CloneRunes
 * copies out of a SideLoader VFX prefab. Each trim builds one log message, formatted with the
 * Curve, Describe, Hex and VerticalExtent helpers.
 */
using System;
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace RunicBarrier
{
    internal static class VFXTrim
    {
        // ------------------------------------------------ flare -------
        private const string FLARE_STREAKS = "Cyl";
        /// <summary>
        /// Name given to the cloned rune child under the flare root; AttachFlareRunes looks for it
        /// so it never attaches a second copy.
        /// </summary>
        private const string FLARE_RUNE_NAME = "RunicOverchargeRunes";
        /// <summary>
        /// Statuses handled by TrimFlare rather than Trim; they share _trimmed with Statuses, so an
        /// identifier must appear in only one list or the later loop skips it.
        /// </summary>
        private static readonly string[] FlareStatuses = { "RunicOvercharge" };
        /// <summary>
        /// Direct children of the flare root whose names match an entry here, ignoring case, are
        /// kept and repositioned; every other direct child is deactivated.
        /// </summary>
        private static readonly string[] FlareKeep = { "Cyl" };
        private static readonly float FLARE_STREAK_DENSITY = 0.4f; // rateOverTimeMultiplier and burst counts *
        private static readonly bool FLARE_RUNES_ENABLED = true;
        /// <summary>
        /// Particles in the single burst the flare runes emit at time zero; it is cast to short for
        /// the Burst constructor, so it must stay within short range.
        /// </summary>
        private static readonly int FLARE_RUNE_COUNT = 24;
        private static readonly float FLARE_RUNE_LIFETIME = 0.8f;
        private static readonly float FLARE_HEIGHT = 0f;  // local offset
        private static readonly float FLARE_DELAY = 0f;   // seconds

        // ------------------------------------------------ self --------
        private static readonly string[] AuraDrop = { "SphereSmoke", "Cyl" };
        /// <summary>
        /// Matched exactly and case-sensitively in both trims: Trim retunes this child as the
        /// lingering aura, while TrimFlare reads its colour and then deactivates it.
        /// </summary>
        private static readonly string AURA_KEEP = "Ember";
        private static readonly bool LOOP_AURA = true;
        private static readonly float AURA_RATE_SCALE = 0.2f; // rateOverTimeMultiplier *
        private static readonly float AURA_BURST_SCALE = 0.1f; // burst count *
        private static readonly float AURA_CYCLE_SECONDS = 3f; // duration
        /// <summary>
        /// ScaleBursts overwrites each burst's probability with this value rather than scaling the
        /// existing one.
        /// </summary>
        private static readonly float AURA_BURST_PROBABILITY = 0.6f; // per burst
        private static readonly bool AURA_LOCAL_SPACE = false;

        // ------------------------------------------------ cast ---------
        private const SL_PlayVFX.VFXPrefabs RUNE_SOURCE = SL_PlayVFX.VFXPrefabs.Area_Amplified;
        /// <summary>
        /// Path under the RUNE_SOURCE prefab, resolved with Transform.Find, to the particle system
        /// that both rune clones copy.
        /// </summary>
        private static readonly string RUNE_CHILD = "Cloud/Runes";
        private static readonly string RUNE_NAME = "RunicBarrierRunes";
        private static readonly bool RUNES_ENABLED = true;
        private static readonly float RUNE_HEIGHT = -0.18f;       // local offset
        private static readonly float RUNE_RATE = 3f;             // rateOverTime
        private static readonly float RUNE_LIFETIME = 2f;
        private static readonly bool RUNE_LOCAL_SPACE = true;
        /// <summary>
        /// AttachRunes only touches startSize when this differs from 1 by more than 0.001.
        /// </summary>
        private static readonly float RUNE_SIZE_SCALE = 1f;       // startSize *

        // ------------------------------------------------ plumbing -----
        private const int MAX_ATTEMPTS = 15;
        /// <summary>
        /// Statuses routed through Trim.
        /// </summary>
        private static readonly string[] Statuses = { "RunicBarrier", "RunicBarrierAmplified" };
        /// <summary>
        /// Identifiers already edited. The edits multiply emission rates and burst counts on the
        /// status's FX prefab, so editing one twice would compound them, for example a 0.2 rate
        /// scale applied twice gives 0.04.
        /// </summary>
        private static readonly HashSet<string> _trimmed = new HashSet<string>();

        /// <summary>
        /// Retry state kept across TryOnce calls: _statusesDone is set once DoStatuses reports
        /// every status found, and _gaveUp is set after an exception or MAX_ATTEMPTS. Either one
        /// stops all further work.
        /// </summary>
        private static bool _statusesDone;
        private static int _attempts;
        private static bool _gaveUp;

        /// <summary>
        /// Meant to be called repeatedly. Each call that reaches DoStatuses counts as one attempt.
        /// Statuses edited on earlier calls stay recorded in _trimmed, so a later call only handles
        /// the ones still missing.
        /// </summary>
        internal static void TryOnce()
        {
            if (_gaveUp || _statusesDone)
            {
                return;
            }
            _attempts++;

            // An exception sets _gaveUp, so no later call retries, not even for statuses that were
            // not yet edited.
            try
            {
                _statusesDone = DoStatuses();
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicBarrier] vfx trim threw: " + e);
                _gaveUp = true;
                return;
            }

            if (_statusesDone)
            {
                return;
            }
            // Reached only while some status prefab is still missing; with MAX_ATTEMPTS at 15, the
            // fifteenth unsuccessful call is the last.
            if (_attempts >= MAX_ATTEMPTS)
            {
                _gaveUp = true;
                RunicBarrierPlugin.Log.LogWarning("[RunicBarrier] vfx trim gave up after " + _attempts + " attempts"
                    + " - a status never resolved. An untrimmed copy still carries the dome.");
            }
        }

        /// <summary>
        /// Returns true only when every listed status was found as a prefab. Before
        /// ResourcesPrefabManager exists it returns false without looking anything up, so that call
        /// still counts as an attempt.
        /// </summary>
        private static bool DoStatuses()
        {
            if (ResourcesPrefabManager.Instance == null)
            {
                return false;
            }
            bool all = true;
            for (int i = 0; i < Statuses.Length; i++)
            {
                if (_trimmed.Contains(Statuses[i]))
                {
                    continue;
                }
                // ResolveFX clears all only when the status prefab itself is missing. A status
                // whose FXPrefab is missing yields null without clearing it, so that status is
                // never trimmed yet does not hold up completion.
                Transform root = ResolveFX(Statuses[i], ref all);
                if (root)
                {
                    Trim("status '" + Statuses[i] + "'", root);
                    // Recorded only after Trim returns, so a status whose trim throws is not
                    // marked.
                    _trimmed.Add(Statuses[i]);
                }
            }
            for (int i = 0; i < FlareStatuses.Length; i++)
            {
                if (_trimmed.Contains(FlareStatuses[i]))
                {
                    continue;
                }
                Transform root = ResolveFX(FlareStatuses[i], ref all);
                if (root)
                {
                    TrimFlare("status '" + FlareStatuses[i] + "'", root);
                    _trimmed.Add(FlareStatuses[i]);
                }
            }
            return all;
        }

        /// <summary>
        /// Looks the status up by identifier and returns its FX prefab transform, or null. Callers
        /// must first make sure ResourcesPrefabManager.Instance is not null, as DoStatuses does.
        /// </summary>
        internal static Transform ResolveFX(string identifier, ref bool all)
        {
            StatusEffect se = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
            if (se == null)
            {
                all = false;
                return null;
            }
            // Unity's bool test on a Transform is false for both a null reference and a destroyed
            // object.
            if (!se.FXPrefab)
            {
                RunicBarrierPlugin.Log.LogMessage("[RunicBarrier] vfx trim, status '" + identifier
                    + "': FXPrefab is NULL, FxInstantiation=" + se.FxInstantiation
                    + " - the XML's VFXPrefab did not resolve to a prefab.");
                return null;
            }
            return se.FXPrefab;
        }

        // --------------------------------------------------- flare -----

        private static void TrimFlare(string label, Transform root)
        {
            // Builds one multi-line log message as the trim proceeds and logs it once at the end.
            string line = "[RunicBarrier] flare trim, " + label + ": root '" + root.name + "'";

            // Disabling only the root's renderer hides the particles the root system draws itself,
            // while its children keep rendering.
            ParticleSystemRenderer rend = root.GetComponent<ParticleSystemRenderer>();
            if (rend)
            {
                rend.enabled = false;
                line += "\n    <root> dome renderer DISABLED";
            }
            else
            {
                line += "\n    <root> NO ParticleSystemRenderer - the dome is still rendering.";
            }

            int kept = 0;
            ParticleSystem streaks = null;
            // Defaults to white; haveColour records whether an Ember child actually supplied a
            // colour, and only then is the colour applied to the runes.
            ParticleSystem.MinMaxGradient emberColour = new ParticleSystem.MinMaxGradient(Color.white);
            bool haveColour = false;

            // One level, not GetComponentsInChildren
            for (int i = 0; i < root.childCount; i++)
            {
                Transform t = root.GetChild(i);
                // Matches ignores case, but the streak check below compares exactly. A child named
                // 'cyl' would be kept and repositioned but neither thinned nor used as the rune
                // template.
                if (Matches(t.name, FlareKeep))
                {
                    kept++;
                    if (t.name == FLARE_STREAKS)
                    {
                        streaks = t.GetComponent<ParticleSystem>();
                    }
                    // The old height is kept only for the log line.
                    float y = t.localPosition.y;
                    // Only y changes; the x and z of the local position stay as they were.
                    t.localPosition = new Vector3(t.localPosition.x, FLARE_HEIGHT, t.localPosition.z);
                    string delay = "";
                    ParticleSystem ps = t.GetComponent<ParticleSystem>();
                    if (ps)
                    {
                        ParticleSystem.MainModule main = ps.main;
                        float before = main.startDelay.constantMax;
                        // Assigning a float makes startDelay a constant, replacing any random
                        // range; constantMax is read before and after only for the log.
                        main.startDelay = FLARE_DELAY;
                        delay = ", delay " + before.ToString("F2") + " -> " + main.startDelay.constantMax.ToString("F2");
                    }
                    line += "\n    " + t.name + " KEPT" + (t.gameObject.activeSelf ? "" : " [INACTIVE in the prefab]")
                        + ", y " + y.ToString("F2") + " -> " + t.localPosition.y.ToString("F2") + delay;
                    if (t.name == FLARE_STREAKS && ps)
                    {
                        line += ThinEmission(ps, FLARE_STREAK_DENSITY);
                    }
                }
                else
                {
                    // Ember is still deactivated below; only its start colour is kept for the
                    // runes, so it must be read first.
                    if (t.name == AURA_KEEP)
                    {
                        ParticleSystem aura = t.GetComponent<ParticleSystem>();
                        if (aura)
                        {
                            emberColour = aura.main.startColor;
                            haveColour = true;
                        }
                    }
                    t.gameObject.SetActive(false);
                    line += "\n    " + t.name + " DROPPED";
                }
            }
            // This counts kept children, not distinct names, so two children matching the same
            // keep name would also satisfy it.
            if (kept < FlareKeep.Length)
            {
                line += "\n    only " + kept + " of " + FlareKeep.Length
                    + " flare pieces found - the prefab is not what the 0.9.20 map describes.";
            }

            if (FLARE_RUNES_ENABLED)
            {
                line += AttachFlareRunes(root, streaks, haveColour, emberColour);
            }

            RunicBarrierPlugin.Log.LogMessage(line);
        }

        /// <summary>
        /// Multiplies the continuous rate and every burst's count by scale and returns log text.
        /// Example at 0.4: a rate of 50 becomes 20, and a burst of 30 becomes 12. Burst is a
        /// struct, so each edited copy must be written back with SetBurst.
        /// </summary>
        internal static string ThinEmission(ParticleSystem ps, float scale)
        {
            ParticleSystem.EmissionModule em = ps.emission;
            float rate = em.rateOverTimeMultiplier;
            em.rateOverTimeMultiplier = rate * scale;
            string s = "\n        density x" + scale.ToString("0.##")
                + ": rate " + rate.ToString("F1") + " -> " + em.rateOverTimeMultiplier.ToString("F1")
                + ", max=" + ps.main.maxParticles;

            int count = em.burstCount;
            if (count <= 0)
            {
                return s + ", no bursts";
            }
            ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[count];
            em.GetBursts(bursts);
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Burst b = bursts[i];
                // Both ends are scaled so that Constant and TwoConstants counts shrink alike; in a
                // curve mode these constants do not drive the count, and the logged mode shows
                // such a burst.
                ParticleSystem.MinMaxCurve c = b.count;
                float was = c.constantMax;
                c.constantMin *= scale;
                c.constantMax *= scale;
                b.count = c;
                em.SetBurst(i, b);
                s += "\n        burst " + i + ": count " + was.ToString("F1") + " -> " + c.constantMax.ToString("F1")
                    + " mode=" + c.mode + ", time=" + b.time.ToString("F2");
            }
            return s;
        }

        /// <summary>
        /// Adds a one-shot rune particle system to the flare root. It takes the streaks' spawn
        /// shape, speed and transform and is tinted with the captured Ember colour. Returns the log
        /// text; each early return leaves the prefab unchanged.
        /// </summary>
        private static string AttachFlareRunes(Transform root, ParticleSystem streaks,
            bool haveColour, ParticleSystem.MinMaxGradient emberColour)
        {
            // Transform.Find with a plain name checks only direct children, which is where
            // CloneRunes parents the clone, so a repeated call adds no second system.
            if (root.Find(FLARE_RUNE_NAME))
            {
                return "\n    " + FLARE_RUNE_NAME + " already present, not attached twice";
            }
            if (!streaks)
            {
                return "\n    flare runes NOT attached: no '" + FLARE_STREAKS + "' to copy from";
            }

            string why;
            ParticleSystem runes = CloneRunes(root, FLARE_RUNE_NAME, FLARE_HEIGHT, out why);
            if (!runes)
            {
                return "\n    flare runes NOT attached: " + why;
            }

            // match the streaks' own rotation and scale
            runes.transform.localRotation = streaks.transform.localRotation;
            // CloneRunes reset rotation and scale to identity and one; the streaks' values replace
            // both here, while the position keeps FLARE_HEIGHT.
            runes.transform.localScale = streaks.transform.localScale;

            // In Unity these module structs are views onto the particle systems, so assigning
            // through the local copies changes the systems themselves.
            ParticleSystem.MainModule main = runes.main;
            ParticleSystem.MainModule sm = streaks.main;
            ParticleSystem.EmissionModule em = runes.emission;

            string ls;
            if (haveColour)
            {
                main.startColor = emberColour;
                ls = "startColor -> the aura's " + Describe(emberColour);
            }
            else
            {
                ls = "startColor LEFT GREEN - Ember's colour was not captured";
            }
            // With looping off and FLARE_DELAY at zero, the burst below plays once as soon as the
            // FX starts.
            main.loop = false;
            main.startDelay = FLARE_DELAY;
            main.startLifetime = FLARE_RUNE_LIFETIME;
            // Speed, simulation space and scaling mode follow the streaks so the runes move with
            // them.
            main.startSpeed = sm.startSpeed;
            main.simulationSpace = sm.simulationSpace;
            main.scalingMode = sm.scalingMode;
            // one burst of FLARE_RUNE_COUNT, no continuous rate
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // SetBursts replaces every burst the clone came with by one burst of FLARE_RUNE_COUNT
            // at time 0.
            em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)FLARE_RUNE_COUNT) });

            // the streaks' shape, copied field by field
            ParticleSystem.ShapeModule sp = streaks.shape;
            ParticleSystem.ShapeModule rs = runes.shape;
            rs.enabled = sp.enabled;
            rs.shapeType = sp.shapeType;
            rs.radius = sp.radius;
            rs.radiusThickness = sp.radiusThickness;
            rs.angle = sp.angle;
            rs.arc = sp.arc;
            rs.length = sp.length;
            rs.mesh = sp.mesh;
            rs.meshShapeType = sp.meshShapeType;
            rs.position = sp.position;
            rs.rotation = sp.rotation;
            rs.scale = sp.scale;
            rs.alignToDirection = sp.alignToDirection;
            rs.randomDirectionAmount = sp.randomDirectionAmount;
            rs.sphericalDirectionAmount = sp.sphericalDirectionAmount;

            return "\n    " + FLARE_RUNE_NAME + " ATTACHED from " + RUNE_SOURCE
                + "/Cloud/Runes\n        " + ls
                + "\n        burst " + FLARE_RUNE_COUNT + " once, loop=" + main.loop
                + ", space=" + main.simulationSpace + ", lifetime=" + main.startLifetime.constant.ToString("F2")
                + ", speed " + Curve(main.startSpeed) + " (from " + FLARE_STREAKS + "), startSize=" + main.startSize.constant.ToString("F2")
                + ", height=" + FLARE_HEIGHT.ToString("F2")
                + "\n        " + FLARE_STREAKS + " transform: rot=" + streaks.transform.localEulerAngles.ToString("F0")
                + " scale=" + streaks.transform.localScale.ToString("F2")
                + VerticalExtent(runes);
        }

        /// <summary>
        /// Copies the RUNE_CHILD particle system out of SideLoader's RUNE_SOURCE prefab. The copy
        /// is parented to root under the given name at (0, height, 0), with identity rotation and
        /// unit scale, and its ParticleSystem is returned. On failure it returns null and sets why
        /// to the reason.
        /// </summary>
        private static ParticleSystem CloneRunes(Transform root, string name, float height, out string why)
        {
            why = null;
            GameObject src;
            try
            {
                // A lookup that throws is treated the same as one that returns null.
                src = SL_PlayVFX.GetVfxSystem(RUNE_SOURCE);
            }
            catch (Exception)
            {
                src = null;
            }
            if (src == null)
            {
                why = RUNE_SOURCE + " is not in SideLoader's cache";
                return null;
            }

            Transform child = src.transform.Find(RUNE_CHILD);
            if (!child)
            {
                why = "no '" + RUNE_CHILD + "' under " + RUNE_SOURCE;
                return null;
            }
            if (!child.GetComponent<ParticleSystem>())
            {
                why = "'" + RUNE_CHILD + "' has no ParticleSystem";
                return null;
            }

            // Only the child is instantiated, not the whole source prefab, so the source itself is
            // not modified.
            GameObject go = UnityEngine.Object.Instantiate(child.gameObject);
            go.name = name;
            // Passing false keeps local rather than world values, so the local transform set next
            // is relative to root.
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Instantiate copies the source's active state, so the clone is activated explicitly
            // in case the source child was inactive.
            go.SetActive(true);
            return go.GetComponent<ParticleSystem>();
        }

        // --------------------------------------------------- self ------

        private static void Trim(string label, Transform root)
        {
            // Unlike TrimFlare, this walks every descendant rather than only direct children, and
            // it leaves unlisted objects as they are.
            string line = "[RunicBarrier] vfx trim, " + label + ": root '" + root.name + "'";

            // Filled from the Ember child's startColor; haveHalo tells AttachRunes whether to
            // apply it.
            ParticleSystem.MinMaxGradient haloStart = new ParticleSystem.MinMaxGradient(Color.white);
            bool haveHalo = false;

            ParticleSystemRenderer rend = root.GetComponent<ParticleSystemRenderer>();
            if (rend)
            {
                rend.enabled = false;
                line += "\n    <root> dome renderer DISABLED (was "
                    + ((rend.sharedMaterial && rend.sharedMaterial.shader) ? rend.sharedMaterial.shader.name : "no shader") + ")";
            }
            else
            {
                line += "\n    <root> NO ParticleSystemRenderer - the dome was not where the 0.9.20 map put it, so it is still rendering.";
            }

            // GetComponentsInChildren(true) includes inactive objects and the root itself, hence
            // the skip below. It returns an array, so deactivating objects during the loop does
            // not disturb it. Children of a dropped object are still visited and logged.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!t || t == root)
                {
                    continue;
                }
                // AuraDrop is matched ignoring case, so a matching name anywhere in the tree is
                // dropped.
                if (Matches(t.name, AuraDrop))
                {
                    t.gameObject.SetActive(false);
                    line += "\n    " + t.name + " DROPPED (flare; the burst already plays it)";
                    continue;
                }
                // Case-sensitive; if Ember has no ParticleSystem it falls through and is logged as
                // kept unchanged.
                if (t.name == AURA_KEEP)
                {
                    ParticleSystem col = t.GetComponent<ParticleSystem>();
                    if (col)
                    {
                        ParticleSystem.MainModule main = col.main;
                        if (LOOP_AURA)
                        {
                            main.loop = true;
                        }
                        float wasDuration = main.duration;
                        // A non-positive AURA_CYCLE_SECONDS leaves the prefab's own duration.
                        if (AURA_CYCLE_SECONDS > 0f)
                        {
                            main.duration = AURA_CYCLE_SECONDS;
                        }
                        if (AURA_LOCAL_SPACE)
                        {
                            main.simulationSpace = ParticleSystemSimulationSpace.Local;
                        }
                        ParticleSystem.EmissionModule em = col.emission;
                        // Example: a rate of 40 becomes 8 at 0.2; with a lifetime of 1.5, the log
                        // estimates 8 × 1.5 = 12 particles alive at once.
                        float rate = em.rateOverTimeMultiplier;
                        em.rateOverTimeMultiplier = rate * AURA_RATE_SCALE;
                        line += "\n    " + t.name + " KEPT, loop=" + main.loop
                            + ", space=" + main.simulationSpace + ", rate " + rate.ToString("F1") + " -> " + em.rateOverTimeMultiplier.ToString("F1")
                            + " (x" + AURA_RATE_SCALE.ToString("0.##") + "), lifetime=" + main.startLifetime.constant.ToString("F2")
                            + " -> about " + (em.rateOverTimeMultiplier * main.startLifetime.constant).ToString("F0")
                            + " in the air, max=" + main.maxParticles + ", cycle " + wasDuration.ToString("F2") + " -> " + main.duration.ToString("F2") + "s between swells"
                            + ", bursts=" + em.burstCount;
                        // Bursts are scaled after the line above is built, which reports only how
                        // many bursts there are.
                        line += ScaleBursts(em);
                        // If several descendants are named Ember, the last one visited supplies
                        // the colour.
                        haloStart = main.startColor;
                        haveHalo = true;
                        continue;
                    }
                }
                line += "\n    " + t.name + " kept as is" + (t.gameObject.activeSelf ? "" : " [INACTIVE]");
            }

            if (RUNES_ENABLED)
            {
                line += AttachRunes(root, haveHalo, haloStart);
            }

            RunicBarrierPlugin.Log.LogMessage(line);
        }

        // ------------------------------------------------ runes -------------

        // The barrier's runes, cloned from RUNE_SOURCE, tinted with the aura's
        // colour and looping at a steady rate
        private static string AttachRunes(Transform root, bool haveColour, ParticleSystem.MinMaxGradient emberColour)
        {
            // Returns log text; if a clone with RUNE_NAME is already under root, nothing changes.
            if (root.Find(RUNE_NAME))
            {
                return "\n    " + RUNE_NAME + " already present, not attached twice";
            }

            string why;
            // Unlike the flare runes, no transform is copied from another child, so the clone
            // keeps the identity rotation and unit scale that CloneRunes set.
            ParticleSystem src = CloneRunes(root, RUNE_NAME, RUNE_HEIGHT, out why);
            if (!src)
            {
                return "\n    runes NOT attached: " + why;
            }

            ParticleSystem.MainModule main = src.main;
            ParticleSystem.EmissionModule em = src.emission;

            string ls;
            if (haveColour)
            {
                main.startColor = emberColour;
                ls = "startColor -> the aura's " + Describe(emberColour);
            }
            else
            {
                ls = "startColor LEFT GREEN - Ember's colour was not captured";
            }

            main.loop = true;
            main.startLifetime = RUNE_LIFETIME;
            if (RUNE_LOCAL_SPACE)
            {
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
            }
            // Compared with a tolerance rather than with !=; the scaled value comes from
            // startSize.constant, so the result is always a constant size.
            if (Math.Abs(RUNE_SIZE_SCALE - 1f) > 0.001f)
            {
                main.startSize = main.startSize.constant * RUNE_SIZE_SCALE;
            }

            // Continuous emission only; setting burstCount to 0 removes the source's bursts. At 3
            // per second with a 2-second lifetime, about 6 runes are alive at once, the figure the
            // log prints.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(RUNE_RATE);
            em.burstCount = 0;

            // Force over lifetime is switched off; velocity over lifetime is left as cloned and
            // only reported by VerticalExtent.
            ParticleSystem.ForceOverLifetimeModule force = src.forceOverLifetime;
            force.enabled = false;

            return "\n    " + RUNE_NAME + " ATTACHED from " + RUNE_SOURCE
                + "/Cloud/Runes\n        " + ls
                + "\n        loop=" + main.loop
                + ", space=" + main.simulationSpace + ", rate=" + em.rateOverTimeMultiplier.ToString("F1")
                + ", lifetime=" + main.startLifetime.constant.ToString("F2") + " -> about " + (RUNE_RATE * RUNE_LIFETIME).ToString("F0") + " in the air"
                + ", startSize=" + main.startSize.constant.ToString("F2") + ", bursts=" + em.burstCount
                + ", height=" + RUNE_HEIGHT.ToString("F2")
                + VerticalExtent(src);
        }

        // One line on a clone's shape and whether velocityOverLifetime or
        // forceOverLifetime moves its particles
        private static string VerticalExtent(ParticleSystem ps)
        {
            ParticleSystem.ShapeModule sm = ps.shape;
            ParticleSystem.VelocityOverLifetimeModule vm = ps.velocityOverLifetime;
            ParticleSystem.ForceOverLifetimeModule fm = ps.forceOverLifetime;
            string s = "\n        shape: " + (sm.enabled ? sm.shapeType + " scale=" + sm.scale.ToString("F2") + " pos=" + sm.position.ToString("F2") + " radius=" + sm.radius.ToString("F2") + " thickness=" + sm.radiusThickness.ToString("F2") : "disabled");
            // Only the y component of each drift module is reported.
            s += "\n        drift: velocityOverLifetime=" + (vm.enabled ? "ON y " + Curve(vm.y) + " space=" + vm.space : "off")
                + ", forceOverLifetime=" + (fm.enabled ? "ON y " + Curve(fm.y) : "off");
            return s;
        }

        // --- MinMaxCurve summarisers -----------------------------------------
        private static string Curve(ParticleSystem.MinMaxCurve c)
        {
            // Reports the numbers that drive the curve in its mode; the curve modes show only the
            // multiplier, plus the key count when a curve is present.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return c.constant.ToString("F2") + " (Constant)";
                case ParticleSystemCurveMode.TwoConstants:
                    return c.constantMin.ToString("F2") + ".." + c.constantMax.ToString("F2") + " (TwoConstants)";
                case ParticleSystemCurveMode.Curve:
                    return "CURVE x" + c.curveMultiplier.ToString("F2") + (c.curve == null ? "" : " (" + c.curve.keys.Length + " keys)");
                case ParticleSystemCurveMode.TwoCurves:
                    return "TWO CURVES x" + c.curveMultiplier.ToString("F2");
                default:
                    return c.mode.ToString();
            }
        }

        // startColor as a colour: the #RRGGBB and the gradient facts next to it
        private static string Describe(ParticleSystem.MinMaxGradient g)
        {
            // Only the Color and TwoColors modes yield hex values; Gradient mode reports its
            // colour key count, and any other mode just its name.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return Hex(g.color);
                case ParticleSystemGradientMode.TwoColors:
                    return "TwoColors " + Hex(g.colorMin) + " .. " + Hex(g.colorMax);
                case ParticleSystemGradientMode.Gradient:
                    return g.mode + " (" + (g.gradient == null ? "null" : g.gradient.colorKeys.Length + " keys") + ")";
                default:
                    return g.mode.ToString();
            }
        }

        /// <summary>
        /// Each channel is clamped to 0..1, scaled to 255 and rounded to two hex digits, followed
        /// by the raw floats. Example: (1, 0.2, 0) gives #FF3300 (1.00,0.20,0.00); a channel above
        /// 1 shows as FF while its float still reads above 1.
        /// </summary>
        private static string Hex(Color c)
        {
            return "#" + Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f).ToString("X2")
                + Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f).ToString("X2")
                + Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f).ToString("X2")
                + " (" + c.r.ToString("F2") + "," + c.g.ToString("F2") + "," + c.b.ToString("F2") + ")";
        }

        // AURA_BURST_SCALE and AURA_BURST_PROBABILITY, on every burst of the aura
        private static string ScaleBursts(ParticleSystem.EmissionModule em)
        {
            // Example: a burst of 20 becomes 2, and any probability becomes 0.6, so each burst
            // fires on about six cycles in ten.
            int count = em.burstCount;
            if (count <= 0)
            {
                return "";
            }
            ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[count];
            em.GetBursts(bursts);
            string s = "";
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Burst b = bursts[i];
                ParticleSystem.MinMaxCurve c = b.count;
                float was = c.constantMax;
                c.constantMin *= AURA_BURST_SCALE;
                c.constantMax *= AURA_BURST_SCALE;
                b.count = c;
                float wasProbability = b.probability;
                b.probability = AURA_BURST_PROBABILITY;
                // Burst is a struct copy, so it must be written back with SetBurst for either
                // change to take effect.
                em.SetBurst(i, b);
                s += "\n        burst " + i + ": count " + was.ToString("F1") + " -> " + c.constantMax.ToString("F1")
                    + " (x" + AURA_BURST_SCALE.ToString("0.##") + ") mode=" + c.mode
                    + ", probability " + wasProbability.ToString("F2") + " -> " + b.probability.ToString("F2")
                    + ", time=" + b.time.ToString("F2") + " cycles=" + b.cycleCount + " repeatInterval=" + b.repeatInterval.ToString("F2");
            }
            return s;
        }

        /// <summary>
        /// Ordinal, case-insensitive match of name against any entry; an empty list matches
        /// nothing.
        /// </summary>
        private static bool Matches(string name, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(name, names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

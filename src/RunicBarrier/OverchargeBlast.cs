/*
 * Changes one item prefab at runtime. TryOnce retries Apply until the item's 'RunicOvercharge'
 * branch and its ShootBlast components exist, or gives up after MAX_ATTEMPTS tries or on the first
 * exception. Apply slows every particle system under each BaseBlast and stretches the blast's
 * expiry to cover the slowed tail, then copies the size-over-lifetime curve of the first usable
 * crest emitter into the static _crest fields. When that succeeds, each shooter gets a longer
 * lifespan, a short refresh tick and an OverchargeCrest component. At hit time the Blast.AffectHit
 * prefix hands the target list to that component, which drops characters that the crest, computed
 * by CrestRadius, has not reached yet.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RunicBarrier
{
    // Slows the overcharge wave's particles and makes its hits follow the
    // visible crest of the 'NewFire' emitter instead of landing all at once.
    internal static class OverchargeBlast
    {
        private const int DEZ_ITEM_ID = 8100210;
        private const string BRANCH = "RunicOvercharge";
        private const string CREST_EMITTER = "NewFire";
        /// <summary>
        /// Upper bound on TryOnce calls that find no blast; after that many failures the wave is
        /// left at native speed.
        /// </summary>
        private const int MAX_ATTEMPTS = 15;

        /// <summary>
        /// Multiplier on start size; at 1 sizes stay as they are, though they are still written
        /// back and reported.
        /// </summary>
        private static readonly float WAVE_SCALE = 1f;
        /// <summary>
        /// Written as the absolute simulationSpeed of every particle system under the blast,
        /// replacing rather than scaling the old speed; simulated times are also divided by it to
        /// get real seconds, so it must stay above zero.
        /// </summary>
        private static readonly float WAVE_SPEED = 0.3f;
        /// <summary>
        /// Value set as each renderer's maxParticleSize, which Unity measures as a fraction of the
        /// screen, so a large value lifts the on-screen cap.
        /// </summary>
        private static readonly float WAVE_MAX_PARTICLE_SIZE = 100f;
        /// <summary>
        /// Extra seconds kept past the slowed tail when AddedTimeForFX is raised.
        /// </summary>
        private static readonly float FX_MARGIN = 0.1f;
        /// <summary>
        /// Value written to each armed blast's RefreshTime in ArmCrest, replacing the blast's own.
        /// </summary>
        private static readonly float CREST_TICK = 0.05f;
        /// <summary>
        /// Seconds added to CrestTravel for the armed lifespan, so the blast outlives the crest's
        /// arrival at the edge.
        /// </summary>
        private static readonly float CREST_MARGIN = 0.1f;

        /// <summary>
        /// _done and _gaveUp each stop TryOnce for good; neither is reset anywhere in this class.
        /// </summary>
        private static bool _done;
        private static int _attempts;
        private static bool _gaveUp;

        /// <summary>
        /// Set only by a successful ReadCrest and never cleared; until then CrestRadius returns the
        /// full radius and CrestTravel returns 0.
        /// </summary>
        private static bool _crestReady;
        private static AnimationCurve _crestCurve;
        /// <summary>
        /// These hold the emitter values copied by ReadCrest; CrestRadius and CrestTravel ignore
        /// them until _crestReady is set.
        /// </summary>
        private static float _crestPeak = 1f;
        private static float _crestDelay;
        private static float _crestLife = 1f;
        private static float _crestSim = 1f;

        // The radius the crest has reached this long after the cast.
        internal static float CrestRadius(float radius, float age)
        {
            if (!_crestReady)
            {
                return radius;
            }

            // Age is in real seconds. Multiplying by the simulation speed gives emitter time, and
            // subtracting the delay and dividing by the lifetime gives the particle's normalized
            // age. Example: speed 0.3, delay 0.5, life 2 and age 5 s give (1.5 - 0.5) / 2 = 0.5.
            float t = (age * _crestSim - _crestDelay) / _crestLife;
            // Once the particle has lived out its lifetime, the crest counts as at the edge,
            // whatever the curve's last key is.
            if (t >= 1f)
            {
                return radius;
            }
            // Before the start delay has passed, the curve is read at its first moment.
            if (t < 0f)
            {
                t = 0f;
            }

            // The curve value is divided by its highest key, so the peak maps to the full radius,
            // and the result is clamped into 0..radius. Example: curve 0.6 at t 0.5, peak 1.2 and
            // radius 8 give 4.
            return radius * Mathf.Clamp01(_crestCurve.Evaluate(t) / _crestPeak);
        }

        // Seconds from the cast until the crest reaches the edge.
        private static float CrestTravel()
        {
            if (!_crestReady)
            {
                return 0f;
            }
            // Solves t = 1 from CrestRadius for age. Example: delay 0.5, life 2 and speed 0.3 give
            // 2.5 / 0.3 ≈ 8.33 s.
            return (_crestDelay + _crestLife) / _crestSim;
        }

        private static string ReadCrest(Blast blast)
        {
            // Inactive children are included, and the first system with the crest emitter's name
            // in hierarchy order is used.
            ParticleSystem[] systems = blast.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystem emitter = null;
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i].name == CREST_EMITTER)
                {
                    emitter = systems[i];
                    break;
                }
            }

            if (!emitter)
            {
                return "no 'NewFire' emitter - crest OFF, hits land all at once";
            }

            ParticleSystem.SizeOverLifetimeModule sizeModule = emitter.sizeOverLifetime;
            ParticleSystem.MinMaxCurve size = sizeModule.size;
            // Only the single-curve size mode is read; constant, two-curve or random modes leave
            // the crest off.
            if (!sizeModule.enabled || size.mode != ParticleSystemCurveMode.Curve || size.curve == null)
            {
                return "'NewFire' size-over-lifetime is "
                    + (sizeModule.enabled ? size.mode.ToString() : "off")
                    + ", not a curve - crest OFF, hits land all at once";
            }

            Keyframe[] keys = size.curve.keys;
            // Peak starts at 0, so a curve whose keys are all at or below zero fails the check
            // further down.
            float peak = 0f;
            string shape = "";
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i].value > peak)
                {
                    peak = keys[i].value;
                }
                shape += (i > 0 ? " " : "") + "(" + keys[i].time.ToString("F2")
                    + "," + keys[i].value.ToString("F2") + ")";
            }

            ParticleSystem.MainModule main = emitter.main;
            // Each of these later sits in a denominator: peak and lifetime in CrestRadius, speed
            // in CrestTravel.
            if (peak <= 0f || main.startLifetime.constantMax <= 0f || main.simulationSpeed <= 0f)
            {
                return "'NewFire' curve peak, lifetime or speed is zero - crest OFF";
            }

            // A separate AnimationCurve is built from the keys, and from here on CrestRadius reads
            // that one rather than the emitter's module.
            _crestCurve = new AnimationCurve(keys);
            _crestPeak = peak;
            // constantMax is read for delay and lifetime, so a random-between-two-constants
            // setting is taken at its upper end.
            _crestDelay = main.startDelay.constantMax;
            _crestLife = main.startLifetime.constantMax;
            // In Apply this runs after Slow, so the speed read here is already WAVE_SPEED.
            _crestSim = main.simulationSpeed;
            _crestReady = true;

            return "follows 'NewFire' curve " + shape
                + ", delay " + _crestDelay.ToString("F2")
                + ", life " + _crestLife.ToString("F2")
                + ", speed x" + _crestSim.ToString("0.##")
                + " -> reaches the edge " + CrestTravel().ToString("F2") + " s after the cast";
        }

        internal static void TryOnce()
        {
            if (_done || _gaveUp)
            {
                return;
            }
            // Counted before Apply runs, so the limit counts calls that returned false as well as
            // the one that threw.
            _attempts++;

            try
            {
                _done = Apply();
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicBarrier] overcharge wave threw: " + e);
                // An exception ends retries at once, unlike a plain false from Apply.
                _gaveUp = true;
                return;
            }

            if (!_done && _attempts >= MAX_ATTEMPTS)
            {
                _gaveUp = true;
                RunicBarrierPlugin.Log.LogWarning(
                    "[RunicBarrier] overcharge wave gave up after " + _attempts
                    + " attempts - no 'RunicOvercharge' blast found on item " + DEZ_ITEM_ID
                    + ". The wave plays at native speed.");
            }
        }

        private static bool Apply()
        {
            // Each false below means the prefab or its blasts are not available yet, and TryOnce
            // tries again on its next call.
            if (ResourcesPrefabManager.Instance == null)
            {
                return false;
            }

            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(DEZ_ITEM_ID);
            if (!item)
            {
                return false;
            }

            Transform branch = item.transform.Find(BRANCH);
            if (!branch)
            {
                return false;
            }

            // Inactive children are included.
            ShootBlast[] shooters = branch.GetComponentsInChildren<ShootBlast>(true);
            if (shooters.Length == 0)
            {
                return false;
            }

            string report = "[RunicBarrier] overcharge wave, " + shooters.Length
                + " blast(s) under 'RunicOvercharge', speed x" + WAVE_SPEED.ToString("0.##");

            // Every blast is slowed first, before any crest emitter is read.
            for (int i = 0; i < shooters.Length; i++)
            {
                Blast blast = shooters[i].BaseBlast;
                report += "\n    [" + i + "] ";
                report += blast ? Slow(blast) : "no BaseBlast - left alone";
            }

            // Stops at the first blast whose crest emitter reads successfully.
            for (int i = 0; i < shooters.Length && !_crestReady; i++)
            {
                if (shooters[i].BaseBlast)
                {
                    report += "\n    crest: " + ReadCrest(shooters[i].BaseBlast);
                }
            }

            // If no emitter was usable, no shooter is armed and hits keep their native timing.
            if (_crestReady)
            {
                for (int i = 0; i < shooters.Length; i++)
                {
                    report += "\n    [" + i + "] " + ArmCrest(shooters[i]);
                }
            }

            RunicBarrierPlugin.Log.LogMessage(report);
            // Returns true even when the crest stayed off, so Apply's changes are made only once.
            return true;
        }

        // Keeps the blast alive and ticking until the crest reaches its edge.
        private static string ArmCrest(ShootBlast shooter)
        {
            Blast blast = shooter.BaseBlast;
            if (!blast)
            {
                return "no BaseBlast - crest not armed";
            }

            // The old values are kept only for the report.
            float oldLifespan = shooter.BlastLifespan;
            float oldTick = blast.RefreshTime;
            bool oldIgnoreStop = shooter.IgnoreStop;

            // Example: a travel time of 8.33 s plus 0.1 gives a lifespan of 8.43 s.
            shooter.BlastLifespan = CrestTravel() + CREST_MARGIN;
            blast.RefreshTime = CREST_TICK;
            shooter.IgnoreStop = true;

            // The check keeps a single OverchargeCrest per blast object even if several shooters
            // share a blast or ArmCrest reaches it again.
            if (!blast.GetComponent<OverchargeCrest>())
            {
                blast.gameObject.AddComponent<OverchargeCrest>();
            }

            return "crest armed: lifespan " + oldLifespan.ToString("F2")
                + " -> " + shooter.BlastLifespan.ToString("F2")
                + ", tick " + oldTick.ToString("F2") + " -> " + blast.RefreshTime.ToString("F2")
                + ", IgnoreStop " + oldIgnoreStop + " -> " + shooter.IgnoreStop
                + ", radius " + blast.Radius.ToString("F1");
        }

        // The time of the emitter's last emission within one cycle.
        private static float LastEmission(ParticleSystem ps, out string by)
        {
            // The result is in emitter time, not real seconds; Slow divides by WAVE_SPEED
            // afterwards.
            ParticleSystem.EmissionModule emission = ps.emission;
            if (!emission.enabled)
            {
                by = "emission off";
                return 0f;
            }

            // Any continuous rate means particles can be emitted until the end of the system's
            // duration.
            if (emission.rateOverTimeMultiplier > 0f || emission.rateOverDistanceMultiplier > 0f)
            {
                by = "rate, whole cycle";
                return ps.main.duration;
            }

            int count = emission.burstCount;
            if (count <= 0)
            {
                by = "no rate, no bursts";
                return 0f;
            }

            ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[count];
            emission.GetBursts(bursts);

            float last = 0f;
            for (int i = 0; i < count; i++)
            {
                float time = bursts[i].time;
                // A burst that repeats adds its later cycles. Example: time 0.2, cycleCount 3 and
                // repeatInterval 0.5 give 1.2.
                if (bursts[i].cycleCount > 1)
                {
                    time += (bursts[i].cycleCount - 1) * bursts[i].repeatInterval;
                }
                if (time > last)
                {
                    last = time;
                }
            }

            by = count + " burst(s)";
            return last;
        }

        private static string Slow(Blast blast)
        {
            // Guards the divisions by WAVE_SPEED further down.
            if (WAVE_SPEED <= 0f)
            {
                return "WAVE_SPEED must be above zero - left alone";
            }

            string report = "'" + blast.name + "'";
            float longest = 0f;

            ParticleSystem[] systems = blast.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                // MainModule is a struct that writes through to its particle system, so setting
                // properties on this local changes the system itself.
                ParticleSystem.MainModule main = systems[i].main;

                float oldSpeed = main.simulationSpeed;
                main.simulationSpeed = WAVE_SPEED;

                // With 3D start size, the X multiplier stands for the size in the report.
                float oldSize = main.startSize3D ? main.startSizeXMultiplier : main.startSizeMultiplier;
                if (main.startSize3D)
                {
                    main.startSizeXMultiplier = main.startSizeXMultiplier * WAVE_SCALE;
                    main.startSizeYMultiplier = main.startSizeYMultiplier * WAVE_SCALE;
                    main.startSizeZMultiplier = main.startSizeZMultiplier * WAVE_SCALE;
                }
                else
                {
                    main.startSizeMultiplier = main.startSizeMultiplier * WAVE_SCALE;
                }
                float newSize = main.startSize3D ? main.startSizeXMultiplier : main.startSizeMultiplier;

                string rendererNote = ", no renderer";
                ParticleSystemRenderer renderer = systems[i].GetComponent<ParticleSystemRenderer>();
                if (renderer)
                {
                    float oldCap = renderer.maxParticleSize;
                    renderer.maxParticleSize = WAVE_MAX_PARTICLE_SIZE;
                    rendererNote = ", screen cap " + oldCap.ToString("F2")
                        + " -> " + renderer.maxParticleSize.ToString("F2");
                }

                string by;
                float lastEmit = LastEmission(systems[i], out by);
                // Emitter time until the last particle dies: start delay, plus last emission, plus
                // the longest lifetime. Example: 0.2 + 1.2 + 2 = 3.4, which at speed 0.3 is about
                // 11.33 s.
                float gone = main.startDelay.constantMax + lastEmit + main.startLifetime.constantMax;
                if (gone > longest)
                {
                    longest = gone;
                }

                report += "\n        " + systems[i].name
                    + " speed " + oldSpeed.ToString("F2") + " -> " + main.simulationSpeed.ToString("F2")
                    + ", size " + oldSize.ToString("F2") + " -> " + newSize.ToString("F2")
                    + (main.startSize3D ? " (3D)" : "")
                    + rendererNote
                    + ", life=" + main.startLifetime.constantMax.ToString("F2")
                    + ", dur=" + main.duration.ToString("F2")
                    + ", last emit " + lastEmit.ToString("F2") + " (" + by + ")"
                    + ", gone by " + (gone / WAVE_SPEED).ToString("F2") + " s";
            }

            // The expiry is only stretched through a direct child named 'ExplosionFX'.
            Transform fxRoot = blast.transform.Find("ExplosionFX");
            ParticleSystem fx = fxRoot ? fxRoot.GetComponent<ParticleSystem>() : null;
            if (!fx)
            {
                return report + "\n        NO ExplosionFX - the blast switches off right after its lifespan, so the expiry was not touched.";
            }

            float fxDuration = fx.main.duration;
            // Example: a longest time of 3.4 at speed 0.3 is 11.33 s, and with an FX duration of 2
            // and a margin of 0.1 the value needed is 9.43.
            float needed = longest / WAVE_SPEED - fxDuration + FX_MARGIN;
            float oldAdded = blast.AddedTimeForFX;
            // The value is only ever raised, so a larger existing AddedTimeForFX is kept.
            if (needed > blast.AddedTimeForFX)
            {
                blast.AddedTimeForFX = needed;
            }

            return report + "\n        expiry: ExplosionFX dur " + fxDuration.ToString("F2")
                + " + AddedTimeForFX " + oldAdded.ToString("F2")
                + " -> " + blast.AddedTimeForFX.ToString("F2")
                + " (slowed tail " + (longest / WAVE_SPEED).ToString("F2") + " s)";
        }
    }

    // Lets a blast hit each character once, and only once the crest has
    // reached it.
    internal class OverchargeCrest : MonoBehaviour
    {
        /// <summary>
        /// Reads Blast's private m_shotTime, whose change marks a new shot of this blast.
        /// </summary>
        private static readonly AccessTools.FieldRef<Blast, float> ShotTime =
            AccessTools.FieldRefAccess<Blast, float>("m_shotTime");

        /// <summary>
        /// Instance IDs of characters already hit during the current shot.
        /// </summary>
        private readonly HashSet<int> _hit = new HashSet<int>();
        /// <summary>
        /// MinValue makes the first Filter call see a new shot and start with an empty set.
        /// </summary>
        private float _shot = float.MinValue;

        internal void Filter(Blast blast, List<Hitbox> targets)
        {
            float shot = ShotTime(blast);
            // A different shot time starts a new shot, so the set is emptied and every character
            // can be hit once more.
            if (shot != _shot)
            {
                _shot = shot;
                _hit.Clear();
            }

            // Measured from the shot time, so age is game seconds since this shot.
            float age = Time.time - _shot;
            float crest = OverchargeBlast.CrestRadius(blast.Radius, age);
            Vector3 centre = blast.transform.position;

            // Walks backwards so that RemoveAt does not shift entries still to be visited. If one
            // character appears through several hitboxes, only the first one reached is kept.
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                Hitbox hitbox = targets[i];
                Character character = hitbox ? hitbox.OwnerChar : null;
                if (!character)
                {
                    targets.RemoveAt(i);
                    continue;
                }

                int id = character.GetInstanceID();
                if (_hit.Contains(id))
                {
                    targets.RemoveAt(i);
                    continue;
                }

                Vector3 offset = character.transform.position - centre;
                // Height is ignored; only the horizontal distance is compared with the crest.
                offset.y = 0f;
                float distance = offset.magnitude;
                // Characters beyond the crest are removed now but not marked, so a later call can
                // still hit them once the crest arrives.
                if (distance > crest)
                {
                    targets.RemoveAt(i);
                    continue;
                }

                _hit.Add(id);
                // Logged for every hit, with no cap.
                RunicBarrierPlugin.Log.LogMessage(
                    "[RunicBarrier] crest hit " + character.Name + " at " + distance.ToString("F1")
                    + " m, " + age.ToString("F2") + " s after the cast (crest "
                    + crest.ToString("F1") + " m)");
            }
        }
    }

    [HarmonyPatch(typeof(Blast), "AffectHit")]
    public class Blast_AffectHit_Crest
    {
        [HarmonyPrefix]
        public static void Prefix(Blast __instance, List<Hitbox> _hitTargets)
        {
            try
            {
                // The prefix returns nothing, so AffectHit always runs afterwards with the list
                // that Filter has trimmed in place.
                if (!__instance || _hitTargets == null || _hitTargets.Count == 0)
                {
                    return;
                }

                OverchargeCrest crest = __instance.GetComponent<OverchargeCrest>();
                // Only blasts armed by ArmCrest carry the component; all others pass through
                // untouched.
                if (crest)
                {
                    crest.Filter(__instance, _hitTargets);
                }
            }
            catch (Exception e)
            {
                // After an exception the original still runs with whatever entries Filter had not
                // yet removed.
                RunicBarrierPlugin.Log.LogError("[RunicBarrier] crest filter threw: " + e);
            }
        }
    }
}

/*
 * Spawns a vanilla projectile or blast effect as a visual spark on a character, using a host
 * object as both the shooter and the spot the spark should sit on. Spark.Fire configures a
 * ShootProjectile through SideLoader, sets static pending fields, and fires; the Harmony postfix
 * on Projectile.Shoot reads those fields while SparkPending is true to scale, snap, attach and
 * report the new projectile. SparkBlast.Fire does the same for blasts but adjusts the built Blast
 * objects directly after firing. SparkFollow then keeps a spark on its cue each frame until the
 * cue is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace RunicBarrier
{
    /// <summary>
    /// Fires a vanilla projectile effect as a spark on a victim, from a host
    /// object that stands in for the shooter.
    /// </summary>
    internal static class Spark
    {
        /// <summary>
        /// A cue at the hit point, parented to the victim, facing back along
        /// the hit direction, and held for the given time before it is
        /// destroyed.
        /// </summary>
        internal static GameObject CreateCue(Character victim, Vector3 point, Vector3 hitDir, float holdSeconds)
        {
            // Parenting with worldPositionStays false keeps the new object's identity local
            // transform, so unless a direction is set below the cue shares the victim's rotation.
            GameObject cue = new GameObject("RunicBarrierCue");
            cue.transform.SetParent(victim.transform, false);
            cue.transform.position = point;
            // The threshold is a squared length: directions shorter than 0.01 units are too small
            // to normalise reliably and leave the rotation unchanged.
            if (hitDir.sqrMagnitude > 0.0001f)
            {
                cue.transform.rotation = Quaternion.LookRotation(-hitDir.normalized);
            }

            // Destroy with a delay schedules removal of the cue and anything parented under it
            // after holdSeconds, while the cue is returned at once for use as a host.
            UnityEngine.Object.Destroy(cue, holdSeconds);
            return cue;
        }

        /// <summary>
        /// Returns null when there is nothing to fire (no prefab, or a missing victim or host),
        /// "(threw)" on any exception, and otherwise a line such as "Prefab at (x, y, z) drift=…"
        /// whose drift part is written by the postfix.
        /// </summary>
        internal static string Fire(GameObject host, Character victim, SL_ShootProjectile.ProjectilePrefabs prefab, float lifespan, float force, float scale, string hideEmitters)
        {
            try
            {
                if (prefab == SL_ShootProjectile.ProjectilePrefabs.None)
                {
                    return null;
                }

                if (!victim || !host)
                {
                    return null;
                }

                // The ShootProjectile is added to the host itself, so the host's transform is both
                // the cast position and the shooter passed to Setup below.
                ShootProjectile shooter = host.AddComponent<ShootProjectile>();
                SL_ShootProjectile data = new SL_ShootProjectile();
                data.SyncType = Effect.SyncTypes.Local;
                data.CastPosition = Shooter.CastPositionType.AtTransform;
                data.LocalPositionAdd = Vector3.zero;
                data.NoAim = true;
                data.TargetType = Shooter.TargetTypes.Self;
                data.TransformName = "SparkTransform";
                data.BaseProjectile = prefab;
                data.InstantiatedAmount = 1;
                data.Lifespan = lifespan;
                data.LateShootTime = 0f;
                data.Unblockable = false;
                data.EffectsOnlyIfHitCharacter = false;
                data.EndMode = Projectile.EndLifeMode.Normal;
                data.DisableOnHit = true;
                data.IgnoreShooterCollision = true;
                data.TargetingMode = ShootProjectile.TargetMode.Single;
                data.TargetCountPerProjectile = 1;
                data.TargetRange = 0f;
                data.AutoTarget = false;
                data.AutoTargetMaxAngle = 360f;
                data.AutoTargetRange = 0f;
                data.ProjectileForce = force;
                data.DefenseLength = 0f;
                data.DefenseRange = 0f;
                data.TrailEnabled = false;
                data.TrailTime = 0f;
                data.LightIntensityFade = new Vector2(10f, 2f);
                data.PointOffset = Vector3.zero;
                data.AddDirection = Vector3.zero;
                data.AddRotationForce = Vector3.zero;
                data.YMagnitudeAffect = 0f;
                data.YMagnitudeForce = 0f;
                data.CameraAddYDirection = 0f;
                data.EffectBehaviour = EditBehaviours.Destroy;
                // An empty effect list means the projectile carries no hit effects of its own, and
                // EditBehaviours.Destroy has SideLoader replace rather than merge the component's
                // existing effects.
                data.ProjectileEffects = new SL_EffectTransform[0];

                data.ApplyToComponent(shooter);

                // A one-element faction array holding the enum's default value, with the host's
                // transform as the shooter.
                shooter.Setup(new Character.Factions[1], host.transform);

                // The postfix on Projectile.Shoot acts only while a spark is
                // pending, so no other projectile's Shoot is touched.
                Projectile_Shoot_KeepAlive.SparkPending = true;
                // The scale, point and emitter list are not reset after firing; each call
                // overwrites them before setting the flag, so only the flag and the cue need
                // clearing.
                Projectile_Shoot_KeepAlive.PendingScale = scale;
                Projectile_Shoot_KeepAlive.PendingPoint = host.transform.position;
                Projectile_Shoot_KeepAlive.PendingCue = host.transform;
                Projectile_Shoot_KeepAlive.PendingHideEmitters = hideEmitters;
                // Cleared first so that an empty LastDrift after Affect shows the postfix never
                // ran for this shot.
                Projectile_Shoot_KeepAlive.LastDrift = "";
                try
                {
                    shooter.Affect(victim);
                }
                finally
                {
                    // Cleared in finally so that an exception inside Affect cannot leave the
                    // postfix acting on the next unrelated projectile.
                    Projectile_Shoot_KeepAlive.SparkPending = false;
                    Projectile_Shoot_KeepAlive.PendingCue = null;
                }

                return prefab.ToString()
                    + " at " + host.transform.position.ToString("F1")
                    + (Projectile_Shoot_KeepAlive.LastDrift.Length > 0 ? " " + Projectile_Shoot_KeepAlive.LastDrift : " drift=(postfix did not run)");
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicBarrier] spark failed: " + e);
                return "(threw)";
            }
        }

        /// <summary>
        /// Every particle system under a root into Local simulation space, so
        /// a spark that follows a moving cue carries its particles along.
        /// </summary>
        internal static void MakeParticlesLocal(Component root)
        {
            // The true argument includes inactive children, so emitters that switch on later are
            // converted too.
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                // MainModule is a struct view onto the system, so writing through the local copy
                // changes the particle system itself.
                ParticleSystem.MainModule main = systems[i].main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
            }
        }

        /// <summary>
        /// Stops and deactivates the named emitters (comma separated) under a
        /// root, and returns the names of those it hid.
        /// </summary>
        internal static string HideEmitters(Component root, string names)
        {
            // Null or empty names means nothing to hide, and the empty result adds nothing to the
            // caller's report.
            if (string.IsNullOrEmpty(names))
            {
                return "";
            }

            // For "Smoke, Sparks" the entries are trimmed to "Smoke" and "Sparks"; blank entries
            // such as those from "a,,b" are skipped, and matching ignores case.
            string[] wanted = names.Split(',');
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            string hid = "";
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (!ps)
                {
                    continue;
                }

                for (int w = 0; w < wanted.Length; w++)
                {
                    string name = wanted[w].Trim();
                    if (name.Length == 0 || !string.Equals(ps.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // StopEmittingAndClear also removes particles already alive, and deactivating
                    // the object keeps the system from restarting.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.gameObject.SetActive(false);
                    hid += (hid.Length > 0 ? "," : "") + ps.name;
                    // Each system is hidden at most once, but two systems that share a name are
                    // both hidden and both listed.
                    break;
                }
            }

            return hid;
        }
    }

    /// <summary>
    /// Postfix on Projectile.Shoot that sizes, places and attaches the spark
    /// projectile fired by Spark.Fire, and reports how it is built.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Shoot")]
    public class Projectile_Shoot_KeepAlive
    {
        /// <summary>
        /// Set only by Spark.Fire around its Affect call; while false the postfix returns at once.
        /// </summary>
        internal static bool SparkPending;

        /// <summary>
        /// World position of the host at firing time, which the projectile is snapped to.
        /// </summary>
        internal static Vector3 PendingPoint;

        /// <summary>
        /// Transform the spark follows; null means it stays where it is snapped and gets no
        /// SparkFollow.
        /// </summary>
        internal static Transform PendingCue;

        internal static float PendingScale = 1f;

        internal static string PendingHideEmitters = "";

        /// <summary>
        /// Report text for the latest spark, read back by Spark.Fire after Affect returns.
        /// </summary>
        internal static string LastDrift = "";

        /// <summary>
        /// Prefab-and-scale keys already logged by Describe; static, so each pair is described once
        /// for the life of the process.
        /// </summary>
        private static readonly HashSet<string> Described
            = new HashSet<string>();

        /// <summary>
        /// A Harmony field reference, letting the postfix write the private m_firstUpdate flag on
        /// any Projectile directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> FirstUpdate =
            AccessTools.FieldRefAccess<Projectile, bool>("m_firstUpdate");

        [HarmonyPostfix]
        public static void Postfix(Projectile __instance)
        {
            // Only the spark's own Shoot is touched.
            if (!SparkPending || !__instance)
            {
                return;
            }

            // The private flag is cleared and the object activated before any scaling or
            // placement.
            FirstUpdate(__instance) = false;
            if (!__instance.gameObject.activeSelf)
            {
                __instance.gameObject.SetActive(true);
            }

            try
            {
                ApplyScale(__instance, PendingScale);
                Describe(__instance, PendingScale);

                // Drift is measured before the snap: a projectile placed at (1,0,0) for a pending
                // point at (0,0,0) reports drift=1.00, and local is that offset in the
                // projectile's own axes.
                Vector3 landed = __instance.transform.position;
                Vector3 fromTarget = __instance.transform.InverseTransformPoint(PendingPoint);
                LastDrift = "drift=" + (landed - PendingPoint).magnitude.ToString("F2")
                    + " local=" + (-fromTarget).ToString("F2");

                __instance.transform.position = PendingPoint;
                landed = PendingPoint;

                // The spark follows its cue, its particles follow the spark,
                // and the requested emitters are hidden.
                if (PendingCue != null)
                {
                    __instance.gameObject.AddComponent<SparkFollow>().Cue = PendingCue;
                    Spark.MakeParticlesLocal(__instance);
                    string hid = Spark.HideEmitters(__instance, PendingHideEmitters);
                    if (hid.Length > 0)
                    {
                        LastDrift += " hid=" + hid;
                    }
                }

                // Runs on the plugin's MonoBehaviour, since this static class cannot start
                // coroutines itself.
                RunicBarrierPlugin.Instance.StartCoroutine(
                    ReportTravel(__instance, PendingCue, __instance.GetInstanceID()));
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicBarrier] spark scale failed: " + e);
            }
        }

        private static IEnumerator ReportTravel(Projectile projectile, Transform cue, int id)
        {
            // Each yield null waits one frame, so the gaps are sampled after one frame and again
            // after three.
            yield return null;
            string afterOne = Gap(projectile, cue);
            yield return null;
            yield return null;
            string afterThree = Gap(projectile, cue);

            // Reported only when the spark moved away from its cue.
            if (afterOne != "0.00" || afterThree != "0.00")
            {
                RunicBarrierPlugin.Log.LogMessage(
                    "[RunicBarrier] spark " + id + " sits " + afterOne + " from the cue after 1 frame, "
                    + afterThree + " after 3.");
            }
        }

        private static string Gap(Projectile projectile, Transform cue)
        {
            if (!projectile)
            {
                return "(gone)";
            }

            if (!cue)
            {
                return "(cue gone)";
            }

            // Formatted to two decimals, so gaps under 0.005 count as zero above.
            return (projectile.transform.position - cue.position).magnitude.ToString("F2");
        }

        private static void ApplyScale(Projectile projectile, float scale)
        {
            // A scale of 1 (or none) leaves the projectile as it is.
            if (scale <= 0f || Math.Abs(scale - 1f) <= 0.001f)
            {
                return;
            }

            // Hierarchy scaling first, so the particles take the root's size.
            foreach (ParticleSystem ps in projectile.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // With Hierarchy scaling the particles take the scale of the root and its parents;
                // without it the root scale set next may not resize them.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            projectile.transform.localScale = Vector3.one * scale;
        }

        private static void Describe(Projectile projectile, float scale)
        {
            string name = projectile.gameObject.name;
            if (!Described.Add(name + "@" + scale.ToString("F3")))
            {
                return;
            }

            ParticleSystem[] systems = projectile.GetComponentsInChildren<ParticleSystem>(true);
            string report = "[RunicBarrier] spark prefab '" + name + "' at SparkScale "
                + scale.ToString("F2") + ": " + systems.Length + " particle system(s), root scale now "
                + projectile.transform.localScale.ToString("F2");

            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                ParticleSystem.MainModule main = ps.main;
                // The dump lists each system's scaling mode, simulation space, constant start
                // size, local transform and offset from the projectile root, after ApplyScale has
                // run.
                report += "\n    " + Path(ps.transform, projectile.transform)
                    + " | scaling=" + main.scalingMode
                    + " | space=" + main.simulationSpace
                    + " | startSize=" + main.startSize.constant.ToString("F2")
                    + " | localScale=" + ps.transform.localScale.ToString("F2")
                    + " | localPos=" + ps.transform.localPosition.ToString("F2")
                    + " | offsetFromRoot=" + projectile.transform.InverseTransformPoint(
                        ps.transform.position).ToString("F2");
            }

            Renderer[] renderers = projectile.GetComponentsInChildren<Renderer>(true);
            Light[] lights = projectile.GetComponentsInChildren<Light>(true);
            report += "\n    renderers=" + renderers.Length + " lights=" + lights.Length;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer)
                {
                    continue;
                }

                report += "\n    renderer '" + Path(renderer.transform, projectile.transform)
                    + "' | localPos=" + renderer.transform.localPosition.ToString("F2")
                    + " | offsetFromRoot=" + projectile.transform.InverseTransformPoint(
                        renderer.transform.position).ToString("F2");
            }

            RunicBarrierPlugin.Log.LogMessage(report);
        }

        /// <summary>
        /// Builds a slash-joined path by walking parents up to, but not including, root: a child
        /// "Core" under "Fx" under the root yields "Fx/Core".
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            string p = t.name;
            for (Transform up = t.parent; up != null && up != root; up = up.parent)
            {
                p = up.name + "/" + p;
            }

            return p;
        }
    }

    /// <summary>
    /// Fires a vanilla blast effect as a spark on a victim, then localises,
    /// hides and sizes the blasts it built under the host.
    /// </summary>
    internal static class SparkBlast
    {
        /// <summary>
        /// Same contract as Spark.Fire: null for no prefab or a missing victim or host, "(threw)"
        /// on an exception, otherwise the prefab name, the count of blasts found and any hidden
        /// emitters.
        /// </summary>
        internal static string Fire(GameObject host, Character victim, SL_ShootBlast.BlastPrefabs prefab, float lifespan, float scale, string hideEmitters)
        {
            try
            {
                if (prefab == SL_ShootBlast.BlastPrefabs.None)
                {
                    return null;
                }

                if (!victim || !host)
                {
                    return null;
                }

                ShootBlast shooter = host.AddComponent<ShootBlast>();
                SL_ShootBlast data = new SL_ShootBlast();
                data.SyncType = Effect.SyncTypes.Local;
                data.CastPosition = Shooter.CastPositionType.AtTransform;
                data.LocalPositionAdd = Vector3.zero;
                data.NoAim = true;
                data.TargetType = Shooter.TargetTypes.Self;
                data.TransformName = "SparkBlastTransform";
                data.BaseBlast = prefab;
                // A tiny radius and one hit target keep the blast as a visual rather than an area
                // effect, and ParentToShootTransform puts the built blast under the host so the
                // search below finds it.
                data.Radius = 0.01f;
                data.RefreshTime = 0f;
                data.BlastLifespan = lifespan;
                data.InstantiatedAmount = 1;
                data.Interruptible = false;
                data.MaxHitTargetCount = 1;
                data.AffectHitTargetCenter = false;
                data.HitOnShoot = false;
                data.IgnoreShooter = true;
                data.IgnoreStop = false;
                data.NoTargetForwardMultiplier = 1f;
                data.ParentToShootTransform = true;
                data.UseTargetCharacterPositionType = false;
                data.DontPlayHitSound = false;
                data.FXIsWorld = false;
                data.PlaySounOnRefresh = false;
                data.DelayFirstShoot = 0f;
                data.PlayFXOnRefresh = false;
                data.EffectBehaviour = EditBehaviours.Destroy;
                data.BlastEffects = new SL_EffectTransform[0];

                data.ApplyToComponent(shooter);

                shooter.Setup(new Character.Factions[1], host.transform);
                // No pending flags are involved here; everything after this call works on what
                // Affect left under the host.
                shooter.Affect(victim);

                // The sizing and hiding are applied to the blasts the effect
                // built under the host.
                Blast[] built = host.GetComponentsInChildren<Blast>(true);
                string hid = "";
                for (int i = 0; i < built.Length; i++)
                {
                    Blast blast = built[i];
                    if (!blast)
                    {
                        continue;
                    }

                    Spark.MakeParticlesLocal(blast);
                    string h = Spark.HideEmitters(blast, hideEmitters);
                    if (h.Length > 0)
                    {
                        // Each blast that hid something adds its own " hid=" segment, so several
                        // blasts give several segments.
                        hid += " hid=" + h;
                    }

                    // Hierarchy scaling first, then the size - the projectile
                    // order.
                    if (scale > 0f && Math.Abs(scale - 1f) > 0.001f)
                    {
                        foreach (ParticleSystem ps in blast.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ParticleSystem.MainModule main = ps.main;
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }

                        blast.transform.localScale = Vector3.one * scale;
                    }
                }

                if (built.Length == 0)
                {
                    // Replaces any hid text with a note, which only happens when no blasts were
                    // found at all.
                    hid = " (no Blast found under the cue - nothing sized or hidden)";
                }

                return prefab.ToString() + " blast x" + built.Length + hid;
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicBarrier] spark blast failed: " + e);
                return "(threw)";
            }
        }
    }

    /// <summary>
    /// Keeps its object on the cue's position every frame, and removes
    /// itself once the cue is gone.
    /// </summary>
    internal class SparkFollow : MonoBehaviour
    {
        /// <summary>
        /// Set by the postfix right after the component is added; a null cue makes the first
        /// LateUpdate remove the component.
        /// </summary>
        internal Transform Cue;

        /// <summary>
        /// LateUpdate runs after the frame's Update calls, so the spark lands on the cue's final
        /// position for the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!Cue)
            {
                // Destroying this component leaves the spark object alive; it simply stops
                // following.
                Destroy(this);
                return;
            }

            // Position only; the rotation is left to the spark.
            transform.position = Cue.position;
        }
    }
}

/*
 * A Harmony postfix on ItemVisual.AddImbueFX hands the visual, imbue stack and weapon to Fix once
 * the game has attached the imbue particles. Fix sends one item ID to FixBow, which points every
 * particle system's emission shape at the visual's SkinnedMeshRenderer. For the IDs in Blades that
 * have no skinned mesh, Fix points the shapes at a plain MeshRenderer chosen by BladeMesh instead.
 * Both paths call Play on each changed system and share the _logged counter, so their messages
 * together stop after LOG_LIMIT.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RunicBarrier
{
    internal static class RunicBladeImbueFix
    {
        /// <summary>
        /// Shared by the bow path, the blade path and the missing-mesh warning, and never reset, so
        /// at most six lines are logged per session.
        /// </summary>
        private static int _logged;
        private const int LOG_LIMIT = 6;

        /// <summary>
        /// Counterpart of the blade path in Fix, but targeting a skinned mesh and recording, for
        /// the log, whether the first system used to emit from a plain MeshRenderer.
        /// </summary>
        private static void FixBow(ItemVisual visual, ImbueStack stack, Weapon weapon)
        {
            if (stack.ParticleSystems == null || stack.ParticleSystems.Length == 0) { return; }

            // Passing true also finds inactive children; with no skinned mesh the stack is left
            // exactly as the game built it.
            SkinnedMeshRenderer mesh = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!mesh) { return; }

            string was = "";
            for (int i = 0; i < stack.ParticleSystems.Length; i++)
            {
                ParticleSystem ps = stack.ParticleSystems[i];
                if (!ps) { continue; }
                ParticleSystem.ShapeModule shape = ps.shape;
                // Only index 0 fills "was", so a null first entry leaves it empty, e.g. the log
                // then reads "was  ->".
                if (i == 0)
                {
                    was = shape.shapeType + (shape.shapeType == ParticleSystemShapeType.MeshRenderer
                        ? " on " + (shape.meshRenderer ? shape.meshRenderer.name : "nothing") : "");
                }
                shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                shape.skinnedMeshRenderer = mesh;
                // Clearing the other renderer field leaves the skinned mesh as the only source the
                // shape refers to.
                shape.meshRenderer = null;
                ps.Play();
            }

            if (_logged < LOG_LIMIT)
            {
                _logged++;
                RunicBarrierPlugin.Log.LogMessage("[RunicBow] imbue (" + _logged + "/" + LOG_LIMIT + ") " + weapon.Name + ": "
                    + stack.ParticleSystems.Length + " system(s) " + (stack.ImbueFX ? stack.ImbueFX.name : "?")
                    + " was " + was + " -> the bow's skinned mesh " + mesh.name);
            }
        }

        internal static void Fix(ItemVisual visual, ImbueStack stack, Weapon weapon)
        {
            // Any missing argument ends the call before the ID checks, so none of the later code
            // needs null guards.
            if (!visual || stack == null || !weapon) { return; }

            // This single ID takes the bow path and never reaches the Blades lookup or the
            // skinned-mesh early exit below.
            if (weapon.ItemID == -88000)
            {
                FixBow(visual, stack, weapon);
                return;
            }
            if (Array.IndexOf(Blades, weapon.ItemID) < 0) { return; }

            if (stack.ParticleSystems == null || stack.ParticleSystems.Length == 0) { return; }

            // A blade whose visual already has a skinned mesh is left alone; only blades built
            // from plain meshes are redirected.
            if (visual.GetComponentInChildren<SkinnedMeshRenderer>(true)) { return; }

            MeshRenderer mesh = BladeMesh(visual);
            if (!mesh)
            {
                // The warning uses up the same log budget as successful fixes.
                if (_logged < LOG_LIMIT)
                {
                    _logged++;
                    RunicBarrierPlugin.Log.LogWarning("[RunicBlade] imbue (" + _logged + "/" + LOG_LIMIT + ") " + weapon.Name
                        + ": no blade mesh found under " + visual.name + " - imbue left as it is");
                }
                return;
            }

            string was = "";
            for (int i = 0; i < stack.ParticleSystems.Length; i++)
            {
                ParticleSystem ps = stack.ParticleSystems[i];
                if (!ps) { continue; }
                ParticleSystem.ShapeModule shape = ps.shape;
                if (i == 0)
                {
                    // Mirror of the bow path: records whether the first system was bound to a
                    // skinned mesh before switching it to the plain one.
                    was = shape.shapeType + (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer
                        ? " on " + (shape.skinnedMeshRenderer ? shape.skinnedMeshRenderer.name : "nothing") : "");
                }
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = mesh;
                shape.skinnedMeshRenderer = null;
                ps.Play();
            }

            if (_logged < LOG_LIMIT)
            {
                _logged++;
                RunicBarrierPlugin.Log.LogMessage("[RunicBlade] imbue (" + _logged + "/" + LOG_LIMIT + ") " + weapon.Name + ": "
                    + stack.ParticleSystems.Length + " system(s) " + (stack.ImbueFX ? stack.ImbueFX.name : "?")
                    + " was " + was + " -> the blade's mesh " + mesh.name);
            }
        }

        // The blade's plain mesh is the first renderer that is neither a weapon trail nor the left hand.
        private static MeshRenderer BladeMesh(ItemVisual visual)
        {
            // Search order is Unity's child order, inactive objects included, so "first" depends
            // on the hierarchy layout.
            foreach (MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!r.GetComponent<WeaponTrail>() && !r.name.Contains("LeftHand")) { return r; }
            }
            return null;
        }

        /// <summary>
        /// Looked up with Array.IndexOf, so order does not matter and a duplicate would change
        /// nothing.
        /// </summary>
        private static readonly int[] Blades = { 2000100, 2100999 };
    }

    [HarmonyPatch(typeof(ItemVisual), nameof(ItemVisual.AddImbueFX))]
    public class ItemVisual_AddImbueFX_RunicBlade
    {
        /// <summary>
        /// __0 and __1 bind to the patched method's first and second arguments by position, so they
        /// must stay in that order.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ItemVisual __instance, ImbueStack __0, Weapon __1)
        {
            // The exception is logged and swallowed, so it never reaches whatever called
            // AddImbueFX.
            try
            {
                RunicBladeImbueFix.Fix(__instance, __0, __1);
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[RunicBlade] imbue fix threw: " + e);
            }
        }
    }
}

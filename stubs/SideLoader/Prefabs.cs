// Stand-in for SideLoader's prefab tables: the game's projectile and blast prefabs by enum, and blank placeholder VFX systems built here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SideLoader
{
    public class SL_PlayVFX
    {
        public enum VFXPrefabs
        {
            Area_Amplified,
            VFXRuneDeez,
            Vortex,
        }

        /// <summary>
        /// The VFX system's prefab (inactive, kept across loads); null for a value with no prefab.
        /// </summary>
        public static GameObject GetVfxSystem(VFXPrefabs prefab)
        {
            // Each value's system is built once here, from named child particle systems with
            // preset colours and timings, and reused until it is destroyed; SideLoader instead
            // hands back the game's own VFX prefab.
            return Prefabs.Vfx(prefab);
        }
    }

    internal static class Prefabs
    {
        private static readonly Dictionary<SL_PlayVFX.VFXPrefabs, GameObject> vfx = new Dictionary<SL_PlayVFX.VFXPrefabs, GameObject>();
        private static Transform holder;

        internal static Projectile Projectile(SL_ShootProjectile.ProjectilePrefabs prefab)
        {
            return prefab != SL_ShootProjectile.ProjectilePrefabs.None && Enum.IsDefined(prefab) ? Content.GetProjectile(prefab.ToString()) : null;
        }

        internal static Blast Blast(SL_ShootBlast.BlastPrefabs prefab)
        {
            return prefab != SL_ShootBlast.BlastPrefabs.None && Enum.IsDefined(prefab) ? Content.GetBlast(prefab.ToString()) : null;
        }

        internal static GameObject Vfx(SL_PlayVFX.VFXPrefabs prefab)
        {
            GameObject root;
            if (vfx.TryGetValue(prefab, out root) && root)
            {
                return root;
            }

            if (!Enum.IsDefined(prefab))
            {
                return null;
            }

            if (!holder)
            {
                GameObject h = new GameObject("SideLoaderVFX");
                h.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(h);
                holder = h.transform;
            }

            root = Node(prefab.ToString(), holder);
            root.AddComponent<VFXSystem>();
            switch (prefab)
            {
                case SL_PlayVFX.VFXPrefabs.Area_Amplified:
                    PS("Glow", root.transform);
                    ParticleSystem.MainModule green = PS("Runes", PS("Cloud", root.transform).transform).main;
                    green.startColor = new Color(0.2f, 1f, 0.4f, 1f);
                    break;
                case SL_PlayVFX.VFXPrefabs.VFXRuneDeez:
                    ParticleSystem.MainModule rune = PS("SingularRune", Node("Runes", root.transform).transform).main;
                    rune.startColor = new Color(0.1f, 0.45f, 1f, 1f);
                    break;
                default:
                    ParticleSystem swirl = PS("Swirl", root.transform);
                    ParticleSystem.MainModule main = swirl.main;
                    main.duration = 1.5f;
                    main.startLifetime = 1f;
                    Gradient fade = new Gradient();
                    fade.SetKeys(new[] { new GradientColorKey(new Color(0.6f, 0.3f, 1f), 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    ParticleSystem.ColorOverLifetimeModule overLife = swirl.colorOverLifetime;
                    overLife.enabled = true;
                    overLife.color = fade;
                    ParticleSystem.MainModule core = PS("Core", root.transform).main;
                    core.startColor = new Color(0.5f, 0.2f, 0.9f, 0.8f);
                    core.duration = 1f;
                    core.startLifetime = 0.5f;
                    PS("Dust", root.transform);
                    break;
            }

            vfx[prefab] = root;
            return root;
        }

        private static GameObject Node(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static ParticleSystem PS(string name, Transform parent)
        {
            return Node(name, parent).AddComponent<ParticleSystem>();
        }
    }
}

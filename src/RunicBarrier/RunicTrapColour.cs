/*
 * Recolours the sparkles on the two trap items by means of a hidden decoy particle system. Install
 * waits for the SideLoader packs, then inserts the decoy as the first child of each shared trap
 * visual, carrying the sparkles' start colour, so that a lookup for the first particle system
 * under the visual finds the decoy. Placed traps are registered from a StartInit postfix and from
 * a once-a-second sweep. LateTick then copies the decoy's alpha onto each trap's real sparkles
 * every frame. An alpha that stays below 1 without changing is turned back to full.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using SideLoader;

namespace RunicBarrier
{
    internal static class RunicTrapColour
    {
        // Name of the hidden particle system placed first under the trap's visual.
        private const string DECOY = "RunicTrapSolvitraDecoy";

        /// <summary>
        /// Both item IDs are also the filter Register uses.
        /// </summary>
        private static readonly int[] Traps = { 8000001, 8000002 };

        /// <summary>
        /// Seconds a decoy alpha below 1 may stay unchanged before the sparkles are forced back to
        /// full alpha.
        /// </summary>
        private const float STALL_SECONDS = 1f;

        /// <summary>
        /// Seconds between world sweeps in LateTick.
        /// </summary>
        private const float SWEEP_INTERVAL = 1f;

        /// <summary>
        /// Stops a second Install from running Run again or subscribing it twice.
        /// </summary>
        private static bool _installed;
        private static float _nextSweep;

        internal static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // Prefabs are only looked up once packs are loaded; otherwise Run waits for the event.
            if (SL.PacksLoaded) { Run(); }
            else { SL.OnPacksLoaded += Run; }
        }

        private static void Run()
        {
            // Holds visual instance IDs, so a visual shared by both items is prepared once.
            HashSet<int> seen = new HashSet<int>();

            foreach (int id in Traps)
            {
                Item prefab = ResourcesPrefabManager.Instance != null
                    ? ResourcesPrefabManager.Instance.GetItemPrefab(id) : null;
                Transform visual = prefab ? prefab.GetItemVisual() : null;
                if (!visual)
                {
                    RunicBarrierPlugin.Log.LogWarning(
                        "[RunicTrapColour] no visual for item " + id + " - left as it is.");
                    continue;
                }

                if (!seen.Add(visual.gameObject.GetInstanceID()))
                {
                    continue; // Already prepared (both traps share the visual).
                }

                RunicBarrierPlugin.Log.LogMessage("[RunicTrapColour] " + Prepare(visual) + " (item " + id + ")");
            }
        }

        private static string Prepare(Transform visual)
        {
            // A second Install must not build a second decoy.
            if (visual.Find(DECOY))
            {
                return "'" + visual.name + "' already has its decoy";
            }

            // The argument true includes inactive children. No decoy exists yet at this point, so
            // this finds the original sparkles.
            ParticleSystem sparkler = visual.GetComponentInChildren<ParticleSystem>(true);
            if (!sparkler)
            {
                return "'" + visual.name + "' has no particle system - nothing to do";
            }

            GameObject decoy = new GameObject(DECOY);
            decoy.transform.SetParent(visual, false);
            // Sibling index 0 puts the decoy ahead of the sparkles for GetComponentInChildren, as
            // the check at the end of this method reports.
            decoy.transform.SetSiblingIndex(0); // First in enumeration.
            ParticleSystem ps = decoy.AddComponent<ParticleSystem>();
            // Stops and clears the new system so it starts empty.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // An invisible system that never emits, carrying the sparkles' colour.
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            // Zero particles, disabled emission and a disabled renderer together keep the decoy
            // from drawing anything.
            main.maxParticles = 0;
            // The decoy starts with the sparkles' colour, which Follow later compares against to
            // detect the first change.
            Color colour = sparkler.main.startColor.color;
            main.startColor = colour;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;

            ParticleSystemRenderer r = decoy.GetComponent<ParticleSystemRenderer>();
            if (r)
            {
                r.enabled = false;
            }

            // Looked up again only to report in the log which system now comes first.
            ParticleSystem after = visual.GetComponentInChildren<ParticleSystem>(true);
            return "'" + visual.name + "': decoy added before '" + sparkler.name
                + "', first particle system now '" + (after ? after.name : "none")
                + "', sparkle colour " + colour;
        }

        /// <summary>
        /// Per-trap state. Untouched is the sparkles' colour with alpha 1 taken at bind. Touched is
        /// set once the decoy's colour first differs from it. LastAlpha and LastChange time how
        /// long the alpha has stayed unchanged.
        /// </summary>
        private class Tracked
        {
            public DeployableTrap Trap;
            public ItemVisual Visual;
            public ParticleSystem Decoy;
            public ParticleSystem Sparkles;
            public Color Untouched;
            public bool Touched;
            public float LastAlpha;
            public float LastChange;
        }

        /// <summary>
        /// Keyed by the trap's instance ID.
        /// </summary>
        private static readonly Dictionary<int, Tracked> _tracked = new Dictionary<int, Tracked>();
        /// <summary>
        /// Keys of destroyed traps, gathered during the loop and removed after it, since the
        /// dictionary cannot change while being enumerated.
        /// </summary>
        private static readonly List<int> _dead = new List<int>();

        // Called from the `DeployableTrap.StartInit` patch and from the sweep.
        internal static void Register(DeployableTrap trap)
        {
            // Other traps are ignored, and an already tracked trap keeps its existing entry.
            if (!trap || Array.IndexOf(Traps, trap.ItemID) < 0)
            {
                return;
            }

            int key = trap.GetInstanceID();
            if (!_tracked.ContainsKey(key))
            {
                _tracked[key] = new Tracked { Trap = trap };
            }
        }

        internal static void LateTick()
        {
            // The sweep runs at most once per interval, even while nothing is tracked.
            if (Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + SWEEP_INTERVAL;
                Sweep();
            }

            if (_tracked.Count == 0)
            {
                return;
            }

            _dead.Clear();

            foreach (KeyValuePair<int, Tracked> pair in _tracked)
            {
                Tracked t = pair.Value;
                // Destroyed traps test false and are dropped after the loop.
                if (!t.Trap)
                {
                    _dead.Add(pair.Key);
                    continue;
                }

                Follow(t);
            }

            for (int i = 0; i < _dead.Count; i++)
            {
                _tracked.Remove(_dead[i]);
            }
        }

        private static void Sweep()
        {
            if (ItemManager.Instance == null)
            {
                return;
            }

            // Over all world items; re-registering an already-tracked trap is a no-op.
            foreach (Item item in ItemManager.Instance.WorldItems.Values)
            {
                DeployableTrap trap = item as DeployableTrap;
                if (trap)
                {
                    Register(trap);
                }
            }
        }

        // Copies the decoy's alpha onto the sparkles; an alpha that stalls below 1 is restored.
        private static void Follow(Tracked t)
        {
            ItemVisual visual = t.Trap.CurrentVisual;
            if (!visual)
            {
                return;
            }

            // Rebinds when the trap's visual changed or a reference was lost. A failed bind leaves
            // the trap for another try next frame.
            if (visual != t.Visual || !t.Decoy || !t.Sparkles)
            {
                if (!Bind(t, visual))
                {
                    return;
                }
            }

            Color step = t.Decoy.main.startColor.color;
            if (!t.Touched)
            {
                // Until the decoy's colour first moves away from the untouched colour, the
                // sparkles are left as they are.
                if (step == t.Untouched)
                {
                    return;
                }
                t.Touched = true;
                t.LastAlpha = step.a;
                t.LastChange = Time.time;
            }
            else if (step.a != t.LastAlpha)
            {
                t.LastAlpha = step.a;
                t.LastChange = Time.time;
            }

            float alpha = step.a;
            // Example: the decoy alpha sits at 0.4 unchanged from t = 10. The sparkles copy 0.4
            // until t = 11, then get 1. An alpha that changes every frame is copied as it is.
            if (alpha < 1f && Time.time - t.LastChange >= STALL_SECONDS)
            {
                alpha = 1f;
            }

            ParticleSystem.MainModule main = t.Sparkles.main;
            Color write = main.startColor.color;
            // The sparkles keep their own RGB; only a differing alpha is written.
            if (write.a != alpha)
            {
                main.startColor = new Color(write.r, write.g, write.b, alpha);
            }
        }

        private static bool Bind(Tracked t, ItemVisual visual)
        {
            t.Visual = visual;
            t.Decoy = null;
            t.Sparkles = null;
            // A fresh bind restarts the untouched comparison for the new visual.
            t.Touched = false;

            Transform decoy = visual.transform.Find(DECOY);
            t.Decoy = decoy ? decoy.GetComponent<ParticleSystem>() : null;
            if (!t.Decoy)
            {
                return false;
            }

            // The first particle system that is not the decoy is taken as the sparkles.
            foreach (ParticleSystem ps in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps != t.Decoy)
                {
                    t.Sparkles = ps;
                    break;
                }
            }
            if (!t.Sparkles)
            {
                return false;
            }

            Color factory = t.Sparkles.main.startColor.color;
            // Alpha is fixed at 1, so the sparkles' current alpha does not count in the untouched
            // comparison.
            t.Untouched = new Color(factory.r, factory.g, factory.b, 1f);
            return true;
        }
    }

    [HarmonyPatch(typeof(DeployableTrap), "StartInit")]
    internal static class DeployableTrap_StartInit_RunicTrapColour
    {
        private static void Postfix(DeployableTrap __instance)
        {
            RunicTrapColour.Register(__instance);
        }
    }
}

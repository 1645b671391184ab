/*
 * On the host, every TICK_SECONDS, each living player carrying the LANTERN status with a lit
 * StealthLight exposes AI characters it can target to the Blinded status. Tick must be called
 * repeatedly; it clears the lit-bearer memory while loading, without a CharacterManager, or when
 * not host. Build collects, per target, one light ratio from each lantern. When a lantern has just
 * turned on, the target gets an instant chance to be blinded; otherwise the ratios are merged by
 * Combine into buildup. _lit and _primed remember which bearers were lit on the previous pass, and
 * _litSince times each target's exposure for the log.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RunicBarrier
{
    internal static class RunicBlind
    {
        internal const string STATUS = "Blinded";
        private const string LANTERN = "Runic Lantern Amplified";
        /// <summary>
        /// Per tick this gives 5 × 0.1 = 0.5 buildup when the combined ratio is 1.
        /// </summary>
        private static readonly float BUILDUP_PER_SECOND = 5f;
        private static readonly float TICK_SECONDS = 0.1f;

        /// <summary>
        /// Looked up lazily; Build does nothing until the prefab is found.
        /// </summary>
        private static StatusEffect _prefab;
        private static float _nextTick;
        /// <summary>
        /// False on the first pass after a reset, so lanterns already burning at that moment never
        /// count as freshly lit.
        /// </summary>
        private static bool _primed;
        private static readonly HashSet<string> _lit = new HashSet<string>();
        private static readonly HashSet<string> _litNow = new HashSet<string>();
        /// <summary>
        /// Per-target ratio lists are handed back to _spare each pass and reused, so a steady
        /// number of targets needs no new lists.
        /// </summary>
        private static readonly Dictionary<Character, List<float>> _ratios
            = new Dictionary<Character, List<float>>();
        private static readonly Stack<List<float>> _spare = new Stack<List<float>>();
        /// <summary>
        /// If several lanterns reach one target, the bearer processed last is credited with the
        /// buildup.
        /// </summary>
        private static readonly Dictionary<Character, Character> _dealer = new Dictionary<Character, Character>();
        private static readonly Dictionary<Character, float> _litSince = new Dictionary<Character, float>();
        private static readonly List<Character> _unlit = new List<Character>();

        /// <summary>
        /// Also true outside a room, so offline play runs the logic locally.
        /// </summary>
        private static bool IsHost { get { return !PhotonNetwork.isNonMasterClientInRoom; } }

        internal static bool IsBlind(Character c)
        {
            return c != null && c.StatusEffectMngr != null && c.StatusEffectMngr.GetStatusEffectOfName(STATUS) != null;
        }

        internal static void Tick()
        {
            CharacterManager cm = CharacterManager.Instance;
            if (cm == null || (NetworkLevelLoader.Instance && !NetworkLevelLoader.Instance.IsOverallLoadingDone) || !IsHost)
            {
                _lit.Clear();
                _primed = false;
                return;
            }
            if (Time.time < _nextTick) { return; }
            // Scheduled from the current time, not from the previous deadline, so a slow frame
            // delays later ticks instead of bunching them.
            _nextTick = Time.time + TICK_SECONDS;
            Build(cm);
        }

        private static void Build(CharacterManager cm)
        {
            if (_prefab == null && ResourcesPrefabManager.Instance != null)
            {
                _prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(STATUS);
            }
            if (_prefab == null) { return; }

            _litNow.Clear();
            foreach (List<float> spent in _ratios.Values) { spent.Clear(); _spare.Push(spent); }
            _ratios.Clear();
            _dealer.Clear();
            foreach (Character c in cm.Characters.Values)
            {
                // Only living players with a targeting system can act as lantern bearers.
                if (c == null || c.IsAI || !c.Alive || c.StatusEffectMngr == null || c.TargetingSystem == null) { continue; }
                StatusEffect effect = c.StatusEffectMngr.GetStatusEffectOfName(LANTERN);
                if (effect == null) { continue; }
                StealthLight light = effect.GetComponentInChildren<StealthLight>();
                Light source = light ? light.GetComponent<Light>() : null;
                if (source == null) { continue; }
                // Example: intensity 2, white colour (channel mean 1) and Multiplier 1 give 2.4; a
                // CheckPosition value of 1.2 then yields a ratio of 0.5.
                float brightness = 1.2f * source.intensity * ((source.color.r + source.color.g + source.color.b) / 3f) * light.Multiplier;
                if (brightness <= 0f) { continue; }
                string bearer = c.UID.Value;
                _litNow.Add(bearer);
                // True only when this bearer was unlit on the previous primed pass, i.e. the
                // lantern has just come on.
                bool fresh = _primed && !_lit.Contains(bearer);
                foreach (Character target in cm.Characters.Values)
                {
                    if (target == null || !target.IsAI || !target.Alive || target.StatusEffectMngr == null) { continue; }
                    if (!c.TargetingSystem.IsTargetable(target) || IsBlind(target)) { continue; }
                    float ratio = Mathf.Clamp01(light.CheckPosition(target.CenterPosition) / brightness);
                    if (ratio <= 0f) { continue; }
                    // The blind chance equals the ratio; a target blinded this way adds no
                    // buildup, and later lanterns skip it through IsBlind.
                    if (fresh && Random.value < ratio)
                    {
                        target.StatusEffectMngr.AddStatusEffect(_prefab, c);
                        RunicBarrierPlugin.Log.LogMessage($"[RunicBlind] {target.Name} blinded as {c.Name}'s lantern rose (chance {ratio * 100f:F0}%)");
                        continue;
                    }
                    List<float> spent;
                    if (!_ratios.TryGetValue(target, out spent)) { spent = _spare.Count > 0 ? _spare.Pop() : new List<float>(); _ratios[target] = spent; }
                    spent.Add(ratio);
                    _dealer[target] = c;
                }
            }
            // Copying _litNow into _lit makes this pass's bearers the "previous" set for the next
            // freshness check.
            _lit.Clear();
            foreach (string uid in _litNow) { _lit.Add(uid); }
            _primed = true;

            foreach (KeyValuePair<Character, List<float>> got in _ratios)
            {
                Character target = got.Key;
                // Skips destroyed targets and targets already blinded by an instant roll earlier
                // in this pass.
                if (!target || IsBlind(target)) { continue; }
                if (!_litSince.ContainsKey(target)) { _litSince[target] = Time.time; }
                int count = got.Value.Count;
                float top = Strongest(got.Value);
                float each = Combine(got.Value);
                // Example: ratios 0.8 and 0.4 combine to 0.8 + 0.2 = 1.0, adding 0.5 buildup this
                // tick.
                target.StatusEffectMngr.AddStatusEffectBuildUp(_prefab, BUILDUP_PER_SECOND * TICK_SECONDS * each, _dealer[target]);
                // Checked right after adding buildup so the log fires on the tick the threshold is
                // crossed and the exposure timer is dropped.
                if (IsBlind(target))
                {
                    // The x factor compares combined to strongest, e.g. 1.0 / 0.8 gives x1.25; top
                    // is positive because only ratios above zero are stored.
                    RunicBarrierPlugin.Log.LogMessage($"[RunicBlind] {target.Name} blinded by buildup after {Time.time - _litSince[target]:F1} s in the light ({count} {(count == 1 ? "lantern" : "lanterns")}, x{each / top:F2})");
                    _litSince.Remove(target);
                }
            }
            _unlit.Clear();
            // Targets are collected first and removed afterwards, because a dictionary cannot
            // change while it is being enumerated.
            foreach (Character target in _litSince.Keys)
            {
                if (!target || !_ratios.ContainsKey(target)) { _unlit.Add(target); }
            }
            foreach (Character target in _unlit) { _litSince.Remove(target); }
        }

        /// <summary>
        /// Returns 0 for an empty list, but every list reaching this method holds at least one
        /// ratio.
        /// </summary>
        private static float Strongest(List<float> ratios)
        {
            float hit = 0f;
            foreach (float r in ratios) { hit = Mathf.Max(hit, r); }
            return hit;
        }

        // Best-first: each weaker one adds half the share of the one before.
        internal static float Combine(List<float> ratios)
        {
            // Sorts the caller's list in place into ascending order, then walks it from the
            // largest value down; e.g. 0.9, 0.6, 0.4 give 0.9 + 0.3 + 0.1 = 1.3, and the result
            // stays below twice the largest ratio.
            ratios.Sort();
            float combined = 0f;
            float share = 1f;
            for (int i = ratios.Count - 1; i >= 0; i--)
            {
                combined += ratios[i] * share;
                share *= 0.5f;
            }
            return combined;
        }
    }
}

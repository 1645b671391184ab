using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunicBarrier
{
    /// <summary>
    /// The rules the one-shot status FX setups (StealthFX, TouchFX, SpeedFX) share with VFXTrim:
    /// called until every status resolves; stops for good after a full success, after any
    /// exception, or after MAX_ATTEMPTS calls that left a status unresolved. Each status's FX
    /// prefab is rewritten in place once, so every instance spawned afterwards inherits the change.
    /// </summary>
    internal sealed class StatusFXRewrite
    {
        private const int MAX_ATTEMPTS = 15;
        private readonly string _tag;
        private readonly string[] _statuses;
        private readonly Func<Transform, string> _rewrite;
        private readonly string _headline;
        private readonly string _gaveUpNote;
        private readonly HashSet<string> _rewritten = new HashSet<string>();

        private bool _done;
        private int _attempts;
        private bool _gaveUp;
        private string _report = "";

        internal StatusFXRewrite(string tag, string[] statuses, Func<Transform, string> rewrite, string headline, string gaveUpNote)
        {
            _tag = tag;
            _statuses = statuses;
            _rewrite = rewrite;
            _headline = headline;
            _gaveUpNote = gaveUpNote;
        }

        internal void TryOnce()
        {
            if (_done || _gaveUp)
            {
                return;
            }
            _attempts++;

            try
            {
                _done = DoStatuses();
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[" + _tag + "] threw: " + e);
                _gaveUp = true;
                return;
            }

            if (!_done && _attempts >= MAX_ATTEMPTS)
            {
                _gaveUp = true;
                RunicBarrierPlugin.Log.LogWarning("[" + _tag + "] gave up after " + _attempts + " attempts - " + _gaveUpNote + _report);
            }
        }

        private bool DoStatuses()
        {
            if (ResourcesPrefabManager.Instance == null)
            {
                return false;
            }
            bool all = true;
            for (int i = 0; i < _statuses.Length; i++)
            {
                if (_rewritten.Contains(_statuses[i]))
                {
                    continue;
                }
                // A missing status clears all; one with no FXPrefab is logged there and does not
                // block.
                Transform root = VFXTrim.ResolveFX(_statuses[i], ref all);
                if (root)
                {
                    _report += "\n    status '" + _statuses[i] + "': root '" + root.name + "'" + _rewrite(root);
                    _rewritten.Add(_statuses[i]);
                }
            }
            if (all)
            {
                RunicBarrierPlugin.Log.LogMessage("[" + _tag + "] " + _headline + (_report.Length > 0 ? _report : " no status had an FX prefab"));
            }
            return all;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SideLoader;
using SideLoader.Model;

namespace RunicBarrier
{
    // More than one SideLoader pack can change the same item or status,
    // and whichever applies last wins. Once every pack has loaded, RR's
    // templates that another pack also touches are applied again, so RR's
    // overrides win.
    //
    // Templates that create a new item or status are not re-applied, since
    // applying them twice would build a second copy; they are reported
    // instead.
    internal static class LoadOrder
    {
        private const string PACK = "Prirabex-Runes_Redone";
        /// <summary>
        /// Used to find RR's pack when it is not stored under PACK.
        /// </summary>
        private const int MARKER_ITEM = -88003;

        // ContentTemplate.ApplyActualTemplate is not public, so it is
        // reached by reflection.
        private static readonly MethodInfo ApplyActual =
            AccessTools.Method(typeof(ContentTemplate), "ApplyActualTemplate");
        /// <summary>
        /// SL.folderPacks is private, so it is also read by reflection. It is null when the field
        /// does not exist, and Run then only logs a warning.
        /// </summary>
        private static readonly FieldInfo FolderPacks =
            AccessTools.Field(typeof(SL), "folderPacks");

        /// <summary>
        /// Guards against a second subscription, which would re-apply every template twice per
        /// load.
        /// </summary>
        private static bool _installed;

        internal static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // When the packs have already loaded, Run is called at once rather than waiting for an
            // event that has already fired. Either way it is subscribed, so Run runs again on every
            // later OnPacksLoaded.
            if (SL.PacksLoaded)
            {
                Run();
            }

            SL.OnPacksLoaded += Run;
        }

        private static void Run()
        {
            try
            {
                // "as" gives null if the field holds some other type, which is handled as "not
                // found".
                var packs = FolderPacks == null
                    ? null
                    : FolderPacks.GetValue(null) as Dictionary<string, SLPack>;

                if (packs == null || ApplyActual == null)
                {
                    RunicBarrierPlugin.Log.LogWarning(
                        "[LoadOrder] SideLoader's packs or apply method not found "
                        + "- RR's overrides are left to SideLoader's order.");
                    return;
                }

                SLPack rr = FindRR(packs);
                if (rr == null)
                {
                    RunicBarrierPlugin.Log.LogWarning(
                        "[LoadOrder] RR's SideLoader pack not found "
                        + "- nothing re-applied.");
                    return;
                }

                // Each ID keeps only the first other pack seen using it, so a reported conflict
                // names that pack alone.
                var items = new Dictionary<int, string>();
                var statuses = new Dictionary<string, string>();

                foreach (var pack in packs)
                {
                    // RR's pack is skipped by reference, so its own templates never count as
                    // conflicts.
                    if (pack.Value == rr)
                    {
                        continue;
                    }

                    foreach (SL_Item t in pack.Value.GetContentOfType<SL_Item>().Values)
                    {
                        // For example, New_ItemID -1 with Target_ItemID 2000010 gives 2000010, and
                        // New_ItemID 5000 gives 5000.
                        int id = AppliedID(t);
                        if (!items.ContainsKey(id))
                        {
                            items[id] = pack.Key;
                        }
                    }

                    foreach (SL_StatusEffect s in pack.Value.GetContentOfType<SL_StatusEffect>().Values)
                    {
                        string id = AppliedIdentifier(s);
                        if (!string.IsNullOrEmpty(id) && !statuses.ContainsKey(id))
                        {
                            statuses[id] = pack.Key;
                        }
                    }
                }

                int redone = 0;
                string overridden = "";

                foreach (SL_Item t in rr.GetContentOfType<SL_Item>().Values)
                {
                    int id = AppliedID(t);
                    string other;
                    // Only RR templates that another pack also uses are re-applied. All others
                    // keep the order SideLoader gave them.
                    if (!items.TryGetValue(id, out other))
                    {
                        continue;
                    }

                    if (!InPlace(t))
                    {
                        overridden += "\n    WARNING item " + id + " '" + t.Name
                            + "' is a new item of RR's, and " + other + " uses the same ID"
                            + " - not re-applied";
                        continue;
                    }

                    // ApplyActualTemplate takes no arguments. If it throws, the catch below ends
                    // the whole run and the remaining templates are not re-applied.
                    ApplyActual.Invoke(t, null);
                    redone++;
                    overridden += "\n    item " + id + " '" + t.Name
                        + "' (also in " + other + ")";
                }

                foreach (SL_StatusEffect s in rr.GetContentOfType<SL_StatusEffect>().Values)
                {
                    string id = AppliedIdentifier(s);
                    string other;
                    if (string.IsNullOrEmpty(id) || !statuses.TryGetValue(id, out other))
                    {
                        continue;
                    }

                    if (!InPlace(s))
                    {
                        overridden += "\n    WARNING status '" + id
                            + "' is a new status of RR's, and " + other
                            + " uses the same identifier - not re-applied";
                        continue;
                    }

                    ApplyActual.Invoke(s, null);
                    redone++;
                    overridden += "\n    status '" + id + "' (also in " + other + ")";
                }

                // Empty only when nothing collided. Warnings alone make it non-empty even when
                // redone is 0.
                if (overridden.Length == 0)
                {
                    RunicBarrierPlugin.Log.LogMessage(
                        "[LoadOrder] no other pack overrides RR's items or "
                        + "statuses - nothing to re-apply.");
                }
                else
                {
                    RunicBarrierPlugin.Log.LogMessage(
                        "[LoadOrder] RR's overrides re-applied after every pack ("
                        + redone + "):" + overridden);
                }
            }
            catch (Exception e)
            {
                RunicBarrierPlugin.Log.LogError("[LoadOrder] threw: " + e);
            }
        }

        // RR's pack is found by its name, or else as the pack that defines
        // the marker item.
        private static SLPack FindRR(Dictionary<string, SLPack> packs)
        {
            SLPack byName;
            // A key that maps to a null pack falls through to the marker search.
            if (packs.TryGetValue(PACK, out byName) && byName != null)
            {
                return byName;
            }

            foreach (var pack in packs)
            {
                foreach (SL_Item t in pack.Value.GetContentOfType<SL_Item>().Values)
                {
                    // The first pack in dictionary order that defines the marker is taken.
                    if (t.New_ItemID == MARKER_ITEM)
                    {
                        return pack.Value;
                    }
                }
            }

            return null;
        }

        // The ID a template ends up applied under: its new ID if it has
        // one, otherwise the ID of the item it changes.
        private static int AppliedID(SL_Item t)
        {
            return t.New_ItemID == -1 ? t.Target_ItemID : t.New_ItemID;
        }

        // A template changes an item in place when it keeps the target's ID.
        private static bool InPlace(SL_Item t)
        {
            // A new ID equal to the target ID still counts as changing the item in place.
            return t.New_ItemID == -1 || t.New_ItemID == t.Target_ItemID;
        }

        // The identifier a status template ends up applied under.
        private static string AppliedIdentifier(SL_StatusEffect s)
        {
            // An empty StatusIdentifier means the template edits the target status.
            return string.IsNullOrEmpty(s.StatusIdentifier)
                ? s.TargetStatusIdentifier
                : s.StatusIdentifier;
        }

        private static bool InPlace(SL_StatusEffect s)
        {
            return string.IsNullOrEmpty(s.StatusIdentifier)
                || s.StatusIdentifier == s.TargetStatusIdentifier;
        }
    }
}

/*
 * BepInEx entry point for the bow module. Awake stores the instance, the logger and a Harmony
 * instance keyed by GUID, hooks RunicBowManager onto three SideLoader loading events, and then
 * applies Harmony patches from the types in this assembly whose namespace is RunicBow.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;

namespace RunicBow
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.sinai.SideLoader")]
    [BepInDependency("com.prirabex.customeffects", "1.2.0")]
    [BepInDependency("com.SpicerXD.RaidMode", BepInDependency.DependencyFlags.SoftDependency)]
    public class RunicBowPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.prirabex.runesredone.bow";
        public const string NAME = "Runes Redone - Bow";
        public const string VERSION = "1.1.0";

        public static RunicBowPlugin Instance;
        public static Harmony harmony;
        internal static ManualLogSource Log;

        internal void Awake()
        {
            Instance = this;
            Log = Logger;
            harmony = new Harmony(GUID);

            //--------------
            // SIDELOADER
            //--------------
            SL.BeforePacksLoaded += RunicBowManager.BeforePacksLoaded;
            SL.OnPacksLoaded += RunicBowManager.OnPacksLoaded;
            SL.OnGameplayResumedAfterLoading += RunicBowManager.OnGameplayResumed;

            // The event subscriptions come before the try, so they stay in place even if patching
            // fails.
            try
            {
                //--------------
                // HARMONY PATCHING
                //--------------
                foreach (var patchType in AccessTools.GetTypesFromAssembly(typeof(RunicBowPlugin).Assembly))
                {
                    // The match is exact, so types in nested namespaces are skipped.
                    if (patchType.Namespace == "RunicBow")
                    {
                        harmony.CreateClassProcessor(patchType).Patch();
                    }
                }
            }
            catch (Exception e)
            {
                // One failing type ends the loop, so types after it in the assembly are not
                // patched.
                Log.LogError("Harmony patching failed - the bow will not work correctly: " + e);
            }

            Log.LogMessage(NAME + " " + VERSION + " loaded.");
        }
    }
}

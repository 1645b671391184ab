// Stand-in for the two HarmonyX members the mod calls that Lib.Harmony 2.4.3 lacks; both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        public static void PatchAll(this Harmony h, Type t) => h.CreateClassProcessor(t).Patch();

        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}

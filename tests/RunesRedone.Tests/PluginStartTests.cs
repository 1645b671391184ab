/*
 * Checks that both plug-ins came up during the fixture's start-up. It searches the captured start
 * log for expected lines. It asks Harmony which methods carry the barrier plug-in's GUID as a
 * patch owner. It reflects into SideLoader's private static event fields to list the subscribed
 * handlers by name. The tests only read state the fixture left behind, so they share the "Plugins"
 * collection with it.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RunicBarrier;
using RunicBow;
using SideLoader;
using Xunit;

namespace RunesRedone.Tests
{
    [Collection("Plugins")]
    public class PluginStartTests
    {
        /// <summary>
        /// Reads the private static event field named slEvent off SL and turns each subscriber into
        /// "DeclaringType.Method", so handlers can be matched by name. A wrong field name or an
        /// event with no subscribers gives a null reference here rather than an empty array.
        /// </summary>
        static string[] Handlers(string slEvent)
        {
            Delegate d = (Delegate)typeof(SL).GetField(slEvent, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return d.GetInvocationList().Select(h => h.Method.DeclaringType.Name + "." + h.Method.Name).ToArray();
        }

        [Fact]
        public void BarrierPluginStartsWithItsHookPatchesSoundsAndPackHooks()
        {
            string log = PluginFixture.StartLog;
            Assert.Contains("[RunicBarrier 1.1.0] loaded, WARD model.", log);
            Assert.Contains("[RunicBarrier] OnReceiveHit hook installed.", log);
            Assert.Contains("[RunicBarrier] impact sounds: 4 in rotation", log);
            // The shipped pack, alone: found, nothing to re-apply.
            Assert.Contains("[LoadOrder] no other pack overrides RR's items or statuses - nothing to re-apply.", log);

            // The hit-point prefix plus the 14 patch classes (Blast.Shoot counts twice).
            string[] patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(RunicBarrierPlugin.GUID))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            // An exact count, so a patch added to or dropped from anywhere in the plug-in fails
            // this test.
            Assert.Equal(16, patched.Length);
            Assert.Contains("Character.OnReceiveHit", patched);
            Assert.Contains("ShootProjectile.ProcessAffectInfos", patched);

            // Both plug-ins hook OnPacksLoaded, so Contains is used rather than Equal and the
            // other plug-in's handlers may sit alongside.
            string[] onLoaded = Handlers("OnPacksLoaded");
            Assert.Contains("LoadOrder.Run", onLoaded);
            Assert.Contains("RunicTrapColour.Run", onLoaded);
            Assert.Contains("SummonIcon.Run", onLoaded);
        }

        [Fact]
        public void BowPluginStartsWithItsSideLoaderHandlers()
        {
            string log = PluginFixture.StartLog;
            Assert.Contains("[Message:" + RunicBowPlugin.NAME + "] Runes Redone - Bow 1.1.0 loaded.", log);
            Assert.Contains("[RunicBow] packs loaded: bow -88000 'Runic Bow' shoots -88001 'Runic Arrow', loaded visual ready.", log);
            Assert.Contains("RunicBowManager.BeforePacksLoaded", Handlers("BeforePacksLoaded"));
            Assert.Contains("RunicBowManager.OnPacksLoaded", Handlers("OnPacksLoaded"));
            Assert.Contains("RunicBowManager.OnGameplayResumed", Handlers("OnGameplayResumedAfterLoading"));
        }
    }
}

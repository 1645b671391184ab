/*
 * Checks the Barrier plug-in's ward against the fixture's local player, which is moved to a spot
 * far from the origin so that spawned characters and projectiles near it can be told apart and
 * removed. Each test raises a ward status, strikes the player through the game's own ReceiveHit
 * flow and then reads back health, mana, the status, cue children, played sounds and the log.
 * Between them, Reset clears the ward statuses and puts vitals and stats back to neutral values.
 * Tests share the "Plugins" collection, so they run one at a time against the same started
 * plug-ins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using Xunit;

namespace RunesRedone.Tests
{
    /// <summary>
    /// The ward of the Barrier plug-in (jobs 3, 4, 5): the fixture's local player, moved far out, is struck
    /// through the game's hit flow while the started plug-in watches it.
    /// </summary>
    [Collection("Plugins")]
    public sealed class WardTests : IDisposable
    {
        /// <summary>
        /// Status identifier names; Reset removes both, so a ward left over from one test never
        /// carries into the next.
        /// </summary>
        const string Ward = "RunicBarrier", Amplified = "RunicBarrierAmplified";
        static readonly Vector3 Far = new Vector3(9000f, 0f, 0f);
        readonly PluginFixture _fixture;
        readonly Character _p;
        /// <summary>
        /// Characters this test spawned, destroyed in Dispose so they don't stay in the character
        /// list for later tests.
        /// </summary>
        readonly List<UnityEngine.Object> _spawned = new List<UnityEngine.Object>();

        public WardTests(PluginFixture fixture)
        {
            _fixture = fixture;
            _p = fixture.Player;
            _p.Teleport(Far, Quaternion.identity);
            Reset();
            FrameLoop.Run(2.1f);   // the scan has watched the player
        }

        /// <summary>
        /// Undoes everything a test may leave behind: spawned characters, cue objects under the
        /// player, and projectiles within 10 units of the far spot. It then moves the player back
        /// to the origin and ticks once so the move takes effect before the next test.
        /// </summary>
        public void Dispose()
        {
            foreach (UnityEngine.Object o in _spawned) UnityEngine.Object.DestroyImmediate(o);
            foreach (Transform t in _p.GetComponentsInChildren<Transform>(true))
                if (t && t.name == "RunicBarrierCue") UnityEngine.Object.DestroyImmediate(t.gameObject);
            foreach (Projectile s in UnityEngine.Object.FindObjectsOfType<Projectile>())
                if ((s.transform.position - Far).magnitude < 10f) UnityEngine.Object.DestroyImmediate(s.gameObject);
            Reset();
            _p.Teleport(Vector3.zero, Quaternion.identity);
            FrameLoop.Tick();
        }

        /// <summary>
        /// Nine-entry arrays of zeros remove all protection and resistance, Barrier 0 adds nothing,
        /// and a ManaCostModifier of 1 leaves mana drain unscaled, so each test starts from plain
        /// 100/100 vitals.
        /// </summary>
        void Reset()
        {
            _p.StatusEffectMngr.RemoveStatusWithIdentifierName(Ward);
            _p.StatusEffectMngr.RemoveStatusWithIdentifierName(Amplified);
            _p.Stats.SetVitals(100f, 100f);
            _p.Stats.DamageProtection = new float[9];
            _p.Stats.DamageResistance = new float[9];
            _p.Stats.Barrier = 0f;
            _p.Stats.ManaCostModifier = 1f;
        }

        /// <summary>
        /// A null status adds nothing, which lets the unwarded SplitBranches case share the same
        /// code path.
        /// </summary>
        static void Raise(Character c, string status)
        {
            if (status != null) c.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(status), null);
        }

        // A hit through the game's flow; damages[i] is the damage of DamageType.Types i.
        static void Hit(Character c, Vector3 at, params float[] damages)
        {
            List<DamageType> list = new List<DamageType>();
            // Zero entries are skipped, so { 10, 0, 0, 0, 5, 10 } gives a three-type list. An
            // entry's index is cast straight to DamageType.Types.
            for (int i = 0; i < damages.Length; i++) if (damages[i] > 0f) list.Add(new DamageType((DamageType.Types)i, damages[i]));
            c.ReceiveHit(null, new DamageList(list.ToArray()), Vector3.forward, at, null);
        }

        /// <summary>
        /// dx offsets along x from the far spot. The ai flag is passed on to
        /// GameWorld.SpawnCharacter, and the scan is expected to ignore AI characters.
        /// </summary>
        Character Spawn(string name, float dx, bool ai)
        {
            Character c = GameWorld.SpawnCharacter(name, Far + new Vector3(dx, 0f, 0f), false, ai);
            _spawned.Add(c.gameObject);
            return c;
        }

        static Transform Cue(Character c) { return c.transform.Find("RunicBarrierCue"); }

        [Fact]
        public void WardedHitIsSplitBetweenHealthAndMana()
        {
            Raise(_p, Ward);
            int mark = PluginFixture.Mark();
            // With the ward up, a 20-damage hit leaves 88 health and 88 mana, so 12 is taken from
            // each pool.
            Hit(_p, _p.CenterPosition, 20f);
            Assert.Equal(88f, _p.Stats.CurrentHealth, 3);
            Assert.Equal(88f, _p.Stats.CurrentMana, 3);
            Assert.Contains("SPLIT #", PluginFixture.Log(mark));
        }

        // Tier, flat protection, consumption modifier, the Barrier on the weakest-resisted non-physical type
        // (Frost 5 at 10% beside Fire 10 at 20%), partial payment that collapses the ward, and no ward.
        [Theory]
        [InlineData(Amplified, new[] { 20f }, 0f, 0f, 1f, 100f, 90f, 90f, true)]
        [InlineData(Ward, new[] { 20f }, 5f, 0f, 1f, 100f, 88f, 93f, true)]
        [InlineData(Ward, new[] { 20f }, 0f, 0f, 1.5f, 100f, 88f, 82f, true)]
        [InlineData(Ward, new[] { 10f, 0f, 0f, 0f, 5f, 10f }, 0f, 4f, 1f, 100f, 85f, 88f, true)]
        [InlineData(Ward, new[] { 20f }, 0f, 0f, 1f, 6f, 82f, 0f, false)]
        [InlineData(null, new[] { 20f }, 0f, 0f, 1f, 100f, 80f, 100f, false)]
        public void SplitBranches(string status, float[] hit, float protection, float barrier, float costModifier,
            float mana, float health, float manaAfter, bool wardAfter)
        {
            Raise(_p, status);
            // Vitals are set after Raise, so mana is exactly the case's value when the hit lands.
            _p.Stats.SetVitals(100f, mana);
            _p.Stats.DamageProtection[0] = protection;
            // Frost (4) is set lower than Fire (5), which makes Frost the weakest-resisted
            // non-physical type for the Barrier case.
            _p.Stats.DamageResistance[4] = 0.1f;
            _p.Stats.DamageResistance[5] = 0.2f;
            _p.Stats.Barrier = barrier;
            _p.Stats.ManaCostModifier = costModifier;
            Hit(_p, _p.CenterPosition, hit);
            Assert.Equal(health, _p.Stats.CurrentHealth, 3);
            Assert.Equal(manaAfter, _p.Stats.CurrentMana, 3);
            Assert.Equal(wardAfter, _p.StatusEffectMngr.HasStatusEffect(Ward) || _p.StatusEffectMngr.HasStatusEffect(Amplified));
        }

        [Theory]
        [InlineData(Ward)]
        [InlineData(Amplified)]
        public void WardCollapsesAtZeroManaAndTheSessionIsLogged(string status)
        {
            int mark = PluginFixture.Mark();
            Raise(_p, status);
            // One tick lets the plug-in see the new ward and log the session start before mana is
            // drained.
            FrameLoop.Tick();
            Assert.Contains("ward session started", PluginFixture.Log(mark));
            _p.Stats.SetVitals(100f, 0f);
            // The collapse is expected on the first tick at zero mana. The session end is only
            // checked after one more tick.
            FrameLoop.Tick();
            Assert.False(_p.StatusEffectMngr.HasStatusEffect(status));
            FrameLoop.Tick();
            string log = PluginFixture.Log(mark);
            Assert.Contains("WARD COLLAPSED on Player - out of Mana, status removed", log);
            Assert.Contains("ward ended", log);
        }

        [Fact]
        public void SplitHitGetsCueSoundSparkAndBlastAtTheHitPoint()
        {
            Raise(_p, Ward);
            List<GlobalAudioManager.Sounds> played = Global.AudioManager.Played;
            int sounds = played.Count;
            Vector3 at = Far + new Vector3(0.2f, 1.3f, 0.1f);
            Hit(_p, at, 20f);

            Transform cue = Cue(_p);
            Assert.True(cue);
            // The cue is placed at the exact hit point, not at the player's centre.
            Assert.True((cue.position - at).magnitude < 1e-4f);
            Assert.Equal(sounds + 1, played.Count);
            Assert.StartsWith("CS_GolemShielded_ShieldImpact_0", played[sounds].ToString());
            // Single also asserts that exactly one projectile carries a SparkFollow behaviour, so
            // only one spark was made.
            Projectile spark = UnityEngine.Object.FindObjectsOfType<Projectile>().Single(p => p.GetComponents<MonoBehaviour>().Any(b => b.GetType().Name == "SparkFollow"));
            Assert.True((spark.transform.position - at).magnitude < 1e-4f);
            Assert.False(spark.transform.Find("ProjectileFX").gameObject.activeSelf);
            Blast blast = cue.GetComponentInChildren<Blast>(true);
            // The blast under the cue is expected to be scaled down to 0.07, with its ProjectileFX
            // child switched off, as on the spark.
            Assert.Equal(0.07f, blast.transform.localScale.x, 4);
            Assert.False(blast.transform.Find("ProjectileFX").gameObject.activeSelf);

            // The spark follows the cue as the player moves, and stays put once the cue is gone.
            _p.Teleport(Far + Vector3.right, Quaternion.identity);
            FrameLoop.Tick();
            Assert.True(spark);
            // The spark keeps tracking the cue's new world position after the player moves one
            // unit.
            Assert.True((spark.transform.position - cue.position).magnitude < 1e-4f);

            // Further hits, a frame apart: never the same sound twice in a row.
            for (int i = 0; i < 16; i++)
            {
                // Hits of 1 damage, one tick apart. Each one is expected to add a sound, so the
                // last two entries always come from two separate hits.
                Hit(_p, at, 1f);
                FrameLoop.Tick();
                Assert.NotEqual(played[played.Count - 2], played[played.Count - 1]);
            }
            // After 8.1 seconds the cue is expected to be gone while the spark object still
            // exists.
            FrameLoop.Run(8.1f);
            Assert.False(Cue(_p));
            Assert.True(spark);
        }

        // An ally's hit while their ward is up gets the cue and passes whole; a second hit in the same frame
        // gets no second cue; the scan watches players once, also when they leave the list and come back, and never AI.
        [Fact]
        public void AllyGetsCueOnlyAndOneCueAFrame()
        {
            Character ally = Spawn("WardAlly", 3f, false), ai = Spawn("WardBandit", 6f, true);
            // Gives the scan time to see both spawns. Taking the ally out of the list and putting
            // it back, with 2.1 seconds each, checks that coming back does not subscribe the
            // handler a second time.
            FrameLoop.Run(4.2f);
            CharacterManager.Instance.Characters.Remove(ally.UID.Value);
            FrameLoop.Run(2.1f);
            CharacterManager.Instance.Characters.Add(ally.UID.Value, ally);
            FrameLoop.Run(2.1f);
            Assert.Single(ally.OnHitPreResistance.GetInvocationList());
            // An AI character's delegate stays null because the scan never subscribes to it.
            Assert.Null(ai.OnHitPreResistance);

            Raise(ally, Ward);
            Hit(ally, ally.CenterPosition, 20f);
            Assert.Equal(80f, ally.Stats.CurrentHealth, 3);
            // The ally's ward shows a cue only. The whole 20 goes to health and mana stays at 100.
            Assert.Equal(100f, ally.Stats.CurrentMana, 3);
            Assert.True(Cue(ally));

            FrameLoop.Tick();
            Raise(_p, Ward);
            Hit(_p, _p.CenterPosition, 20f);
            Hit(_p, _p.CenterPosition, 20f);
            // 76 = 100 − 12 − 12, so both same-frame hits are split, and the Single check below
            // confirms only one cue was made.
            Assert.Equal(76f, _p.Stats.CurrentHealth, 3);
            Assert.Single(_p.GetComponentsInChildren<Transform>(true), t => t.name == "RunicBarrierCue");
        }

        // Unloading drops the handler and the patches and reports the sound tally; starting again restores both plug-ins.
        [Fact]
        public void UnloadUndoesTheWardAndRestartBringsItBack()
        {
            Raise(_p, Ward);
            Hit(_p, _p.CenterPosition, 10f);
            int mark = PluginFixture.Mark();
            Chainloader.Unload();
            string log = PluginFixture.Log(mark);
            Assert.Contains("sound tally over", log);
            Assert.Contains("[RunicBarrier] unloaded.", log);
            Assert.Null(_p.OnHitPreResistance);
            // No Harmony patch anywhere may still list the Barrier's owner id after unloading.
            Assert.DoesNotContain("com.prirabex.runesredone.barrier", Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));

            int sounds = Global.AudioManager.Played.Count;
            _p.Stats.SetVitals(100f, 100f);
            Hit(_p, _p.CenterPosition, 20f);
            Assert.Equal(80f, _p.Stats.CurrentHealth, 3);
            // With the plug-in unloaded, a warded hit lands whole and plays no sound.
            Assert.Equal(sounds, Global.AudioManager.Played.Count);

            mark = PluginFixture.Mark();
            // The list is refilled with the restarted plug-ins so that later tests see the new
            // instances.
            _fixture.Plugins.Clear();
            _fixture.Plugins.AddRange(Chainloader.Start(typeof(RunicBarrier.RunicBarrierPlugin).Assembly));
            FrameLoop.Run(2.1f);
            log = PluginFixture.Log(mark);
            Assert.Contains("OnReceiveHit hook installed.", log);
            Assert.Contains("Runes Redone - Bow 1.1.0 loaded.", log);
            // The Barrier's pack hooks are guarded and stay single. The Bow plug-in has no OnDestroy, so its
            // Awake hooks RunicBowManager a second time; the second hooks are taken off for the later tests.
            foreach (string e in new[] { "BeforePacksLoaded", "OnPacksLoaded", "OnGameplayResumedAfterLoading" })
            {
                // Reads the private static delegate fields on SL by reflection, since their
                // handler lists can't be reached otherwise.
                FieldInfo f = typeof(SL).GetField(e, BindingFlags.Static | BindingFlags.NonPublic);
                Delegate[] hooks = ((Delegate)f.GetValue(null)).GetInvocationList();
                // Every non-Bow handler method has to appear exactly once. Bow handlers are
                // expected twice, and bow[1], the second copy, is removed.
                Assert.All(hooks.Where(h => h.Method.DeclaringType.Name != "RunicBowManager").GroupBy(h => h.Method), g => Assert.Single(g));
                Delegate[] bow = hooks.Where(h => h.Method.DeclaringType.Name == "RunicBowManager").ToArray();
                Assert.Equal(2, bow.Length);
                f.SetValue(null, Delegate.Remove((Delegate)f.GetValue(null), bow[1]));
            }
            _p.Stats.SetVitals(100f, 100f);
            Hit(_p, _p.CenterPosition, 20f);
            // After the restart the ward splits again (88 health) and plays exactly one new sound.
            Assert.Equal(88f, _p.Stats.CurrentHealth, 3);
            Assert.Equal(sounds + 1, Global.AudioManager.Played.Count);
        }
    }
}

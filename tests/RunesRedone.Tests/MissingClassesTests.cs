/*
 * Checks the plugin's flash shooter, its speed, touch and stealth status FX, the trap status icons
 * and the Runic Bow's pack and scene-load handling, both on the spawned objects and in the plugin
 * log. The log checks read only what was written after `PluginFixture.Mark()`, or the whole log
 * for work done at startup. Each FX setup keeps its own private progress state. `Restart` resets
 * that state by reflection so that the frame loop runs the setup again, after a test has taken a
 * prefab away to watch the retries. Tests destroy their characters through `Drop` and put back any
 * prefab, icon or light they changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RunicBarrier;
using SideLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RunesRedone.Tests
{
    // The project's own classes (jobs 16, 21, 22, 23), each through the started plug-ins.
    [Collection("Plugins")]
    public class MissingClassesTests
    {
        public MissingClassesTests(PluginFixture fixture) { }

        /// <summary>
        /// All characters spawn around x = 3000, clear of the other test classes, which use 7000
        /// and 8000.
        /// </summary>
        static readonly Vector3 At = new Vector3(3000f, 0f, 0f);

        static ResourcesPrefabManager Prefabs { get { return ResourcesPrefabManager.Instance; } }

        // Puts an FX setup back to "not yet tried" for the given statuses, as at start.
        static void Restart(string type, params string[] statuses)
        {
            // Reads the static non-public `Setup` object of the named plugin type. Its private
            // instance fields are then put back to their starting values.
            object setup = typeof(RunicBarrierPlugin).Assembly.GetType(type).GetField("Setup", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
            Type t = setup.GetType();
            t.GetField("_done", F).SetValue(setup, false);
            t.GetField("_gaveUp", F).SetValue(setup, false);
            t.GetField("_attempts", F).SetValue(setup, 0);
            t.GetField("_report", F).SetValue(setup, "");
            // Only the listed statuses become eligible for rewriting again. The rest stay marked
            // as done.
            foreach (string s in statuses) ((HashSet<string>)t.GetField("_rewritten", F).GetValue(setup)).Remove(s);
        }

        static void Drop(params Character[] characters)
        {
            foreach (Character c in characters) Object.Destroy(c.gameObject);
            // One tick lets the pending destroys take effect.
            FrameLoop.Tick();
        }

        static Transform FXOn(Character c, string status)
        {
            // Adds the status to the character and returns the first child of the added effect,
            // which these tests treat as its FX root.
            return c.StatusEffectMngr.AddStatusEffect(Prefabs.GetStatusEffectPrefab(status), c).transform.GetChild(0);
        }

        static Blast Shoot(ShootBlast shooter, Character caster)
        {
            Blast[] before = Object.FindObjectsOfType<Blast>();
            shooter.Affect(caster);
            // Compares the Blasts that exist before and after the cast. `Single` throws unless the
            // cast created exactly one new blast.
            return Object.FindObjectsOfType<Blast>().Except(before).Single();
        }

        [Fact]
        public void FlashSwellsAndAimsAtTheCastersTarget()
        {
            Character caster = GameWorld.SpawnCharacter("Flasher", At, true, false);
            // The foe sits at a (3, 0, 4) offset, 5 m away, so that an aim toward it differs
            // clearly from plain forward.
            Character foe = GameWorld.SpawnCharacter("FlashFoe", At + new Vector3(3f, 0f, 4f), false, true);
            caster.TargetingSystem.LockedCharacter = foe;
            // Learning item 8100210 yields the rune whose `RunicFlash` child holds the shooter.
            Item rune = caster.Inventory.SkillKnowledge.Learn(8100210);

            int mark = PluginFixture.Mark();
            Blast orb = Shoot(rune.transform.Find("RunicFlash").GetComponentInChildren<ShootBlast>(true), caster);

            Assert.True(orb.GetComponent<RunicFlameMark>());
            Vector3 aim = (foe.CenterPosition - At).normalized;
            // The orb's forward must be within 0.001 of the unit vector from the cast point to the
            // foe's centre.
            Assert.True(Vector3.Distance(aim, orb.transform.forward) < 1e-3f);
            Assert.Contains("Flasher's flash aimed at FlashFoe", PluginFixture.Log(mark));
            // The orb starts at scale 0.2. It is between 0.3 and 0.95 at 0.15 s and has reached 1
            // by 0.35 s.
            Assert.Equal(0.2f, orb.transform.localScale.x, 3);
            FrameLoop.Run(0.15f);
            Assert.InRange(orb.transform.localScale.x, 0.3f, 0.95f);
            FrameLoop.Run(0.2f);
            Assert.Equal(1f, orb.transform.localScale.x, 3);
            Drop(caster, foe);
        }

        [Fact]
        public void UnmarkedShooterKeepsItsDirectionAndSize()
        {
            Character caster = GameWorld.SpawnCharacter("PlainCaster", At, true, false);
            Character foe = GameWorld.SpawnCharacter("PlainFoe", At + new Vector3(3f, 0f, 4f), false, true);
            caster.TargetingSystem.LockedCharacter = foe;
            // A bare `ShootBlast` that is not under the flash rune, given a content blast, even
            // though a target is locked.
            ShootBlast plain = new GameObject("PlainShooter").AddComponent<ShootBlast>();
            plain.transform.SetParent(caster.transform, false);
            plain.BaseBlast = Content.GetBlast("PlainBlast");

            Blast shot = Shoot(plain, caster);

            Assert.False(shot.GetComponent<RunicFlameMark>());
            // Without the mark it fires straight forward at full size, so the aiming and swelling
            // apply only to the flash.
            Assert.True(Vector3.Distance(Vector3.forward, shot.transform.forward) < 1e-3f);
            Assert.Equal(1f, shot.transform.localScale.x, 3);
            Drop(caster, foe);
        }

        [Fact]
        public void SpeedFXTrailsInTheWorld()
        {
            // Calling `Log()` without a mark reads the whole log, including the line the setup
            // wrote at startup.
            Assert.Contains("[SpeedFX] speed fx, particles in World space:", PluginFixture.Log());
            Character runner = GameWorld.SpawnCharacter("Runner", At, true, false);
            foreach (ParticleSystem ps in FXOn(runner, "RunicSpeedAmplified").GetComponentsInChildren<ParticleSystem>(true))
                Assert.Equal(ParticleSystemSimulationSpace.World, ps.main.simulationSpace);
            Drop(runner);
        }

        [Fact]
        public void SpeedFXRetriesAMissingStatusThenGivesUp()
        {
            StatusEffect amplified = Prefabs.GetStatusEffectPrefab("RunicSpeedAmplified");
            // With the amplified status missing, the setup cannot finish. Setting the base glow
            // back to Local makes its rewrite visible.
            Prefabs.StatusEffectPrefabs.Remove("RunicSpeedAmplified");
            ParticleSystem.MainModule glow = Prefabs.GetStatusEffectPrefab("RunicSpeed").FXPrefab.Find("Glow").GetComponent<ParticleSystem>().main;
            glow.simulationSpace = ParticleSystemSimulationSpace.Local;
            Restart("RunicBarrier.SpeedFX", "RunicSpeed", "RunicSpeedAmplified");
            int mark = PluginFixture.Mark();
            // 32 s of frames gives the setup enough time to run out of attempts.
            FrameLoop.Run(32f);
            Prefabs.StatusEffectPrefabs["RunicSpeedAmplified"] = amplified;
            string log = PluginFixture.Log(mark);
            // The status that was present is still rewritten to World space, even though the setup
            // gives up on the other one.
            Assert.Equal(ParticleSystemSimulationSpace.World, glow.simulationSpace);
            Assert.Contains("[SpeedFX] gave up after 15 attempts", log);
            // The summary line is written only by a setup that finishes, never by one that gives
            // up.
            Assert.DoesNotContain("[SpeedFX] speed fx", log);
        }

        [Fact]
        public void TouchFXStaysOnTheWearer()
        {
            Assert.Contains("[TouchFX] touch fx, particles in Local space:", PluginFixture.Log());
            Character toucher = GameWorld.SpawnCharacter("Toucher", At, true, false);
            Transform fx = FXOn(toucher, "RunicTouch");
            Assert.Equal(ParticleSystemSimulationSpace.Local, fx.Find("Sparks").GetComponent<ParticleSystem>().main.simulationSpace);
            Drop(toucher);
        }

        [Fact]
        public void TouchFXPicksUpAStatusRegisteredLater()
        {
            StatusEffect late = Prefabs.GetStatusEffectPrefab("RunicTouchAmplified");
            Prefabs.StatusEffectPrefabs.Remove("RunicTouchAmplified");
            // The late status's sparks are set to World so that the setup's change back to Local
            // can be seen.
            ParticleSystem.MainModule sparks = late.FXPrefab.Find("Sparks").GetComponent<ParticleSystem>().main;
            sparks.simulationSpace = ParticleSystemSimulationSpace.World;
            Restart("RunicBarrier.TouchFX", "RunicTouchAmplified");
            int mark = PluginFixture.Mark();

            FrameLoop.Run(2.1f);
            // While the status is absent, a run of 2.1 s logs nothing from the setup.
            Assert.DoesNotContain("[TouchFX]", PluginFixture.Log(mark));
            Prefabs.StatusEffectPrefabs["RunicTouchAmplified"] = late;
            // Once the status is registered, the next attempt finds it and rewrites its sparks.
            FrameLoop.Run(2.1f);

            Assert.Equal(ParticleSystemSimulationSpace.Local, sparks.simulationSpace);
            Assert.Contains("status 'RunicTouchAmplified': root 'RunicTouchAmplifiedFX'", PluginFixture.Log(mark));
        }

        [Fact]
        public void StealthFXDimsTheWearer()
        {
            Assert.Contains("[StealthFX] stealth fx, lights off", PluginFixture.Log());
            Character sneak = GameWorld.SpawnCharacter("Sneak", At, true, false);
            Transform fx = FXOn(sneak, "RunicStealth");
            Assert.False(fx.GetComponentInChildren<Light>(true).enabled);
            Assert.Equal(5f, fx.Find("Sparks").GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier, 3);
            Drop(sneak);
        }

        [Fact]
        public void StealthFXReportsAStatusWithoutFXAndGoesOn()
        {
            StatusEffect bare = Prefabs.GetStatusEffectPrefab("RunicStealthAmplified");
            Transform fx = bare.FXPrefab;
            // The status is left without an FX prefab while its detached FX has its light switched
            // on.
            bare.FXPrefab = null;
            fx.GetComponentInChildren<Light>(true).enabled = true;
            Restart("RunicBarrier.StealthFX", "RunicStealthAmplified");
            int mark = PluginFixture.Mark();
            FrameLoop.Run(2.1f);
            bare.FXPrefab = fx;
            string log = PluginFixture.Log(mark);
            Assert.Contains("status 'RunicStealthAmplified': FXPrefab is NULL", log);
            // The missing prefab is reported, and the setup still finishes and writes its summary.
            Assert.Contains("[StealthFX] stealth fx", log);
            // The detached FX was not reached, so its light stays on. The next line switches it
            // off again, as the setup leaves it.
            Assert.True(fx.GetComponentInChildren<Light>(true).enabled);
            fx.GetComponentInChildren<Light>(true).enabled = false;
        }

        [Fact]
        public void TrapStatusesShowTheirTrapsIcons()
        {
            // `Same` checks that the status uses the trap item's own sprite object, not a copy.
            Assert.Same(Prefabs.GetItemPrefab(8000001).ItemIcon, Prefabs.GetStatusEffectPrefab("RunicTrap").StatusIcon);
            Assert.Same(Prefabs.GetItemPrefab(8000002).ItemIcon, Prefabs.GetStatusEffectPrefab("RunicTrapAmplified").StatusIcon);
            Assert.Contains("status 'RunicTrap' shows item 8000001's icon", PluginFixture.Log());
        }

        [Fact]
        public void TrapStatusKeepsItsIconWhenTheTrapHasNone()
        {
            Item trap = Prefabs.GetItemPrefab(8000002);
            StatusEffect status = Prefabs.GetStatusEffectPrefab("RunicTrapAmplified");
            Sprite icon = trap.ItemIcon, own = new Sprite { name = "own" };
            trap.ItemIcon = null;
            status.StatusIcon = own;
            // `SummonIcon.Run` is static, private and takes no arguments. It is called directly so
            // that the test does not depend on when the plugin schedules it.
            MethodInfo run = typeof(RunicBarrierPlugin).Assembly.GetType("RunicBarrier.SummonIcon")
                .GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static);
            int mark = PluginFixture.Mark();
            run.Invoke(null, null);
            trap.ItemIcon = icon;
            // An item without an icon leaves the status's own sprite in place.
            Assert.Same(own, status.StatusIcon);
            Assert.Contains("item 8000002 has no icon - left as it is", PluginFixture.Log(mark));
            // Puts back the trap's sprite, as the setup had assigned it.
            status.StatusIcon = icon;
        }

        // A character kept through the level load, with Runic Arrows equipped.
        static Character Archer(string name, bool ai)
        {
            // The character survives the scene load, so the bow's load handling can find it
            // afterwards.
            Character c = GameWorld.SpawnCharacter(name, At, !ai, ai);
            Object.DontDestroyOnLoad(c.gameObject);
            // Item -88001 is spawned owned by the character and parented to it, so that it moves
            // with the character across the load.
            c.Inventory.EquippedAmmo = (Ammunition)GameWorld.SpawnItem(-88001, At, c);
            c.Inventory.EquippedAmmo.transform.SetParent(c.transform, false);
            return c;
        }

        // SideLoader reloads the packs, the mod's own with the bow's items.
        static string ReloadPacks()
        {
            int mark = PluginFixture.Mark();
            // `SL.LoadPacks` reloads every registered pack. The returned log holds only this
            // reload.
            SL.LoadPacks();
            return PluginFixture.Log(mark);
        }

        [Fact]
        public void BowLoadsWithItsPacksAndTakesArrowsBackFromUnownedCharacters()
        {
            // The mark comes before the reload, so the final check covers both the pack messages
            // and the scene load.
            int mark = PluginFixture.Mark();
            string log = ReloadPacks();
            Assert.Contains("[RunicBow] packs loading", log);
            Assert.Contains("[RunicBow] packs loaded: bow -88000", log);

            Character bandit = Archer("BowBandit", true);
            Item arrow = bandit.Inventory.EquippedAmmo;
            GameWorld.LoadScene("RunicBowScene");
            // The arrows are taken away during the load; one tick completes their destroy.
            FrameLoop.Tick();

            Assert.False(arrow);
            Assert.Contains("[RunicBow] took the Runic Arrows back from BowBandit", PluginFixture.Log(mark));
            Drop(bandit);
        }

        [Fact]
        public void PlayersKeepTheirRunicArrowsThroughALoad()
        {
            ReloadPacks();
            Character archer = Archer("BowPlayer", false);
            int mark = PluginFixture.Mark();
            GameWorld.LoadScene("TestScene");
            FrameLoop.Tick();

            // The player character's equipped arrows survive the load, and the log reports that
            // there were none to take back.
            Assert.True(archer.Inventory.EquippedAmmo);
            Assert.Contains("[RunicBow] gameplay resumed - no Runic Arrows", PluginFixture.Log(mark));
            Drop(archer);
        }
    }
}

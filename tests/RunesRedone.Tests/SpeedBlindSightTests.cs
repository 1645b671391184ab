/*
 * Tests three Barrier plug-in behaviours by spawning characters near x = 6000–6200 and advancing
 * FrameLoop. Runic Speed covers mana paid while sprinting, the cut to max mana, halved sprint
 * stamina, detectability, and ending at zero mana. Runic Blind covers lantern rolls and buildup on
 * AI near a bearer, which happen only on the master. Sight targeting covers rune shooters dropping
 * targets hidden behind a wall. Each test removes its own objects in finally, and results are read
 * from stats, statuses, target lists and log lines after a Mark.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace RunesRedone.Tests
{
    /// <summary>Runic Speed, Runic Blind and sight targeting (jobs 10, 11, 12), each around x = 6000.</summary>
    [Collection("Plugins")]
    public class SpeedBlindSightTests
    {
        /// <summary>
        /// Put below a bearer's position, this places a target's centre at the bearer's feet, which
        /// is light ratio 1.
        /// </summary>
        static readonly Vector3 Feet = new Vector3(0f, -0.9f, 0f);

        /// <summary>
        /// Unlike the portal helper, the defaults here are neither local nor AI, and no frame
        /// passes after spawning.
        /// </summary>
        static Character Spawn(string name, Vector3 at, bool local = false, bool ai = false)
        {
            return GameWorld.SpawnCharacter(name, at, local, ai);
        }

        static void Give(Character c, string status)
        {
            c.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(status), c);
        }

        static bool Has(Character c, string status) { return c.StatusEffectMngr.HasStatusEffect(status); }

        /// <summary>
        /// Destroys each component's whole GameObject, then ticks so the destruction completes
        /// before the next test.
        /// </summary>
        static void Clear(params Component[] all)
        {
            foreach (Component c in all) UnityEngine.Object.Destroy(c.gameObject);
            FrameLoop.Tick();
        }

        // ---- Runic Speed (job 10)

        [Fact]
        public void RunicSpeed_SprintingLocalPlayerPaysManaAndBurnsShare()
        {
            // Spawned as the local player, since only local players are charged mana.
            Character c = Spawn("Runner", new Vector3(6000f, 0f, 0f), local: true);
            try
            {
                Give(c, "RunicSpeed");
                c.Stats.ManaCostModifier = 1.5f;
                c.Sprinting = true;
                // Sprinting while standing still for a second costs no mana, so the charge needs
                // actual movement.
                FrameLoop.Run(1f);
                Assert.Equal(100f, c.Stats.CurrentMana);

                c.AnimMoveSqMagnitude = 1f;
                FrameLoop.Run(1f);
                // With movement, mana goes from 100 to 97 in a second (ManaCostModifier 1.5
                // applied), and max mana drops by 3 × 0.025 = 0.075. That is 2.5 % of the mana
                // paid, taken off the maximum.
                Assert.Equal(97f, c.Stats.CurrentMana, 2);
                Assert.Equal(100f - 3f * 0.025f, c.Stats.MaxMana, 3);
            }
            finally { Clear(c); }
        }

        [Fact]
        public void RunicSpeed_SprintStaminaHalvedOnlyUnderStatusForSprintTag()
        {
            Character basic = Spawn("Basic", new Vector3(6000f, 0f, 20f));
            Character amp = Spawn("Amplified", new Vector3(6000f, 0f, 25f));
            Character none = Spawn("Plain", new Vector3(6000f, 0f, 30f));
            try
            {
                Give(basic, "RunicSpeed");
                Give(amp, "RunicSpeedAmplified");
                // All three sprint and move for a second: both status holders lose 5 stamina and
                // the plain character loses 10.
                foreach (Character c in new[] { basic, amp, none }) { c.Sprinting = true; c.AnimMoveSqMagnitude = 1f; }
                FrameLoop.Run(1f);
                Assert.Equal(95f, basic.Stats.CurrentStamina, 2);
                Assert.Equal(95f, amp.Stats.CurrentStamina, 2);
                Assert.Equal(90f, none.Stats.CurrentStamina, 2);
                // Not a local player: no mana paid.
                Assert.Equal(100f, basic.Stats.CurrentMana);
                // The halving applies only to the sprint tag; a consumption of 10 under another
                // tag stays 10.
                Assert.Equal(10f, basic.Stats.GetFinalStaminaConsumption(new Tag("tag_other"), 10f));
            }
            finally { Clear(basic, amp, none); }
        }

        [Fact]
        public void RunicSpeed_MovingRunnerAtLeastAsDetectableAsSprint()
        {
            Character c = Spawn("Loud", new Vector3(6000f, 0f, 40f));
            try
            {
                DetectabilityEmitter e = c.GetComponent<DetectabilityEmitter>();
                c.DetectabilityMult = 2f;
                c.AnimMoveSqMagnitude = 1f;
                // With DetectabilityMult 2 and moving, noise is 32 and visual is 24. Amplified
                // Speed lifts these to 220.8 and 169.6, and moving faster (100) raises noise to
                // 320. Standing still drops noise to 0 while visual stays at 20.
                Assert.Equal(32f, e.Detectability, 3);
                Assert.Equal(24f, e.VisualDetectability, 3);

                Give(c, "RunicSpeedAmplified");
                Assert.Equal(220.8f, e.Detectability, 3);
                Assert.Equal((10f + 13.8f + 61f) * 2f, e.VisualDetectability, 3);

                c.AnimMoveSqMagnitude = 100f;
                Assert.Equal(320f, e.Detectability, 3);

                c.AnimMoveSqMagnitude = 0f;
                Assert.Equal(0f, e.Detectability);
                Assert.Equal(20f, e.VisualDetectability, 3);
            }
            finally { Clear(c); }
        }

        [Fact]
        public void RunicSpeed_ZeroManaEndsBothTiers()
        {
            Character c = Spawn("Spent", new Vector3(6000f, 0f, 60f), local: true);
            try
            {
                Give(c, "RunicSpeed");
                Give(c, "RunicSpeedAmplified");
                // Leaves only 0.03 mana, so sprinting drains it to 0 within two frames, and both
                // Speed statuses are removed together.
                c.Stats.SetVitals(100f, 0.03f);
                c.Sprinting = true;
                c.AnimMoveSqMagnitude = 1f;
                int mark = PluginFixture.Mark();
                FrameLoop.Frames(2);
                Assert.Equal(0f, c.Stats.CurrentMana);
                Assert.False(Has(c, "RunicSpeed"));
                Assert.False(Has(c, "RunicSpeedAmplified"));
                Assert.Contains("[RunicSpeed] Spent ran out of mana while sprinting", PluginFixture.Log(mark));
            }
            finally { Clear(c); }
        }

        // ---- Runic Blind (job 11). The lantern's light has range 8; a target whose centre is at the
        // bearer's feet stands at light ratio 1 (a certain roll), 4 m off at ratio 0.5.

        const string Lantern = "Runic Lantern Amplified", Blinded = "Blinded";

        [Fact]
        public void RunicBlind_FreshLanternBlindsTargetableLivingAIAtOnce()
        {
            Vector3 p = new Vector3(6100f, 0f, 0f);
            Character bearer = Spawn("Bearer", p);
            Character foe = Spawn("Foe", p + Feet, ai: true);
            Character ally = Spawn("AllyAI", p + Feet, ai: true);
            Character dead = Spawn("DeadAI", p + Feet, ai: true);
            try
            {
                ally.Faction = Character.Factions.Player;
                // The Player-faction AI and the AI with 0 health are both skipped; only the
                // hostile living AI is blinded.
                dead.Stats.SetVitals(0f, 0f);
                // The characters tick for 0.3 s with no lantern, so the first lit tick follows an
                // unlit one and counts as fresh.
                FrameLoop.Run(0.3f);
                int mark = PluginFixture.Mark();
                Give(bearer, Lantern);
                FrameLoop.Run(0.15f);
                Assert.True(Has(foe, Blinded));
                Assert.False(Has(ally, Blinded));
                Assert.False(Has(dead, Blinded));
                Assert.Contains("[RunicBlind] Foe blinded as Bearer's lantern rose (chance 100%)", PluginFixture.Log(mark));
            }
            finally { Clear(bearer, foe, ally, dead); }
        }

        [Fact]
        public void RunicBlind_RollsOnlyWhenLitAfterAnUnlitTick_BlindGetsNothingMore()
        {
            Vector3 p = new Vector3(6100f, 0f, 50f);
            Character bearer = Spawn("Bearer2", p);
            Give(bearer, Lantern);
            // The lantern is already lit before these AI appear, so they arrive under steady light
            // and are not rolled.
            FrameLoop.Run(0.3f);
            Character late = Spawn("Late", p + Feet, ai: true);
            Character blind = Spawn("Blind", p + Feet, ai: true);
            try
            {
                Give(blind, Blinded);
                FrameLoop.Run(0.3f);
                Assert.False(Has(late, Blinded));

                // Cleanse, one unlit tick, then relight makes a fresh roll that blinds Late.
                // Blind's status age of at least 0.4 s after this 0.6 s run shows its Blinded
                // status was not applied again.
                bearer.StatusEffectMngr.CleanseStatusEffect(Lantern);
                FrameLoop.Run(0.15f);
                Give(bearer, Lantern);
                FrameLoop.Run(0.15f);
                Assert.True(Has(late, Blinded));
                Assert.True(blind.StatusEffectMngr.GetStatusEffectOfName(Blinded).Age >= 0.4f);
            }
            finally { Clear(bearer, late, blind); }
        }

        [Fact]
        public void RunicBlind_BuildupCombinesLanternsBestFirst()
        {
            Vector3 p = new Vector3(6100f, 0f, 100f);
            // Far stands 4 m from the target, so its lantern counts at ratio 0.5 behind the nearer
            // one at ratio 1.
            Character near = Spawn("Near", p), far = Spawn("Far", p + new Vector3(4f, 0f, 0f));
            Give(near, Lantern);
            Give(far, Lantern);
            FrameLoop.Run(0.3f);
            Character foe = Spawn("Gloom", p + Feet, ai: true);
            try
            {
                int mark = PluginFixture.Mark();
                // 0.5 a tick times 1 + 0.5 / 2 = 0.625: 160 ticks to 100, each 0.1 s or a frame more.
                FrameLoop.Run(15f);
                // At 15 s, still under the 160 ticks of at least 0.1 s each, no blind yet; by 20 s
                // the buildup has reached 100.
                Assert.False(Has(foe, Blinded));
                FrameLoop.Run(5f);
                Assert.True(Has(foe, Blinded));
                Assert.Contains("[RunicBlind] Gloom blinded by buildup after", PluginFixture.Log(mark));
                Assert.Contains("(2 lanterns, x1.25)", PluginFixture.Log(mark));
            }
            finally { Clear(near, far, foe); }
        }

        [Fact]
        public void RunicBlind_NonMasterDoesNothing_FirstHostTickIsNotFresh()
        {
            Vector3 p = new Vector3(6100f, 0f, 150f);
            Character bearer = Spawn("Bearer3", p);
            Character foe = Spawn("Shade", p + Feet, ai: true);
            try
            {
                // As a non-master in a room, the lantern does nothing for a full second.
                PhotonNetwork.JoinRoom(false);
                try
                {
                    Give(bearer, Lantern);
                    FrameLoop.Run(1f);
                    Assert.False(Has(foe, Blinded));
                }
                finally { PhotonNetwork.LeaveRoom(); }
                // After leaving the room the lantern was already lit, so the first tick as host is
                // not fresh and still no blind follows within a second.
                FrameLoop.Run(1f);
                Assert.False(Has(foe, Blinded));
            }
            finally { Clear(bearer, foe); }
        }

        // ---- Sight targeting (job 12). The owner's line to the target 5 m east crosses a wall; the one
        // 5 m north is clear.

        sealed class Range : IDisposable
        {
            /// <summary>
            /// Owner stands at the centre, Hidden 5 m east and Seen 5 m north. The wall sits
            /// halfway to Hidden, 0.5 m thick and 4 m tall and wide, raised 0.9 m.
            /// </summary>
            public Character Owner, Hidden, Seen;
            GameObject _wall;

            public Range(float z)
            {
                Vector3 p = new Vector3(6200f, 0f, z);
                Owner = Spawn("Caster", p);
                Hidden = Spawn("Hidden", p + new Vector3(5f, 0f, 0f), ai: true);
                Seen = Spawn("Seen", p + new Vector3(0f, 0f, 5f), ai: true);
                _wall = new GameObject("Wall");
                _wall.transform.position = p + new Vector3(2.5f, 0.9f, 0f);
                _wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 4f, 4f);
            }

            // The owner's copy of a content rune's shooter; its branch renamed, a plain one.
            public ShootProjectile Shooter(int rune, string branch, string rename = null)
            {
                // Learns the rune on the owner and finds the named branch under it; a rename lets
                // the same shooter appear under a name the check does not treat as a rune's.
                Transform b = Owner.Inventory.SkillKnowledge.Learn(rune).transform.Find(branch);
                if (rename != null) b.name = rename;
                return b.GetComponentInChildren<ShootProjectile>();
            }

            public void Dispose()
            {
                // Removes projectiles named RuneBolt that were fired during the test, then the
                // characters and the wall.
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType<Projectile>())
                    if (o.name.StartsWith("RuneBolt")) UnityEngine.Object.Destroy(((Component)o).gameObject);
                Clear(Owner, Hidden, Seen, _wall.transform);
            }
        }

        const int MISSILES = 8100220, ORBS = 8100230;

        [Fact]
        public void SightTargeting_RuneShooterDropsTargetsOutOfSight()
        {
            using (Range r = new Range(0f))
            {
                ShootProjectile s = r.Shooter(MISSILES, "RunicMissiles");
                int mark = PluginFixture.Mark();
                s.Affect(r.Owner);
                // Affect fills Targets, and only the character in the clear remains.
                Assert.Equal(new[] { r.Seen }, s.Targets);
                Assert.Contains("RunicMissiles: 1 enemy out of sight dropped, 1 in sight kept", PluginFixture.Log(mark));
            }
        }

        /// <summary>
        /// The orbs shooter under its own branch name also drops the hidden target, leaving 1. The
        /// missiles shooter renamed "Missiles" keeps both, so the check goes by the branch name.
        /// </summary>
        [Theory]
        [InlineData(ORBS, "RunicCursedOrbs", null, 1)]
        [InlineData(MISSILES, "RunicMissiles", "Missiles", 2)]
        public void SightTargeting_OnlyRuneShootersAreChecked(int rune, string branch, string rename, int targets)
        {
            using (Range r = new Range(50f))
            {
                ShootProjectile s = r.Shooter(rune, branch, rename);
                s.Affect(r.Owner);
                Assert.Equal(targets, s.Targets.Count);
                Assert.Contains(r.Seen, s.Targets);
            }
        }

        [Fact]
        public void SightTargeting_PlainTargetingBackAfterRuneShooterThrows()
        {
            using (Range r = new Range(100f))
            {
                ShootProjectile rune = r.Shooter(MISSILES, "RunicMissiles");
                // With Targets null, Affect throws inside the rune's targeting.
                rune.Targets = null;
                Assert.Throws<NullReferenceException>(() => rune.Affect(r.Owner));
                FieldInfo current = typeof(RunicBarrier.RunicBarrierPlugin).Assembly
                    .GetType("RunicBarrier.SightTargeting").GetField("Current", BindingFlags.Static | BindingFlags.NonPublic);
                // The private static Current is null after the exception, so the state set for
                // that shot was cleared. A later non-rune shooter then keeps both targets.
                Assert.Null(current.GetValue(null));
                ShootProjectile plain = r.Shooter(MISSILES, "RunicMissiles", "Plain");
                plain.Affect(r.Owner);
                Assert.Equal(2, plain.Targets.Count);
            }
        }
    }
}

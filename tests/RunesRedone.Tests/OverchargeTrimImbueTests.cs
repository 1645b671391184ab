/*
 * Checks the Runic Overcharge blast's slowed wave and its hits, the trimmed barrier and overcharge
 * status FX, the retries of the plugin's one-shot setups, and imbue FX moved onto the bow's and
 * blades' meshes. `Shooter` and `Cast` fire the blast from a character's learnt rune. `Watch`
 * advances frames and records each new entry in `Blast.Affected` with its time since the cast, and
 * `CrestAge` gives the time each hit is expected. `Restart` resets the static fields of the setups
 * by reflection, and the retry test puts the removed prefabs back in its `finally`. Imbue tests
 * add a weapon built from a SideLoader pack and remove it afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RunicBarrier;
using SideLoader;
using SideLoader.Model;
using UnityEngine;
using Xunit;

namespace RunesRedone.Tests
{
    // Overcharge wave, FX trim and imbue fix (jobs 13, 14, 15), each through the started plug-ins.
    [Collection("Plugins")]
    public class OverchargeTrimImbueTests
    {
        /// <summary>
        /// x offset shared by every spawn in this class, keeping it apart from the other classes'
        /// spawn areas.
        /// </summary>
        const float X = 7000f;

        public OverchargeTrimImbueTests(PluginFixture fixture) { }

        static ResourcesPrefabManager Prefabs { get { return ResourcesPrefabManager.Instance; } }

        static Character Spawn(string name, float x, float y, float z)
        {
            return GameWorld.SpawnCharacter(name, new Vector3(X + x, y, z), false, true);
        }

        static void Destroy(params Object[] objects)
        {
            // A component is destroyed together with its GameObject. Any other object is destroyed
            // directly, and a tick then applies the destroys.
            foreach (Object o in objects) Object.Destroy(o is Component c ? c.gameObject : o);
            FrameLoop.Tick();
        }

        static ShootBlast Shooter(Character caster)
        {
            // Reuses a rune already learnt, so that repeated casts by the same caster come from
            // one item.
            Item rune = caster.Inventory.SkillKnowledge.GetItemFromItemID(8100210) ?? caster.Inventory.SkillKnowledge.Learn(8100210);
            return rune.transform.Find("RunicOvercharge").GetComponentInChildren<ShootBlast>(true);
        }

        static Blast Cast(Character caster)
        {
            Shooter(caster).Affect(caster);
            // Takes the last blast found whose name starts with the overcharge blast's name.
            return Object.FindObjectsOfType<Blast>().Last(b => b.name.StartsWith("RunicOverchargeBlast"));
        }

        // Seconds from the cast until the crest reaches d metres: the content's 'NewFire' size curve
        // runs 0.1 -> 1 of the 6 m radius over its 2 s life, slowed to 0.3.
        static float CrestAge(float d) { return Mathf.Max(0f, (d / 6f - 0.1f) / 0.9f) * 2f / 0.3f; }

        static Transform FXOn(Character c, string status)
        {
            return c.StatusEffectMngr.AddStatusEffect(Prefabs.GetStatusEffectPrefab(status), c).transform.GetChild(0);
        }

        static ParticleSystem.Burst[] Bursts(ParticleSystem ps)
        {
            ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[ps.emission.burstCount];
            ps.emission.GetBursts(bursts);
            return bursts;
        }

        // A cast: each hit, with how long after the cast it landed.
        sealed class Shot
        {
            public Blast Blast;
            /// <summary>
            /// Set when the object is built, in the same frame as the cast, so hit times are
            /// measured from the cast.
            /// </summary>
            public float At = Time.time;
            /// <summary>
            /// Index of the next `Affected` entry not yet recorded, so that each hit is logged once
            /// with the time it first appeared.
            /// </summary>
            public int Seen;
            public List<KeyValuePair<Character, float>> Hits = new List<KeyValuePair<Character, float>>();
        }

        static void Watch(float seconds, params Shot[] shots)
        {
            // Taking half a step off the end stops float drift from adding an extra frame past the
            // requested time.
            float end = Time.time + seconds - FrameLoop.Step / 2f;
            for (; ; FrameLoop.Tick())
            {
                foreach (Shot s in shots)
                    for (; s.Seen < s.Blast.Affected.Count; s.Seen++)
                        s.Hits.Add(new KeyValuePair<Character, float>(s.Blast.Affected[s.Seen], Time.time - s.At));
                // Records first, then checks the end, so hits that appear on the final frame are
                // still counted before returning.
                if (Time.time >= end) return;
            }
        }

        const BindingFlags Statics = BindingFlags.NonPublic | BindingFlags.Static;

        // Puts both one-shot setups back to "not yet tried"; nothing else reaches their static state.
        static void Restart()
        {
            // Each pair names a setup type and its static "done" field. Both setups also keep
            // `_gaveUp` and `_attempts`.
            foreach (string[] setup in new[] { new[] { "VFXTrim", "_statusesDone" }, new[] { "OverchargeBlast", "_done" } })
            {
                System.Type t = typeof(RunicBarrierPlugin).Assembly.GetType("RunicBarrier." + setup[0]);
                t.GetField(setup[1], Statics).SetValue(null, false);
                t.GetField("_gaveUp", Statics).SetValue(null, false);
                t.GetField("_attempts", Statics).SetValue(null, 0);
            }
        }

        [Fact]
        public void OverchargeWaveIsSlowedArmedAndOutlivesItsTail()
        {
            Assert.Contains("[RunicBarrier] overcharge wave, 1 blast(s) under 'RunicOvercharge', speed x0.3", PluginFixture.Log());
            Character caster = Spawn("WaveCaster", 0f, 0f, 100f);
            ShootBlast shooter = Shooter(caster);
            // The content's 2 s life slowed to 0.3 lasts about 6.67 s. The shooter adds 0.1 s to
            // that, about 6.77 s.
            Assert.Equal(2f / 0.3f + 0.1f, shooter.BlastLifespan, 3);
            Assert.True(shooter.IgnoreStop);

            Blast blast = Cast(caster);
            // The blast rechecks its area every 0.05 s, which is finer than the 0.08 s window the
            // crest test allows.
            Assert.Equal(0.05f, blast.RefreshTime, 3);
            float tail = 0f;
            foreach (ParticleSystem ps in blast.GetComponentsInChildren<ParticleSystem>(true))
            {
                Assert.Equal(0.3f, ps.main.simulationSpeed, 3);
                Assert.Equal(100f, ps.GetComponent<ParticleSystemRenderer>().maxParticleSize);
                // Every system emits at a steady rate: its last particle dies delay + cycle + life in.
                tail = Mathf.Max(tail, (ps.main.startDelay.constantMax + ps.main.duration + ps.main.startLifetime.constantMax) / 0.3f);
            }
            // The blast's life ends after the explosion FX duration plus the added FX time. It
            // must equal the longest particle tail plus 0.1 s, so no particle is cut off.
            float expiry = blast.transform.Find("ExplosionFX").GetComponent<ParticleSystem>().main.duration + blast.AddedTimeForFX;
            Assert.Equal(tail + 0.1f, expiry, 2);
            // The blast must still exist 0.1 s before that end and be gone 0.1 s after it.
            FrameLoop.Run(expiry - 0.1f);
            Assert.True(blast);
            FrameLoop.Run(0.2f);
            Assert.False(blast);
            Destroy(caster);
        }

        [Fact]
        public void OverchargeHitsFollowTheCrestEachCharacterOncePerCast()
        {
            Character caster = Spawn("CrestCaster", 0f, 0f, 0f);
            // Horizontal distances 0.3, 3, 3 (three metres up) and 5; the far one has two hitboxes.
            Dictionary<Character, float> targets = new Dictionary<Character, float>
            {
                { Spawn("CrestNear", 0.3f, 0f, 0f), 0.3f },
                { Spawn("CrestMid", 3f, 0f, 0f), 3f },
                { Spawn("CrestHigh", 0f, 3f, 3f), 3f },
                { Spawn("CrestFar", -5f, 0f, 0f), 5f },
            };
            // An extra hitbox on the character stored last. The crest test still expects that
            // character to be hit only once per cast.
            GameObject hurtbox = new GameObject("Hurtbox2");
            hurtbox.layer = Global.HitboxLayer;
            hurtbox.transform.SetParent(targets.Keys.Last().transform, false);
            hurtbox.AddComponent<BoxCollider>();
            hurtbox.AddComponent<Hitbox>();

            Shot first = new Shot { Blast = Cast(caster) };
            // The second cast comes 1 s into the first wave, so the two waves overlap.
            Watch(1f, first);
            // A second cast while the first wave still runs has its own hits.
            Shot second = new Shot { Blast = Cast(caster) };
            Watch(7f, first, second);
            // The same blast shot again is a new cast, and starts afresh.
            Shot again = new Shot { Blast = first.Blast, Seen = first.Blast.Affected.Count };
            first.Blast.Shoot(first.Blast.transform.position, Vector3.forward, Shooter(caster).BlastLifespan);
            Watch(7f, again);

            foreach (Shot s in new[] { first, second, again })
            {
                // The sorted sequences match only if every target is hit exactly once per cast: a
                // double hit or a miss fails.
                Assert.Equal(targets.Keys.OrderBy(c => c.Name), s.Hits.Select(h => h.Key).OrderBy(c => c.Name));
                foreach (KeyValuePair<Character, float> h in s.Hits)
                    Assert.InRange(h.Value, CrestAge(targets[h.Key]), CrestAge(targets[h.Key]) + 0.08f);
            }
            Destroy(first.Blast, second.Blast, caster);
            Destroy(targets.Keys.ToArray());
        }

        [Fact]
        public void FXTrimKeepsEmberAndStreaksWithTheirRunes()
        {
            Character wearer = Spawn("Trimmed", 10f, 0f, 0f);
            foreach (string id in new[] { "RunicBarrier", "RunicBarrierAmplified" })
            {
                Transform fx = FXOn(wearer, id);
                // Both barrier statuses hide the root renderer, the smoke and the cylinder.
                Assert.False(fx.GetComponent<ParticleSystemRenderer>().enabled);
                Assert.False(fx.Find("SphereSmoke").gameObject.activeSelf);
                Assert.False(fx.Find("Cyl").gameObject.activeSelf);
                ParticleSystem ember = fx.Find("Ember").GetComponent<ParticleSystem>();
                Assert.True(ember.gameObject.activeSelf && ember.main.loop);
                // Ember loops every 3 s at 10 × 0.2 = 2 particles per second. It has a single
                // burst of 30 × 0.1 = 3 particles that fires with chance 0.6.
                Assert.Equal(3f, ember.main.duration);
                Assert.Equal(10f * 0.2f, ember.emission.rateOverTimeMultiplier, 3);
                ParticleSystem.Burst burst = Bursts(ember).Single();
                Assert.Equal(30f * 0.1f, burst.count.constantMax, 3);
                Assert.Equal(0.6f, burst.probability, 3);
                ParticleSystem runes = fx.Find("RunicBarrierRunes").GetComponent<ParticleSystem>();
                // The attached runes share Ember's colour, loop, and sit 0.18 below the FX root.
                Assert.Equal(ember.main.startColor.color, runes.main.startColor.color);
                Assert.True(runes.main.loop && runes.gameObject.activeSelf);
                Assert.Equal(-0.18f, runes.transform.localPosition.y, 3);
            }
            Assert.Contains("RunicBarrierRunes ATTACHED from Area_Amplified/Cloud/Runes", PluginFixture.Log());

            Transform flare = FXOn(wearer, "RunicOvercharge");
            Assert.False(flare.GetComponent<ParticleSystemRenderer>().enabled);
            // Of the flare's children, only `Cyl` and the runes stay active, in that order.
            Assert.Equal(new[] { "Cyl", "RunicOverchargeRunes" },
                Enumerable.Range(0, flare.childCount).Select(flare.GetChild).Where(t => t.gameObject.activeSelf).Select(t => t.name));
            ParticleSystem cyl = flare.Find("Cyl").GetComponent<ParticleSystem>();
            Assert.Equal(0f, cyl.transform.localPosition.y);
            Assert.Equal(0f, cyl.main.startDelay.constantMax);
            // `Cyl` starts at once from the root height and emits at 10 × 0.4 = 4 per second.
            Assert.Equal(10f * 0.4f, cyl.emission.rateOverTimeMultiplier, 3);
            ParticleSystem flareRunes = flare.Find("RunicOverchargeRunes").GetComponent<ParticleSystem>();
            // The flare's runes do not loop and have no steady rate: a single burst of 24
            // particles. They use the cylinder's radius and Ember's colour.
            Assert.False(flareRunes.main.loop);
            Assert.Equal(0f, flareRunes.emission.rateOverTimeMultiplier);
            Assert.Equal(24f, Bursts(flareRunes).Single().count.constantMax);
            Assert.Equal(cyl.shape.radius, flareRunes.shape.radius);
            Assert.Equal(flare.Find("Ember").GetComponent<ParticleSystem>().main.startColor.color, flareRunes.main.startColor.color);
            Destroy(wearer);
        }

        [Fact]
        public void OneShotSetupsRetryAMissingPrefabThenGiveUp()
        {
            const string Amp = "RunicBarrierAmplified";
            StatusEffect amplified = Prefabs.GetStatusEffectPrefab(Amp);
            Transform fx = amplified.FXPrefab;
            Item rune = Prefabs.GetItemPrefab(8100210);
            // Entries in the trim's record of done statuses are skipped on later runs. Removing
            // the amplified status from it lets that status be trimmed again.
            HashSet<string> trimmed = (HashSet<string>)typeof(RunicBarrierPlugin).Assembly.GetType("RunicBarrier.VFXTrim")
                .GetField("_trimmed", Statics).GetValue(null);
            try
            {
                // Not yet registered: each tries again 2 s later and takes it once it is there; a
                // status with no FX prefab is reported and does not hold the trim back.
                Prefabs.StatusEffectPrefabs.Remove(Amp);
                trimmed.Remove(Amp);
                // Without the rune item, the overcharge setup cannot find its blast and must
                // retry.
                Prefabs.ItemPrefabs.Remove(8100210);
                Restart();
                int mark = PluginFixture.Mark();
                FrameLoop.Run(2.1f);
                // The first attempt, with both prefabs missing, logs nothing for either one.
                Assert.DoesNotMatch("status 'RunicBarrierAmplified'|overcharge wave", PluginFixture.Log(mark));
                Prefabs.StatusEffectPrefabs[Amp] = amplified;
                amplified.FXPrefab = null;
                Prefabs.ItemPrefabs[8100210] = rune;
                FrameLoop.Run(4.1f);
                string log = PluginFixture.Log(mark);
                // Splitting on the message and skipping the first piece leaves one piece per
                // occurrence, so `Single` means the message was logged exactly once.
                Assert.Single(log.Split("status 'RunicBarrierAmplified': FXPrefab is NULL").Skip(1));
                Assert.Single(log.Split("[RunicBarrier] overcharge wave, 1 blast(s)").Skip(1));

                // Never registered: fifteen tries 2 s apart, then a warning, and no more tries.
                Prefabs.StatusEffectPrefabs.Remove(Amp);
                Prefabs.ItemPrefabs.Remove(8100210);
                Restart();
                mark = PluginFixture.Mark();
                // No give-up has been logged by 27.9 s; it has been logged by 30.7 s. The
                // fifteenth try, 2 s apart, falls between the two.
                FrameLoop.Run(27.9f);
                Assert.DoesNotContain("gave up", PluginFixture.Log(mark));
                FrameLoop.Run(2.8f);
                Assert.Contains("[RunicBarrier] vfx trim gave up after 15 attempts", PluginFixture.Log(mark));
                Assert.Contains("[RunicBarrier] overcharge wave gave up after 15 attempts - no 'RunicOvercharge' blast found on item 8100210", PluginFixture.Log(mark));
                Prefabs.StatusEffectPrefabs[Amp] = amplified;
                Prefabs.ItemPrefabs[8100210] = rune;
                mark = PluginFixture.Mark();
                // After giving up, a setup does not try again, even once the prefabs are back.
                FrameLoop.Run(4.1f);
                Assert.DoesNotMatch("FXPrefab is NULL|overcharge wave", PluginFixture.Log(mark));
            }
            finally
            {
                // Puts the status, its FX prefab and the rune back even if an assert failed, since
                // other tests use them.
                Prefabs.StatusEffectPrefabs[Amp] = amplified;
                amplified.FXPrefab = fx;
                Prefabs.ItemPrefabs[8100210] = rune;
            }
        }

        // Registers a new item as a pack's clone of a game item, the way SideLoader builds the mod's
        // own items; the pack is taken out again so later loads leave it be.
        static void Register(int target, int id, string name)
        {
            SLPack pack = new SLPack("RunesRedone.Tests.Imbue");
            // The new item is built from the game item `target` and given the ID `id` and the name
            // shown.
            pack.Add(new SL_Item { Target_ItemID = target, New_ItemID = id, Name = name });
            SL.AddPack(pack);
            SL.LoadPacks();
            // The pack is removed after loading, so later `LoadPacks` calls do not build this item
            // again.
            SL.RemovePack(pack.Name);
        }

        static void Unregister(int id)
        {
            // Destroys the built prefab and drops its ID from the prefab table.
            Object.Destroy(Prefabs.GetItemPrefab(id).gameObject);
            Prefabs.ItemPrefabs.Remove(id);
        }

        [Fact]
        public void ImbueMovesOntoTheBowsSkinAndTheBladesMesh()
        {
            Character owner = Spawn("Imbuer", 20f, 0f, 0f);
            // Item -88000 is the bow reported by the pack load. Its particles must take their
            // shape from the bow's skinned mesh.
            Weapon bow = (Weapon)GameWorld.SpawnItem(-88000, owner.transform.position, owner);
            SkinnedMeshRenderer skin = bow.CurrentVisual.GetComponentInChildren<SkinnedMeshRenderer>(true);
            foreach (ParticleSystem ps in bow.Imbue().ParticleSystems)
            {
                Assert.Equal(ParticleSystemShapeType.SkinnedMeshRenderer, ps.shape.shapeType);
                Assert.Same(skin, ps.shape.skinnedMeshRenderer);
            }
            // For each of these blade IDs, the particles must use the blade's own mesh renderer.
            foreach (int id in new[] { 2000100, 2100999 })
            {
                Weapon blade = (Weapon)GameWorld.SpawnItem(id, owner.transform.position, owner);
                // Not 'LeftHand_Grip' nor the trail, which come first.
                MeshRenderer mesh = blade.CurrentVisual.transform.Find("Blade").GetComponent<MeshRenderer>();
                foreach (ParticleSystem ps in blade.Imbue().ParticleSystems)
                {
                    Assert.Equal(ParticleSystemShapeType.MeshRenderer, ps.shape.shapeType);
                    Assert.Same(mesh, ps.shape.meshRenderer);
                }
                Destroy(blade);
            }
            Destroy(bow, owner);
        }

        [Fact]
        public void ImbueOnAnotherWeaponIsUntouched()
        {
            // A sword built like the blades but not one of them, and the game's plain bow.
            Register(2000100, -88900, "Plain Sword");
            Character owner = Spawn("PlainImbuer", 30f, 0f, 0f);
            foreach (int id in new[] { -88900, 2200000 })
            {
                Weapon weapon = (Weapon)GameWorld.SpawnItem(id, owner.transform.position, owner);
                ParticleSystem[] systems = weapon.Imbue().ParticleSystems;
                Assert.NotEmpty(systems);
                foreach (ParticleSystem ps in systems)
                {
                    // Untouched imbue systems keep a cone shape and reference no mesh.
                    Assert.Equal(ParticleSystemShapeType.Cone, ps.shape.shapeType);
                    Assert.Null(ps.shape.skinnedMeshRenderer);
                    Assert.Null(ps.shape.meshRenderer);
                }
                Destroy(weapon);
            }
            // Removes the test sword's prefab so that the ID is free again.
            Unregister(-88900);
            Destroy(owner);
        }
    }
}

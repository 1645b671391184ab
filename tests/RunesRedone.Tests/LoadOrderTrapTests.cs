using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SideLoader;
using SideLoader.Model;
using UnityEngine;
using Xunit;

namespace RunesRedone.Tests
{
    /// <summary>
    /// Jobs 6, 7 and 8: pack load order, rune trap colour and rune trap status, through the started
    /// Barrier plug-in (its pack hook, its StartInit patch, its Update and LateUpdate).
    /// </summary>
    [Collection("Plugins")]
    public class LoadOrderTrapTests
    {
        const string PACK = "Prirabex-Runes_Redone";
        const string DECOY = "RunicTrapSolvitraDecoy";
        const int FAL_RUNE = 8100240;

        static ResourcesPrefabManager Prefabs { get { return ResourcesPrefabManager.Instance; } }

        public LoadOrderTrapTests(PluginFixture fixture) { }

        static string PackFolder { get { return Path.Combine(System.AppContext.BaseDirectory, PACK); } }

        // Job 6: the mod's in-place edits, applied first by SideLoader, stand after the other pack's.
        [Fact]
        public void LoadOrder_ModTemplatesStandAfterEveryPack()
        {
            // Added to the shipped pack; Unload drops it, so the next load reads it afresh.
            SLPack rr = ((Dictionary<string, SLPack>)typeof(SL).GetField("folderPacks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[PACK];
            rr.Add(new SL_Item { Target_ItemID = 8000011, Name = "RR Sigil" });
            rr.Add(new SL_StatusEffect { TargetStatusIdentifier = "Disoriented", Name = "RR Disoriented" });
            SLPack other = new SLPack("OtherPack");
            other.Add(new SL_Item { Target_ItemID = 8000011, Name = "Other Sigil" });
            other.Add(new SL_StatusEffect { TargetStatusIdentifier = "Disoriented", Name = "Other Disoriented" });
            int mark = PluginFixture.Mark();
            try
            {
                SL.AddPack(other);
                SL.LoadPacks();
                Assert.Equal("RR Sigil", Prefabs.GetItemPrefab(8000011).Name);
                Assert.Equal("RR Disoriented", Prefabs.GetStatusEffectPrefab("Disoriented").name);
                string log = PluginFixture.Log(mark);
                Assert.Contains("[LoadOrder] RR's overrides re-applied after every pack (2):", log);
                Assert.Contains("item 8000011 'RR Sigil' (also in OtherPack)", log);
                Assert.Contains("status 'Disoriented' (also in OtherPack)", log);
            }
            finally
            {
                Unload(PACK, "OtherPack");
            }
        }

        // The shipped pack's folder renamed (found by its marker item), a new ID of the mod's that
        // another pack also uses, and the folder holding no SideLoader folder (no mod's pack).
        [Theory]
        [InlineData("marker", "[LoadOrder] no other pack overrides RR's items or statuses - nothing to re-apply.", 8000011, "Other Sigil")]
        [InlineData("collision", "    WARNING item -88003 'Runes Redone' is a new item of RR's, and OtherPack uses the same ID - not re-applied", -88003, "Other Marker")]
        [InlineData("absent", "[LoadOrder] RR's SideLoader pack not found - nothing re-applied.", 8000011, "Other Sigil")]
        public void LoadOrder_Branches(string setup, string line, int id, string name)
        {
            string from = setup == "marker" ? PackFolder : Path.Combine(PackFolder, "SideLoader");
            string to = setup == "marker" ? Path.Combine(System.AppContext.BaseDirectory, "SomeFolder") : from + ".off";
            SLPack other = new SLPack("OtherPack");
            other.Add(setup == "collision"
                ? new SL_Item { Target_ItemID = 2000100, New_ItemID = -88003, Name = "Other Marker" }
                : new SL_Item { Target_ItemID = 8000011, Name = "Other Sigil" });
            int mark = PluginFixture.Mark();
            try
            {
                if (setup != "collision")
                {
                    Directory.Move(from, to);
                    SL.RemovePack(PACK);
                }
                SL.AddPack(other);
                SL.LoadPacks();
                Assert.Contains(line + "\n", PluginFixture.Log(mark));
                Assert.Equal(name, Prefabs.GetItemPrefab(id).Name);
            }
            finally
            {
                if (setup != "collision") Directory.Move(to, from);
                Unload("SomeFolder", "OtherPack");
            }
        }

        // Job 7: the decoy comes first on the trap visual; a placed trap's sparkles take its alpha.
        [Fact]
        public void TrapColour_SparklesTakeTheDecoysAlpha()
        {
            foreach (int id in new[] { 8000001, 8000002 })
            {
                Transform visual = Prefabs.GetItemPrefab(id).GetItemVisual();
                ParticleSystem first = visual.GetComponentInChildren<ParticleSystem>(true);
                Assert.Equal(DECOY, first.name);
                Assert.False(first.emission.enabled || first.isEmitting || first.main.maxParticles > 0);
                Assert.Single(visual.GetComponentsInChildren<Transform>(true), t => t.name == DECOY);
            }

            Character c = Caster("Colour4", 10f);
            try
            {
                ParticleSystem decoy, sparkles;
                Parts(Cast(c), out decoy, out sparkles);
                Color own = sparkles.main.startColor.color;
                FrameLoop.Tick();
                Assert.Equal(own, sparkles.main.startColor.color);
                SetColour(decoy, new Color(1f, 0f, 0f, 0.4f));
                FrameLoop.Tick();
                Assert.Equal(new Color(own.r, own.g, own.b, 0.4f), sparkles.main.startColor.color);
            }
            finally
            {
                Remove(c);
            }
        }

        // An alpha held below 1 for a second is put back to 1; the next change is followed again.
        [Fact]
        public void TrapColour_StalledAlphaIsRestored()
        {
            Character c = Caster("Stall4", 12f);
            try
            {
                ParticleSystem decoy, sparkles;
                Parts(Cast(c), out decoy, out sparkles);
                SetColour(decoy, new Color(0f, 1f, 0f, 0.5f));
                FrameLoop.Run(0.8f);
                Assert.Equal(0.5f, sparkles.main.startColor.color.a);
                FrameLoop.Run(0.3f);
                Assert.Equal(1f, sparkles.main.startColor.color.a);
                SetColour(decoy, new Color(0f, 1f, 0f, 0.2f));
                FrameLoop.Tick();
                Assert.Equal(0.2f, sparkles.main.startColor.color.a);
            }
            finally
            {
                Remove(c);
            }
        }

        // Job 8: the status stays while the caster's trap stands and ends once it is gone.
        [Fact]
        public void TrapStatus_EndsOnceTheTrapIsGone()
        {
            Character c = Caster("Status4", 20f);
            try
            {
                FrameLoop.Tick();
                DeployableTrap trap = Cast(c);
                c.StatusEffectMngr.AddStatusEffect(Prefabs.GetStatusEffectPrefab("RunicTrap"), c);
                FrameLoop.Run(3f);
                Assert.True(c.StatusEffectMngr.HasStatusEffect("RunicTrap"));
                int mark = PluginFixture.Mark();
                ItemManager.Instance.DestroyItem(trap.UID);
                FrameLoop.Frames(2);
                Assert.False(c.StatusEffectMngr.HasStatusEffect("RunicTrap"));
                Assert.Contains("[RunicTrap] Status4's RunicTrap ended - its trap is gone.", PluginFixture.Log(mark));
            }
            finally
            {
                Remove(c);
            }
        }

        // A status with no trap of its tier placed by its bearer lasts the 2 s grace, then ends;
        // the basic trap holds only the basic status, another's amplified trap holds nothing.
        [Fact]
        public void TrapStatus_GraceThenTierAndCasterMustMatch()
        {
            Character c = Caster("Grace4", 30f);
            Character other = Caster("Other4", 34f);
            try
            {
                FrameLoop.Tick();
                Cast(c);
                other.Inventory.SkillKnowledge.GetItemFromItemID(FAL_RUNE).GetComponentInChildren<Summon>(true).SummonedItemID = 8000002;
                Cast(other);
                c.StatusEffectMngr.AddStatusEffect(Prefabs.GetStatusEffectPrefab("RunicTrap"), c);
                c.StatusEffectMngr.AddStatusEffect(Prefabs.GetStatusEffectPrefab("RunicTrapAmplified"), c);
                FrameLoop.Run(1.8f);
                Assert.True(c.StatusEffectMngr.HasStatusEffect("RunicTrapAmplified"));
                FrameLoop.Run(0.4f);
                Assert.False(c.StatusEffectMngr.HasStatusEffect("RunicTrapAmplified"));
                Assert.True(c.StatusEffectMngr.HasStatusEffect("RunicTrap"));
            }
            finally
            {
                Remove(c);
                Remove(other);
            }
        }

        // After a load the master removes, once, the rune traps no Fal Rune summon holds, keeps the
        // summon's, and after the 5 s window leaves traps alone.
        [Fact]
        public void TrapStatus_LoadSweepKeepsSummonTraps()
        {
            int mark = PluginFixture.Mark();
            GameWorld.LoadScene("TestScene");
            Character c = Caster("Sweep4", 40f);
            Vector3 at = new Vector3(4000f, 0f, 44f);
            Item late = null;
            try
            {
                DeployableTrap held = Cast(c);
                Item basic = GameWorld.SpawnItem(8000001, at, c);
                Item amplified = GameWorld.SpawnItem(8000002, at, null);
                FrameLoop.Frames(2);
                Assert.True(held);
                Assert.False(basic || amplified);
                FrameLoop.Run(5f);
                Assert.Single(Regex.Matches(PluginFixture.Log(mark), Regex.Escape("[RunicTrap] removed 2 trap(s) left over from before the load.")));
                late = GameWorld.SpawnItem(8000001, at, null);
                FrameLoop.Frames(2);
                Assert.True(late);
            }
            finally
            {
                if (late) Object.Destroy(late.gameObject);
                Remove(c);
            }
        }

        // A local player who knows the Fal Rune, far from the others.
        static Character Caster(string name, float z)
        {
            Character c = GameWorld.SpawnCharacter(name, new Vector3(4000f, 0f, z), true, false);
            c.Inventory.SkillKnowledge.Learn(FAL_RUNE);
            return c;
        }

        // Casts the Fal Rune; its summon places a trap in front of the caster.
        static DeployableTrap Cast(Character c)
        {
            c.Inventory.SkillKnowledge.GetItemFromItemID(FAL_RUNE).GetComponentInChildren<Summon>(true).Affect(c);
            DeployableTrap found = null;
            foreach (Item item in ItemManager.Instance.WorldItems.Values)
                if (item is DeployableTrap t && t.SourceCharacter == c && !t.IsActivatingAndPendingDestroy) found = t;
            return found;
        }

        static void Parts(DeployableTrap trap, out ParticleSystem decoy, out ParticleSystem sparkles)
        {
            decoy = trap.CurrentVisual.transform.Find(DECOY).GetComponent<ParticleSystem>();
            sparkles = trap.CurrentVisual.transform.Find("Sparkles").GetComponent<ParticleSystem>();
        }

        // As the game colours the visual's first particle system.
        static void SetColour(ParticleSystem ps, Color colour)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startColor = colour;
        }

        // The character and the traps it placed.
        static void Remove(Character c)
        {
            foreach (Item item in ItemManager.Instance.WorldItems.Values)
                if (item.SourceCharacter == c) Object.Destroy(item.gameObject);
            Object.Destroy(c.gameObject);
            FrameLoop.Tick();
        }

        // Drops the test's packs and puts back the names they changed; the reload puts back the mod's marker.
        static void Unload(params string[] packs)
        {
            foreach (string pack in packs) SL.RemovePack(pack);
            SLPack restore = new SLPack("Restore");
            restore.Add(new SL_Item { Target_ItemID = 8000011, Name = "Rune Sigil" });
            restore.Add(new SL_StatusEffect { TargetStatusIdentifier = "Disoriented", Name = "Disoriented" });
            SL.AddPack(restore);
            SL.LoadPacks();
            SL.RemovePack(restore.Name);
        }
    }
}

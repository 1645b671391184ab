/*
 * Drives spawned characters and items through the game's own flow (picking up, the item's first
 * frame, learning skills, `Affect` on effects) and checks what the patched code left behind. Every
 * component a test creates goes into `_spawned`, and `Dispose` destroys it after each test; a test
 * that joined a room also leaves it there. `Pos` spaces the spawns along z so that they keep
 * apart. The static `s_renameTo` is read by a second Harmony postfix that one test applies and
 * removes again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RunesRedone.Tests
{
    /// <summary>
    /// Jobs 17-20: the Runic Arrow pouch guard, the item name sync, the Runic Prefix lifespan and
    /// the loaded arrow visual, each reached through the game's own flow into the patched method.
    /// </summary>
    [Collection("Plugins")]
    public sealed class ItemPatchTests : IDisposable
    {
        const int RUNIC_ARROW = -88001, ARROW = 5200001, BOW = 2200000, SWORD = 2000100;
        const int RUNIC_BLADE_SKILL = 8100100, RUNIC_PREFIX = 8205200;

        /// <summary>
        /// Reads and writes the private `m_loadedItemID` of a `WeaponLoadout`, so that a test can
        /// preset a loaded item and then check which item ID the shot left recorded.
        /// </summary>
        static readonly AccessTools.FieldRef<WeaponLoadout, int> LoadedID =
            AccessTools.FieldRefAccess<WeaponLoadout, int>("m_loadedItemID");
        /// <summary>
        /// Static because the Harmony postfix `OtherModRename` is static. While it is null the
        /// postfix does nothing.
        /// </summary>
        static string s_renameTo;

        /// <summary>
        /// Everything a test spawned, so that `Dispose` can remove it even after a failed assert.
        /// </summary>
        readonly List<Component> _spawned = new List<Component>();
        /// <summary>
        /// Counts the characters spawned. It is used both in their names and in `Pos`.
        /// </summary>
        int _next;
        /// <summary>
        /// Set only by `PouchGuardBranches` when its case joins a room, so that `Dispose` leaves
        /// that room again.
        /// </summary>
        bool _joined;

        public ItemPatchTests(PluginFixture fixture) { }

        public void Dispose()
        {
            if (_joined) PhotonNetwork.LeaveRoom();
            // The Unity bool check skips components that are already destroyed, such as an arrow
            // the pouch guard removed.
            foreach (Component c in _spawned) if (c) UnityEngine.Object.Destroy(c.gameObject);
            // Unity carries out `Destroy` at the end of a frame, so one tick clears the scene
            // before the next test runs.
            FrameLoop.Tick();
        }

        /// <summary>
        /// Only `Spawn` advances `_next`, so a dropped item shares the spot of the last character
        /// spawned. For example, the third character and any item dropped after it both sit at
        /// (8000, 0, 30).
        /// </summary>
        Vector3 Pos { get { return new Vector3(8000f, 0f, 10f * _next); } }

        Character Spawn(bool ai)
        {
            _next++;
            Character c = GameWorld.SpawnCharacter("Issue8 " + (ai ? "AI " : "Player ") + _next, Pos, false, ai);
            _spawned.Add(c);
            return c;
        }

        Item Drop(int itemID)
        {
            Item i = GameWorld.SpawnItem(itemID, Pos, null);
            _spawned.Add(i);
            return i;
        }

        [Fact]
        public void RunicArrowIsKeptOutOfAnUnownedPouchAndDestroyed()
        {
            Character ai = Spawn(true);
            Item arrow = Drop(RUNIC_ARROW);

            // The guard's result is only checked after a tick, because a destroy does not take
            // effect until the frame ends.
            ai.Inventory.PickUp(arrow);
            FrameLoop.Tick();

            Assert.DoesNotContain(arrow, ai.Inventory.Pouch);
            // Unity's bool conversion is false for a destroyed object, so this assert checks that
            // the arrow was destroyed.
            Assert.False(arrow);
            Assert.False(ItemManager.Instance.WorldItems.ContainsKey(arrow.UID));
        }

        // A player's character takes the arrow, any other item goes in, a non-master client only
        // keeps it out, the master in a room destroys it.
        [Theory]
        [InlineData(false, RUNIC_ARROW, null, true, false)]
        [InlineData(true, ARROW, null, true, false)]
        [InlineData(true, RUNIC_ARROW, false, false, false)]
        [InlineData(true, RUNIC_ARROW, true, false, true)]
        public void PouchGuardBranches(bool ai, int itemID, bool? roomMaster, bool taken, bool destroyed)
        {
            // A null `roomMaster` means the test runs outside any room. Otherwise it sets whether
            // this client joins as master.
            _joined = roomMaster.HasValue;
            if (_joined) PhotonNetwork.JoinRoom(roomMaster.Value);
            Character c = Spawn(ai);
            Item item = Drop(itemID);

            c.Inventory.PickUp(item);
            FrameLoop.Tick();

            Assert.Equal(taken, c.Inventory.Pouch.Contains(item));
            // For example, the row (true, RUNIC_ARROW, false, false, false) is an AI character on
            // a non-master client: the arrow stays out of the pouch but is not destroyed.
            Assert.Equal(destroyed, !item);
        }

        [Fact]
        public void StartedItemInItsRawNameTakesItsShortString()
        {
            Item item = Drop(ARROW);
            FrameLoop.Tick();

            // The sync runs during the item's `Start` on the tick above, and renames the item to
            // its short string.
            Assert.Equal(item.ToShortString(), item.name);
        }

        // Another mod's postfix on Item.Start names the item first; the sync runs last and leaves it.
        [Fact]
        public void NameAlreadyChangedIsLeft()
        {
            Harmony other = new Harmony("issue8.othermod");
            // The postfix runs under its own Harmony ID, so the `UnpatchAll(other.Id)` in
            // `finally` removes only this patch and leaves the plugin's patches in place.
            other.Patch(AccessTools.Method(typeof(Item), "Start"),
                postfix: new HarmonyMethod(typeof(ItemPatchTests).GetMethod(nameof(OtherModRename), BindingFlags.NonPublic | BindingFlags.Static)));
            try
            {
                s_renameTo = "Arrow of another mod";
                Item item = Drop(ARROW);
                FrameLoop.Tick();

                Assert.Equal("Arrow of another mod", item.name);
            }
            finally
            {
                s_renameTo = null;
                other.UnpatchAll(other.Id);
            }
        }

        static void OtherModRename(Item __instance)
        {
            if (s_renameTo != null) __instance.name = s_renameTo;
        }

        RunicBlade Conjurer(bool prefix, out Character c)
        {
            c = Spawn(false);
            // `Learn` returns the learnt skill item. The blade effect is then found among its
            // children, inactive ones included.
            Item skill = c.Inventory.SkillKnowledge.Learn(RUNIC_BLADE_SKILL);
            if (prefix) c.Inventory.SkillKnowledge.Learn(RUNIC_PREFIX);
            return skill.GetComponentInChildren<RunicBlade>(true);
        }

        [Fact]
        public void RunicPrefixLengthensOneActivation()
        {
            Character c;
            RunicBlade blade = Conjurer(true, out c);

            blade.Affect(c);
            // Activating the blade gives the character a weapon, which is tracked here so that
            // `Dispose` removes it.
            _spawned.Add(c.CurrentWeapon);

            // With the prefix, this activation records a lifespan of 30 while the configured
            // lifespan stays at 20, so only the one activation is lengthened.
            Assert.Equal(30f, blade.LastLifeSpan);
            Assert.Equal(20f, blade.SummonLifeSpan);
        }

        // Without the prefix the lifespan is plain; a throwing activation still gets it restored.
        [Fact]
        public void RunicPrefixAbsentOrThrowing()
        {
            Character plain;
            RunicBlade blade = Conjurer(false, out plain);
            blade.Affect(plain);
            _spawned.Add(plain.CurrentWeapon);
            Assert.Equal(20f, blade.LastLifeSpan);

            Character c;
            RunicBlade broken = Conjurer(true, out c);
            // With no summoned item ID, `Affect` throws partway through. The assert after it shows
            // that the lifespan is still put back to 20.
            broken.SummonedItemID = 0;
            Assert.Throws<NullReferenceException>(() => broken.Affect(c));
            Assert.Equal(20f, broken.SummonLifeSpan);
        }

        ShootProjectileAmmoVisuals Archer(int weaponID, int ammoID, out WeaponLoadout loadout)
        {
            Character c = Spawn(false);
            // Only a `ProjectileWeapon` has a loadout. For a sword, `loadout` comes back null, and
            // an `ammoID` of 0 leaves no ammunition equipped.
            c.CurrentWeapon = (Weapon)Drop(weaponID);
            if (ammoID != 0) c.Inventory.EquippedAmmo = (Ammunition)Drop(ammoID);
            ProjectileWeapon bow = c.CurrentWeapon as ProjectileWeapon;
            loadout = bow ? bow.Loadout : null;
            GameObject shot = new GameObject("ShootArrow");
            // The effect object is parented under the character so that it belongs to that
            // character's hierarchy.
            shot.transform.SetParent(c.transform, false);
            return shot.AddComponent<ShootProjectileAmmoVisuals>();
        }

        [Fact]
        public void ShotWithNoLoadedVisualShowsTheEquippedArrow()
        {
            WeaponLoadout loadout;
            ShootProjectileAmmoVisuals shot = Archer(BOW, RUNIC_ARROW, out loadout);

            shot.Affect(shot.OwnerCharacter);

            Assert.True(shot.ShotVisual);
            // The "(Clone)" suffix shows that an arrow visual was instantiated for the shot.
            Assert.Equal("ArrowVisual(Clone)", shot.ShotVisual.name);
            // Shooting with nothing loaded records the equipped Runic Arrow as the loadout's
            // loaded item.
            Assert.Equal(RUNIC_ARROW, LoadedID(loadout));
        }

        // A loaded item's visual comes before the ammunition's; with neither, the null reference
        // from the arrow visual is swallowed; any other exception passes.
        [Fact]
        public void LoadedVisualBranches()
        {
            WeaponLoadout loadout;
            ShootProjectileAmmoVisuals loaded = Archer(BOW, RUNIC_ARROW, out loadout);
            // Presets a plain arrow as loaded while the Runic Arrow is equipped. The loaded ID
            // stays at ARROW, so the visual came from the loaded item.
            LoadedID(loadout) = ARROW;
            loaded.Affect(loaded.OwnerCharacter);
            Assert.True(loaded.ShotVisual);
            Assert.Equal(ARROW, LoadedID(loadout));

            ShootProjectileAmmoVisuals empty = Archer(BOW, 0, out loadout);
            // With no ammunition and nothing loaded, `Affect` returns without throwing and leaves
            // no visual.
            empty.Affect(empty.OwnerCharacter);
            Assert.False(empty.ShotVisual);

            ShootProjectileAmmoVisuals sword = Archer(SWORD, RUNIC_ARROW, out loadout);
            // A sword with ammunition equipped raises an `InvalidCastException`, which is not
            // swallowed.
            Assert.Throws<InvalidCastException>(() => sword.Affect(sword.OwnerCharacter));
        }
    }
}

/*
 * Drives Runic Portal behaviour through the test game world. Characters are spawned and recorded
 * for teardown, and portal statuses are added to make pads appear. Positions are moved by hand
 * while FrameLoop advances time, so the plug-in's per-frame update sees dwell, rest, party and
 * room changes. Pads are found by root object name, their state is read from particle alpha and
 * the audio log, and outcomes are read from the plug-in log since a Mark. Each test works in its
 * own x band (5000, 5100 and so on) so pads never overlap.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using Sounds = GlobalAudioManager.Sounds;

namespace RunesRedone.Tests
{
    // Runic Portals (job 9), driven by the Barrier plug-in's Update.
    [Collection("Plugins")]
    public class PortalTests : IDisposable
    {
        /// <summary>
        /// Every character a test makes, so Dispose can strip statuses and destroy them even after
        /// an assertion fails midway.
        /// </summary>
        readonly List<Character> _made = new List<Character>();

        /// <summary>
        /// The fixture is taken only so xUnit shares the started plug-ins with this class; the
        /// empty body stores nothing.
        /// </summary>
        public PortalTests(PluginFixture fixture) { }

        // Statuses off first so the pads come down, then the characters go.
        public void Dispose()
        {
            // The room and scene tests call Dispose themselves and xUnit calls it again. The `if
            // (c)` guard lets that second pass skip characters already destroyed, which Unity
            // reads as false after the tick below.
            foreach (Character c in _made)
                if (c) foreach (string s in new[] { "RunicPortalBlue", "RunicPortalOrange", "RunicPortalBlueAmplified", "RunicPortalOrangeAmplified" })
                        c.StatusEffectMngr.RemoveStatusWithIdentifierName(s);
            FrameLoop.Tick();
            foreach (Character c in _made) if (c) Object.Destroy(c.gameObject);
            FrameLoop.Tick();
        }

        /// <summary>
        /// Ground-plane positions; z defaults to 0, so most pads in a test sit on one line along x.
        /// </summary>
        static Vector3 X(float x, float z = 0f) { return new Vector3(x, 0f, z); }

        // Spawned and seen once by the portals with no status, as a character who then casts.
        Character Spawn(string name, Vector3 at, bool local = true, bool ai = false)
        {
            Character c = GameWorld.SpawnCharacter(name, at, local, ai);
            _made.Add(c);
            // The tick makes the portal update meet the character once with no status. A status
            // added afterwards then counts as a fresh cast, not one left over from a reload (see
            // the first-sighting test).
            FrameLoop.Tick();
            return c;
        }

        static void Add(Character c, string status)
        {
            // Adds the status prefab by identifier name, with the character itself as the source.
            c.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(status), c);
        }

        // Casts a pair: the first colour where the caster stands, the second after a move.
        static void Cast(Character c, Vector3 blue, Vector3 orange, string suffix = "")
        {
            // A frame passes after each status before the move, so each pad takes the position
            // held when its status appeared: blue at the first point, orange at the second.
            c.transform.position = blue;
            Add(c, "RunicPortalBlue" + suffix);
            FrameLoop.Tick();
            c.transform.position = orange;
            Add(c, "RunicPortalOrange" + suffix);
            FrameLoop.Tick();
        }

        // Off whatever pad they are on, then onto the spot.
        static void StepOn(Character c, Vector3 at)
        {
            // Stepping 5 m away in z and ticking clears the on-pad state, so coming back counts as
            // a fresh step on. A character left standing on a pad starts no dwell.
            c.transform.position = at + new Vector3(0f, 0f, 5f);
            FrameLoop.Tick();
            c.transform.position = at;
        }

        static GameObject Find(string name)
        {
            // Only root objects match, so a child with the same name is ignored; a missing pad
            // gives null rather than an exception.
            Transform t = Array.Find(Object.FindObjectsOfType<Transform>(), x => x.name == name && !x.parent);
            return t ? t.gameObject : null;
        }

        /// <summary>
        /// Pad brightness is the alpha of its first particle system's start colour; the tests treat
        /// 0.09–0.2 as resting and 1 as ready.
        /// </summary>
        static float Alpha(GameObject pad) { return pad.GetComponentInChildren<ParticleSystem>().main.startColor.color.a; }

        /// <summary>
        /// Sounds logged from index from onward; for example, Played(5) with 8 sounds logged
        /// returns the last 3.
        /// </summary>
        static List<Sounds> Played(int from) { return Global.AudioManager.Played.GetRange(from, Global.AudioManager.Played.Count - from); }

        /// <summary>
        /// Runs frames until Time.time reaches time, so checks can land just before or just after a
        /// rest measured from a recorded trip time.
        /// </summary>
        static void Until(float time) { FrameLoop.Run(time - Time.time); }

        [Fact]
        public void StatusesPlacePads_DwellTravels_PairRestsThenFlashes()
        {
            // Mark returns a log position, so Log(mark) sees only lines written during this test.
            int mark = PluginFixture.Mark();
            Character p = Spawn("PortalWalker", X(5000f));
            Cast(p, X(5000f), X(5010f));

            GameObject blue = Find("RunicPortalBlue_PortalWalker"), orange = Find("RunicPortalOrange_PortalWalker");
            Assert.Equal(X(5000f), blue.transform.position);
            Assert.Equal(X(5010f), orange.transform.position);
            // The trap visual, stripped, with the sigil circle in the disc's place, tinted per colour.
            Assert.Empty(blue.GetComponentsInChildren<Collider>(true));
            Assert.Empty(blue.GetComponentsInChildren<TrapTrigger>(true));
            Assert.Null(blue.transform.Find("mdl_fx_runeTrapEmitter"));
            Renderer circle = blue.transform.Find("mdl_fx_magicCircle").GetComponent<Renderer>();
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            circle.GetPropertyBlock(block);
            // The blue pad's tint is checked through the circle's property block (more blue than
            // red); the orange pad is checked through its particle colour instead.
            Assert.True(block.GetColor("_Color").b > block.GetColor("_Color").r);
            Color hue = orange.GetComponentInChildren<ParticleSystem>().main.startColor.color;
            Assert.True(hue.r == 1f && hue.b < 0.1f);

            // Standing on the pad it appeared under carries nobody; a fresh step on, after 3 s, does.
            FrameLoop.Run(3.5f);
            Assert.Equal(X(5010f), p.transform.position);
            StepOn(p, X(5000f));
            // Nothing happens 2.9 s after stepping on, but 0.2 s later the character has moved.
            // The 3 s dwell is therefore timed from the step on, not from when the pad was placed.
            FrameLoop.Run(2.9f);
            Assert.Equal(X(5000f), p.transform.position);
            // The sound count is taken before the trip, so Played(played) holds only the trip's
            // two sounds, in order: one going in, one coming out.
            int played = Global.AudioManager.Played.Count;
            FrameLoop.Run(0.2f);
            float trip = Time.time;
            Assert.Equal(X(5010f), p.transform.position);
            Assert.Contains("PortalWalker travelled (5000.0, 0.0, 0.0) -> (5010.0, 0.0, 0.0)", PluginFixture.Log(mark));
            Assert.Contains("PortalWalker's pair spent for 30 s from Blue (a player)", PluginFixture.Log(mark));
            Assert.Equal(new[] { Sounds.Steel_BlockAttempt_Evolve_Pull_In, Sounds.Steel_ManifestedBlade_PairBone_Out }, Played(played));
            Assert.NotNull(Find("RunicPortalCloudBlue"));
            Assert.NotNull(Find("RunicPortalCloudOrange"));

            // Resting, dimmed: no trip back, even after stepping off and on.
            Assert.InRange(Alpha(orange), 0.09f, 0.2f);
            FrameLoop.Run(3.5f);
            StepOn(p, X(5010f));
            FrameLoop.Run(3.5f);
            Assert.Equal(X(5010f), p.transform.position);
            // No ready sound at 29.8 s after the trip and two at 30.3 s, one per pad, so the 30 s
            // rest ends between those two times.
            Until(trip + 29.8f);
            Assert.DoesNotContain(Sounds.SFX_SKILL_RuneMagic, Played(played));

            // Ready: flash and sound at both pads, full brightness, and the pad carries again.
            Until(trip + 30.3f);
            Assert.Equal(2, Played(played).FindAll(s => s == Sounds.SFX_SKILL_RuneMagic).Count);
            Assert.Equal(1f, Alpha(orange));
            // The character has stood on the orange pad since the step at the earlier StepOn. Once
            // the pair is ready it is carried back to blue within 3 s with no new step.
            FrameLoop.Run(3f);
            Assert.Equal(X(5000f), p.transform.position);

            // Removing one colour's status destroys that pad on the next frame; the destroyed
            // object then reads false.
            p.StatusEffectMngr.RemoveStatusWithIdentifierName("RunicPortalBlue");
            FrameLoop.Tick();
            Assert.False(blue);
            Assert.Contains("PortalWalker lost Blue", PluginFixture.Log(mark));
        }

        [Fact]
        public void AmplifiedPads_DwellTwoSeconds_SendTargetableEnemiesDisoriented()
        {
            int mark = PluginFixture.Mark();
            Character a = Spawn("PortalAmp", X(5100f));
            Cast(a, X(5100f), X(5110f), "Amplified");
            Character b = Spawn("PortalBasic", X(5200f));
            Cast(b, X(5200f), X(5210f));

            StepOn(a, X(5100f));
            // The amplified dwell is shorter: the character is still in place at 1.9 s and has
            // moved by 2.1 s, and the log shows a 20 s rest instead of 30.
            FrameLoop.Run(1.9f);
            Assert.Equal(X(5100f), a.transform.position);
            FrameLoop.Run(0.2f);
            float trip = Time.time;
            Assert.Equal(X(5110f), a.transform.position);
            Assert.Contains("PortalAmp's pair spent for 20 s from Blue (a player)", PluginFixture.Log(mark));

            // A basic pad keeps an enemy; a rested Amplified pad sends one on at once, Disoriented.
            Character stays = Spawn("PortalFoeStays", X(5200f, 5f), false, true);
            // Both enemies are spawned 5 m off a pad and then moved on, so the move counts as
            // stepping on. The basic pad keeps its enemy for five frames with no Disoriented. The
            // amplified pad, once past its 20 s rest, sends its enemy over within one tick and
            // starts a new spend attributed to an enemy.
            Character goes = Spawn("PortalFoeGoes", X(5100f, 5f), false, true);
            stays.transform.position = X(5200f);
            FrameLoop.Frames(5);
            Assert.Equal(X(5200f), stays.transform.position);
            Assert.False(stays.StatusEffectMngr.HasStatusEffect("Disoriented"));
            Until(trip + 20.1f);
            goes.transform.position = X(5100f);
            FrameLoop.Tick();
            Assert.Equal(X(5110f), goes.transform.position);
            Assert.True(goes.StatusEffectMngr.HasStatusEffect("Disoriented"));
            Assert.Contains("PortalFoeGoes (enemy) sent through PortalAmp's portal (5100.0, 0.0, 0.0) -> (5110.0, 0.0, 0.0), Disoriented", PluginFixture.Log(mark));
            Assert.Contains("PortalAmp's pair spent for 20 s from Blue (an enemy)", PluginFixture.Log(mark));
        }

        [Fact]
        public void PartyOnThePadWithinASecondRidesAlong()
        {
            int mark = PluginFixture.Mark();
            Character lead = Spawn("PortalLead", X(5300f));
            Character friend = Spawn("PortalFriend", X(5305f, 5f));
            Character late = Spawn("PortalLate", X(5305f, 8f));
            Cast(lead, X(5300f), X(5310f));

            StepOn(lead, X(5300f));
            FrameLoop.Run(1.5f);
            // The friend steps on half a metre off centre, 1.5 s into the lead's dwell. The friend
            // travels with the lead and lands on the orange pad's exact centre, not offset.
            friend.transform.position = X(5300f, 0.5f);
            FrameLoop.Run(1.6f);
            float trip = Time.time;
            Assert.Equal(X(5310f), lead.transform.position);
            Assert.Equal(X(5310f), friend.transform.position);
            Assert.Contains("PortalFriend travelled (5300.0, 0.0, 0.5) -> (5310.0, 0.0, 0.0) (with the party)", PluginFixture.Log(mark));

            Until(trip + 1.2f);
            // Stepping on 1.2 s after the trip carries nobody, even after 3.5 s, because the pair
            // is already spent.
            late.transform.position = X(5300f, -0.5f);
            FrameLoop.Run(3.5f);
            Assert.Equal(X(5300f, -0.5f), late.transform.position);
        }

        [Fact]
        public void PortalStatusOnTheLocalPlayerAtFirstSightingIsRemovedWithNoPad()
        {
            int mark = PluginFixture.Mark();
            // SpawnCharacter is called directly so no frame passes before the statuses are added.
            // The plug-in's first sighting therefore already sees them, reads them as left over,
            // and removes them without creating any pad.
            Character p = GameWorld.SpawnCharacter("PortalReloaded", X(5400f), true, false);
            _made.Add(p);
            Add(p, "RunicPortalBlue");
            Add(p, "RunicPortalOrangeAmplified");
            FrameLoop.Frames(2);

            Assert.False(p.StatusEffectMngr.HasStatusEffect("RunicPortalBlue"));
            Assert.False(p.StatusEffectMngr.HasStatusEffect("RunicPortalOrangeAmplified"));
            Assert.Null(Find("RunicPortalBlue_PortalReloaded"));
            Assert.Null(Find("RunicPortalOrange_PortalReloaded"));
            Assert.Contains("PortalReloaded: portal status with no portal behind it (scene change or reload) - removed", PluginFixture.Log(mark));
        }

        [Fact]
        public void RoomSharesLocalPads_PlacesAndMovesOthers_KeepsSpentPairsInRoomTime()
        {
            FrameLoop.Run(1f);   // the room's clock then differs from the local one
            PhotonNetwork.JoinRoom(true);
            try
            {
                int mark = PluginFixture.Mark();
                // The live room Hashtable is written to directly, so the writes below act like
                // updates from another machine. Pad keys take the form
                // "RRPortal|scene|UID|Colour".
                Hashtable props = PhotonNetwork.room.CustomProperties;
                string scene = SceneManager.GetActiveScene().name;
                Character host = Spawn("PortalHost", X(5500f));
                Character guest = GameWorld.SpawnCharacter("PortalGuest", X(5520f), false, false);
                _made.Add(guest);
                // The guest is neither local nor AI. Its room positions are written before its
                // statuses are added, so its pads are placed from the room, not where it stands at
                // 5520.
                string key = "RRPortal|" + scene + "|" + guest.UID.Value + "|";
                props[key + "Blue"] = X(5530f);
                props[key + "Orange"] = X(5540f);
                Add(guest, "RunicPortalBlue");
                Add(guest, "RunicPortalOrange");

                // Ours go into the room, and back in when missing.
                Cast(host, X(5500f), X(5510f));
                string mine = "RRPortal|" + scene + "|" + host.UID.Value + "|Blue";
                Assert.Equal(X(5500f), (Vector3)props[mine]);
                props.Remove(mine);
                // After our Blue key is deleted, it is written back within 2.1 s, so the plug-in
                // re-checks the room for its own pads while running.
                FrameLoop.Run(2.1f);
                Assert.Equal(X(5500f), (Vector3)props[mine]);
                Assert.Contains("PortalHost's Blue shared again - the room did not have it", PluginFixture.Log(mark));

                // The guest's stand where the room has them, and follow it.
                GameObject guestBlue = Find("RunicPortalBlue_PortalGuest");
                Assert.Equal(X(5530f), guestBlue.transform.position);
                Assert.Equal(X(5540f), Find("RunicPortalOrange_PortalGuest").transform.position);
                props[key + "Blue"] = X(5530f, 2f);
                FrameLoop.Tick();
                Assert.Equal(X(5530f, 2f), guestBlue.transform.position);

                // A spend from the guest's machine dims their pads; ours is written in room time.
                props["RRPortalSpent|" + scene + "|" + guest.UID.Value] = new double[] { PhotonNetwork.time, PhotonNetwork.time + 30d, 0d, 0d };
                FrameLoop.Tick();
                Assert.InRange(Alpha(guestBlue), 0.09f, 0.2f);
                StepOn(host, X(5500f));
                FrameLoop.Run(3.1f);
                Assert.Equal(X(5510f), host.transform.position);
                double[] spent = (double[])props["RRPortalSpent|" + scene + "|" + host.UID.Value];
                // The host's own spend starts within 0.2 s of room time and ends 30 s later.
                // Because the room clock differs from Time.time by the opening run, this shows the
                // spend is written in room time.
                Assert.InRange(spent[0], PhotonNetwork.time - 0.2d, PhotonNetwork.time);
                Assert.Equal(new[] { 30d, 0d, 0d }, new[] { spent[1] - spent[0], spent[2], spent[3] });
            }
            finally
            {
                // Teardown runs before leaving the room, so the statuses come off while the room
                // still exists.
                Dispose();
                PhotonNetwork.LeaveRoom();
            }
        }

        [Fact]
        public void SceneChangeDropsEveryPadAndAllState()
        {
            int mark = PluginFixture.Mark();
            Character p = Spawn("PortalVoyager", X(5600f));
            Cast(p, X(5600f), X(5610f));
            StepOn(p, X(5600f));
            FrameLoop.Run(3.1f);
            Assert.Contains("PortalVoyager's pair spent for 30 s", PluginFixture.Log(mark));
            GameObject blue = Find("RunicPortalBlue_PortalVoyager");
            try
            {
                // Loading another scene drops every pad. The character survives, and its statuses
                // are then removed as left over, as after a reload.
                GameWorld.LoadScene("PortalScene");
                FrameLoop.Frames(2);
                // The pads are gone and the statuses they came from read as left over.
                Assert.False(blue);
                Assert.Null(Find("RunicPortalOrange_PortalVoyager"));
                Assert.False(p.StatusEffectMngr.HasStatusEffect("RunicPortalBlue"));
                Assert.Contains("PortalVoyager: portal status with no portal behind it", PluginFixture.Log(mark));

                // A new pair in the new scene is not resting from the old one.
                Cast(p, X(5620f), X(5630f));
                StepOn(p, X(5620f));
                FrameLoop.Run(3.1f);
                Assert.Equal(X(5630f), p.transform.position);
            }
            finally
            {
                Dispose();
                // Returns to TestScene so later tests start in the usual scene.
                GameWorld.LoadScene("TestScene");
                FrameLoop.Tick();
            }
        }
    }
}

/*
 * Turns the portal statuses on player characters into pairs of spinning blue and orange pads, and
 * moves characters that stand on one pad to its twin. Each Tick clears everything on a scene
 * change and builds the prefab templates lazily. Watch then turns status tiers into pads through
 * Place and Remove, and Travel moves players after a dwell. Enemies sends targetable enemies
 * through Amplified pads on the master client, AnimatePortals and FadeCharges drive the look and
 * sound, and Reshare republishes pad positions. State lives in static dictionaries keyed by
 * character UID (_pairs, _seen, _standing, _spent, _enemies) and by pad object (_fx), and Clear
 * empties them. Pad positions and each pair's rest period are also written to Photon room custom
 * properties under scene-specific keys, so every client places and times the same pads.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;
using SideLoader;
using UnityEngine.SceneManagement;

namespace RunicBarrier
{
    // Runic Portals: one cast stands a blue pad somewhere and an orange pad somewhere
    // else, and a character who stands on a pad goes through to the other one.
    //
    // The portals are the rune trap's visual (item 8000001) with its trap behaviour
    // stripped; the standing check and the point-to-point travel are our own.
    //
    // Each client watches the portal statuses it sees on the characters and makes its
    // own pads from them; where a caster's pads stand is shared through the room.
    internal static class RunicPortals
    {
        /// <summary>
        /// Item whose visual EnsureTemplate clones; if it has no visual, portals stay off for the
        /// session.
        /// </summary>
        private const int TRAP_ITEM_ID = 8000001;
        /// <summary>
        /// Status identifiers read by Tier and removed by Watch; for each colour the amplified one
        /// outranks the basic one.
        /// </summary>
        private const string BLUE = "RunicPortalBlue";
        private const string ORANGE = "RunicPortalOrange";
        private const string BLUE_AMPLIFIED = "RunicPortalBlueAmplified";
        private const string ORANGE_AMPLIFIED = "RunicPortalOrangeAmplified";

        // The tier of portal a character's status asks for.
        private const int NONE = 0, BASIC = 1, AMPLIFIED = 2;

        // The status an enemy is left with after an Amplified portal.
        private const string DISORIENTED = "Disoriented";

        // What spent a pair: a player or an enemy.
        private const int CAUSE_PLAYER = 0, CAUSE_ENEMY = 1;

        // The glyph whose start colour gives the blue hue: it is read from the prefab
        // at runtime and its brightest channel is normalised up to full intensity.
        private const string DEZ_GLYPH = "SingularRune";

        // The rune trap's disc. The brightest channel of its material's _Color is
        // read as the disc's own intensity.
        private const string DISC = "mdl_fx_runeTrapEmitter";

        /// <summary>
        /// Both hues have their brightest channel at exactly 1 (set through Peak in ReadColours),
        /// so surface brightness comes only from the intensity multipliers.
        /// </summary>
        private static Color _blueHue, _orangeHue;          // the pads' two colours
        /// <summary>
        /// Taken from the disc material's brightest _Color channel, or DISC_INTENSITY_FALLBACK when
        /// that reads as zero or is missing.
        /// </summary>
        private static float _discIntensity;                // the disc's own multiplier

        // A magic circle mesh from another item, put in the disc's place when found.
        private const int SIGIL_ITEM_ID = 8000011;
        /// <summary>
        /// Searched for in item 8000011's visual, and later in each pad by Surfaces, which gives it
        /// SIGIL_INTENSITY.
        /// </summary>
        private const string SIGIL_CIRCLE = "mdl_fx_magicCircle";
        /// <summary>
        /// When set, Place clones this instead of _template; it stays null if the circle mesh was
        /// not found.
        /// </summary>
        private static GameObject _sigilTemplate;

        /// <summary>
        /// Fetched the first time an enemy is sent; while the prefab lookup comes back empty it is
        /// retried on each send.
        /// </summary>
        private static StatusEffect _disoriented;   // what the teleport leaves on an enemy
        /// <summary>
        /// Inactive clones under a DontDestroyOnLoad holder; a non-null _cloudBlue is what tells
        /// EnsureClouds the clouds are already built.
        /// </summary>
        private static GameObject _cloudBlue;
        private static GameObject _cloudOrange;
        /// <summary>
        /// Set by BuildCloud to the longest delay + duration + lifetime among the cloud's particle
        /// systems.
        /// </summary>
        private static float _cloudSeconds;                 // how long a cloud lives before it is destroyed
        /// <summary>
        /// Set once the cloud VFX cannot be found, so EnsureClouds stops looking.
        /// </summary>
        private static bool _cloudFailed;

        /// <summary>
        /// Lives under an inactive DontDestroyOnLoad holder, so it survives scene loads and is
        /// built once per session.
        /// </summary>
        private static GameObject _template;
        private static bool _templateFailed;                // load failed: do not keep retrying
        /// <summary>
        /// Also part of every room property key, so pads and rests shared in one scene are never
        /// read in another.
        /// </summary>
        private static string _scene;                       // reset on a scene change
        /// <summary>
        /// After the first exception, later ones are swallowed without a log for the rest of the
        /// session.
        /// </summary>
        private static bool _faultLogged;

        /// <summary>
        /// Counts the share log messages; Clear does not reset it, so only the first
        /// SHARE_LOG_LIMIT messages of the session appear.
        /// </summary>
        private static int _shareLogged;
        private const int SHARE_LOG_LIMIT = 8;
        /// <summary>
        /// Time.time before which Reshare does nothing.
        /// </summary>
        private static float _nextReshare;

        /// <summary>
        /// Runs the whole feature once per call; a throw anywhere skips the rest of that call but
        /// not later calls.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // On the first call _scene is null, so Clear runs once on empty state. It must run
                // before _scene changes, because the keys it leaves behind are built with the old
                // name.
                string scene = SceneManager.GetActiveScene().name;
                if (scene != _scene)
                {
                    Clear();
                    _scene = scene;
                }

                // Without the character manager there is nothing to scan.
                if (CharacterManager.Instance == null) return;

                // Nothing runs while the level loader reports loading in progress.
                if (NetworkLevelLoader.Instance && !NetworkLevelLoader.Instance.IsOverallLoadingDone) return;

                // Every later step needs a template to clone; when the template load fails, this
                // returns false from then on.
                if (!EnsureTemplate()) return;

                // Runs after EnsureTemplate because BuildCloud tints with _blueHue and _orangeHue,
                // which ReadColours sets there.
                EnsureClouds();

                // All players are watched before anyone travels, so FindPad in Travel already sees
                // the pads placed or removed this call. AI characters never create pads.
                foreach (Character c in CharacterManager.Instance.Characters.Values)
                    if (c && !c.IsAI && c.StatusEffectMngr) Watch(c);

                // Includes remote players: their machines teleport them, but this client still
                // needs to detect their arrivals for the cue.
                foreach (Character c in CharacterManager.Instance.Characters.Values)
                    if (c && !c.IsAI) Travel(c);

                // Returns at once when no Amplified pad exists.
                Enemies();

                // Runs after travel so the standing and spent state it reads is from this call.
                AnimatePortals();
                FadeCharges();

                // Throttled inside to once every RESHARE_SECONDS.
                Reshare();
            }
            catch (Exception ex)
            {
                // Logs only the first exception, so a throw that repeats on every call does not
                // flood the log.
                if (!_faultLogged)
                {
                    _faultLogged = true;
                    RunicBarrierPlugin.Log.LogError("[RunicPortals] tick threw (logged once): " + ex);
                }
            }
        }

        // One character's statuses -> its portals. The amplified status marks the pad
        // as the amplified kind; a change of tier recasts the pad.
        private static void Watch(Character c)
        {
            // The tiers are compared with _seen; a difference recasts that colour. Example: seen
            // {0,0} and BLUE appears → blue 1, so a basic pad is placed. If BLUE_AMPLIFIED is
            // later added → 2, the basic pad is destroyed and an amplified one placed.
            string uid = c.UID.Value;
            int blue = Tier(c, BLUE, BLUE_AMPLIFIED), orange = Tier(c, ORANGE, ORANGE_AMPLIFIED);

            int[] seen;
            if (!_seen.TryGetValue(uid, out seen))
            {
                // The first sighting records the current tiers, so a remote caster who already
                // holds statuses gets no Place here; FromRoom below builds their pads from the
                // room instead.
                _seen[uid] = seen = new int[] { blue, orange };

                // A portal status on a character seen for the first time has no portal
                // behind it (scene change or reload), so it is removed.
                if (c.IsLocalPlayer && (blue != 0 || orange != 0))
                {
                    // The local player's stale statuses are removed. On a later call the tiers
                    // read 0 and differ from the recorded ones, so Remove also clears this
                    // caster's room keys.
                    foreach (string token in new string[] { BLUE, BLUE_AMPLIFIED, ORANGE, ORANGE_AMPLIFIED })
                        if (c.StatusEffectMngr.HasStatusEffect(token))
                            c.StatusEffectMngr.RemoveStatusWithIdentifierName(token);
                    RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + c.Name + ": portal status with no portal behind it (scene change or reload) - removed");
                    return;
                }
            }

            Pair pair;
            // A Pair exists for every character that gets past the first-sighting check, even with
            // no pads up.
            if (!_pairs.TryGetValue(uid, out pair)) _pairs[uid] = pair = new Pair();

            if (blue != seen[0])
            {
                // Remove runs even when no pad exists, so a local caster losing a status always
                // clears its room key.
                pair.Blue = Remove(c, pair.Blue, "Blue");
                if (blue != NONE) pair.Blue = Place(c, "Blue", blue == AMPLIFIED);
            }
            if (orange != seen[1])
            {
                pair.Orange = Remove(c, pair.Orange, "Orange");
                if (orange != NONE) pair.Orange = Place(c, "Orange", orange == AMPLIFIED);
            }

            // Stored only after both comparisons, so the next call compares against this call's
            // tiers.
            seen[0] = blue; seen[1] = orange;

            // Somebody else's pads stand where their caster shared them.
            if (!c.IsLocalPlayer)
            {
                // A remote pad starts at the remote character's current position (Place with no
                // spot) and is moved onto the spot its caster shared.
                pair.Blue = FromRoom(c, pair.Blue, "Blue", blue);
                pair.Orange = FromRoom(c, pair.Orange, "Orange", orange);
            }
        }

        // Where a caster laid a portal, kept in the room's properties per scene,
        // caster and colour.
        private static string ShareKey(Character c, string colour) { return "RRPortal|" + _scene + "|" + c.UID.Value + "|" + colour; }

        /// <summary>
        /// Does nothing outside a room. The key carries scene, caster UID and colour, so each pad
        /// has its own entry.
        /// </summary>
        private static void Share(Character c, string colour, Vector3? at)
        {
            Room room = PhotonNetwork.room;
            if (room == null) return;
            Hashtable ht = new Hashtable();
            ht[ShareKey(c, colour)] = at.HasValue ? at.Value : null;   // null removes it
            room.SetCustomProperties(ht);
        }

        // Every few seconds the local caster's portals are offered to the room again,
        // when the room does not have them or has them somewhere else.
        private static void Reshare()
        {
            // The timer moves forward even when not in a room, so the check stays at one per
            // RESHARE_SECONDS.
            if (Time.time < _nextReshare) return;
            _nextReshare = Time.time + RESHARE_SECONDS;
            if (PhotonNetwork.room == null) return;

            foreach (Character c in CharacterManager.Instance.Characters.Values)
            {
                // Only pads cast by this machine's players are offered; everyone else's arrive
                // through FromRoom.
                if (!c || c.IsAI || !c.IsLocalPlayer) continue;
                Pair pair;
                if (!_pairs.TryGetValue(c.UID.Value, out pair)) continue;
                ReshareOne(c, pair.Blue, "Blue");
                ReshareOne(c, pair.Orange, "Orange");
            }
        }

        /// <summary>
        /// Republishes when the room has no spot, or one more than SHARE_SNAP away. Example: room
        /// (10,0,5), pad (10,0,5.3) → 0.3 m &gt; 0.1 m, so it is shared again.
        /// </summary>
        private static void ReshareOne(Character c, GameObject portal, string colour)
        {
            if (!portal) return;
            Vector3? shared = Shared(c, colour);
            if (shared.HasValue && Vector3.Distance(shared.Value, portal.transform.position) <= SHARE_SNAP) return;
            Share(c, colour, portal.transform.position);
            if (_shareLogged < SHARE_LOG_LIMIT)
            {
                _shareLogged++;
                RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + c.Name + "'s " + colour + " shared again - the room " + (shared.HasValue ? "had it elsewhere" : "did not have it"));
            }
        }

        private static Vector3? Shared(Character c, string colour)
        {
            Room room = PhotonNetwork.room;
            // Anything that is not a Vector3, including a removed key, counts as not shared.
            if (room == null || room.CustomProperties == null) return null;
            object v = room.CustomProperties[ShareKey(c, colour)];
            return v is Vector3 ? (Vector3)v : null;
        }

        // Puts a portal where its caster shared it, or moves it there.
        private static GameObject FromRoom(Character c, GameObject portal, string colour, int tier)
        {
            // With no status the pad is left to Watch, which already removed it on the tier
            // change.
            if (tier == NONE) return portal;

            Vector3? shared = Shared(c, colour);
            // Until the caster's spot reaches the room, the pad stays where Place put it.
            if (!shared.HasValue) return portal;

            if (!portal)	// nothing is up for us yet, but one is up in the room
            {
                // This covers a caster whose statuses were already up when first seen, where Watch
                // placed nothing.
                portal = Place(c, colour, tier == AMPLIFIED, shared.Value);
                if (_shareLogged < SHARE_LOG_LIMIT)
                {
                    _shareLogged++;
                    RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + c.Name + "'s " + colour + " placed from the room at " + shared.Value.ToString("F1") + " (it was up before we saw it)");
                }
                return portal;
            }

            PortalFx f;
            // For SHARE_GRACE (1 s) after placing, the pad is not moved. The room value may still
            // be the caster's earlier spot until their new share arrives.
            if (_fx.TryGetValue(portal, out f) && Time.time - f.PlacedAt < SHARE_GRACE) return portal;

            float drift = Vector3.Distance(portal.transform.position, shared.Value);
            // Drifts up to SHARE_SNAP (0.1 m) are tolerated, so small float differences cause no
            // jumps.
            if (drift > SHARE_SNAP)
            {
                portal.transform.position = shared.Value;
                if (_shareLogged < SHARE_LOG_LIMIT)
                {
                    _shareLogged++;
                    RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + c.Name + "'s " + colour + " moved " + drift.ToString("F2") + " m onto the spot its caster shared");
                }
            }
            return portal;
        }

        // The tier for a colour: the amplified status wins over the basic one.
        private static int Tier(Character c, string basic, string amplified)
        {
            // With both statuses the amplified one decides.
            if (c.StatusEffectMngr.HasStatusEffect(amplified)) return AMPLIFIED;
            if (c.StatusEffectMngr.HasStatusEffect(basic)) return BASIC;
            return NONE;
        }

        // ---------------------------------------------------------- point to point

        // Stand on a pad for the dwell time while it has a twin and the character is
        // carried to the twin. Only the local player's own machine moves them.
        private static void Travel(Character c)
        {
            // Standing state persists per character UID until Clear.
            string uid = c.UID.Value;

            Standing st;
            // A new entry starts armed, so a character first seen on a pad can start the dwell at
            // once.
            if (!_standing.TryGetValue(uid, out st)) _standing[uid] = st = new Standing { Armed = true };

            // A dead character loses its dwell and its last pad, so reviving on a pad never counts
            // as an arrival.
            if (c.IsDead)
            {
                StopCharge(st);
                st.Pad = null;
                st.LastPad = null;
                return;
            }

            GameObject pad, twin;
            string owner;
            // owner is the UID of the caster whose pair the pad belongs to; twin is null while
            // only one pad of the pair is up.
            bool on = FindPad(c.transform.position, out pad, out twin, out owner);

            // Arrived on the twin of the pad stood on last: cue the arrival, and the
            // character has to step off before this pad can carry them.
            if (st.LastPad && on && pad == TwinOf(st.LastPad))
            {
                Cue(st.LastPad, pad);
                StopCharge(st);
                st.Armed = false;
                st.Pad = null;
            }
            // Remembered every call, so the arrival check above only compares consecutive calls.
            st.LastPad = on ? pad : null;

            if (!on)
            {
                StopCharge(st);
                st.Armed = true;        // only a fresh standing starts the dwell
                st.Pad = null;
                return;
            }

            // Null when the pair has never been spent; SpentOf adopts a newer spend from the room.
            Spent spent = SpentOf(owner);

            // A player who spent this pad a moment ago carries the rest of the party
            // standing on it along with them.
            if (c.IsLocalPlayer && twin && spent != null && spent.Cause == CAUSE_PLAYER
                && spent.Colour == ColourOf(pad) && Clock() - spent.From <= PARTY_GRACE
                && _standing[uid].Rode != spent.From)
            {
                StopCharge(st);
                st.Armed = false;
                st.Pad = null;
                st.Rode = spent.From;
                Send(c, twin, "with the party");
                return;
            }

            // A disarmed character must step off first, and a lone pad has nowhere to send anyone.
            if (!st.Armed || !twin) { StopCharge(st); st.Pad = null; return; }

            // The pair is still resting after its last use.
            if (spent != null && Clock() < spent.Until) { StopCharge(st); st.Pad = null; return; }

            // The first call on a new pad starts the dwell clock and returns, so the charge begins
            // on the next call at the earliest.
            if (pad != st.Pad) { StopCharge(st); st.Pad = pad; st.Since = Time.time; return; }

            // While the character stands there, the charge sound fades in; the
            // teleport happens only once the full dwell has passed.
            float stood = Time.time - st.Since;
            // CHARGE_START_SECONDS is 0, so the charge sound starts on the second call spent on
            // the pad.
            if (!st.ChargeStarted && stood >= CHARGE_START_SECONDS)
            {
                st.ChargeStarted = true;
                st.ChargeAt = Time.time;
                if (Global.AudioManager)
                {
                    st.Charge = Global.AudioManager.PlaySoundAndFollow(CHARGE_SOUND, c.transform, 0f, 1f, 1f, 1f, 1f);
                    StartFadeIn(st);
                }
            }
            FadeIn(st);

            // The dwell is DWELL_SECONDS (3 s), or DWELL_AMPLIFIED_SECONDS (2 s) on an Amplified
            // pad.
            if (stood < Dwell(pad)) return;

            // Once per standing: stepping off and on again is needed for another go.
            StopCharge(st);
            st.Armed = false;
            st.Pad = null;
            // For a remote player this machine only resets state. Their own machine spends the
            // pair and moves them, and the arrival check here cues it.
            if (!c.IsLocalPlayer) return;

            // Rode records this spend so the party rule cannot send the spender a second time for
            // it.
            Spent set = SetSpent(owner, pad, CAUSE_PLAYER);
            st.Rode = set.From;
            Send(c, twin, "");
        }

        /// <summary>
        /// Moves the character to the pad's position and keeps their facing.
        /// </summary>
        private static void Send(Character c, GameObject to, string note)
        {
            Vector3 from = c.transform.position;
            c.Teleport(to.transform.position, c.transform.rotation);
            RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + c.Name + " travelled " + from.ToString("F1") + " -> " + to.transform.position.ToString("F1")
                                + (note.Length > 0 ? " (" + note + ")" : ""));
        }

        // ----------------------------------------------------------- enemy travel

        // Enemies that the caster can target are sent through Amplified pads on the
        // master client and left Disoriented. An enemy's arrival is told by a jump in
        // position from near the twin pad.
        private static readonly float JUMP_METRES = 3f;             // a move this long is a teleport, not a walk
        /// <summary>
        /// Keyed by enemy UID; emptied whenever no Amplified pad exists.
        /// </summary>
        private static readonly Dictionary<string, EnemyStep> _enemies = new Dictionary<string, EnemyStep>();

        private static void Enemies()
        {
            // Without any Amplified pad no enemy can travel, so tracking is dropped. When one
            // appears, enemies start fresh with Armed set only if they are off every pad.
            bool any = false;
            foreach (PortalFx f in _fx.Values)
            {
                if (f.Amplified) { any = true; break; }
            }
            if (!any)
            {
                _enemies.Clear();
                return;
            }

            // True offline as well as on the master, so a solo game sends enemies itself.
            bool master = !PhotonNetwork.isNonMasterClientInRoom;

            foreach (Character e in CharacterManager.Instance.Characters.Values)
            {
                if (!e || !e.IsAI || e.IsDead) continue;

                GameObject pad, twin;
                string owner;
                bool on = FindPad(e.transform.position, out pad, out twin, out owner);
                string uid = e.UID.Value;
                Vector3 pos = e.transform.position;

                EnemyStep step;
                // An enemy first seen already on a pad starts disarmed and must leave the pad
                // first.
                if (!_enemies.TryGetValue(uid, out step)) _enemies[uid] = step = new EnemyStep { Armed = !on, LastPos = pos };

                // An arrival is a move of more than JUMP_METRES since the last call from within
                // PAD_RADIUS + JUMP_METRES (1.125 + 3 = 4.125 m) of the twin. This runs on every
                // client, so all of them cue it.
                if (on && twin && Vector3.Distance(pos, step.LastPos) > JUMP_METRES
                    && Flat(step.LastPos - twin.transform.position) <= PAD_RADIUS + JUMP_METRES)
                {
                    Cue(twin, pad);
                    step.Armed = false;
                }
                step.LastPos = pos;

                if (!on)
                {
                    step.Armed = true;
                    continue;
                }
                // Only the master teleports enemies, and only those armed on an Amplified pad with
                // a twin; enemies with HasEventOnDeath set are skipped.
                if (!master || !step.Armed || !twin || !IsAmplified(pad) || e.HasEventOnDeath) continue;

                Character caster = CharacterManager.Instance.GetCharacter(owner);
                // The caster must be present on this client and able to target the enemy.
                if (!caster || caster.TargetingSystem == null || !caster.TargetingSystem.IsTargetable(e)) continue;

                Spent spent = SpentOf(owner);
                // A rested pair is spent by this enemy. Otherwise the enemy follows only a spend
                // from the same colour made within ENEMY_GRACE (0.3 s) that it has not ridden yet,
                // so a group standing there goes together.
                if (spent == null || Clock() >= spent.Until)
                    spent = SetSpent(owner, pad, CAUSE_ENEMY);
                else if (spent.Colour != ColourOf(pad) || Clock() - spent.From > ENEMY_GRACE || step.Rode == spent.From)
                    continue;

                // Rode and Armed together keep the enemy from being sent again by the same spend
                // or on arrival.
                step.Rode = spent.From;
                step.Armed = false;
                Vector3 from = e.transform.position;
                e.Teleport(twin.transform.position, e.transform.rotation);

                // The Disoriented prefab is applied with the caster as the source.
                if (!_disoriented && ResourcesPrefabManager.Instance != null)
                    _disoriented = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(DISORIENTED);
                if (_disoriented && e.StatusEffectMngr)
                    e.StatusEffectMngr.AddStatusEffect(_disoriented, caster);

                RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + e.Name + " (enemy) sent through " + caster.Name + "'s portal " + from.ToString("F1") + " -> " + twin.transform.position.ToString("F1")
                                    + (_disoriented ? ", Disoriented" : ", NO Disoriented prefab"));
            }
        }

        /// <summary>
        /// Horizontal distance only: the height component is dropped.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        private static float Dwell(GameObject pad)
        {
            // Pads unknown to _fx count as basic.
            return IsAmplified(pad) ? DWELL_AMPLIFIED_SECONDS : DWELL_SECONDS;
        }

        private static bool IsAmplified(GameObject portal)
        {
            PortalFx f;
            return portal && _fx.TryGetValue(portal, out f) && f.Amplified;
        }

        private static int ColourOf(GameObject portal)
        {
            // 0 for a blue pad in _pairs; anything else, including a destroyed pad, counts as
            // orange (1).
            return IsBlue(portal) ? 0 : 1;
        }

        // The room's clock when in a room, so all machines agree on a pair's rest.
        private static double Clock()
        {
            // PhotonNetwork.time is the room's shared clock, so From and Until written by one
            // machine compare correctly on another. Offline, Time.time is used.
            return PhotonNetwork.inRoom ? PhotonNetwork.time : Time.time;
        }

        // ------------------------------------------------------------ a spent pair

        private static string SpentKey(string owner) { return "RRPortalSpent|" + _scene + "|" + owner; }

        /// <summary>
        /// The spend is recorded locally and, in a room, published as {From, Until, Colour, Cause}.
        /// Example: an amplified spend at 500.0 gives Until 520.0; a basic one gives 530.0.
        /// </summary>
        private static Spent SetSpent(string owner, GameObject from, int cause)
        {
            double now = Clock();
            Spent spent = new Spent
            {
                From = now,
                Until = now + (IsAmplified(from) ? COOLDOWN_AMPLIFIED_SECONDS : COOLDOWN_SECONDS),
                Colour = ColourOf(from),
                Cause = cause
            };
            _spent[owner] = spent;

            Room room = PhotonNetwork.room;
            if (room != null)
            {
                Hashtable ht = new Hashtable();
                ht[SpentKey(owner)] = new double[] { spent.From, spent.Until, spent.Colour, spent.Cause };
                room.SetCustomProperties(ht);
            }

            Character c = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(owner) : null;
            RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + (c ? c.Name : owner) + "'s pair spent for " + (spent.Until - spent.From).ToString("F0") + " s from "
                                + (spent.Colour == 0 ? "Blue" : "Orange") + (cause == CAUSE_ENEMY ? " (an enemy)" : " (a player)"));
            return spent;
        }

        // Ours or the room's, whichever was spent later.
        private static Spent SpentOf(string owner)
        {
            // FindPad gives a null owner when off every pad.
            if (owner == null) return null;

            Spent spent;
            _spent.TryGetValue(owner, out spent);

            Room room = PhotonNetwork.room;
            double[] shared = room != null && room.CustomProperties != null ? room.CustomProperties[SpentKey(owner)] as double[] : null;
            // The room entry replaces the local one only when it started later, so the newest
            // spend from any machine wins and is cached. Entries shorter than four values are
            // ignored.
            if (shared != null && shared.Length >= 4 && (spent == null || shared[0] > spent.From))
            {
                spent = new Spent { From = shared[0], Until = shared[1], Colour = (int)shared[2], Cause = (int)shared[3] };
                _spent[owner] = spent;
            }
            return spent;
        }

        // ------------------------------------------------------------- the charge

        private static void StartFadeIn(Standing st)
        {
            // Each listener channel's volume is captured and then zeroed, and FadeIn raises it
            // back toward that captured level.
            st.ChargeFadedIn = false;
            if (st.Charge == null) return;

            // The loop reads channels by position from RealSoundsPerListener's Values.
            int count = st.Charge.RealSoundsPerListener.Count;
            st.ChargeChannels = new AudioSource[count];
            st.ChargeVolumes = new float[count];
            for (int i = 0; i < count; i++)
            {
                AudioSource channel = st.Charge.RealSoundsPerListener.Values[i];
                st.ChargeChannels[i] = channel;
                st.ChargeVolumes[i] = channel ? channel.volume : 0f;
                if (channel) channel.volume = 0f;
            }
        }

        private static void FadeIn(Standing st)
        {
            if (st.Charge == null || st.ChargeFadedIn || st.ChargeChannels == null) return;

            // k climbs from 0 to 1 over CHARGE_FADE_IN_SECONDS. Example: 0.25 s after the start,
            // each channel plays at 25% of its captured volume. A zero fade time jumps straight to
            // full.
            float k = CHARGE_FADE_IN_SECONDS > 0f ? Mathf.Clamp01((Time.time - st.ChargeAt) / CHARGE_FADE_IN_SECONDS) : 1f;
            for (int i = 0; i < st.ChargeChannels.Length; i++)
                if (st.ChargeChannels[i]) st.ChargeChannels[i].volume = st.ChargeVolumes[i] * k;
            if (k >= 1f) st.ChargeFadedIn = true;
        }

        // A charge sound still playing is handed over to fade out.
        private static void StopCharge(Standing st)
        {
            // Only a sound whose 16 s clip can still be playing is handed to _fades, with its
            // current (possibly half faded-in) volume as the starting level.
            if (st.Charge != null && Time.time - st.ChargeAt < CHARGE_CLIP_SECONDS)
            {
                int count = st.Charge.RealSoundsPerListener.Count;
                ChargeFade fade = new ChargeFade
                {
                    Source = st.Charge,
                    ChargeAt = st.ChargeAt,
                    FadeAt = Time.time,
                    Channels = new AudioSource[count],
                    Volumes = new float[count]
                };
                for (int i = 0; i < count; i++)
                {
                    fade.Channels[i] = st.Charge.RealSoundsPerListener.Values[i];
                    fade.Volumes[i] = fade.Channels[i] ? fade.Channels[i].volume : 0f;
                }
                _fades.Add(fade);
            }
            // The standing always forgets the sound, so a new charge starts fresh.
            st.Charge = null;
            st.ChargeStarted = false;
            st.ChargeChannels = null;
            st.ChargeFadedIn = false;
        }

        private static void FadeCharges()
        {
            // Runs backwards so RemoveAt does not skip entries.
            for (int i = _fades.Count - 1; i >= 0; i--)
            {
                ChargeFade fade = _fades[i];
                // A source that is gone, or a clip that has ended, is dropped without StopSound.
                if (fade.Source == null || Time.time - fade.ChargeAt >= CHARGE_CLIP_SECONDS)
                {
                    _fades.RemoveAt(i);
                    continue;
                }

                // k falls from 1 to 0 over CHARGE_FADE_SECONDS. Example: 0.5 s after hand-over the
                // volume is half. At 0 the sound is stopped.
                float k = 1f - (Time.time - fade.FadeAt) / CHARGE_FADE_SECONDS;
                if (k <= 0f)
                {
                    fade.Source.StopSound();
                    _fades.RemoveAt(i);
                    continue;
                }
                for (int j = 0; j < fade.Channels.Length; j++)
                    if (fade.Channels[j]) fade.Channels[j].volume = fade.Volumes[j] * k;
            }
        }

        // ------------------------------------------------------------ arrival cue

        private static void Cue(GameObject from, GameObject to)
        {
            // Each end gets a cloud in its own colour and an out or in sound chosen by its colour.
            bool fromBlue = IsBlue(from);
            bool toBlue = IsBlue(to);
            Cloud(from, fromBlue);
            Cloud(to, toBlue);
            Afterspin(from);
            Afterspin(to);

            if (!Global.AudioManager) return;
            Global.AudioManager.PlaySoundAtPosition(fromBlue ? BLUE_OUT : ORANGE_OUT, from.transform.position, 0f, 1f, 1f, 1f, 1f);
            Global.AudioManager.PlaySoundAtPosition(toBlue ? BLUE_IN : ORANGE_IN, to.transform.position, 0f, 1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Puts the pad straight to peak glow and sets a slow release. With AFTERSPIN_SECONDS 3,
        /// Charge lowers glow by (2.5 − 1) / 3 = 0.5 per second, back to 1 after about 3 s.
        /// </summary>
        private static void Afterspin(GameObject portal)
        {
            PortalFx f;
            if (!portal || !_fx.TryGetValue(portal, out f)) return;
            f.Glow = CHARGE_GLOW;
            f.ReleaseSeconds = AFTERSPIN_SECONDS;
        }

        /// <summary>
        /// Pads are not checked here, so callers must pass a live portal.
        /// </summary>
        private static void Cloud(GameObject portal, bool blue)
        {
            GameObject template = blue ? _cloudBlue : _cloudOrange;
            if (!template) return;

            // The template is inactive, so the clone is activated before its particles play.
            GameObject cloud = UnityEngine.Object.Instantiate(template);
            cloud.name = "RunicPortalCloud" + (blue ? "Blue" : "Orange");
            cloud.transform.SetPositionAndRotation(portal.transform.position, Quaternion.identity);
            cloud.SetActive(true);
            ParticleSystem ps = cloud.GetComponent<ParticleSystem>();
            if (ps) ps.Play(true);
            // Destroyed once the longest cloud system has finished, using the time BuildCloud
            // measured.
            UnityEngine.Object.Destroy(cloud, _cloudSeconds);
        }

        // ------------------------------------------------------------ the pads' look

        // Each pad spins; it swells and brightens while somebody stands on it, dims
        // while its pair is spent and flashes when it is ready again.
        private class PortalFx
        {
            /// <summary>
            /// Transforms named in GrowParts and their scales at placing; missing parts stay null
            /// with a scale of one.
            /// </summary>
            public Transform[] Parts;
            public Vector3[] Scales;
            public Renderer[] Surfaces;     // flat mesh surfaces - scaled and dimmed like the parts
            public Color[] SurfaceColours;
            public Vector3[] SurfaceScales;
            /// <summary>
            /// Used by FromRoom's SHARE_GRACE window.
            /// </summary>
            public float PlacedAt;
            /// <summary>
            /// Kept in 0–360 and applied as the pad's Y rotation by Spin.
            /// </summary>
            public float Angle;
            public bool Amplified;              // an enemy using it is left disoriented on arrival
            public Color Hue;                   // the pad's own colour
            public ParticleSystem[] Systems;
            public bool[] Additive;
            /// <summary>
            /// Captured at placing, so Charge scales from the originals and repeated dimming does
            /// not compound.
            /// </summary>
            public float[] Rates;               // the pad's own emission rates
            public float[][] Bursts;            // ...and its own burst counts, per system
            public bool WasSpent;
            /// <summary>
            /// Glow runs from 1 up to CHARGE_GLOW and drives brightness, scale and spin.
            /// </summary>
            public float Glow = 1f;
            /// <summary>
            /// Reset to 1 on each AnimatePortals call and raised by standers and flashes.
            /// </summary>
            public float GlowTarget = 1f;
            /// <summary>
            /// Seconds Glow takes to fall the whole way from CHARGE_GLOW to 1.
            /// </summary>
            public float ReleaseSeconds = 1f;
            /// <summary>
            /// +1 for blue, −1 for orange, so the two pads of a pair spin opposite ways.
            /// </summary>
            public float Direction = 1f;
            public float Bright = 1f;           // spent -> ready
            /// <summary>
            /// −1 forces Charge to apply the first values, since the real ones never equal it.
            /// </summary>
            public float AppliedGlow = -1f;
            public float AppliedBright = -1f;
            public float FlashAt = -1f;         // when it became ready: the bright flash
        }

        /// <summary>
        /// Keyed by the pad object; destroyed pads are pruned in AnimatePortals.
        /// </summary>
        private static readonly Dictionary<GameObject, PortalFx> _fx =
            new Dictionary<GameObject, PortalFx>();

        private static void AnimatePortals()
        {
            // Each source below raises the target with Max, so the strongest one wins.
            foreach (PortalFx f in _fx.Values) f.GlowTarget = 1f;

            float start = CHARGE_START_SECONDS;
            foreach (Standing st in _standing.Values)
            {
                PortalFx f;
                if (!st.Pad || !_fx.TryGetValue(st.Pad, out f)) continue;
                // ramp runs from 0 to 1 between CHARGE_START_SECONDS and the dwell. Example: a
                // basic pad stood on for 1.5 s → 0.5, so the target is lerp(1, 2.5, 0.5) = 1.75.
                // Remote players' dwells count too.
                float ramp = Mathf.Clamp01((Time.time - st.Since - start) / (Dwell(st.Pad) - start));
                f.GlowTarget = Mathf.Max(f.GlowTarget, Mathf.Lerp(1f, CHARGE_GLOW, ramp));
                f.ReleaseSeconds = CHARGE_RELEASE_SECONDS;
            }

            // Cooldowns runs here so a pair becoming ready this call starts its flash before the
            // flash loop.
            Cooldowns();

            foreach (PortalFx f in _fx.Values)
            {
                if (f.FlashAt < 0f) continue;
                // The flash follows a sine arc over FLASH_SECONDS. Example: at t = 0.5 (0.25 s in)
                // the target peaks at CHARGE_GLOW, then it falls back.
                float t = (Time.time - f.FlashAt) / FLASH_SECONDS;
                if (t >= 1f)
                {
                    f.FlashAt = -1f;
                }
                else
                {
                    f.GlowTarget = Mathf.Max(f.GlowTarget, 1f + (CHARGE_GLOW - 1f) * Mathf.Sin(Mathf.PI * t));
                    f.ReleaseSeconds = FLASH_SECONDS * 0.5f;
                }
            }

            // Destroyed pads are collected and removed after the loop, since the dictionary cannot
            // change while it is being enumerated.
            List<GameObject> gone = null;
            foreach (KeyValuePair<GameObject, PortalFx> kv in _fx)
            {
                if (!kv.Key)
                {
                    if (gone == null) gone = new List<GameObject>();
                    gone.Add(kv.Key);
                    continue;
                }
                Charge(kv.Value);
                Spin(kv.Key, kv.Value);
            }
            if (gone != null)
                foreach (GameObject portal in gone) _fx.Remove(portal);
        }

        private static void Cooldowns()
        {
            // Each caster's brightness rises from SPENT_BRIGHTNESS to 1 over the rest. Example: 15
            // s into a 30 s rest → done 0.5 → 0.1 + 0.9 × 0.5 = 0.55.
            double now = Clock();
            foreach (KeyValuePair<string, Pair> kv in _pairs)
            {
                Spent spent = SpentOf(kv.Key);
                bool isSpent = spent != null && now < spent.Until;
                float bright = 1f;
                if (isSpent)
                {
                    float done = (float)((now - spent.From) / (spent.Until - spent.From));
                    bright = Mathf.Lerp(SPENT_BRIGHTNESS, 1f, Mathf.Clamp01(done));
                }

                foreach (GameObject portal in new GameObject[] { kv.Value.Blue, kv.Value.Orange })
                {
                    PortalFx f;
                    if (!portal || !_fx.TryGetValue(portal, out f)) continue;
                    f.Bright = bright;
                    // Particles are cleared once as the pair becomes spent, so the pads dim at
                    // once instead of waiting for old particles to die.
                    if (isSpent && !f.WasSpent && f.Systems != null)
                    {
                        foreach (ParticleSystem ps in f.Systems)
                            if (ps) ps.Clear(true);
                    }
                    f.WasSpent = isSpent;
                }

                // _wasSpent holds the casters whose pair was resting on the last call; leaving
                // that state flashes both pads through Ready.
                bool was = _wasSpent.Contains(kv.Key);
                if (isSpent && !was)
                {
                    _wasSpent.Add(kv.Key);
                }
                else if (!isSpent && was)
                {
                    _wasSpent.Remove(kv.Key);
                    Ready(kv.Value.Blue);
                    Ready(kv.Value.Orange);
                }
            }
        }

        /// <summary>
        /// Fires a burst of one READY_BURST_SECONDS worth of normal emission. Example: a rate of
        /// 12.3/s → CeilToInt(12.3) = 13 particles.
        /// </summary>
        private static void Ready(GameObject portal)
        {
            PortalFx f;
            if (!portal || !_fx.TryGetValue(portal, out f)) return;

            f.FlashAt = Time.time;
            if (f.Systems != null)
            {
                for (int i = 0; i < f.Systems.Length; i++)
                {
                    int burst = Mathf.CeilToInt(f.Rates[i] * READY_BURST_SECONDS);
                    if (f.Systems[i] && burst > 0) f.Systems[i].Emit(burst);
                }
            }
            if (Global.AudioManager)
                Global.AudioManager.PlaySoundAtPosition(READY_SOUND, portal.transform.position, 0f, 1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Glow jumps up to a higher target at once but falls at (CHARGE_GLOW − 1) / ReleaseSeconds
        /// per second. Example: a release of 1 s means 1.5 per second.
        /// </summary>
        private static void Charge(PortalFx fx)
        {
            if (fx.GlowTarget >= fx.Glow)
                fx.Glow = fx.GlowTarget;
            else
                fx.Glow = Mathf.MoveTowards(fx.Glow, fx.GlowTarget, (CHARGE_GLOW - 1f) / fx.ReleaseSeconds * Time.deltaTime);

            // Nothing is written to particles or renderers unless glow or brightness moved since
            // the last write.
            bool glowChanged = !Mathf.Approximately(fx.Glow, fx.AppliedGlow);
            bool brightChanged = !Mathf.Approximately(fx.Bright, fx.AppliedBright);
            if (!glowChanged && !brightChanged) return;
            fx.AppliedGlow = fx.Glow;
            fx.AppliedBright = fx.Bright;

            if (brightChanged && fx.Systems != null)
            {
                for (int i = 0; i < fx.Systems.Length; i++)
                {
                    ParticleSystem ps = fx.Systems[i];
                    if (!ps) continue;

                    // Additive shaders dim by colour, the others by alpha.
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = fx.Additive[i]
                        ? new Color(fx.Hue.r * fx.Bright, fx.Hue.g * fx.Bright, fx.Hue.b * fx.Bright, 1f)
                        : new Color(fx.Hue.r, fx.Hue.g, fx.Hue.b, fx.Bright);

                    ParticleSystem.EmissionModule emission = ps.emission;
                    // Emission is scaled from the rates captured at placing, so a spent pad emits
                    // 10% of its normal rate.
                    emission.rateOverTimeMultiplier = fx.Rates[i] * fx.Bright;
                    for (int j = 0; j < fx.Bursts[i].Length && j < emission.burstCount; j++)
                    {
                        ParticleSystem.Burst burst = emission.GetBurst(j);
                        burst.count = new ParticleSystem.MinMaxCurve(fx.Bursts[i][j] * fx.Bright);
                        emission.SetBurst(j, burst);
                    }
                }
            }

            // charge maps Glow 1…CHARGE_GLOW onto 0…1; the scale is a lerp from 1 to CHARGE_SCALE
            // over it.
            float charge = (fx.Glow - 1f) / (CHARGE_GLOW - 1f);
            float scale = Mathf.Lerp(1f, CHARGE_SCALE, charge);
            for (int i = 0; i < fx.Parts.Length; i++)
                if (fx.Parts[i]) fx.Parts[i].localScale = fx.Scales[i] * scale;

            for (int i = 0; i < fx.Surfaces.Length; i++)
            {
                Renderer surface = fx.Surfaces[i];
                if (!surface) continue;
                surface.transform.localScale = fx.SurfaceScales[i] * scale;
                // The surface colour is its base colour × Glow × Bright with alpha forced to 1. A
                // property block sets it per renderer and leaves the shared material as it is.
                Color colour = fx.SurfaceColours[i] * fx.Glow * fx.Bright;
                colour.a = 1f;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                surface.GetPropertyBlock(block);
                block.SetColor("_Color", colour);
                surface.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Speed runs from SPIN_DEGREES (6°/s) at rest to 6 × CHARGE_SPIN = 180°/s at full glow.
        /// The rotation is set absolutely around Y only.
        /// </summary>
        private static void Spin(GameObject portal, PortalFx fx)
        {
            float charge = (fx.Glow - 1f) / (CHARGE_GLOW - 1f);
            float speed = SPIN_DEGREES * Mathf.Lerp(1f, CHARGE_SPIN, charge);
            fx.Angle = Mathf.Repeat(fx.Angle + fx.Direction * speed * Time.deltaTime, 360f);
            portal.transform.rotation = Quaternion.Euler(0f, fx.Angle, 0f);
        }

        // ------------------------------------------------------------ finding pads

        private static GameObject TwinOf(GameObject portal)
        {
            // Linear search over all pairs; null for a pad in no pair.
            foreach (Pair pair in _pairs.Values)
            {
                if (pair.Blue == portal) return pair.Orange;
                if (pair.Orange == portal) return pair.Blue;
            }
            return null;
        }

        private static bool IsBlue(GameObject portal)
        {
            foreach (Pair pair in _pairs.Values)
                if (pair.Blue == portal) return true;
            return false;
        }

        /// <summary>
        /// The first pair in dictionary order that holds the position wins, and blue is checked
        /// before orange, so overlapping pads resolve to one.
        /// </summary>
        private static bool FindPad(Vector3 pos, out GameObject pad, out GameObject twin, out string owner)
        {
            foreach (KeyValuePair<string, Pair> kv in _pairs)
            {
                Pair pair = kv.Value;
                if (On(pos, pair.Blue))
                {
                    pad = pair.Blue;
                    twin = pair.Orange;
                    owner = kv.Key;
                    return true;
                }
                if (On(pos, pair.Orange))
                {
                    pad = pair.Orange;
                    twin = pair.Blue;
                    owner = kv.Key;
                    return true;
                }
            }
            pad = null;
            twin = null;
            owner = null;
            return false;
        }

        /// <summary>
        /// The test is a cylinder: within PAD_HEIGHT (1.5 m) up or down and PAD_RADIUS (1.125 m)
        /// across. Example: offset (0.8, 1.0, 0.8) → horizontal 1.13 m, so not on the pad.
        /// </summary>
        private static bool On(Vector3 pos, GameObject portal)
        {
            if (!portal) return false;
            Vector3 d = pos - portal.transform.position;
            if (Mathf.Abs(d.y) > PAD_HEIGHT) return false;
            d.y = 0f;
            return d.magnitude <= PAD_RADIUS;
        }

        // ---------------------------------------------------------- placing pads

        private static GameObject Place(Character c, string colour, bool amplified, Vector3? at = null)
        {
            // The sigil template is used when it was built, otherwise the plain trap template.
            GameObject portal = UnityEngine.Object.Instantiate(_sigilTemplate ? _sigilTemplate : _template);
            portal.name = "RunicPortal" + colour + "_" + c.Name;
            portal.transform.SetPositionAndRotation(at.HasValue ? at.Value : c.transform.position, Quaternion.identity);
            // Tinted while still inactive, so the particles start in the pad's hue.
            Tint(portal, colour == "Blue" ? _blueHue : _orangeHue);
            portal.SetActive(true);

            // Includes inactive children; each is started and its emission settings are captured
            // below.
            ParticleSystem[] systems = portal.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in systems) ps.Play(true);

            PortalFx fx = new PortalFx { Parts = new Transform[GrowParts.Length], Scales = new Vector3[GrowParts.Length] };
            for (int i = 0; i < GrowParts.Length; i++)
            {
                fx.Parts[i] = FindDeep(portal.transform, GrowParts[i]);
                fx.Scales[i] = fx.Parts[i] ? fx.Parts[i].localScale : Vector3.one;
            }

            float[] intensity;
            // Surface base colours are hue × intensity, the same values Tint wrote, so Charge
            // scales from them.
            Transform[] surfaces = Surfaces(portal, out intensity);
            Color hue = colour == "Blue" ? _blueHue : _orangeHue;
            fx.Surfaces = new Renderer[surfaces.Length];
            fx.SurfaceColours = new Color[surfaces.Length];
            fx.SurfaceScales = new Vector3[surfaces.Length];
            for (int i = 0; i < surfaces.Length; i++)
            {
                fx.Surfaces[i] = surfaces[i].GetComponent<Renderer>();
                fx.SurfaceColours[i] = hue * intensity[i];
                fx.SurfaceScales[i] = surfaces[i].localScale;
            }

            fx.Direction = colour == "Blue" ? 1f : -1f;
            fx.PlacedAt = Time.time;
            fx.Amplified = amplified;
            fx.Hue = hue;
            fx.Systems = systems;
            fx.Additive = new bool[systems.Length];
            fx.Rates = new float[systems.Length];
            fx.Bursts = new float[systems.Length][];
            for (int i = 0; i < systems.Length; i++)
            {
                fx.Additive[i] = IsAdditive(systems[i]);
                ParticleSystem.EmissionModule emission = systems[i].emission;
                fx.Rates[i] = emission.rateOverTimeMultiplier;
                fx.Bursts[i] = new float[emission.burstCount];
                for (int j = 0; j < emission.burstCount; j++)
                    fx.Bursts[i][j] = emission.GetBurst(j).count.constant;
            }
            _fx[portal] = fx;

            // Nobody already standing where a pad appears is carried by it.
            foreach (Character other in CharacterManager.Instance.Characters.Values)
            {
                if (!other || !On(other.transform.position, portal)) continue;
                if (!other.IsAI)
                {
                    Standing st;
                    if (_standing.TryGetValue(other.UID.Value, out st))
                    {
                        StopCharge(st);
                        st.Armed = false;
                        st.Pad = null;
                    }
                }
                else
                {
                    EnemyStep step;
                    if (_enemies.TryGetValue(other.UID.Value, out step)) step.Armed = false;
                }
            }

            // Only the caster's own machine publishes positions; everyone else follows it through
            // FromRoom.
            if (c.IsLocalPlayer) Share(c, colour, portal.transform.position);

            RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + c.Name + " placed " + colour + (amplified ? " (Amplified)" : "") + " at " + portal.transform.position.ToString("F1"));
            return portal;
        }

        private static GameObject Remove(Character c, GameObject portal, string colour)
        {
            // The room key is cleared for a local caster whether or not a pad object still exists.
            if (c.IsLocalPlayer) Share(c, colour, null);
            if (!portal) return null;

            UnityEngine.Object.Destroy(portal);
            RunicBarrierPlugin.Log.LogMessage("[RunicPortals] " + c.Name + " lost " + colour);
            return null;
        }

        /// <summary>
        /// Pads are destroyed and charges handed to _fades, which is kept so their sounds still
        /// fade. Templates, clouds and the log counters also survive.
        /// </summary>
        private static void Clear()
        {
            foreach (Pair pair in _pairs.Values)
            {
                if (pair.Blue) UnityEngine.Object.Destroy(pair.Blue);
                if (pair.Orange) UnityEngine.Object.Destroy(pair.Orange);
            }
            foreach (Standing st in _standing.Values) StopCharge(st);

            _pairs.Clear();
            _seen.Clear();
            _standing.Clear();
            _fx.Clear();
            _spent.Clear();
            _wasSpent.Clear();
            _enemies.Clear();
        }

        // -------------------------------------------------------------- templates

        // The trap's visual with its trigger, item behaviour and colliders stripped.
        private static bool EnsureTemplate()
        {
            // Built once; a failed load sets _templateFailed and returns false on every later
            // call.
            if (_template) return true;
            if (_templateFailed || ResourcesPrefabManager.Instance == null) return false;

            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(TRAP_ITEM_ID);
            Transform visual = item ? item.GetItemVisual() : null;
            if (!visual)
            {
                _templateFailed = true;
                RunicBarrierPlugin.Log.LogError("[RunicPortals] no visual for item " + TRAP_ITEM_ID + " - portals cannot be drawn, so they are off.");
                return false;
            }

            // The holder is inactive and DontDestroyOnLoad. The clone under it survives scene
            // loads, and its components stay asleep until a copy is activated in Place.
            GameObject holder = new GameObject("RunicPortalTemplateHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject template = UnityEngine.Object.Instantiate(visual.gameObject, holder.transform);
            template.name = "RunicPortal";
            string report = "[RunicPortals] template from '" + visual.name + "':";

            // DestroyImmediate removes the components before the template is cloned again within
            // this same call; Destroy would only take effect later.
            foreach (TrapTrigger trigger in template.GetComponentsInChildren<TrapTrigger>(true))
            {
                report += "\n    stripped TrapTrigger on " + trigger.name;
                UnityEngine.Object.DestroyImmediate(trigger);
            }
            foreach (ItemVisual iv in template.GetComponentsInChildren<ItemVisual>(true))
            {
                report += "\n    stripped ItemVisual on " + iv.name;
                UnityEngine.Object.DestroyImmediate(iv);
            }
            foreach (Collider col in template.GetComponentsInChildren<Collider>(true))
            {
                report += "\n    stripped " + col.GetType().Name + " on " + col.name;
                UnityEngine.Object.DestroyImmediate(col);
            }

            // Only a direct child named RunicTrapVisual is checked; with HIDE_LEAVES_MESH its
            // renderer is turned off.
            Transform mesh = template.transform.Find("RunicTrapVisual");
            if (mesh)
            {
                Renderer r = mesh.GetComponent<Renderer>();
                if (r)
                {
                    report += "\n    RunicTrapVisual renderer was " + (r.enabled ? "ON" : "off");
                    if (HIDE_LEAVES_MESH)
                    {
                        r.enabled = false;
                        report += " -> hidden";
                    }
                }
            }

            // Each named part is moved to the root with its world pose kept.
            foreach (string name in new string[] { "Runes", DISC, "RunicTrapVisual" })
            {
                Transform part = FindDeep(template.transform, name);
                if (part && part.parent != template.transform)
                {
                    report += "\n    lifted " + name + " from under " + part.parent.name + " to the root";
                    part.SetParent(template.transform, true);
                }
            }

            // Lists every remaining transform with its component types for the log.
            foreach (Transform part in template.GetComponentsInChildren<Transform>(true))
            {
                if (part == template.transform) continue;
                report += "\n    kept " + part.name + " ["
                          + string.Join(",", Array.ConvertAll(part.GetComponents<Component>(), x => x.GetType().Name)) + "]";
            }

            // ReadColours must see the disc before BuildSigilTemplate removes it from its copy.
            // _template is set first because BuildSigilTemplate clones it, scale from Resize
            // included.
            report += ReadColours(template);
            report += Resize(template);
            _template = template;
            report += BuildSigilTemplate(holder.transform);
            RunicBarrierPlugin.Log.LogMessage(report);
            return true;
        }

        // A copy of the template with the disc replaced by the magic circle mesh,
        // scaled to the disc's diameter.
        private static string BuildSigilTemplate(Transform holder)
        {
            string report = "\n    sigil circle:";
            // With no circle mesh, _sigilTemplate stays null and pads keep the disc.
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(SIGIL_ITEM_ID);
            Transform visual = item ? item.GetItemVisual() : null;
            Transform circle = visual ? FindDeep(visual, SIGIL_CIRCLE) : null;
            MeshFilter filter = circle ? circle.GetComponent<MeshFilter>() : null;
            if (!filter || !filter.sharedMesh)
                return report + " FAILED - no mdl_fx_magicCircle mesh on item " + SIGIL_ITEM_ID + "; portals keep the disc";

            GameObject sigil = UnityEngine.Object.Instantiate(_template, holder);
            sigil.name = "RunicPortalSigil";
            Transform disc = FindDeep(sigil.transform, DISC);
            // The disc's local position is kept as the spot for the circle; without a disc the
            // circle sits at the origin.
            bool hadDisc = disc;
            Vector3 spot = hadDisc ? disc.localPosition : Vector3.zero;
            if (hadDisc) UnityEngine.Object.DestroyImmediate(disc.gameObject);

            GameObject copy = UnityEngine.Object.Instantiate(circle.gameObject, sigil.transform);
            copy.name = SIGIL_CIRCLE;
            // Only the mesh and renderer are wanted, so script behaviours are removed at once.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                report += " stripped " + behaviour.GetType().Name + ";";
                UnityEngine.Object.DestroyImmediate(behaviour);
            }

            // The mesh is scaled so its width equals DISC_DIAMETER in the template's local units.
            // Example: a 3.02 m wide mesh gets ×0.5. A zero width keeps ×1.
            float width = filter.sharedMesh.bounds.size.x;
            float scale = width > 0f ? DISC_DIAMETER / width : 1f;
            copy.transform.localPosition = spot;
            copy.transform.localRotation = circle.localRotation;
            copy.transform.localScale = Vector3.one * scale;
            Renderer r = copy.GetComponent<Renderer>();

            _sigilTemplate = sigil;
            return report + " circle " + width.ToString("F2") + " m x" + scale.ToString("F3") + " = " + DISC_DIAMETER.ToString("F2") + " m at " + spot.ToString("F2")
                   + (hadDisc ? " (the disc's place)" : " (no disc found - origin)")
                   + ", material " + (r && r.sharedMaterial ? r.sharedMaterial.name : "none");
        }

        // The flat mesh surfaces of a pad and the brightness each is drawn at.
        private static Transform[] Surfaces(GameObject portal, out float[] intensity)
        {
            // A pad from the sigil template has the circle and no disc, since BuildSigilTemplate
            // destroyed the disc in that copy. A plain template pad has only the disc.
            List<Transform> surfaces = new List<Transform>();
            List<float> levels = new List<float>();

            Transform circle = FindDeep(portal.transform, SIGIL_CIRCLE);
            if (circle)
            {
                surfaces.Add(circle);
                levels.Add(SIGIL_INTENSITY);
            }
            Transform disc = FindDeep(portal.transform, DISC);
            if (disc)
            {
                surfaces.Add(disc);
                levels.Add(_discIntensity);
            }

            intensity = levels.ToArray();
            return surfaces.ToArray();
        }

        private static string ReadColours(GameObject template)
        {
            // The fallback stands unless the glyph's start colour is a single colour.
            Color read = DEZ_FALLBACK;
            string source = "FALLBACK (read failed)";
            try
            {
                GameObject vfx = SL_PlayVFX.GetVfxSystem(SL_PlayVFX.VFXPrefabs.VFXRuneDeez);
                Transform glyph = vfx ? FindDeep(vfx.transform, DEZ_GLYPH) : null;
                ParticleSystem ps = glyph ? glyph.GetComponent<ParticleSystem>() : null;
                if (ps && ps.main.startColor.mode == ParticleSystemGradientMode.Color)
                {
                    read = ps.main.startColor.color;
                    source = "VFXRuneDeez/SingularRune";
                }
            }
            catch (Exception)
            {
                // the fallback colour stands
            }

            // Peak raises the brightest channel to 1. Example: the fallback (0.02, 0.26, 0.65)
            // becomes (0.03, 0.40, 1.00). The orange already peaks at 1 and stays as it is.
            _blueHue = Peak(read, 1f);
            _orangeHue = Peak(SHIM_ORANGE, 1f);

            _discIntensity = DISC_INTENSITY_FALLBACK;
            string discSource = "FALLBACK";
            Transform disc = FindDeep(template.transform, DISC);
            Renderer r = disc ? disc.GetComponent<Renderer>() : null;
            // A material with no _Color, or a black one, keeps the fallback intensity.
            if (r && r.sharedMaterial && r.sharedMaterial.HasProperty("_Color"))
            {
                Color c = r.sharedMaterial.GetColor("_Color");
                float peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                if (peak > 0f)
                {
                    _discIntensity = peak;
                    discSource = "its material";
                }
            }

            return "\n    Blue hue " + Show(_blueHue) + " from " + source + " " + Show(read)
                   + "\n    Orange hue " + Show(_orangeHue) + " (fixed, Shim nudged to orange)"
                   + "\n    disc brightness x" + _discIntensity.ToString("F2") + " from " + discSource;
        }

        // Scales the template up and makes its particles follow that scale.
        private static string Resize(GameObject template)
        {
            // PAD_RADIUS is defined from the same PORTAL_SCALE, so the standing area grows with
            // the visual.
            template.transform.localScale = Vector3.one * PORTAL_SCALE;
            string report = "\n    scale x" + PORTAL_SCALE.ToString("0.##") + ", standing radius " + PAD_RADIUS.ToString("F2") + " m";

            foreach (ParticleSystem ps in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                ParticleSystemScalingMode oldScaling = main.scalingMode;
                // Hierarchy scaling makes particles follow the ×1.5 root scale. Local space keeps
                // them moving with the spinning pad, and SIGN_SPEED slows their simulation to 40%.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                ParticleSystemSimulationSpace oldSpace = main.simulationSpace;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                float oldSpeed = main.simulationSpeed;
                main.simulationSpeed = SIGN_SPEED;

                ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                Material mat = psr ? psr.sharedMaterial : null;
                report += "\n    " + ps.name
                          + " scaling " + oldScaling + " -> " + main.scalingMode
                          + ", space " + oldSpace + " -> " + main.simulationSpace
                          + ", speed " + oldSpeed.ToString("F2") + " -> " + main.simulationSpeed.ToString("F2")
                          + ", shader " + (mat && mat.shader ? mat.shader.name : "none")
                          + (IsAdditive(ps) ? " (additive: dims by colour)" : " (dims by alpha)")
                          + ", emission " + ps.emission.rateOverTimeMultiplier.ToString("F1") + "/s"
                          + (ps.emission.burstCount > 0 ? " + " + ps.emission.burstCount + " burst(s)" : "")
                          + ", lifetime " + main.startLifetime.constantMax.ToString("F1") + " s, max " + main.maxParticles;
            }
            return report;
        }

        // The cloud that bursts at both pads on a teleport, one copy per colour.
        private static void EnsureClouds()
        {
            // Runs until the clouds are built or the lookup has failed once.
            if (_cloudBlue || _cloudFailed) return;

            GameObject source = null;
            try
            {
                source = SL_PlayVFX.GetVfxSystem(CLOUD_VFX);
            }
            catch (Exception)
            {
                // reported below
            }
            if (!source)
            {
                _cloudFailed = true;
                RunicBarrierPlugin.Log.LogError("[RunicPortals] no " + CLOUD_VFX + " - teleports play without the cloud.");
                return;
            }

            GameObject holder = new GameObject("RunicPortalCloudHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            string report = "[RunicPortals] cloud from '" + source.name + "':";
            // Both clouds come from the same source; the orange build's report is discarded
            // because it would repeat the blue one.
            _cloudBlue = BuildCloud(source, holder.transform, _blueHue, ref report);
            string ignored = "";
            _cloudOrange = BuildCloud(source, holder.transform, _orangeHue, ref ignored);
            report += "\n    destroyed after " + _cloudSeconds.ToString("F2") + " s";
            RunicBarrierPlugin.Log.LogMessage(report);
        }

        private static GameObject BuildCloud(GameObject source, Transform holder, Color hue, ref string report)
        {
            GameObject cloud = UnityEngine.Object.Instantiate(source, holder);
            cloud.name = "RunicPortalCloud";

            // Removed at once, so the cloud is left as plain particle systems that Cloud plays and
            // destroys itself.
            foreach (VFXSystem system in cloud.GetComponentsInChildren<VFXSystem>(true))
            {
                report += "\n    stripped VFXSystem on " + system.name;
                UnityEngine.Object.DestroyImmediate(system);
            }

            cloud.transform.localScale = Vector3.one * CLOUD_SCALE;

            float seconds = 0f;
            foreach (ParticleSystem ps in cloud.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                ParticleSystem.MinMaxGradient start = main.startColor;
                // The tint keeps the source's alpha, taking the max colour's alpha for non-single
                // modes.
                float alpha = start.mode == ParticleSystemGradientMode.Color ? start.color.a : start.colorMax.a;
                main.startColor = new Color(hue.r, hue.g, hue.b, alpha);

                ParticleSystem.ColorOverLifetimeModule overLife = ps.colorOverLifetime;
                // A whitened colour-over-lifetime still fades by alpha but no longer recolours the
                // tint.
                if (overLife.enabled) overLife.color = Whiten(overLife.color);

                float oldDelay = main.startDelay.constantMax;
                main.startDelay = CLOUD_DELAY;
                ParticleSystemScalingMode oldScaling = main.scalingMode;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;

                // Lifetime is the longest delay + duration + max start lifetime. Example: a 1 s
                // duration and 2 s lifetime with no delay → 3 s.
                seconds = Mathf.Max(seconds, CLOUD_DELAY + main.duration + main.startLifetime.constantMax);
                report += "\n    " + ps.name + " tinted " + Show(main.startColor.color) + " a" + alpha.ToString("F2")
                          + (overLife.enabled ? ", col/life whitened" : "")
                          + ", delay " + oldDelay.ToString("F2") + " -> " + CLOUD_DELAY.ToString("F2")
                          + ", scaling " + oldScaling + " -> " + main.scalingMode;
            }
            _cloudSeconds = seconds;
            return cloud;
        }

        // Keeps a gradient's alpha, turns its colours white so the start colour shows.
        private static ParticleSystem.MinMaxGradient Whiten(ParticleSystem.MinMaxGradient g)
        {
            // TwoGradients whitens both gradients; every other mode goes through the
            // single-gradient case.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, g.color.a));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, g.colorMin.a), new Color(1f, 1f, 1f, g.colorMax.a));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Whiten(g.gradientMin), Whiten(g.gradientMax));
                default:
                    return new ParticleSystem.MinMaxGradient(Whiten(g.gradient));
            }
        }

        private static Gradient Whiten(Gradient g)
        {
            if (g == null) return null;
            Gradient white = new Gradient();
            // Two white colour keys replace the colours; the original alpha keys and blend mode
            // are kept.
            white.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, g.alphaKeys);
            white.mode = g.mode;
            return white;
        }

        /// <summary>
        /// Writes the same surface colour Charge produces at a Glow and Bright of 1.
        /// </summary>
        private static void Tint(GameObject portal, Color hue)
        {
            foreach (ParticleSystem ps in portal.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = hue;
            }

            float[] intensity;
            Transform[] surfaces = Surfaces(portal, out intensity);
            for (int i = 0; i < surfaces.Length; i++)
            {
                Renderer r = surfaces[i].GetComponent<Renderer>();
                if (!r) continue;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                Color colour = hue * intensity[i];
                colour.a = 1f;
                block.SetColor("_Color", colour);
                r.SetPropertyBlock(block);
            }
        }

        private static bool IsAdditive(ParticleSystem ps)
        {
            ParticleSystemRenderer psr = ps ? ps.GetComponent<ParticleSystemRenderer>() : null;
            Material mat = psr ? psr.sharedMaterial : null;
            // Any shader whose name contains "Add" in any case counts as additive, which decides
            // whether Charge dims by colour or by alpha.
            return mat && mat.shader && mat.shader.name.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The colour with its brightest channel raised to the given peak.
        private static Color Peak(Color c, float peak)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // A black colour becomes a grey at the peak level.
            if (max <= 0f) return new Color(peak, peak, peak, 1f);
            return new Color(c.r / max * peak, c.g / max * peak, c.b / max * peak, 1f);
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // Searches depth first, inactive children and the root included, and returns the first
            // name match.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private static string Show(Color c)
        {
            return "(" + c.r.ToString("F2") + ", " + c.g.ToString("F2") + ", " + c.b.ToString("F2") + ")";
        }

        // ---------------------------------------------------------------- settings

        private static readonly float PORTAL_SCALE = 1.5f;
        /// <summary>
        /// 0.75 × 1.5 = 1.125 m.
        /// </summary>
        private static readonly float PAD_RADIUS = 0.75f * PORTAL_SCALE;
        private static readonly float SIGN_SPEED = 0.4f;
        private static readonly float PAD_HEIGHT = 1.5f;
        private static readonly float DWELL_SECONDS = 3f;
        private static readonly float DWELL_AMPLIFIED_SECONDS = 2f;
        /// <summary>
        /// COOLDOWN_SECONDS is the rest after a basic pair is spent; an amplified one rests
        /// COOLDOWN_AMPLIFIED_SECONDS.
        /// </summary>
        private static readonly float COOLDOWN_SECONDS = 30f;
        private static readonly float COOLDOWN_AMPLIFIED_SECONDS = 20f;
        private static readonly float SPENT_BRIGHTNESS = 0.1f;
        /// <summary>
        /// PARTY_GRACE is the window in which party members follow a player's spend; enemies get
        /// ENEMY_GRACE.
        /// </summary>
        private static readonly float PARTY_GRACE = 1f;
        private static readonly float ENEMY_GRACE = 0.3f;
        private static readonly float FLASH_SECONDS = 0.5f;
        private static readonly float READY_BURST_SECONDS = 1f;
        private static readonly GlobalAudioManager.Sounds READY_SOUND = GlobalAudioManager.Sounds.SFX_SKILL_RuneMagic;
        private static readonly bool HIDE_LEAVES_MESH = true;
        private static readonly Color DEZ_FALLBACK = new Color(0.02f, 0.26f, 0.65f, 1f);
        private static readonly Color SHIM_ORANGE = new Color(1f, 0.31f, 0.02f, 1f);
        private static readonly float DISC_INTENSITY_FALLBACK = 5f;
        /// <summary>
        /// The magic circle's width in the template's local units, before the ×1.5 root scale.
        /// </summary>
        private static readonly float DISC_DIAMETER = 1.51f;
        private static readonly float SIGIL_INTENSITY = 5f;
        private static readonly string[] GrowParts = new string[] { "Runes", "FX" };
        private static readonly float CHARGE_SCALE = 1f;
        private static readonly float CHARGE_RELEASE_SECONDS = 1f;
        private static readonly float AFTERSPIN_SECONDS = 3f;
        /// <summary>
        /// Peak glow; glow, scale and spin all divide by CHARGE_GLOW − 1, so it must stay above 1.
        /// </summary>
        private static readonly float CHARGE_GLOW = 2.5f;
        private static readonly float SPIN_DEGREES = 6f;
        private static readonly float CHARGE_SPIN = 30f;

        /// <summary>
        /// The latest known spend per caster UID, local or adopted from the room.
        /// </summary>
        private static readonly Dictionary<string, Spent> _spent = new Dictionary<string, Spent>();
        /// <summary>
        /// Caster UIDs whose pair was resting on the last Cooldowns pass.
        /// </summary>
        private static readonly HashSet<string> _wasSpent = new HashSet<string>();

        private static readonly GlobalAudioManager.Sounds CHARGE_SOUND = GlobalAudioManager.Sounds.Amplification;
        private static readonly GlobalAudioManager.Sounds BLUE_OUT = GlobalAudioManager.Sounds.Steel_BlockAttempt_Evolve_Pull_In;
        private static readonly GlobalAudioManager.Sounds BLUE_IN = GlobalAudioManager.Sounds.Steel_ManifestedBlade_PairBone_In;
        private static readonly GlobalAudioManager.Sounds ORANGE_OUT = GlobalAudioManager.Sounds.Steel_BlockAttempt_Evolve_Pull_Out;
        private static readonly GlobalAudioManager.Sounds ORANGE_IN = GlobalAudioManager.Sounds.Steel_ManifestedBlade_PairBone_Out;

        // Roughly when the charge sound ends: it is 16 s long.
        private static readonly float CHARGE_CLIP_SECONDS = 16f;
        /// <summary>
        /// Seconds into a dwell before the charge sound and glow ramp begin.
        /// </summary>
        private static readonly float CHARGE_START_SECONDS = 0f;
        private static readonly float CHARGE_FADE_IN_SECONDS = 1f;
        private static readonly float CHARGE_FADE_SECONDS = 1f;
        /// <summary>
        /// Charge sounds fading out; kept across Clear.
        /// </summary>
        private static readonly List<ChargeFade> _fades = new List<ChargeFade>();

        private static readonly SL_PlayVFX.VFXPrefabs CLOUD_VFX = SL_PlayVFX.VFXPrefabs.Vortex;
        private static readonly float CLOUD_SCALE = 1.0f;
        private static readonly float CLOUD_DELAY = 0f;

        /// <summary>
        /// Caster UID → that caster's pads on this client.
        /// </summary>
        private static readonly Dictionary<string, Pair> _pairs = new Dictionary<string, Pair>();
        /// <summary>
        /// Caster UID → last seen {blue, orange} tiers.
        /// </summary>
        private static readonly Dictionary<string, int[]> _seen = new Dictionary<string, int[]>();
        /// <summary>
        /// Character UID → dwell state, for local and remote players.
        /// </summary>
        private static readonly Dictionary<string, Standing> _standing = new Dictionary<string, Standing>();

        /// <summary>
        /// SHARE_SNAP is how far a pad may stray from the room spot, in metres. SHARE_GRACE is the
        /// settle time after placing, and RESHARE_SECONDS the republish period.
        /// </summary>
        private static readonly float SHARE_SNAP = 0.1f;
        private static readonly float SHARE_GRACE = 1f;
        private static readonly float RESHARE_SECONDS = 2f;

        // ------------------------------------------------------------------ state

        private class Pair
        {
            /// <summary>
            /// Either pad may be null or destroyed; TwinOf and FindPad cope with both.
            /// </summary>
            public GameObject Blue, Orange;
        }

        private class Spent
        {
            /// <summary>
            /// Both times are Clock() seconds. Colour is 0 for blue, 1 for orange; Cause is
            /// CAUSE_PLAYER or CAUSE_ENEMY.
            /// </summary>
            public double From;
            public double Until;
            public int Colour;
            public int Cause;
        }

        private class EnemyStep
        {
            public bool Armed;
            public Vector3 LastPos;
            /// <summary>
            /// −1 means no spend ridden yet; otherwise the From of the spend that carried this
            /// enemy.
            /// </summary>
            public double Rode = -1d;
        }

        private class Standing
        {
            /// <summary>
            /// Cleared after a trip, on arrival or when a pad appears underfoot; set again only by
            /// stepping off.
            /// </summary>
            public bool Armed;
            /// <summary>
            /// The pad whose dwell is being timed from Since; it also drives that pad's glow.
            /// </summary>
            public GameObject Pad;
            public float Since;
            /// <summary>
            /// The pad stood on during the last call, used to detect arrivals.
            /// </summary>
            public GameObject LastPad;
            public SplitableSoundSource Charge;
            public float ChargeAt;
            public bool ChargeStarted;
            public AudioSource[] ChargeChannels;
            public float[] ChargeVolumes;
            public bool ChargeFadedIn;
            /// <summary>
            /// From of the last spend this character rode, blocking a repeat party ride.
            /// </summary>
            public double Rode = -1d;
        }

        private class ChargeFade
        {
            public SplitableSoundSource Source;
            /// <summary>
            /// ChargeAt marks when the charge started, for the clip-end cut-off; FadeAt marks when
            /// the fade-out began.
            /// </summary>
            public float ChargeAt;
            public float FadeAt;
            public AudioSource[] Channels;
            public float[] Volumes;
        }
    }
}

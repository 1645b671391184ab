/*
 * Splits each hit on the local player between health and mana while either ward status is on that
 * character, and plays an impact sound and two bursts at the hit point. Every two seconds Update
 * subscribes OnHit to the OnHitPreResistance event of each non-AI character and unsubscribes
 * characters that have left. For the local player, OnHit scales the damage list down to the health
 * share and writes the mana bill straight into a backing field found by reflection. It then
 * records the frame and victim in static fields. A Harmony prefix on Character.OnReceiveHit,
 * installed from Awake, reads those fields in the same frame to tie the split to its hit point and
 * fire the cue; the ward is cleansed when mana cannot cover a bill or reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.Events;

namespace RunicBarrier
{
    // RunicBarrier - the ward of the Runic Barrier.
    //
    // While the ward status is up, a hit on the local player is split: a share of
    // it still falls to health, and mana is paid for the rest. The mana bill takes
    // the victim's flat protection and Barrier value into account, and when the
    // mana cannot cover the bill the unpaid share falls back to health and the
    // ward collapses.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public class RunicBarrierPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id in InstallHitPointHook, so UnpatchSelf in OnDestroy removes the
        /// patches made under this id.
        /// </summary>
        public const string GUID = "com.prirabex.runesredone.barrier";
        public const string NAME = "Runes Redone - Barrier";
        public const string VERSION = "1.1.0";
        /// <summary>
        /// Static so the static Harmony prefix and ResolveManaField can log; it is null until Awake
        /// runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Lets the static OnReceiveHitPrefix reach the instance's PlayImpactSound; the prefix
        /// skips the cue while this is null.
        /// </summary>
        internal static RunicBarrierPlugin Instance;
        /// <summary>
        /// The last mitigation key logged; null until the first dump, which is how LogMitigation
        /// tells a first line from a CHANGED one.
        /// </summary>
        string _mitigationSig;

        // Reported in the load line.
        const bool APPLY_MANA_REDUCTION = true;
        // IMPACT SOUND - the Golem Shielded ward strike, CS_GolemShielded_ShieldImpact_01..04,
        // played each time the ward is struck.
        const string IMPACT_SOUNDS = "CS_GolemShielded_ShieldImpact_01,CS_GolemShielded_ShieldImpact_02,CS_GolemShielded_ShieldImpact_03,CS_GolemShielded_ShieldImpact_04";
        const float PITCH_MIN = 1f, PITCH_MAX = 1f;
        const float VOLUME_MIN = 1f, VOLUME_MAX = 1f;

        // SPARK - a one-shot particle effect at the hit point.
        const SL_ShootProjectile.ProjectilePrefabs SPARK_PROJECTILE =
            default(SL_ShootProjectile.ProjectilePrefabs);
        /// <summary>
        /// Lifespan, force and scale below are handed unchanged to Spark.Fire for each cue.
        /// </summary>
        const float SPARK_LIFESPAN = 0f;
        const float SPARK_FORCE = 0f;
        const float SPARK_SCALE = 1f;
        /// <summary>
        /// Passed as the hide-emitters argument to both Spark.Fire and SparkBlast.Fire.
        /// </summary>
        const string SPARK_HIDE_EMITTERS = "ProjectileFX";
        // A SECOND burst at the same cue as the first.
        const SL_ShootBlast.BlastPrefabs SPARK_BLAST = (SL_ShootBlast.BlastPrefabs)63;
        /// <summary>
        /// Lifespan and scale handed to SparkBlast.Fire, which fires at the same cue object as the
        /// first burst.
        /// </summary>
        const float SPARK_BLAST_LIFESPAN = 5f;
        const float SPARK_BLAST_SCALE = 0.07f;

        /// <summary>
        /// TierOf checks the amplified id first, so a character carrying both statuses counts as
        /// Amplified.
        /// </summary>
        internal const string STATUS_ID = "RunicBarrier";
        internal const string STATUS_ID_AMPLIFIED = "RunicBarrierAmplified";

        // Health share / mana share of a hit, per tier.
        const float HEALTH_SHARE = 0.6f;
        /// <summary>
        /// Example: at the normal tier a 100-damage hit sends 60 to health and bills mana on 60
        /// less flat protection. Both tiers' shares add up to at least 1, so the negated share 1 -
        /// h - m clamps to 0.
        /// </summary>
        const float MANA_SHARE = 0.6f;
        const float HEALTH_SHARE_AMPLIFIED = 0.5f;
        const float MANA_SHARE_AMPLIFIED = 0.5f;

        // The same-frame link from a split to the OnReceiveHit that follows it.
        internal static int AbsorbVictimId;
        /// <summary>
        /// Raw damage times the paid mana share; it is read only in the prefix's log line.
        /// </summary>
        internal static float AbsorbTook;
        /// <summary>
        /// Copied from DIAG in Awake; when true the prefix logs every non-AI hit, even with no
        /// split and no ally ward.
        /// </summary>
        internal static bool LogHits;
        /// <summary>
        /// Created in InstallHitPointHook and unpatched in OnDestroy; it stays null if OnReceiveHit
        /// was not found with the expected signature.
        /// </summary>
        static Harmony _harmony;

        /// <summary>
        /// Gates logging of other players' hits, the ward-down and zero-share lines, and the
        /// delayed health report of each split.
        /// </summary>
        const bool DIAG = false;               // <<< true for diagnostic builds, false for a clean release >>>
        /// <summary>
        /// Starts at -1, which Time.frameCount never equals, so no prefix call can match before the
        /// first split.
        /// </summary>
        internal static int AbsorbFrame = -1;  // the frame the same-frame one belonged to
        /// <summary>
        /// Shared across all victims: if the local player and an ally are struck in the same frame,
        /// only the first prefix call of that frame fires a cue.
        /// </summary>
        static int _cueFrame = -1;             // the frame a cue last ran on

        // CONFIRMATION OF THE HIT POINT. A split arms this and OnReceiveHit
        // consumes it. A split that finds it still armed never got a hit point:
        // it logs a warning, since neither the sound nor the spark fired for it.
        static int _awaitingPointFrame = -1;
        /// <summary>
        /// Number and source type of the armed split, used only in the never-received-a-hit-point
        /// warning.
        /// </summary>
        static int _awaitingPointHit;
        static string _awaitingPointSrc = "";
        /// <summary>
        /// Set by the first dump, so only one character's colliders are ever logged per plugin
        /// lifetime.
        /// </summary>
        bool _hurtboxLogged;

        // Hold time handed to Spark.CreateCue.
        const float CUE_HOLD_SECONDS = 8f;

        /// <summary>
        /// Set during the two-second scan, so session tracking starts up to two seconds after the
        /// player appears.
        /// </summary>
        Character _localPlayer;
        float _nextScan;
        /// <summary>
        /// Running totals for the split log line and the unload line; with the current share
        /// constants _negated stays 0.
        /// </summary>
        float _manaSpent, _healthLet, _negated;
        /// <summary>
        /// Counts splits; numbers the SPLIT lines, the health report and the missing-hit-point
        /// warning.
        /// </summary>
        int _hits;
        int _observed;
        /// <summary>
        /// Filled once by ParseImpactSounds in Awake; an empty array makes PlayImpactSound return
        /// null with no sound.
        /// </summary>
        GlobalAudioManager.Sounds[] _sounds = new GlobalAudioManager.Sounds[0];
        /// <summary>
        /// Index of the previous pick, -1 until the first sound plays, so the first pick may be any
        /// entry.
        /// </summary>
        int _lastIndex = -1;
        readonly Dictionary<GlobalAudioManager.Sounds, int> _soundTally = new Dictionary<GlobalAudioManager.Sounds, int>();
        /// <summary>
        /// The ward state seen on the previous frame; TrackWardSession logs only when this differs
        /// from the current state.
        /// </summary>
        bool _wardWasUp;

        /// <summary>
        /// Holds the exact delegate added to each character, keyed by instance id, because removing
        /// with -= needs the same delegate instance.
        /// </summary>
        readonly Dictionary<int, UnityAction<UnityEngine.Object, DamageList>> _subs
            = new Dictionary<int, UnityAction<UnityEngine.Object, DamageList>>();
        /// <summary>
        /// The character each handler was added to, so the handler can be removed after the id
        /// stops appearing in the live set.
        /// </summary>
        readonly Dictionary<int, Character> _subChars = new Dictionary<int, Character>();
        /// <summary>
        /// Last tier logged for each other player, keyed by instance id; LogAllyWard compares
        /// against it.
        /// </summary>
        readonly Dictionary<int, Tier> _allyWard = new Dictionary<int, Tier>();

        internal enum Tier { None = 0, Normal = 1, Amplified = 2 }

        static FieldInfo _manaField;
        /// <summary>
        /// Set on the first attempt whether or not a field is found, so a failed resolution is not
        /// retried and every later split returns early.
        /// </summary>
        static bool _manaFieldResolved;

        /// <summary>
        /// Reads CurrentMana, then scans the instance float fields of the stats object for values
        /// within 0.0001 of it. A field named m_mana wins; otherwise the field is taken only if
        /// exactly one matches. Example: if two fields both read 50 and neither is m_mana, nothing
        /// is chosen and OnHit returns before the damage list is changed. The result is cached for
        /// the session.
        /// </summary>
        static bool ResolveManaField(CharacterStats stats)
        {
            if (_manaFieldResolved) return _manaField != null;
            _manaFieldResolved = true;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            float probe = stats.CurrentMana;
            Type t = stats.GetType();
            List<string> candidates = new List<string>();
            foreach (FieldInfo fi in t.GetFields(F))
            {
                if (fi.FieldType != typeof(float)) continue;
                // A field whose read throws is skipped rather than aborting the scan.
                float v; try { v = (float)fi.GetValue(stats); } catch (Exception) { continue; }
                float d = v - probe; if (d < 0f) d = -d;
                if (d <= 0.0001f)
                {
                    candidates.Add(fi.Name);
                    // Taken even if other fields match too; the loop still runs on so the
                    // candidate list in the log is complete.
                    if (fi.Name == "m_mana") _manaField = fi;
                }
            }
            // Several matches with no m_mana among them leaves the field unresolved rather than
            // guessing.
            if (_manaField == null && candidates.Count == 1) _manaField = t.GetField(candidates[0], F);
            if (_manaField != null) Log.LogMessage(Stamp() + " [RunicBarrier] mana field = " + _manaField.Name + "  (candidates: " + string.Join(", ", candidates.ToArray()) + ")");
            else Log.LogError(Stamp() + " [RunicBarrier] COULD NOT RESOLVE the mana backing field. Candidates matching CurrentMana=" + probe.ToString("F2") + ": " + string.Join(", ", candidates.ToArray()) + ". The ward is disabled - it must never take damage it cannot charge for.");
            return _manaField != null;
        }

        static string Stamp() { return DateTime.Now.ToString("HH:mm:ss.fff"); }

        internal void Awake()
        {
            // Set before anything else, since the hook install and sound parsing below both log.
            Log = Logger;
            Instance = this;
            Log.LogMessage(Stamp() + " [RunicBarrier " + VERSION + "] loaded, WARD model. split=" + HEALTH_SHARE.ToString("0.##") + "/" + MANA_SHARE.ToString("0.##") + " amplified=" + HEALTH_SHARE_AMPLIFIED.ToString("0.##") + "/" + MANA_SHARE_AMPLIFIED.ToString("0.##") + " (fixed) ApplyManaReduction=" + APPLY_MANA_REDUCTION + " Spark=" + SPARK_PROJECTILE);
            LogHits = DIAG;
            InstallHitPointHook();    // before OnHitPreResistance subscribes
            ParseImpactSounds();
            LoadOrder.Install();
            SummonIcon.Install();
            RunicTrapColour.Install();
        }

        /// <summary>
        /// Forwards each frame to RunicTrapColour.LateTick; nothing else runs here.
        /// </summary>
        internal void LateUpdate()
        {
            RunicTrapColour.LateTick();
        }

        internal void Update()
        {
            // Runs every frame, but only once the two-second scan has found the local player.
            if (_localPlayer != null && _localPlayer.IsLocalPlayer) TrackWardSession(_localPlayer);

            // Every frame.
            RunicPortals.Tick();
            RunicFlameBlast.Tick();
            RunicSpeed.Tick();
            RunicTrapStatus.Tick();
            RunicBlind.Tick();

            // COLLAPSE AT ZERO MANA - when the Arcanist's mana is empty the ward drops with it.
            CollapseAtZeroMana();

            // Everything below runs at most once per two seconds of game time.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 2f;

            // These calls are repeated on every scan; each decides for itself whether it still has
            // work.
            VFXTrim.TryOnce();
            OverchargeBlast.TryOnce();
            RunicFlameBlast.TryOnce();
            StealthFX.TryOnce();
            TouchFX.TryOnce();
            SpeedFX.TryOnce();

            // No character manager yet: the scan waits for the next two-second tick.
            if (CharacterManager.Instance == null) return;

            List<int> live = new List<int>();
            foreach (Character c in CharacterManager.Instance.Characters.Values)
            {
                // AI characters are never subscribed, so their hits never reach OnHit.
                if (c == null || c.IsAI) continue;
                int id = c.GetInstanceID();
                // Every non-AI id seen this scan; ids subscribed earlier but missing here are
                // dropped below.
                live.Add(id);
                if (c.IsLocalPlayer) _localPlayer = c;

                // OBSERVATION: mitigation for your own character, the ward of everyone else,
                // each logged only when it changes.
                if (c.IsLocalPlayer) LogMitigation(c);
                else LogAllyWard(c, id);

                // An id already in _subs keeps its one handler; without this check each scan would
                // add another.
                if (_subs.ContainsKey(id)) continue;
                // The foreach variable is fresh on each iteration, so each handler is bound to its
                // own character.
                UnityAction<UnityEngine.Object, DamageList> cb =
                    (UnityEngine.Object src, DamageList dmg) => OnHit(c, src, dmg);
                c.OnHitPreResistance += cb;
                _subs.Add(id, cb);
                _subChars[id] = c;
                Log.LogMessage(Stamp() + " [RunicBarrier] watching " + Describe(c));
                // Dumps colliders only for the first character ever subscribed.
                LogHurtbox(c);
            }
            List<int> gone = new List<int>();
            // Collected first, since the dictionary cannot change while its keys are enumerated.
            foreach (int id in _subs.Keys) if (!live.Contains(id)) gone.Add(id);
            // Ids that are no longer live are dropped from the dictionary and their handler is taken
            // off the character, so a returning character is subscribed afresh, once.
            foreach (int id in gone)
            {
                Character old;
                // The handler is removed only when the character is still recorded in _subChars.
                if (_subChars.TryGetValue(id, out old)) old.OnHitPreResistance -= _subs[id];
                _subChars.Remove(id);
                _subs.Remove(id);
            }
        }

        /// <summary>
        /// Null character or missing status manager reads as None; Amplified is tested before
        /// Normal.
        /// </summary>
        internal static Tier TierOf(Character c)
        {
            if (c == null) return Tier.None;
            StatusEffectManager m = c.StatusEffectMngr;
            if (m != null)
            {
                if (m.HasStatusEffect(STATUS_ID_AMPLIFIED)) return Tier.Amplified;
                if (m.HasStatusEffect(STATUS_ID)) return Tier.Normal;
            }
            return Tier.None;
        }

        /// <summary>
        /// Any tier other than Amplified, None included, gets the normal shares; OnHit calls this
        /// only after returning on None.
        /// </summary>
        void SharesFor(Tier tier, out float hShare, out float mShare)
        {
            if (tier == Tier.Amplified)
            {
                hShare = HEALTH_SHARE_AMPLIFIED;
                mShare = MANA_SHARE_AMPLIFIED;
                return;
            }
            hShare = HEALTH_SHARE;
            mShare = MANA_SHARE;
        }

        /// <summary>
        /// Logs each up and down edge of the local player's ward; errors are logged and swallowed
        /// so Update keeps running.
        /// </summary>
        void TrackWardSession(Character c)
        {
            try
            {
                if (c == null || !c.IsLocalPlayer) return;
                bool up = TierOf(c) != Tier.None;
                if (up && !_wardWasUp) Log.LogMessage(Stamp() + " [RunicBarrier] ward session started");
                else if (!up && _wardWasUp)
                    Log.LogMessage(Stamp() + " [RunicBarrier] ward ended - dismissed, expired or collapsed; this edge does not say which");
                _wardWasUp = up;
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] ward session tracking threw: " + ex); }
        }

        /// <summary>
        /// Builds a key from protection and resistance per damage type, Barrier, the mana
        /// consumption modifier and mana regen, and logs only when the key differs from the last
        /// one. The modifier is the final consumption of 100 divided by 100. Example: a final
        /// consumption of 110 gives x1.100, flagged as a penalty.
        /// </summary>
        void LogMitigation(Character c)
        {
            try
            {
                if (c == null || c.Stats == null) return;
                float[] prot = c.Stats.DamageProtection;    // flat reduction per DamageType
                float[] resi = c.Stats.DamageResistance;    // multiplier per DamageType
                if (prot == null || resi == null) { Log.LogMessage(Stamp() + " [RunicBarrier] mitigation: arrays unavailable"); return; }
                string flat = "";
                for (int i = 0; i < prot.Length; i++)
                {
                    // The first nine indices are named by casting to DamageType.Types; any further
                    // index prints as ?index.
                    string n = i < 9 ? ((DamageType.Types)i).ToString() : "?" + i;
                    flat += " " + n + "=" + prot[i].ToString("F2") + "/" + (resi[i] * 100f).ToString("F0") + "%";
                }
                float manaMod = c.Stats.GetFinalManaConsumption(null, 100f) / 100f;
                float regen = c.Stats.ManaRegen;
                string key = flat + "|" + c.Stats.GetBarrier().ToString("F2") + "|" + manaMod.ToString("F3") + "|" + regen.ToString("F3");
                if (key == _mitigationSig) return;
                // False for the first dump, because _mitigationSig is still null then.
                bool changed = _mitigationSig != null;
                _mitigationSig = key;
                Log.LogMessage(Stamp() + " [RunicBarrier] mitigation of " + c.Name + (changed ? " CHANGED" : "") + " | flat/resist by type:" + flat + " | Barrier=" + c.Stats.GetBarrier().ToString("F2") + " | manaMod x" + manaMod.ToString("F3") + (manaMod > 1.001f ? " (a PENALTY, not a reduction)" : "") + " | manaRegenStat " + regen.ToString("F3") + "/s" + (regen < -0.001f ? " (rate negative; food may still carry it positive)" : regen < 0.001f ? " (rate suspended)" : ""));
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] mitigation dump threw: " + ex); }
        }

        // The mana bill for the mana share of a hit: each entry's charged damage less
        // the victim's flat protection for its type, the Barrier value added to the
        // flat of one chosen type. Returns the bill and puts the flat actually used
        // into flatUsed.
        float ManaBillBase(Character victim, DamageList dmg, float mShare, out float flatUsed)
        {
            flatUsed = 0f;
            // Without stats there is nothing to subtract: the bill is the mana share of the whole
            // total and flatUsed stays 0.
            if (victim == null || victim.Stats == null)
                return dmg.TotalDamage * mShare;   // no stats to read: bill whole

            float[] prot = victim.Stats.DamageProtection;
            float[] resi = victim.Stats.DamageResistance;
            if (prot == null || resi == null) return dmg.TotalDamage * mShare;

            float rBar = victim.Stats.GetBarrier();
            int rBarType = -1;
            // Barrier goes to one type only, and only when positive; physical entries are never
            // chosen, so a hit with only physical entries gets no Barrier.
            if (rBar > 0f)
            {
                // The weakest resistance wins, and among equals the heaviest hit.
                float rWeakest = 0f, rHeaviest = 0f;
                for (int i = 0; i < dmg.Count; i++)
                {
                    DamageType d = dmg[i];
                    if (d.Type == DamageType.Types.Physical) continue;
                    int idx = (int)d.Type;
                    if (idx < 0 || idx >= resi.Length) continue;
                    // The first eligible entry is always taken. Example: Fire at resistance 0.2
                    // for 10 and Frost at 0.2 for 30 gives Frost, equal resistance but heavier; a
                    // later entry at 0.1 would win outright.
                    if (rBarType < 0 || resi[idx] < rWeakest || (resi[idx] == rWeakest && d.Damage > rHeaviest))
                    {
                        rBarType = idx; rWeakest = resi[idx]; rHeaviest = d.Damage;
                    }
                }
            }

            float billedBase = 0f;
            for (int i = 0; i < dmg.Count; i++)
            {
                DamageType d = dmg[i];
                int idx = (int)d.Type;
                // A type outside the protection array gets no flat reduction.
                float flat = (idx >= 0 && idx < prot.Length) ? prot[idx] : 0f;
                if (idx == rBarType) flat += rBar;

                float charged = d.Damage * mShare;     // condemned mana stands in for this much
                // Example: 100 damage, share 0.6, protection 10 gives charged 60, taken 50,
                // flatUsed 10; protection 70 gives taken 0 and flatUsed 60, since the flat used
                // never exceeds the charge.
                float taken = charged - flat;
                if (taken < 0f) taken = 0f;
                flatUsed += (charged - taken);
                billedBase += taken;
            }
            // The bill is still before mana consumption modifiers; OnHit runs it through
            // GetFinalManaConsumption.
            return billedBase;
        }

        /// <summary>
        /// Cleanses both tiers' statuses and logs the collapse even when neither status was
        /// present; exceptions are logged, not rethrown.
        /// </summary>
        void Collapse(Character victim)
        {
            try
            {
                if (victim == null || victim.StatusEffectMngr == null) return;

                bool removed = false;
                if (victim.StatusEffectMngr.HasStatusEffect(STATUS_ID))
                {
                    victim.StatusEffectMngr.CleanseStatusEffect(STATUS_ID);
                    removed = true;
                }
                if (victim.StatusEffectMngr.HasStatusEffect(STATUS_ID_AMPLIFIED))
                {
                    victim.StatusEffectMngr.CleanseStatusEffect(STATUS_ID_AMPLIFIED);
                    removed = true;
                }
                Log.LogMessage(Stamp() + " [RunicBarrier] WARD COLLAPSED on " + victim.Name + " - out of Mana" + (removed ? ", status removed" : ", no status was present"));
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] collapse threw: " + ex); }
        }

        void CollapseAtZeroMana()
        {
            // Not while the level is still arriving.
            if (NetworkLevelLoader.Instance && !NetworkLevelLoader.Instance.IsOverallLoadingDone) return;

            CharacterManager cm = CharacterManager.Instance;
            if (cm == null) return;
            // Only the local player is checked; a ward with mana at or below zero is cleansed.
            foreach (Character c in cm.Characters.Values)
            {
                if (c == null || !c.IsLocalPlayer || c.Stats == null) continue;
                if (c.Stats.CurrentMana > 0f) continue;
                if (TierOf(c) == Tier.None) continue;      // not the ward: nothing to take down
                Collapse(c);
            }
        }

        // Any ward status at all, either tier.
        internal static bool WardIsUp(Character c) { return TierOf(c) != Tier.None; }

        // OBSERVATION: the ward of another player as this client sees it, logged on
        // first sighting and on any change.
        void LogAllyWard(Character c, int id)
        {
            try
            {
                if (c == null) return;
                Tier t = TierOf(c);
                // Unchanged tier: nothing logged. A first sighting is logged even when the tier is
                // None.
                if (_allyWard.TryGetValue(id, out Tier prior) && prior == t) return;
                bool first = !_allyWard.ContainsKey(id);
                _allyWard[id] = t;
                Log.LogMessage(Stamp() + " [RunicBarrier] ally " + c.Name + ": ward " +
                    (t == Tier.None ? "None" : t.ToString()) + (first ? " (first sighting)" : " (changed - as THIS client sees it)"));
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] ally ward watch threw: " + ex); }
        }

        // OBSERVATION of a hit that is NOT ours to handle: never writes mana or health.
        void LogObserved(Character victim, UnityEngine.Object src, DamageList dmg)
        {
            try
            {
                string types = "";
                for (int i = 0; i < dmg.Count; i++)
                {
                    DamageType e = dmg[i];
                    if (i > 0) types += "/";
                    types += e.Type.ToString() + ":" + e.Damage.ToString("F1");
                }
                // -1 marks a victim with no stats, so the later report shows a fall from -1.
                float before = victim.Stats ? victim.Stats.CurrentHealth : -1f;
                _observed++;
                int n = _observed;
                string line = Stamp() + " [RunicBarrier] OBSERVED #" + n.ToString() + " on " + (victim.Name ?? "?") +
                              " (NOT ours - nothing touched) | src=" + (src ? src.GetType().Name : "null") +
                              " | entries=" + dmg.Count.ToString() + " [" + types + "] raw=" + dmg.TotalDamage.ToString("F2") +
                              " | health before=" + before.ToString("F2");
                Log.LogMessage(line);
                // The coroutine reports the victim's health one frame later and again after 0.25
                // seconds, under the same number n.
                StartCoroutine(ReportObservedHealth(victim, before, n));
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] observer threw: " + ex); }
        }

        // The health of an observed hit, a frame in and again a moment in.
        System.Collections.IEnumerator ReportObservedHealth(Character victim, float before, int n)
        {
            yield return null;            // the frame after
            // -1 when the victim or its stats no longer exist by then.
            float afterOne = victim && victim.Stats ? victim.Stats.CurrentHealth : -1f;
            yield return new WaitForSeconds(0.25f);
            float later = victim && victim.Stats ? victim.Stats.CurrentHealth : -1f;
            Log.LogMessage(Stamp() + " [RunicBarrier] OBSERVED #" + n.ToString() + " health " +
                before.ToString("F2") + " -> " + afterOne.ToString("F2") + " (1 frame) -> " + later.ToString("F2") + " (0.25s) | TOOK " +
                (before - later).ToString("F2") + " as this client sees it");
        }

        // The health of a split, a moment after it.
        System.Collections.IEnumerator ReportOwnHealth(Character victim, float before, int hit)
        {
            // Started only in DIAG builds; it logs the health the local client sees 0.25 seconds
            // after the split.
            yield return null;            // the frame after
            yield return new WaitForSeconds(0.25f);
            float later = victim && victim.Stats ? victim.Stats.CurrentHealth : -1f;
            Log.LogMessage(Stamp() + " [RunicBarrier] SPLIT #" + hit.ToString() + " health " +
                before.ToString("F2") + " -> " + later.ToString("F2") + " (0.25s) | TOOK " +
                (before - later).ToString("F2") + " as OUR client sees it");
        }

        // How often each configured impact sound was picked.
        void LogSoundTally()
        {
            // Nothing is logged if no sound was ever played.
            if (_soundTally.Count == 0) return;
            int total = 0;
            foreach (KeyValuePair<GlobalAudioManager.Sounds, int> kv in _soundTally) total += kv.Value;
            Log.LogMessage(Stamp() + " [RunicBarrier] sound tally over " + total.ToString() + " plays:");
            foreach (KeyValuePair<GlobalAudioManager.Sounds, int> kv in _soundTally)
                Log.LogMessage("    " + kv.Key.ToString() + " x" + kv.Value.ToString() + "  (" + (100f * kv.Value / total).ToString("F0") + "%)");
            if (_soundTally.Count < _sounds.Length)
                Log.LogMessage("    NOTE: only " + _soundTally.Count.ToString() + " of " + _sounds.Length.ToString() + " configured sounds were ever picked.");
        }

        /// <summary>
        /// Runs on OnHitPreResistance, before the game applies resistances. Other players' hits are
        /// left alone, as are hits on a local player with no ward, zero raw damage or an unresolved
        /// mana field. Otherwise it bills mana, shrinks each damage entry to the health share and
        /// writes the mana. It then arms the hit-point check and the same-frame link for
        /// OnReceiveHitPrefix, collapses the ward if the bill was not fully paid, and logs the
        /// split.
        /// </summary>
        void OnHit(Character victim, UnityEngine.Object src, DamageList dmg)
        {
            try
            {
                if (victim == null || dmg == null) return;

                // Only the local player's own hit is split, on its own client.
                if (!victim.IsLocalPlayer) { if (DIAG) LogObserved(victim, src, dmg); return; }

                string srcName = src ? src.GetType().Name : "null";
                string types = "";
                for (int i = 0; i < dmg.Count; i++)
                {
                    DamageType e = dmg[i]; if (i > 0) types += "/";
                    types += e.Type.ToString() + ":" + e.Damage.ToString("F1");
                }
                string entries = "entries=" + dmg.Count.ToString() + " [" + types + "] raw=" + dmg.TotalDamage.ToString("F2");

                Tier tier = TierOf(victim);
                // Ward down: the damage list is left as it came.
                if (tier == Tier.None) { if (DIAG) Log.LogMessage(Stamp() + " [RunicBarrier] ward DOWN, hit passes whole src=" + srcName + " " + entries); return; }

                float healthBefore = victim.Stats ? victim.Stats.CurrentHealth : -1f;
                float raw = dmg.TotalDamage;
                // Returns before anything is armed, so a zero hit never triggers the
                // missing-hit-point warning.
                if (raw <= 0f) return;

                SharesFor(tier, out float hShare, out float mShare);
                // With the current constants this is 0 for both tiers: 1 - 0.6 - 0.6 and 1 - 0.5 -
                // 0.5 both clamp to 0.
                float mShareNeg = Mathf.Max(0f, 1f - hShare - mShare);
                if (mShare <= 0f) { if (DIAG) Log.LogMessage(Stamp() + " [RunicBarrier] Mana share is 0, nothing to charge src=" + srcName + " " + entries); return; }
                // No mana field: the hit passes whole rather than charging nothing for it.
                if (!ResolveManaField(victim.Stats)) return;
                LogMitigation(victim);    // observation, only-on-change

                // Read before any entry of the list is touched.
                float billedBase = ManaBillBase(victim, dmg, mShare, out float flatUsed);

                // The game's own modifiers are applied to the flat-reduced bill, so the final cost
                // can differ from billedBase; the log marks when it came out lower.
                float finalCost = victim.Stats.GetFinalManaConsumption(null, billedBase);
                float mana = victim.Stats.CurrentMana;

                // What the mana cannot cover scales the paid share down and collapses the ward.
                float mScale = 1f;
                bool collapse = false;
                if (finalCost > mana)
                {
                    // Example: cost 40 with 10 mana gives scale 0.25, paid share 0.15 and unpaid
                    // 0.45, so at the normal tier health takes 0.6 + 0.45 = 1.05 of raw. Clamp01
                    // turns negative mana into a scale of 0.
                    mScale = finalCost > 0f ? Mathf.Clamp01(mana / finalCost) : 0f;
                    collapse = true;
                }
                float costPaid = finalCost * mScale;            // consumption actually taken this hit
                float paidManaShare = mShare * mScale;
                float unpaidManaShare = mShare * (1f - mScale);
                float healthFactor = hShare + unpaidManaShare;     // the unpaid share falls back to health

                // Every entry is scaled to what falls to health; an emptied entry leaves the list.
                List<DamageType> emptied = new List<DamageType>();
                // Entries are scaled in place; those left at 0.001 or below are collected first
                // and removed after the loop, so the indexed loop never sees the list shrink.
                for (int i = 0; i < dmg.Count; i++)
                {
                    DamageType d = dmg[i];
                    d.Damage = d.Damage * healthFactor;
                    if (d.Damage <= 0.001f) emptied.Add(d);
                }
                foreach (DamageType d in emptied)
                    dmg.Remove(d.Type);

                // Spend the mana for the paid share with a direct write.
                _manaField.SetValue(victim.Stats, mana - costPaid);
                _hits++;
                _manaSpent += costPaid;
                _healthLet += raw * healthFactor;
                _negated += raw * mShareNeg;
                // Still armed means no OnReceiveHitPrefix call for the previous split cleared it,
                // so that split had no sound and no spark.
                if (_awaitingPointFrame >= 0)
                    Log.LogWarning(Stamp() + " [RunicBarrier] split #" + _awaitingPointHit.ToString()
                        + " (" + _awaitingPointSrc + ") never received a hit point - no impact sound and no spark for it.");
                if (DIAG) StartCoroutine(ReportOwnHealth(victim, healthBefore, _hits));

                // ARMED here, consumed by OnReceiveHitPrefix, which carries the hit point.
                _awaitingPointFrame = Time.frameCount;
                _awaitingPointHit = _hits;
                _awaitingPointSrc = srcName;

                // SAME-FRAME link to the OnReceiveHit that follows this split.
                AbsorbFrame = Time.frameCount;
                AbsorbVictimId = victim.GetInstanceID();   // which OnReceiveHit this split belongs to
                AbsorbTook = raw * paidManaShare;        // the share of this hit paid with mana
                // Collapse comes after arming, and the prefix's local test does not check the
                // ward, so the collapsing hit still gets its cue.
                if (collapse) Collapse(victim);

                Log.LogMessage(Stamp() + " [RunicBarrier] " + (collapse ? "SPLIT+COLLAPSE #" : "SPLIT #") + _hits.ToString()
                    + " src=" + srcName + " tier=" + tier.ToString()
                    + " (" + hShare.ToString("0.##") + "/" + mShare.ToString("0.##") + " = " + (hShare + mShare).ToString("0.##") + "x raw)"
                    + " | raw=" + raw.ToString("F2") + " -> health=" + (raw * healthFactor).ToString("F2") + " mana=" + (raw * paidManaShare).ToString("F2") + " negated=" + (raw * mShareNeg).ToString("F2")
                    + " | cost=" + finalCost.ToString("F2") + " (flat -" + flatUsed.ToString("F2") + (finalCost <= 0.001f ? ", FREE" : "") + ") spent=" + costPaid.ToString("F2") + (finalCost < billedBase - 0.01f ? " (reduced from " + billedBase.ToString("F2") + ")" : "")
                    + " | mana " + mana.ToString("F2") + " -> " + victim.Stats.CurrentMana.ToString("F2")
                    + " | " + entries + " | list now=" + dmg.TotalDamage.ToString("F2")
                    + (collapse ? " | WARD DOWN, " + (raw * unpaidManaShare).ToString("F2") + " fell back to Health" : "")
                    + " | totals mana=" + _manaSpent.ToString("F1") + " healthShare=" + _healthLet.ToString("F1")
                    + " negated=" + _negated.ToString("F1"));
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] handler threw: " + ex); }
        }

        // ---------------- IMPACT: sound + spark at the hit point ----------------

        void ParseImpactSounds()
        {
            try
            {
                List<GlobalAudioManager.Sounds> valid = new List<GlobalAudioManager.Sounds>();
                List<string> bad = new List<string>();
                // Names are split on commas, trimmed, and parsed ignoring case; blanks and the
                // enum's default value are dropped, and unknown names are listed in one error.
                string csv = IMPACT_SOUNDS;
                if (!string.IsNullOrEmpty(csv))
                    foreach (string raw in csv.Split(','))
                    {
                        string n = raw.Trim();
                        if (n.Length == 0) continue;
                        try
                        {
                            GlobalAudioManager.Sounds v = (GlobalAudioManager.Sounds)Enum.Parse(typeof(GlobalAudioManager.Sounds), n, true);
                            if (v == default(GlobalAudioManager.Sounds)) continue;
                            valid.Add(v);
                        }
                        catch (Exception) { bad.Add(n); }
                    }
                _sounds = valid.ToArray();
                if (bad.Count > 0)
                    Log.LogError(Stamp() + " [RunicBarrier] these ImpactSounds are not valid sound names and were skipped: " + string.Join(", ", bad.ToArray())
                        + ". Copy them exactly from the ListSoundsMatching output.");
                Log.LogMessage(Stamp() + " [RunicBarrier] impact sounds: " + _sounds.Length + (_sounds.Length == 0 ? " (silent)" : " in rotation"));
            }
            catch (Exception ex)
            {
                Log.LogError(Stamp() + " [RunicBarrier] could not parse ImpactSounds: " + ex);
                // On any failure the rotation is left empty, so impacts play silently.
                _sounds = new GlobalAudioManager.Sounds[0];
            }
        }

        // Play one, following the cue's own transform.
        string PlayImpactSound(Transform at)
        {
            try
            {
                // Returns null, not a name, when there is nothing to play or nothing to attach the
                // sound to.
                if (_sounds.Length == 0 || Global.AudioManager == null || !at) return null;
                // Avoid the immediate repeat of the previous pick.
                int i;
                if (_sounds.Length > 1 && _lastIndex >= 0)
                {
                    // Draws from one fewer index and shifts past the last pick. Example: 4 sounds,
                    // last 2: Range(0, 3) gives 0 to 2, and 2 becomes 3, so the pick is 0, 1 or 3.
                    i = UnityEngine.Random.Range(0, _sounds.Length - 1);
                    if (i >= _lastIndex) i++;
                }
                else i = UnityEngine.Random.Range(0, _sounds.Length);
                GlobalAudioManager.Sounds pick = _sounds[i];
                _lastIndex = i;
                if (pick == default(GlobalAudioManager.Sounds)) return "(NONE in the list)";
                int count; _soundTally.TryGetValue(pick, out count); _soundTally[pick] = count + 1;
                // Follows the cue's transform with fixed arguments; the pitch and volume constants
                // above are not passed here.
                Global.AudioManager.PlaySoundAndFollow(pick, at, 0f, 1f, 1f, 1f, 1f);
                return pick.ToString();
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] impact sound failed: " + ex); return "(threw)"; }
        }

        void InstallHitPointHook()
        {
            try
            {
                // The full parameter list picks one overload of OnReceiveHit; if no method has
                // these exact types, nothing is patched.
                Type[] args = new Type[] { typeof(Weapon), typeof(float), typeof(DamageList), typeof(Vector3), typeof(Vector3),
                                           typeof(float), typeof(float), typeof(Character), typeof(float) };
                MethodInfo m = AccessTools.Method(typeof(Character), "OnReceiveHit", args, null);
                if (m == null)
                {
                    Log.LogError(Stamp() + " [RunicBarrier] OnReceiveHit not found with that signature - no hit point, so the spark cannot fire.");
                    return;
                }

                _harmony = new Harmony(GUID);
                // The prefix is found by name as a static non-public method of this class.
                _harmony.Patch(m, prefix: new HarmonyMethod(typeof(RunicBarrierPlugin).GetMethod("OnReceiveHitPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                // Each PatchAll applies the patches of one class; an exception from any of them
                // jumps to the catch and skips the rest, while the OnReceiveHit prefix stays
                // installed.
                _harmony.PatchAll(typeof(Projectile_Shoot_KeepAlive));
                _harmony.PatchAll(typeof(Blast_AffectHit_Crest));
                _harmony.PatchAll(typeof(Shooter_GetActivationInfos_RunicFlame));
                _harmony.PatchAll(typeof(Blast_Shoot_RunicFlame));
                _harmony.PatchAll(typeof(ItemVisual_AddImbueFX_RunicBlade));
                _harmony.PatchAll(typeof(DetectabilityEmitter_Detectability_RunicSpeed));
                _harmony.PatchAll(typeof(DetectabilityEmitter_VisualDetectability_RunicSpeed));
                _harmony.PatchAll(typeof(CharacterStats_GetFinalStaminaConsumption_RunicSpeed));
                _harmony.PatchAll(typeof(ShootProjectile_ProcessAffectInfos_Sight));
                _harmony.PatchAll(typeof(DeployableTrap_StartInit_RunicTrapColour));
                _harmony.PatchAll(typeof(CharacterInventory_TakeItemToPouch_RunicArrow));
                _harmony.PatchAll(typeof(RunicBlade_ActivateLocally_PrefixLifespan));
                _harmony.PatchAll(typeof(Item_Start_NameSync));
                _harmony.PatchAll(typeof(ShootProjectileAmmoVisuals_ActivateLocally_LoadedVisual));
                Log.LogMessage(Stamp() + " [RunicBarrier] OnReceiveHit hook installed.");
            }
            catch (Exception ex)
            {
                Log.LogError(Stamp() + " [RunicBarrier] could not install the hook: " + ex);
            }
        }

        /// <summary>
        /// Harmony binds __instance and the argument names to the original's parameters by name, so
        /// these names must match OnReceiveHit's. Decides whether a hit gets a cue and logs what it
        /// saw; it never changes the hit. Exceptions are logged and swallowed so the original
        /// method still runs.
        /// </summary>
        static void OnReceiveHitPrefix(Character __instance, Weapon _weapon, float _damage, DamageList _damageList,
                                       Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir,
                                       Character _dealerChar, float _knockBack)
        {
            try
            {
                if (!__instance) return;
                // No sound, light or spark on a non-player character's hit.
                if (__instance.IsAI) return;

                // The local player's hit in the same frame as its split.
                bool local = __instance.IsLocalPlayer && Time.frameCount == AbsorbFrame
                             && __instance.GetInstanceID() == AbsorbVictimId;
                // Another player's hit while their ward is up: cue only, no split on this client.
                bool allyShielded = !__instance.IsLocalPlayer && WardIsUp(__instance);
                // Without a split, an ally ward or LogHits there is nothing to cue or log.
                if (!local && !allyShielded && !LogHits) return;

                string fired = null;
                string sound = null;
                string big = null;
                if ((local || allyShielded) && Instance != null)
                {
                    if (local)
                        _awaitingPointFrame = -1;   // this split did receive its hit point
                    // One cue per frame.
                    if (Time.frameCount == _cueFrame)
                    {
                        fired = "(suppressed, same frame)";
                    }
                    else
                    {
                        _cueFrame = Time.frameCount;
                        // The sound and both bursts share this one cue object, placed from the hit
                        // point and direction.
                        GameObject cueGo = Spark.CreateCue(__instance, _hitPoint, _hitDir, CUE_HOLD_SECONDS);
                        sound = Instance.PlayImpactSound(cueGo.transform);
                        fired = Spark.Fire(cueGo, __instance, SPARK_PROJECTILE,
                            SPARK_LIFESPAN, SPARK_FORCE, SPARK_SCALE,
                            SPARK_HIDE_EMITTERS);
                        // Second burst at the same cue.
                        big = SparkBlast.Fire(cueGo, __instance, SPARK_BLAST,
                            SPARK_BLAST_LIFESPAN, SPARK_BLAST_SCALE, SPARK_HIDE_EMITTERS);
                    }
                }

                // Logged for every call that passed the gate above, cued or not.
                Log.LogMessage(Stamp() + " [RunicBarrier] OnReceiveHit"
                    + (local ? "  *** same frame as a split taking " + AbsorbTook.ToString("F2") + " ***" : "")
                    + (allyShielded ? "  *** ALLY " + (__instance.Name ?? "?") + ", ward up - cue only, no split on this client ***" : "")
                    + (sound == null ? "" : " | sound=" + sound)
                    + (fired == null ? "" : " | spark=" + fired)
                    + (big == null ? "" : " | blast=" + big)
                    + " | _damage=" + _damage.ToString("F2")
                    + " | list=" + (_damageList == null ? "null" : _damageList.Count.ToString() + " entries total=" + _damageList.TotalDamage.ToString("F2"))
                    + " | " + Offset(__instance, _hitPoint)
                    + " | _hitPoint=" + _hitPoint.ToString("F2")
                    + " | _hitDir=" + _hitDir.ToString("F2")
                    + " | _knockBack=" + _knockBack.ToString("F2")
                    + " | dealer=" + (_dealerChar ? _dealerChar.Name : "null"));
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] OnReceiveHit prefix threw: " + ex); }
        }

        // Where on the victim the hit landed, relative to the victim's own
        // transform (right/up/forward), and its distance from the root.
        static string Offset(Character victim, Vector3 hitPoint)
        {
            if (!victim) return "offset=(no character)";
            // The local offset is in the victim's transform space, scale included; dist is in
            // world units from the root.
            Vector3 rel = victim.transform.InverseTransformPoint(hitPoint);
            float dist = (hitPoint - victim.transform.position).magnitude;
            return "offset r=" + rel.x.ToString("F2") + " u=" + rel.y.ToString("F2") + " f=" + rel.z.ToString("F2")
                 + " dist=" + dist.ToString("F2");
        }

        // OBSERVATION ONLY - the colliders of the first watched character, logged once.
        void LogHurtbox(Character c)
        {
            try
            {
                if (_hurtboxLogged || !c) return;
                _hurtboxLogged = true;
                // Includes colliders on inactive children, since the argument is true.
                Collider[] cols = c.GetComponentsInChildren<Collider>(true);
                string line = Stamp() + " [RunicBarrier] hurtbox of " + c.Name + ": " + cols.Length.ToString()
                    + " collider(s), root at " + c.transform.position.ToString("F2");
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider cl = cols[i];
                    if (!cl) continue;
                    Bounds b = cl.bounds;
                    line += "\n    " + cl.GetType().Name + " '" + cl.name + "'"
                          + (cl.enabled ? "" : " (disabled)") + (cl.isTrigger ? " (trigger)" : "")
                          + " | extents=" + b.extents.ToString("F2")
                          + " | centre offset from root=" + c.transform.InverseTransformPoint(b.center).ToString("F2");
                }
                Log.LogMessage(line);
            }
            catch (Exception ex) { Log.LogError(Stamp() + " [RunicBarrier] hurtbox dump failed: " + ex); }
        }

        /// <summary>
        /// Used in the watching line; a null or destroyed character prints as &lt;null&gt;.
        /// </summary>
        static string Describe(Character c)
        {
            if (!c) return "<null>";
            return c.Name + "(local=" + c.IsLocalPlayer + ",id=" + c.GetInstanceID() + ")";
        }

        internal void OnDestroy()
        {
            // Unsubscribe so a reload does not double-subscribe per character.
            foreach (KeyValuePair<int, UnityAction<UnityEngine.Object, DamageList>> kv in _subs)
            {
                // With no character manager left the loop stops, and the handlers are not removed
                // from any character.
                if (CharacterManager.Instance == null) break;
                // Finds the character by instance id among those still managed and removes the
                // stored handler.
                foreach (Character c in CharacterManager.Instance.Characters.Values)
                    if (c != null && c.GetInstanceID() == kv.Key)
                        c.OnHitPreResistance -= kv.Value;
            }
            _subs.Clear();
            // Any exception from unpatching is ignored so shutdown logging still runs.
            if (_harmony != null) { try { _harmony.UnpatchSelf(); } catch (Exception) { } _harmony = null; }
            // A split still armed at unload never got its hit point; the same warning is logged
            // here because no later split will report it.
            if (_awaitingPointFrame >= 0 && Log != null)
            {
                Log.LogWarning(Stamp() + " [RunicBarrier] split #" + _awaitingPointHit.ToString()
                    + " (" + _awaitingPointSrc + ") never received a hit point - no impact sound and no spark for it.");
                _awaitingPointFrame = -1;
            }
            LogSoundTally();
            if (Log != null) Log.LogMessage(Stamp() + " [RunicBarrier] unloaded. hits=" + _hits.ToString() + " mana=" + _manaSpent.ToString("F1") + " healthShare=" + _healthLet.ToString("F1") + " negated=" + _negated.ToString("F1"));
        }
    }
}

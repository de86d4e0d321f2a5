/*
 * Loads a plugin that makes two ravens, Hugin and Munin, visit the player or speak from the
 * shoulder, and runs a small admin window for sending ravens to other players. Awake moves old
 * settings into place, binds every config entry into static fields of helper classes, writes
 * default phrase files and applies Harmony patches one type at a time. Update runs each frame and
 * hands off to Tick every five seconds. Tick plans visits by a world-time stamp stored on the
 * player and starts reactive remarks once a group answer arrives. Visits and quick remarks are
 * posted as keyed entries in the game's raven text list, and only one is pending at a time through
 * _pendingKey. Routed RPCs carry admin requests to the server, the server forwards them to the
 * target client, replies go back to the sender, and kill reports go to the killer.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The one live instance is stored in Instance during Awake; the static RPC handlers and static
    /// helpers below read their settings and pending state through it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance in Awake. Name is the folder under the config path
        /// that holds the phrase files, and the target of the folder move in Migrate.
        /// </summary>
        public const string Guid = "valsarel.ravenwatch";
        public const string Name = "RavenWatch";
        public const string Version = "1.5.0";

        /// <summary>
        /// Every raven text this plugin posts has a key that starts with KeyPrefix. QuipPrefix and
        /// the guide key checked in IsPrivate both start with it, so RemoveOurTexts clears visits,
        /// quick remarks and the guide entry in one pass.
        /// </summary>
        internal const string KeyPrefix = "WeldaVex_";
        internal const string QuipPrefix = "WeldaVex_quip_";
        /// <summary>
        /// Player custom-data key for the world time, in seconds, of the next planned visit, stored
        /// as a round-trip "R" string in invariant culture so it parses back to the same double.
        /// </summary>
        private const string NextVisitKey = "WeldaVex.nextVisit";
        /// <summary>
        /// Routed RPC names registered in RegisterRpcs: a request goes from the admin client to the
        /// server, a visit from the server to the target, a reply from the server to the sender,
        /// and a kill report to the killing player.
        /// </summary>
        private const string RpcRequest = "WeldaVex_Request";
        private const string RpcVisit = "WeldaVex_Visit";
        private const string RpcReply = "WeldaVex_Reply";
        private const string RpcKill = "WeldaVex_Kill";
        /// <summary>
        /// Used only for the coin toss in Visit that decides whether an "idle" remark from Hugin is
        /// kept.
        /// </summary>
        static readonly System.Random Rng = new System.Random();

        internal static Plugin Instance;

        ConfigEntry<bool> _visitsEnabled;
        ConfigEntry<float> _minDays, _maxDays;
        ConfigEntry<int> _muninChance;
        ConfigEntry<float> _unansweredMinutes;
        ConfigEntry<KeyboardShortcut> _adminKey;
        /// <summary>
        /// Custom-data key for the tag of the last composed remark, handed back to the composer on
        /// the next quick remark or visit.
        /// </summary>
        private const string LastTagKey = "WeldaVex.lastTag";
        ConfigEntry<float> _lookBackMinutes;

        ConfigEntry<bool> _reactiveEnabled;
        ConfigEntry<float> _reactiveLookBack, _reactiveCooldown, _reactiveCooldownMax, _busyCooldown, _reactiveDelay;
        ConfigEntry<int> _busyEvents;
        ConfigEntry<int> _reactiveMinScore;
        ConfigEntry<int> _reactiveMuninChance;
        /// <summary>
        /// Text of the quick remark now being spoken, kept so KeepQuipText can show the bubble
        /// again after it has gone.
        /// </summary>
        string _quipLine;
        /// <summary>
        /// Next Time.time at which Update may call KeepQuipText, so the check runs about every 0.3
        /// s and not every frame.
        /// </summary>
        float _nextQuipCheck;
        /// <summary>
        /// The text object posted with _pendingKey. IsPending compares against this exact object,
        /// or against the key when it could not be found.
        /// </summary>
        Raven.RavenText _pendingText;
        /// <summary>
        /// How long a posted quick remark may wait for its raven to land before Tick drops it. Once
        /// the raven has landed, the unanswered-minutes limit is used instead.
        /// </summary>
        const float QuipLandSeconds = 180f;
        /// <summary>
        /// Time.time at which the landed quick raven stops speaking. A value of 0 or less means no
        /// quick raven is speaking.
        /// </summary>
        float _quipEndsAt;
        Raven _quipRaven;
        ConfigEntry<bool> _sharedRavens;
        ConfigEntry<float> _minGapMinutes;
        /// <summary>
        /// Reads the private m_currentText field through a delegate compiled once, which avoids a
        /// reflection GetValue call on each read.
        /// </summary>
        internal static readonly Func<Raven, Raven.RavenText> CurrentText = BuildCurrentTextGetter();
        /// <summary>
        /// Open-instance delegates bound to the raven's private methods by name: the raven is
        /// passed as the only argument.
        /// </summary>
        internal static readonly Func<Raven, bool> IsSpawned = AccessTools.MethodDelegate<Func<Raven, bool>>(
            AccessTools.Method(typeof(Raven), "IsSpawned"));

        internal static bool Exclamation = true;
        internal static readonly Func<Raven, bool> IsFlying = AccessTools.MethodDelegate<Func<Raven, bool>>(
            AccessTools.Method(typeof(Raven), "IsFlying"));

        /// <summary>
        /// Builds the lambda r =&gt; r.m_currentText from an expression tree and compiles it. This
        /// runs once, from the static field initializer.
        /// </summary>
        private static Func<Raven, Raven.RavenText> BuildCurrentTextGetter()
        {
            ParameterExpression param = Expression.Parameter(typeof(Raven), "r");
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(Raven), "m_currentText");
            return Expression.Lambda<Func<Raven, Raven.RavenText>>(Expression.Field(param, field), param).Compile();
        }
        /// <summary>
        /// The player's set of shown tutorial keys. Before a text is posted its key is removed from
        /// this set, so the key does not count as already shown.
        /// </summary>
        static readonly System.Reflection.FieldInfo ShownTutorialsField =
            AccessTools.Field(typeof(Player), "m_shownTutorials");
        /// <summary>
        /// Static list of temporary raven texts, read with GetValue(null). Quip and Visit add to it
        /// through Raven.AddTempText, and FindTemp and RemoveOurTexts search or trim it.
        /// </summary>
        static readonly System.Reflection.FieldInfo TempTextsField =
            AccessTools.Field(typeof(Raven), "m_tempTexts");
        /// <summary>
        /// Set to true in QuipDone, so a raven whose quick remark has ended counts as having
        /// talked, and HoldsVisit no longer holds it.
        /// </summary>
        static readonly System.Reflection.FieldInfo RavenHasTalked = AccessTools.Field(typeof(Raven), "m_hasTalked");
        static readonly System.Reflection.FieldInfo RavenAnimatorField =
            AccessTools.Field(typeof(Raven), "m_animator");

        /// <summary>
        /// The calm pause, in seconds, before the next reactive raven. A negative value means it is
        /// not rolled yet: ReactiveReady rolls it, and a decided group answer resets it, so each
        /// reactive raven gets a fresh roll.
        /// </summary>
        float _quietCooldown = -1f;
        float QuipSeconds = 15f;
        /// <summary>
        /// Both start far in the past, so Time.time minus them already exceeds any cooldown when
        /// the game starts.
        /// </summary>
        float _lastReactive = -99999f;
        float _lastVisit = -99999f;
        /// <summary>
        /// Tag of the event offered to the group by Group.Ask. It is used as the preferred tag once
        /// Group.Decided reports back.
        /// </summary>
        string _askedTag;
        /// <summary>
        /// When positive, replaces Diary.WindowSeconds as the look-back for planned visits.
        /// </summary>
        float _composeWindow = -1f;
        string _phraseDir;
        /// <summary>
        /// Next Time.time at which Update calls Tick, so Tick runs about every 5 s.
        /// </summary>
        float _nextTick;
        /// <summary>
        /// Time of the last logged Tick failure, which limits the warning to one per 300 s.
        /// </summary>
        float _lastTickError = -99999f;
        /// <summary>
        /// Key of the one posted text still waiting for its raven. Null means nothing is pending,
        /// and Tick, MomentMay and RavenBusy all treat a non-null key as busy.
        /// </summary>
        string _pendingKey;
        float _pendingSince;
        /// <summary>
        /// _pendingScheduled marks a pending visit that came from the schedule, and _pendingSpawned
        /// marks that a raven appeared for it. Tick reads both when the visit expires.
        /// </summary>
        bool _pendingScheduled;
        bool _pendingSpawned;

        /// <summary>
        /// Config entries kept as fields so SaveShoulder and SaveTilt can write values picked in
        /// game back to the config.
        /// </summary>
        ConfigEntry<float> _shoulderScale;
        ConfigEntry<float>[] _shoulderOff;
        ConfigEntry<float>[] _shoulderRot;
        ConfigEntry<float> _huginTilt;
        ConfigEntry<float> _muninTilt;
        /// <summary>
        /// Recent thought tags per raven, index 0 Hugin and 1 Munin, handed to the composer and
        /// trimmed to three by ComposeThought.
        /// </summary>
        readonly List<string>[] _thoughtTopics = { new List<string>(), new List<string>() };

        void Awake()
        {
            // Instance is set first, because helpers bound below may reach the plugin through it.
            // Migrate runs before any Bind, so a copied old config file is already loaded when the
            // entries read their values.
            Instance = this;
            Migrate();

            _visitsEnabled = Config.Bind("1. Visits", "Enabled", true, "Hugin and Munin visit you now and then with a phrase.");
            _minDays = Config.Bind("1. Visits", "Min days between visits", 3f, "Fewest in-game days between two visits.");
            _maxDays = Config.Bind("1. Visits", "Max days between visits", 5f, "Most in-game days between two visits.");
            _muninChance = Config.Bind("1. Visits", "Munin chance percent", 30,
                new ConfigDescription("Chance that Munin comes instead of Hugin.", new AcceptableValueRange<int>(0, 100)));
            _unansweredMinutes = Config.Bind("1. Visits", "Leaves after minutes", 5f,
                "If nobody talks to the raven, it gives up after this many real minutes.");
            // A stored value of exactly 10 (within float tolerance) is rewritten to 5; any other
            // value is kept.
            if (Mathf.Approximately(_unansweredMinutes.Value, 10f))
                _unansweredMinutes.Value = 5f;
            _adminKey = Config.Bind("2. Admin", "Window key", new KeyboardShortcut(KeyCode.Insert),
                "Opens the admin window for sending a raven (admins only).");
            _lookBackMinutes = Config.Bind("1. Visits", "Hugin looks back minutes", 10f,
                "Hugin comments on what you did in this many real minutes before he lands.");
            // Minutes become seconds with a floor of one minute: 10 gives 600 s and 0 gives 60 s.
            // Only Diary reads the result.
            Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f;

            _reactiveEnabled = Config.Bind("3. Reactive Hugin", "Enabled", true,
                "Besides the planned visits, Hugin comes on his own soon after something notable happens (a boss, a death, a narrow escape...).");
            _reactiveLookBack = Config.Bind("3. Reactive Hugin", "Looks back minutes", 20f,
                "How many real minutes the reactive Hugin considers.");
            _reactiveCooldown = Config.Bind("3. Reactive Hugin", "Cooldown minutes", 30f,
                "Quick ravens on a calm day: the pause after one is random between this and the max below (real minutes).");
            _reactiveCooldownMax = Config.Bind("3. Reactive Hugin", "Cooldown minutes max", 40f,
                "Upper end of the calm pause between quick ravens.");
            _busyCooldown = Config.Bind("3. Reactive Hugin", "Busy cooldown minutes", 10f,
                "When a lot happens, quick ravens may come this soon after the previous raven, but never sooner.");
            _busyEvents = Config.Bind("3. Reactive Hugin", "Busy events", 4,
                new ConfigDescription("How many notable events (deaths, narrow escapes, a boss, a level, a new biome...) "
                    + "since the last quick raven count as a lot. Fewer events give a pause between the "
                    + "busy and the calm one.", new AcceptableValueRange<int>(2, 20)));
            _reactiveMinScore = Config.Bind("3. Reactive Hugin", "Min importance", 60,
                new ConfigDescription("How notable an event must be: boss 100, several deaths 92, death 88, "
                    + "narrow escape 80, level 75, friendly fire 68, slaughter 65, prey escaped 62, "
                    + "fled 60, new biome 60. Fresher events count more.",
                    new AcceptableValueRange<int>(1, 100)));
            _reactiveDelay = Config.Bind("3. Reactive Hugin", "Delay seconds", 45f,
                "He comes only after the event is this old, so not in the middle of a fight.");
            RavenSpeech.Enabled = Config.Bind("3. Reactive Hugin", "Speech cards", true,
                "The ravens speak in cards of their own (blue frame Hugin, red Munin) over the raven, or under the hotbar "
                + "with an arrow when your raven is out of view. Off: the game's small speech bubble.").Value;
            var quipSecs = Config.Bind("3. Reactive Hugin", "Talk seconds", 15f,
                "How long a quick raven's words stay over it before it flies off.");
            // A three-second floor: a setting of 1 still gives 3 s. The handler below keeps the
            // same floor on live changes.
            QuipSeconds = Mathf.Max(3f, quipSecs.Value);
            quipSecs.SettingChanged += (_, __) => QuipSeconds = Mathf.Max(3f, quipSecs.Value);
            _reactiveMuninChance = Config.Bind("3. Reactive Hugin", "Munin chance percent", 40,
                new ConfigDescription("Chance that Munin comes instead of Hugin to comment on an event. Either way the raven says one line "
                    + "straight away and flies off.", new AcceptableValueRange<int>(0, 100)));
            // A stored 30 is rewritten to 40; other values stay as set.
            if (_reactiveMuninChance.Value == 30)
                _reactiveMuninChance.Value = 40;
            // UpdateKeep needs both Diary.WindowSeconds and _reactiveLookBack, so it can run only
            // after both are set above.
            UpdateKeep();
            _minGapMinutes = Config.Bind("1. Visits", "Min minutes between any visits", 15f,
                "No raven (planned or reactive) comes sooner than this many real minutes after the previous one.");
            var groupMax = Config.Bind("3. Reactive Hugin", "Max per group", 2,
                new ConfigDescription("Server setting: at most this many players standing close together get a reactive Hugin "
                    + "within the group window (a party after the same fight).", new AcceptableValueRange<int>(1, 10)));
            var groupRadius = Config.Bind("3. Reactive Hugin", "Group radius meters", 50f,
                "Server setting: players within this distance count as one group.");
            var groupWindow = Config.Bind("3. Reactive Hugin", "Group window minutes", 10f,
                "Server setting: how long a reactive visit counts toward the group limit.");
            // The group limits are copied into static fields on Group and kept in step by the
            // handlers below. The window is in seconds with a one-minute floor.
            Group.MaxPerGroup = groupMax.Value;
            Group.Radius = groupRadius.Value;
            Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;
            groupMax.SettingChanged += (_, __) => Group.MaxPerGroup = groupMax.Value;
            groupRadius.SettingChanged += (_, __) => Group.Radius = groupRadius.Value;
            groupWindow.SettingChanged += (_, __) => Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;
            _sharedRavens = Config.Bind("4. Shared ravens", "Enabled", true,
                "Players nearby see a copy of the raven that landed next to someone, with its words above it.");
            var excl = Config.Bind("1. Visits", "Exclamation mark", true,
                "Your own raven shows a ! above its head until you talk to it.");
            Exclamation = excl.Value;
            excl.SettingChanged += (_, __) => Exclamation = excl.Value;
            Shared.Enabled = _sharedRavens.Value;
            var sharedPin = Config.Bind("4. Shared ravens", "Map pin", true,
                "A temporary map mark shows where a raven landed by another player, until it flies off.");
            // Runs before the map-pin value is stored. Its own failure is caught and logged, so
            // Awake goes on.
            DropOldSharedKeys();
            Shared.MapPin = sharedPin.Value;
            sharedPin.SettingChanged += (_, __) => Shared.MapPin = sharedPin.Value;
            // Turning shared ravens off also calls Shared.Reset, which clears whatever Shared was
            // tracking.
            _sharedRavens.SettingChanged += (_, __) => { Shared.Enabled = _sharedRavens.Value; if (!Shared.Enabled) Shared.Reset(); };
            // A new look-back changes the diary window, and through UpdateKeep how long diary
            // entries are kept.
            _lookBackMinutes.SettingChanged += (_, __) =>
            {
                Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f;
                UpdateKeep();
            };
            _reactiveLookBack.SettingChanged += (_, __) => UpdateKeep();
            BindRavenItem();
            // Phrase files live in a folder named after the plugin under the BepInEx config path.
            // The same folder is passed to every Composer and Phrases call.
            _phraseDir = Path.Combine(Paths.ConfigPath, Name);

            // Grammar.MigrateFiles runs on the phrase folder before the EnsureDefaults calls.
            Grammar.MigrateFiles(_phraseDir);
            Phrases.EnsureDefaults(_phraseDir);
            Composer.EnsureDefaults(_phraseDir);
            Patterns.EnsureFiles(_phraseDir);
            Perches.EnsureDefs();

            var harmony = new Harmony(Guid);
            // Each type in this assembly gets its own class processor inside its own try. A type
            // whose patches throw is logged, with the inner exception's message when there is one,
            // and the loop goes on to the next type.
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    harmony.CreateClassProcessor(t).Patch();
                }
                catch (Exception e)
                {
                    Logger.LogError("Patch " + t.FullName + " failed, the rest goes on: " + (e.InnerException ?? e).Message);
                }
            }
        }

        /// <summary>
        /// Entries read straight through .Value are taken once, at start. Entries bound through
        /// Float also update their static field on every SettingChanged.
        /// </summary>
        void BindRavenItem()
        {
            RavenItem.Enabled = Config.Bind("5. Raven items", "Enabled", true,
                "Haldor sells Hugin and Munin as items; right click puts one on its own shoulder "
                + "(Hugin right, Munin left, the belt stays free), where it sits and have their own keys. "
                + "Needs a restart. The server and every player need the same setting.").Value;
            RavenItem.HuginPrice = Config.Bind("5. Raven items", "Hugin price", 1500,
                "Coins Haldor asks for Hugin.").Value;
            RavenItem.MuninPrice = Config.Bind("5. Raven items", "Munin price", 1500,
                "Coins Haldor asks for Munin.").Value;
            RavenItem.RerollPrice = Config.Bind("5. Raven items", "Fate stone price", 1000,
                "Coins for the stone that rolls the worn raven's bonus and drawback again.").Value;
            RavenKeys.Bind(Config);
            BindTrust();
            RavenSkills.Animations = Config.Bind("5. Raven items", "Ability gestures", true,
                "The hero makes a gesture on some abilities (fury: the boss power gesture, light: a toast, "
                + "scream: a roar, scouting: pointing, wings: a challenge, healing: drinking). Everyone sees it.").Value;
            RavenRadial.Enabled = Config.Bind("5. Raven items", "Radial menu group", true,
                "A Ravens group in the game's radial menu (G) with the worn ravens' abilities.").Value;
            Float("5. Raven items", "Hugin per Path of Valheiman level", 15f,
                "With Path of Valheiman installed: strength Hugin gets for each new character level "
                + "(above the highest ever reached). 0 = off.", v => Power.PovLevelGain = v);
            Float("5. Raven items", "Hugin thought cost", 1f, "Strength (of 100) a thought takes.", v => Power.ThoughtCost = v);
            Float("5. Raven items", "Munin thought cost", 1f, "Strength Munin's thought takes.", v => Power.MuninThoughtCost = v);
            Float("5. Raven items", "New runes: Hugin strength", 20f,
                "Strength Hugin gets from a runestone text (or a Vegvisir boss) this character never read.", v => Power.NewStoneHugin = v);
            Float("5. Raven items", "New runes: Munin strength", 10f,
                "Strength Munin gets from the same: he remembers.", v => Power.NewStoneMunin = v);
            Float("5. Raven items", "Reread runes: Hugin strength", 5f,
                "Strength Hugin gets for reading a known runestone or Vegvisir again "
                + "(the first few different stones of a game day).", v => Power.RereadHugin = v);
            Float("5. Raven items", "Reread runes: stones per day", 5f,
                "How many different known stones a game day pay for reading again.", v => Power.RereadPerDay = Mathf.RoundToInt(v));
            GainNote.On = Config.Bind("5. Raven items", "Show gains in corner", true,
                "A short line in the top-left corner when a raven gets strength or trust "
                + "(gathered for a few seconds, one line per raven).").Value;
            Float("5. Raven items", "Hugin scout cost", 40f, "Strength a scouting flight takes.", v => Power.ScoutCost = v);
            // Overload with an old default: a stored 70 becomes 60, while any other stored value
            // is kept.
            Float("5. Raven items", "Munin scream cost", 60f, 70f, "Strength a scream takes.", v => Power.ScreamCost = v);
            Float("5. Raven items", "Hugin thought cooldown seconds", 5f, "Pause between two thoughts.",
                v => RavenSkills.ThoughtCooldown = v);
            Float("5. Raven items", "Thought assembled percent", 60f,
                "How often a raven's thought is a sentence put together from parts "
                + "(hugin_patterns.txt, munin_patterns.txt) rather than a whole line, "
                + "when the theme has both.", v => Patterns.Share = Mathf.Clamp01(v / 100f));
            Float("5. Raven items", "Munin thought cooldown seconds", 5f, "Pause between two of Munin's thoughts.",
                v => RavenSkills.MuninThoughtCooldown = v);
            Float("5. Raven items", "Hugin scout cooldown seconds", 300f, "Pause between two scouting flights.",
                v => RavenSkills.ScoutCooldown = v);
            Float("5. Raven items", "Hugin scout seconds", 30f, "How long the enemies stay marked on the map, from Hugin's return.",
                v => RavenSkills.ScoutSeconds = v);
            Float("5. Raven items", "Hugin scout away seconds", 12f,
                "How soon Hugin is back on your shoulder with his report (the marks stay on the map longer).",
                v => RavenSkills.ScoutAwaySeconds = v);
            Float("5. Raven items", "Hugin scout map radius", 300f,
                "Meters of map cleared around you, at trust level 1.", v => RavenSkills.ScoutRevealRadius = v);
            Float("5. Raven items", "Hugin scout map radius at top level", 450f,
                "And at the top level; the levels between in equal steps.", v => RavenSkills.ScoutRevealRadiusTop = v);
            Float("5. Raven items", "Hugin scout enemy radius", 100f,
                "Enemies this close get marked (with their trophy as the icon).", v => RavenSkills.ScoutEnemyRadius = v);
            Float("5. Raven items", "Hugin scout ore radius", 100f,
                "Ore deposits this close get marked on the map (copper, tin, silver veins, scrap piles, flametal...). 0 = off.",
                v => RavenSkills.ScoutOreRadius = v);
            Float("5. Raven items", "Hugin scout ore minutes", 5f,
                "How long the ore marks stay on the map, from Hugin's return.", v => RavenSkills.ScoutOreMinutes = v);
            Float("5. Raven items", "Hugin scout dungeon radius", 300f,
                "Ways under the ground (crypts, burial chambers, caves, infested mines...) this close get marked "
                + "on the map, as long as the ore marks stay. Only what the game has loaded around you can be seen. 0 = off.",
                v => RavenSkills.ScoutDungeonRadius = v);
            Float("5. Raven items", "Hugin scout dungeon radius at top level", 450f,
                "Dungeons marked this far at the top level of trust; the levels between in equal steps.", v => RavenSkills.ScoutDungeonRadiusTop = v);
            // Cooldown settings given in minutes are stored in seconds: 40 minutes gives 2400.
            Float("5. Raven items", "Munin scream cooldown minutes at level 1", 40f, 45f, "Pause between two screams at trust level 1.",
                v => RavenSkills.ScreamCooldown = v * 60f);
            Float("5. Raven items", "Munin scream cooldown minutes at top level", 25f, 30f, "And at the top level; the levels between in equal steps.",
                v => RavenSkills.ScreamCooldownTop = v * 60f);
            Float("5. Raven items", "Munin scream radius", 6f, "Enemies this close lose their balance.", v => RavenSkills.ScreamRadius = v);
            // Clamped to 0–10 s, so a configured 15 gives 10.
            Float("5. Raven items", "Munin scream fear seconds", 3f,
                "How long the enemies it reaches run from you (not bosses). 0 = they only lose their balance.",
                v => Fear.Seconds = Mathf.Clamp(v, 0f, 10f));
            Float("5. Raven items", "Munin fury cost", 60f, 40f, "Strength Munin's fury takes.", v => Power.FuryCost = v);
            Float("5. Raven items", "Munin fury cooldown minutes at level 1", 45f, 40f, "Pause between two furies at trust level 1.",
                v => RavenSkills.FuryCooldown = v * 60f);
            Float("5. Raven items", "Munin fury cooldown minutes at top level", 25f, 20f, "And at the top level; the levels between in equal steps.",
                v => RavenSkills.FuryCooldownTop = v * 60f);
            Float("5. Raven items", "Munin fury seconds at level 1", 10f, "How long the fury lasts at trust level 1.", v => Fury.Seconds = v);
            Float("5. Raven items", "Munin fury seconds at top level", 20f, "And at the top level.", v => Fury.SecondsTop = v);
            string furyColor = Config.Bind("5. Raven items", "Munin fury effect color", "#BDC2CC",
                "Color of the effect around you on Munin's fury, as #RRGGBB (raven grey; the boss power's own is red).").Value;
            // A color string that does not parse leaves Fury.FxColor at its current value.
            if (ColorUtility.TryParseHtmlString(furyColor, out var fc)) Fury.FxColor = fc;
            // Percent becomes a multiplier with no negative part: 35 gives 1.35, and -20 gives 1.
            Float("5. Raven items", "Munin fury attack speed percent", 35f, "How much faster you attack in fury.", v => Fury.Multiplier = 1f + Mathf.Max(0f, v) / 100f);
            RavenSeat.Enabled = Config.Bind("5. Raven items", "Shoulder change wait", true,
                "A raven taken off the shoulder takes offence: no raven of that kind sits there again for a while, "
                + "and one cannot be swapped for another. Each raven on its own; dying and loading do not count. "
                + "raven ready ends it.").Value;
            Float("5. Raven items", "Shoulder change wait minutes", 30f, "How long that lasts.", v => RavenSeat.Minutes = v);
            Float("5. Raven items", "Quiet seconds between own lines", 90f,
                "The ravens' own lines (reactions to events, talks with each other, fireside stories, asking for food) "
                + "leave this much quiet after one has been read; an event may come after 20 s.",
                v => Director.Gap = Mathf.Max(0f, v));
            Float("5. Raven items", "Moment word chance", 50f,
                "A fall, a heavy load, a dungeon, a portal, a fish, a long go at trees or ore: the chance (%) the ravens say anything at all when it happens (each kind at most every 5–15 minutes).",
                v => RavenTalk.MomentChance = Mathf.Clamp01(v / 100f));
            Float("5. Raven items", "Moment talk chance", 50f,
                "When they do: the chance (%) it is a talk of both (only with both on your shoulders); otherwise one raven says one line.",
                v => RavenTalk.TalkChance = Mathf.Clamp01(v / 100f));
            // Rounded to a whole count, at least 1: 4.4 gives 4 and 0 gives 1.
            Float("5. Raven items", "Own lines per 10 minutes", 4f,
                "How many own lines both ravens may say in 10 minutes (a talk counts as one; events may go 2 over). "
                + "What answers your own doing (gifts, thought, feeding) is never held back.",
                v => Director.PerTenMinutes = Mathf.Max(1, Mathf.RoundToInt(v)));
            TalmeVikShoulders.Wanted = Config.Bind("5. Raven items", "TalmeVik UI shoulder cells", true,
                "With TalmeVik UI: two round shoulder cells on the head cell of its doll (Munin left, Hugin right), and a raven on the shoulder leaves the bag. Off, or without TalmeVik UI: the ravens on the shoulders stay in the bag with the worn frame.").Value;
            // Clamped to 16–40 pixels. A stored 28 is rewritten to 30.
            Float("5. Raven items", "TalmeVik UI shoulder cell size", 30f, 28f,
                "Size of those cells in pixels (TalmeVik UI's cell is 64).", v => TalmeVikShoulders.Size = Mathf.Clamp(v, 16f, 40f));
            Float("5. Raven items", "TalmeVik UI shoulder cell out", -10f, 2f,
                "How far the centre of each cell lies past the head cell's side, pixels (negative: inside it).", v => TalmeVikShoulders.OutX = Mathf.Clamp(v, -30f, 30f));
            Float("5. Raven items", "TalmeVik UI shoulder cell down", 2f, 4f,
                "How far the centre lies below the head cell's bottom edge, pixels (negative: above it).", v => TalmeVikShoulders.DownY = Mathf.Clamp(v, -30f, 30f));
            WeakPassive.Enabled = Config.Bind("5. Raven items", "Small passives", true,
                "Munin's anger and Hugin's light step: small passives every awake raven has from the first level of trust.").Value;
            Float("5. Raven items", "Small passives cost", 10f, "Strength a small passive takes when it starts.", v => WeakPassive.Cost = v);
            Float("5. Raven items", "Small passives cooldown minutes", 30f, "How often a small passive can start at most.",
                v => WeakPassive.CooldownMinutes = v);
            Float("5. Raven items", "Small passives minutes", 5f, "How long a small passive lasts.", v => WeakPassive.Seconds = v * 60f);
            Float("5. Raven items", "Munin anger damage percent", 10f, "How much more damage you deal while Munin is angry.",
                v => WeakPassive.AngerPercent = v);
            Float("5. Raven items", "Hugin light step stamina percent", 10f, "How much faster stamina comes back during Hugin's light step.",
                v => WeakPassive.StepPercent = v);
            RavenAbilities.WeakUnlock = Config.Bind("5. Raven items", "Small passives from trust level", 2,
                "Hugin's light step and Munin's anger work from this level of trust on.").Value;
            var strongOpen = Config.Bind("5. Raven items", "Strong passives from trust level", 4,
                "Hugin's last chance and Munin's blood fury work from this level of trust on.");
            // A stored 3 is rewritten to 4 before it reaches RavenAbilities.
            if (strongOpen.Value == 3) strongOpen.Value = 4;
            RavenAbilities.StrongUnlock = strongOpen.Value;
            BloodFury.Enabled = Config.Bind("5. Raven items", "Munin blood fury", true,
                "Munin's passive: when your health falls low, for a while you hit harder and faster.").Value;
            Float("5. Raven items", "Munin blood fury cost", 50f, 40f, "Strength the blood fury takes; with less it does not start.",
                v => BloodFury.Cost = v);
            Float("5. Raven items", "Munin blood fury cooldown minutes at first level", 30f,
                "How long before it can start again, at the trust level it opens.", v => BloodFury.CooldownMinutes = v);
            Float("5. Raven items", "Munin blood fury cooldown minutes at top level", 10f,
                "And at the top level; the levels between in equal steps.", v => BloodFury.CooldownMinutesTop = v);
            Float("5. Raven items", "Munin blood fury seconds", 15f, "How long it lasts.", v => BloodFury.Seconds = v);
            // Clamped to 1–99 percent, then kept as a share: 30 gives 0.3, and 0 gives 0.01.
            Float("5. Raven items", "Munin blood fury health percent", 30f,
                "It starts when your health falls below this share.", v => BloodFury.Threshold = Mathf.Clamp(v, 1f, 99f) / 100f);
            Float("5. Raven items", "Munin blood fury damage percent", 30f, "How much more damage you deal.", v => BloodFury.DamagePercent = v);
            Float("5. Raven items", "Munin blood fury attack speed percent", 20f,
                "How much faster you attack (multiplies with Fury).", v => BloodFury.SpeedPercent = v);
            Loyal.Enabled = Config.Bind("5. Raven items", "Ravens stay after death", true,
                "Hugin's «Вірність» and Munin's «Впертість»: when you die, each raven on your shoulder may stay there instead of going into the grave.").Value;
            Float("5. Raven items", "Munin death strength minutes", 10f,
                "Your death gives Munin strength at most once in this many minutes (0: every death).",
                v => Power.DeathGainMinutes = Mathf.Max(0f, v));
            Float("5. Raven items", "Ravens stay after death chance", 30f, "The chance (%) for each raven, rolled on its own.",
                v => Loyal.Chance = Mathf.Clamp01(v / 100f));
            // The bound value is clamped to trust levels 1–7 and read once.
            Loyal.UnlockLevel = Mathf.Clamp(Config.Bind("5. Raven items", "Ravens stay after death from trust level", 3,
                "That passive works from this level of trust on.").Value, 1, 7);
            LastChance.Enabled = Config.Bind("5. Raven items", "Hugin last chance", true,
                "Hugin's passive: a blow that would kill you leaves you 1 health and a moment when nothing hurts you.").Value;
            Float("5. Raven items", "Hugin last chance cost", 50f, "Strength the last chance takes; with less it does not save you.",
                v => LastChance.Cost = v);
            Float("5. Raven items", "Hugin last chance cooldown minutes", 10f,
                "How long before Hugin can save you again.", v => LastChance.CooldownMinutes = v);
            Float("5. Raven items", "Hugin last chance safe seconds", 2f,
                "How long nothing hurts you after the save.", v => LastChance.SafeSeconds = v);
            Float("5. Raven items", "Hugin light cost", 20f, "Strength Hugin's light takes.", v => Power.LightCost = v);
            Float("5. Raven items", "Hugin light cooldown seconds", 300f,
                "Pause between two lights, counted from the start.", v => RavenSkills.LightCooldown = v);
            Float("5. Raven items", "Hugin light seconds", 300f,
                "How long the wisp shines over your head.", v => RavenLight.Seconds = v);
            // Percent against a torch, with a floor of 10: 125 gives 1.25, and 5 gives 0.1.
            Float("5. Raven items", "Hugin light radius percent", 125f,
                "How far the light reaches, against a torch (100 = as a torch). Takes effect on the next light.",
                v => RavenLight.RangeMultiplier = Mathf.Max(10f, v) / 100f);
            Float("5. Raven items", "Hugin light talk chance", 50f,
                "The chance (%) Hugin says something when you light the wisp.",
                v => RavenSkills.LightTalkChance = Mathf.Clamp01(v / 100f));
            RavenLight.GameSounds = Config.Bind("5. Raven items", "Hugin light game sounds", true,
                "The sounds the wisp brings from the game (the torch's and the Wisplight ball's own). "
                + "Off: the wisp is silent. Takes effect on the next light.").Value;
            Float("5. Raven items", "Hugin light sound volume", 70f,
                "How loud the wisp's sounds are (switch-on, hum, and the switch-on backwards when it goes out), against the Wisplight's own (100). Takes effect on the next light.",
                v => RavenLight.SoundVolume = Mathf.Clamp(v, 0f, 200f) / 100f);
            Float("5. Raven items", "Hugin light follow lag seconds", 0.6f,
                "How slowly the wisp catches up with its spot over your head when you move off (0: fixed to it, as before).",
                v => WispLife.FollowLag = Mathf.Clamp(v, 0f, 3f));
            Float("5. Raven items", "Hugin light runes per second", 1.2f,
                "How many runes drift off the wisp each second (0: none). Takes effect on the next light.",
                v => RavenLight.RunesPerSecond = Mathf.Clamp(v, 0f, 10f));
            Float("5. Raven items", "Hugin leap cost", 50f, 30f, "Strength Hugin's leap takes.", v => Power.LeapCost = v);
            Float("5. Raven items", "Hugin leap cooldown minutes at level 1", 30f,
                "Pause between two leaps at trust level 1, counted from the start.", v => RavenSkills.LeapCooldown = v * 60f);
            Float("5. Raven items", "Hugin leap cooldown minutes at top level", 24f,
                "And at the top level; the levels between in equal steps.", v => RavenSkills.LeapCooldownTop = v * 60f);
            Float("5. Raven items", "Hugin leap seconds at level 1", 7.5f, 5f,
                "How long every jump from the ground goes high and falls do not hurt, at trust level 1. "
                + "Runs out in the air: the landing hurts as usual.", v => Leap.Seconds = v);
            Float("5. Raven items", "Hugin leap seconds at top level", 30f, 20f,
                "And at the top level (the leap opens at level 4: 19, 23, 26, 30 s by default).", v => Leap.SecondsTop = v);
            Float("5. Raven items", "Hugin shadow cost", 60f, "Strength Hugin's shadow takes.", v => Power.ShadowCost = v);
            Float("5. Raven items", "Hugin shadow cooldown minutes at level 1", 40f,
                "Pause between two shadows at trust level 1, counted from the start.", v => RavenSkills.ShadowCooldown = v * 60f);
            Float("5. Raven items", "Hugin shadow cooldown minutes at top level", 20f,
                "And at the top level; the levels between in equal steps.", v => RavenSkills.ShadowCooldownTop = v * 60f);
            Float("5. Raven items", "Hugin shadow seconds at level 1", 10f,
                "How long monsters and other players do not see you, at trust level 1. A swing, a shot or a cast ends it sooner.",
                v => Shadow.Seconds = v);
            Float("5. Raven items", "Hugin shadow seconds at top level", 20f, "And at the top level.", v => Shadow.SecondsTop = v);
            Float("5. Raven items", "Hugin dome cost", 60f, "Strength Hugin's dome («Під крилом») takes.", v => Power.DomeCost = v);
            Float("5. Raven items", "Hugin dome cooldown minutes at level 1", 10f,
                "Pause between two domes at the trust level it opens on, counted from the start.", v => RavenSkills.DomeCooldown = v * 60f);
            Float("5. Raven items", "Hugin dome cooldown minutes at top level", 7f,
                "And at the top level; the levels between in equal steps.", v => RavenSkills.DomeCooldownTop = v * 60f);
            Float("5. Raven items", "Hugin dome seconds at level 1", 60f,
                "How long the dome stands at the lowest trust level.", v => Dome.Seconds = v);
            Float("5. Raven items", "Hugin dome seconds at top level", 90f, "And at the top level.", v => Dome.SecondsTop = v);
            Float("5. Raven items", "Hugin dome radius", 6f, "Meters from the centre to the edge of the dome.",
                v => Dome.Radius = Mathf.Clamp(v, 2f, 20f));
            Float("5. Raven items", "Hugin dome boss range", 60f,
                "The dome will not open this close to a living boss.", v => Dome.BossRange = v);
            Dome.UnlockLevel = Mathf.Clamp(Config.Bind("5. Raven items", "Hugin dome trust level", 3,
                "The trust level Hugin's dome opens on.").Value, 1, 7);
            // The id:level string is read once and passed whole to RavenAbilities.SetLevels.
            RavenAbilities.SetLevels(Config.Bind("5. Raven items", "Gift unlock levels", "",
                "Trust levels the gifts open on, to change the built-in ones: id:level, comma-separated (thought, scout, hstrike, light, leap, shadow, hflight; "
                + "mthought, mstrike, scream, wings, heal, fury, mberserk). Empty: as built in "
                + "(Hugin 1 thought, scout, beak; 2 light; 3 dome; 4 leap; 5 shadow; 6 flight. "
                + "Munin 1 thought, claws; 2 scream; 3 wings; 4 heal; 5 fury; 6 the beast).").Value);
            Float("5. Raven items", "Flight wing beat speed", 1f,
                "How fast the game's flying clip plays when a raven flies (the dome, a strike): 1 = as the game has it.", v => ShoulderLife.FlyClipSpeed = Mathf.Clamp(v, 0.2f, 3f));
            // A null value becomes an empty clip name.
            ShoulderLife.FlyClipName = Config.Bind("5. Raven items", "Flight clip", "HuginFlyAway", "The raven's animation clip used in flight, by name (the log lists them: \"Raven animation clips\"). The game's raven has no looping flight, so the middle of its fly-away clip is played round and round.").Value ?? "";
            ShoulderLife.HoverVanilla = Config.Bind("5. Raven items", "Hover uses game flight", true,
                "While you dance or lie down the ravens hang in the air above the shoulder: with the game's own wing beats (and no preening up there). Off: the mod's own beats.").Value;
            // Clamped to 0–150 percent and stored as a share: 85 gives 0.85.
            Float("5. Raven items", "Flight level percent", 85f, "The game's fly-away clip holds the raven nose-up; this much of that is taken out in flight (100 = flat, 0 = as the clip has it).",
                v => ShoulderLife.FlyLevel = Mathf.Clamp(v, 0f, 150f) / 100f);
            ShoulderLife.FlyAuto = Config.Bind("5. Raven items", "Flight loop auto", true,
                "Find whole wing beats in the flight clip by itself and loop them (the percents below are used only when this is off or nothing is found).").Value;
            // From and To are each clamped to 0–1 on their own: 25 gives 0.25 and 80 gives 0.8.
            Float("5. Raven items", "Flight clip from percent", 25f, "Where in that clip the loop starts (percent of its length).",
                v => ShoulderLife.FlyFrom = Mathf.Clamp(v, 0f, 100f) / 100f);
            Float("5. Raven items", "Flight clip to percent", 80f, "And where it ends; the part between plays round and round.",
                v => ShoulderLife.FlyTo = Mathf.Clamp(v, 0f, 100f) / 100f);
            Float("5. Raven items", "Hugin strike cost", 25f, "Strength «Удар в очі» takes.", v => Strike.HuginCost = v);
            Float("5. Raven items", "Strike flight speed", 12f, "Meters a second a raven flies to its target (a real raven: 12-14).",
                v => Strike.Speed = Mathf.Clamp(v, 3f, 60f));
            Float("5. Raven items", "Strike return speed", 10f, "Meters a second on the way back to the shoulder.",
                v => Strike.ReturnSpeed = Mathf.Clamp(v, 3f, 60f));
            Float("5. Raven items", "Strike series pause seconds", 0.45f, "Between two blows of a series on the same target: up, and dive again.",
                v => Strike.SeriesGap = Mathf.Clamp(v, 0.1f, 3f));
            Float("5. Raven items", "Munin strike reach meters", 8f, "How far from the first target Munin goes on to two more.",
                v => Strike.MuninReach = Mathf.Clamp(v, 1f, 30f));
            Float("5. Raven items", "Munin strike cost", 35f, "Strength «Кігті» takes.", v => Strike.MuninCost = v);
            Float("5. Raven items", "Hugin strike cooldown seconds", 45f, "Pause between two strikes of Hugin (trust shortens it, as for other gifts).", v => Strike.HuginCooldown = v);
            Float("5. Raven items", "Munin strike cooldown seconds", 60f, "Pause between two strikes of Munin.", v => Strike.MuninCooldown = v);
            Float("5. Raven items", "Strike range at training level 1", 30f, "Meters the raven flies to a target at the first training level.",
                v => Strike.Range = Mathf.Clamp(v, 5f, 200f));
            Float("5. Raven items", "Strike range at training level 20", 100f, "And at the top training level; the levels between in equal steps.",
                v => Strike.RangeTop = Mathf.Clamp(v, 5f, 200f));
            Float("5. Raven items", "Strike boss cap percent Hugin", 3f, "One flight of Hugin takes at most this share of a boss's health.",
                v => Strike.BossCapHugin = Mathf.Clamp(v, 0f, 100f) / 100f);
            Float("5. Raven items", "Strike boss cap percent Munin", 5f, "One flight of Munin takes at most this share of a boss's health.",
                v => Strike.BossCapMunin = Mathf.Clamp(v, 0f, 100f) / 100f);
            Float("5. Raven items", "Strike training bonus percent per level", 3f, "Each training level above the first adds this to the blow.",
                v => Strike.TrainPct = v);
            Float("5. Raven items", "Strike trust bonus percent per level", 5f, "Each trust level above the first adds this to the blow.",
                v => Strike.TrustPct = v);
            Float("5. Raven items", "Strike fed bonus percent", 20f, "A raven fed lately strikes this much harder.",
                v => Strike.FedPct = v);
            Float("5. Raven items", "Strike fed minutes", 10f, "How long after feeding the bonus lasts.",
                v => Strike.FedMinutes = v);
            Float("5. Raven items", "Strike crit bonus percent", 10f, "Points of crit chance added to the training's own.",
                v => Strike.CritBonus = v);
            Float("5. Raven items", "Strike crit percent per trust level", 5f, "Points of crit chance for each trust level above the first.",
                v => Strike.CritPerTrust = v);
            Float("5. Raven items", "Hugin shadow strike multiplier", 3f,
                "The first hit from the shadow deals this many times the damage (Path of Valheiman's sneak attack passives add on top).",
                v => Shadow.StrikeMultiplier = Mathf.Max(1f, v));
            Shadow.Stun = Config.Bind("5. Raven items", "Hugin shadow strike staggers", true,
                "The first hit from the shadow also staggers the enemy.").Value;
            Float("5. Raven items", "Hugin shadow self opacity percent", 80f, 60f,
                "How solid you see your own dark shape in the shadow (others do not see you at all). 100 = not see-through.",
                v => Shadow.SelfOpacity = Mathf.Clamp(v, 5f, 100f) / 100f);
            Shadow.FoolsBosses = Config.Bind("5. Raven items", "Hugin shadow fools bosses", false,
                "Bosses do not see you in the shadow either (and take the strike).").Value;
            Float("5. Raven items", "Hugin leap height", 12.5f, 25f, "Meters a jump throws you up.", v => Leap.Height = v);
            Float("5. Raven items", "Hugin leap forward meters", 30f,
                "Jumping on the run: about how far ahead you land (an arc up and forward). Standing still you go straight up. 0 = always straight up.", v => Leap.Forward = v);
            string wispColor = Config.Bind("5. Raven items", "Hugin light wisp color", "#FFEDB3",
                "Color of the wisp over your head, as #RRGGBB (the Wisplight's own is blue, about #6EC8FF). Takes effect on the next light.").Value;
            if (ColorUtility.TryParseHtmlString(wispColor, out var wc)) RavenLight.WispColor = wc;

            // Read once and clamped to 0–1.
            RavenLight.WispOpacity = Mathf.Clamp01(Config.Bind("5. Raven items", "Hugin light wisp opacity", 0.7f,
                "How solid the wisp looks: 1 = as the Wisplight, 0.7 = 30% see-through, 0 = invisible (the light stays). Takes effect on the next light.").Value);

            Float("5. Raven items", "Munin wings cost", 30f, "Strength Munin's wings take.", v => Power.WingsCost = v);
            Float("5. Raven items", "Munin wings cooldown minutes at level 1", 20f, "Pause between two wings at trust level 1.",
                v => RavenSkills.WingsCooldown = v * 60f);
            Float("5. Raven items", "Munin wings cooldown minutes at top level", 10f, "And at the top level.",
                v => RavenSkills.WingsCooldownTop = v * 60f);
            Float("5. Raven items", "Munin wings seconds at level 1", 20f, "How long you run faster at trust level 1.", v => Wings.Seconds = v);
            Float("5. Raven items", "Munin wings seconds at top level", 40f, "And at the top level.", v => Wings.SecondsTop = v);
            Float("5. Raven items", "Munin wings speed percent", 50f, "How much faster you move.", v => Wings.SpeedPercent = v);
            Float("5. Raven items", "Munin wings run stamina percent", 30f,
                "How much less stamina running costs while the wings carry you.", v => Wings.RunStaminaPercent = v);
            Float("5. Raven items", "Munin heal cost", 40f, "Strength Munin's healing takes.", v => Power.HealCost = v);
            Float("5. Raven items", "Munin heal cooldown minutes at level 1", 30f, "Pause between two healings at trust level 1.",
                v => RavenSkills.HealCooldown = v * 60f);
            Float("5. Raven items", "Munin heal cooldown minutes at top level", 10f, "And at the top level.",
                v => RavenSkills.HealCooldownTop = v * 60f);
            Float("5. Raven items", "Munin heal seconds", 10f,
                "How long the healing takes to bring you to full health, like a mead.", v => RavenHeal.Seconds = v);

            Shoulder.HuginBone = Config.Bind("5. Raven items", "Hugin bone", "RightShoulder",
                "The character bone Hugin sits on.").Value;
            Shoulder.MuninBone = Config.Bind("5. Raven items", "Munin bone", "LeftShoulder",
                "The character bone Munin sits on.").Value;
            _shoulderScale = Config.Bind("5. Raven items", "Shoulder scale", 0.3f,
                "Size of the ravens on the shoulders, against the real Hugin (1 = full size). "
                + "Easiest to pick in game: raven shoulder <size> [x y z [rx ry rz]].");
            // Index 0, 1 and 2 hold X, Y and Z; SaveShoulder writes back by the same index.
            _shoulderOff = new[]
            {
                Config.Bind("5. Raven items", "Shoulder offset X", 0.14f, "Meters sideways from the shoulder bone, outwards (Hugin to the right, Munin to the left)."),
                Config.Bind("5. Raven items", "Shoulder offset Y", 0.05f, "Meters up from the shoulder bone."),
                Config.Bind("5. Raven items", "Shoulder offset Z", 0f, "Meters forward from the shoulder bone."),
            };
            _shoulderRot = new[]
            {
                Config.Bind("5. Raven items", "Shoulder rotation X", 0f, "Degrees, if the ravens sit crooked."),
                Config.Bind("5. Raven items", "Shoulder rotation Y", 180f, "Degrees (180: the raven model faces forward)."),
                Config.Bind("5. Raven items", "Shoulder rotation Z", 0f, "Degrees."),
            };
            _huginTilt = Config.Bind("5. Raven items", "Hugin tilt", 0f,
                "Degrees Hugin leans sideways, away from the head (negative: towards it). "
                + "Easiest to pick in game: raven tilt <munin> [hugin].");
            _muninTilt = Config.Bind("5. Raven items", "Munin tilt", 0f,
                "Degrees Munin leans sideways, away from the head (negative: towards it).");
            // Tilt entries have no change handler, so only start-up and SaveTilt move these values
            // into Shoulder.
            Shoulder.HuginTilt = _huginTilt.Value;
            Shoulder.MuninTilt = _muninTilt.Value;
            LandPanel.Saved = Config.Bind("5. Raven items", "Landing tuning v2", "",
                "Written by the test window's «Анімації» tab (console: raven test, button «Зберегти»). Empty: as built in.");
            // The saved landing string is unpacked once at start. An empty string means the
            // built-in values.
            LandPanel.Unpack(LandPanel.Saved.Value);
            WingKeys.Load();
            RavenMotor.Load();
            PerchTurn.Load();
            Outing.On = Config.Bind("5. Raven items", "Raven outings", true,
                "«Адаптивні ворони»: now and then a raven leaves the shoulder to stretch its wings (flies along behind "
                + "you or circles above), then comes back. Never underground, under a roof or in a fight.").Value;
            Float("5. Raven items", "Raven outings check from minutes", 20f,
                "The animation director looks whether the ravens may stretch their wings once in a random while between this...",
                v => AnimDirector.OutingMinMinutes = Mathf.Clamp(v, 1f, 240f));
            Float("5. Raven items", "Raven outings check to minutes", 30f,
                "...and this many minutes; then a coin toss (see the chance) decides.",
                v => AnimDirector.OutingMaxMinutes = Mathf.Clamp(v, 1f, 240f));
            Float("5. Raven items", "Raven outings chance percent", 50f,
                "The chance an outing begins at each such look. With both ravens on the shoulders, half the time both go, circling opposite ways.",
                v => AnimDirector.OutingChance = Mathf.Clamp01(v / 100f));
            Float("5. Raven items", "Shoulder arrival delay seconds", 10f, 8f,
                "After you enter the world (or come back from death) the ravens fly to your shoulders only this many "
                + "seconds after the world around you has loaded (a loading screen or teleport holds the count), so "
                + "the game and other mods are done first. Their gifts open once each has landed.",
                v => Shoulder.ArriveDelay = Mathf.Clamp(v, 0f, 60f));
            Shoulder.SetHoverEmotes(Config.Bind("5. Raven items", "Hover during emotes",
                "dance,relax,rest",
                "Emotes during which the ravens leave the shoulder and hover above it, beating their wings, then sit back down. "
                + "Comma-separated: wave, sit, challenge, cheer, nonono, thumbsup, point, blowkiss, bow, cower, cry, despair, flex, comehere, headbang, kneel, "
                + "laugh, roar, shrug, dance, relax, toast, rest, vibe, loveyou, count.").Value);
            EyeGlow.SetList(Config.Bind("5. Raven items", "Eye glow by trust level", "5, 30, 30, 47.5, 65, 82.5, 100, 130",
                "How brightly the shoulder ravens' eyes glow, in percent of the game's own: for a raven not yet woken, then for trust level 1, 2 ... 7. "
                + "Comma-separated; a level past the list takes the last value. "
                + "Try live: raven eyes <percent>.").Value);
            Outfits.VanillaOnly = Config.Bind("5. Raven items", "Outfits only from the game", true,
                "The book's outfit page offers only the game's own head pieces and necklaces; off: those added by other mods too.").Value;
            Float("5. Raven items", "Book of ravens size percent", 90f,
                "How big the Book of ravens window is, against the game's own interface scale. It shrinks by itself when it would not fit the screen.",
                v => RavenBook.SizePct = Mathf.Clamp(v, 40f, 200f));
            Outfits.TuningWanted = Config.Bind("5. Raven items", "Outfits all for tuning", false,
                "For server admins only: on, the outfit page opens every piece that can sit on a raven, also those not yet tuned, "
                + "with the fitting buttons; off: only the finished pieces, opened by trust.").Value;
            // Shoulder placement is pushed to Shoulder only after all its entries are bound, so
            // the scale and both vectors come from one set of values.
            Shoulder.Scale = _shoulderScale.Value;
            Shoulder.Offset = new Vector3(_shoulderOff[0].Value, _shoulderOff[1].Value, _shoulderOff[2].Value);
            Shoulder.Rotation = new Vector3(_shoulderRot[0].Value, _shoulderRot[1].Value, _shoulderRot[2].Value);
            // The Hugin item description is built once, from the values bound above. With a light
            // radius of 1.25 and 300 s it reads "25%" and "5" minutes, and later setting changes
            // do not rebuild it.
            RavenItem.HuginDescription = "Ворон думки. Правий клік у сумці — і він сяде тобі на праве плече "
                + "(пояс лишається вільним). Має один випадковий бонус і один мінус.\n\n"
                + "Дари — у круговому меню (<color=orange>G</color> → Ворони):\n"
                + "• Думка Хугіна: коментар про твої останні хвилини.\n"
                + "• Розвідка: відкриває мапу довкола й позначає ворогів.\n"
                + "• Світло Хугіна: над головою світляк, що світить на " + Mathf.RoundToInt(RavenLight.RangeMultiplier * 100f - 100f) + "% ширше за смолоскип, "
                + Mathf.RoundToInt(RavenLight.Seconds / 60f) + " хв.\n"
                + "• Останній шанс (пасивний ефект): смертельний удар лишає тобі 1 здоров'я, і "
                + Mathf.RoundToInt(LastChance.SafeSeconds) + " с ніщо не ранить. −" + Mathf.RoundToInt(LastChance.Cost)
                + " сили, раз на " + Mathf.RoundToInt(LastChance.CooldownMinutes) + " хв.\n"
                + "• Злет Хугіна: підкидає на " + Mathf.RoundToInt(Leap.Height) + " м угору; "
                + Mathf.RoundToInt(Leap.Seconds) + " с кожен стрибок такий, а падіння не шкодить.";
            // The Munin description uses the fury multiplier as a percent: 1.35 is shown as 35%.
            RavenItem.MuninDescription = "Ворон пам'яті. Правий клік у сумці — і він сяде тобі на ліве плече "
                + "(пояс лишається вільним). Має один випадковий бонус і один мінус.\n\n"
                + "Дари — у круговому меню (<color=orange>G</color> → Ворони):\n"
                + "• Крик: вороги поруч втрачають рівновагу.\n"
                + "• Лють: удари, натяг лука й перезарядка арбалета на "
                + Mathf.RoundToInt((Fury.Multiplier - 1f) * 100f) + "% швидші протягом " + Mathf.RoundToInt(Fury.Seconds) + " с.\n"
                + "• Попутний вітер: +" + Mathf.RoundToInt(Wings.SpeedPercent) + "% до швидкості руху на " + Mathf.RoundToInt(Wings.Seconds) + " с.\n"
                + "• Зцілення Муніна: як випита медовуха, за " + Mathf.RoundToInt(RavenHeal.Seconds)
                + " с відновлює здоров'я до повного, не більше.";
        }

        void BindTrust()
        {
            // Trust.Heads, still holding its built-in value at this point, serves as the default.
            var headsEntry = Config.Bind("7. Trust", "Ritual heads", Trust.Heads,
                "What each ritual at the Sacrificial stones asks for: the first wakes a raven just bought, "
                + "each next one raises its level. TrophyName:count, comma-separated; the number of entries is the top level.");
            // If the stored text matches either of the two listed strings exactly, it is rewritten
            // to the built-in list. Any other text is kept.
            if (headsEntry.Value == "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3"
                || headsEntry.Value == "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3")
                headsEntry.Value = Trust.Heads;
            Trust.Heads = headsEntry.Value;
            Trust.HuginFoods = Config.Bind("7. Trust", "Hugin foods", Trust.HuginFoods,
                "What Hugin eats (once a game day) and the trust it gives: ItemName:points, comma-separated. Anything else he refuses.").Value;
            Trust.MuninFoods = Config.Bind("7. Trust", "Munin foods", Trust.MuninFoods,
                "What Munin eats and the trust it gives.").Value;
            Float("7. Trust", "Strength at level 1", 100f,
                "A raven's most strength at the first level of trust.", v => Trust.MinStrength = v);
            Float("7. Trust", "Strength at the top level", 300f,
                "And at the last; the levels between share the difference equally.", v => Trust.MaxStrength = v);
            // A floor of 1 point per level: 0 gives 1.
            Float("7. Trust", "Points per level", 100f,
                "Trust from level 1 to 2; every next level takes this much more.",
                v => Trust.PerLevelPoints = Mathf.Max(1f, v));
            Float("7. Trust", "Deeds: own side share", 0.5f,
                "Of what a deed gives in strength, this share comes as trust to the raven of that side (Hugin: peace, Munin: fight).",
                v => Trust.DeedOwnShare = v);
            Float("7. Trust", "Deeds: other side share", 0.35f,
                "And this share to the other worn raven: both learn from both lives.",
                v => Trust.DeedOtherShare = v);
            Float("7. Trust", "Deeds: daily limit", 40f,
                "Most trust a raven gets from deeds in one game day.",
                v => Trust.DeedDailyCap = v);
            Float("7. Trust", "Trust per thought", 1f,
                "Trust the raven gets each time you ask its thought (a talk together). Counts toward the daily limit of deeds.",
                v => Trust.TalkTrust = v);
            Float("7. Trust", "Trust from thoughts: daily limit", 10f,
                "Most trust a raven gets from thoughts in one game day.", v => Trust.TalkDailyCap = v);
            Float("7. Trust", "Lost on death", 20f,
                "Points both worn ravens lose when you die.", v => Trust.DeathLoss = v);
            // Percent becomes a share: 30 gives 0.3. A stored 5 is rewritten to 30.
            Float("7. Trust", "Lost when taken off percent", 30f, 5f,
                "Share of the current level's bar lost when you take the raven off the shoulder.",
                v => Trust.TakeOffLoss = v / 100f);
            Float("7. Trust", "Lost per hungry day", 10f, 5f,
                "Points a worn raven loses for each day without food (the first day is free).",
                v => Trust.HungryLossPerDay = v);
            Float("7. Trust", "Starving strike damage cut percent", 50f,
                "From the second day without food the raven droops on the shoulder and its strike (Удар в очі / Кігті) does this much less damage. Other gifts are not touched.",
                v => Trust.StarveStrikePct = Mathf.Clamp(v, 0f, 100f));
            Float("7. Trust", "Starving peck minutes", 30f,
                "A starving raven pecks you this often (never when your health is this low or lower).",
                v => Trust.StarvePeckMinutes = Mathf.Max(1f, v));
            Float("7. Trust", "Starving peck damage", 10f,
                "Health a starving raven's peck takes.",
                v => Trust.StarvePeckDamage = Mathf.Max(0f, v));
            Float("7. Trust", "Shy raven check minutes", 10f,
                "At trust levels 1 and 2 the raven may fly off: this often it decides.",
                v => Trust.WanderCheckMinutes = Mathf.Max(1f, v));
            // WanderChance index 0 is trust level 1 and index 1 is level 2. The minimum and
            // maximum away times below use the same indexing.
            Float("7. Trust", "Shy raven chance percent at level 1", 45f,
                "Chance a level 1 raven flies off at each check.",
                v => Trust.WanderChance[0] = Mathf.Clamp01(v / 100f));
            Float("7. Trust", "Shy raven chance percent at level 2", 15f,
                "Chance a level 2 raven flies off at each check (0: it stays).",
                v => Trust.WanderChance[1] = Mathf.Clamp01(v / 100f));
            Float("7. Trust", "Shy raven away minutes min", 3f, "Shortest time a level 1 raven stays away.",
                v => Trust.WanderMinMinutes[0] = v);
            Float("7. Trust", "Shy raven away minutes max", 6f, "Longest time a level 1 raven stays away.",
                v => Trust.WanderMaxMinutes[0] = v);
            Float("7. Trust", "Shy raven away minutes min at level 2", 2f, "Shortest time a level 2 raven stays away.",
                v => Trust.WanderMinMinutes[1] = v);
            Float("7. Trust", "Shy raven away minutes max at level 2", 4f, "Longest time a level 2 raven stays away.",
                v => Trust.WanderMaxMinutes[1] = v);
            Float("7. Trust", "Waking away seconds", 60f, "After the waking ritual the raven flies to Odin for this long.",
                v => Trust.WakeAwaySeconds = v);
            Float("7. Trust", "Ritual away minutes", 30f,
                "After every later ritual the raven flies to Odin for this long and comes back grown.",
                v => Trust.RitualAwaySeconds = v * 60f);
            // Clamped to 10–100 percent and stored as a share. The shoulders are redrawn both at
            // start and on every change.
            Float("7. Trust", "Raven size at level 1 percent", 56f, 70f,
                "How big a raven of trust level 1 (or asleep) sits on the shoulder, against the top level; "
                + "it grows by the same step at every level.",
                v => { Shoulder.SmallestShare = Mathf.Clamp(v, 10f, 100f) / 100f; Shoulder.Redraw(); });
            Float("7. Trust", "Stranger peck minutes", 1f, 5f,
                "A raven worn by someone other than whoever woke it pecks them this often.",
                v => Trust.PeckMinutes = v);
            Float("7. Trust", "Stranger peck damage", 10f, "How much health a peck takes (never when the wearer has this much or less).",
                v => Trust.PeckDamage = v);
            Guide.Enabled = Config.Bind("7. Trust", "Guide raven", true,
                "A crimson raven, the Guide, comes to explain the raven items: after buying, after waking, when outfits open. Each once per character, once talked to (E).").Value;
            // Minutes become seconds with a one-minute floor: 12 gives 720, and 0 gives 60.
            Guide.RetrySeconds = Mathf.Max(1f,
                Config.Bind("7. Trust", "Guide repeat minutes", 12f,
                    "If you do not talk to the Guide, he comes again after this many minutes.").Value) * 60f;
            Float("7. Trust", "Ritual range", 25f, "Meters from the Sacrificial stones (where the boss trophies are left) the ritual works.",
                v => Trust.RitualRange = v);
        }

        /// <summary>
        /// Shoulder gets the tilt at once. The config is written only once the entries are bound,
        /// so a call before BindRavenItem has run still updates Shoulder.
        /// </summary>
        internal void SaveTilt(float hugin, float munin)
        {
            Shoulder.HuginTilt = hugin;
            Shoulder.MuninTilt = munin;
            if (_huginTilt == null) return;
            _huginTilt.Value = hugin;
            _muninTilt.Value = munin;
        }

        /// <summary>
        /// Same order as SaveTilt. The scale entry and both arrays are bound together, so checking
        /// the scale entry for null covers all three.
        /// </summary>
        internal void SaveShoulder(float scale, Vector3 off, Vector3 rot)
        {
            Shoulder.Scale = scale;
            Shoulder.Offset = off;
            Shoulder.Rotation = rot;
            if (_shoulderScale == null) return;
            _shoulderScale.Value = scale;
            _shoulderOff[0].Value = off.x;
            _shoulderOff[1].Value = off.y;
            _shoulderOff[2].Value = off.z;
            _shoulderRot[0].Value = rot.x;
            _shoulderRot[1].Value = rot.y;
            _shoulderRot[2].Value = rot.z;
        }

        /// <summary>
        /// Binds an entry, rewrites a stored oldDef to def (compared with Mathf.Approximately),
        /// applies the value once, then again on each change. With def 60 and oldDef 70, a stored
        /// 70 gives 60 and a stored 65 stays 65.
        /// </summary>
        void Float(string sec, string key, float def, float oldDef, string desc, Action<float> set)
        {
            var e = Config.Bind(sec, key, def, desc);
            if (Mathf.Approximately(e.Value, oldDef)) e.Value = def;
            set(e.Value);
            e.SettingChanged += (_, __) => set(e.Value);
        }
        /// <summary>
        /// Same as the overload above without the old-default rewrite. The lambda captures the
        /// entry, so each change pushes its newest value.
        /// </summary>
        void Float(string sec, string key, float def, string desc, Action<float> set)
        {
            var e = Config.Bind(sec, key, def, desc);
            set(e.Value);
            e.SettingChanged += (_, __) => set(e.Value);
        }

        /// <summary>
        /// Composes a thought for one raven, looking back over the reactive window in seconds.
        /// After each success the tag goes on that raven's list, which keeps only its three newest
        /// entries: with a, b, c present, a new d leaves b, c, d.
        /// </summary>
        internal string ComposeThought(Player p, bool munin)
        {
            var list = _thoughtTopics[munin ? 1 : 0];
            try
            {
                var r = Composer.ComposeThought(_phraseDir, p, munin, list, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
                if (r != null)
                {
                    list.Add(r.Tag);
                    while (list.Count > 3) list.RemoveAt(0);
                    return r.Title;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(RavenName(munin) + "'s thought failed: " + e.Message);
            }
            // Reached when the composer returns null or throws: the player's name followed by a
            // random title phrase for that raven.
            return p.GetPlayerName() + ", " + Phrases.Pick(_phraseDir, munin, true);
        }

        internal string ComposeMemory(Player p, bool munin)
        {
            // Returns null on any failure, so callers must handle a missing memory.
            try { return Composer.ComposeMemory(_phraseDir, p, munin); }
            catch (Exception e) { Logger.LogWarning(RavenName(munin) + "'s memory failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Percent chance, 0–100, that Munin makes a planned visit instead of Hugin.
        /// </summary>
        internal int MuninChance { get { return _muninChance.Value; } }

        /// <summary>
        /// The folder of the editable phrase files, for callers that compose their own lines.
        /// </summary>
        internal string PhraseDir { get { return _phraseDir; } }

        internal string ComposeTagged(Player p, bool munin, string tag)
        {
            // Like ComposeMemory, returns null on failure and logs the tag it tried.
            try { return Composer.ComposeTag(_phraseDir, p, munin, tag); }
            catch (Exception e) { Logger.LogWarning("Raven line [" + tag + "] failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Reads BepInEx's non-public orphaned-entries dictionary through Traverse and removes two
        /// old shared-raven keys. The single | makes both removals run, and the file is saved only
        /// when at least one key was there.
        /// </summary>
        private void DropOldSharedKeys()
        {
            try
            {
                var orphans = Traverse.Create(Config).Property("OrphanedEntries")
                    .GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphans == null) return;
                bool changed =
                    orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens")) |
                    orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens map pin"));
                if (changed) Config.Save();
            }
            catch (Exception e) { Logger.LogWarning("Could not drop the old shared ravens setting: " + e.Message); }
        }

        /// <summary>
        /// Copies the old config file only when no file exists under the new name, then reloads so
        /// the binds read its values. The old phrase folder is moved only when the new one is
        /// missing. A failure is logged and Awake goes on.
        /// </summary>
        private void Migrate()
        {
            try
            {
                string oldFile = Path.Combine(Paths.ConfigPath, "valsarel.weldavex.cfg");
                if (File.Exists(oldFile) && !File.Exists(Config.ConfigFilePath))
                {
                    File.Copy(oldFile, Config.ConfigFilePath);
                    Config.Reload();
                }
                string oldDir = Path.Combine(Paths.ConfigPath, "WeldaVex");
                string newDir = Path.Combine(Paths.ConfigPath, Name);
                if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
                    Directory.Move(oldDir, newDir);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not move the old WeldaVex settings: " + e.Message);
            }
        }

        /// <summary>
        /// Diary entries are kept for the longer of the two look-backs plus one minute. With 10 and
        /// 20 minutes this gives max(600, 1200) + 60 = 1260 s.
        /// </summary>
        void UpdateKeep()
        {
            Diary.KeepSeconds = Mathf.Max(Diary.WindowSeconds, Mathf.Max(1f, _reactiveLookBack.Value) * 60f) + 60f;
        }

        /// <summary>
        /// Drops every posted text and all quick-raven, skill, diary, mute, shared, group and
        /// admin-window state, so nothing pending carries over to a new session.
        /// </summary>
        internal void ResetSession()
        {
            RemoveOurTexts();
            _quipEndsAt = 0f;
            _quipRaven = null;
            RavenSkills.Reset();
            Diary.Reset();
            Mute.ResetClient();
            Shared.Reset();
            Group.ResetClient();
            _windowOpen = false;
            _status = "";
            _targetUid = 0;
            _targetName = "";
        }

        internal void Log(string message)
        {
            Logger.LogInfo(message);
        }

        internal static bool IsLocalAdmin()
        {
            return ZNet.instance != null && (ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer);
        }

        /// <summary>
        /// Calls the four-argument Quip with no preferred tag, so an admin's quick raven ignores
        /// _askedTag.
        /// </summary>
        internal string AdminQuick(bool munin)
        {
            Quip(munin, Mathf.Max(1f, _reactiveLookBack.Value) * 60f, null, null);
            return (munin ? "Мунін" : "Хугін") + " (швидкий) летить до тебе.";
        }

        /// <summary>
        /// True while a text waits for its raven or a quick raven is still speaking.
        /// </summary>
        internal bool RavenBusy
        {
            get { return _pendingKey != null || _quipEndsAt > 0f; }
        }

        internal string AdminVisit(bool munin)
        {
            // Empty title and text let Visit compose Hugin's lines or pick random phrases.
            Visit(munin, "", "", null);
            return (munin ? "Мунін" : "Хугін") + " (звичайний) летить до тебе.";
        }

        internal string AdminDiary()
        {
            Player p = Player.m_localPlayer;
            // Composes a quick remark for the local player only to show it. Unlike Quip, it leaves
            // the diary events in place.
            var r = Composer.ComposeQuip(_phraseDir, p, false, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            Diary.Summary s = Diary.Summarize(Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            return "Щоденник: " + s.Ticks + " замірів, смертей " + s.N(Ev.Death) + ", вбивств " + s.N(Ev.Kill)
                + ", будівництва " + s.N(Ev.Build) + ", афк " + s.N(Ev.Afk)
                + ".\nХугін сказав би: " + (r != null ? "[" + r.Tag + "] " + r.Title : "нічого");
        }

        /// <summary>
        /// Records that a raven appeared for the pending text. The flag is read only when a visit
        /// expires in Tick.
        /// </summary>
        internal static void MarkSpawned()
        {
            if (Instance != null && Instance._pendingKey != null) Instance._pendingSpawned = true;
        }

        /// <summary>
        /// Does nothing until the routed RPC instance exists, so it must be called again once
        /// networking is up, before any of these RPCs can arrive.
        /// </summary>
        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcVisit, OnVisit);
            ZRoutedRpc.instance.Register<ZPackage>(RpcReply, OnReply);
            ZRoutedRpc.instance.Register<ZPackage>(RpcKill, OnKill);
            Mute.Register();
            Shared.Register();
            Group.Register();
            Commands.Register();
            RavenSkills.Register();
        }

        /// <summary>
        /// Runs only on the server. The package holds the target uid, the Munin flag, title, text
        /// and an optional quick flag, which is read only when bytes remain, so an older package
        /// counts as a normal visit. The sender must be an admin and the target must not be muted;
        /// the uid is left out of the forwarded package.
        /// </summary>
        static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long targetUid = pkg.ReadLong();
            bool munin = pkg.ReadBool();
            string title = pkg.ReadString();
            string text = pkg.ReadString();
            bool quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Instance.Logger.LogInfo("Raven request from " + sender + " to " + targetUid + (quick ? " (quick)" : ""));
            if (!IsAdminSender(sender))
            {
                Reply(sender, "Сервер відмовив: тебе немає в adminlist.txt.");
                return;
            }
            if (Mute.IsMutedUid(targetUid))
            {
                Reply(sender, "Цьому гравцю ворони вимкнені (галочка «без воронів»).");
                return;
            }
            var send = new ZPackage();
            send.Write(munin);
            send.Write(title ?? "");
            send.Write(text ?? "");
            send.Write(quick);
            ZRoutedRpc.instance.InvokeRoutedRPC(targetUid, RpcVisit, send);
            Reply(sender, (munin ? "Мунін" : "Хугін") + (quick ? " (швидкий)" : "") + " вирушив.");
        }

        /// <summary>
        /// A sender with this machine's own session id, the host sending to itself, is accepted at
        /// once. Any other sender needs a known peer with a socket whose host name the game lists
        /// as admin.
        /// </summary>
        internal static bool IsAdminSender(long sender)
        {
            if (sender == ZDOMan.GetSessionID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        internal static void ReplyTo(long to, string message)
        {
            Reply(to, message);
        }

        /// <summary>
        /// On the server this is its own session id, on a client the server peer's uid, and 0 when
        /// neither is known.
        /// </summary>
        internal static long ServerPeerId()
        {
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : 0;
        }

        static void Reply(long to, string message)
        {
            var pkg = new ZPackage();
            pkg.Write(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, pkg);
        }

        /// <summary>
        /// Accepts a visit only from the server or from this machine itself. Players who muted
        /// ravens drop it silently. The layout matches the package OnRequest forwards, with the
        /// same optional quick flag.
        /// </summary>
        static void OnVisit(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null || Instance == null) return;
            if (sender != ServerPeerId() && sender != ZDOMan.GetSessionID())
            {
                Instance.Logger.LogWarning("Raven visit ignored: not from the server (" + sender + ")");
                return;
            }
            if (Mute.SelfMuted) return;
            bool munin = pkg.ReadBool();
            string title = pkg.ReadString();
            string text = pkg.ReadString();
            bool quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Instance.Logger.LogInfo("Raven visit from server: " + (munin ? "Munin" : "Hugin") + (quick ? " (quick)" : ""));
            // A quick raven uses the title as its whole line, and the text is not used. A normal
            // visit gets both.
            if (quick) Instance.Quip(munin, Mathf.Max(1f, Instance._reactiveLookBack.Value) * 60f, title, null);
            else Instance.Visit(munin, title, text);
        }

        /// <summary>
        /// A kill with no killer uid (0) is not sent. The stars field is read as optional by
        /// OnKill.
        /// </summary>
        internal static void SendKill(long killerUid, string token, int boss, int stars)
        {
            if (ZRoutedRpc.instance == null || killerUid == 0) return;
            var pkg = new ZPackage();
            pkg.Write(token ?? "");
            pkg.Write(boss);
            pkg.Write(stars);
            ZRoutedRpc.instance.InvokeRoutedRPC(killerUid, RpcKill, pkg);
        }

        /// <summary>
        /// Stars default to 0 when the package lacks them. The kill is written to the diary and
        /// credited to raven strength.
        /// </summary>
        static void OnKill(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null) return;
            string token = pkg.ReadString();
            int boss = pkg.ReadInt();
            int stars = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            Diary.Killed(null, token);
            Diary.Add(Ev.Kill, token, boss);
            Power.OnKill(boss, stars);
        }

        static void OnReply(long sender, ZPackage pkg)
        {
            if (Instance == null) return;
            // The text is shown under the admin window's buttons.
            Instance._status = pkg.ReadString();
        }

        void Update()
        {
            RavenMsg.Tick();
            // The admin key closes an open window. It opens the window only for an admin, and then
            // clears the old status and asks for the current mute list.
            if (_adminKey.Value.IsDown() && Player.m_localPlayer != null && ZNet.instance != null)
            {
                if (_windowOpen)
                    _windowOpen = false;
                else if (ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer)
                {
                    _windowOpen = true;
                    _status = "";
                    Mute.RequestList();
                }
                else if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Панель воронів — лише для адміна сервера");
            }
            if (_windowOpen && Input.GetKeyDown(KeyCode.Escape))
                _windowOpen = false;

            if (Shared.Enabled) Shared.Update();

            // Any held key or open inventory, map, store or menu marks the player as active in the
            // diary.
            if (Input.anyKey || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible())
                Diary.MarkActive();

            // A landed quick raven is finished when its time runs out or its object is gone;
            // Unity's == treats a destroyed raven as null. Until then its bubble is refreshed
            // about every 0.3 s.
            if (_quipEndsAt > 0f && (Time.time >= _quipEndsAt || _quipRaven == null))
                QuipDone();
            else if (_quipEndsAt > 0f && Time.time >= _nextQuipCheck)
            {
                _nextQuipCheck = Time.time + 0.3f;
                KeepQuipText();
            }
            if (RavenItem.Enabled)
            {
                long t0 = Perf.On ? Perf.Now : 0;
                RavenSkills.Update(this);
                if (Perf.On) Perf.Add(t0);
                Perf.Tick();
            }
            // _nextTick is set before Tick runs, so a failing Tick is retried after 5 s while its
            // warning is logged at most once per 300 s.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 5f;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                if (Time.time - _lastTickError > 300f)
                {
                    _lastTickError = Time.time;
                    Logger.LogWarning("Raven tick failed: " + e);
                }
            }
        }

        /// <summary>
        /// The slow loop, every 5 s: expire an unanswered raven, let the Guide run, act on a group
        /// answer, offer a new reactive event to the group, then check the planned visit. Each step
        /// can end the tick early.
        /// </summary>
        void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null || EnvMan.instance == null) return;
            Diary.Sample(p);
            if (!Mute.HelloSent && ZRoutedRpc.instance != null) Mute.SendHello();
            if (_pendingKey != null && Shared.Enabled) TellRavenAlive();

            if (_pendingKey != null)
            {
                // A quick raven that has not landed is dropped after 180 s. Otherwise the limit is
                // the unanswered minutes in seconds: 5 gives 300.
                float leaveAfter = IsQuip(_pendingKey) && _quipEndsAt <= 0f
                    ? QuipLandSeconds
                    : _unansweredMinutes.Value * 60f;
                if (Time.time - _pendingSince > leaveAfter)
                {
                    // Read before RemoveOurTexts, which clears both flags. A scheduled visit whose
                    // raven never appeared is planned again 0.25–0.5 of a game day later: with a
                    // 1800 s day, 450 to 900 s ahead.
                    bool usedUp = _pendingScheduled && !_pendingSpawned;
                    RemoveOurTexts();
                    if (usedUp && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
                    {
                        double next = ZNet.instance.GetTimeSeconds()
                            + UnityEngine.Random.Range(0.25f, 0.5f) * (double)EnvMan.instance.m_dayLengthSec;
                        p.m_customData[NextVisitKey] = next.ToString("R",
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            // While the Guide takes this tick, no visits or reactions happen.
            if (Guide.Tick(this, p)) return;
            if (!_visitsEnabled.Value || p.IsDead() || Mute.SelfMuted) return;

            // A group answer resets the reactive clock and re-rolls the calm pause. With the flag
            // true and nothing pending, one raven reacts to _askedTag; otherwise the events are
            // dropped.
            if (Group.Decided(out bool others))
            {
                _lastReactive = Time.time;
                _quietCooldown = -1f;
                if (others && _pendingKey == null)
                {
                    bool munin = UnityEngine.Random.Range(0, 100) < _reactiveMuninChance.Value;
                    // The rolled raven is swapped for the other one when it is worn but out. If
                    // both are out there is no reaction, yet _lastVisit still moves, so the
                    // minimum gap applies.
                    if (WornButOut(p, munin))
                    {
                        if (WornButOut(p, !munin))
                        {
                            base.Logger.LogInfo("Both ravens are out: no reaction to " + _askedTag);
                            Diary.ClearEvents();
                            _lastVisit = Time.time;
                            return;
                        }
                        munin = !munin;
                    }
                    base.Logger.LogInfo((munin ? "Munin" : "Hugin") + " reacts to: " + _askedTag);
                    float window = Mathf.Max(1f, _reactiveLookBack.Value) * 60f;
                    // A raven on the shoulder speaks from there. Otherwise a quick raven flies in
                    // with a remark that prefers _askedTag.
                    if (OnShoulder(p, munin)) FromShoulder(p, munin, window, _askedTag);
                    else Quip(munin, window);
                    Director.Spoke(Director.Voice.Event, QuipSeconds);
                    _lastVisit = Time.time;
                    return;
                }
                else
                {
                    base.Logger.LogInfo("Hugin skips (group already visited): " + _askedTag);
                    Diary.ClearEvents();
                }
            }

            string tag;
            // An event is offered to the group only when no answer is awaited, reactive ravens are
            // on, nothing is pending, the cooldowns allow, the director allows, and the composer
            // finds an event old and important enough.
            if (!Group.Waiting && _reactiveEnabled.Value && _pendingKey == null
                && ReactiveReady(Mathf.Max(1f, _reactiveLookBack.Value) * 60f) && DirectorAllows()
                && Composer.ReactiveCandidate(Mathf.Max(1f, _reactiveLookBack.Value) * 60f,
                    _reactiveMinScore.Value, Mathf.Max(0f, _reactiveDelay.Value), out tag))
            {
                _askedTag = tag;
                Group.Ask(p.transform.position);
            }

            // Real-time gap since any raven. It blocks only the planned visit below; reactive
            // ravens have their own cooldowns.
            bool gapOk = Time.time - _lastVisit >= Mathf.Max(0f, _minGapMinutes.Value) * 60f;
            ZNet zn = ZNet.instance;
            EnvMan env = EnvMan.instance;
            double now = zn.GetTimeSeconds();
            double day = env.m_dayLengthSec;
            if (day <= 0) return;

            double planned;
            string got;
            bool has = p.m_customData.TryGetValue(NextVisitKey, out got) && double.TryParse(got, NumberStyles.Float, CultureInfo.InvariantCulture, out planned);

            // With no stamp, or one that does not parse, the tick only plans the next visit, so
            // the first visit comes a full interval later.
            if (!has) { ScheduleNext(p, now, day); return; }

            // Parsed again because `planned` from the TryParse above is not definitely assigned to
            // the compiler. `has` already proves the string parses.
            planned = double.Parse(got, NumberStyles.Float, CultureInfo.InvariantCulture);
            // A visit planned much too far ahead (the world clock went back) is planned again.
            if (planned - now > Math.Max(_maxDays.Value, 1f) * day * 1.5) { ScheduleNext(p, now, day); return; }
            // The planned visit waits for its time, for nothing pending, for the minimum gap and
            // for no open group question.
            if (now < planned || _pendingKey != null || !gapOk || Group.Waiting) return;

            bool useMunin = UnityEngine.Random.Range(0, 100) < _muninChance.Value;
            // The next visit is planned before this one starts, so a visit that fails still moves
            // the schedule.
            _lastVisit = Time.time;
            ScheduleNext(p, now, day);
            if (OnShoulder(p, useMunin))
            {
                // A raven on the shoulder speaks at once and posts no pending text.
                FromShoulder(p, useMunin, _composeWindow > 0f ? _composeWindow : Diary.WindowSeconds, null);
                return;
            }
            Visit(useMunin, "", "");
            // Set after Visit, because Visit clears the flag when it posts.
            _pendingScheduled = true;
        }

        /// <summary>
        /// Whether a moment may be said now, as one raven's line or as a talk of both.
        /// </summary>
        internal static bool MomentMay(Player p)
        {
            Plugin o = Instance;
            // A moment is refused while another raven is pending or a group answer is
            // awaited, so it never replaces a visit.
            if (o == null || p == null || p.IsDead() || Mute.SelfMuted || o._pendingKey != null || Group.Waiting) return false;
            // Both the visits switch and the reactive switch must be on.
            if (!o._visitsEnabled.Value || !o._reactiveEnabled.Value) return false;
            return true;
        }

        /// <summary>
        /// Says one line about a moment, using the same raven choice and fallback as a group
        /// reaction. Returns false when refused or when both ravens are out. A spoken line counts
        /// toward the director and toward the gap between visits.
        /// </summary>
        internal static bool MomentLine(string tag)
        {
            Plugin o = Instance;
            Player p = Player.m_localPlayer;
            if (!MomentMay(p)) return false;
            bool munin = UnityEngine.Random.Range(0, 100) < o._reactiveMuninChance.Value;
            if (WornButOut(p, munin))
            {
                if (WornButOut(p, !munin)) return false;
                munin = !munin;
            }
            float window = Mathf.Max(1f, o._reactiveLookBack.Value) * 60f;
            o.Logger.LogInfo(RavenName(munin) + " says a line about the moment: " + tag);
            if (o.OnShoulder(p, munin)) o.FromShoulder(p, munin, window, tag);
            else o.Quip(munin, window, null, tag);
            Director.Spoke(Director.Voice.Event, o.QuipSeconds);
            o._lastVisit = Time.time;
            return true;
        }

        static bool DirectorAllows()
        {
            return Director.May(Director.Voice.Event);
        }

        /// <summary>
        /// Both time-since values must pass the busy cooldown. The calm pause is then shortened
        /// toward it by the number of events. With busy 10, calm 30–40 (rolled 35, 2100 s) and busy
        /// events 4: intensity 2 gives 1/3, so Lerp(2100, 600, 1/3) = 1600 s; intensity 4 or more
        /// gives 600 s.
        /// </summary>
        bool ReactiveReady(float window)
        {
            float busy = Mathf.Max(1f, _busyCooldown.Value) * 60f;
            float sinceVisit = Time.time - _lastVisit;
            float sinceReactive = Time.time - _lastReactive;
            if (sinceVisit < busy || sinceReactive < busy) return false;
            if (_quietCooldown < 0f)
            {
                // Swapped or too small minimum and maximum still give lo ≤ hi, and lo is never
                // under the busy minutes: busy 10, minimum 30 and maximum 40 give a roll of 30–40
                // minutes.
                float lo = Mathf.Max(_busyCooldown.Value, Mathf.Min(_reactiveCooldown.Value, _reactiveCooldownMax.Value));
                float hi = Mathf.Max(lo, _reactiveCooldownMax.Value);
                _quietCooldown = UnityEngine.Random.Range(lo, hi) * 60f;
            }
            int intensity = Composer.Intensity(window);
            int needed = Mathf.Max(2, _busyEvents.Value);
            // An intensity of 0 or 1 keeps the full calm pause. needed is at least 2, so the
            // divisor is never zero.
            float frac = intensity <= 1 ? 0f : Mathf.Clamp01((intensity - 1f) / (needed - 1f));
            return sinceReactive >= Mathf.Lerp(_quietCooldown, busy, frac);
        }

        /// <summary>
        /// True only for a raven that is worn and cannot speak right now: away after a ritual or a
        /// wander, striking, for Hugin during a dome or a scouting flight, or with a model that is
        /// not on the shoulder. A raven that is not worn returns false, so it may fly in instead.
        /// </summary>
        static bool WornButOut(Player p, bool munin)
        {
            if (!RavenItem.Enabled || p == null) return false;
            RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData muninIt);
            ItemDrop.ItemData it = munin ? muninIt : hugin;
            if (it == null) return false;
            if (Trust.Away(it) || Strike.Busy(p, munin)) return true;
            if (!munin)
            {
                if (Dome.Mine() || RavenSkills.Scouting()) return true;
            }
            return Shoulder.ModelOf(p, munin) != null && !Shoulder.Present(p, munin);
        }

        /// <summary>
        /// True only for a worn raven that is not out, so such a raven speaks from the shoulder
        /// instead of flying in.
        /// </summary>
        bool OnShoulder(Player p, bool munin)
        {
            if (!RavenItem.Enabled || p == null) return false;
            RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData muninIt);
            ItemDrop.ItemData it = munin ? muninIt : hugin;
            return it != null && !WornButOut(p, munin);
        }

        // The raven is on the shoulder already: speak from there, no flight, no E.
        void FromShoulder(Player p, bool munin, float window, string preferTag)
        {
            string text = null;
            try
            {
                var r = Composer.ComposeShoulderQuip(_phraseDir, p, munin, preferTag, window);
                // The tag is stored so the next remark can be composed with it in mind.
                if (r != null) { text = r.Title; p.m_customData[LastTagKey] = r.Tag; }
            }
            catch (Exception e)
            {
                Logger.LogWarning(RavenName(munin) + " could not speak from the shoulder: " + e.Message);
            }
            // The diary events are cleared even when composing failed, so the same events are not
            // remarked on twice.
            Diary.ClearEvents();
            if (string.IsNullOrEmpty(text)) text = p.GetPlayerName() + ", " + Phrases.Pick(_phraseDir, munin, true);
            Logger.LogInfo(RavenName(munin) + " speaks from the shoulder instead of flying in.");
            RavenSkills.SayFromShoulder(p, munin, text);
        }

        /// <summary>
        /// Plans the next visit a random number of game days ahead. Swapped bounds still work, and
        /// the lower bound has a floor of 0.1 day. With 3 and 5 days and a 1800 s day, the stamp
        /// lands 5400 to 9000 s after now.
        /// </summary>
        void ScheduleNext(Player p, double now, double day)
        {
            float lo = Mathf.Max(0.1f, Mathf.Min(_minDays.Value, _maxDays.Value));
            float hi = Mathf.Max(lo, Mathf.Max(_minDays.Value, _maxDays.Value));
            double next = now + UnityEngine.Random.Range(lo, hi) * day;
            p.m_customData[NextVisitKey] = next.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The two-argument form prefers the tag the group was asked about.
        /// </summary>
        void Quip(bool munin, float window)
        {
            Quip(munin, window, null, _askedTag);
        }

        /// <summary>
        /// Posts a quick remark: with no given line it composes one from the diary, falls back to
        /// name plus phrase, clears our old texts and posts a title-only text under the raven's
        /// quick key. The raven then waits under _pendingKey until QuipLanded.
        /// </summary>
        void Quip(bool munin, float window, string line, string preferTag)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (string.IsNullOrEmpty(line))
            {
                p.m_customData.TryGetValue(LastTagKey, out string lastTag);
                try
                {
                    Composer.Remark r = Composer.ComposeQuip(_phraseDir, p, munin, preferTag, lastTag, window);
                    if (r != null) { line = r.Title; p.m_customData[LastTagKey] = r.Tag; }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Raven could not compose a quick remark: " + e.Message);
                }
                // Events are cleared only when this call composed the line; a line handed in by
                // the server leaves the diary as it is.
                Diary.ClearEvents();
            }
            _quipEndsAt = 0f;
            _quipRaven = null;
            if (string.IsNullOrEmpty(line)) line = p.GetPlayerName() + ", " + Phrases.Pick(_phraseDir, munin, true);
            // Clears any earlier text of ours together with the pending flags, so at most one text
            // of this plugin waits for a raven.
            RemoveOurTexts();
            string key = QuipPrefix + (munin ? "munin" : "hugin");
            var shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            if (shown != null) shown.Remove(key);
            Raven.AddTempText(key, Grammar.Fix(line), "", "", munin);
            _pendingKey = key;
            _pendingText = FindTemp(key);
            _pendingSince = Time.time;
        }

        internal static bool IsQuip(string key)
        {
            return key != null && key.StartsWith(QuipPrefix);
        }

        internal static bool IsPrivate(string key)
        {
            return key == "WeldaVex_guide";
        }

        /// <summary>
        /// Starts the speaking time when a quick raven lands; a second call during that time is
        /// ignored. The bubble lasts the longer of the talk seconds and the reading time of the
        /// text, and the same text goes to nearby players.
        /// </summary>
        internal void QuipLanded(Raven raven, Raven.RavenText text)
        {
            if (_quipEndsAt > 0f) return;
            float keep = Mathf.Max(QuipSeconds, RavenSpeech.ReadSeconds(text.m_topic));
            _quipEndsAt = Time.time + keep;
            _quipRaven = raven;
            _quipLine = text.m_topic;
            if (Chat.instance != null)
                Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f, keep,
                    RavenName(raven.m_isMunin), text.m_topic, true);
            Animator animator = RavenAnimator(raven);
            if (animator != null) animator.SetTrigger("talk");
            Shared.BroadcastSay(text);
        }

        internal static string RavenName(bool munin) { return munin ? "Мунін" : "Хугін"; }

        /// <summary>
        /// Shows the bubble again only when it is missing and the raven's head is in front of the
        /// camera, inside the screen and within 60 m. The bubble then lasts for the remaining time,
        /// at least 1 s.
        /// </summary>
        void KeepQuipText()
        {
            Raven raven = _quipRaven;
            Camera cam = Utils.GetMainCamera();
            if (raven == null || cam == null || Chat.instance == null || string.IsNullOrEmpty(_quipLine)) return;
            if (Style.HasNpcText(raven.gameObject)) return;
            Vector3 head = raven.transform.position + Vector3.up * raven.m_textOffset;
            Vector3 screen = cam.WorldToScreenPoint(head);
            if (screen.z <= 0f || screen.x < 0f || screen.y < 0f ||
                screen.x > Screen.width || screen.y > Screen.height) return;
            if (Vector3.Distance(cam.transform.position, head) > 60f) return;
            Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f,
                Mathf.Max(1f, _quipEndsAt - Time.time), RavenName(raven.m_isMunin), _quipLine, true);
        }

        /// <summary>
        /// Broadcasts once when any spawned raven in the scene is showing the pending text. Tick
        /// calls it every 5 s, so the scene scan is not per frame.
        /// </summary>
        static void TellRavenAlive()
        {
            foreach (Raven raven in FindObjectsByType<Raven>(FindObjectsSortMode.None))
            {
                if (raven == null || !IsPending(CurrentText(raven))
                    || !IsSpawned(raven)) continue;
                Shared.BroadcastAlive();
                break;
            }
        }

        internal static bool HoldsQuip(Raven raven)
        {
            return Instance != null && raven != null && raven == Instance._quipRaven
                && Instance._quipEndsAt > Time.time;
        }

        /// <summary>
        /// Holds a raven that shows the pending text, has not talked yet and is within its despawn
        /// distance of the local player.
        /// </summary>
        internal static bool HoldsVisit(Raven raven)
        {
            if (Instance == null || raven == null || Instance._pendingKey == null) return false;
            if (!IsPending(CurrentText(raven))) return false;
            if (RavenHasTalked != null && (bool)RavenHasTalked.GetValue(raven)) return false;
            Player p = Player.m_localPlayer;
            return p != null && Vector3.Distance(p.transform.position, raven.transform.position) < raven.m_despawnDistance;
        }

        /// <summary>
        /// The fields are cleared first. The raven is then marked as having talked, and all our
        /// texts are removed, which also ends the pending state.
        /// </summary>
        void QuipDone()
        {
            Raven raven = _quipRaven;
            _quipEndsAt = 0f;
            _quipRaven = null;
            _quipLine = null;
            if (raven != null) RavenHasTalked.SetValue(raven, true);
            RemoveOurTexts();
        }

        static Animator RavenAnimator(Raven r)
        {
            return RavenAnimatorField != null ? RavenAnimatorField.GetValue(r) as Animator : null;
        }

        /// <summary>
        /// Posts a normal visit, which waits for the player to talk. Only Hugin with no given text
        /// composes a remark; an "idle" remark is kept on a coin toss (Rng.Next(100) ≥ 50, half the
        /// time), otherwise random phrases fill in. The diary events are cleared whenever Hugin
        /// composes, even if the remark is not used.
        /// </summary>
        internal void Visit(bool munin, string title, string text, string who = null)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (!munin && string.IsNullOrEmpty(text))
            {
                p.m_customData.TryGetValue(LastTagKey, out string lastTag);
                Composer.Remark gen = null;
                try
                {
                    gen = Composer.Compose(_phraseDir, p, lastTag, _composeWindow > 0f ? _composeWindow : Diary.WindowSeconds);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Hugin could not compose a remark: " + e.Message);
                }
                if (gen != null)
                {
                    if (gen.Tag != "idle" || Rng.Next(100) >= 50)
                    {
                        text = gen.Text;
                        // A caller's title wins; the composed title is used only when none was
                        // given.
                        if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(gen.Title)) title = gen.Title;
                        p.m_customData[LastTagKey] = gen.Tag;
                    }
                }
                Diary.ClearEvents();
            }
            if (string.IsNullOrEmpty(title))
                title = Phrases.Pick(_phraseDir, munin, true);
            if (string.IsNullOrEmpty(text))
                text = Phrases.Pick(_phraseDir, munin, false);
            RemoveOurTexts();

            // who, when given, replaces the raven's name in the key.
            string key = KeyPrefix + (who ?? (munin ? "munin" : "hugin"));
            var shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            if (shown != null)
                shown.Remove(key);
            Raven.AddTempText(key, Grammar.Fix(title), Grammar.Fix(text), "", munin);
            _pendingKey = key;
            _pendingText = FindTemp(key);
            _pendingSince = Time.time;
            // Both flags start false; Tick sets _pendingScheduled after this call for planned
            // visits.
            _pendingScheduled = false;
            _pendingSpawned = false;
        }

        /// <summary>
        /// Takes the newest entry with the key. Returns null when the list cannot be read, and
        /// IsPending then compares keys.
        /// </summary>
        private static Raven.RavenText FindTemp(string key)
        {
            var list = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            if (list == null) return null;
            return list.FindLast(t => t.m_key == key);
        }

        /// <summary>
        /// Removes every text and shown-tutorial mark with our key prefix, then ends the pending
        /// state. Quip and Visit call it before posting, and QuipDone, Tick and ResetSession after.
        /// </summary>
        internal void RemoveOurTexts()
        {
            var list = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            if (list != null)
                list.RemoveAll(t => t.m_key != null && t.m_key.StartsWith(KeyPrefix));
            Player p = Player.m_localPlayer;
            var shown = p != null ? ShownTutorialsField.GetValue(p) as HashSet<string> : null;
            if (shown != null)
                shown.RemoveWhere(k => k.StartsWith(KeyPrefix));
            _pendingKey = null;
            _pendingText = null;
            _pendingScheduled = false;
            _pendingSpawned = false;
        }

        /// <summary>
        /// Admin window state. _targetUid 0 means no player is chosen, which disables the send
        /// button.
        /// </summary>
        bool _windowOpen;
        Rect _windowRect = new Rect(80f, 80f, 540f, 700f);
        Vector2 _playerScroll;
        long _targetUid;
        string _targetName = "";
        bool _sendMunin;
        bool _sendQuick;
        string _adminTitle = "";
        string _adminText = "";
        string _status = "";

        internal bool WindowOpen { get { return _windowOpen; } }
        /// <summary>
        /// Static view of the pending state for code without the instance.
        /// </summary>
        internal static bool Waiting { get { return Instance != null && Instance._pendingKey != null; } }

        /// <summary>
        /// With the posted text object known, only that exact object counts as pending; an
        /// identical copy with the same key does not.
        /// </summary>
        internal static bool IsPending(Raven.RavenText text)
        {
            if (Instance == null || text == null || Instance._pendingKey == null) return false;
            if (Instance._pendingText == null) return text.m_key == Instance._pendingKey;
            return text == Instance._pendingText;
        }

        string _preview = "";
        Vector2 _previewScroll;

        GUIStyle _windowStyle;
        Texture2D _windowBg;

        /// <summary>
        /// A one-pixel texture of one color. HideAndDontSave keeps it out of the hierarchy and out
        /// of scene saving and unloading.
        /// </summary>
        internal static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// The style and its background are built on first draw and again when the texture has been
        /// destroyed. The window keeps a 40 px margin in height and stays on screen: on a 600 px
        /// screen it is 560 px high.
        /// </summary>
        void OnGUI()
        {
            if (!_windowOpen) return;
            if (Player.m_localPlayer == null) { _windowOpen = false; return; }

            if (_windowStyle == null || _windowBg == null)
            {
                _windowStyle = new GUIStyle(GUI.skin.window);
                _windowBg = Solid(new Color(0.08f, 0.07f, 0.06f, 1f));
                _windowStyle.normal.background = _windowBg;
                _windowStyle.onNormal.background = _windowBg;
                _windowStyle.focused.background = _windowBg;
                _windowStyle.onFocused.background = _windowBg;
                _windowStyle.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _windowStyle.onNormal.textColor = _windowStyle.normal.textColor;
                _windowStyle.fontSize = 15;
                _windowStyle.padding = new RectOffset(12, 12, 28, 12);
            }
            _windowRect.height = Mathf.Min(700f, Screen.height - 40f);
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - 60f));
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // A fixed window id, so the window keeps its identity across frames.
            _windowRect = GUILayout.Window(0x48554749, _windowRect, DrawWindow, "Надіслати ворона", _windowStyle);
        }

        void DrawWindow(int id)
        {
            // The solid background is drawn over the whole window before any control.
            GUI.DrawTexture(new Rect(0, 0, _windowRect.width, _windowRect.height), _windowBg);
            GUILayout.Label("Кому:");
            _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUILayout.Height(150f));
            var list = ZNet.instance != null ? ZNet.instance.GetPlayerList()
                : new List<ZNet.PlayerInfo>();
            foreach (ZNet.PlayerInfo pl in list)
            {
                long uid = pl.m_characterID.UserID;
                // Entries without a user id are skipped, so every row can be targeted and muted.
                if (uid == 0) continue;
                bool selected = uid == _targetUid;
                bool muted = Mute.MutedOnline.Contains(uid);
                GUILayout.BeginHorizontal();
                bool m = GUILayout.Toggle(muted, " без воронів", GUILayout.Width(130f));
                // Changing the toggle sends the mute change through Mute. The checkbox is drawn
                // from the online mute list, not from a local copy.
                if (m != muted) Mute.Set(uid, m);
                // A toggle drawn as a button. Clicking the selected player again does nothing,
                // because `!selected` is false.
                if (GUILayout.Toggle(selected, " " + pl.m_name, "Button") && !selected)
                {
                    _targetUid = uid;
                    _targetName = pl.m_name;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // Two toggles used as radio buttons: the one on keeps setting the same value, and
            // clicking the one that is off switches the raven.
            if (GUILayout.Toggle(!_sendMunin, " Хугін", "Button")) _sendMunin = false;
            if (GUILayout.Toggle(_sendMunin, " Мунін", "Button")) _sendMunin = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Режим:", GUILayout.Width(55f));
            // The preview is cleared only on a real mode change, since a preview from the other
            // mode would not match.
            if (GUILayout.Toggle(!_sendQuick, " Звичайний (чекає на E)", "Button") && _sendQuick) { _sendQuick = false; _preview = ""; }
            if (GUILayout.Toggle(_sendQuick, " Швидкий (одразу каже фразу)", "Button") && !_sendQuick) { _sendQuick = true; _preview = ""; }
            GUILayout.EndHorizontal();
            // Quick mode sends a single line of up to 200 characters. Normal mode sends a title of
            // up to 120 and a text of up to 1000.
            if (_sendQuick)
            {
                GUILayout.Label("Фраза (порожньо — сам підбере з ніком гравця, про його останні хвилини):");
                _adminTitle = GUILayout.TextField(_adminTitle, 200);
            }
            else
            {
                GUILayout.Label(_sendMunin ? "Над головою (порожньо — випадкова фраза Муніна):" : "Над головою (порожньо — під подію або випадкова):");
                _adminTitle = GUILayout.TextField(_adminTitle, 120);
                GUILayout.Label(_sendMunin ? "Після розмови (порожньо — випадкова фраза Муніна):" : "Після розмови (порожньо — коментар про останні хвилини гравця):");
                _adminText = GUILayout.TextArea(_adminText, 1000, GUILayout.Height(120f));
            }
            GUILayout.BeginHorizontal();
            if (!_sendQuick && GUILayout.Button("Випадкові фрази"))
            {
                _adminTitle = Phrases.Pick(_phraseDir, _sendMunin, true);
                _adminText = Phrases.Pick(_phraseDir, _sendMunin, false);
            }
            if (GUILayout.Button("Очистити")) { _adminTitle = ""; _adminText = ""; _preview = ""; }
            GUILayout.EndHorizontal();
            if (_sendQuick && GUILayout.Button("Перевірити, що скаже " + (_sendMunin ? "Мунін" : "Хугін")
                + " (про тебе, нічого не надсилає)"))
            {
                Composer.Remark r = null;
                try { r = Composer.ComposeQuip(_phraseDir, Player.m_localPlayer, _sendMunin, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f); }
                catch (Exception e) { _preview = "Помилка: " + e.Message; }
                if (r != null) _preview = "[" + r.Tag + "]  " + r.Title;
            }
            if (!_sendQuick && !_sendMunin && GUILayout.Button("Перевірити, що скаже Хугін (про тебе, нічого не надсилає)"))
            {
                Composer.Remark r = null;
                // With no window argument, the composer's own default look-back is used.
                try { r = Composer.Compose(_phraseDir, Player.m_localPlayer, null); }
                catch (Exception e) { _preview = "Помилка: " + e.Message; }
                if (r != null) _preview = "[" + r.Tag + "]  " + (r.Title ?? "(загальний заголовок)") + "\n" + r.Text;
            }
            if (_sendQuick || !_sendMunin)
                if (!string.IsNullOrEmpty(_preview))
            {
                _previewScroll = GUILayout.BeginScrollView(_previewScroll, GUILayout.Height(80f));
                GUILayout.Label(_preview);
                GUILayout.EndScrollView();
            }
            // Sending needs a chosen player who is not muted. The button label says which
            // condition is missing.
            bool targetMuted = _targetUid != 0 && Mute.MutedOnline.Contains(_targetUid);
            GUI.enabled = _targetUid != 0 && !targetMuted;
            if (GUILayout.Button(_targetUid == 0 ? "Вибери гравця" : targetMuted ? _targetName + ": ворони вимкнені" : "Надіслати: " + _targetName, GUILayout.Height(32f)))
            {
                // Same field order that OnRequest reads. A quick send carries an empty text.
                var pkg = new ZPackage();
                pkg.Write(_targetUid);
                pkg.Write(_sendMunin);
                pkg.Write(_adminTitle ?? "");
                pkg.Write(_sendQuick ? "" : (_adminText ?? ""));
                pkg.Write(_sendQuick);
                // The status is set first: on the host the server's reply arrives during the call.
                _status = "Надсилаю…";
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcRequest, pkg);
            }
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(_status))
                GUILayout.Label(_status);
            if (GUILayout.Button("Закрити")) _windowOpen = false;
            // Called after all controls, so the buttons take clicks before the window is dragged.
            GUI.DragWindow();
        }
    }
}

/*
 * Adds extra raven visits to Valheim by reusing the game's tutorial ravens: each visit is a
 * temporary raven text added to Raven's static list under a key starting with KeyPrefix. Awake
 * binds the config, pushes the values into the static helpers (Diary, Group, Shared), moves older
 * settings and patches the assembly with Harmony. Update runs each frame for the admin window key
 * and the timing of quick remarks, and every 5 seconds it calls Tick. Tick expires unanswered
 * ravens, starts a reactive quick raven after the group decides, or sends a calendar visit whose
 * time is stored in the player's custom data. Only one raven text is pending at a time:
 * _pendingKey and _pendingText mark it, and RemoveOurTexts clears them before each new one. Admin
 * sends go over routed RPCs: the window asks the server, the server checks admin rights and mutes,
 * forwards the visit to the target and replies with a status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Registers the plugin with BepInEx; the same Guid is also the Harmony id in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "valsarel.ravenwatch";
        public const string Name = "RavenWatch";
        public const string Version = "1.1.8";

        /// <summary>
        /// Set in Awake so the static RPC handlers and the accessors below can reach the live
        /// plugin; most of them return early while it is null.
        /// </summary>
        internal static Plugin Instance;

        // 1. Visits
        private ConfigEntry<bool> _visitsEnabled;
        /// <summary>
        /// In-game days; ScheduleNext swaps min and max when they are entered the wrong way round.
        /// </summary>
        private ConfigEntry<float> _minDays;
        private ConfigEntry<float> _maxDays;
        /// <summary>
        /// A percent compared with Random.Range(0, 100): 30 lets the draws 0 to 29 pick Munin, 30
        /// of 100 outcomes.
        /// </summary>
        private ConfigEntry<int> _muninChance;
        /// <summary>
        /// Real minutes before Tick drops a pending visit that nobody answered.
        /// </summary>
        private ConfigEntry<float> _unansweredMinutes;
        private ConfigEntry<KeyboardShortcut> _adminKey;
        private ConfigEntry<float> _lookBackMinutes;

        // 3. Reactive Hugin
        private ConfigEntry<bool> _reactiveEnabled;
        /// <summary>
        /// Real minutes of diary history for reactive checks and quick remarks; also raises
        /// Diary.KeepSeconds through UpdateKeep.
        /// </summary>
        private ConfigEntry<float> _reactiveLookBack;
        /// <summary>
        /// Lower end of the calm pause in minutes; ReactiveReady rolls the pause between this and
        /// the max.
        /// </summary>
        private ConfigEntry<float> _reactiveCooldown;
        private ConfigEntry<float> _reactiveCooldownMax;
        /// <summary>
        /// The hard floor in minutes between any raven and the next quick raven, however busy
        /// things are.
        /// </summary>
        private ConfigEntry<float> _busyCooldown;
        /// <summary>
        /// Event count at which busyness reaches 1 and the pause shrinks to the busy floor.
        /// </summary>
        private ConfigEntry<int> _busyEvents;
        private ConfigEntry<int> _reactiveMinScore;
        /// <summary>
        /// Seconds an event must age before Composer.ReactiveCandidate may pick it.
        /// </summary>
        private ConfigEntry<float> _reactiveDelay;
        private ConfigEntry<int> _reactiveMuninChance;
        /// <summary>
        /// How long a landed quick raven keeps its words; the config handler keeps it at 3 seconds
        /// or more.
        /// </summary>
        private float QuipSeconds = 15f;
        /// <summary>
        /// The rolled calm pause in seconds; below zero means not yet rolled, so ReactiveReady
        /// draws a new one on its next call.
        /// </summary>
        private float _quietCooldown = -1f;
        /// <summary>
        /// Starts far in the past so the first elapsed-time checks of a session pass at once.
        /// </summary>
        private float _lastReactive = -99999f;
        private float _lastVisit = -99999f;
        /// <summary>
        /// Used only when positive; otherwise Diary.WindowSeconds is the look-back handed to the
        /// composer.
        /// </summary>
        private float _composeWindow = -1f;
        /// <summary>
        /// The quick line kept so KeepQuipText can show it again after the raven's text UI goes
        /// away.
        /// </summary>
        private string _quipLine;
        private float _nextQuipCheck;
        /// <summary>
        /// The exact RavenText object added for the pending raven; IsPending compares against it by
        /// reference.
        /// </summary>
        private Raven.RavenText _pendingText;
        /// <summary>
        /// Time when the landed quick raven's words end; zero means no quick raven is on screen.
        /// </summary>
        private float _quipEndsAt;
        private Raven _quipRaven;

        // 4. Shared ravens
        private ConfigEntry<bool> _sharedRavens;

        private ConfigEntry<float> _minGapMinutes;

        /// <summary>
        /// Tag from the reactive candidate, held while the group decides and then preferred by the
        /// quick remark.
        /// </summary>
        private string _askedTag;

        private string _phraseDir;
        private float _nextTick;
        /// <summary>
        /// Key of our raven text now in Raven's list; non-null blocks new visits and reactive asks
        /// until RemoveOurTexts clears it.
        /// </summary>
        private string _pendingKey;
        private float _pendingSince;
        /// <summary>
        /// True only for calendar visits, so a planned raven that never spawned gets a sooner
        /// retry.
        /// </summary>
        private bool _pendingScheduled;
        /// <summary>
        /// Set by MarkSpawned once the pending raven has appeared.
        /// </summary>
        private bool _pendingSpawned;
        /// <summary>
        /// Lets Update log a failing tick at most once every 300 seconds.
        /// </summary>
        private float _lastTickError = -99999f;
        private bool _windowOpen;
        /// <summary>
        /// Only x, y and width persist; OnGUI recomputes the height each frame from the screen
        /// size.
        /// </summary>
        private Rect _windowRect = new Rect(80f, 80f, 540f, 700f);
        private Vector2 _playerScroll;
        /// <summary>
        /// Zero means no player is selected; the send button stays disabled then.
        /// </summary>
        private long _targetUid;
        private string _targetName = "";
        private bool _sendMunin;
        private bool _sendQuick;
        private string _adminTitle = "";
        private string _adminText = "";
        /// <summary>
        /// Status line shown in the window, set by the server's reply or by a send.
        /// </summary>
        private string _status = "";
        private Vector2 _previewScroll;
        /// <summary>
        /// Text of the last preview; cleared when the mode changes.
        /// </summary>
        private string _preview = "";
        /// <summary>
        /// Built lazily in OnGUI, because GUI.skin can be read only inside OnGUI.
        /// </summary>
        private GUIStyle _windowStyle;
        private Texture2D _windowBg;
        /// <summary>
        /// Used for the coin flip that keeps or drops idle remarks in Visit.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// The player's set of tutorial keys already shown; removing our key lets the raven with
        /// that key come again.
        /// </summary>
        private static readonly FieldInfo ShownTutorialsField = AccessTools.Field(typeof(Player), "m_shownTutorials");
        /// <summary>
        /// A static field, so it is read with GetValue(null); the ravens pick their texts from this
        /// list.
        /// </summary>
        private static readonly FieldInfo TempTextsField = AccessTools.Field(typeof(Raven), "m_tempTexts");
        /// <summary>
        /// A compiled getter for the raven's current text, called for every raven on each tick by
        /// TellRavenAlive and by the hold checks.
        /// </summary>
        internal static readonly Func<Raven, Raven.RavenText> CurrentText = BuildCurrentTextGetter();
        private static readonly FieldInfo RavenHasTalked = AccessTools.Field(typeof(Raven), "m_hasTalked");
        private static readonly FieldInfo RavenAnimatorField = AccessTools.Field(typeof(Raven), "m_animator");
        /// <summary>
        /// Builds the lambda r =&gt; r.m_currentText from an expression tree and compiles it once.
        /// </summary>
        private static Func<Raven, Raven.RavenText> BuildCurrentTextGetter()
        {
            System.Linq.Expressions.ParameterExpression r = System.Linq.Expressions.Expression.Parameter(typeof(Raven), "r");
            FieldInfo field = AccessTools.Field(typeof(Raven), "m_currentText");
            return System.Linq.Expressions.Expression.Lambda<Func<Raven, Raven.RavenText>>(System.Linq.Expressions.Expression.Field(r, field), r).Compile();
        }
        internal static bool Exclamation = true;
        /// <summary>
        /// Delegates bound to the raven's private instance methods, with the raven passed as the
        /// first argument.
        /// </summary>
        internal static readonly Func<Raven, bool> IsSpawned = AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsSpawned"), null, true);
        internal static readonly Func<Raven, bool> IsFlying = AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsFlying"), null, true);

        /// <summary>
        /// Prefix of every key this plugin adds; QuipPrefix begins with it too, so RemoveOurTexts
        /// also removes quick texts.
        /// </summary>
        internal const string KeyPrefix = "WeldaVex_";
        internal const string QuipPrefix = "WeldaVex_quip_";
        /// <summary>
        /// Custom-data key holding the next visit as world time in seconds, written with the
        /// round-trip "R" format.
        /// </summary>
        private const string NextVisitKey = "WeldaVex.nextVisit";
        /// <summary>
        /// The four RPC names; sender and receiver have to register the same strings.
        /// </summary>
        private const string RpcRequest = "WeldaVex_Request";
        private const string RpcVisit = "WeldaVex_Visit";
        private const string RpcReply = "WeldaVex_Reply";
        private const string RpcKill = "WeldaVex_Kill";
        /// <summary>
        /// Custom-data key holding the tag of the last remark, handed to the composer as the
        /// previous tag.
        /// </summary>
        private const string LastTagKey = "WeldaVex.lastTag";
        /// <summary>
        /// A quick raven that has not landed within 180 seconds is dropped by Tick.
        /// </summary>
        private const float QuipLandSeconds = 180f;

        private void Awake()
        {
            // Migrate runs before the first Bind, so a copied old config file is reloaded before
            // any value is read.
            Instance = this;
            Migrate();

            _visitsEnabled = Config.Bind("1. Visits", "Enabled", true,
                "Hugin and Munin visit you now and then with a phrase.");
            _minDays = Config.Bind("1. Visits", "Min days between visits", 3f,
                "Fewest in-game days between two visits.");
            _maxDays = Config.Bind("1. Visits", "Max days between visits", 5f,
                "Most in-game days between two visits.");
            _muninChance = Config.Bind("1. Visits", "Munin chance percent", 30,
                new ConfigDescription("Chance that Munin comes instead of Hugin.",
                    new AcceptableValueRange<int>(0, 100)));
            _unansweredMinutes = Config.Bind("1. Visits", "Leaves after minutes", 5f,
                "If nobody talks to the raven, it gives up after this many real minutes.");
            if (Mathf.Approximately(_unansweredMinutes.Value, 10f))
                _unansweredMinutes.Value = 5f; // quietly adopt the shorter default after the version with 10
            _adminKey = Config.Bind("2. Admin", "Window key", new KeyboardShortcut(KeyCode.Insert),
                "Opens the admin window for sending a raven (admins only).");
            _lookBackMinutes = Config.Bind("1. Visits", "Hugin looks back minutes", 10f,
                "Hugin comments on what you did in this many real minutes before he lands.");
            // Minutes turned into seconds, at least one minute: 10 gives 600 seconds, 0 gives 60.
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
                new ConfigDescription("How many notable events (deaths, narrow escapes, a boss, a level, a new biome...) since the last quick raven count as a lot. Fewer events give a pause between the busy and the calm one.",
                    new AcceptableValueRange<int>(2, 20)));
            _reactiveMinScore = Config.Bind("3. Reactive Hugin", "Min importance", 60,
                new ConfigDescription("How notable an event must be: boss 100, several deaths 92, death 88, narrow escape 80, level 75, friendly fire 68, slaughter 65, prey escaped 62, fled 60, new biome 60. Fresher events count more.",
                    new AcceptableValueRange<int>(1, 100)));
            _reactiveDelay = Config.Bind("3. Reactive Hugin", "Delay seconds", 45f,
                "He comes only after the event is this old, so not in the middle of a fight.");
            ConfigEntry<float> quipSecs = Config.Bind("3. Reactive Hugin", "Talk seconds", 15f,
                "How long a quick raven's words stay over it before it flies off.");
            // Example: a setting of 1 second becomes 3, and 15 stays 15.
            QuipSeconds = Mathf.Max(3f, quipSecs.Value);
            quipSecs.SettingChanged += (o, e) => QuipSeconds = Mathf.Max(3f, quipSecs.Value);
            _reactiveMuninChance = Config.Bind("3. Reactive Hugin", "Munin chance percent", 30,
                new ConfigDescription("Chance that Munin comes instead of Hugin to comment on an event. Either way the raven says one line straight away and flies off.",
                    new AcceptableValueRange<int>(0, 100)));
            // Needs both look-back entries, so it comes after _reactiveLookBack is bound.
            UpdateKeep();

            _minGapMinutes = Config.Bind("1. Visits", "Min minutes between any visits", 15f,
                "No raven (planned or reactive) comes sooner than this many real minutes after the previous one.");
            ConfigEntry<int> groupMax = Config.Bind("3. Reactive Hugin", "Max per group", 2,
                new ConfigDescription("Server setting: at most this many players standing close together get a reactive Hugin within the group window (a party after the same fight).",
                    new AcceptableValueRange<int>(1, 10)));
            ConfigEntry<float> groupRadius = Config.Bind("3. Reactive Hugin", "Group radius meters", 50f,
                "Server setting: players within this distance count as one group.");
            ConfigEntry<float> groupWindow = Config.Bind("3. Reactive Hugin", "Group window minutes", 10f,
                "Server setting: how long a reactive visit counts toward the group limit.");
            // Group limits live in static fields; each SettingChanged handler below keeps them
            // current, the window again at one minute or more.
            Group.MaxPerGroup = groupMax.Value;
            Group.Radius = groupRadius.Value;
            Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;
            groupMax.SettingChanged += (o, e) => Group.MaxPerGroup = groupMax.Value;
            groupRadius.SettingChanged += (o, e) => Group.Radius = groupRadius.Value;
            groupWindow.SettingChanged += (o, e) => Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;

            _sharedRavens = Config.Bind("4. Shared ravens", "Enabled", true,
                "Players nearby see a copy of the raven that landed next to someone, with its words above it.");
            ConfigEntry<bool> excl = Config.Bind("1. Visits", "Exclamation mark", true,
                "Your own raven shows a ! above its head until you talk to it.");
            Exclamation = excl.Value;
            excl.SettingChanged += (o, e) => Exclamation = excl.Value;
            Shared.Enabled = _sharedRavens.Value;
            ConfigEntry<bool> sharedPin = Config.Bind("4. Shared ravens", "Map pin", true,
                "A temporary map mark shows where a raven landed by another player, until it flies off.");
            // Runs after the new shared entries are bound, so only the old definitions are still
            // orphans.
            DropOldSharedKeys();
            Shared.MapPin = sharedPin.Value;
            sharedPin.SettingChanged += (o, e) => Shared.MapPin = sharedPin.Value;
            // Switching shared ravens off also calls Shared.Reset right away.
            _sharedRavens.SettingChanged += (o, e) => { Shared.Enabled = _sharedRavens.Value; if (!Shared.Enabled) Shared.Reset(); };
            _lookBackMinutes.SettingChanged += (o, e) => { Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f; UpdateKeep(); };
            _reactiveLookBack.SettingChanged += (o, e) => UpdateKeep();

            // Phrase files sit in a folder named after the plugin under the BepInEx config path.
            _phraseDir = System.IO.Path.Combine(Paths.ConfigPath, Name);
            // File migration comes before the default files are written, so existing files are not
            // shadowed by fresh defaults.
            Grammar.MigrateFiles(_phraseDir);
            Phrases.EnsureDefaults(_phraseDir);
            Composer.EnsureDefaults(_phraseDir);

            // Patches every Harmony class in this assembly, after all config values are in place.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        // The old shared ravens settings under "4. Experimental" are dropped from the orphans,
        // so they leave the config file.
        private void DropOldSharedKeys()
        {
            // OrphanedEntries is read through Traverse as a Dictionary; the file is saved only
            // when one of the two old keys was really removed, and any error is only logged.
            try
            {
                Dictionary<ConfigDefinition, string> orphaned = Traverse.Create(Config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphaned == null) return;
                bool removed = orphaned.Remove(new ConfigDefinition("4. Experimental", "Shared ravens"));
                removed |= orphaned.Remove(new ConfigDefinition("4. Experimental", "Shared ravens map pin"));
                if (removed) Config.Save();
            }
            catch (Exception e) { Logger.LogWarning("Could not drop the old shared ravens setting: " + e.Message); }
        }

        /// <summary>
        /// Copies the old config only when the new file does not exist yet, then reloads so the
        /// bindings read the copied values.
        /// </summary>
        private void Migrate()
        {
            try
            {
                string oldCfg = System.IO.Path.Combine(Paths.ConfigPath, "valsarel.weldavex.cfg");
                if (System.IO.File.Exists(oldCfg) && !System.IO.File.Exists(Config.ConfigFilePath))
                {
                    System.IO.File.Copy(oldCfg, Config.ConfigFilePath);
                    Config.Reload();
                }
                string oldDir = System.IO.Path.Combine(Paths.ConfigPath, "WeldaVex");
                string newDir = System.IO.Path.Combine(Paths.ConfigPath, Name);
                // The phrase folder moves only when the new folder is absent, so an existing
                // folder is never replaced.
                if (System.IO.Directory.Exists(oldDir) && !System.IO.Directory.Exists(newDir))
                    System.IO.Directory.Move(oldDir, newDir);
            }
            catch (Exception e) { Logger.LogWarning("Could not move the old WeldaVex settings: " + e.Message); }
        }

        // A summary must see the reactive window too.
        private void UpdateKeep()
        {
            // Example: look back 10 min gives 600 s and reactive 20 min gives 1200 s, so the diary
            // keeps 1200 + 60 = 1260 s.
            Diary.KeepSeconds = Mathf.Max(Diary.WindowSeconds, Mathf.Max(1f, _reactiveLookBack.Value) * 60f) + 60f;
        }

        internal void ResetSession()
        {
            // Runs first because it also clears the pending key and text.
            RemoveOurTexts();
            _quipEndsAt = 0f; _quipRaven = null;
            Diary.Reset();
            Mute.ResetClient();
            Shared.Reset();
            Group.ResetClient();
            _windowOpen = false;
            _status = "";
            _targetUid = 0; _targetName = "";
        }

        internal void Log(string message) { Logger.LogInfo(message); }

        internal static bool IsLocalAdmin()
        {
            // Host or listed admin, or a player the server marked as admin through Mute.
            return ZNet.instance != null && (ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer);
        }

        internal string AdminQuick(bool munin)
        {
            // Null line and null tag, so the quick remark is composed from the local diary.
            Quip(munin, Mathf.Max(1f, _reactiveLookBack.Value) * 60f, null, null);
            return (munin ? "Мунін" : "Хугін") + " (швидкий) летить до тебе.";
        }

        internal string AdminVisit(bool munin)
        {
            // Empty title and text let Hugin compose his remark; Munin gets random phrases.
            Visit(munin, "", "");
            return (munin ? "Мунін" : "Хугін") + " (звичайний) летить до тебе.";
        }

        internal string AdminDiary()
        {
            Player p = Player.m_localPlayer;
            // Builds a report of diary counts and the remark Hugin would choose, without adding
            // any raven text.
            Composer.Remark r = Composer.ComposeQuip(_phraseDir, p, false, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            Diary.Summary d = Diary.Summarize(Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            return "Щоденник: " + d.Ticks + " замірів, смертей " + d.N(Ev.Death) + ", вбивств " + d.N(Ev.Kill) + ", будівництва " + d.N(Ev.Build) + ", афк " + d.N(Ev.Afk) + ".\nХугін сказав би: " + (r != null ? "[" + r.Tag + "] " + r.Title : "нічого");
        }

        /// <summary>
        /// Only counts while a raven text is pending.
        /// </summary>
        internal static void MarkSpawned() { if (Instance != null && Instance._pendingKey != null) Instance._pendingSpawned = true; }

        internal static void RegisterRpcs()
        {
            // Called when the routed RPC system exists; registers the four raven RPCs, then the
            // helpers' own.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcVisit, OnVisit);
            ZRoutedRpc.instance.Register<ZPackage>(RpcReply, OnReply);
            ZRoutedRpc.instance.Register<ZPackage>(RpcKill, OnKill);
            Mute.Register();
            Shared.Register();
            Group.Register();
            Commands.Register();
        }

        // Sent to the killer's own client, which credits the kill in its diary.
        internal static void SendKill(long killerUid, string token, int boss, int stars)
        {
            // Skipped with no RPC system or no killer id; token, boss and stars are written in the
            // order OnKill reads them.
            if (ZRoutedRpc.instance == null || killerUid == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(token ?? "");
            pkg.Write(boss);
            pkg.Write(stars);
            ZRoutedRpc.instance.InvokeRoutedRPC(killerUid, RpcKill, pkg);
        }

        private static void OnKill(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null) return;
            string token = pkg.ReadString();
            int boss = pkg.ReadInt();
            // A package without the third int still parses, because the position is checked first.
            if (pkg.GetPos() < pkg.Size()) pkg.ReadInt(); // stars, not shown in the line
            // The kill is passed to both diary calls with the token from the package and no
            // further checks.
            Diary.Killed(null, token);
            Diary.Add(Ev.Kill, token, boss);
        }

        private static void OnRequest(long sender, ZPackage pkg)
        {
            // Only the server handles requests; the fields are read in the order DrawWindow writes
            // them.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long target = pkg.ReadLong();
            bool munin = pkg.ReadBool();
            string title = pkg.ReadString();
            string text = pkg.ReadString();
            // A missing quick flag reads as false, giving a normal visit.
            bool quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Instance.Logger.LogInfo("Raven request from " + sender + " to " + target + (quick ? " (quick)" : ""));
            // Admin rights are checked before mutes, and each refusal is reported to the sender.
            if (!IsAdminSender(sender)) { Reply(sender, "Сервер відмовив: тебе немає в adminlist.txt."); return; }
            if (Mute.IsMutedUid(target)) { Reply(sender, "Цьому гравцю ворони вимкнені (галочка «без воронів»)."); return; }
            ZPackage pkg2 = new ZPackage();
            pkg2.Write(munin); pkg2.Write(title ?? ""); pkg2.Write(text ?? ""); pkg2.Write(quick);
            // The forwarded package drops the target id and keeps munin, title, text and quick in
            // that order for OnVisit.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcVisit, pkg2);
            Reply(sender, (munin ? "Мунін" : "Хугін") + (quick ? " (швидкий)" : "") + " вирушив.");
        }

        internal static bool IsAdminSender(long sender)
        {
            // The host's own session id counts as admin; other senders need a peer whose host name
            // is in the admin list.
            if (sender == ZDOMan.GetSessionID()) return true; // host runs the admin itself
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        internal static void ReplyTo(long to, string message) { Reply(to, message); }

        internal static long ServerPeerId()
        {
            // Returns 0 with no network or no server peer; on the server it is the server's own
            // session id.
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer == null ? 0 : peer.m_uid;
        }

        private static void Reply(long to, string message)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, pkg);
        }

        private static void OnVisit(long sender, ZPackage pkg)
        {
            // The raven only comes from the server we are connected to, or from ourselves as host.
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
            // A quick visit uses the sent title as its line, and an empty title makes Quip compose
            // one.
            if (quick) Instance.Quip(munin, Mathf.Max(1f, Instance._reactiveLookBack.Value) * 60f, title, null);
            else Instance.Visit(munin, title, text);
        }

        private static void OnReply(long sender, ZPackage pkg)
        {
            if (Instance == null) return;
            // Shown in the admin window on its next draw.
            Instance._status = pkg.ReadString();
        }

        // ----------------------------------------------------------------- schedule

        private void Update()
        {
            // Update runs each frame: the admin key, activity marks and quick-raven timing here,
            // then Tick every 5 seconds.
            RavenMsg.Tick();
            if (_adminKey.Value.IsDown() && Player.m_localPlayer != null && ZNet.instance != null)
            {
                // The key closes an open window for anyone, but opening it checks admin rights
                // again and asks Mute for the list.
                if (_windowOpen) _windowOpen = false;
                else if (ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer)
                {
                    _windowOpen = true;
                    _status = "";
                    Mute.RequestList();
                }
                else if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Панель воронів — лише для адміна сервера");
            }
            if (_windowOpen && Input.GetKeyDown(KeyCode.Escape)) _windowOpen = false;

            if (Shared.Enabled) Shared.Update();

            // Any key or an open menu counts as activity.
            if (Input.anyKey || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible())
                Diary.MarkActive();

            // The quick raven ends when its time is up or the raven object is gone, since a
            // destroyed Unity object compares equal to null.
            if (_quipEndsAt > 0f && (Time.time >= _quipEndsAt || _quipRaven == null)) // quips check every frame
                QuipDone();
            // Ravens can disable their own UI over distance, so our text has to be re-armed.
            else if (_quipEndsAt > 0f && Time.time >= _nextQuipCheck)
            {
                // Re-arming is checked about three times a second, not each frame.
                _nextQuipCheck = Time.time + 0.3f;
                KeepQuipText();
            }

            if (Time.time < _nextTick) return;
            // The next tick is set before Tick runs, so a throwing tick still waits 5 seconds.
            _nextTick = Time.time + 5f;
            try { Tick(); }
            catch (Exception e)
            {
                // Exceptions are swallowed so a failing tick never stops Update; the log gets one
                // entry per 300 seconds at most.
                if (Time.time - _lastTickError > 300f)
                {
                    _lastTickError = Time.time;
                    Logger.LogWarning("Raven tick failed: " + e);
                }
            }
        }

        /// <summary>
        /// Samples the diary, expires the pending raven, then tries a reactive raven before the
        /// calendar visit, returning as soon as one path acts.
        /// </summary>
        private void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null || EnvMan.instance == null) return;

            Diary.Sample(p);
            // Mute's hello is sent once the RPC system is up.
            if (!Mute.HelloSent && ZRoutedRpc.instance != null) Mute.SendHello();
            if (_pendingKey != null && Shared.Enabled) TellRavenAlive();

            if (_pendingKey != null)
            {
                // A quick raven that has not landed gets QuipLandSeconds; anything else gets the
                // unanswered limit, 5 minutes giving 300 seconds.
                if (Time.time - _pendingSince > (IsQuip(_pendingKey) && _quipEndsAt <= 0f
                    ? QuipLandSeconds : _unansweredMinutes.Value * 60f))
                {
                    // A planned raven that never landed comes back sooner.
                    bool didntLand = _pendingScheduled && !_pendingSpawned;
                    // Clears the pending state, so the checks below may start a new raven.
                    RemoveOurTexts();
                    if (didntLand && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
                    {
                        // The retry lands in 0.25 to 0.5 of a day: with an 1800 s day, 450 to 900
                        // seconds from now.
                        double t = ZNet.instance.GetTimeSeconds() + UnityEngine.Random.Range(0.25f, 0.5f) * EnvMan.instance.m_dayLengthSec;
                        p.m_customData[NextVisitKey] = t.ToString("R", CultureInfo.InvariantCulture);
                    }
                }
            }

            // The expiry above still runs when visits are off, the player is dead or ravens are
            // muted.
            if (!_visitsEnabled.Value || p.IsDead() || Mute.SelfMuted) return;

            // Read only by the calendar path below; the reactive path has its own floors in
            // ReactiveReady. Example: 15 minutes gives 900 s.
            bool gapOk = Time.time - _lastVisit >= Mathf.Max(0f, _minGapMinutes.Value) * 60f;

            // ---------- reactive Hugin: on notable events, not on a calendar
            float window = Mathf.Max(1f, _reactiveLookBack.Value) * 60f;

            // The group decision beats the cooldown: the group already had theirs.
            bool visit;
            // The decision answers the earlier Group.Ask; both cooldown timers restart whatever
            // the answer.
            if (Group.Decided(out visit))
            {
                _lastReactive = Time.time;
                _quietCooldown = -1f;
                if (visit && _pendingKey == null)
                {
                    // Same percent rule as the calendar Munin chance, with the reactive setting.
                    bool munin = UnityEngine.Random.Range(0, 100) < _reactiveMuninChance.Value;
                    Logger.LogInfo((munin ? "Munin" : "Hugin") + " reacts to: " + _askedTag);
                    // The asked tag is passed to the quick remark as its preferred tag.
                    if (OnShoulder(p, munin)) FromShoulder(p, munin, window, _askedTag);
                    else Quip(munin, window);
                    // Counting the quick raven as a visit makes the gap and busy floors start
                    // here.
                    _lastVisit = Time.time;
                    return;
                }
                // He came before, so the group's events are old news.
                Logger.LogInfo("Hugin skips (group already visited): " + _askedTag);
                // The events are dropped so they cannot start another ask.
                Diary.ClearEvents();
            }
            string tag;
            // Asks the group only when no decision is waiting, nothing is pending, the cooldown
            // allows it and an event scores high enough; the return leaves the calendar for later
            // ticks.
            if (!Group.Waiting && _reactiveEnabled.Value && _pendingKey == null && ReactiveReady(window)
                && Composer.ReactiveCandidate(window, _reactiveMinScore.Value, Mathf.Max(0f, _reactiveDelay.Value), out tag))
            { _askedTag = tag; Group.Ask(p.transform.position); return; }

            ZNet zn = ZNet.instance;
            EnvMan env = EnvMan.instance;
            double now = zn.GetTimeSeconds();
            double day = env.m_dayLengthSec;
            // A zero day length would make every schedule equal to now.
            if (day <= 0) return;

            double next;
            string got;
            bool has = p.m_customData.TryGetValue(NextVisitKey, out got) && double.TryParse(got, NumberStyles.Float, CultureInfo.InvariantCulture, out next);

            // The first tick for a player plans a visit instead of sending one.
            if (!has) { ScheduleNext(p, now, day); return; }

            // Parsed again because definite-assignment rules do not carry the out value through
            // the has flag; the string is known to parse here.
            next = double.Parse(got, NumberStyles.Float, CultureInfo.InvariantCulture);
            // A visit planned much too far ahead (the world clock went back) is planned again.
            if (next - now > Math.Max(_maxDays.Value, 1f) * day * 1.5) { ScheduleNext(p, now, day); return; }
            if (now < next || _pendingKey != null || !gapOk || Group.Waiting) return;

            bool useMunin = UnityEngine.Random.Range(0, 100) < _muninChance.Value;
            // The next date is planned before the raven is sent, so the calendar moves on even if
            // this raven never lands.
            _lastVisit = Time.time;
            ScheduleNext(p, now, day);
            if (OnShoulder(p, useMunin))
            {
                FromShoulder(p, useMunin, _composeWindow > 0f ? _composeWindow : Diary.WindowSeconds, null);
                return;
            }
            Visit(useMunin, "", "");
            // Set after Visit, because Visit resets this flag to false.
            _pendingScheduled = true;
        }

        // The more happened, the sooner the next quick raven may come.
        private bool ReactiveReady(float window)
        {
            // Example: busy 10, calm 30 to 40 and busy events 4 give a 600 s floor; with a rolled
            // pause of 2100 s, 1 event needs 2100 s, 3 events need about 1100 s and 4 or more need
            // 600 s.
            float floor = Mathf.Max(1f, _busyCooldown.Value) * 60f;
            // After any visit, not just quips: a landing raven is a visit too.
            float sinceVisit = Time.time - _lastVisit, sinceQuip = Time.time - _lastReactive;
            // Both floors apply: since the last visit of any kind and since the last quick raven.
            if (sinceVisit < floor || sinceQuip < floor) return false;

            if (_quietCooldown < 0f)
            {
                // The calm range never drops below the busy floor: cooldown 50 and max 40 give lo
                // 40 and hi 40.
                float lo = Mathf.Max(_busyCooldown.Value, Mathf.Min(_reactiveCooldown.Value, _reactiveCooldownMax.Value));
                float hi = Mathf.Max(lo, _reactiveCooldownMax.Value);
                _quietCooldown = UnityEngine.Random.Range(lo, hi) * 60f;
            }

            int events = Composer.Intensity(window);
            int busyAt = Mathf.Max(2, _busyEvents.Value);
            // One event or none counts as calm; busyness then climbs linearly to 1 at busyAt
            // events.
            float busyness = events <= 1 ? 0 : Mathf.Clamp01((events - 1) / (float)(busyAt - 1));
            return sinceQuip >= Mathf.Lerp(_quietCooldown, floor, busyness);
        }

        private bool OnShoulder(Player p, bool munin)
        {
            return false;
        }

        private void FromShoulder(Player p, bool munin, float window, string preferTag)
        {
        }

        private void ScheduleNext(Player p, double now, double day)
        {
            // At least 0.1 day; min 3 and max 5 with an 1800 s day plan 5400 to 9000 seconds
            // ahead.
            float lo = Mathf.Max(0.1f, Mathf.Min(_minDays.Value, _maxDays.Value));
            float hi = Mathf.Max(_minDays.Value, _maxDays.Value);
            double next = now + UnityEngine.Random.Range(lo, hi) * day;
            p.m_customData[NextVisitKey] = next.ToString("R", CultureInfo.InvariantCulture);
        }

        // ----------------------------------------------------------------- visit

        private void Quip(bool munin, float window) { Quip(munin, window, null, _askedTag); }

        // `line` is a finished admin quip: no remark, no diary bookkeeping.
        private void Quip(bool munin, float window, string line, string preferTag)
        {
            // With no finished line, a remark is composed and its tag stored; the diary events are
            // cleared even when composing throws.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (string.IsNullOrEmpty(line))
            {
                string last;
                p.m_customData.TryGetValue(LastTagKey, out last);
                try
                {
                    Composer.Remark r = Composer.ComposeQuip(_phraseDir, p, munin, preferTag, last, window);
                    if (r != null) { line = r.Title; p.m_customData[LastTagKey] = r.Tag; }
                }
                catch (Exception e) { Logger.LogWarning("Raven could not compose a quick remark: " + e.Message); }
                Diary.ClearEvents();
            }
            // Clearing these before RemoveOurTexts stops the old quick raven's timer from ending
            // the new one.
            _quipEndsAt = 0f; _quipRaven = null; // the previous quip's fading text stops mattering
            // Fallback when composing gave nothing: the player's name followed by a random title
            // phrase.
            if (string.IsNullOrEmpty(line)) line = p.GetPlayerName() + ", " + Phrases.Pick(_phraseDir, munin, true);

            RemoveOurTexts();
            string key = QuipPrefix + (munin ? "munin" : "hugin");
            HashSet<string> shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            if (shown != null) shown.Remove(key); // so the popup shows again
            // Only the topic is filled for a quick raven; QuipLanded later shows that topic over
            // the raven.
            Raven.AddTempText(key, Grammar.Fix(line), "", "", munin);
            // The just-added object is looked up so IsPending can compare by reference;
            // RemoveOurTexts above has already reset the scheduled and spawned flags.
            _pendingKey = key; _pendingText = FindTemp(key); _pendingSince = Time.time;
        }

        /// <summary>
        /// Keys from Quip start with QuipPrefix; Visit keys start only with KeyPrefix.
        /// </summary>
        internal static bool IsQuip(string key) { return key != null && key.StartsWith(QuipPrefix); }

        // The words appear over the raven itself and it sits around for a while until that
        // fades. A shared copy carries the same text.
        internal void QuipLanded(Raven raven, Raven.RavenText text)
        {
            // The timer starts when the raven lands, not when the text was added, so the words
            // stay QuipSeconds from landing.
            if (_quipEndsAt > 0f) return; // a second raven in the same frame
            _quipEndsAt = Time.time + QuipSeconds;
            _quipRaven = raven;
            _quipLine = text.m_topic;
            if (Chat.instance != null)
                Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f, QuipSeconds, RavenName(raven.m_isMunin), text.m_topic, true);
            Animator a = RavenAnimator(raven);
            if (a != null) a.SetTrigger("talk");
            // Shared copies nearby receive the same text.
            Shared.BroadcastSay(text);
        }

        internal static string RavenName(bool munin) { return munin ? "Мунін" : "Хугін"; }

        /// <summary>
        /// Re-shows the line only when it has vanished, the raven is on screen and within 60 m; the
        /// remaining time is at least one second.
        /// </summary>
        private void KeepQuipText()
        {
            Raven r = _quipRaven; Camera cam = Utils.GetMainCamera();
            if (r == null || cam == null || Chat.instance == null || string.IsNullOrEmpty(_quipLine)) return;
            if (Style.HasNpcText(r.gameObject)) return; // the text is still shown
            Vector3 pos = r.transform.position + Vector3.up * r.m_textOffset;
            Vector3 sp = cam.WorldToScreenPoint(pos);
            if (sp.z <= 0f || sp.x < 0f || sp.y < 0f || sp.x > Screen.width || sp.y > Screen.height) return; // behind the camera or off screen
            if (Vector3.Distance(cam.transform.position, pos) > 60f) return; // fog: NPC texts use the same distance
            Chat.instance.SetNpcText(r.gameObject, Vector3.up * r.m_textOffset, 60f, Mathf.Max(1f, _quipEndsAt - Time.time), RavenName(r.m_isMunin), _quipLine, true);
        }

        // Tells the others that our raven has landed.
        private static void TellRavenAlive()
        {
            // Broadcasts once per tick at most, for the first spawned raven that holds our pending
            // text.
            foreach (Raven r in UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
            {
                if (r == null) continue;
                if (IsPending(CurrentText(r)) && IsSpawned(r)) { Shared.BroadcastAlive(); break; }
            }
        }

        internal static bool HoldsQuip(Raven raven)
        {
            // True while the landed quick raven's time is still running.
            return Instance != null && raven != null && raven == Instance._quipRaven && Instance._quipEndsAt > Time.time;
        }

        internal static bool HoldsVisit(Raven raven)
        {
            // True for the raven holding our pending text that has not talked yet and stays within
            // its despawn distance of the local player.
            if (Instance == null || raven == null || Instance._pendingKey == null) return false;
            if (!IsPending(CurrentText(raven))) return false;
            if (RavenHasTalked != null && (bool)RavenHasTalked.GetValue(raven)) return false; // already gone
            Player lp = Player.m_localPlayer;
            return lp != null && Vector3.Distance(lp.transform.position, raven.transform.position) < raven.m_despawnDistance;
        }

        private void QuipDone()
        {
            // Marking the raven as having talked lets its text fade and it fly off; RemoveOurTexts
            // then clears the pending state so Tick's timeout stops applying.
            Raven r = _quipRaven;
            _quipEndsAt = 0f; _quipRaven = null; _quipLine = null;
            if (r != null) RavenHasTalked.SetValue(r, true); // let the text fade and the raven fly off
            RemoveOurTexts();
        }

        private static Animator RavenAnimator(Raven r) { return RavenAnimatorField == null ? null : RavenAnimatorField.GetValue(r) as Animator; }

        internal void Visit(bool munin, string title, string text)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // Only Hugin composes, and only when no text was given; an admin text is used as it
            // is.
            if (!munin && string.IsNullOrEmpty(text))
            {
                string last;
                p.m_customData.TryGetValue(LastTagKey, out last);
                Composer.Remark r = null;
                try { r = Composer.Compose(_phraseDir, p, last, _composeWindow > 0f ? _composeWindow : Diary.WindowSeconds); }
                catch (Exception e) { Logger.LogWarning("Hugin could not compose a remark: " + e.Message); }
                if (r != null)
                {
                    // Idle talk comes half the time: Hugin is not fond of cheap chatter.
                    if (r.Tag != "idle" || Rng.Next(100) >= 50)
                    {
                        text = r.Text;
                        if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(r.Title)) title = r.Title;
                        p.m_customData[LastTagKey] = r.Tag;
                    }
                }
                // Events are cleared even when the remark was dropped or composing failed.
                Diary.ClearEvents();
            }

            // Empty parts are filled from the phrase files, title and body separately.
            if (string.IsNullOrEmpty(title)) title = Phrases.Pick(_phraseDir, munin, true);
            if (string.IsNullOrEmpty(text)) text = Phrases.Pick(_phraseDir, munin, false);

            RemoveOurTexts();
            string key = KeyPrefix + (munin ? "munin" : "hugin");
            HashSet<string> shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            // Without this the tutorial system would count the key as already shown and the raven
            // would not come.
            if (shown != null) shown.Remove(key); // so the popup shows again
            Raven.AddTempText(key, Grammar.Fix(title), Grammar.Fix(text), "", munin);
            _pendingKey = key; _pendingText = FindTemp(key); _pendingSince = Time.time;
            // Callers that need the scheduled flag set it after this call.
            _pendingScheduled = false; _pendingSpawned = false;
        }

        private static Raven.RavenText FindTemp(string key)
        {
            // The last match is taken in case the list holds the same key more than once.
            List<Raven.RavenText> temps = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            return temps == null ? null : temps.FindLast(t => t.m_key == key);
        }

        internal void RemoveOurTexts()
        {
            // Removes every key with our prefix, quick ones included, together with their shown
            // marks; the quick raven timer is left alone.
            List<Raven.RavenText> temps = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            if (temps != null) temps.RemoveAll(t => t.m_key != null && t.m_key.StartsWith(KeyPrefix));
            Player p = Player.m_localPlayer;
            HashSet<string> shown = p != null ? ShownTutorialsField.GetValue(p) as HashSet<string> : null;
            if (shown != null) shown.RemoveWhere(k => k.StartsWith(KeyPrefix)); // drop the re-arm marks
            _pendingKey = null;
            _pendingText = null;
            _pendingScheduled = false;
            _pendingSpawned = false;
        }

        // ----------------------------------------------------------------- accessors

        internal bool WindowOpen { get { return _windowOpen; } }
        internal static bool Waiting { get { return Instance != null && Instance._pendingKey != null; } }
        internal static string PendingKey { get { return Instance == null ? null : Instance._pendingKey; } }

        internal static bool IsPending(Raven.RavenText text)
        {
            // With no stored object the key is compared instead.
            if (Instance == null || text == null || Instance._pendingKey == null) return false;
            // Same key in our list only: a vanilla raven holding a text that merely shares our
            // key prefix must not be treated as ours.
            return Instance._pendingText == null ? text.m_key == Instance._pendingKey : ReferenceEquals(text, Instance._pendingText);
        }

        /// <summary>
        /// A 1×1 texture used as a window background; HideAndDontSave keeps it out of the scene and
        /// out of unused-asset unloading.
        /// </summary>
        internal static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private void OnGUI()
        {
            if (!_windowOpen) return;
            // Losing the player, for example on logout, closes the window.
            if (Player.m_localPlayer == null) { _windowOpen = false; return; }

            // Built once; every window state gets the same opaque background so the skin's
            // transparency does not show.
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
            // The height fits the screen with 40 px to spare; the position is clamped so at least
            // the top 60 px stay on screen.
            _windowRect.height = Mathf.Min(700f, Screen.height - 40f);
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - 60f));
            // The game leaves its GUI colour tinted now and then, and the text would follow it.
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // GUILayout.Window returns the dragged rectangle, which is stored back for the next
            // frame.
            _windowRect = GUILayout.Window(1213548361, _windowRect, DrawWindow, "Надіслати ворона", _windowStyle);
        }

        private void DrawWindow(int id)
        {
            // Drawn into the Window clip, so this fallback background never bleeds over the screen.
            GUI.DrawTexture(new UnityEngine.Rect(0f, 0f, _windowRect.width, _windowRect.height), _windowBg);
            GUILayout.Label("Кому:");
            _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUILayout.Height(150f));
            // With no network the list is empty and only the other controls show.
            List<ZNet.PlayerInfo> players = ZNet.instance != null ? ZNet.instance.GetPlayerList() : new List<ZNet.PlayerInfo>();
            foreach (ZNet.PlayerInfo pi in players)
            {
                long uid = pi.m_characterID.UserID;
                // Id 0 is skipped because 0 also means nothing is selected.
                if (uid == 0) continue;
                bool selected = uid == _targetUid;
                bool muted = Mute.MutedOnline.Contains(uid);
                GUILayout.BeginHorizontal();
                bool newMuted = GUILayout.Toggle(muted, " без воронів", GUILayout.Width(130f));
                // A changed mute toggle goes to Mute.Set right away; the list refreshes from
                // Mute.MutedOnline.
                if (newMuted != muted) Mute.Set(uid, newMuted);
                // The toggle acts as a button; it selects a player only when it turns on from off,
                // so clicking the selected one keeps it.
                if (GUILayout.Toggle(selected, " " + pi.m_name, "Button") && !selected)
                { _targetUid = uid; _targetName = pi.m_name; }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // The two toggles form a radio pair over _sendMunin.
            if (GUILayout.Toggle(!_sendMunin, " Хугін", "Button")) _sendMunin = false;
            if (GUILayout.Toggle(_sendMunin, " Мунін", "Button")) _sendMunin = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Режим:", GUILayout.Width(55f));
            // Switching modes clears the preview, since it belongs to the other mode.
            if (GUILayout.Toggle(!_sendQuick, " Звичайний (чекає на E)", "Button") && _sendQuick) { _sendQuick = false; _preview = ""; }
            if (GUILayout.Toggle(_sendQuick, " Швидкий (одразу каже фразу)", "Button") && !_sendQuick) { _sendQuick = true; _preview = ""; }
            GUILayout.EndHorizontal();
            if (_sendQuick)
                GUILayout.Label("Фраза (порожньо — сам підбере з ніком гравця, про його останні хвилини):");
            else
                GUILayout.Label(_sendMunin
                    ? "Над головою (порожньо — випадкова фраза Муніна):"
                    : "Над головою (порожньо — під подію або випадкова):");
            if (_sendQuick)
                _adminTitle = GUILayout.TextField(_adminTitle, 200);
            else
            {
                _adminTitle = GUILayout.TextField(_adminTitle, 120);
                GUILayout.Label(_sendMunin
                    ? "Після розмови (порожньо — випадкова фраза Муніна):"
                    : "Після розмови (порожньо — коментар про останні хвилини гравця):");
                _adminText = GUILayout.TextArea(_adminText, 1000, GUILayout.Height(120f));
            }
            GUILayout.BeginHorizontal();
            // Random phrases are offered only for normal visits, which have a title and a body.
            if (!_sendQuick && GUILayout.Button("Випадкові фрази"))
            {
                _adminTitle = Phrases.Pick(_phraseDir, _sendMunin, true);
                _adminText = Phrases.Pick(_phraseDir, _sendMunin, false);
            }
            if (GUILayout.Button("Очистити")) { _adminTitle = ""; _adminText = ""; _preview = ""; }
            GUILayout.EndHorizontal();
            // Preview only: composes from the local player's diary and sends nothing.
            if (_sendQuick && GUILayout.Button("Перевірити, що скаже " + (_sendMunin ? "Мунін" : "Хугін") + " (про тебе, нічого не надсилає)"))
            {
                Composer.Remark r = null;
                try { r = Composer.ComposeQuip(_phraseDir, Player.m_localPlayer, _sendMunin, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f); }
                catch (Exception e) { _preview = "Помилка: " + e.Message; }
                if (r != null) _preview = "[" + r.Tag + "]  " + r.Title;
            }
            if (!_sendQuick && !_sendMunin && GUILayout.Button("Перевірити, що скаже Хугін (про тебе, нічого не надсилає)"))
            {
                Composer.Remark r = null;
                // Uses the two-argument Compose, without a look-back window.
                try { r = Composer.Compose(_phraseDir, Player.m_localPlayer, null); }
                catch (Exception e) { _preview = "Помилка: " + e.Message; }
                if (r != null) _preview = "[" + r.Tag + "]  " + (r.Title ?? "(загальний заголовок)") + "\n" + r.Text;
            }
            // The preview shows only in modes that have a preview button.
            if (_sendQuick || !_sendMunin)
            {
                if (!string.IsNullOrEmpty(_preview))
                {
                    _previewScroll = GUILayout.BeginScrollView(_previewScroll, GUILayout.Height(80f));
                    GUILayout.Label(_preview);
                    GUILayout.EndScrollView();
                }
            }
            bool targetMuted = _targetUid != 0 && Mute.MutedOnline.Contains(_targetUid);
            // Sending is disabled with no target or a muted one.
            GUI.enabled = _targetUid != 0 && !targetMuted;
            if (GUILayout.Button(_targetUid == 0 ? "Вибери гравця" : (targetMuted ? _targetName + ": ворони вимкнені" : "Надіслати: " + _targetName), GUILayout.Height(32f)))
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(_targetUid); pkg.Write(_sendMunin);
                // Quick sends carry an empty text; the write order matches what OnRequest reads.
                pkg.Write(_adminTitle ?? ""); pkg.Write(_sendQuick ? "" : (_adminText ?? ""));
                pkg.Write(_sendQuick);
                // Goes to the server, which checks admin rights and forwards the visit.
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcRequest, pkg);
                _status = "Надсилаю…";
            }
            // Restored so the buttons below stay usable.
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(_status)) GUILayout.Label(_status);
            if (GUILayout.Button("Закрити")) _windowOpen = false;
            // Called last so the controls above get their clicks before the window claims drags.
            GUI.DragWindow();
        }
    }
}

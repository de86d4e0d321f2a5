/*
 * Runs the two ravens' active abilities for the local player. Use checks a press against a fixed
 * chain of conditions: the raven is worn, has arrived, is not striking, scouting, holding the dome
 * or away, and the trust state allows it. It then dispatches by id to a per-ability method, which
 * checks its cooldown with Ready, spends power, stamps Cooldown, starts the effect and speaks a
 * line. Status, UsableNow and Dot read the same conditions to describe a button without pressing
 * it, while Update drives the per-frame ticks and the timed scouting state. Speak shows a line
 * locally and broadcasts it through RpcSay, which OnSay receives on other clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The two ravens' abilities: using them, their cooldowns (kept in the character),
    /// what each ability button shows, and what the ravens say while doing it.
    /// </summary>
    internal static class RavenSkills
    {
        /// <summary>
        /// Reflected handle to the character's private m_zanim field. Animate reads it to fire
        /// animator triggers directly, and a null handle only means those triggers are skipped.
        /// </summary>
        private static readonly FieldInfo ZAnim = AccessTools.Field(typeof(Character), "m_zanim");
        /// <summary>
        /// Maps an ability id to the Time.time at which it becomes ready. Left fills entries lazily
        /// from the character's saved data, Cooldown and AsleepThought overwrite them, and Reset
        /// and ResetCooldowns empty the whole map.
        /// </summary>
        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();
        /// <summary>
        /// Enemy pins placed by the current scout. MarkEnemies removes and rebuilds them on each
        /// refresh, Report counts them, and ClearPins takes them off the map.
        /// </summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

        /// <summary>
        /// One name is shared by the sender in Speak and the handler OnSay, which Register binds to
        /// it.
        /// </summary>
        internal const string RpcSay = "RavenWatch_ShoulderSay";
        /// <summary>
        /// Metres. OnSay ignores any line sent from further than this from the listening player.
        /// </summary>
        private const float HearRange = 100f;

        // The skill cooldowns outlive a restart — kept in the character, so reloading
        // doesn't make an ability ready again.
        private const string CooldownKey = "RavenWatch_cd_";

        // What each ability button shows beside its name: nothing, ready, waiting,
        // or not enough strength.
        internal const int DotNone = 0, DotReady = 1, DotWait = 2, DotWeak = 3;

        /// <summary>
        /// Cooldowns are in seconds. Where a Top value exists, CooldownSeconds hands the base/Top
        /// pair to Trust.Lerp (true for Munin's abilities, false for Hugin's) and then
        /// Trust.RoundTime. The single values go through Trust.Sooner instead.
        /// </summary>
        internal static float FuryCooldown = 2700f;
        internal static float FuryCooldownTop = 1500f;
        /// <summary>
        /// Both thought cooldowns are raised to at least 1 second in CooldownSeconds, so a
        /// configured 0 still waits a second.
        /// </summary>
        internal static float ThoughtCooldown = 5f;
        internal static float MuninThoughtCooldown = 5f;
        internal static float ScoutCooldown = 300f;
        internal const string ScoutSound = "sfx_seeker_overlay";
        /// <summary>
        /// The phase after Hugin returns, during which enemy pins keep refreshing. Scout clamps it
        /// to at least 5 s and adds it after the return time: with the defaults, 12 s away plus 30
        /// s gives a scout that ends 42 s after launch.
        /// </summary>
        internal static float ScoutSeconds = 30f;
        internal static float ScoutAwaySeconds = 12f;    // how long a flight scouts for
        internal static float ScoutRevealRadius = 300f;
        internal static float ScoutRevealRadiusTop = 450f;  // how far the map clears at full trust
        /// <summary>
        /// Base search radius for ore. Consider multiplies it by Trust.Mul(false, 0.05f), and a
        /// value of zero or less makes MarkOre skip the search entirely.
        /// </summary>
        internal static float ScoutOreRadius = 100f;
        /// <summary>
        /// Lifetime of the ore and dungeon pins, clamped to at least half a minute. The default 5
        /// becomes 300 seconds.
        /// </summary>
        internal static float ScoutOreMinutes = 5f;
        internal static float ScoutDungeonRadius = 300f;    // dungeon entrances the map clears for
        internal static float ScoutDungeonRadiusTop = 450f;
        /// <summary>
        /// Multiplied by Trust.Mul(false, 0.05f) in MarkEnemies and measured from the player's
        /// position at each refresh, not from the launch point.
        /// </summary>
        internal static float ScoutEnemyRadius = 100f;
        /// <summary>
        /// Every scout pin is created with this type, and Icon then replaces its sprite per pin.
        /// </summary>
        private const Minimap.PinType ScoutPin = Minimap.PinType.Shout;
        /// <summary>
        /// _scoutUntil is the end of the whole scout, and 0 means none is running; Update only
        /// ticks the scout while it is above 0. _scoutBackAt is when Hugin returns and the report
        /// is made.
        /// </summary>
        private static float _scoutUntil, _scoutBackAt;
        /// <summary>
        /// Position at launch. The ore and dungeon searches centre on it rather than on where the
        /// player stands when Hugin returns.
        /// </summary>
        private static Vector3 _scoutFrom;
        /// <summary>
        /// _nextPins throttles enemy-pin refreshes to one per second. _nextSync throttles the
        /// half-second block in Update, and setting it to 0 forces that block on the next frame.
        /// </summary>
        private static float _nextPins, _nextSync;
        /// <summary>
        /// Time at which ClearOre removes the ore and dungeon pins; 0 means no timer is running.
        /// </summary>
        private static float _orePinsUntil;
        /// <summary>
        /// Built by MarkOre and MarkDungeons respectively. Null or empty leaves that clause out of
        /// Report's line and message.
        /// </summary>
        private static string _oreSummary;
        private static string _dungeonSummary;

        // The ore and dungeons Hugin spots ride out in their own pins, until those are cleared.
        private static readonly List<Minimap.PinData> OrePins = new List<Minimap.PinData>();

        // Enemy pin icons, keyed by the enemy's name.
        private static readonly Dictionary<string, Sprite> TrophyIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Reflected Minimap.Explore(Vector3, float). If it isn't found, Scout skips clearing the
        /// map but the rest of the scout still runs.
        /// </summary>
        private static readonly MethodInfo Explore = AccessTools.Method(typeof(Minimap), "Explore",
            new[] { typeof(Vector3), typeof(float) });

        internal static float ScreamCooldown = 2400f;
        internal static float ScreamCooldownTop = 1500f;
        /// <summary>
        /// Base radius in metres, scaled by Trust.Mul(true, 0.05f) when Scream looks for enemies.
        /// </summary>
        internal static float ScreamRadius = 6f;
        internal static bool Animations = true;
        internal static float PassiveTalkChance = 0.6f;               // how often a passive ability is also said aloud
        /// <summary>
        /// AsleepThought raises this to at least 1 second. It is a separate timer from the awake
        /// thought cooldowns.
        /// </summary>
        internal static float AsleepThoughtCooldown = 10f;

        /// <summary>
        /// Both are passed unchanged to SoundBack.PlayNamed when the scout sound is played.
        /// </summary>
        internal static float ScoutSoundDelay = 1f;
        internal static float ScoutSoundStretch = 1.4f;

        internal static float LightCooldown = 300f;
        /// <summary>
        /// LightAbility skips its line when Random.value is at or above this value, so 0.5 speaks
        /// about half the time and 0 never does.
        /// </summary>
        internal static float LightTalkChance = 0.5f;
        internal static float WingsCooldown = 1200f, WingsCooldownTop = 600f;
        internal static float LeapCooldown = 1800f, LeapCooldownTop = 1440f;
        internal static float ShadowCooldown = 2400f, ShadowCooldownTop = 1200f;
        internal static float DomeCooldown = 600f, DomeCooldownTop = 420f;
        internal static float HealCooldown = 1800f, HealCooldownTop = 600f;

        /// <summary>
        /// Both radii pass Hugin's base and Top values to Trust.Lerp. RevealRadius is the radius
        /// handed to Explore, and DungeonRadius bounds MarkDungeons.
        /// </summary>
        internal static float RevealRadius() { return Trust.Lerp(false, ScoutRevealRadius, ScoutRevealRadiusTop); }

        internal static float DungeonRadius() { return Trust.Lerp(false, ScoutDungeonRadius, ScoutDungeonRadiusTop); }

        // Ore kinds behind a boss: until that boss is down, they aren't shown.
        private static readonly KeyValuePair<string, string>[] OreBoss = new[]
        {
            new KeyValuePair<string, string>("CopperOre", "defeated_gdking"),
            new KeyValuePair<string, string>("TinOre", "defeated_gdking"),
            new KeyValuePair<string, string>("IronScrap", "defeated_bonemass"),
            new KeyValuePair<string, string>("IronOre", "defeated_bonemass"),
            new KeyValuePair<string, string>("SilverOre", "defeated_dragon"),
            new KeyValuePair<string, string>("BlackMetalScrap", "defeated_goblinking"),
            new KeyValuePair<string, string>("CopperScrap", "defeated_queen"),
            new KeyValuePair<string, string>("Flametal", "defeated_fader"),
        };

        /// <summary>
        /// How long a line stays up: 4 s plus one second per 20 characters, clamped to 6–18 s, then
        /// raised to RavenSpeech.ReadSeconds if that is longer. With a 60-character line, 4 + 3 = 7
        /// s; with a 300-character line, 4 + 15 = 19 clamps to 18 s; null counts as length 0, so 4
        /// clamps up to 6 s.
        /// </summary>
        private static float SaySeconds(string line)
        {
            return Mathf.Max(Mathf.Clamp(4f + (line != null ? line.Length : 0) / 20f, 6f, 18f),
                RavenSpeech.ReadSeconds(line));
        }

        // Drops every cooldown kept in the character.
        private static void ForgetKeptCooldowns()
        {
            // Does nothing without a local player or custom data, which leaves any kept cooldowns
            // in place.
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;
            // Keys are collected first and removed afterwards, because removing from the
            // dictionary while enumerating its Keys would throw.
            List<string> gone = new List<string>();
            foreach (string key in p.m_customData.Keys)
                if (key.StartsWith(CooldownKey, StringComparison.Ordinal)) gone.Add(key);
            foreach (string key in gone) p.m_customData.Remove(key);
        }

        /// <summary>
        /// Clears in-memory state here and in the related systems, but not the cooldowns kept in
        /// the character's data. Left therefore reloads them from the save the next time each id is
        /// queried, so a reset doesn't make abilities ready.
        /// </summary>
        internal static void Reset()
        {
            ReadyAt.Clear();
            RavenAura.Reset();
            Fury.Reset();
            // Ends the scout first, which removes the enemy pins and brings Hugin back; ClearOre
            // then drops the ore and dungeon pins that outlive a scout.
            EndScout();
            ClearOre();
            RavenLight.Reset();
            WingsFx.Reset();
            Fear.Reset();
            LastChance.Reset();
            Leap.Reset();
            Dome.Reset();
            Strike.ResetFights();
            Marks.Reset();
            RavenFx.Forget();
            Shadow.Reset();
            Shadow.ResetLook();
            RavenBook.Close();
            Perks.Forget();
            Power.Reset();
            Shoulder.Reset();
        }

        internal static void Use(RavenAbility a)
        {
            Player p = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            // Passive abilities and a dead or missing player stop here silently, with no message.
            if (a == null || a.Passive || p == null || plugin == null || p.IsDead()) return;

            // The glowbug is the ability you switch off: pressed while lit, it goes dark.
            if (a.Id == "light" && RavenLight.On(p))
            {
                RavenLight.Stop(p);
                return;
            }

            ItemDrop.ItemData huginItem, muninItem;
            RavenItem.Worn(p, out huginItem, out muninItem);
            // Picks the item of whichever raven owns the ability; every later trust check reads
            // that same item.
            if ((a.Munin ? muninItem : huginItem) == null)
            {
                RavenMsg.Center(p, Plugin.RavenName(a.Munin) + " зараз не на тобі", 1);
                return;
            }

            // A raven still flying to the shoulder can't do anything yet.
            if (!Shoulder.Arrived(p, a.Munin))
            {
                RavenMsg.Center(p, Plugin.RavenName(a.Munin) + " ще летить до тебе", 1);
                return;
            }

            // A raven already out on a strike refuses every one of its own abilities until it is
            // back.
            if (Strike.Busy(p, a.Munin))
            {
                RavenMsg.Center(p, Plugin.RavenName(a.Munin) + " в атаці — зараз повернеться", 1);
                return;
            }

            // Hugin off scouting — one errand at a time.
            if (!a.Munin && Scouting())
            {
                RavenMsg.Center(p, "Хугін на розвідці.\nПовернеться за " + RavenAbilities.Span(ScoutLeft()) + ".", 1);
                return;
            }

            // ...or holding the dome. Pressing the dome button again is what takes it back up.
            if (!a.Munin && Dome.Mine())
            {
                if (a.Id == "dome")
                {
                    Dome.Lower();
                    Animate(p, "comehere");
                    DomeSay("dome_back", "Склав крила. Тепер знову разом.");
                }
                else RavenMsg.Center(p, "Хугін тримає над тобою купол.\nНатисни «Під крилом» ще раз — і він повернеться.",
                    1);
                return;
            }

            // A raven that has flown off refuses everything, with a message built from
            // Trust.AwayText for that raven.
            if (Trust.Away(a.Munin ? muninItem : huginItem))
            {
                RavenMsg.Center(p, Trust.AwayText(a.Munin, a.Munin ? muninItem : huginItem), 1);
                return;
            }

            // A sleeping raven still grumbles when asked to think...
            if (!Trust.Active(a.Munin ? muninItem : huginItem) && (a.Id == "thought" || a.Id == "mthought"))
            {
                AsleepThought(p, a.Munin);
                return;
            }

            // ...an awake one only does what its trust has unlocked...
            if (Trust.Active(a.Munin ? muninItem : huginItem) && !RavenAbilities.Unlocked(a))
            {
                RavenMsg.Center(p, a.Name + ": відкриється на " + RavenAbilities.UnlockLevel(a)
                    + "-му рівні довіри", 1);
                return;
            }

            // ...and a sleeping one does nothing else until the rite is done.
            if (!Trust.Active(a.Munin ? muninItem : huginItem))
            {
                RavenMsg.Center(p, a.Munin
                    ? "Мунін спить і клав на тебе.\nНеси " + Trust.WakeText() + " до каменів."
                    : "Хугін спить і тебе не чує.\nПринеси " + Trust.WakeText() + " до каменів.", 1);
                return;
            }

            // Every gate above has passed. Each case does its own cooldown and power checks, and
            // an id not listed here does nothing.
            switch (a.Id)
            {
                case "thought":
                    Thought(plugin, p, false);
                    break;
                case "mthought":
                    Thought(plugin, p, true);
                    break;
                case "scout":
                    Scout(p);
                    break;
                case "light":
                    LightAbility(p);
                    break;
                case "leap":
                    LeapAbility(p);
                    break;
                case "shadow":
                    ShadowAbility(p);
                    break;
                case "dome":
                    DomeAbility(p, huginItem);
                    break;
                case "hstrike":
                    StrikeAbility(p, false, huginItem);
                    break;
                case "mstrike":
                    StrikeAbility(p, true, muninItem);
                    break;
                case "scream":
                    Scream(p);
                    break;
                case "fury":
                    FuryAbility(p);
                    break;
                case "wings":
                    WingsAbility(p);
                    break;
                case "heal":
                    HealAbility(p);
                    break;
                // These two ids only answer that the gift isn't ready yet; they start no cooldown
                // and spend nothing.
                case "hflight":
                case "mberserk":
                    RavenMsg.Center(p, a.Name + ": цей дар ще в роботі.", 1);
                    break;
            }
        }

        // The line under an ability's button: where the raven is, what it costs, when it's ready.
        internal static string Status(RavenAbility a)
        {
            // The first matching case wins, and the order follows Use, so the text under a button
            // matches what a press would do.
            if (a.Id == "light" && RavenLight.On(Player.m_localPlayer))
                return "<color=#FFD54F><b>світляк світить · натисни, щоб погасити</b></color>";
            // Arrival is only asked about when the raven is worn; an unworn raven falls through to
            // the later cases.
            if (Trust.Worn(a.Munin) != null && !Shoulder.Arrived(Player.m_localPlayer, a.Munin))
                return "<color=#FF5A5A><b>летить до тебе</b></color>";
            ItemDrop.ItemData worn = Trust.Worn(a.Munin);
            if (Strike.Busy(Player.m_localPlayer, a.Munin))
                return "<color=#FF5A5A><b>в атаці · зараз повернеться</b></color>";
            if (!a.Munin && Scouting())
                return "<color=#FF5A5A><b>на розвідці · повернеться за "
                    + RavenAbilities.Span(ScoutLeft()) + "</b></color>";
            if (!a.Munin && Dome.Mine())
                return a.Id == "dome"
                    ? "<color=#FFD54F><b>купол стоїть · натисни, щоб повернути Хугіна</b></color>"
                    : "<color=#FF5A5A><b>Хугін тримає купол</b></color>";
            // Abilities that aren't built yet say so.
            if (RavenAbilities.Stub(a)) return "<color=#9a9a9a>ще в роботі</color>";
            if (worn != null && Trust.Away(worn))
                return "<color=#FF5A5A><b>відлетів, повернеться за "
                    + RavenAbilities.Span(Trust.AwayLeft(worn)) + "</b></color>";
            // These show no power cost, only whether the passive is ready or which level unlocks
            // it.
            if (Loyal.Is(a))
                return RavenAbilities.Unlocked(a)
                    ? "без сили · " + RavenAbilities.PassiveReady(a)
                    : RavenAbilities.LockedText(a);
            // Other passives show their rounded cost and the current power; their readiness comes
            // from RavenAbilities.PassiveReady, not from this class's cooldowns.
            if (a.Passive)
                return RavenAbilities.Unlocked(a)
                    ? "−" + Mathf.RoundToInt(a.Cost()) + " сили (є " + Power.Current(a.Munin) + ") · "
                    + RavenAbilities.PassiveReady(a)
                    : RavenAbilities.LockedText(a);

            bool thought = a.Id == "thought" || a.Id == "mthought";
            // A worn but sleeping raven: thought buttons count down the asleep timer, and every
            // other ability points to the rite.
            if (worn != null && !Trust.Active(worn))
                return thought
                    ? "без сили, ворон ще чужий · " + RavenAbilities.ReadyMark(Left(AsleepId(a.Munin)), "готовий")
                    : "<color=#FF5A5A><b>" + (a.Munin ? "Мунін спить і клав на тебе — спершу обряд"
                        : "Хугін спить — дар відкриється після обряду") + "</b></color>";
            if (!RavenAbilities.Unlocked(a))
                return RavenAbilities.LockedText(a);
            // May be negative once the ability is ready; every comparison here uses <= 0.
            float left = Left(a.Id);
            var cost = "−" + Mathf.RoundToInt(a.Cost()) + " сили (є " + Power.Current(a.Munin) + ") · ";
            // The shortage is only named when the cooldown has finished; while it runs, the
            // countdown is shown instead. Cost is rounded before comparing, so a cost of 9.6 needs
            // 10 power.
            if (left <= 0f && Power.Current(a.Munin) < Mathf.RoundToInt(a.Cost()))
                // Not enough on hand: say what would change it — Munin's strength fills
                // in battle, Hugin's with rest.
                return cost + "<color=#FF5A5A><b>" + (a.Munin
                    ? "бракує сили — йди когось убий"
                    : "бракує сили — дай Хугіну перепочити") + "</b></color>";
            return cost + RavenAbilities.ReadyMark(left, "готовий");
        }

        // Ready, affordable, and the right raven is there — whether a press would do something.
        internal static bool UsableNow(RavenAbility a)
        {
            // True only when a press would act rather than just show a message, using the same
            // order of checks as Use.
            if (a == null || a.Passive) return false;
            // A lit glowbug is always pressable, since the press switches it off.
            if (a.Id == "light" && RavenLight.On(Player.m_localPlayer)) return true;
            ItemDrop.ItemData worn = Trust.Worn(a.Munin);
            if (worn == null || Trust.Away(worn) || RavenAbilities.Stub(a)) return false;
            if (!Shoulder.Arrived(Player.m_localPlayer, a.Munin)) return false;
            if (Strike.Busy(Player.m_localPlayer, a.Munin)) return false;
            if (!a.Munin && Scouting()) return false;
            // While the dome is up, only the dome button is usable, and it lowers the dome.
            if (!a.Munin && Dome.Mine()) return a.Id == "dome";
            bool thought = a.Id == "thought" || a.Id == "mthought";
            // A sleeping raven: only its thought buttons count, and they depend on the asleep
            // timer, not on power or unlocks.
            if (!Trust.Active(worn)) return thought && Left(AsleepId(a.Munin)) <= 0f;
            return RavenAbilities.Unlocked(a) && Left(a.Id) <= 0f
                && Power.Current(a.Munin) >= Mathf.RoundToInt(a.Cost());
        }

        // Why a raven is off the shoulder right now, if it is.
        internal static bool OffShoulder(Player p, bool munin, out string why)
        {
            // Striking takes priority over scouting, and scouting over the dome. Munin can only be
            // off the shoulder for a strike.
            why = null;
            if (p != null && Strike.Busy(p, munin)) why = "в атаці";
            else if (!munin && Scouting()) why = "на розвідці, ще " + RavenAbilities.Span(ScoutLeft());
            else if (!munin && Dome.Mine()) why = "тримає купол";
            return why != null;
        }

        /// <summary>
        /// Maps a button to one of the Dot constants. Passives and unfinished abilities show
        /// nothing.
        /// </summary>
        internal static int Dot(RavenAbility a)
        {
            if (a == null || a.Passive || RavenAbilities.Stub(a)) return DotNone;
            if (a.Id == "light" && RavenLight.On(Player.m_localPlayer)) return DotReady;
            // A worn raven still flying in shows waiting, before the away, trust and unlock cases
            // that would otherwise show nothing.
            if (Trust.Worn(a.Munin) != null && !Shoulder.Arrived(Player.m_localPlayer, a.Munin)) return DotWait;
            ItemDrop.ItemData worn = Trust.Worn(a.Munin);
            // Away, sleeping or locked abilities show no dot at all, rather than a waiting one.
            if (worn == null || Trust.Away(worn) || !Trust.Active(worn) || !RavenAbilities.Unlocked(a))
                return DotNone;
            if (Strike.Busy(Player.m_localPlayer, a.Munin)) return DotWait;
            if (!a.Munin && Scouting()) return DotWait;
            // The dome reads in its own colours: ready lifts it, busy leaves it lifted.
            if (!a.Munin && Dome.Mine()) return a.Id == "dome" ? DotReady : DotWait;
            if (Left(a.Id) > 0f) return DotWait;
            // Only reached once the cooldown is done. The rounded cost decides between ready and
            // too weak.
            return Power.Current(a.Munin) >= Mathf.RoundToInt(a.Cost()) ? DotReady : DotWeak;
        }

        // A new character inherits none of the old one's training.
        internal static void ResetCooldowns()
        {
            // Unlike Reset, this also clears the cooldowns kept in the character data, and resets
            // feeding, away timers and the raven seat.
            ReadyAt.Clear();
            ForgetKeptCooldowns();
            LastChance.ResetCooldown();
            BloodFury.ResetCooldown();
            WeakPassive.ResetCooldown();
            Trust.ResetFeeding();
            Trust.ResetAway();
            RavenSeat.Reset(Player.m_localPlayer);
        }

        // Every active ability's remaining cooldown, plus the two passives that keep their own.
        internal static string CooldownReport()
        {
            List<string> parts = new List<string>();
            // Left is called for every active ability here, so asking for the report also seeds
            // ReadyAt from the save for any id not read yet.
            foreach (RavenAbility a in RavenAbilities.All)
            {
                if (a.Passive) continue;
                float left = Left(a.Id);
                parts.Add(a.Name + " " + (left <= 0f ? "готова" : RavenAbilities.Span(left)));
            }
            return "Перезарядки: " + string.Join(", ", parts.ToArray())
                + ". Останній шанс: " + LastChance.Status()
                + ". Кривава лють: " + BloodFury.Status();
        }

        // Remaining cooldown, persisted on the player's custom data so a restart
        // doesn't reset it for free. 0 = ready.
        private static float Left(string id)
        {
            // On the first query for an id, the saved remaining seconds become a deadline: saved
            // 120 at Time.time 50 gives at = 170, and a query at Time.time 100 returns 70. A
            // negative saved value counts as ready. Without a local player the saved value counts
            // as 0.
            float at;
            if (!ReadyAt.TryGetValue(id, out at))
            {
                Player p = Player.m_localPlayer;
                float saved = p != null ? WorldTime.Left(p.m_customData, CooldownKey + id) : 0f;
                at = Time.time + Mathf.Max(0f, saved);
                ReadyAt[id] = at;
            }
            // Positive while cooling, and zero or negative once ready.
            return at - Time.time;
        }

        // Never zero — a thought cooldown typed in as 0.0 would otherwise latch ready forever.
        internal static float CooldownSeconds(string id)
        {
            // Three forms are used. Thoughts, scout, light and strikes go through Trust.Sooner.
            // Leap, shadow and dome pass Hugin's pair to Trust.Lerp, and scream, fury, wings and
            // heal pass Munin's pair, before Trust.RoundTime. Any other id gets 5 seconds.
            switch (id)
            {
                case "thought": return Trust.Sooner(false, Mathf.Max(1f, ThoughtCooldown));
                case "mthought": return Trust.Sooner(true, Mathf.Max(1f, MuninThoughtCooldown));
                case "scout": return Trust.Sooner(false, ScoutCooldown);
                case "light": return Trust.Sooner(false, LightCooldown);
                case "leap": return Trust.RoundTime(Trust.Lerp(false, LeapCooldown, LeapCooldownTop));
                case "shadow": return Trust.RoundTime(Trust.Lerp(false, ShadowCooldown, ShadowCooldownTop));
                case "dome": return Trust.RoundTime(Trust.Lerp(false, DomeCooldown, DomeCooldownTop));
                case "hstrike": return Trust.Sooner(false, Strike.HuginCooldown);
                case "mstrike": return Trust.Sooner(true, Strike.MuninCooldown);
                case "scream": return Trust.RoundTime(Trust.Lerp(true, ScreamCooldown, ScreamCooldownTop));
                case "fury": return Trust.RoundTime(Trust.Lerp(true, FuryCooldown, FuryCooldownTop));
                case "wings": return Trust.RoundTime(Trust.Lerp(true, WingsCooldown, WingsCooldownTop));
                case "heal": return Trust.RoundTime(Trust.Lerp(true, HealCooldown, HealCooldownTop));
                default: return 5f;
            }
        }

        private static void Cooldown(string id)
        {
            // Clamped to at least 1 second again, so a base/Top pair that works out to 0 still
            // gives a one-second cooldown.
            float s = Mathf.Max(1f, CooldownSeconds(id));
            // Stamps both the in-memory deadline and the kept remaining seconds. Left reads the
            // kept value only when ReadyAt has no entry.
            ReadyAt[id] = Time.time + s;
            Player p = Player.m_localPlayer;
            if (p != null) WorldTime.Set(p.m_customData, CooldownKey + id, s);
        }

        internal static void Register()
        {
            // ZRoutedRpc.instance is used without a null check, so this must run after the routed
            // RPC system exists.
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
            RavenTalk.Register();
            Fury.Register();
            LeapFx.Register();
            RitualFx.Register();
            ScreamFx.Register();
            LastChance.Register();
            BloodFury.Register();
            WingsFx.Register();
            Shadow.Register();
            ShoulderLife.Register();
            Fear.Register();
            RavenAura.Register();
            Dome.Register();
            Strike.Register();
            Marks.Register();
        }

        /// <summary>
        /// Called every frame. The ticks that need no player come first, then the scout and ore
        /// timers, then the ticks that need the player, and finally the block that runs at most
        /// once every half second.
        /// </summary>
        internal static void Update(Plugin plugin)
        {
            RavenItem.TickIcons();
            Shoulder.Tick();
            Slow.Frame();
            RavenLight.Tick();
            WingsFx.Tick();
            RavenBook.Update();
            RavenKeys.Update();
            DropLook.Tick();
            Shadow.TickOthers();
            Dome.Tick();
            Marks.Tick();
            // _scoutUntil above 0 means a scout is running. TickScout moves it through its phases
            // and ends it.
            if (_scoutUntil > 0f) TickScout();

            // Ore pins wait out their window.
            if (_orePinsUntil > 0f && Time.time >= _orePinsUntil) ClearOre();

            Player p = Player.m_localPlayer;
            // Without a local player, the scout and ore timers have still ticked above, but
            // nothing that needs the player runs.
            if (p == null) return;

            Leap.Tick(p);
            Shadow.Tick(p);
            WeakPassive.Tick(p);

            ItemDrop.ItemData huginItem, muninItem;
            RavenItem.Worn(p, out huginItem, out muninItem);

            // StrikeAbility sets _nextSync to 0 so this block runs on the next frame instead of
            // waiting out the half second.
            if (Time.time >= _nextSync)
            {
                _nextSync = Time.time + 0.5f;
                RavenItem.KeepSingle(p);   // before anything counts them
                Perks.Sync(p);
                Power.Tick(p);
                Perks.ShoulderName(p);
                Strike.Watch(p);
                // A raven counts as present for the shoulder only when worn and not away. The
                // shown trust level is 0 for a raven not worn.
                Shoulder.Publish(p, huginItem != null && !Trust.Away(huginItem),
                    muninItem != null && !Trust.Away(muninItem),
                    huginItem != null ? Trust.ShownLevel(false, huginItem) : 0,
                    muninItem != null ? Trust.ShownLevel(true, muninItem) : 0);
                RavenLight.Publish(p);
                WingsFx.Publish(p);
                Shadow.Publish(p);
                Fury.Publish(p);
                Outfits.Publish(p, huginItem, muninItem);
                PovBelt.Tick(p);
                RavenSeat.Tick(p);
                Loyal.Tick(p);
                RavenTalk.Tick(p);
                Trust.Tick(p);
                Backup.Tick(p);
                MuninDeeds.Tick(p);
                Cozy.Tick(p);
            }
        }

        /// <summary>
        /// Side-effect free apart from the message, which includes the countdown. Every ability
        /// calls this before Power.Spend, so an ability still cooling never costs power.
        /// </summary>
        private static bool Ready(Player p, string id, string what)
        {
            float left = Left(id);
            if (left <= 0f) return true;
            RavenMsg.Center(p, what + ". Зачекай " + RavenAbilities.Span(left), 1);
            return false;
        }

        // Plays a gesture, unless gestures are switched off in the config. The power,
        // eating and hip-equip clips go straight to the animator as triggers — and not
        // while the player is attacking or drawing a bow; everything else is an emote.
        private static void Animate(Player p, string what)
        {
            // Returns quietly when gestures are off, there is no player, or the name is empty.
            if (!Animations || p == null || string.IsNullOrEmpty(what)) return;
            try
            {
                // These three names become animator triggers. Without the reflected animator, or
                // mid-attack or while drawing a bow, no gesture plays at all.
                if (what == "gpower" || what == "eat" || what == "equip_hip")
                {
                    ZSyncAnimation anim = ZAnim != null ? ZAnim.GetValue(p) as ZSyncAnimation : null;
                    if (anim != null && !p.InAttack() && !p.IsDrawingBow()) anim.SetTrigger(what);
                }
                else p.StartEmote(what, true);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven ability gesture failed: " + e.Message);
            }
        }

        // Said through the raven, the same way its own abilities speak.
        internal static void SayFromShoulder(Player p, bool munin, string line) { Speak(p, munin, line); }

        // Passives speak up only some of the time.
        internal static bool PassiveSpeaks()
        {
            // Random.value lies between 0 and 1, so the default 0.6 speaks about 60% of the time.
            return UnityEngine.Random.value < PassiveTalkChance;
        }

        // Hugin is off scouting until he's back.
        internal static bool Scouting()
        {
            // Both conditions are needed. HuginAway is set by Scout and cleared by Report or
            // EndScout, while the time check ends Scouting at the return time even before Report
            // has run on that frame.
            return Shoulder.HuginAway && Time.time < _scoutBackAt;
        }

        /// <summary>
        /// Clamped at 0, so it never shows a negative wait after Hugin is due back.
        /// </summary>
        internal static float ScoutLeft() { return Mathf.Max(0f, _scoutBackAt - Time.time); }

        private static void StrikeAbility(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Use already checked the worn item and whether the raven is busy. This method repeats
            // those checks, then asks Strike.Refused, then runs Ready, then Power.Spend, and a
            // failure at any step leaves no cooldown behind.
            if (item == null) return;
            if (Strike.Busy(p, munin))
            {
                RavenMsg.Center(p, Plugin.RavenName(munin) + " ще в польоті", 1);
                return;
            }
            string why = Strike.Refused(p);
            if (why != null) { RavenMsg.Center(p, why, 1); return; }
            string id = munin ? "mstrike" : "hstrike";
            if (!Ready(p, id, munin ? "Мунін ще чистить кігті" : "Хугін ще переводить подих")) return;
            if (!Power.Spend(p, munin, munin ? Strike.MuninCost : Strike.HuginCost)) return;
            Cooldown(id);
            Strike.Launch(p, munin, item);
            _nextSync = 0f;   // publish the raven's absence with the call, not a half second later
        }

        // A strike's line, if the words have one for the tag.
        internal static void StrikeSay(bool munin, string tag)
        {
            // No fallback line: when the words have nothing for the tag, the raven stays silent.
            Player p = Player.m_localPlayer;
            if (p == null || Plugin.Instance == null) return;
            string line = Plugin.Instance.ComposeTagged(p, munin, tag);
            if (!string.IsNullOrEmpty(line)) Speak(p, munin, line);
        }

        // The dome's own lines come from the words files, with the fallback only
        // showing when there is none.
        internal static void DomeSay(string tag, string fallback)
        {
            // Always speaks as Hugin. The fallback is used when there is no plugin instance or the
            // tagged line is empty.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, tag) : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? fallback : line);
        }

        // One sentence: shown over the local player, the raven animated, and the
        // same line sent to the players nearby.
        private static void Speak(Player p, bool munin, string line)
        {
            // The quiet time is measured on the line before Grammar.Fix changes it. The fixed line
            // is what is shown and what is sent.
            Cozy.Quiet(SaySeconds(line));
            line = Grammar.Fix(line, p);
            Say(p, munin, line);
            // The animator's talk trigger and the body's Wake are both skipped when the raven's
            // shoulder object isn't there.
            Animator anim = Shoulder.LocalAnimator(munin);
            if (anim != null) anim.SetTrigger("talk");      // the head's part
            ShoulderLife lifeScript = Shoulder.LocalLife(munin);
            if (lifeScript != null) lifeScript.Wake(4f);   // "talk" is only the head — the body wakes too
            // Without the routed RPC system the line is shown locally only.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            // Written as name, position, raven flag and line; OnSay reads them back in exactly
            // this order.
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            pkg.Write(munin);
            pkg.Write(line);
            // Sent to everybody. OnSay drops the sender's own copy by comparing session ids.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSay, pkg);
        }

        // Over the speaker's head: the mod's own speech window when it's on,
        // else the game's NPC text.
        private static void Say(Player who, bool munin, string line)
        {
            // The speech window and the NPC text are mutually exclusive. Both use SaySeconds for
            // the display time.
            if (RavenSpeech.Enabled)
            {
                RavenSpeech.ShowShoulder(who, munin, SaySeconds(line), line);
                return;
            }
            if (Chat.instance == null) return;
            string color = munin ? "#C8102E" : "#FFC94A";
            // The text sits 2.3 units above the speaker and is culled beyond 40 units. The raven's
            // name is coloured per raven.
            Chat.instance.SetNpcText(who.gameObject, Vector3.up * 2.3f, 40f, SaySeconds(line),
                "<color=" + color + ">" + Plugin.RavenName(munin) + "</color>", line, false);
        }

        /// <summary>
        /// Runs on the receiving client for every line broadcast by Speak.
        /// </summary>
        private static void OnSay(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString();
            Vector3 from = pkg.ReadVector3();
            bool munin = pkg.ReadBool();
            string line = pkg.ReadString();
            Player me = Player.m_localPlayer;
            // Skips the listener's own lines and does nothing without a local player or a chat.
            if (me == null || sender == ZDOMan.GetSessionID() || Chat.instance == null) return;
            // Ignored beyond 100 m. Within 30 m the line also quiets Cozy for as long as the line
            // is shown.
            if (Vector3.Distance(me.transform.position, from) > HearRange) return;
            if (Vector3.Distance(me.transform.position, from) < 30f)
                Cozy.Quiet(SaySeconds(line));
            // The speaker is found by display name, taking the first other player with that name.
            // If that player is flagged by Shadow, the whole line is dropped, chat included. If no
            // loaded player matches, only the chat line is added.
            foreach (Player who in Player.GetAllPlayers())
            {
                if (who == null || who == me || who.GetPlayerName() != name) continue;
                if (Shadow.Flagged(who)) return;
                Say(who, munin, line);
                break;
            }
            // The named chat line, for everyone in range.
            {
                string color = munin ? "#C8102E" : "#FFC94A";
                Chat.instance.AddString("<color=" + color + ">" + Plugin.RavenName(munin) + " → " + name + "</color>", line, Talker.Type.Normal, false);
                // Writes 0 into the chat's private m_hideTimer through Traverse, right after the
                // line is added.
                Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f);
            }
        }

        // ---------------------------------------------------------- abilities

        // Indoors, in a cave environment, or sheltered inside a troll cave — no sky to fly into.
        internal static bool UnderRoof(Player p)
        {
            // Any one of the three conditions counts as under a roof.
            if (p.InInterior()) return true;
            if (EnvMan.instance != null && EnvMan.instance.IsEnvironment("Caves")) return true;
            // Shelter alone isn't enough: it only counts when the location at that point is a
            // troll cave.
            if (!p.InShelter()) return false;
            Location loc = Location.GetLocation(p.transform.position, true);
            return loc != null && loc.gameObject.name.StartsWith("TrollCave", StringComparison.Ordinal);
        }

        // Both ravens think — one button each, so their lines rotate instead of colliding.
        private static void Thought(Plugin plugin, Player p, bool munin)
        {
            // Awake thoughts only. The line is composed before paying: an empty line or a failed
            // Spend returns with no cooldown started. Once both succeed, the thought is spoken and
            // passed on to RavenTalk and Trust.
            string id = munin ? "mthought" : "thought";
            if (!Ready(p, id, munin ? "Мунін ще думає" : "Хугін ще думає")) return;
            float cost = munin ? Power.MuninThoughtCost : Power.ThoughtCost;
            string line = plugin.ComposeThought(p, munin);
            if (string.IsNullOrEmpty(line) || !Power.Spend(p, munin, cost)) return;
            Cooldown(id);
            Speak(p, munin, line);
            RavenTalk.AfterThought(p, munin, line);
            Trust.Talked(munin);
        }

        // A sleeping raven only grumbles when nudged, on its own short cooldown.
        private static string AsleepId(bool munin) { return munin ? "mthought_asleep" : "thought_asleep"; }

        /// <summary>
        /// Costs no power and doesn't go through Cooldown. Its deadline is set in ReadyAt only,
        /// never kept in the character data, so a restart makes the grumble ready again.
        /// </summary>
        private static void AsleepThought(Player p, bool munin)
        {
            string id = AsleepId(munin);
            if (!Ready(p, id, Plugin.RavenName(munin) + " тебе ігнорує")) return;
            ReadyAt[id] = Time.time + Mathf.Max(1f, AsleepThoughtCooldown);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "asleep_talk") : null;
            // Each raven has its own fallback line when the words have none for the tag.
            Speak(p, munin, string.IsNullOrEmpty(line)
                ? (munin ? "Відвали." : "Відійди. Я тебе не знаю.") : line);
        }

        // Hugin flies off, clears the map around the player, and on his return pins
        // the enemies, ore and dungeon entrances he saw.
        private static void Scout(Player p)
        {
            // Checks run in this order: already scouting, under a roof, cooldown, then the map and
            // power. A missing map stops before Power.Spend, so no power is spent without one.
            if (Scouting())
            {
                RavenMsg.Center(p, "Хугін уже на розвідці", 1);
                return;
            }
            // Underground there is no air to launch from.
            if (UnderRoof(p))
            {
                RavenMsg.Center(p, "Тут, під землею, Хугіну нікуди злетіти.\nВийди під небо — тоді й розвідаємо.",
                    1);
                return;
            }
            if (!Ready(p, "scout", "Хугін ще відпочиває після розвідки")) return;
            if (Minimap.instance == null || !Power.Spend(p, false, Power.ScoutCost)) return;

            // A previous scout still in its post-return phase is ended first, which removes its
            // enemy pins.
            if (_scoutUntil > 0f) EndScout();
            Cooldown("scout");
            // With the defaults and launch at t, Hugin is back at t + 12 and the scout ends at t +
            // 42. The clamps keep those gaps at no less than 2 s and 5 s.
            _scoutBackAt = Time.time + Mathf.Max(2f, ScoutAwaySeconds);
            _scoutUntil = _scoutBackAt + Mathf.Max(5f, ScoutSeconds);
            _scoutFrom = p.transform.position;
            _nextPins = 0f;
            // The map around the player clears now, flagged as the scout's own exploring.
            Power.Scouting = true;
            try
            {
                if (Explore != null)
                    Explore.Invoke(Minimap.instance, new object[] { p.transform.position, RevealRadius() });
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not clear the map: " + e.Message);
            }
            finally { Power.Scouting = false; }
            Animate(p, "point");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "scout") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Полетів дивитися. Дивись на мапу." : line);
            // From here Scouting is true until the return time, which blocks Hugin's other
            // abilities in Use.
            Shoulder.HuginAway = true;
            SoundBack.PlayNamed(ScoutSound, p.transform, ScoutSoundDelay, ScoutSoundStretch);
            RavenMsg.Center(p, "Хугін полетів на розвідку. Дивись на мапу.", 1);
        }

        /// <summary>
        /// Works in three phases. While Hugin is away it waits, and on his return it places every
        /// mark and reports once, because Report clears HuginAway. After that it refreshes enemy
        /// pins once a second until _scoutUntil.
        /// </summary>
        private static void TickScout()
        {
            if (Time.time >= _scoutUntil) { EndScout(); return; }

            if (Shoulder.HuginAway)
            {
                // Nothing is reported until Hugin is back.
                if (Time.time < _scoutBackAt) return;
                // Enemies are marked around the player's current position, while ore and dungeons
                // are searched around the launch point.
                MarkEnemies();
                // MarkOre must run before MarkDungeons: it clears OrePins, and MarkDungeons adds
                // its pins to that same list.
                MarkOre(_scoutFrom);
                MarkDungeons(_scoutFrom);
                Report();
                return;
            }

            if (Time.time < _nextPins) return;
            MarkEnemies();  // the enemy pins follow them while the scout lasts
        }

        // Enemy pins around the player, re-drawn every second.
        private static void MarkEnemies()
        {
            // The refresh time is stamped first, so the next refresh waits a second even when this
            // one returns early.
            _nextPins = Time.time + 1f;
            ClearPins();
            Player p = Player.m_localPlayer;
            if (p == null || Minimap.instance == null) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, the dead and tamed creatures are skipped, as is anything BaseAI doesn't
                // count as an enemy of the player.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                if (Vector3.Distance(p.transform.position, c.transform.position) > ScoutEnemyRadius * Trust.Mul(false, 0.05f)) continue;
                string name = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
                // The "‼" prefix is what Report counts to tell whether a boss was seen.
                if (c.IsBoss()) name = "‼ " + name;
                Minimap.PinData pin = Minimap.instance.AddPin(c.transform.position, ScoutPin, name);
                Icon(pin, Trophy(c));   // the enemy's trophy, else a skull
                if (c.IsBoss()) pin.m_animate = true;
                Pins.Add(pin);
            }
        }

        // What Hugin came back with: enemies, bosses, ore and dungeons.
        private static void Report()
        {
            // HuginAway is cleared first, so the return branch in TickScout never runs twice. This
            // happens even when the player is gone.
            Shoulder.HuginAway = false;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int total = 0, bosses = 0;
            // Counts the enemy pins placed just before. A pin whose name starts with the boss mark
            // counts as a boss too.
            foreach (Minimap.PinData pin in Pins)
            {
                if (pin == null) continue;
                total++;
                if (pin.m_name != null && pin.m_name.StartsWith("‼")) bosses++;
            }
            string line = total == 0
                ? "Повернувся. Довкола тихо, можна дихати."
                : bosses > 0
                    ? "Повернувся. Ворогів поруч — " + total + ", і серед них бос! Глянь на мапу."
                    : "Повернувся. Ворогів поруч — " + total + ". Вони на мапі.";
            // Ore and dungeon clauses are appended only when their summaries are non-empty. The
            // same facts go to the centre message.
            if (!string.IsNullOrEmpty(_oreSummary)) line += " Руда поруч: " + _oreSummary + ".";
            if (!string.IsNullOrEmpty(_dungeonSummary)) line += " І вхід під землю: " + _dungeonSummary + ".";
            Speak(p, false, line);
            RavenMsg.Center(p, (total == 0 ? "Хугін повернувся: довкола тихо."
                : "Хугін повернувся: ворогів поруч — " + total + ".")
                + (string.IsNullOrEmpty(_oreSummary) ? "" : "\nРуда поруч: " + _oreSummary + ".")
                + (string.IsNullOrEmpty(_dungeonSummary) ? "" : "\nПідземелля: " + _dungeonSummary + "."),
                1);
        }

        // Sets a pin's icon, on the pin and on its element if it's already drawn.
        internal static void Icon(Minimap.PinData pin, Sprite icon)
        {
            // A null pin or icon leaves the pin unchanged. The element is updated too, in case the
            // pin is already drawn.
            if (pin == null || icon == null) return;
            pin.m_icon = icon;
            if (pin.m_iconElement != null) pin.m_iconElement.sprite = icon;
        }

        // The enemy's own trophy from its drop table, else the trophy whose name is
        // closest to its prefab's, else the default enemy icon; cached per name.
        internal static Sprite Trophy(Character c)
        {
            // Keyed by the character's m_name, with null treated as an empty name. Whatever the
            // lookup ends with, including the fallback icon, is cached for that name.
            string key = c.m_name ?? "";
            Sprite cached;
            if (TrophyIcons.TryGetValue(key, out cached)) return cached;
            Sprite icon = null;
            CharacterDrop drops = c.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null)
                foreach (var d in drops.m_drops)
                {
                    ItemDrop item = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                    icon = item.m_itemData.GetIcon();
                    break;
                }
            if (icon == null) icon = KinTrophy(Utils.GetPrefabName(c.gameObject));
            if (icon == null) icon = AbilityIcons.Get("enemy");

            TrophyIcons[key] = icon;
            return icon;
        }

        // The trophy whose name shares the longest start with the prefab's name —
        // more than three letters, or none.
        private static Sprite KinTrophy(string prefab)
        {
            // Looks for the trophy name sharing the longest start with the prefab name, ignoring
            // case. With prefab Wolf_cub and item TrophyWolf, "wolf_cub" and "wolf" share 4
            // characters; 4 is greater than 3, so that trophy is picked. A match needs more than 3
            // shared characters, and ties keep the first item found.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) return null;
            string name = prefab.ToLowerInvariant();
            Sprite best = null;
            int bestLen = 3;
            foreach (GameObject o in ObjectDB.instance.m_items)
            {
                ItemDrop d = o != null ? o.GetComponent<ItemDrop>() : null;
                if (d == null || d.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                // Only items whose object name starts with "Trophy" are compared, using the
                // remainder of the name.
                if (!o.name.StartsWith("Trophy")) continue;
                string trophy = o.name.Substring("Trophy".Length).ToLowerInvariant();
                int same = 0;
                while (same < trophy.Length && same < name.Length && trophy[same] == name[same]) same++;
                if (same <= bestLen) continue;
                bestLen = same;
                best = d.m_itemData.GetIcon();
            }
            return best;
        }

        // One ore deposit found on a flight.
        private sealed class OreFind { public ItemDrop Item; public Vector3 Pos; }

        // Pins the ore deposits around where Hugin flew, for a few minutes.
        private static void MarkOre(Vector3 at)
        {
            // Removes the old ore and dungeon pins, because both share OrePins, and resets the ore
            // summary before searching again.
            ClearOre();
            _oreSummary = null;
            if (Minimap.instance == null || ScoutOreRadius <= 0f) return;
            List<OreFind> found = new List<OreFind>();
            try
            {
                // Each scene object of the three kinds is tested with the first ore its drop table
                // gives. An exception stops the scan but keeps whatever was found so far.
                foreach (MineRock5 rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                foreach (MineRock rock in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                foreach (DropOnDestroyed drop in UnityEngine.Object.FindObjectsByType<DropOnDestroyed>(FindObjectsSortMode.None))
                    Consider(found, at, drop.transform.position, Ore(drop.m_dropWhenDestroyed));
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not look for ore: " + e.Message);
            }

            // byName counts finds per localized name, and kinds keeps the order in which each name
            // was first seen, which is the order the summary uses.
            Dictionary<string, int> byName = new Dictionary<string, int>();
            List<string> kinds = new List<string>();
            foreach (OreFind find in found)
            {
                string name = Localization.instance != null
                    ? Localization.instance.Localize(find.Item.m_itemData.m_shared.m_name)
                    : find.Item.m_itemData.m_shared.m_name;
                Minimap.PinData pin = Minimap.instance.AddPin(find.Pos, ScoutPin, name);
                // The ore's own icon on its pin.
                Icon(pin, find.Item.m_itemData.GetIcon());
                OrePins.Add(pin);
                if (!byName.ContainsKey(name))
                {
                    byName[name] = 0;
                    kinds.Add(name);
                }
                byName[name]++;
            }
            // The pin timer starts only when some ore was pinned. MarkDungeons starts it
            // otherwise.
            if (OrePins.Count > 0) _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;

            // e.g. "мідна руда ×2, олов'яна руда ×1".
            List<string> parts = new List<string>();
            foreach (string kind in kinds)
                parts.Add(kind.ToLowerInvariant() + " ×" + byName[kind]);
            // Ends up empty when nothing was found, and Report then leaves the ore clause out.
            _oreSummary = string.Join(", ", parts.ToArray());

            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven scouting: " + found.Count + " ore deposits marked"
                    + (found.Count > 0 ? " (" + _oreSummary + ")" : ""));
        }

        // Dungeon entrances around where Hugin flew: locations with an interior or a
        // dungeon generator, pinned alongside the ore.
        private static void MarkDungeons(Vector3 at)
        {
            // Only locations with an interior or a dungeon generator count, within DungeonRadius
            // of the launch point.
            _dungeonSummary = null;
            if (Minimap.instance == null || ScoutDungeonRadius <= 0f) return;
            float radius = DungeonRadius();
            Dictionary<string, int> byName = new Dictionary<string, int>();
            List<string> kinds = new List<string>();
            try
            {
                foreach (Location loc in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
                {
                    if (loc == null || (!loc.m_hasInterior && loc.m_generator == null)) continue;
                    if (Vector3.Distance(at, loc.transform.position) > radius) continue;
                    string name = DungeonName(loc.gameObject.name);
                    Minimap.PinData pin = Minimap.instance.AddPin(loc.transform.position, ScoutPin, name);
                    Icon(pin, DungeonIcon());
                    // Added to OrePins, so the next MarkOre or the timer in Update removes these
                    // pins too.
                    OrePins.Add(pin);   // same hold as the ore marks
                    if (!byName.ContainsKey(name))
                    {
                        byName[name] = 0;
                        kinds.Add(name);
                    }
                    byName[name]++;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not look for dungeons: " + e.Message);
            }
            // With no dungeons found, the summary stays null and the timer is left as it is.
            if (kinds.Count == 0) return;
            // If the ore pins already started the timer, the dungeon pins share it; otherwise this
            // starts it.
            if (_orePinsUntil <= 0f) _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;

            List<string> parts = new List<string>();
            // Unlike ore, a dungeon kind only shows a count when there is more than one.
            foreach (string kind in kinds) parts.Add(byName[kind] > 1 ? kind + " ×" + byName[kind] : kind);
            _dungeonSummary = string.Join(", ", parts.ToArray());
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven scouting: dungeons marked (" + _dungeonSummary + ")");
        }

        // Location prefab name -> what the raven calls it.
        private static readonly KeyValuePair<string, string>[] DungeonNames = new[]
        {
            new KeyValuePair<string, string>("SunkenCrypt", "затоплений склеп"),
            new KeyValuePair<string, string>("Crypt", "поховальна камера"),
            new KeyValuePair<string, string>("TrollCave", "печера тролів"),
            new KeyValuePair<string, string>("MountainCave", "морозна печера"),
            new KeyValuePair<string, string>("Mistlands_DvergrTownEntrance", "заражена шахта"),
            new KeyValuePair<string, string>("Hildir", "схованка, яку шукає Гільдір"),
        };

        /// <summary>
        /// Matches the object name against each prefix in order; a name that matches none gets the
        /// generic word.
        /// </summary>
        private static string DungeonName(string objectName)
        {
            foreach (var d in DungeonNames)
                if (objectName.StartsWith(d.Key, StringComparison.Ordinal)) return d.Value;
            return "підземелля";
        }

        // Every dungeon pin wears the crypt key's icon.
        private static Sprite _dungeonIcon;

        private static Sprite DungeonIcon()
        {
            // Cached once found. A missing item leaves the cache null, so the lookup is tried
            // again on the next call.
            if (_dungeonIcon != null) return _dungeonIcon;
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("CryptKey") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            _dungeonIcon = drop != null ? drop.m_itemData.GetIcon() : null;
            return _dungeonIcon;
        }

        // Ore behind a boss is shown only once that boss is down.
        private static bool OreKnown(ItemDrop ore)
        {
            // The first ore-boss entry whose key starts the prefab name decides. An ore with no
            // entry is always shown.
            string name = ore.gameObject.name;
            foreach (var t in OreBoss)
                if (name.StartsWith(t.Key, StringComparison.Ordinal)) return BossBeaten(t.Value);
            return true;
        }

        // The world's key, or the player's own.
        private static bool BossBeaten(string key)
        {
            // Either a world key or the player's own unique key counts as the boss being defeated.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            Player p = Player.m_localPlayer;
            return p != null && p.HaveUniqueKey(key);
        }

        private static void Consider(List<OreFind> found, Vector3 at, Vector3 pos, ItemDrop ore)
        {
            // Stops adding at 60 finds, and skips ore whose boss isn't down yet.
            if (ore == null || found.Count >= 60 || !OreKnown(ore)) return;
            // The ore radius is scaled by Hugin's Trust.Mul, with 0.05 as the step handed to it.
            if (Vector3.Distance(at, pos) > ScoutOreRadius * Trust.Mul(false, 0.05f)) return;
            // A second find of the same prefab within 6 m of an earlier one is ignored, so
            // overlapping drop sources at one deposit make a single pin.
            foreach (OreFind known in found)   // one pin per prefab per deposit point
                if (known.Item == ore && Vector3.Distance(known.Pos, pos) < 6f) return;
            found.Add(new OreFind { Item = ore, Pos = pos });
        }

        // The first ore a drop table gives, if it gives one.
        private static ItemDrop Ore(DropTable table)
        {
            // A null table or drop list gives null, and Consider then skips the object.
            if (table == null || table.m_drops == null) return null;
            foreach (var d in table.m_drops)
            {
                ItemDrop it = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
                if (IsOre(it)) return it;
            }
            return null;
        }

        // Ore or Scrap in the prefab name.
        private static bool IsOre(ItemDrop it)
        {
            if (it == null) return false;
            // Case-sensitive substring tests on the prefab name, anywhere in the name.
            string n = it.gameObject.name;
            return n.IndexOf("Ore", StringComparison.Ordinal) >= 0
                || n.IndexOf("Scrap", StringComparison.Ordinal) >= 0;
        }

        private static void ClearOre()
        {
            // Removes ore and dungeon pins together, then stops the timer by setting it to 0.
            if (Minimap.instance != null) foreach (Minimap.PinData p in OrePins) if (p != null) Minimap.instance.RemovePin(p);
            OrePins.Clear();
            _orePinsUntil = 0f;
        }

        private static void EndScout()
        {
            // Ends the scout and its enemy pins. Ore and dungeon pins are left alone and expire on
            // their own timer.
            ClearPins();
            _scoutUntil = 0f;
            Shoulder.HuginAway = false;
        }

        private static void ClearPins()
        {
            // Pins are removed from the map only when it exists, but the list is cleared either
            // way.
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in Pins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            Pins.Clear();
        }


        // --------------------------------------------------------- fireflies (Hugin)

        private static void LightAbility(Player p)
        {
            // Reached only while the glowbug is dark, because Use switches a lit one off before
            // dispatching here.
            if (!Ready(p, "light", "Хугін ще шукає світляка")) return;
            if (!Power.Spend(p, false, Power.LightCost)) return;
            Cooldown("light");
            RavenLight.Start(p);
            // The new light state is published right away rather than waiting for the half-second
            // sync in Update.
            RavenLight.Publish(p);
            Animate(p, "toast");

            // The light comes on whether or not he gets chatty about it.
            if (UnityEngine.Random.value >= LightTalkChance) return;
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "light") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Тримай світло. Тепер хоч видно, куди ти вступаєш." : line);
        }

        // --------------------------------------------- Hugin's upward arc (Hugin)

        private static void LeapAbility(Player p)
        {
            // Refused while the leap is still active, before the cooldown is even checked.
            if (Leap.On(p)) { RavenMsg.Center(p, "Злет Хугіна ще діє: стрибай", 1); return; }
            if (!Ready(p, "leap", "Хугін ще не готовий підкинути тебе")) return;
            if (!Power.Spend(p, false, Power.LeapCost)) return;
            Cooldown("leap");
            Leap.Start(p);
            LeapFx.Feathers(p);
            Animate(p, "cheer");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "leap") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Стрибай, поки закляття тримає. І стеж за часом." : line);
        }

        // ---------------------------------------------- the mortal slips away (Hugin)

        private static void ShadowAbility(Player p)
        {
            // Refused while the player is already hidden, before the cooldown or power is touched.
            if (Shadow.On(p)) { RavenMsg.Center(p, "Ти вже в тіні", 1); return; }
            if (!Ready(p, "shadow", "Хугін ще не готовий сховати тебе")) return;
            if (!Power.Spend(p, false, Power.ShadowCost)) return;
            Cooldown("shadow");
            Shadow.Start(p);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "shadow") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Тепер тебе ніхто не бачить. Заходь зі спини." : line);
        }

        // ------------------------------------------- the roost raised over you (Hugin)

        private static void DomeAbility(Player p, ItemDrop.ItemData hugin)
        {
            // Dome.Refused is checked first and its text shown as is. Raise gets Hugin's shown
            // trust level, or 1 when no item was passed.
            string why = Dome.Refused(p);
            if (why != null) { RavenMsg.Center(p, why, 1); return; }
            if (!Ready(p, "dome", "Хугін ще не відпочив після купола")) return;
            if (!Power.Spend(p, false, Power.DomeCost)) return;
            Cooldown("dome");
            Dome.Raise(p, hugin != null ? Trust.ShownLevel(false, hugin) : 1);
            Animate(p, "cheer");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "dome") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Стань під крило. Хай чекають." : line);
        }

        // ------------------------------------------- the berserk bonus for Munin (Munin)

        // Munin's fury: its status, its sound, the gesture (or just the effect while
        // the player is busy attacking or drawing a bow), and a line.
        private static void FuryAbility(Player p)
        {
            // Refused while the fury status is already on the player.
            if (p.GetSEMan().HaveStatusEffect(Fury.Hash)) { RavenMsg.Center(p, "Лють уже палає", 1); return; }
            if (!Ready(p, "fury", "Мунін ще не охолов")) return;
            if (!Power.Spend(p, true, Power.FuryCost)) return;
            Cooldown("fury");
            Fury.Start(p);
            Fury.Publish(p);
            Fury.PlaySound(p);
            // With gestures on and the player free, the fury gesture and the power animation play.
            // Otherwise only the effect plays, so the fury still shows.
            if (Animations && !p.InAttack() && !p.IsDrawingBow()) { Fury.Gesture(); Animate(p, "gpower"); }
            else Fury.PlayFx(p);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "fury") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "РУБАЙ ЇХ, СУКА!" : line);
        }

        // ---------------------------------------- the mead's blessing for Munin (Munin)

        // A tailwind for the player, with its burst of effect.
        private static void WingsAbility(Player p)
        {
            // Refused while the wings status is already on the player.
            if (p.GetSEMan().HaveStatusEffect(Wings.Hash))
            { RavenMsg.Center(p, "Попутний вітер уже несе тебе", 1); return; }
            if (!Ready(p, "wings", "Мунін ще не відсапався")) return;
            if (!Power.Spend(p, true, Power.WingsCost)) return;
            Cooldown("wings");
            Wings.Start(p);
            WingsFx.Burst(p);
            WingsFx.Publish(p);
            Animate(p, "challenge");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "wings") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "НОГИ В РУКИ, СУКА!" : line);
        }

        // Munin patches the player up — not when already healing or at full health.
        private static void HealAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(RavenHeal.Hash))
            { RavenMsg.Center(p, "Мунін уже тебе латає", 1); return; }
            // Counts as full within half a point of maximum health: 99.6 of 100 is refused. The
            // refusal text goes through Grammar.Fix for the player.
            if (p.GetHealth() >= p.GetMaxHealth() - 0.5f)
            { RavenMsg.Center(p, Grammar.Fix("Ти й так {цілий|ціла}, нема чого латати", p), 1); return; }
            if (!Ready(p, "heal", "Мунін ще не зібрався з силами")) return;
            if (!Power.Spend(p, true, Power.HealCost)) return;
            Cooldown("heal");
            RavenHeal.Start(p);
            ShoulderLife.Hug(p);   // the raven settles in to stitch
            Animate(p, "equip_hip");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "heal") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "ЖРИ, НЕ ЗДИХАЙ МЕНІ ТУТ!" : line);
        }

        // ------------------------------------------------ the shared howl (Munin)

        private static void Scream(Player p)
        {
            // Cooldown and power are taken before looking for enemies, so a scream at nothing
            // still costs both.
            if (!Ready(p, "scream", "Мунін ще хрипить після крику")) return;
            if (!Power.Spend(p, true, Power.ScreamCost)) return;
            Cooldown("scream");
            Animate(p, "roar");
            ScreamFx.Play(p);
            Shadow.Reveal(p, false);   // shouting gives the player away

            int shaken = 0;
            List<Character> frightened = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only living, untamed enemies of the player count, within ScreamRadius scaled by
                // Munin's Trust.Mul.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                Vector3 d = c.transform.position - p.transform.position;
                if (d.magnitude > ScreamRadius * Trust.Mul(true, 0.05f)) continue;

                // Every enemy in range staggers; all but bosses also flee.
                c.Stagger(d.normalized);
                // Bosses stagger but aren't passed to Fear, so they don't flee.
                if (!c.IsBoss()) frightened.Add(c);
                shaken++;
            }

            // Called even when the list is empty, with the player's position as the point enemies
            // flee from.
            Fear.Frighten(p.transform.position, frightened);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "scream") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "ГЕТЬ, СУКИ!" : line);
            // The extra top-left message appears only when nothing at all was in range.
            if (shaken == 0) p.Message(MessageHud.MessageType.TopLeft, "Мунін накричав на порожнечу");
        }
    }
}

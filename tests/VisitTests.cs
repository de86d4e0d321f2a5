/*
 * Tests the raven features of the plugin (planned visits, quick ravens after an event, ravens worn
 * on the shoulder, the diary, phrase files and lines from other players) by running a simulated
 * world for a number of seconds with Loop.Run and checking player data, console lines, speech
 * cards and the chat buffer. Ravens is the shared set-up: its constructor plans the next visit
 * four days ahead and clears the pauses between ravens, and its Dispose restores the edited phrase
 * files, the biome and the hero's custom data, then waits for landed birds to leave. VisitTests
 * builds one Ravens per test, because xUnit creates a new test-class instance for each test, and
 * disposes it after undoing encumbrance and the player model but before clearing the world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>Shared set-up for the visit and admin tests: the game's ravens, what they say, other players.</summary>
    internal sealed class Ravens : IDisposable
    {
        private readonly World _world;

        /// <summary>No raven is due: the planned visit is four days ahead and no pause is left, unless a test says otherwise.
        /// Dispose gives the hero back his saved data and his land.</summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>(Player.m_localPlayer.m_customData);

        /// <summary>
        /// The field initializer for _saved runs before this body, so it holds the hero's data from
        /// before the four-day plan below, and Dispose restores that older data.
        /// </summary>
        public Ravens(World world)
        {
            _world = world;
            // Example: at world time 1000 s with an 1800 s day this gives 1000 + 7200 = 8200 s.
            double next = ZNet.instance.GetTimeSeconds() + 4 * EnvMan.instance.m_dayLengthSec;
            // The "R" format with the invariant culture round-trips the double exactly, so
            // NextVisit parses back the same value.
            Player.m_localPlayer.m_customData["WeldaVex.nextVisit"] = next.ToString("R", CultureInfo.InvariantCulture);
            ClearPauses();
        }

        /// <summary>The game's Hugin or Munin standing in the world.</summary>
        public static Raven Bird(bool munin) => Raven.m_instances.First(r => r.m_isMunin == munin);

        /// <summary>
        /// A raven counts as landed only while its visual child is active; a raven hidden in any
        /// other way counts as away.
        /// </summary>
        public static bool Landed(Raven r) => r.m_visual.activeSelf;

        /// <summary>Runs the world in one-second steps; true as soon as the raven has landed.</summary>
        public static bool LandsWithin(Raven r, float seconds)
        {
            // The time is checked in whole steps: 70 gives at most 70 one-second runs, and a
            // fractional limit such as 2.5 still gives three (t = 0, 1, 2).
            for (float t = 0f; t < seconds; t += 1f)
            {
                Loop.Run(1f);
                if (Landed(r)) return true;
            }
            // Reached only after every step has run, so a false result has still moved the world
            // on by the whole time.
            return false;
        }

        /// <summary>The lines of the speech cards now shown over a talker (the raven, or the player for a shoulder raven).</summary>
        public static string[] Cards(GameObject talker) =>
            UnityEngine.Object.FindObjectsByType<SpeechCard>(FindObjectsSortMode.None)
                .Where(c => c.Talker == talker && !c.Ending)
                .Select(c => c.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.name == "text").text).ToArray();

        /// <summary>A card's words without the colour and bold marks it puts on the names.</summary>
        public static string Plain(string card) => System.Text.RegularExpressions.Regex.Replace(card, "<[^>]+>", "");

        /// <summary>Runs the world in one-second steps until a card shows over the talker; its line, or null.</summary>
        public static string SaysWithin(GameObject talker, float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f)
            {
                Loop.Run(1f);
                // The cards are searched again after each step, because a card that is ending is
                // left out.
                string[] cards = Cards(talker);
                // When several cards show, the last one found is returned;
                // FindObjectsSortMode.None gives no promise about their order.
                if (cards.Length > 0) return cards.Last();
            }
            // Null means no card showed in time, which tests use to check that a raven stayed
            // silent.
            return null;
        }

        public static double NextVisit(Player p) => double.Parse(World.Data(p, "WeldaVex.nextVisit"), CultureInfo.InvariantCulture);

        /// <summary>Moves the world clock to just after the planned visit and lets the 5-second tick see it.</summary>
        public static void ReachPlannedVisit(Player p)
        {
            // One second past the plan, so a check that compares the time with the plan sees it as
            // reached.
            World.Clock(NextVisit(p) + 1.0);
            // Six seconds is longer than the 5-second tick, so at least one tick runs whatever its
            // phase.
            Loop.Run(6f);
        }

        /// <summary>Clears the pauses between ravens (the last visit and reaction, the calm pause) left by earlier tests.</summary>
        public static void ClearPauses()
        {
            // Traverse reaches the plugin's private fields by name, so these strings must match
            // the field names.
            Traverse t = Traverse.Create(Plugin.Instance);
            // A time far in the past, so any pause measured from the last visit or reaction has
            // already run out.
            t.Field("_lastVisit").SetValue(-99999f);
            t.Field("_lastReactive").SetValue(-99999f);
            t.Field("_quietCooldown").SetValue(-1f);
        }

        /// <summary>A creature standing near the hero.</summary>
        public Character Foe(string name) => _world.Creature("$enemy_" + name.ToLowerInvariant(), Vector3.forward * 3f, health: 10f);

        /// <summary>
        /// Maps each edited file path to its content before the first Edit; Dispose writes these
        /// contents back.
        /// </summary>
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();

        public static string PhraseDir => Path.Combine(Paths.ConfigPath, Plugin.Name);

        /// <summary>Writes a phrase file as the player would edit it; Dispose puts the old one back.</summary>
        public void Edit(string file, params string[] lines)
        {
            string path = Path.Combine(PhraseDir, file);
            // Only the first edit of a path saves its content, so a second edit cannot replace the
            // real original with the first edit's lines.
            if (!_files.ContainsKey(path)) _files[path] = File.ReadAllText(path);
            // Each given string becomes one line of the file, just as a player would save it.
            File.WriteAllLines(path, lines);
        }

        /// <summary>Another player standing at the given distance from the hero.</summary>
        public Player Other(string name, float distance)
        {
            // The Player component is added to a spawned networked object, and the name set below
            // is the one that cards and packages use.
            Player p = _world.Spawn<ZNetView>(name, Vector3.right * distance).gameObject.AddComponent<Player>();
            p.SetPlayerName(name);
            return p;
        }

        /// <summary>A package with the values written in order.</summary>
        public static ZPackage Package(params object[] values)
        {
            // The values are written in the order given, the order the receiver reads them in; a
            // value of any type not listed below is skipped without writing anything.
            var pkg = new ZPackage();
            foreach (object v in values)
                switch (v)
                {
                    case string x: pkg.Write(x); break;
                    case bool x: pkg.Write(x); break;
                    case long x: pkg.Write(x); break;
                    // Ints and longs are written by separate overloads, so a plain literal such as
                    // 5 is written as an int, not as a long.
                    case int x: pkg.Write(x); break;
                    case Vector3 x: pkg.Write(x); break;
                    case Quaternion x: pkg.Write(x); break;
                }
            return pkg;
        }

        /// <summary>A creature's hit that leaves the hero under 15 % health, then the hero lives on.</summary>
        public void NearDeath(Player p)
        {
            // The damage is the current health minus a tenth of the maximum: at 100 of 100 health
            // the hit deals 90 and leaves 10, which is under 15 %; this is why tests restore full
            // health before a second call.
            World.Hit(p, p.GetHealth() - p.GetMaxHealth() * 0.1f, Foe("Greydwarf"));
        }

        /// <summary>
        /// The order matters: the files and data are put back first, then the world runs until both
        /// birds have gone, so the next test starts with none landed.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, string> f in _files) File.WriteAllText(f.Key, f.Value);
            Plugin.Instance.RemoveOurTexts();
            Player.m_localPlayer.SetCurrentBiome(Heightmap.Biome.Meadows);
            // The data is cleared before copying so that keys added during the test (such as the
            // last tag or known lands) are removed, not only those that existed before.
            Player.m_localPlayer.m_customData.Clear();
            foreach (KeyValuePair<string, string> kv in _saved) Player.m_localPlayer.m_customData[kv.Key] = kv.Value;
            // At most 60 one-second runs, so a bird that never leaves cannot hold the test
            // forever.
            for (int i = 0; i < 60 && (Landed(Bird(false)) || Landed(Bird(true))); i++) Loop.Run(1f);
        }
    }

    /// <summary>
    /// Tests in the "world" collection share the World fixture and xUnit runs them one after
    /// another, so the shared static state (config, clock, ravens) is never used by two tests at
    /// once.
    /// </summary>
    [Collection("world")]
    public sealed class VisitTests : IDisposable
    {
        private readonly World _world;
        private readonly Ravens _ravens;
        private Player P => _world.Player;

        public VisitTests(World world)
        {
            _world = world;
            _ravens = new Ravens(world);
        }

        /// <summary>The hero takes on more than he can carry; the ravens always remark on a moment, and may again.</summary>
        private void Overload()
        {
            // With Munin's chance at 0 every reaction is Hugin's; a word chance of 100 and a talk
            // chance of 0 make the moment always give a single raven's line, and 20 lines per 10
            // minutes keeps the rate limit from blocking it.
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            World.Set("5. Raven items", "Moment word chance", 100f);
            World.Set("5. Raven items", "Moment talk chance", 0f);
            World.Set("5. Raven items", "Own lines per 10 minutes", 20f);
            // The per-kind wait times left by earlier tests are emptied, so no kind of moment is
            // still waiting.
            Traverse.Create(typeof(RavenTalk)).Field("NextKind").GetValue<Dictionary<Ev, float>>().Clear();
            P.SetEncumbered(true);
        }

        /// <summary>One count from the console's «raven diary» line.</summary>
        private static int DiaryCount(string what)
        {
            // Only the first console line is read; it holds the counts.
            string line = World.Console("raven diary")[0];
            // The number after the given word and a space is taken: for a word X and the text "X
            // 12" it returns 12; a word that is not found gives an empty group and int.Parse
            // throws.
            return int.Parse(System.Text.RegularExpressions.Regex.Match(line, what + @" (\d+)").Groups[1].Value);
        }

        public void Dispose()
        {
            P.SetEncumbered(false);
            P.SetPlayerModel(0);
            _ravens.Dispose();
            _world.Clear();
        }

        [Fact]
        public void APlannedVisitLandsARavenThatWaitsForE()
        {
            // With Munin's chance at 0 the planned visit is always Hugin's.
            World.Set("1. Visits", "Munin chance percent", 0);
            // A tick sees the plan from the constructor, four days ahead, and no raven comes yet.
            Loop.Run(6f);
            double planned = Ravens.NextVisit(P);
            Raven hugin = Ravens.Bird(false);
            Assert.False(Ravens.Landed(hugin));

            Ravens.ReachPlannedVisit(P);
            Assert.True(Ravens.Landed(hugin));
            Assert.True(hugin.m_exclamation.activeSelf);
            Assert.NotNull(World.Data(P, "WeldaVex.lastTag"));
            // Landing moves the plan on by at least three days beyond the one it fulfilled.
            Assert.True(Ravens.NextVisit(P) >= planned + 3 * EnvMan.instance.m_dayLengthSec);
            // The title and text are taken now, to show that they stay the same while the raven
            // waits.
            string title = hugin.GetHoverText();
            string text = Plugin.CurrentText(hugin).m_text;

            // A minute without pressing E leaves the raven landed, with the same hover text.
            Loop.Run(60f);
            Assert.True(Ravens.Landed(hugin));
            Assert.Equal(title, hugin.GetHoverText());
            Assert.True(hugin.Interact(P, false, false));
            // Half a second lets the card appear after the interaction.
            Loop.Run(0.5f);
            Assert.False(hugin.m_exclamation.activeSelf);
            // The Hugin colour marks the card; Plain removes the tags before comparing with the
            // text.
            Assert.Contains(Ravens.Cards(hugin.gameObject), c => c.Contains("#6EC1FF") && Ravens.Plain(c).Contains(text));
        }

        [Fact]
        public void ANarrowEscapeBringsAQuickRavenThatSaysItsLineAtOnce()
        {
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            Diary.ClearEvents();
            Raven hugin = Ravens.Bird(false);
            _ravens.NearDeath(P);
            // Forty seconds after the near death the raven is not yet there, and thirty more bring
            // it, so it lands between 40 and 70 s.
            Loop.Run(40f);
            Assert.False(Ravens.Landed(hugin));
            Loop.Run(30f);
            Assert.True(Ravens.Landed(hugin));
            // A quick raven does not wait for E: no exclamation is shown and its card appears at
            // once.
            Assert.False(hugin.m_exclamation.activeSelf);
            Assert.Equal("near_death", World.Data(P, "WeldaVex.lastTag"));
            Assert.Contains(Ravens.Cards(hugin.gameObject), c => c.Contains("#6EC1FF") && c.Contains("Tester"));
        }

        [Fact]
        public void AQuickRavensLineCountsTheFishCaughtAndTheFishThatGotAway()
        {
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            Diary.ClearEvents();
            PlayerStats stats = Game.instance.GetPlayerProfile().m_playerStats[0];
            stats[PlayerStatType.Fish] = 7;
            stats[PlayerStatType.FishLost] = 2;
            // A single quip for this tag, with the two fish placeholders, so the line said must be
            // this one.
            _ravens.Edit("hugin_quips.txt", "[near_death] Спіймано {fish_all}, втекло {fish_lost}.");
            Raven hugin = Ravens.Bird(false);
            // Full health first, so NearDeath leaves exactly a tenth of the maximum.
            P.SetHealth(P.GetMaxHealth());
            _ravens.NearDeath(P);
            string line = Ravens.SaysWithin(hugin.gameObject, 90f);
            // The stats are reset before the assert, so a failing check does not leave them set
            // for later tests.
            stats[PlayerStatType.Fish] = stats[PlayerStatType.FishLost] = 0;
            Assert.Contains("Спіймано 7, втекло 2.", Ravens.Plain(line));
        }

        [Fact]
        public void AQuickRavenSkipsADullEventAndWaitsOutTheBusyPauseAfterTheLastRaven()
        {
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            // At 81 the near death does not reach the minimum importance, so no raven comes within
            // 70 s.
            World.Set("3. Reactive Hugin", "Min importance", 81);
            // Both cooldowns at zero leave the busy pause as the only wait between ravens.
            World.Set("3. Reactive Hugin", "Cooldown minutes", 0f);
            World.Set("3. Reactive Hugin", "Cooldown minutes max", 0f);
            World.Set("3. Reactive Hugin", "Busy cooldown minutes", 2f);
            World.Set("5. Raven items", "Own lines per 10 minutes", 20f);
            Diary.ClearEvents();
            Raven hugin = Ravens.Bird(false);
            _ravens.NearDeath(P);
            Assert.False(Ravens.LandsWithin(hugin, 70f));

            World.Set("3. Reactive Hugin", "Min importance", 40);
            // Once the threshold is lowered to 40 the raven lands within 10 s.
            Assert.True(Ravens.LandsWithin(hugin, 10f));
            Loop.Run(20f);
            P.SetHealth(P.GetMaxHealth());
            _ravens.NearDeath(P);
            // The second near death comes about 20 s after the first landing; with a 2-minute busy
            // pause counted from about that landing, the raven is not there 105 s after it and
            // lands by 135 s.
            Assert.False(Ravens.LandsWithin(hugin, 85f));
            Assert.True(Ravens.LandsWithin(hugin, 30f));
        }

        [Fact]
        public void AWornRavenSpeaksFromTheShoulderAndNoneComesWhileBothAreAway()
        {
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            World.Set("5. Raven items", "Own lines per 10 minutes", 20f);
            // Both ravens are worn, so a reaction is spoken from the player's shoulder and the
            // standing bird stays away.
            ItemDrop.ItemData hugin = _world.Seat(false, 1), munin = _world.Seat(true, 1);
            Diary.ClearEvents();
            _ravens.NearDeath(P);
            Assert.Contains("#6EC1FF", Ravens.SaysWithin(P.gameObject, 70f));
            Assert.False(Ravens.Landed(Ravens.Bird(false)));

            Ravens.ClearPauses();
            // An hour ahead in world time, in the same "R" format the plugin reads.
            string until = (ZNet.instance.GetTimeSeconds() + 3600).ToString("R", CultureInfo.InvariantCulture);
            hugin.m_customData["RavenWatch_awayUntil"] = until;
            munin.m_customData["RavenWatch_awayUntil"] = until;
            Loop.Run(30f);
            // The log size is taken here, so the check below looks only at lines written
            // afterwards.
            int log = BepInEx.Logging.Logger.Lines.Count;
            P.SetHealth(P.GetMaxHealth());
            _ravens.NearDeath(P);
            Assert.Null(Ravens.SaysWithin(P.gameObject, 70f));
            Assert.False(Ravens.Landed(Ravens.Bird(false)));
            Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(log), l => l.Contains("Both ravens are out"));
        }

        [Fact]
        public void AQuickRavenThatCannotLandGivesUpAfterThreeMinutes()
        {
            Raven hugin = Ravens.Bird(false);
            // The inactive bird cannot land; finally makes it active again even when the run
            // throws.
            hugin.gameObject.SetActive(false);
            try
            {
                World.Console("raven quick hugin");
                // 185 seconds is just over three minutes, enough for the quick raven to give up.
                Loop.Run(185f);
            }
            finally { hugin.gameObject.SetActive(true); }
            // Three seconds after being made active the bird still does not land, so the request
            // was dropped, not kept.
            Assert.False(Ravens.LandsWithin(hugin, 3f));
        }

        [Fact]
        public void TheDiaryCountsTheHerosOwnKillsAndTheRavenRemembersANewLand()
        {
            ItemDrop.ItemData hugin = _world.Seat(false, 1);
            // ten lands known from long ago fill its memory of lands: the oldest makes room
            hugin.m_customData["RavenWatch_memory"] = string.Join(";",
                Enumerable.Range(0, 10).Select(i => "biome|Land" + i + "|Meadows|0|0|-1|0|2|0|-9999|"));
            // The count is taken first, because earlier tests may already have added kills.
            int kills = DiaryCount("вбивств");
            // The hero kills a greydwarf and counts once; the wolf's kill of the neck is not the
            // hero's and must not count.
            World.Hit(_ravens.Foe("Greydwarf"), 100f, P);
            World.Hit(_ravens.Foe("Neck"), 100f, _ravens.Foe("Wolf"));
            // Entering the Black Forest is a new land; the 6-second run lets a tick record it.
            P.SetCurrentBiome(Heightmap.Biome.BlackForest);
            Loop.Run(6f);
            Assert.Equal(kills + 1, DiaryCount("вбивств"));
            Assert.Contains("|BlackForest|", World.Data(P, "RavenWatch_lands"));
            Assert.Contains("biome|BlackForest", hugin.m_customData["RavenWatch_memory"]);
            Assert.DoesNotContain("biome|Land0|", hugin.m_customData["RavenWatch_memory"]);
        }

        [Fact]
        public void ANarrowEscapeIsWrittenInTheDiaryOnlyWhenTheHeroLivesEightSecondsOn()
        {
            Loop.Run(6f);
            _ravens.NearDeath(P);
            // Five seconds after the hit is not yet eight seconds, so nothing is written.
            Loop.Run(5f);
            Assert.DoesNotContain("[near_death]", World.Console("raven diary")[0]);
            // Fourteen seconds in all is past eight, so the escape is now in the diary.
            Loop.Run(9f);
            Assert.Contains("[near_death]", World.Console("raven diary")[0]);
        }

        [Fact]
        public void AHeavyLoadMakesTheWornRavenSayALineFromTheShoulder()
        {
            _world.Seat(false, 1);
            Overload();
            // Only Hugin is worn, so the line comes from the shoulder in Hugin's colour.
            Assert.Contains("#6EC1FF", Ravens.SaysWithin(P.gameObject, 8f));
            Assert.False(Ravens.Landed(Ravens.Bird(false)));
        }

        [Fact]
        public void AMomentLineIsDroppedWhileAVisitingRavenWaitsForE()
        {
            _world.Seat(false, 1);
            // Munin lands on a visit and waits for E; while he waits, the moment from Overload
            // must stay silent.
            World.Console("raven visit munin");
            Loop.Run(3f);
            Assert.True(Ravens.Landed(Ravens.Bird(true)));
            Overload();
            Assert.Null(Ravens.SaysWithin(P.gameObject, 8f));
        }

        [Fact]
        public void AMomentTalkIsDroppedWhileTheHeroHasMutedTheRavens()
        {
            // No idle talk of the two comes in between.
            Traverse idle = Traverse.Create(typeof(RavenTalk)).Field("_idleAt");
            // The idle time is saved and set to the largest float, so idle talk never falls due;
            // finally restores it.
            float idleAt = idle.GetValue<float>();
            idle.SetValue(float.MaxValue);
            try
            {
                _world.Seat(false, 1);
                _world.Seat(true, 1);
                Overload();
                // With both ravens worn and talk chance at 100, the moment would be a talk between
                // the two.
                World.Set("5. Raven items", "Moment talk chance", 100f);
                Mute.SelfMuted = true;
                Loop.Run(8f);
                // While the hero has muted the ravens, no talk bubble plays over him.
                Assert.False(TalkBubble.Playing(P));
            }
            finally
            {
                Mute.SelfMuted = false;
                idle.SetValue(idleAt);
            }
        }

        [Fact]
        public void MuninSpeaksInARedCardAndAnotherHerosRavenIsHeardInChat()
        {
            Raven munin = Ravens.Bird(true);
            World.Console("raven visit munin");
            Loop.Run(3f);
            string text = Plugin.CurrentText(munin).m_text;
            munin.Interact(P, false, false);
            Loop.Run(0.5f);
            // Munin's cards use a red colour; only the first line of the text is compared, as the
            // card holds it as the first line.
            Assert.Contains(Ravens.Cards(munin.gameObject), c => c.Contains("#FF6A55") && Ravens.Plain(c).Contains(text.Split('\n')[0]));

            Player other = _ravens.Other("Astrid", 30f);
            // The chat size is taken so that only lines added by this package are checked.
            int chat = Chat.instance.m_chatBuffer.Count;
            // The package holds the sender's name, position, a flag and the line; with the flag
            // false the card and chat name Hugin, and the sender id differs from this session.
            ZRoutedRpc.instance.Receive(555L, "RavenWatch_ShoulderSay", Ravens.Package("Astrid", other.transform.position, false, "Кра, Астрід!"));
            Loop.Run(0.5f);
            Assert.Contains(Ravens.Cards(other.gameObject), c => c.Contains("Хугін · Astrid") && c.Contains("Кра, Астрід!"));
            Assert.Contains(Chat.instance.m_chatBuffer.Skip(chat), l => l.Contains("Хугін → Astrid") && l.EndsWith("Кра, Астрід!"));
        }

        [Fact]
        public void AShoulderLineFromBeyondAHundredMetresOrFromThisHeroIsNotEchoed()
        {
            // At 150 m the other hero stands beyond the 100 m range.
            Player far = _ravens.Other("Bjorn", 150f);
            int chat = Chat.instance.m_chatBuffer.Count;
            ZRoutedRpc.instance.Receive(556L, "RavenWatch_ShoulderSay", Ravens.Package("Bjorn", far.transform.position, true, "Далеко."));
            // A line sent with this session's own id is the hero's own and is not echoed.
            ZRoutedRpc.instance.Receive(ZDOMan.GetSessionID(), "RavenWatch_ShoulderSay", Ravens.Package("Tester", P.transform.position, true, "Своє."));
            Loop.Run(0.5f);
            Assert.Empty(Ravens.Cards(far.gameObject));
            Assert.Empty(Chat.instance.m_chatBuffer.Skip(chat));
        }

        [Fact]
        public void WithoutSpeechCardsMuninSpeaksInTheGamesBubbleInBloodRed()
        {
            // Without speech cards the game's own bubble is used; finally turns the cards back on.
            RavenSpeech.Enabled = false;
            try
            {
                Raven munin = Ravens.Bird(true);
                World.Console("raven visit munin");
                Loop.Run(3f);
                munin.Interact(P, false, false);
                // The newest bubble over Munin is taken.
                Chat.NpcText bubble = Chat.instance.m_npcTexts.Last(t => t.m_go == munin.gameObject);
                Assert.StartsWith("<color=#C8102E>", bubble.m_topic);
                Color c = bubble.m_gui.GetComponent<UnityEngine.UI.Image>().color;
                // The bubble's background red part is checked to three decimal places.
                Assert.Equal(0.55f, c.r, 3);
            }
            finally { RavenSpeech.Enabled = true; }
        }

        [Fact]
        public void AnEditedPhraseFileIsReadAgainWhilePlayingInTheHerosGender()
        {
            // Awake writes all nine phrase files; the message names the file that is missing.
            foreach (string f in new[] { "hugin_titles.txt", "hugin_texts.txt", "munin_titles.txt", "munin_texts.txt", "hugin_quips.txt",
                "munin_quips.txt", "creature_names.txt", "hugin_patterns.txt", "munin_patterns.txt" })
                Assert.True(File.Exists(Path.Combine(Ravens.PhraseDir, f)), f);
            // The comment line and the empty line are skipped, a {a|b} choice takes the hero's
            // form, and the literal \n becomes a line break.
            _ravens.Edit("munin_titles.txt", "# мій рядок", "", "Ти {прийшов|прийшла}\\nнарешті");
            // Model 1 gives the second alternative, as the expected title shows.
            P.SetPlayerModel(1);
            World.Console("raven visit munin");
            Loop.Run(3f);
            Assert.Equal("Ти прийшла\nнарешті", Plugin.CurrentText(Ravens.Bird(true)).m_topic);
        }

        [Fact]
        public void APhraseFileWithNoLinesFallsBackToTheBuiltInOnes()
        {
            // A file with only a comment and blank spaces has no lines, so the built-in titles are
            // used, after Grammar.Fix.
            _ravens.Edit("munin_titles.txt", "# порожньо", "   ");
            World.Console("raven visit munin");
            Loop.Run(3f);
            Assert.Contains(Plugin.CurrentText(Ravens.Bird(true)).m_topic, Defaults.MuninTitles.Select(t => Grammar.Fix(t)));
        }

        [Fact]
        public void APlannedVisitWaitsWhileVisitsAreOffTheHeroIsMutedOrARavenCameLately()
        {
            World.Set("1. Visits", "Munin chance percent", 0);
            Raven hugin = Ravens.Bird(false);
            Loop.Run(6f);
            World.Set("1. Visits", "Enabled", false);
            // With visits off, the reached plan does not bring a raven.
            Ravens.ReachPlannedVisit(P);
            Assert.False(Ravens.Landed(hugin));
            World.Set("1. Visits", "Enabled", true);
            // Muted, the visit still waits; finally unmutes even if the run throws.
            Mute.SelfMuted = true;
            try { Loop.Run(6f); }
            finally { Mute.SelfMuted = false; }
            Assert.False(Ravens.Landed(hugin));

            // Nothing blocks any more, and one tick lands the raven.
            Loop.Run(6f);
            Assert.True(Ravens.Landed(hugin));
            hugin.Interact(P, false, false);
            Loop.Run(12f);
            // Moving the clock to the next plan is not enough while the minimum gap since the last
            // visit holds; setting it to 0 lets the raven land.
            Ravens.ReachPlannedVisit(P);
            Assert.False(Ravens.Landed(hugin));
            World.Set("1. Visits", "Min minutes between any visits", 0f);
            Loop.Run(6f);
            Assert.True(Ravens.Landed(hugin));
        }

        [Fact]
        public void AVisitPlannedTooFarAheadIsPlannedAgainWithinTheDays()
        {
            Loop.Run(6f);
            double now = ZNet.instance.GetTimeSeconds();
            double day = EnvMan.instance.m_dayLengthSec;
            // A plan 100 days ahead is outside the allowed days.
            P.m_customData["WeldaVex.nextVisit"] = (now + 100 * day).ToString("R", CultureInfo.InvariantCulture);
            Loop.Run(6f);
            double next = Ravens.NextVisit(P) - now;
            // The new plan falls within three to five days, with ten seconds of slack for the run.
            Assert.InRange(next, 3 * day, 5 * day + 10);
        }

        [Fact]
        public void MinAndMaxDaysTheWrongWayRoundStillPlanAndTheGapIsAtLeastATenthOfADay()
        {
            double day = EnvMan.instance.m_dayLengthSec;
            // Minimum and maximum are given the wrong way round.
            World.Set("1. Visits", "Min days between visits", 5f);
            World.Set("1. Visits", "Max days between visits", 3f);
            P.m_customData.Remove("WeldaVex.nextVisit");
            Loop.Run(6f);
            // Six seconds are taken off the lower bound because the plan is made during the
            // 6-second run, before the time read here.
            Assert.InRange(Ravens.NextVisit(P) - ZNet.instance.GetTimeSeconds(), 3 * day - 6, 5 * day);

            World.Set("1. Visits", "Min days between visits", 0f);
            World.Set("1. Visits", "Max days between visits", 0f);
            // A fixed seed makes the random pick of the plan repeatable.
            UnityEngine.Random.InitState(7);
            P.m_customData.Remove("WeldaVex.nextVisit");
            Loop.Run(6f);
            // With both limits at 0 the gap is a tenth of a day, within a few seconds.
            Assert.InRange(Ravens.NextVisit(P) - ZNet.instance.GetTimeSeconds(), 0.1 * day - 6, 0.1 * day + 1);
        }

        [Fact]
        public void AnUnansweredRavenLeavesAndAVisitThatNeverLandedComesBackWithinHalfADay()
        {
            World.Set("1. Visits", "Munin chance percent", 0);
            // A landed raven leaves after one minute without E.
            World.Set("1. Visits", "Leaves after minutes", 1f);
            World.Set("1. Visits", "Min minutes between any visits", 0f);
            Raven hugin = Ravens.Bird(false);
            double day = EnvMan.instance.m_dayLengthSec;
            Loop.Run(6f);
            Ravens.ReachPlannedVisit(P);
            Assert.True(Ravens.Landed(hugin));
            // Sixty-five seconds pass the one minute, so Hugin has left.
            Loop.Run(65f);
            Assert.False(Ravens.Landed(hugin));
            // A visit that landed and then left unanswered is planned more than two days ahead.
            Assert.True(Ravens.NextVisit(P) - ZNet.instance.GetTimeSeconds() > 2 * day);

            // Hidden, the raven cannot land on this visit; finally shows it again.
            hugin.gameObject.SetActive(false);
            try
            {
                Ravens.ReachPlannedVisit(P);
                Loop.Run(65f);
            }
            finally { hugin.gameObject.SetActive(true); }
            // A visit that never landed is planned again within a quarter to half a day, with ten
            // seconds of slack.
            Assert.InRange(Ravens.NextVisit(P) - ZNet.instance.GetTimeSeconds(), 0.25 * day - 10, 0.5 * day);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// Уміє скласти зауваження за тим, що сталося з гравцем. Береться найважливіша подія,
    /// і з її рядків вибирається один — у файлі їх багато. Те, що в гравця
    /// справді сталося, підставляється у фразу.
    /// </summary>
    internal static class Composer
    {
        internal const string TitlesFile = "hugin_event_titles.txt";
        internal const string TextsFile = "hugin_event_texts.txt";
        internal const string TailsFile = "hugin_tails.txt";
        internal const string NamesFile = "creature_names.txt";
        internal const string HuginQuipsFile = "hugin_quips.txt";
        internal const string MuninQuipsFile = "munin_quips.txt";

        private const int QuipsRevision = 6;

        private static readonly System.Random Rng = new System.Random();
        private static readonly Dictionary<string, string> LastTagged = new Dictionary<string, string>();

        /// <summary>
        /// Substitutions a caller adds for its next line only, such as {target} for a strike or a
        /// scouting report, or {food} and {kind} for the hunger lines. They go on top of the usual
        /// values. Whoever fills it clears it again once the line is composed.
        /// </summary>
        internal static readonly Dictionary<string, string> Extra = new Dictionary<string, string>();

        /// <summary>
        /// What a player may be doing, in the words Memory.Options weighs memories by.
        /// </summary>
        private static readonly string[] Doings = { "chop", "mine", "build", "craft", "sleep", "swim", "sail", "pet", "fall" };

        /// <summary>Створює стартові файли, якщо їх ще нема. В уже наявні дописує нові фрази.</summary>
        internal static void EnsureDefaults(string dir)
        {
            WriteIfMissing(Path.Combine(dir, TitlesFile), "Хугін: заголовки над головою для подій. Формат: [подія] текст.",
                DefaultsEvents.Titles);
            WriteIfMissing(Path.Combine(dir, TextsFile),
                "Хугін: що він каже про події останніх хвилин. Формат: [подія] текст. " +
                "Підстановки: {name} {killer} {killer_gen} {killer_ins} {attacker} {attacker_gen} {attacker_ins} " +
                "{boss} {boss_gen} {boss_ins} {top} {top_gen} {top_ins} {top_genpl} {count} {times} {level} {biome} {biome_in} {km}.",
                DefaultsEvents.Texts);
            WriteIfMissing(Path.Combine(dir, TailsFile), "Хугін: короткі хвости, які інколи додаються після фрази про подію.", DefaultsEvents.Tails);
            WriteIfMissing(Path.Combine(dir, HuginQuipsFile),
                "Хугін: одна фраза, яку він каже одразу, коли прилітає після події. Формат: [подія] текст. " +
                "{name} — нік гравця, інші підстановки як у hugin_event_texts.txt, а також статистика персонажа: " +
                "{deaths_all} {cause_times} {tombs_times} {bosses_all} {kills_all} " +
                "{killer_kills} {top_kills} {streak_max} {km_all} {air_km} {sail_km} {built_all} {base_hours} " +
                "{trees_all} {mines_all} {fish_all} {fish_lost} {portals_times} {sleep_all} {food_all} " +
                "{berries_all} {jumps_all}.",
                Quips.Hugin, QuipsRevision);
            WriteIfMissing(Path.Combine(dir, MuninQuipsFile),
                "Мунін: одна фраза, яку він каже одразу, коли прилітає після події. Формат: [подія] текст. " +
                "{name} — нік гравця, інші підстановки як у hugin_event_texts.txt, а також статистика персонажа: " +
                "{deaths_all} {cause_times} {tombs_times} {bosses_all} {kills_all} {killer_kills} " +
                "{top_kills} {streak_max} {km_all} {air_km} {sail_km} {built_all} {base_hours} {trees_all} " +
                "{mines_all} {fish_all} {fish_lost} {portals_times} {sleep_all} {food_all} " +
                "{berries_all} {jumps_all}.",
                Quips.Munin, QuipsRevision);
            WriteIfMissing(Path.Combine(dir, NamesFile),
                "Назви істот у відмінках: ключ = називний | родовий | орудний | родовий множини. Ключ — назва з гри без $.",
                DefaultsEvents.CreatureNames);
        }

        private static void WriteIfMissing(string path, string header, string[] lines)
        {
            WriteIfMissing(path, header, lines, 0);
        }

        private static void WriteIfMissing(string path, string header, string[] lines, int revision)
        {
            if (File.Exists(path))
            {
                // Пул розширився: дописати щойно додані фрази, не чіпаючи своє.
                if (revision > 0)
                {
                    AppendRevision(path, lines, revision);
                }
                // Нові події та істоти для наявних файлів: лише нові рядки, без дублів.
                AppendNewTags(path, lines);
                return;
            }
            List<string> content = new List<string>();
            content.Add("# " + header);
            content.Add("# Рядки з # на початку пропускаються. Файл можна правити під час гри.");
            if (revision > 0)
            {
                content.Add(RevisionMark(revision));
            }
            content.AddRange(lines);
            File.WriteAllLines(path, content.ToArray(), new UTF8Encoding(false));
        }

        private static string RevisionMark(int revision)
        {
            return "# rev " + revision + " (не видаляй: так мод знає, які фрази вже дописав)";
        }

        private static void AppendRevision(string path, string[] lines, int revision)
        {
            string[] existing = File.ReadAllLines(path, Encoding.UTF8);
            string mark = "# rev " + revision + " ";
            HashSet<string> have = new HashSet<string>();
            foreach (string line in existing)
            {
                if (line.StartsWith(mark)) return; // ці фрази вже є
                have.Add(line.Trim());
            }
            List<string> toAdd = new List<string>();
            toAdd.Add(RevisionMark(revision));
            foreach (string line in lines)
            {
                if (!have.Contains(line)) toAdd.Add(line);
            }
            File.AppendAllText(path, "\n" + string.Join("\n", toAdd.ToArray()) + "\n", new UTF8Encoding(false));
        }

        // У наявному файлі нема подій, які є у пулі — допиши їх (hugin_event_texts.txt,
        // hugin_event_titles.txt), а також нові істоти (creature_names.txt). Нічого зайвого не додає.
        private static void AppendNewTags(string path, string[] lines)
        {
            List<string> existing = ReadPlain(path, null);
            HashSet<string> tags = new HashSet<string>();
            HashSet<string> names = new HashSet<string>();
            foreach (string line in existing)
            {
                string tag = TagOf(line);
                if (tag != null) tags.Add(tag);
                int e = line.IndexOf('=');
                if (e > 0) names.Add(line.Substring(0, e).Trim());
            }
            List<string> toAdd = new List<string>();
            foreach (string line in lines)
            {
                string tag = TagOf(line);
                if (tag != null) { if (!tags.Contains(tag)) toAdd.Add(line); }
                else
                {
                    int e = line.IndexOf('=');
                    if (e > 0 && !names.Contains(line.Substring(0, e).Trim())) toAdd.Add(line);
                }
            }
            if (toAdd.Count > 0)
                File.AppendAllText(path, "\n" + string.Join("\n", toAdd.ToArray()) + "\n", new UTF8Encoding(false));
        }

        private static string TagOf(string line)
        {
            if (!line.StartsWith("[")) return null;
            int end = line.IndexOf(']');
            if (end <= 1) return null;
            return line.Substring(1, end - 1);
        }

        private struct Pick
        {
            public string Tag;
            public int Score;
            public float Age;
            public Pick(string t, int s, float a) { Tag = t; Score = s; Age = a; }
        }

        /// <summary>Множник за віком події: свіже вище за давнє.</summary>
        private static float Fresh(float age)
        {
            if (age < 60f) return 1f;
            if (age < 120f) return 0.85f;
            if (age < 240f) return 0.7f;
            if (age < 420f) return 0.5f;
            return 0.35f;
        }

        private static void Add(List<Pick> list, string tag, int score, float age)
        {
            list.Add(new Pick(tag, Mathf.RoundToInt(score * Fresh(age)), age));
        }

        // Що сталось, від найважливішого до решти
        private static List<Pick> Rank(Diary.Summary s)
        {
            List<Pick> r = new List<Pick>();
            if (!string.IsNullOrEmpty(s.Boss)) Add(r, "boss", 100, Time.time - s.BossAt);
            int deaths = s.N(Ev.Death);
            if (deaths >= 2) Add(r, "death_many", 92, s.Age(Ev.Death));
            else if (deaths == 1) Add(r, DeathTag(s.LastDeathCause), 88, s.Age(Ev.Death));
            if (s.N(Ev.NearDeath) > 0) Add(r, "near_death", 80, s.Age(Ev.NearDeath));
            if (s.Level > 0) Add(r, "level", 75, s.Age(Ev.Level));
            if (s.Ticks >= 20 && s.N(Ev.Afk) >= s.Ticks * 0.7f) Add(r, "afk", 70, s.Age(Ev.Afk));
            if (s.N(Ev.Friendly) > 0) Add(r, "friendly", 68, s.Age(Ev.Friendly));
            int kills = s.N(Ev.Kill);
            if (kills >= 8) Add(r, "kill_many", 65, s.Age(Ev.Kill));
            if (s.N(Ev.Escaped) > 0) Add(r, "escaped", 62, s.Age(Ev.Escaped));
            if (s.N(Ev.Flee) > 0) Add(r, "flee", 60, s.Age(Ev.Flee));
            if (!string.IsNullOrEmpty(s.NewBiome)) Add(r, "biome", 60, s.Age(Ev.Biome));
            if (s.N(Ev.Dungeon) > 0) Add(r, "dungeon", 58, s.Age(Ev.Dungeon));
            if (s.N(Ev.Fall) > 0) Add(r, "fall", 55, s.Age(Ev.Fall));
            if (s.N(Ev.Build) >= 15) Add(r, "build", kills == 0 ? 57 : 52, s.Age(Ev.Build));
            if (s.N(Ev.Fish) > 0) Add(r, "fish", 52, s.Age(Ev.Fish));
            if (s.N(Ev.Hungry) >= 48) Add(r, "hungry", 22, s.Age(Ev.Hungry));
            if (s.N(Ev.Encumbered) >= 12) Add(r, "encumbered", 50, s.Age(Ev.Encumbered));
            if (s.N(Ev.Swim) >= 8) Add(r, "swim", 48, s.Age(Ev.Swim));
            if (kills >= 1 && kills < 8) Add(r, "kill", 47, s.Age(Ev.Kill));
            if (s.N(Ev.Sail) >= 12) Add(r, "sail", 45, s.Age(Ev.Sail));
            if (s.N(Ev.Chop) >= 25) Add(r, "chop", 42, s.Age(Ev.Chop));
            if (s.N(Ev.Mine) >= 25) Add(r, "mine", 42, s.Age(Ev.Mine));
            if (s.N(Ev.Portal) > 0) Add(r, "portal", 40, s.Age(Ev.Portal));
            if (s.N(Ev.Cook) >= 3) Add(r, "cook", 40, s.Age(Ev.Cook));
            if (s.N(Ev.Craft) >= 3) Add(r, "craft", 38, s.Age(Ev.Craft));
            if (s.N(Ev.Sleep) > 0) Add(r, "sleep", 36, s.Age(Ev.Sleep));
            if (s.N(Ev.Pick) >= 15) Add(r, "pick", 35, s.Age(Ev.Pick));
            if (s.Meters >= 2000) Add(r, "travel", 35, s.Age(Ev.Travel));
            if (s.N(Ev.Loot) >= 3) Add(r, "loot", 33, s.Age(Ev.Loot));
            if (s.N(Ev.Pet) > 0) Add(r, "pet", 30, s.Age(Ev.Pet));
            if (s.N(Ev.Night) >= 24) Add(r, "night", 30, s.Age(Ev.Night));
            string weather = WeatherTag();
            if (weather != null) r.Add(new Pick(weather, 24, 0));
            Player here = Player.m_localPlayer;
            if (here != null) r.Add(new Pick("here_" + here.GetCurrentBiome().ToString().ToLowerInvariant(), 14, 0));
            r.Add(new Pick("here", 12, 0)); // де сам — завжди можна сказати
            r.Add(new Pick("idle", 0, 9999));
            r.Sort((a, b) => b.Score.CompareTo(a.Score));
            return r;
        }

        // Короткі теги погоди за назвою поточного довкілля.
        private static string WeatherTag()
        {
            if (EnvMan.instance == null) return null;
            EnvSetup e = EnvMan.instance.GetCurrentEnvironment();
            string n = (e != null && e.m_name != null) ? e.m_name.ToLowerInvariant() : "";
            if (n.Contains("thunder") || n.Contains("storm")) return "weather_storm";
            if (n.Contains("snow")) return "weather_snow";
            if (n.Contains("rain")) return "weather_rain";
            if (n.Contains("mist") || n.Contains("fog")) return "weather_fog";
            return null;
        }

        // Тег смерті за її причиною.
        private static string DeathTag(string cause)
        {
            switch (cause)
            {
                case "creature":
                    return "death_creature";
                case "Fall":
                    return "death_fall";
                case "Drowning":
                case "Water":
                    return "death_drown";
                case "Burning":
                case "CinderFire":
                case "AshlandsLava":
                case "AshlandsOcean":
                    return "death_fire";
                case "Poisoned":
                    return "death_poison";
                case "Freezing":
                    return "death_cold";
                case "Tree":
                    return "death_tree";
                default:
                    return "death";
            }
        }

        /// <summary>
        /// Фраза Хугіна чи Муніна, коли він прилітає: спершу бажана подія, далі решта за важливістю.
        /// Фраза кладеться в заголовок.
        /// </summary>
        internal static Remark ComposeQuip(string dir, Player p, bool munin, string preferTag, string lastTag, float windowSeconds)
        {
            Diary.Summary s = Diary.Summarize(windowSeconds);
            Dictionary<string, string> values = Values(dir, p, s);
            List<string> quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            List<string> tags = new List<string>();
            if (!string.IsNullOrEmpty(preferTag)) tags.Add(preferTag);
            foreach (Pick c in Rank(s))
            {
                if (c.Tag == lastTag && c.Score < 80 && c.Tag != "idle") continue;
                if (!tags.Contains(c.Tag)) tags.Add(c.Tag);
            }
            foreach (string tag in tags)
            {
                List<string> pool = Usable(quips, tag, values);
                if (pool.Count == 0) continue;
                Remark r = new Remark();
                r.Tag = tag;
                r.Title = Fill(pool[Rng.Next(pool.Count)], values);
                return r;
            }
            return null;
        }

        /// <summary>Наскільки бурхливими були останні хвилини: бали за боса, смерті та інші гучні події.</summary>
        internal static int Intensity(float windowSeconds)
        {
            Diary.Summary s = Diary.Summarize(windowSeconds);
            int score = 0;
            if (!string.IsNullOrEmpty(s.Boss)) score += 2;
            score += Mathf.Min(s.N(Ev.Death), 3);
            score += Mathf.Min(s.N(Ev.NearDeath), 2);
            if (s.Level > 0) score++;
            if (s.N(Ev.Friendly) > 0) score++;
            if (s.N(Ev.Kill) >= 8) score++;
            if (s.N(Ev.Escaped) > 0) score++;
            if (s.N(Ev.Flee) > 0) score++;
            if (!string.IsNullOrEmpty(s.NewBiome)) score++;
            if (s.N(Ev.Dungeon) > 0) score++;
            return score;
        }

        // Чи є свіжа подія, на яку варто відреагувати одразу: береться найважливіша (крім idle і afk)
        // і приймається, лише якщо score ≥ minScore, а вік між minAgeSeconds і windowSeconds.
        internal static bool ReactiveCandidate(float windowSeconds, int minScore, float minAgeSeconds, out string tag)
        {
            tag = null;
            Diary.Summary s = Diary.Summarize(windowSeconds);
            foreach (Pick o in Rank(s))
            {
                if (o.Tag == "idle" || o.Tag == "afk") continue;
                if (o.Score >= minScore && o.Age >= minAgeSeconds && o.Age <= windowSeconds)
                {
                    tag = o.Tag;
                    return true;
                }
                return false; // найважливіша подія не підійшла
            }
            return false;
        }

        /// <summary>Фраза Хугіна чи Муніна саме для цієї події; та сама фраза двічі поспіль не повторюється.</summary>
        internal static string ComposeTag(string dir, Player p, bool munin, string tag)
        {
            // The tone of the lines follows this raven's trust.
            Tone.Use(munin);
            Diary.Summary s = Diary.Summarize(Diary.WindowSeconds);
            Dictionary<string, string> values = Values(dir, p, s);
            List<string> quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            List<string> pool = Usable(quips, tag, values);
            // A line put together from parts takes its share when the raven's book has the tag,
            // and all of it when there is no whole line.
            string built = Built(dir, munin, tag, values, pool.Count > 0);
            if (built != null) return built;
            string prev;
            if (pool.Count > 1 && LastTagged.TryGetValue(tag, out prev)) pool.Remove(prev);
            if (pool.Count == 0) return null;
            string line = pool[Rng.Next(pool.Count)];
            LastTagged[tag] = line;
            return Fill(line, values);
        }

        /// <summary>
        /// A raven's thought when asked for one: what it sees right now (an enemy near, your wounds,
        /// another player, the night, the place) or what happened in the window, the most pressing
        /// first. Topics in recent (the last few thoughts) are passed over while another topic has
        /// a line. The line goes in Title, its topic in Tag.
        /// </summary>
        internal static Remark ComposeThought(string dir, Player p, bool munin, List<string> recent, float windowSeconds)
        {
            // The tone of the lines follows this raven's trust.
            Tone.Use(munin);
            Diary.Summary s = Diary.Summarize(windowSeconds);
            Dictionary<string, string> values = Values(dir, p, s);
            List<string> quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            List<Pick> picks = Rank(s);
            Seen(dir, p, values, picks);
            picks.Sort((a, b) => b.Score.CompareTo(a.Score));
            // The second pass lets a recent topic back in when nothing else had a line.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Pick c in picks)
                {
                    if (pass == 0 && recent != null && recent.Contains(c.Tag)) continue;
                    string line = Line(dir, munin, c.Tag, quips, values);
                    if (line == null) continue;
                    Remark r = new Remark();
                    r.Tag = c.Tag;
                    r.Title = line;
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// A raven already on the shoulder speaks instead of flying in: the shoulder's own lines
        /// (the sh_ tags), the wanted event first, then the rest by weight, down to sh_here and
        /// sh_idle. Only the wanted event may fall back to its ordinary line. Tag is the event,
        /// so the next remark can avoid it.
        /// </summary>
        internal static Remark ComposeShoulderQuip(string dir, Player p, bool munin, string preferTag, float windowSeconds)
        {
            // The tone of the lines follows this raven's trust.
            Tone.Use(munin);
            Diary.Summary s = Diary.Summarize(windowSeconds);
            Dictionary<string, string> values = Values(dir, p, s);
            List<string> quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            List<string> tags = new List<string>();
            if (!string.IsNullOrEmpty(preferTag)) tags.Add(preferTag);
            foreach (Pick c in Rank(s))
            {
                if (!tags.Contains(c.Tag)) tags.Add(c.Tag);
            }
            foreach (string tag in tags)
            {
                string line = Line(dir, munin, "sh_" + tag, quips, values);
                if (line == null && tag == preferTag) line = Line(dir, munin, tag, quips, values);
                if (line == null) continue;
                Remark r = new Remark();
                r.Tag = tag;
                r.Title = line;
                return r;
            }
            return null;
        }

        /// <summary>
        /// Something the raven remembers, told when asked: the strongest of what its item keeps
        /// (Memory.Options, weighed by what you are doing and who is near), or your numbers over a
        /// whole life. A memory told before opens as told again. The told memory then rests. A
        /// raven that may not keep memories of this player has only the numbers.
        /// </summary>
        internal static string ComposeMemory(string dir, Player p, bool munin)
        {
            // The tone of the lines follows this raven's trust.
            Tone.Use(munin);
            Diary.Summary s = Diary.Summarize(Diary.WindowSeconds);
            Dictionary<string, string> values = Values(dir, p, s);
            List<string> quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(p, out hugin, out muninItem);
            ItemDrop.ItemData item = munin ? muninItem : hugin;
            if (!Memory.Remembers(item, p)) item = null;
            Dictionary<string, string[]> names = ReadNames(Path.Combine(dir, NamesFile));
            List<Memory.Mem> list;
            foreach (Memory.Option o in Memory.Options(item, p, Doing(s), FriendNear(p), out list))
            {
                Dictionary<string, string> v = new Dictionary<string, string>(values);
                if (o.M != null) Recall(names, o.M, v);
                // Every memory has its "again" opening for a second telling.
                string tag = o.M != null && o.M.Told > 0 && Patterns.Has(dir, munin, o.Tag + "_again") ? o.Tag + "_again" : o.Tag;
                string line = Line(dir, munin, tag, quips, v);
                if (line == null) continue;
                Memory.MarkTold(item, list, o.M);
                return line;
            }
            return null;
        }

        /// <summary>
        /// One line of a raven sitting on a perch (perch_land, perch_greet, perch_idle and the
        /// like), put together from the perch parts of its book. It takes the tone of that raven's
        /// own trust level, calls its owner by name, in the owner's gender; extra holds the
        /// perch's own substitutions, such as {stranger}. Null when no line fits.
        /// </summary>
        internal static string ComposePerch(string dir, bool munin, string tag, int level, string name, bool female, Dictionary<string, string> extra)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Without a name, lines that need one do not fit.
            if (!string.IsNullOrEmpty(name)) values["name"] = name;
            if (extra != null)
            {
                foreach (KeyValuePair<string, string> pair in extra) values[pair.Key] = pair.Value;
            }
            // The tone is the perched raven's, not the local player's; the shared tier is put
            // back afterwards.
            int tier = Tone.Tier;
            Tone.Tier = Tone.TierOf(level);
            Patterns.ThreadWant = null;
            try
            {
                string line = Patterns.Compose(dir, munin, tag, values, delegate(string t) { return AllKnown(t, values); });
                return line != null ? Fill(line, values, female) : null;
            }
            finally
            {
                Tone.Tier = tier;
            }
        }

        /// <summary>
        /// One line for the tag: put together from parts or a whole line from the quips file. When
        /// the raven's book and the quips both have the tag, Patterns.Share decides which.
        /// </summary>
        private static string Line(string dir, bool munin, string tag, List<string> quips, Dictionary<string, string> values)
        {
            List<string> pool = Usable(quips, tag, values);
            string built = Built(dir, munin, tag, values, pool.Count > 0);
            if (built != null) return built;
            return pool.Count > 0 ? Fill(pool[Rng.Next(pool.Count)], values) : null;
        }

        /// <summary>
        /// A line put together from the parts of the raven's book (hugin_patterns.txt,
        /// munin_patterns.txt), in the tone set by Tone.Use. Null when the book lacks the tag,
        /// when nothing in it fits, or when a whole line is there and the roll went its way.
        /// </summary>
        private static string Built(string dir, bool munin, string tag, Dictionary<string, string> values, bool haveWhole)
        {
            if (!Patterns.Has(dir, munin, tag)) return null;
            if (haveWhole && Rng.NextDouble() >= Patterns.Share) return null;
            // A single line follows no thread of a talk.
            Patterns.ThreadWant = null;
            string line = Patterns.Compose(dir, munin, tag, values, delegate(string t) { return AllKnown(t, values); });
            return line != null ? Fill(line, values) : null;
        }

        /// <summary>
        /// What the raven sees right now, as topics beside the events, with their substitutions:
        /// the nearest enemy ({seen} in every case, {seen_count}), your wounds, another player
        /// near ({friend}), the night, and the place, which is always there.
        /// </summary>
        private static void Seen(string dir, Player p, Dictionary<string, string> v, List<Pick> picks)
        {
            if (p == null) return;
            Vector3 at = p.transform.position;
            Character foe = null;
            float best = float.MaxValue;
            int foes = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(p, c)) continue;
                float d = Vector3.Distance(c.transform.position, at);
                if (d > Senses.FoeRange) continue;
                foes++;
                // As in Senses, a boss counts among the enemies but is never the one named.
                if (!c.IsBoss() && d < best) { best = d; foe = c; }
            }
            if (foe != null)
            {
                AddCreature(v, ReadNames(Path.Combine(dir, NamesFile)), "seen", HitInfo.Token(foe));
                v["seen_count"] = foes.ToString();
                picks.Add(new Pick("see_enemy", 85, 0));
            }
            if (p.GetHealth() < p.GetMaxHealth() * 0.35f) picks.Add(new Pick("see_hurt", 90, 0));
            string friend = FriendNear(p);
            if (friend != null)
            {
                v["friend"] = friend;
                picks.Add(new Pick("see_friend", 50, 0));
            }
            if (EnvMan.instance != null && EnvMan.IsNight()) picks.Add(new Pick("see_night", 32, 0));
            picks.Add(new Pick("see_place", 20, 0));
        }

        /// <summary>The name of another living player within 30 m, or null.</summary>
        private static string FriendNear(Player p)
        {
            if (p == null) return null;
            foreach (Player q in Player.GetAllPlayers())
            {
                if (q == null || q == p || q.IsDead()) continue;
                if (Vector3.Distance(q.transform.position, p.transform.position) < 30f) return q.GetPlayerName();
            }
            return null;
        }

        /// <summary>The weightiest thing done lately that memories are weighed by, or "".</summary>
        private static string Doing(Diary.Summary s)
        {
            foreach (Pick c in Rank(s))
            {
                if (Array.IndexOf(Doings, c.Tag) >= 0) return c.Tag;
            }
            return "";
        }

        /// <summary>
        /// The substitutions of one memory: {m_when}; {m_where} and {m_where_in}; who in every case
        /// ({m_who}, _gen, _ins, _acc, _genpl), the cause of a death not by a creature
        /// ({m_cause}); {m_friend} and {m_item}; and its number in the form the kind needs.
        /// </summary>
        private static void Recall(Dictionary<string, string[]> names, Memory.Mem m, Dictionary<string, string> v)
        {
            v["m_when"] = Memory.When(m.Day);
            // A land or a dungeon memory names the land itself; the others where they happened.
            string place = m.Kind == "biome" || m.Kind == "dungeon" ? m.Who : m.Biome;
            string[] biome;
            if (place != null && Biomes.TryGetValue(place, out biome)) { v["m_where"] = biome[0]; v["m_where_in"] = biome[1]; }
            bool death = m.Kind == "death" || m.Kind == "fdeath";
            int boss = Array.IndexOf(Strike.Bosses, m.Who);
            if (boss >= 0 && boss < Memory.BossAcc.Length)
            {
                v["m_who"] = Strike.BossNames[boss];
                v["m_who_gen"] = Memory.BossGen[boss];
                v["m_who_ins"] = Memory.BossIns[boss];
                v["m_who_acc"] = Memory.BossAcc[boss];
            }
            else if (death && m.Extra == "x") v["m_cause"] = Memory.Cause(m.Who);
            else if (m.Kind == "friend") v["m_friend"] = m.Who;
            else if (m.Kind == "metal") v["m_item"] = m.Who;
            else if (m.Kind != "biome" && m.Kind != "dungeon")
            {
                AddCreature(v, names, "m_who", m.Who);
                // Beasts are animate: the accusative is the genitive.
                if (v.ContainsKey("m_who_gen")) v["m_who_acc"] = v["m_who_gen"];
            }
            // The companions of a boss fight.
            if (m.Kind == "boss" && m.Extra.Length > 0) v["m_friend"] = m.Extra;
            int n = m.N;
            switch (m.Kind)
            {
                case "death": case "grudge": case "boss": case "badday":
                    v["m_times"] = Times(n); break;
                case "near":
                    v["m_hp"] = n.ToString(); break;
                case "slaughter":
                    v["m_count"] = n + " " + Memory.Plural(n, "ворог", "вороги", "ворогів"); break;
                case "voyage":
                    v["m_km"] = (n / 1000f).ToString("0.0").Replace('.', ',') + " км"; break;
                case "fall":
                    v["m_m"] = n + " " + Memory.Plural(n, "метр", "метри", "метрів"); break;
                case "tomb":
                    v["m_min"] = n + " " + Memory.Plural(n, "хвилину", "хвилини", "хвилин"); break;
                case "recent":
                    // A recent memory keeps what it was in Extra: near, hard, star…
                    if (m.Extra == "near") v["m_hp"] = n.ToString();
                    else if (m.Extra == "hard") v["m_lost"] = n.ToString();
                    else if (m.Extra == "star") v["m_stars"] = n + " " + Memory.Plural(n, "зірка", "зірки", "зірок");
                    break;
            }
        }

        /// <summary>
        /// Зауваження про найважливішу подію за звичне вікно щоденника.
        /// </summary>
        internal static Remark Compose(string dir, Player p, string lastTag)
        {
            return Compose(dir, p, lastTag, Diary.WindowSeconds);
        }

        /// <summary>
        /// Зауваження про найважливішу подію за вказане вікно. Подія, про яку вже казали,
        /// пропускається, якщо вона не дуже важлива.
        /// </summary>
        internal static Remark Compose(string dir, Player p, string lastTag, float windowSeconds)
        {
            Diary.Summary s = Diary.Summarize(windowSeconds);
            Dictionary<string, string> values = Values(dir, p, s);
            List<string> titles = ReadTagged(Path.Combine(dir, TitlesFile), DefaultsEvents.Titles);
            List<string> texts = ReadTagged(Path.Combine(dir, TextsFile), DefaultsEvents.Texts);
            foreach (Pick c in Rank(s))
            {
                if (c.Tag == lastTag && c.Score < 80 && c.Tag != "idle") continue;
                List<string> pool = Usable(texts, c.Tag, values);
                if (pool.Count == 0) continue;
                Remark r = new Remark();
                r.Tag = c.Tag;
                r.Text = Fill(pool[Rng.Next(pool.Count)], values);
                List<string> t = Usable(titles, c.Tag, values);
                r.Title = t.Count > 0 ? Fill(t[Rng.Next(t.Count)], values) : null;
                if (c.Tag != "idle" && Rng.Next(100) < 55)
                {
                    List<string> tails = ReadPlain(Path.Combine(dir, TailsFile), DefaultsEvents.Tails);
                    if (tails.Count > 0) r.Text = r.Text + " " + tails[Rng.Next(tails.Count)];
                }
                return r;
            }
            return null;
        }

        /// <summary>
        /// Значення для підстановок: назви істот — у всіх відмінках, цифри — в повних формах, місце —
        /// і назвою, і «у Чорноліссі».
        /// </summary>
        private static Dictionary<string, string> Values(string dir, Player p, Diary.Summary s)
        {
            Dictionary<string, string> v = new Dictionary<string, string>();
            Dictionary<string, string[]> names = ReadNames(Path.Combine(dir, NamesFile));
            v["name"] = p != null ? p.GetPlayerName() : "";
            AddCreature(v, names, "killer", s.LastKiller);
            AddCreature(v, names, "attacker", s.NearDeathBy);
            AddCreature(v, names, "boss", s.Boss);
            AddCreature(v, names, "top", s.TopKill);
            AddCreature(v, names, "prey", s.Escaped);
            AddCreature(v, names, "foe", s.Fled);
            int kills = s.N(Ev.Kill);
            int built = s.N(Ev.Build);
            int fish = s.N(Ev.Fish);
            if (kills > 0) v["count"] = kills.ToString();
            if (built > 0 && kills == 0) v["count"] = built.ToString();
            if (fish > 0) v["fish"] = fish.ToString();
            if (s.N(Ev.Death) > 0) v["times"] = Times(s.N(Ev.Death));
            if (s.Level > 0) v["level"] = s.Level.ToString();
            if (s.Meters > 0) v["km"] = (s.Meters / 1000f).ToString("0.0").Replace('.', ',') + " км";
            string[] biome;
            if (p != null && Biomes.TryGetValue(p.GetCurrentBiome().ToString(), out biome))
            { v["biome_here"] = biome[0]; v["biome_here_in"] = biome[1]; }
            if (!string.IsNullOrEmpty(s.NewBiome) && Biomes.TryGetValue(s.NewBiome, out biome))
            { v["biome"] = biome[0]; v["biome_in"] = biome[1]; }
            // Статистика персонажа
            try { Stats.Fill(v, s); } catch { }
            // What the caller added for this one line comes last and wins.
            foreach (KeyValuePair<string, string> pair in Extra) v[pair.Key] = pair.Value;
            return v;
        }

        /// <summary>Ім’я істоти у відмінках з файла назв. Якщо там його нема, годиться назва з гри.</summary>
        private static void AddCreature(Dictionary<string, string> v, Dictionary<string, string[]> names, string key, string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            string[] forms;
            if (names.TryGetValue(token, out forms) && forms.Length >= 4)
            {
                v[key] = forms[0]; v[key + "_gen"] = forms[1]; v[key + "_ins"] = forms[2]; v[key + "_genpl"] = forms[3];
                return;
            }
            string game = Localization.instance != null ? Localization.instance.Localize("$" + token) : "";
            if (!string.IsNullOrEmpty(game) && !game.StartsWith("[")) v[key] = game;
        }

        /// <summary>1 раз, 2 рази, 5 разів — українські числівники з правильним закінченням.</summary>
        private static string Times(int n)
        {
            int d = n % 10, h = n % 100;
            if (d == 1 && h != 11) return n + " раз";
            if (d >= 2 && d <= 4 && (h < 12 || h > 14)) return n + " рази";
            return n + " разів";
        }

        private static List<string> Usable(List<string> lines, string tag, Dictionary<string, string> values)
        {
            List<string> result = new List<string>();
            string prefix = "[" + tag + "]";
            foreach (string line in lines)
            {
                if (!line.StartsWith(prefix)) continue;
                string text = line.Substring(prefix.Length).Trim();
                // A line marked for some trust tiers only (~2, ~23) is taken in those, without
                // its mark; Tone.Use has set the tier.
                if (!Tone.Take(ref text)) continue;
                if (text.Length > 0 && AllKnown(text, values)) result.Add(text);
            }
            return result;
        }

        private static bool AllKnown(string text, Dictionary<string, string> values)
        {
            int i = 0;
            while ((i = text.IndexOf('{', i)) >= 0)
            {
                int end = text.IndexOf('}', i);
                if (end < 0) break;
                string key = text.Substring(i + 1, end - i - 1);
                if (!Grammar.IsForms(key) && !values.ContainsKey(key)) return false; // невідома підстановка — рядок не годиться
                i = end + 1;
            }
            return true;
        }

        private static string Fill(string text, Dictionary<string, string> values)
        {
            foreach (KeyValuePair<string, string> pair in values)
                text = text.Replace("{" + pair.Key + "}", pair.Value);
            text = Grammar.Fix(text);
            if (text.Length > 0) text = char.ToUpper(text[0]) + text.Substring(1);
            return text.Replace("\\n", "\n");
        }

        /// <summary>
        /// As Fill, with the gender given: for lines about someone who is not the local player.
        /// </summary>
        private static string Fill(string text, Dictionary<string, string> values, bool female)
        {
            foreach (KeyValuePair<string, string> pair in values)
                text = text.Replace("{" + pair.Key + "}", pair.Value);
            text = Grammar.Fix(text, female);
            if (text.Length > 0) text = char.ToUpper(text[0]) + text.Substring(1);
            return text.Replace("\\n", "\n");
        }

        /// <summary>Зауваження: подія, заголовок і текст.</summary>
        internal sealed class Remark
        {
            public string Tag; public string Title; public string Text;
        }

        /// <summary>Читає файл з рядками [подія] текст. Порожній файл → свої стандартні.</summary>
        private static List<string> ReadTagged(string path, string[] fallback)
        {
            List<string> result = ReadPlain(path, null);
            if (result.Count == 0 && fallback != null) result.AddRange(fallback);
            return result;
        }

        private static List<string> ReadPlain(string path, string[] fallback)
        {
            List<string> lines = new List<string>();
            if (File.Exists(path))
            {
                DateTime time = File.GetLastWriteTimeUtc(path);
                KeyValuePair<DateTime, List<string>> cached;
                if (!Files.TryGetValue(path, out cached) || cached.Key != time)
                {
                    List<string> parsed = new List<string>();
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string trimmed = line.Trim();
                        if (trimmed.Length > 0 && !trimmed.StartsWith("#")) parsed.Add(trimmed);
                    }
                    cached = new KeyValuePair<DateTime, List<string>>(time, parsed);
                    Files[path] = cached;
                }
                lines.AddRange(cached.Value);
            }
            if (lines.Count == 0 && fallback != null) lines.AddRange(fallback);
            return lines;
        }

        internal static Dictionary<string, string[]> ReadNames(string path)
        {
            Dictionary<string, string[]> names = new Dictionary<string, string[]>();
            List<string> lines = ReadPlain(path, DefaultsEvents.CreatureNames);
            foreach (string line in lines)
            {
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim().TrimStart('$');
                string[] forms = line.Substring(i + 1).Split('|');
                for (int k = 0; k < forms.Length; k++) forms[k] = forms[k].Trim();
                names[key] = forms;
            }
            return names;
        }

        // Назва біому і де саме: «Чорнолісся» — «у Чорноліссі».
        internal static readonly Dictionary<string, string[]> Biomes = new Dictionary<string, string[]>
        {
            { "Meadows", new[] { "Левади", "на Левадах" } },
            { "BlackForest", new[] { "Чорнолісся", "у Чорноліссі" } },
            { "Swamp", new[] { "Болото", "на Болоті" } },
            { "Mountain", new[] { "Гора", "у Горах" } },
            { "Plains", new[] { "Рівнини", "на Рівнинах" } },
            { "Mistlands", new[] { "Імлисті землі", "в Імлистих землях" } },
            { "AshLands", new[] { "Попелисті землі", "у Попелистих землях" } },
            { "DeepNorth", new[] { "Далека північ", "на Далекій півночі" } },
            { "Ocean", new[] { "Океан", "в Океані" } },
        };

        private static readonly Dictionary<string, KeyValuePair<DateTime, List<string>>> Files =
            new Dictionary<string, KeyValuePair<DateTime, List<string>>>();
    }
}

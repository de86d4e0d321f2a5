using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The two ravens talking with each other: about a moment (a fall, a heavy load, a dungeon, a
    /// portal, a fish, a long go at trees or ore), a boss, a death, a narrow escape, a land crossed
    /// or learnt, one of them being fed, a thought just spoken, and, at the Director's pace, the
    /// weather, the hour, the road and each other. A talk is composed from the dialogue tables
    /// (TalkPatterns and PerchPatterns, in the pattern files), shown in a TalkBubble over
    /// the player and sent to the players nearby. Perches ask here for their ravens' talks.
    /// </summary>
    internal static class RavenTalk
    {
        /// <summary>
        /// The chance the ravens say anything at all when a moment happens.
        /// </summary>
        internal static float MomentChance = 0.5f;

        /// <summary>
        /// When they do: the chance it is a talk of both (only with both on the shoulders);
        /// otherwise one raven says one line.
        /// </summary>
        internal static float TalkChance = 0.5f;

        private const string RpcTalk = "RavenWatch_RavenTalk";
        private const float HearRange = 100f;
        private const float FriendRange = 20f;
        // How often the other raven answers a thought.
        private const float AnswerChance = 0.4f;
        // Hits at trees or ore, each within a minute of the last, that make a long go.
        private const int LongGo = 25;
        // Seconds between two talks of the ravens' own, before the Director has its say.
        private const float IdleMin = 240f, IdleMax = 540f;

        /// <summary>
        /// Each talk: who speaks, in turn ("h" Hugin, "m" Munin), and the table tag of the line.
        /// The first ^thread chosen carries through the answers, so the reply and the closer keep
        /// to the same matter. A topic with both an "_h" and an "_m" talk is opened by either.
        /// </summary>
        private static readonly Dictionary<string, string[]> Talks = new Dictionary<string, string[]>
        {
            { "idle_h", new[] { "h dlg_idle_h_open", "m dlg_idle_m_reply", "h dlg_h_close" } },
            { "idle_m", new[] { "m dlg_idle_m_open", "h dlg_idle_h_reply", "m dlg_m_close" } },
            { "player", new[] { "m dlg_player_m", "h dlg_player_h", "m dlg_m_close" } },
            { "rest_h", new[] { "h dlg_rest_h", "m dlg_rest_m", "h dlg_h_soft" } },
            { "rest_m", new[] { "m dlg_rest_m_open", "h dlg_rest_h_reply", "m dlg_m_close" } },
            { "rain", new[] { "m dlg_rain_m", "h dlg_rain_h", "m dlg_rain_m2" } },
            { "fog", new[] { "h dlg_fog_h", "m dlg_fog_m", "h dlg_h_close" } },
            { "snow", new[] { "m dlg_snow_m", "h dlg_snow_h", "m dlg_snow_m2" } },
            { "storm", new[] { "h dlg_storm_h", "m dlg_storm_m", "h dlg_storm_h2" } },
            { "night", new[] { "m dlg_night_m", "h dlg_night_h", "m dlg_m_close" } },
            { "dawn", new[] { "h dlg_dawn_h", "m dlg_dawn_m", "h dlg_dawn_h2" } },
            { "dusk", new[] { "m dlg_dusk_m", "h dlg_dusk_m_h", "m dlg_dusk_m2" } },
            { "walk", new[] { "m dlg_walk_m", "h dlg_walk_h", "m dlg_m_close" } },
            { "sail", new[] { "h dlg_sail_h", "m dlg_sail_m", "h dlg_h_close" } },
            { "friend", new[] { "h dlg_friend_h", "m dlg_friend_m", "h dlg_friend_h2" } },
            { "gap_h", new[] { "h dlg_gap_h_brag", "m dlg_gap_m_reply", "h dlg_h_close" } },
            { "gap_m", new[] { "m dlg_gap_m_brag", "h dlg_gap_h_reply", "m dlg_m_close" } },
            { "biome", new[] { "h dlg_biome_h", "m dlg_biome_m", "h dlg_h_close" } },
            { "cross_h", new[] { "h dlg_cross_h", "m dlg_cross_m_reply", "h dlg_h_close" } },
            { "cross_m", new[] { "m dlg_cross_m", "h dlg_cross_h_reply", "m dlg_m_close" } },
            { "boss", new[] { "h dlg_boss_h", "m dlg_boss_m", "h dlg_boss_h2" } },
            { "death", new[] { "h dlg_death_h", "m dlg_death_m", "h dlg_h_close" } },
            { "near", new[] { "m dlg_near_m", "h dlg_near_h", "m dlg_m_close" } },
            { "fall", new[] { "m dlg_fall_m", "h dlg_fall_h", "m dlg_fall_m2" } },
            { "heavy", new[] { "m dlg_heavy_m", "h dlg_heavy_h", "m dlg_heavy_m2" } },
            { "dun", new[] { "h dlg_dun_h", "m dlg_dun_m", "h dlg_dun_h2" } },
            { "portal", new[] { "m dlg_portal_m", "h dlg_portal_h", "m dlg_portal_m2" } },
            { "fish", new[] { "m dlg_fish_m", "h dlg_fish_h", "m dlg_fish_m2" } },
            { "chop", new[] { "h dlg_chop_h", "m dlg_chop_m", "h dlg_chop_h2" } },
            { "mine", new[] { "m dlg_mine_m", "h dlg_mine_h", "m dlg_mine_m2" } },
            // Hugin fed: he savours it, Munin grudges, Hugin tells him off, Munin threatens.
            { "jeal", new[] { "h dlg_jeal_h", "m dlg_jeal_m", "h dlg_h_close", "m dlg_jeal_m2" } },
            // Munin fed: Hugin asks where his is, Munin gloats.
            { "jealM", new[] { "h dlg_jealM_h", "m dlg_jealM_m" } },
            { "perch_h", new[] { "h dlg_perch_h_open", "m dlg_perch_m_reply" } },
            { "perch_m", new[] { "m dlg_perch_m_open", "h dlg_perch_h_reply" } },
        };

        /// <summary>
        /// A talk (or a moment's line) waiting for its time: shortly after what caused it, once the
        /// player is alive, nothing else is being said and the Director lets it.
        /// </summary>
        private sealed class Waiting
        {
            public string Topic;
            // The reaction tag one raven says instead, for a moment; null when only a talk will do.
            public string Line;
            public Dictionary<string, string> Values;
            public float Due, Until;
            // An own line is paced by the Director; what answers the player's doing is not.
            public bool Own;
            // A boss, a death, a narrow escape, a new land or a feeding is not pushed out by a
            // moment.
            public bool Big;
        }

        private static Waiting _waiting;
        private static bool _answerMunin;
        private static float _answerAt = -1f;
        private static float _idleAt = -1f;
        // The idle topics talked about lately, oldest first.
        private static readonly List<string> Recent = new List<string>();
        // When each kind of moment may come again.
        private static readonly Dictionary<Ev, float> NextKind = new Dictionary<Ev, float>();
        // Hits in the current go at trees or ore, and when the last one landed.
        private static readonly Dictionary<Ev, int> GoHits = new Dictionary<Ev, int>();
        private static readonly Dictionary<Ev, float> GoLast = new Dictionary<Ev, float>();
        // The land the player is in (a biome's name), to know where a crossing came from.
        private static string _land;

        /// <summary>
        /// The talk sent to the players nearby must be registered under the same name everywhere.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcTalk, OnTalk);
        }

        // ---------------------------------------------------------- what happens

        /// <summary>
        /// Every event the diary records, and every crossing into a known land.
        /// </summary>
        internal static void OnEvent(Ev type, string arg, int value)
        {
            switch (type)
            {
                case Ev.Fall: Moment(type, "fall", "fall"); break;
                case Ev.Encumbered: Moment(type, "heavy", "encumbered"); break;
                case Ev.Dungeon: Moment(type, "dun", "dungeon"); break;
                case Ev.Portal: Moment(type, "portal", "portal"); break;
                case Ev.Fish: Moment(type, "fish", "fish"); break;
                case Ev.Chop: if (LongGoEnds(type)) Moment(type, "chop", "chop"); break;
                case Ev.Mine: if (LongGoEnds(type)) Moment(type, "mine", "mine"); break;
                case Ev.Kill: if (value == 1) Boss(arg); break;
                case Ev.Death: if (Again(type)) Hold(Big("death", null, 4f, 600f)); break;
                case Ev.NearDeath: if (Again(type)) Hold(Big("near", null, 2f, 120f)); break;
                case Ev.Biome: Cross(arg); break;
            }
        }

        /// <summary>
        /// A land some raven learnt just now: the ravens talk about it.
        /// </summary>
        internal static void NewLand(string biome)
        {
            var v = new Dictionary<string, string>();
            Land(v, "biome_here", biome);
            Hold(Big("biome", v, 3f, 120f));
        }

        /// <summary>
        /// One raven was fed: it savours it and the other one grudges, unless the other was fed
        /// today as well.
        /// </summary>
        internal static void Fed(bool munin, string foodName)
        {
            ItemDrop.ItemData other = Trust.Worn(!munin);
            if (other == null || Trust.FedToday(other)) return;
            var v = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(foodName)) v["food"] = foodName;
            // After the fed raven's own thanks has been read.
            Waiting w = Big(munin ? "jealM" : "jeal", v, 6f, 60f);
            w.Own = false;
            Hold(w);
        }

        /// <summary>
        /// The other raven may answer a thought just spoken, once it has been read.
        /// </summary>
        internal static void AfterThought(Player p, bool munin, string line)
        {
            if (p == null || UnityEngine.Random.value >= AnswerChance) return;
            _answerMunin = !munin;
            _answerAt = Time.time + Mathf.Clamp(RavenSpeech.ReadSeconds(line) * 0.4f, 2.5f, 6f);
        }

        // A moment of one kind: at most every 5–15 minutes, and then only by chance.
        private static void Moment(Ev kind, string topic, string line)
        {
            if (!Again(kind) || UnityEngine.Random.value >= MomentChance) return;
            Hold(new Waiting { Topic = topic, Line = line, Due = Time.time + 1.5f, Until = Time.time + 30f, Own = true });
        }

        // Whether this kind may come now; if so, it may not again for 5–15 minutes, whether it is
        // said or not.
        private static bool Again(Ev kind)
        {
            float next;
            if (NextKind.TryGetValue(kind, out next) && Time.time < next) return false;
            NextKind[kind] = Time.time + UnityEngine.Random.Range(300f, 900f);
            return true;
        }

        // Counts the hits of one go; true on the hit that makes it a long one.
        private static bool LongGoEnds(Ev kind)
        {
            float last;
            int hits;
            if (!GoLast.TryGetValue(kind, out last) || Time.time - last > 60f) hits = 0;
            else GoHits.TryGetValue(kind, out hits);
            GoLast[kind] = Time.time;
            GoHits[kind] = ++hits;
            return hits == LongGo;
        }

        private static void Boss(string token)
        {
            if (!Again(Ev.Kill) || Plugin.Instance == null) return;
            var v = new Dictionary<string, string>();
            string[] forms;
            Dictionary<string, string[]> names = Composer.ReadNames(Path.Combine(Plugin.Instance.PhraseDir, Composer.NamesFile));
            if (token != null && names.TryGetValue(token, out forms) && forms.Length >= 3)
            {
                v["boss"] = forms[0]; v["boss_gen"] = forms[1]; v["boss_ins"] = forms[2];
            }
            else
            {
                // Without the cases only the lines naming the boss plainly can be used.
                string game = Localization.instance != null ? Localization.instance.Localize("$" + token) : "";
                if (!string.IsNullOrEmpty(game) && !game.StartsWith("[")) v["boss"] = game;
            }
            // Once the loot has had a look.
            Hold(Big("boss", v, 6f, 180f));
        }

        private static void Cross(string biome)
        {
            string from = _land;
            _land = biome;
            if (string.IsNullOrEmpty(from) || from == biome || !Again(Ev.Biome)) return;
            var v = new Dictionary<string, string>();
            string[] forms;
            if (Composer.Biomes.TryGetValue(from, out forms)) v["from_in"] = forms[1];
            Land(v, "biome_here", biome);
            Hold(new Waiting { Topic = "cross", Values = v, Due = Time.time + 3f, Until = Time.time + 60f, Own = true });
        }

        private static Waiting Big(string topic, Dictionary<string, string> values, float after, float within)
        {
            return new Waiting { Topic = topic, Values = values, Due = Time.time + after, Until = Time.time + within, Own = true, Big = true };
        }

        // The newest waits, unless a big one is still waiting and this is not big.
        private static void Hold(Waiting w)
        {
            if (_waiting != null && _waiting.Big && !w.Big && Time.time < _waiting.Until) return;
            _waiting = w;
        }

        // ---------------------------------------------------------- twice a second

        /// <summary>
        /// Says what waits once it may, and otherwise lets the two ravens on the shoulders talk
        /// now and then.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null) return;
            if (_land == null) _land = p.GetCurrentBiome().ToString();
            if (p.IsDead()) return;
            Answer(p);
            if (_waiting != null) { Due(p); return; }
            Idle(p);
        }

        private static void Answer(Player p)
        {
            if (_answerAt < 0f || Time.time < _answerAt) return;
            bool munin = _answerMunin;
            // An answer that couldn't come within 20 s no longer fits.
            bool late = Time.time > _answerAt + 20f;
            _answerAt = -1f;
            if (late || !Shoulder.Present(p, munin) || Plugin.Instance == null) return;
            Dictionary<string, string> v = Values(p, null);
            Tone.Use(munin);
            Patterns.ThreadWant = null;
            string line = Patterns.Compose(Plugin.Instance.PhraseDir, munin, munin ? "dlg_react_m" : "dlg_react_h", v,
                s => Known(s, v));
            if (string.IsNullOrEmpty(line)) return;
            RavenSkills.SayFromShoulder(p, munin, Fill(line, v, Grammar.Female(p)));
        }

        private static void Due(Player p)
        {
            Waiting w = _waiting;
            if (Time.time < w.Due) return;
            if (Time.time > w.Until) { _waiting = null; return; }
            if (TalkBubble.Playing(p)) return;
            if (w.Own && !Director.May(Director.Voice.Event)) return;
            bool both = Shoulder.Present(p, false) && Shoulder.Present(p, true);
            // Only a moment has a line to fall back on; the rest wait for both ravens, as long as
            // both are worn at all.
            if (w.Line == null && !both)
            {
                if (Trust.Worn(false) == null || Trust.Worn(true) == null) _waiting = null;
                return;
            }
            _waiting = null;
            // A moment's talk is refused where its line would be.
            if (w.Line != null && !Plugin.MomentMay(p)) return;
            if (both && (w.Line == null || UnityEngine.Random.value < TalkChance))
            {
                float seconds = Play(p, w.Topic, w.Values);
                if (seconds > 0f)
                {
                    if (w.Own) Director.Spoke(Director.Voice.Event, seconds);
                    return;
                }
            }
            // MomentLine tells the Director itself.
            if (w.Line != null) Plugin.MomentLine(w.Line);
        }

        private static void Idle(Player p)
        {
            if (_idleAt < 0f)
            {
                // The first talk comes sooner than the later ones.
                _idleAt = Time.time + UnityEngine.Random.Range(IdleMin * 0.4f, IdleMax * 0.6f);
                return;
            }
            if (Time.time < _idleAt) return;
            if (!Shoulder.Present(p, false) || !Shoulder.Present(p, true) || TalkBubble.Playing(p) || Senses.Fight) return;
            // Held, not dropped: tried again shortly.
            if (!Director.May(Director.Voice.Talk)) { _idleAt = Time.time + UnityEngine.Random.Range(30f, 60f); return; }
            _idleAt = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
            foreach (string topic in Topics(p))
            {
                float seconds = Play(p, topic, null);
                if (seconds <= 0f) continue;
                Director.Spoke(Director.Voice.Talk, seconds);
                Recent.Add(topic);
                while (Recent.Count > 3) Recent.RemoveAt(0);
                return;
            }
        }

        // What there is to talk about now, likeliest first, with the idle talk last.
        private static List<string> Topics(Player p)
        {
            var r = new List<string>();
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            string e = env != null && env.m_name != null ? env.m_name.ToLowerInvariant() : "";
            if (e.Contains("thunder") || e.Contains("storm")) r.Add("storm");
            if (e.Contains("snow")) r.Add("snow");
            if (e.Contains("rain")) r.Add("rain");
            if (e.Contains("mist") || e.Contains("fog")) r.Add("fog");
            float tod = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            if (tod >= 0.22f && tod < 0.34f) r.Add("dawn");
            if (tod >= 0.72f && tod < 0.84f) r.Add("dusk");
            if (EnvMan.IsNight() && !Senses.Indoors && !Senses.Underground) r.Add("night");
            if (Senses.OnShip) r.Add("sail");
            else if (Senses.Traveling) r.Add("walk");
            if (Friend(p) != null) r.Add("friend");
            int gap = Trust.LevelWorn(false) - Trust.LevelWorn(true);
            if (gap >= 2) r.Add("gap_h");
            else if (gap <= -2) r.Add("gap_m");
            // Each fitting topic stays with chance 0.45, and none talked about lately.
            r.RemoveAll(x => Recent.Contains(x) || UnityEngine.Random.value > 0.45f);
            r.Add(UnityEngine.Random.value < 0.5f ? "player" : "idle");
            r.Add("idle");
            return r;
        }

        // ---------------------------------------------------------- talking

        /// <summary>
        /// A talk of both shoulder ravens on the topic, paced by the Director as the given voice.
        /// False when there was nothing to say.
        /// </summary>
        internal static bool Talk(Player p, string topic, Director.Voice voice)
        {
            float seconds = Play(p, topic, null);
            if (seconds <= 0f) return false;
            Director.Spoke(voice, seconds);
            return true;
        }

        // Composes a talk on the topic, shows it over the player and sends it; how long it lasts,
        // or 0 when no talk came together.
        private static float Play(Player p, string topic, Dictionary<string, string> extra)
        {
            if (p == null || Plugin.Instance == null) return 0f;
            Dictionary<string, string> v = Values(p, extra);
            bool female = Grammar.Female(p);
            foreach (string key in Variants(topic))
            {
                List<TalkBubble.Line> lines = Compose(Plugin.Instance.PhraseDir, key, Tone.Use, v, female);
                if (lines == null) continue;
                TalkBubble.Play(p, lines, true);
                Send(p, lines);
                return Seconds(lines);
            }
            return 0f;
        }

        /// <summary>
        /// A talk of the two ravens on one perch, for a perch topic: storm, snow, rain, fog, dawn,
        /// dusk, night, rest, friend, gap_h, gap_m, perch or idle. Talks had lately (recent) are
        /// left for another time and the one used is added; plain perch talk is had even so. Null
        /// when the topic has nothing to say.
        /// </summary>
        internal static List<TalkBubble.Line> PerchTalk(string reason, int huginLevel, int muninLevel, string name,
                                                        bool female, string person, List<string> recent)
        {
            if (Plugin.Instance == null || string.IsNullOrEmpty(reason)) return null;
            List<string> keys = Variants(reason);
            List<string> fresh = recent != null ? keys.FindAll(k => !recent.Contains(k)) : keys;
            if (fresh.Count == 0)
            {
                if (reason != "perch") return null;
                fresh = keys;
            }
            var v = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(name)) v["name"] = name;
            if (!string.IsNullOrEmpty(person)) v["friend"] = person;
            // Each raven speaks in the tone of its own level; the shoulder tone is put back after.
            int tier = Tone.Tier;
            try
            {
                foreach (string key in fresh)
                {
                    List<TalkBubble.Line> lines = Compose(Plugin.Instance.PhraseDir, key,
                        m => Tone.Tier = Tone.TierOf(m ? muninLevel : huginLevel), v, female);
                    if (lines == null) continue;
                    if (recent != null)
                    {
                        recent.Add(key);
                        while (recent.Count > 4) recent.RemoveAt(0);
                    }
                    return lines;
                }
            }
            finally { Tone.Tier = tier; }
            return null;
        }

        // The talks of a topic in random order: either raven may open it when both can.
        private static List<string> Variants(string topic)
        {
            var r = new List<string>();
            if (Talks.ContainsKey(topic + "_h") && Talks.ContainsKey(topic + "_m"))
            {
                bool m = UnityEngine.Random.value < 0.5f;
                r.Add(topic + (m ? "_m" : "_h"));
                r.Add(topic + (m ? "_h" : "_m"));
            }
            else if (Talks.ContainsKey(topic)) r.Add(topic);
            return r;
        }

        // The lines of one talk, or null when its opener or first answer can't be had. A closer
        // that can't be had just ends the talk early.
        private static List<TalkBubble.Line> Compose(string dir, string key, Action<bool> tone,
                                                     Dictionary<string, string> v, bool female)
        {
            string[] steps;
            if (!Talks.TryGetValue(key, out steps)) return null;
            Func<string, bool> known = s => Known(s, v);
            var lines = new List<TalkBubble.Line>();
            string want = null;
            try
            {
                foreach (string step in steps)
                {
                    bool munin = step[0] == 'm';
                    string tag = step.Substring(2);
                    tone(munin);
                    Patterns.ThreadWant = want;
                    string line = Patterns.Compose(dir, munin, tag, v, known);
                    string got = Patterns.ThreadGot;
                    if (string.IsNullOrEmpty(line))
                    {
                        if (lines.Count < 2) return null;
                        break;
                    }
                    if (want == null) want = got;
                    lines.Add(new TalkBubble.Line { Munin = munin, Text = Fill(line, v, female) });
                }
            }
            finally { Patterns.ThreadWant = null; }
            return lines;
        }

        // ---------------------------------------------------------- words

        // What the lines may name: the player, where they are, a friend near, and what the cause
        // brings (food, boss, the land left behind).
        private static Dictionary<string, string> Values(Player p, Dictionary<string, string> extra)
        {
            var v = new Dictionary<string, string>();
            v["name"] = p.GetPlayerName();
            Land(v, "biome_here", p.GetCurrentBiome().ToString());
            string friend = Friend(p);
            if (friend != null) v["friend"] = friend;
            if (extra != null)
                foreach (KeyValuePair<string, string> kv in extra) v[kv.Key] = kv.Value;
            return v;
        }

        // A land's name and where in it ("Чорнолісся", "у Чорноліссі") under key and key_in.
        private static void Land(Dictionary<string, string> v, string key, string biome)
        {
            string[] forms;
            if (biome != null && Composer.Biomes.TryGetValue(biome, out forms))
            {
                v[key] = forms[0];
                v[key + "_in"] = forms[1];
            }
        }

        // The nearest other living player within 20 m.
        private static string Friend(Player p)
        {
            string name = null;
            float best = FriendRange;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == p || o.IsDead()) continue;
                float d = Vector3.Distance(o.transform.position, p.transform.position);
                if (d < best) { best = d; name = o.GetPlayerName(); }
            }
            return name;
        }

        // A line may be used only when every {name} in it can be filled: a value, or the two forms
        // of a word for him or her.
        private static bool Known(string s, Dictionary<string, string> v)
        {
            int i = 0;
            while ((i = s.IndexOf('{', i)) >= 0)
            {
                int end = s.IndexOf('}', i);
                if (end < 0) break;
                string key = s.Substring(i + 1, end - i - 1);
                if (!Grammar.IsForms(key) && !v.ContainsKey(key)) return false;
                i = end + 1;
            }
            return true;
        }

        private static string Fill(string s, Dictionary<string, string> v, bool female)
        {
            foreach (KeyValuePair<string, string> kv in v) s = s.Replace("{" + kv.Key + "}", kv.Value);
            s = Grammar.Fix(s, female);
            if (s.Length > 0) s = char.ToUpper(s[0]) + s.Substring(1);
            return s;
        }

        // The whole talk on screen: each line's pace, a beat of thinking before it, and the two
        // seconds the last one stays.
        private static float Seconds(List<TalkBubble.Line> lines)
        {
            float s = 2f;
            foreach (TalkBubble.Line l in lines) s += TalkBubble.Pace(l.Text) + 1f;
            return s;
        }

        // ---------------------------------------------------------- the players nearby

        private static void Send(Player p, List<TalkBubble.Line> lines)
        {
            if (ZRoutedRpc.instance == null) return;
            // The reads in OnTalk follow this order: player, position, count, then each line.
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            pkg.Write(p.transform.position);
            pkg.Write(lines.Count);
            foreach (TalkBubble.Line l in lines)
            {
                pkg.Write(l.Munin);
                pkg.Write(l.Text);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTalk, pkg);
        }

        private static void OnTalk(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            Vector3 from = pkg.ReadVector3();
            int n = pkg.ReadInt();
            var lines = new List<TalkBubble.Line>();
            for (int i = 0; i < n; i++)
            {
                bool munin = pkg.ReadBool();
                lines.Add(new TalkBubble.Line { Munin = munin, Text = pkg.ReadString() });
            }
            Player me = Player.m_localPlayer;
            // The speaker already shows the talk.
            if (me == null || sender == ZDOMan.GetSessionID() || lines.Count == 0) return;
            float d = Vector3.Distance(me.transform.position, from);
            if (d > HearRange) return;
            // Listeners close by have their own fireside chatter quieted while it lasts.
            if (d < 30f) Cozy.Quiet(Seconds(lines));
            foreach (Player who in Player.GetAllPlayers())
            {
                if (who == null || who == me || who.GetPlayerID() != id) continue;
                if (!Shadow.Flagged(who)) TalkBubble.Play(who, lines, false);
                break;
            }
        }
    }
}

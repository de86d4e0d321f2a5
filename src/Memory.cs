/*
 * Keeps a per-item journal of events the player lived through, and ranks which of those memories a
 * worn raven item can bring up. Game hooks such as OnDeath, OnKill, OnBiome and the periodic
 * Sample call use Witnesses to find the local player's worn ravens that Remembers accepts. For
 * each raven they Load its list, change or add a Mem, and Save, which trims each kind to its cap
 * and writes the whole list back as one string in the item's custom data. Some events are first
 * buffered in static fields (lowest health, falls, kills, damage, ship travel, time back to the
 * grave) and only turned into memories later. Options reads a list back, scores and sorts what can
 * be said, and MarkTold must then get that same list so the told count is saved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// What the raven remembers, stored in the item's custom data and nowhere else.
    /// </summary>
    internal static class Memory
    {
        /// <summary>
        /// One memory record. Save writes it as eleven '|'-separated fields in declaration order,
        /// and Load reads them back by that position, so changing the field set means changing
        /// both.
        /// </summary>
        internal sealed class Mem
        {
            public string Kind = "";              // recent|death|grudge|friend|tame|home|metal|biome|dungeon
            public string Who = "";
            public string Biome = "";
            /// <summary>
            /// N means something different for each kind: deaths at one spot, deaths to one killer,
            /// the health notch of a near death, kills in a minute, metres sailed, fall height,
            /// minutes back to the grave, the ordinal of a home, or 1 for a biome where the player
            /// died soon after arriving.
            /// </summary>
            public int X, Z, Day, N;
            public int W = 1;                     // weight
            public int Told = 0;                  // how many times the raven has said it aloud
            public int ToldDay = -9999;           // when it was last said
            public string Extra = "";             // for deaths: "x"/"c"/"b" about the cause; for bosses the names of those nearby
        }

        /// <summary>
        /// One candidate line for the raven. M is null for the always-present stats option that
        /// Options adds.
        /// </summary>
        internal sealed class Option
        {
            public Mem M;
            public string Tag;                     // message key without lang prefix
            public float Score;
        }

        /// <summary>
        /// Custom-data key under which the whole serialized list is stored on the item.
        /// </summary>
        const string Key = "RavenWatch_memory";

        /// <summary>
        /// Per-kind limits that Trim enforces on every Save. Kinds not listed here (fdeath, near,
        /// slaughter, voyage, fall, tomb, today, badday) are never trimmed; each hook keeps at most
        /// one of them through Find.
        /// </summary>
        static readonly Dictionary<string, int> Caps = new Dictionary<string, int>
        {
            { "death", 12 }, { "recent", 10 }, { "grudge", 8 }, { "friend", 6 }, { "tame", 5 },
            { "home", 4 }, { "metal", 8 }, { "boss", 8 }, { "biome", 10 }, { "dungeon", 10 },
        };

        // prefab → metal name, as the raven says it
        internal static readonly Dictionary<string, string> Metals = new Dictionary<string, string>
        {
            { "Copper", "мідь" }, { "Tin", "олово" }, { "Bronze", "бронзу" }, { "Iron", "залізо" },
            { "Silver", "срібло" }, { "BlackMetal", "чорний метал" }, { "Flametal", "полум'яний метал" }, { "FlametalNew", "полум'яний метал" },
        };

        /// <summary>
        /// Strips the record and field separators and turns newlines into spaces, so a name
        /// containing '|' or ';' cannot shift fields or split a record. Null gives an empty string.
        /// </summary>
        static string Clean(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : s.Replace("|", "").Replace(";", "").Replace("\n", " ");
        }

        // ───── storage ─────

        internal static List<Mem> Load(ItemDrop.ItemData item)
        {
            // Records whose kind is empty or that have fewer than eleven fields are skipped.
            // Numbers that fail to parse become 0 through int.TryParse, which also means a bad
            // weight becomes 0 instead of the default 1.
            List<Mem> list = new List<Mem>();
            string s;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out s) || string.IsNullOrEmpty(s)) return list;
            foreach (string rec in s.Split(';'))
            {
                string[] f = rec.Split('|');
                if (f.Length < 11) continue;
                Mem m = new Mem();
                m.Kind = f[0]; m.Who = f[1]; m.Biome = f[2];
                int.TryParse(f[3], out m.X); int.TryParse(f[4], out m.Z); int.TryParse(f[5], out m.Day); int.TryParse(f[6], out m.N); int.TryParse(f[7], out m.W);
                int.TryParse(f[8], out m.Told); int.TryParse(f[9], out m.ToldDay);
                m.Extra = f[10];
                if (m.Kind.Length > 0) list.Add(m);
            }
            return list;
        }

        /// <summary>
        /// Trims the list in place before writing, so the caller's list also loses the entries
        /// dropped by the caps.
        /// </summary>
        internal static void Save(ItemDrop.ItemData item, List<Mem> list)
        {
            if (item == null) return;
            Trim(list);
            List<string> recs = new List<string>();
            foreach (Mem m in list)
                recs.Add(string.Join("|", new string[]
                {
                    Clean(m.Kind), Clean(m.Who), Clean(m.Biome), m.X.ToString(), m.Z.ToString(), m.Day.ToString(),
                    m.N.ToString(), m.W.ToString(), m.Told.ToString(), m.ToldDay.ToString(), Clean(m.Extra),
                }));
            // The whole list replaces the stored string each time, so a caller that saves a list
            // loaded earlier overwrites any change made in between.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Key] = string.Join(";", recs.ToArray());
        }

        /// <summary>
        /// Works through every capped kind and removes one entry at a time until the count fits.
        /// Grudges drop the one with the fewest deaths, and other kinds drop the one with the
        /// lowest Strength. Because the comparison is strict, ties go to the entry found earliest
        /// in the list.
        /// </summary>
        static void Trim(List<Mem> list)
        {
            int today = Day();
            foreach (KeyValuePair<string, int> cap in Caps)
            {
                List<Mem> ofKind = list.FindAll(delegate(Mem m) { return m.Kind == cap.Key; });
                while (ofKind.Count > cap.Value)
                {
                    // the weakest goes: oldest, already told, faded
                    Mem weakest = ofKind[0];
                    foreach (Mem m in ofKind)
                        if (cap.Key == "grudge" ? m.N < weakest.N : Strength(m, today) < Strength(weakest, today)) weakest = m;
                    ofKind.Remove(weakest);
                    list.Remove(weakest);
                }
            }
        }

        /// <summary>
        /// Age is in game days and is never negative. Example for recent: W=3, four days old, told
        /// once gives 3 / (1 + 2) / 2 = 0.5. Example for death: W=3, N=2, thirty days old, never
        /// told gives 6 / 2 / 1 = 3. Deaths fade over about a month, recents within days.
        /// </summary>
        static float Strength(Mem m, int today)
        {
            float age = Mathf.Max(0, today - m.Day);
            if (m.Kind == "recent") return m.W / (1 + age / 2f) / (1 + m.Told);
            if (m.Kind == "death") return m.W * m.N / (1 + age / 30f) / (1 + m.Told * 0.5f);
            // Every other kind scores its day, so the oldest memory is the weakest.
            return m.Day;
        }

        /// <summary>
        /// Returns the first match in list order or null. Callers rely on this to treat kinds like
        /// fdeath, near or today as a single entry.
        /// </summary>
        static Mem Find(List<Mem> list, string kind)           { return list.Find(delegate(Mem m) { return m.Kind == kind; }); }
        static Mem Find(List<Mem> list, string kind, string who) { return list.Find(delegate(Mem m) { return m.Kind == kind && m.Who == who; }); }

        /// <summary>
        /// Stamps the current game day and, when a player is given, the player's rounded X/Z
        /// position and biome. The new entry is appended and also returned so callers can set
        /// Extra.
        /// </summary>
        static Mem Add(List<Mem> list, string kind, string who, Player p, int n, int w)
        {
            Mem m = new Mem();
            m.Kind = kind; m.Who = who ?? ""; m.N = n; m.W = w; m.Day = Day();
            Place(m, p);
            list.Add(m);
            return m;
        }

        static void Place(Mem m, Player p)
        {
            if (p == null) return;
            m.X = Mathf.RoundToInt(p.transform.position.x);
            m.Z = Mathf.RoundToInt(p.transform.position.z);
            m.Biome = p.GetCurrentBiome().ToString();
        }

        /// <summary>
        /// Falls back to day 0 when the environment manager is not present.
        /// </summary>
        internal static int Day()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        /// <summary>
        /// Horizontal distance only, on the X/Z plane. With no player it returns float.MaxValue, so
        /// no "near this spot" test can pass.
        /// </summary>
        static float Distance(Mem m, Player p)
        {
            if (p == null) return float.MaxValue;
            Vector3 pos = p.transform.position;
            return new Vector2(pos.x - m.X, pos.z - m.Z).magnitude;
        }

        // ───── who is allowed to keep and to hear ─────

        internal static bool Remembers(ItemDrop.ItemData item, Player p)
        {
            // A raven keeps memories only if every trust check passes: the item is active, the
            // player is not a stranger to it, and it is not away.
            return item != null && p != null && Trust.Active(item) && !Trust.Stranger(item, p) && !Trust.Away(item);
        }

        /// <summary>Forget everything about one place (by that place's own name, or the kind).</summary>
        internal static int Forget(ItemDrop.ItemData item, string biome)
        {
            // Removes any memory placed in the named biome, plus biome and dungeon entries named
            // after it, ignoring case. It saves only when something was removed and returns the
            // count, which is 0 when nothing matched.
            List<Mem> list = Load(item);
            int removed = list.RemoveAll(delegate(Mem m) { return string.Equals(m.Biome, biome, StringComparison.OrdinalIgnoreCase) || ((m.Kind == "biome" || m.Kind == "dungeon") && string.Equals(m.Who, biome, StringComparison.OrdinalIgnoreCase)); });
            if (removed > 0) Save(item, list);
            return removed;
        }

        /// <summary>
        /// Returns up to two items: the worn items from RavenItem.Worn that pass Remembers. It
        /// returns an empty list for remote players or when ravens are disabled, so every hook that
        /// loops over it does nothing in those cases.
        /// </summary>
        static List<ItemDrop.ItemData> Witnesses(Player p)
        {
            List<ItemDrop.ItemData> l = new List<ItemDrop.ItemData>();
            if (p == null || p != Player.m_localPlayer || !RavenItem.Enabled) return l;
            ItemDrop.ItemData c, s;
            RavenItem.Worn(p, out c, out s);
            if (Remembers(c, p)) l.Add(c);
            if (Remembers(s, p)) l.Add(s);
            return l;
        }

        // ───── what happens ─────

        internal static void OnDeath(Player p, string who, bool creature, bool boss)
        {
            // The static per-life state is reset even when no raven witnesses the death: low
            // health, a pending fall, and the time that OnTomb measures from.
            _lastDeathAt = Time.time;
            _lowHp = float.MaxValue;
            _fallHeight = 0f;
            int today = Day();
            string biome = p != null ? p.GetCurrentBiome().ToString() : "";
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                // Cause code kept in Extra: "b" for a boss, "c" for another creature, "x" for
                // anything else. TagOf reads it back.
                string cause = creature ? (boss ? "b" : "c") : "x";
                // the very first death is kept for good
                if (Find(list, "fdeath") == null) Add(list, "fdeath", who, p, 1, 4).Extra = cause;
                // A death within 50 m of an earlier one merges into it. The count rises, the
                // weight rises by one up to at most 9, and Told resets so the raven can raise it
                // again. Only the first matching entry in the list is updated.
                Mem d = null;
                foreach (Mem m in list)
                    if (m.Kind == "death" && Distance(m, p) < 50) { d = m; break; }
                if (d != null)
                {
                    d.N++; d.Day = today; d.Who = who; d.Extra = cause; d.W = Mathf.Min(9, d.W + 1); d.Told = 0;
                }
                else Add(list, "death", who, p, 1, boss ? 5 : (creature ? 3 : 2)).Extra = cause;
                // Grudges are kept per killer name and only for creature deaths. TagOf will not
                // voice a grudge until it reaches two deaths.
                if (creature)
                {
                    Mem g = Find(list, "grudge", who);
                    if (g == null) Add(list, "grudge", who, p, 1, 3); else { g.N++; g.Day = today; }
                }
                // Dying within 600 seconds of first entering this biome marks that biome's memory
                // with N=1 and weight 4, and TagOf then picks the biome-death line for it.
                if (_newBiome == biome && Time.time - _newBiomeAt < 600)
                {
                    Mem bio = Find(list, "biome", biome);
                    if (bio != null) { bio.N = 1; bio.W = 4; }
                }
                // The single "today" entry counts deaths on the current game day and resets on a
                // new day. Options never offers it.
                Mem bd = Find(list, "today");
                if (bd == null) bd = Add(list, "today", "", p, 0, 0);
                if (bd.Day != today) { bd.Day = today; bd.N = 0; }
                bd.N++;
                Mem bad = Find(list, "badday");
                // The bad-day record updates when today's count reaches 3 and either there is no
                // record, today beats it, or the record was set today. Example: a record of 4 from
                // an earlier day and a third death today gives 3 > 4 false and a different day, so
                // the record is left alone.
                if (bd.N >= 3 && (bad == null || bd.N > bad.N || bad.Day == today))
                {
                    if (bad == null) bad = Add(list, "badday", "", p, bd.N, 5);
                    bad.N = Mathf.Max(bad.N, bd.N); bad.Day = today;
                    Place(bad, p);
                    bad.Told = 0;
                }
                Save(raven, list);
            }
        }

        /// <summary>
        /// Game time of the last death this session. It stays negative until a death happens, and
        /// OnTomb ignores calls before that.
        /// </summary>
        static float _lastDeathAt = -1f;
        static float _lowHp = float.MaxValue;
        static float _lowAt;
        /// <summary>
        /// Tracks the lowest health inside a rolling window. If more than 30 seconds passed since
        /// the previous call, the old minimum is dropped before the new value is taken.
        /// </summary>
        internal static void Low(float hp) { if (Time.time - _lowAt > 30) _lowHp = float.MaxValue; _lowAt = Time.time; _lowHp = Mathf.Min(_lowHp, hp); }

        /// <summary>
        /// Acts only if Low was called since the last death or near death. It consumes the minimum
        /// and rounds it up to a whole notch of at least 1, so 0.4 health gives 1 and 2.3 gives 3.
        /// </summary>
        internal static void OnNearDeath(Player p, string by)
        {
            if (_lowHp == float.MaxValue) return;
            int notch = Mathf.Max(1, Mathf.CeilToInt(_lowHp));
            _lowHp = float.MaxValue;
            // Also logged as a recent event, with the same 60-second duplicate guard as any Recent
            // call.
            Recent(p, "near", by, notch, 3);
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                Mem m = Find(list, "near");
                // Only a closer call than the stored one, meaning a lower notch, replaces the
                // single near-death memory, and it resets Told so the raven can voice it.
                if (m == null || notch < m.N)
                {
                    if (m == null) m = Add(list, "near", by, p, notch, 4);
                    m.N = notch; m.Who = by ?? ""; m.Day = Day();
                    Place(m, p);
                    m.Told = 0;
                    Save(raven, list);
                }
            }
        }

        static string _newBiome = "";
        static float _newBiomeAt = -999f;
        /// <summary>
        /// Ignores empty names and "None". A biome already stored is skipped for that raven.
        /// </summary>
        internal static void OnBiome(Player p, string biome)
        {
            if (string.IsNullOrEmpty(biome) || biome == "None") return;
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                if (Find(list, "biome", biome) != null) continue;
                Add(list, "biome", biome, p, 0, 2);
                Save(raven, list);
                // The arrival time feeds the biome-death check in OnDeath. RavenTalk.NewLand is
                // called once for each raven that had not stored the biome yet.
                _newBiome = biome; _newBiomeAt = Time.time;
                RavenTalk.NewLand(biome);
            }
        }

        /// <summary>
        /// Dungeons are keyed by the player's current biome name, so each raven keeps one dungeon
        /// memory per biome.
        /// </summary>
        internal static void OnDungeon(Player p)
        {
            if (p == null) return;
            string biome = p.GetCurrentBiome().ToString();
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                if (Find(list, "dungeon", biome) != null) continue;
                Add(list, "dungeon", biome, p, 0, 2);
                Save(raven, list);
            }
        }

        static string _lastRecent = "";
        static float _lastRecentAt = -999f;
        /// <summary>
        /// Records a short-lived event: "what" goes into Extra and becomes part of the message key
        /// in TagOf, and "who" is the subject.
        /// </summary>
        internal static void Recent(Player p, string what, string who, int n, int w)
        {
            // The same what+who pair is dropped within 60 seconds. This guard is global and is
            // updated even when no raven is worn.
            if (what + who == _lastRecent && Time.time - _lastRecentAt < 60) return;
            _lastRecent = what + who; _lastRecentAt = Time.time;
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                Add(list, "recent", who, p, n, w).Extra = what;
                Save(raven, list);
            }
        }

        /// <summary>
        /// Damage taken, as game time and amount pairs. Anything older than 45 seconds is pruned on
        /// each new hit, and OnKill sums what remains.
        /// </summary>
        static readonly List<KeyValuePair<float, float>> Hurts = new List<KeyValuePair<float, float>>(); // time, amount
        static float _hardAt = -999f;
        internal static void Hurt(float damage)
        {
            if (damage <= 0) return;
            Hurts.Add(new KeyValuePair<float, float>(Time.time, damage));
            Hurts.RemoveAll(delegate(KeyValuePair<float, float> h) { return Time.time - h.Key > 45f; });
        }

        static string _firstKill = "";
        static float _firstKillAt;
        /// <summary>
        /// Runs only while the local player is alive. Each kill checks for a hard fight, with at
        /// most one every 120 seconds and the damage log cleared after one. It checks for a beast
        /// of two or more stars. It also queues the token so Sample can decide, a second later,
        /// whether it was the first ever of its kind.
        /// </summary>
        internal static void OnKill(string token, int stars)
        {
            Player pk = Player.m_localPlayer;
            if (pk != null && !pk.IsDead())
            {
                // a hard fight: half the health or more lost in the last 45 seconds
                float spent = 0;
                foreach (KeyValuePair<float, float> hit in Hurts) if (Time.time - hit.Key <= 45f) spent += hit.Value;
                if (spent >= pk.GetMaxHealth() * 0.5f && Time.time - _hardAt > 120f)
                {
                    _hardAt = Time.time; Hurts.Clear();
                    Recent(pk, "hard", token, Mathf.RoundToInt(spent), 3);
                }
                // a beast with two stars or more is worth remembering
                if (stars >= 2) Recent(pk, "star", token, stars, 3);
                // the first of his kind is a moment — said if it is the first of that kind ever, not again
                _firstKill = token ?? ""; _firstKillAt = Time.time;
            }
            // Kills are recorded even when the player is dead. Only those from the last 60 seconds
            // count toward a slaughter, and at least eight are needed.
            float now = Time.time;
            _kills.Add(new KeyValuePair<float, string>(now, token ?? ""));
            _kills.RemoveAll(delegate(KeyValuePair<float, string> k) { return now - k.Key > 60; });
            if (_kills.Count < 8) return;
            Dictionary<string, int> n = new Dictionary<string, int>();
            string worst = ""; int worstN = 0, h;
            // Counts each token and keeps the most frequent one as the slaughter's subject. On a
            // tie, the token that reached the top count first stays.
            foreach (KeyValuePair<float, string> k in _kills)
            {
                n.TryGetValue(k.Value, out h);
                n[k.Value] = ++h;
                if (h > worstN) { worstN = h; worst = k.Value; }
            }
            Player p = Player.m_localPlayer;
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                Mem m = Find(list, "slaughter");
                // Keeps only the biggest slaughter. A new one must have more kills in the window
                // than the stored N.
                if (m == null || _kills.Count > m.N)
                {
                    if (m == null) m = Add(list, "slaughter", worst, p, _kills.Count, 4);
                    m.N = _kills.Count; m.Who = worst; m.Day = Day();
                    Place(m, p);
                    m.Told = 0;
                    Save(raven, list);
                }
            }
        }
        static readonly List<KeyValuePair<float, string>> _kills = new List<KeyValuePair<float, string>>();

        /// <summary>
        /// Seven boss names in three word forms. The same index gives the same boss in all three
        /// arrays, so they must stay the same length and order.
        /// </summary>
        internal static readonly string[] BossAcc = { "Ейктюра", "Прадавнього", "Кістянку", "Модер", "Яглута", "Королеву", "Фейдера" };
        internal static readonly string[] BossIns = { "Ейктюром", "Прадавнім", "Кістянкою", "Модер", "Яглутом", "Королевою", "Фейдером" };
        internal static readonly string[] BossGen = { "Ейктюра", "Прадавнього", "Кістянки", "Модер", "Яглута", "Королеви", "Фейдера" };

        /// <summary>
        /// Collects the names of up to three other players within 60 m. They are stored only on a
        /// boss's first memory, and TagOf may use them for the line about a friend.
        /// </summary>
        internal static void OnBoss(Player p, string prefab)
        {
            if (p == null) return;
            List<string> near = new List<string>();
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && q != p && near.Count < 3 && Vector3.Distance(q.transform.position, p.transform.position) < 60)
                    near.Add(q.GetPlayerName());
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                Mem b = Find(list, "boss", prefab);
                // A boss seen again only increases N. The first record, with its place and
                // companions, stays as it was.
                if (b != null) { b.N++; Save(raven, list); continue; }   // already remembered: only counted again
                Add(list, "boss", prefab, p, 1, 6).Extra = string.Join(", ", near.ToArray());
                Save(raven, list);
            }
        }

        static float _fallHeight, _fallAt;
        internal static void OnFall(float height)
        {
            // Falls under 8 units are ignored. Several falls in a row keep the highest, and Sample
            // turns it into a memory 2 seconds after the last report.
            if (height < 8) return;
            _fallHeight = Mathf.Max(_fallHeight, height);
            _fallAt = Time.time;
        }

        /// <summary>
        /// One memory per tamed token. The same token is not recorded twice.
        /// </summary>
        internal static void OnTame(string token)
        {
            Player p = Player.m_localPlayer;
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                if (Find(list, "tame", token) != null) continue;
                Add(list, "tame", token, p, 0, 3);
                Save(raven, list);
            }
        }

        /// <summary>
        /// A spot counts as a new home only if no stored home lies within 300 m. N is its ordinal,
        /// so the third distinct home gets N=3.
        /// </summary>
        internal static void OnHome(Player p)
        {
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                bool near = false;
                foreach (Mem m in list)
                    if (m.Kind == "home" && Distance(m, p) < 300) { near = true; break; }
                if (near) continue;
                Add(list, "home", "", p, list.FindAll(delegate(Mem m) { return m.Kind == "home"; }).Count + 1, 3);
                Save(raven, list);
            }
        }

        static float _tombAt = -1f;
        static float _tombMinutes;
        /// <summary>
        /// Measures the minutes from the last death to reaching the tomb. Sample acts on it 2
        /// seconds later and keeps it only when it rounds to at least 3 minutes.
        /// </summary>
        internal static void OnTomb() { if (_lastDeathAt < 0f) return; _tombMinutes = (Time.time - _lastDeathAt) / 60f; _tombAt = Time.time + 2f; }

        /// <summary>
        /// Unknown prefabs are ignored. Metals are keyed by their spoken name, so the two flametal
        /// prefabs share one memory.
        /// </summary>
        internal static void OnMetal(Player p, string prefab)
        {
            if (!Metals.ContainsKey(prefab)) return;
            string metal = Metals[prefab];
            foreach (ItemDrop.ItemData raven in Witnesses(p))
            {
                List<Mem> list = Load(raven);
                if (Find(list, "metal", metal) != null) continue;
                Add(list, "metal", metal, p, 0, 3);
                Save(raven, list);
            }
        }

        /// <summary>
        /// Seconds spent near each named player so far. The count adds up over separate meetings
        /// and is not reset when players part.
        /// </summary>
        static readonly Dictionary<string, float> With = new Dictionary<string, float>();
        static readonly HashSet<string> FriendsDone = new HashSet<string>();
        static float _lastSample = -1f;
        static bool _onShip;
        static float _offShipAt;
        static Vector3 _shipLast;
        static float _voyage;

        /// <summary>
        /// Meant to be called over and over for the local player. dt is the time since the last
        /// call, capped at 10 seconds, and 0 on the first call, so long pauses add little to the
        /// friend timers.
        /// </summary>
        internal static void Sample(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            float dt = _lastSample < 0 ? 0 : Mathf.Min(10, Time.time - _lastSample);
            _lastSample = Time.time;
            if (p.IsDead()) return;
            // the kill said the next breath, once, and once only
            if (_firstKill.Length > 0 && Time.time - _firstKillAt > 1f)
            {
                // only the very first of its kind is worth saying
                if (Stats.Kills(_firstKill) == 1) Recent(p, "newkill", _firstKill, 0, 2);
                // The queued kill is cleared whether or not it was the first, so it is looked at
                // only once.
                _firstKill = "";
            }

            // the friend: ten minutes near another player
            foreach (Player q in Player.GetAllPlayers())
            {
                // Players within 30 m add dt to their timer. After 600 seconds in total the friend
                // is recorded once per raven. The name is marked done only when a witness exists,
                // so without one the timer keeps counting and is tried again on later samples.
                if (q == null || q == p || Vector3.Distance(q.transform.position, p.transform.position) > 30) continue;
                string nm = q.GetPlayerName();
                if (string.IsNullOrEmpty(nm) || FriendsDone.Contains(nm)) continue;
                With.TryGetValue(nm, out float t);
                With[nm] = t += dt;
                if (t < 600) continue;
                List<ItemDrop.ItemData> ws = Witnesses(p);
                if (ws.Count == 0) continue;
                FriendsDone.Add(nm);
                foreach (ItemDrop.ItemData raven in ws)
                {
                    List<Mem> list = Load(raven);
                    if (Find(list, "friend", nm) != null) continue;
                    Add(list, "friend", nm, p, 0, 3);
                    Save(raven, list);
                }
            }
            // For the local player with Senses ready, that flag decides whether the player is on a
            // ship. Otherwise the player counts as on a ship if they steer one or stand on one.
            bool ship = object.ReferenceEquals(p, Player.m_localPlayer) && Senses.Ready ? Senses.OnShip : (p.GetControlledShip() != null || p.GetStandingOnShip() != null);
            Vector3 pos = p.transform.position;
            if (ship)
            {
                // Steps of 100 m or more between samples are not added, so a jump in position does
                // not count as sailing.
                if (_onShip) { float d = Vector3.Distance(pos, _shipLast); if (d < 100) _voyage += d; }
                _shipLast = pos; _onShip = true; _offShipAt = Time.time;
            }
            else if (_onShip && Time.time - _offShipAt > 30)
            {
                _onShip = false;
                int metres = Mathf.RoundToInt(_voyage); _voyage = 0;
                // Voyages shorter than 1000 m are dropped. Only a longer voyage than the stored
                // one replaces the single voyage memory.
                if (metres >= 1000)
                foreach (ItemDrop.ItemData raven in Witnesses(p))
                {
                    List<Mem> list = Load(raven);
                    Mem v = Find(list, "voyage");
                    if (v == null || metres > v.N)
                    {
                        if (v == null) v = Add(list, "voyage", "", p, metres, 3);
                        v.N = metres; v.Day = Day();
                        Place(v, p);
                        v.Told = 0;
                        Save(raven, list);
                    }
                }
            }
            // Handles the highest fall 2 seconds after the last OnFall. The single fall memory
            // keeps only the greatest height.
            if (_fallHeight > 0 && Time.time - _fallAt > 2)
            {
                int h = Mathf.RoundToInt(_fallHeight); _fallHeight = 0;
                foreach (ItemDrop.ItemData raven in Witnesses(p))
                {
                    List<Mem> list = Load(raven);
                    Mem f = Find(list, "fall");
                    if (f == null || h > f.N)
                    {
                        if (f == null) f = Add(list, "fall", "", p, h, 3);
                        f.N = h; f.Day = Day();
                        Place(f, p);
                        f.Told = 0;
                        Save(raven, list);
                    }
                }
            }
            // The tomb event goes to every raven in the inventory, not just worn ones. Items taken
            // by Loyal.TakeStayed are skipped, and inactive or stranger items are skipped too.
            // Only a longer walk than the stored one replaces the record.
            if (_tombAt > 0 && Time.time >= _tombAt)
            {
                _tombAt = -1;
                int minutes = Mathf.RoundToInt(_tombMinutes);
                // only a long enough way back to the grave is worth saying
                if (minutes >= 3) foreach (ItemDrop.ItemData raven in p.GetInventory().GetAllItems())
                {
                    bool alt;
                    if (!RavenItem.IsRaven(raven, out alt) || Loyal.TakeStayed(raven)) continue;
                    if (!Trust.Active(raven) || Trust.Stranger(raven, p)) continue;
                    List<Mem> list = Load(raven);
                    Mem tm = Find(list, "tomb");
                    if (tm == null || minutes > tm.N)
                    {
                        if (tm == null) tm = Add(list, "tomb", "", p, minutes, 3);
                        tm.N = minutes; tm.Day = Day(); tm.Told = 0;
                        Save(raven, list);
                    }
                }
            }
        }

        // ───── what it can say, right now — and ranked so ─────

        internal static List<Option> Options(ItemDrop.ItemData item, Player p, string ctx, string friendNear, out List<Mem> list)
        {
            // The loaded list is handed back through the out parameter. MarkTold needs that same
            // list, since it saves the whole list along with the chosen Mem.
            list = Load(item);
            List<Option> res = new List<Option>();
            int today = Day();
            System.Random rnd = new System.Random();
            string biome = p != null ? p.GetCurrentBiome().ToString() : "";
            foreach (Mem m in list)
            {
                if (m.Kind == "today") continue;
                // Told memories rest for twice their told count in days and are never repeated on
                // the day they were told. Example: Told=2 and ToldDay=10 means it is hidden on day
                // 13 (3 < 4) and can be offered again on day 14.
                if (m.Told > 0 && (m.ToldDay == today || today - m.ToldDay < 2 * m.Told)) continue;

                string tag = TagOf(m, p, rnd);
                if (tag == null) continue;
                // The score starts at the weight, then the context, place and friend bonuses below
                // are added. Recent memories instead get weight plus freshness: +4 for up to 1 day
                // old, +2 for up to 3 days.
                float score = m.W;
                bool here = m.Biome == biome && m.Biome.Length > 0;
                switch (m.Kind)
                {
                    case "death": case "fdeath":
                        // A death remembered near where the player now stands outranks almost
                        // everything. Otherwise being in the same biome adds a smaller bonus.
                        if (tag.StartsWith("mem_death_") && tag.EndsWith("_here")) score += 8;
                        else if (here) score += 2;
                        if (ctx == "chop" && m.Who == "Tree") score += 4;
                        if ((ctx == "swim" || ctx == "sail") && m.Who == "Drowning") score += 4;
                        break;
                    case "biome": case "dungeon": case "boss": case "near":
                        if (here) score += 3; break;
                    case "home":
                        if (ctx == "build" || ctx == "craft" || ctx == "sleep" || ctx == "rest") score += 4;
                        if (here) score += 1; break;
                    case "metal":
                        if (ctx == "craft" || ctx == "mine" || ctx == "build") score += 3; break;
                    case "voyage":
                        if (ctx == "sail" || ctx == "swim") score += 5; break;
                    case "tame":
                        if (ctx == "pet") score += 5; break;
                    case "fall":
                        if (ctx == "fall") score += 4; break;
                    case "friend":
                        if (friendNear == m.Who) score += 5; break;
                    case "recent":
                        int age = today - m.Day;
                        float fresh = age <= 1 ? 4 : (age <= 3 ? 2 : 0);
                        score = m.W + fresh;
                        if (here) score += 1;
                        break;
                }
                if (m.Kind == "boss" && !string.IsNullOrEmpty(friendNear) && m.Extra.Contains(friendNear)) score += 4;
                int n = today - m.Day;
                // A memory exactly one of the Round day counts old, for example 7 or 30 days, gets
                // +3.
                if (n > 0 && Array.IndexOf(Round, n) >= 0) score += 3;
                // Each telling lowers the score, and then a random factor between 0.7 and 1.3 is
                // applied. Example: score 10 told once gives 10 / 1.7 ≈ 5.9, which ends up between
                // about 4.1 and 7.6.
                score /= 1 + m.Told * 0.7f;
                score *= 0.7f + 0.6f * (float)rnd.NextDouble();
                res.Add(new Option { M = m, Tag = tag, Score = score });
            }
            // you can always ask what it remembers — it is often what you came for
            res.Add(new Option { Tag = "mem_stats", Score = 1.2f * (0.7f + 0.6f * (float)rnd.NextDouble()) });
            // Sorted highest score first. The stats option has a base of 1.2, so it rises to the
            // top only when little else scores well.
            res.Sort(delegate(Option a, Option b) { return b.Score.CompareTo(a.Score); });
            return res;
        }

        /// <summary>
        /// Day counts treated as anniversaries by Options and When.
        /// </summary>
        internal static readonly int[] Round = { 7, 10, 20, 30, 50, 100, 200, 365 };

        /// <summary>
        /// Returns a message key, or null for a memory that cannot be voiced yet: a grudge with
        /// only one death, a recent without an event name, or a kind with no line.
        /// </summary>
        static string TagOf(Mem m, Player p, System.Random rng)
        {
            bool creature = m.Extra == "c" || m.Extra == "b";
            switch (m.Kind)
            {
                case "fdeath":  return creature ? "mem_first_death_by" : "mem_first_death_cause";
                case "death":
                    // Within 60 m of the death spot the "here" keys are used. Options gives those
                    // its largest bonus.
                    if (Distance(m, p) < 60) return m.N >= 2 ? "mem_death_again_here" : "mem_death_here";
                    return creature ? "mem_death_by" : "mem_death_cause";
                case "grudge":  return m.N >= 2 ? "mem_grudge" : null;
                case "near":    return "mem_near";
                // When companions were stored, the key about a friend is picked half the time at
                // random.
                case "boss":    return m.Extra.Length > 0 && rng.Next(2) == 0 ? "mem_boss_friend" : "mem_boss";
                case "biome":   return m.N == 1 ? "mem_biome_death" : "mem_biome";
                case "dungeon": return "mem_dungeon";
                case "slaughter": return "mem_slaughter";
                case "voyage":  return "mem_voyage";
                case "fall":    return "mem_fall";
                case "tame":    return "mem_tame";
                case "home":    return "mem_home";
                case "friend":  return "mem_friend";
                case "tomb":    return "mem_tomb";
                case "metal":   return "mem_metal";
                case "badday":  return "mem_badday";
                case "recent":  return m.Extra.Length > 0 ? "mem_r_" + m.Extra : null;
                default:        return null;
            }
        }

        /// <summary>
        /// Drops recent and today entries. Deaths and grudges lose every second entry in list
        /// order, so five deaths keep the first, third and fifth. It always saves, and the save
        /// also trims.
        /// </summary>
        internal static void Forget(ItemDrop.ItemData item)
        {
            List<Mem> list = Load(item);
            // recent talk goes; deaths and grudges lose every second entry
            list.RemoveAll(delegate(Mem m) { return m.Kind == "recent" || m.Kind == "today"; });
            foreach (string kind in new[] { "death", "grudge" })
            {
                List<Mem> of = list.FindAll(delegate(Mem m) { return m.Kind == kind; });
                for (int i = 1; i < of.Count; i += 2) list.Remove(of[i]);
            }
            Save(item, list);
        }

        /// <summary>
        /// Raises Told and stamps the day. This saves the whole list, so m must come from the list
        /// that Options returned.
        /// </summary>
        internal static void MarkTold(ItemDrop.ItemData item, List<Mem> list, Mem m)
        {
            if (m == null) return;
            m.Told++; m.ToldDay = Day();
            Save(item, list);
        }

        /// <summary>
        /// Turns a game day into a phrase about how long ago it was. A future day gets a vague
        /// word, and 0, 1 and 2 days ago have fixed words. Round counts add an "exactly" form, up
        /// to 60 days is plain, and anything older gets a longer form.
        /// </summary>
        internal static string When(int day)
        {
            int n = Day() - day;
            if (n < 0) return "колись";
            if (n == 0) return "сьогодні";
            if (n == 1) return "учора";
            if (n == 2) return "позавчора";
            string d = n + " " + Plural(n, "день", "дні", "днів");
            if (Array.IndexOf(Round, n) >= 0) return "рівно " + d + " тому";
            if (n <= 60) return d + " тому";
            return "давно, ще " + d + " тому";
        }

        /// <summary>
        /// Picks a noun form from the last one and two digits. 21 gives "one" (21 % 10 = 1 and 21 %
        /// 100 ≠ 11), 23 gives "few", and 12 gives "many" because 12 % 100 falls in 12..14.
        /// </summary>
        internal static string Plural(int n, string one, string few, string many)
        {
            int m = n % 10, h = n % 100;
            if (m == 1 && h != 11) return one;
            if (m >= 2 && m <= 4 && (h < 12 || h > 14)) return few;
            return many;
        }

        /// <summary>
        /// Maps a hit-type name to the noun the raven uses for that cause. Unknown or null values
        /// fall through to the default phrase.
        /// </summary>
        internal static string Cause(string hitType)
        {
            switch (hitType)
            {
                case "Fall": case "Impact": return "падіння";
                case "Drowning": case "Water": return "воду";
                case "AshlandOcean": return "окріп";
                case "Tree": return "дерево";
                case "Burning": case "CinderFire": return "вогонь";
                case "Freezing": return "холод";
                case "Poisoned": return "отруту";
                case "Smoke": return "дим";
                case "Cart": return "віз";
                case "Structural": return "власну будівлю";
                case "Boat": return "корабель";
                case "Stalagtite": return "сталактит";
                case "EdgeOfWorld": return "край світу";
                case "Self": return "самого себе";
                default: return "щось геть безглузде";
            }
        }
    }
}

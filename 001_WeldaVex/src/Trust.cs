/*
 * Keeps how much each of the two worn ravens trusts the local player, stored as strings in the
 * worn item's custom data. Tick runs per player and drives wandering off, pecking a holder who is
 * not the owner, the hunger aura and the daily hunger drain. Feed and Deed add points through Add,
 * which SetPoints clamps to the current level's bar. A full bar lets Ritual at the sacrificial
 * stones spend trophies from Steps, raise the level and schedule a departure that Wander later
 * turns into an away period. The level also drives the tuning helpers (Lerp, Mul, CooldownMul,
 * Strength), and the first waking binds the raven to its owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace WeldaVex
{
    // How close the raven is to you. The numbers live in the worn item's
    // custom data:
    //   trustLevel - 0 asleep, 1 awake .. MaxLevel
    //   trust      - points inside the level being worked for
    //   fedDay     - day of the last feeding
    //   decayDay   - last day the hunger drain was applied
    // Level 0 wakes with the first ritual. Past that it works up by points
    // from food and deeds, and each next level takes a ritual with trophies.
    internal static class Trust
    {
        /// <summary>
        /// Keys in the item's custom data; saved items already carry them, so renaming a key makes
        /// its stored value unreadable and the code falls back to its defaults.
        /// </summary>
        private const string LevelKey = "RavenWatch_trustLevel";
        private const string PointsKey = "RavenWatch_trust";
        private const string FedKey = "RavenWatch_fedDay";
        private const string DecayKey = "RavenWatch_decayDay";
        private const string DeedDayKey = "RavenWatch_deedDay";
        private const string DeedKey = "RavenWatch_deedToday";
        private const int MaxHungryDays = 3;   // at most this many days are drained at once
        private const float RitualLeaveDelay = 7f;
        private const string LeaveKey = "RavenWatch_leaveAt";
        private const string AwayWhyKey = "RavenWatch_awayWhy";
        private const string AwayKey = "RavenWatch_awayUntil";
        private const string WanderKey = "RavenWatch_wanderCheck";

        /// <summary>
        /// Cache of the parsed trophy steps, rebuilt by Steps when either of the next two fields no
        /// longer matches.
        /// </summary>
        private static List<Step> _steps;
        private static string _stepsFrom;
        private static ObjectDB _stepsDb;

        /// <summary>
        /// With the default Heads this is 7, so rank, need and lerp ranges all shift if trophy
        /// entries are added or removed.
        /// </summary>
        internal static int MaxLevel { get { return Steps().Count; } }

        private static string Read(ItemDrop.ItemData item, string key)
        {
            string value;
            // Missing item, missing dictionary and missing key all read as null, which every
            // caller treats as "not set".
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out value) ? value : null;
        }

        private static void Write(ItemDrop.ItemData item, string key, string v)
        {
            // The dictionary is created on the first write, so callers that Remove keys only do so
            // after a successful Read has shown it exists.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        internal static int Level(ItemDrop.ItemData item)
        {
            int v;
            // A missing or unparsable value reads as level 1 (awake); only InitNew writes the
            // explicit 0 for a newly worn item. Stored values above MaxLevel, e.g. after Heads is
            // shortened, are clamped down.
            return !int.TryParse(Read(item, LevelKey), out v) ? 1 : Mathf.Clamp(v, 0, MaxLevel);
        }
        internal static float Points(ItemDrop.ItemData item)
        {
            float v;
            // Parsed with the invariant culture to match the "0.##" invariant format used when
            // writing, so a comma-decimal locale cannot misread it; negatives read as 0.
            return !float.TryParse(Read(item, PointsKey), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? 0f : Mathf.Max(0f, v);
        }

        internal static float Need(ItemDrop.ItemData item)   // points needed to go up from this level
        {
            int l = Level(item);
            // The bar grows by PerLevelPoints for each level: level 2 needs 200, level 6 needs
            // 600. Asleep (0) and top level both give 0, which Add uses to ignore points there.
            return l > 0 && l < MaxLevel ? PerLevelPoints * l : 0f;
        }
        internal static bool Active(ItemDrop.ItemData item)  // rituals count only on a pet that is up
        {
            return item != null && Level(item) >= 1;
        }
        internal static bool Full(ItemDrop.ItemData item)    // ready for the next ritual
        {
            int l = Level(item);
            // At the top level it is never full, since there is no further ritual; asleep always
            // counts as full so the waking ritual is not blocked by points.
            return l >= MaxLevel ? false : l <= 0 || Points(item) >= Need(item);
        }

        internal static void InitNew(ItemDrop.ItemData item)   // first wearing: start asleep
        {
            if (Read(item, LevelKey) == null) Write(item, LevelKey, "0");
        }

        private static void SetPoints(ItemDrop.ItemData item, float v)
        {
            float need = Need(item);
            // The clamp uses the need of the level already stored, so SetLevel must write the
            // level first. When need is 0 the points are forced to 0.
            Write(item, PointsKey, Mathf.Clamp(v, 0f, need > 0f ? need : 0f).ToString("0.##", CultureInfo.InvariantCulture));
        }
        internal static void SetLevel(ItemDrop.ItemData item, int level, float points)
        {
            Write(item, LevelKey, Mathf.Clamp(level, 0, MaxLevel).ToString());
            SetPoints(item, points);
        }

        internal static ItemDrop.ItemData Worn(bool munin)
        {
            ItemDrop.ItemData h, m;
            RavenItem.Worn(Player.m_localPlayer, out h, out m);
            return munin ? m : h;
        }

        internal static string Rank(bool munin, int level)
        {
            string[] names = munin ? MuninRanks : HuginRanks;
            // Out-of-range levels fall on the first or last of the eight names.
            return names[Mathf.Clamp(level, 0, names.Length - 1)];
        }

        internal static string RankLine(bool munin, ItemDrop.ItemData item)
        {
            int level = Level(item);
            return "Довіра: <color=#FFD54F>" + Rank(munin, level) + "</color>";
        }

        // What the sleep reads to the first ritual, taken from the trophy list.
        internal static string WakeText()
        {
            // Defaults to 2 when the first Heads entry has no parsable count, including an empty
            // Heads.
            int count = 2;
            string first = Heads.Split(',')[0];
            int colon = first.IndexOf(':');
            if (colon > 0) int.TryParse(first.Substring(colon + 1).Trim(), out count);
            int d = count % 10, c = count % 100;
            // Picks one of three noun forms from the last digit and last two digits: 1 but not 11
            // gives the first, 2 to 4 outside 12 to 14 gives the second, everything else the
            // third. With the default count of 2 the second form is used.
            string word = d == 1 && c != 11 ? "трофей" : (d >= 2 && d <= 4 && (c < 12 || c > 14)) ? "трофеї" : "трофеїв";
            return count + " " + word + " Ейктюра";
        }

        internal static int LevelWorn(bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            // No raven on that side counts as level 1, so the tuning helpers give their
            // first-level values.
            return item == null ? 1 : Level(item);
        }

        // value at the very first wearing (awake) and at the top level
        internal static float Lerp(bool munin, float atFirst, float atTop)   // 1..MaxLevel
        {
            return LerpFrom(munin, 1, atFirst, atTop);
        }
        internal static float LerpFrom(bool munin, int from, float atFirst, float atTop)   // from..MaxLevel
        {
            // Span is at least 1 so from equal to MaxLevel cannot divide by zero. With MaxLevel 7,
            // from 1 and level 4 the factor is 3/6, the midpoint of the two values.
            int span = Mathf.Max(1, MaxLevel - from);
            return Mathf.Lerp(atFirst, atTop, Mathf.Clamp01((LevelWorn(munin) - from) / (float)span));
        }
        internal static float Mul(bool munin, float perLevel)   // from 1.0 at level 1, +perLevel each next level
        {
            // Example: perLevel 0.1 at level 3 gives 1.2; level 0 and level 1 both give 1.0.
            return 1f + perLevel * Mathf.Max(0, LevelWorn(munin) - 1);
        }
        internal static float RoundTime(float seconds)   // fit for a mouth and a screen
        {
            // From two minutes up the value rounds to the nearest minute (150 s becomes 180, 149 s
            // becomes 120); below that to the nearest second.
            return seconds >= 120f ? Mathf.Floor(seconds / 60f + 0.5f) * 60f : Mathf.Floor(seconds + 0.5f);
        }
        internal static float Sooner(bool munin, float seconds)   // cooldown at the level: 4% shorter per level, at most half
        {
            // Example: 300 s at level 4 is 300 × 0.88 = 264, which rounds to 240.
            return RoundTime(seconds * CooldownMul(munin));
        }
        internal static float CooldownMul(bool munin)   // bird cooldowns: 4% shorter per level, at most half
        {
            // Level 7 gives 0.76; the 0.5 floor only takes over from level 14, so it applies only
            // if Heads gets that long.
            return Mathf.Max(0.5f, 1f - 0.04f * Mathf.Max(0, LevelWorn(munin) - 1));
        }

        private static int Day()
        {
            // Without an environment manager every day reads as 0, so the day-based clocks stand
            // still.
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        private static void Add(ItemDrop.ItemData item, bool munin, float amount, bool tell)
        {
            // Points are dropped while asleep or at the top level, because Need is 0 there.
            if (item == null || amount <= 0f || Need(item) <= 0f) return;
            // The fullness before adding is kept so the announcement fires only on the step that
            // fills the bar, not on every later addition.
            bool was = Full(item);
            SetPoints(item, Points(item) + amount);
            if (!was && Full(item) && tell && Player.m_localPlayer != null)
                RavenMsg.Center(Player.m_localPlayer, munin ? "Мунін готовий, як ніколи.\nТягни трофеї до каменів, не барись." : "Хугін довіряє тобі повністю.\nЧас для ритуалу біля каменів.", 1);
        }

        // the raven is for the one who woke it - someone else's finds do not feed it
        internal static string OwnerName(ItemDrop.ItemData item)
        {
            // The name is returned only when an owner id is stored.
            return Read(item, OwnerKey) != null ? Read(item, OwnerNameKey) : null;
        }
        private static void Bind(ItemDrop.ItemData item, Player p)
        {
            // A player id of 0 is not written, so the raven stays unbound and Tick retries later.
            if (item == null || p == null || p.GetPlayerID() == 0) return;
            Write(item, OwnerKey, p.GetPlayerID().ToString());
            Write(item, OwnerNameKey, p.GetPlayerName());
        }
        internal static bool Stranger(ItemDrop.ItemData item, Player p)
        {
            string owner = Read(item, OwnerKey);
            // An unbound raven (no owner id) is never a stranger's, so it behaves as the holder's
            // own.
            return p != null && item != null && !string.IsNullOrEmpty(owner) && owner != p.GetPlayerID().ToString();
        }
        private static void Peck(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Index 0 is Hugin and 1 is Munin in the two per-side arrays.
            int side = munin ? 1 : 0;
            // Clearing the remembered item means a later stranger hold starts a fresh full delay
            // instead of pecking at once.
            if (!Stranger(item, p) || !Active(item) || Away(item)) { peckItem[side] = null; return; }
            // The first tick with a new item only arms the timer, so the first peck comes
            // PeckMinutes later.
            if (!ReferenceEquals(peckItem[side], item)) { peckItem[side] = item; nextPeck[side] = Time.time + PeckMinutes * 60f; return; }
            if (Time.time < nextPeck[side]) return;
            // The timer is advanced before the health check, so a skipped peck still waits a full
            // interval; the 10 s floor keeps a zero or negative setting from pecking every frame.
            nextPeck[side] = Time.time + Mathf.Max(10f, PeckMinutes * 60f);
            // A peck is never lethal: it is skipped when health is at or below the damage.
            if (p.IsDead() || p.GetHealth() <= PeckDamage) return;
            p.SetHealth(p.GetHealth() - PeckDamage);
            if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), PeckDamage, true);
            ScreamFx.Caw(p, munin ? 0.85f : 1.3f, 0.5f);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "stranger_peck") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? (munin ? "Ти не мій. На!" : "Ти не мій господар.") : line);
        }

        // a deed done together: the raven on that side gets the larger share,
        // its mate a smaller one
        internal static void Deed(bool sideMunin, float amount)
        {
            // The day is taken once, so both ravens record the same day in their tallies.
            if (amount <= 0f) return;
            int day = Day();
            foreach (bool munin in new[] { false, true })   // each raven keeps its own daily cap
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null || Stranger(item, Player.m_localPlayer)) continue;
                float today = 0f;
                int deedDay;
                // Today's tally only counts if it was written today or later; an older day starts
                // the tally at 0.
                if (int.TryParse(Read(item, DeedDayKey), out deedDay) && deedDay >= day) float.TryParse(Read(item, DeedKey), NumberStyles.Float, CultureInfo.InvariantCulture, out today);
                // Example with amount 100: the raven on that side gets min(50, 40) = 40, its mate
                // 35, and a second deed the same day gives the first raven nothing because its cap
                // is spent.
                float give = Mathf.Min(amount * (munin == sideMunin ? DeedOwnShare : DeedOtherShare), DeedDailyCap - today);
                if (give <= 0f) continue;
                Write(item, DeedDayKey, day.ToString());
                Write(item, DeedKey, (today + give).ToString("0.##", CultureInfo.InvariantCulture));
                Add(item, munin, give, true);
            }
        }

        internal sealed class Food
        {
            public string Prefab;
            public int Points;
            public string Name;
        }

        internal static List<Food> Foods(bool munin)
        {
            List<Food> list = new List<Food>();
            // Each entry is "Prefab:points"; entries with a bad shape, a bad number or an unknown
            // prefab are skipped, so without an object database the list is empty.
            foreach (string p in (munin ? MuninFoods : HuginFoods).Split(','))
            {
                string[] kv = p.Split(':');
                int pts;
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out pts)) continue;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv[0].Trim()) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                list.Add(new Food { Prefab = kv[0].Trim(), Points = pts, Name = Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name });
            }
            return list;
        }

        internal static bool FedToday(ItemDrop.ItemData item)
        {
            int day;
            // True when the stored feeding day is today or later.
            return int.TryParse(Read(item, FedKey), out day) && day >= Day();
        }

        internal static int Have(Player p, string prefab)
        {
            int n = 0;
            // Matched by the drop prefab name and summed over every stack in the inventory.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems()) if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) n += it.m_stack;
            return n;
        }

        internal static string Feed(Player p, bool munin, Food food)
        {
            ItemDrop.ItemData w = Worn(munin);
            // Checks run in a fixed order and the first failing one becomes the reply; only after
            // all pass is food taken.
            if (w == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            if (!Active(w)) return Plugin.RavenName(munin) + " ще спить: спершу ритуал.";
            if (Stranger(w, p)) return Plugin.RavenName(munin) + " не твій — з твоїх рук не їсть.\nЙого господар: " + OwnerName(w) + ".";
            if (Away(w)) return AwayAction(munin, w, "нема кого годувати");
            if (Full(w)) return "Довіра " + Plugin.RavenName(munin) + " і так повна — час для ритуалу.";
            if (FedToday(w)) return Plugin.RavenName(munin) + " сьогодні вже ситий. Завтра.";
            if (Have(p, food.Prefab) <= 0) return "У тебе нема: " + food.Name + ".";
            // RemoveItem is given the item's shared name, which FindName looks up from the prefab.
            p.GetInventory().RemoveItem(FindName(p, food.Prefab), 1, -1, false);
            Write(w, FedKey, Day().ToString());
            Write(w, DecayKey, Day().ToString());   // fed days do not count against hunger
            Add(w, munin, food.Points, true);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "fed") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? (munin ? "Ням. Більше давай, скупердяю." : "Дякую. Смачно.") : line);
            return Plugin.RavenName(munin) + " з'їв: " + food.Name + ". Довіра +" + food.Points + ".";
        }

        private static string FindName(Player p, string prefab)
        {
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it.m_shared.m_name;
            // Falls back to the prefab name when no matching item is carried.
            return prefab;
        }

        internal sealed class Step
        {
            public string Prefab;
            public int Count;
            public string Name;
        }

        internal static List<Step> Steps()
        {
            // Reparses when Heads now holds a different text or the object database instance has
            // changed.
            if (_steps != null && _stepsFrom == Heads && _stepsDb == ObjectDB.instance) return _steps;
            List<Step> list = new List<Step>();
            foreach (string p in Heads.Split(','))
            {
                string[] kv = p.Split(':');
                int count;
                // Entries with a zero or negative count are dropped, which also lowers MaxLevel.
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out count) || count <= 0) continue;
                Step st = new Step { Prefab = kv[0].Trim(), Count = count };
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(st.Prefab) : null;
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                // The display name falls back to the prefab name when the item or localization is
                // not available.
                st.Name = d != null && Localization.instance != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : st.Prefab;
                list.Add(st);
            }
            _steps = list; _stepsFrom = Heads; _stepsDb = ObjectDB.instance;
            return list;
        }

        internal static Step NextStep(ItemDrop.ItemData item)
        {
            List<Step> steps = Steps();
            int level = Level(item);
            // Level 0 needs the first entry (the waking), level 1 the second and so on; at the top
            // level there is no step.
            return level < 0 || level >= steps.Count ? null : steps[level];
        }

        internal static float RitualRange = 25f;

        // a stone in range that holds the trophy, else the nearest stone
        internal static BossStone StoneFor(Player p, string trophy)
        {
            BossStone best = null, near = null;
            // Stones are only considered within RitualRange + 5 (30 m by default).
            float bd = RitualRange + 5f, nd = RitualRange + 5f;
            foreach (BossStone s in UnityEngine.Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None))
            {
                if (s == null) continue;
                float d = Vector3.Distance(s.transform.position, p.transform.position);
                // The nearest stone is tracked before the trophy filter, so a stone that cannot
                // hold the trophy can still be the fallback.
                if (d < nd) { nd = d; near = s; }
                if (d >= bd || trophy == null || s.m_itemStand == null || s.m_itemStand.m_supportedItems == null) continue;
                foreach (ItemDrop item in s.m_itemStand.m_supportedItems)
                    if (item != null && item.gameObject.name == trophy) { bd = d; best = s; break; }
            }
            // Returns the nearest stone whose item stand supports the trophy, else the nearest
            // stone at all, else null when none is within range.
            return best != null ? best : near;
        }

        internal static bool AtStones(Player p)
        {
            foreach (BossStone s in UnityEngine.Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None))
                if (s != null && Vector3.Distance(s.transform.position, p.transform.position) <= RitualRange) return true;
            return false;
        }

        internal static string Ritual(Player p, bool munin)
        {
            ItemDrop.ItemData w = Worn(munin);
            if (w == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            if (Away(w)) return AwayAction(munin, w, "ритуал без нього не проведеш");
            if (Stranger(w, p)) return Plugin.RavenName(munin) + " не твій — обряд з ним проведе лише " + OwnerName(w) + ".";
            Step step = NextStep(w);
            if (step == null) return Plugin.RavenName(munin) + " уже довіряє тобі цілком.";
            // Example: level 2 with 150 points shows "150/200".
            if (!Full(w)) return Plugin.RavenName(munin) + " ще не готовий: довіра " + Mathf.FloorToInt(Points(w)) + "/" + Mathf.RoundToInt(Need(w)) + ".";
            if (!AtStones(p)) return munin ? "Тут Мунін обряду не прийме, йолопе.\nДо Жертовних каменів!" : "Хугін чекатиме біля Жертовних каменів.\nТут обряду не буде.";
            if (Have(p, step.Prefab) < step.Count) return "Потрібно: " + step.Name + " ×" + step.Count + " (є " + Have(p, step.Prefab) + ").";

            // The trophies go before the level changes; the stones check above is the only place
            // requirement, not the trophy's own stone.
            p.GetInventory().RemoveItem(FindName(p, step.Prefab), step.Count, -1, false);
            // Read before SetLevel, which would otherwise hide the waking. After the announcement,
            // the departure time is stored RitualLeaveDelay seconds ahead and Wander acts on it.
            bool firstWaking = Level(w) == 0;
            if (firstWaking) Bind(w, p);   // the raven you wake is yours
            // The new level starts with an empty bar: from level 2 at 200/200 it becomes level 3
            // at 0/300.
            SetLevel(w, Level(w) + 1, 0f);
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            RitualFx.Stone(p, step.Prefab);
            RitualFx.Play(p);
            LastChance.Flash(p, at, munin ? new Color(1f, 0.30f, 0.20f) : new Color(0.6f, 0.8f, 1f));
            LastChance.Ring(at, new Color(1f, 0.9f, 0.6f, 1f), munin ? new Color(0.7f, 0.1f, 0.1f, 1f) : new Color(0.3f, 0.5f, 0.9f, 1f));
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, firstWaking ? "awake" : "levelup") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? "Тепер я з тобою по-справжньому." : line);
            // shortly after the offering the raven leaves for Odin with the news
            Write(w, LeaveKey, (WorldNow + RitualLeaveDelay).ToString("R", CultureInfo.InvariantCulture));
            if (firstWaking) return munin ? "Мунін прокинувся й вилаявся!" : "Хугін розплющив очі й упізнав тебе!";
            return (munin ? "Мунін, бля, визнав тебе: довіра " : "Хугін довіряє тобі більше: ") + Level(w) + " із " + MaxLevel + ".";
        }

        // death takes away points of the level being worked for, never below its floor
        internal static float DeathLoss = 20f;

        private static void Lose(ItemDrop.ItemData item, float points)
        {
            // A full bar is not drained, so a raven waiting for its ritual keeps its readiness;
            // SetPoints stops the loss at 0.
            if (item == null || Full(item) || points <= 0f) return;
            if (Away(item) || Stranger(item, Player.m_localPlayer)) return;
            SetPoints(item, Points(item) - points);
        }

        internal static void OnDeath()
        {
            foreach (bool munin in new[] { false, true })
                Lose(Worn(munin), DeathLoss);
        }

        // taking the raven off costs a share of the current level's bar
        internal static float TakeOffLoss = 0.3f;
        internal static void OnTakenOff(ItemDrop.ItemData item)
        {
            // Example: at level 3 taking it off costs 300 × 0.3 = 90 points.
            if (item != null) Lose(item, Need(item) * TakeOffLoss);
        }

        // start the feeding clock over: hungry today, no drain owed
        internal static void ResetFeeding()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null) continue;
                // Fed yesterday and drained today means Tick finds no missed days until tomorrow.
                Write(item, FedKey, (Day() - 1).ToString());
                Write(item, DecayKey, Day().ToString());
            }
        }

        private static double WorldNow { get { return WorldTime.Now; } }

        internal static float AwayLeft(ItemDrop.ItemData item)
        {
            double until;
            return item == null || !double.TryParse(Read(item, AwayKey), NumberStyles.Float, CultureInfo.InvariantCulture, out until)
                ? 0f : Mathf.Max(0f, (float)WorldTime.Sane(until - WorldNow));
        }
        internal static bool Away(ItemDrop.ItemData item)
        {
            return AwayLeft(item) > 0f;
        }
        internal static string AwayAction(bool munin, ItemDrop.ItemData item, string what)
        {
            return Plugin.RavenName(munin) + " відлетів: " + what + ".\nПовернеться за " + RavenAbilities.Span(AwayLeft(item)) + ".";
        }

        // the gear shows the raven as it settled last: one level lower while
        // the trip to Odin after a ritual is still pending
        internal static int SettledLevel(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            int l = Level(item);
            // Pending covers both the wait before leaving (departure stamp set) and the trip
            // itself (away reason "ritual").
            bool pending = !string.IsNullOrEmpty(Read(item, LeaveKey)) || Read(item, AwayWhyKey) == "ritual";
            return pending ? Mathf.Max(0, l - 1) : l;
        }

        // one level lower until the raven has left for Odin
        internal static int ShownLevel(bool munin, ItemDrop.ItemData item)
        {
            int l = Level(item);
            // Unlike SettledLevel this only looks at the departure stamp, so it returns the full
            // level once the raven has left.
            return string.IsNullOrEmpty(Read(item, LeaveKey)) ? l : Mathf.Max(0, l - 1);
        }
        // an offering sends the raven to Odin: it tells about it by itself
        private static string RitualLeaveText(bool munin)
        {
            return munin ? "Мунін полетів до Одіна хизуватися." : "Хугін полетів до Одіна з новиною.";
        }
        internal static string AwayText(bool munin, ItemDrop.ItemData item)
        {
            if (Read(item, AwayWhyKey) == "ritual") return Plugin.RavenName(munin) + " у Одіна, ще " + RavenAbilities.Span(AwayLeft(item)) + ".";
            // Levels 0 and 1 get the shy lines, higher levels the errand lines.
            string why = Level(item) <= 1 ? (munin ? "Мунін ще тебе не терпить і відлетів." : "Хугін ще тебе соромиться й відлетів.") : (munin ? "Мунін полетів кудись у своїх справах." : "Хугін полетів провітритися.");
            return why + "\nПовернеться за " + RavenAbilities.Span(AwayLeft(item)) + ".";
        }
        private static void Wander(Player p, bool munin, ItemDrop.ItemData item)
        {
            bool away = Away(item);
            // A parsable departure stamp means a ritual trip is still to start.
            double leftAt; bool returning = double.TryParse(Read(item, LeaveKey), NumberStyles.Float, CultureInfo.InvariantCulture, out leftAt);
            // A stamp more than 14400 ahead of the world clock is treated as due at once, so a
            // clock that went back cannot hold the trip forever.
            if (returning && !away && (WorldNow >= leftAt || leftAt - WorldNow > 14400.0))
            {
                item.m_customData.Remove(LeaveKey);
                // A raven still at level 1 (just woken) leaves for WakeAwaySeconds, later levels
                // for RitualAwaySeconds; at least 1 second either way.
                Write(item, AwayKey, (WorldNow + Mathf.Max(1f, Level(item) <= 1 ? WakeAwaySeconds : RitualAwaySeconds)).ToString("R", CultureInfo.InvariantCulture));
                Write(item, AwayWhyKey, "ritual");
                Outfits.OdinGift(munin, item);
                if (p != null) RavenMsg.Center(p, RitualLeaveText(munin), 2);
                // Returning here skips the return and wander steps for this tick.
                return;
            }
            string why = Read(item, AwayWhyKey);
            // The reason key stays set for the whole absence and is removed on the first tick
            // after it ends, so the return message shows once.
            if (!away && !string.IsNullOrEmpty(why))   // flew in from the last flight: talk about it
            {
                item.m_customData.Remove(AwayWhyKey);
                string gift = why == "ritual" ? Outfits.TakeNewGift(item) : null;
                if (why == "ritual") RavenAura.BackFromOdin(p, munin);
                if (p != null && why == "ritual")
                {
                    int l = Level(item);
                    // Guide hints are queued after the return from the first and third rituals
                    // only.
                    if (l == 1) Guide.Queue(p, 2, 20f);
                    if (l == 3) Guide.Queue(p, 3, 20f);
                }
                if (p != null) RavenMsg.Center(p, why == "ritual" ? Plugin.RavenName(munin) + (Level(item) > 1 ? " повернувся і підріс." : " повернувся.")
                    + (gift != null ? "\nОдін передав йому: " + gift + "." : "") : Plugin.RavenName(munin) + " повернувся на плече.", 1);
            }
            int level = Level(item);
            // Random trips happen only at levels with a WanderChance entry (1 and 2 by default)
            // and never while away or before a pending ritual trip.
            if (away || returning || level < 1 || level > WanderChance.Length) return;
            int i = level - 1;
            double now = WorldNow, next;
            if (!double.TryParse(Read(item, WanderKey), NumberStyles.Float, CultureInfo.InvariantCulture, out next)) next = 0;   // the first check only schedules the next one
            // A next-check stamp more than 14400 ahead is ignored as stale and the check runs now.
            if (now < next && next - now <= 14400.0) return;
            // The next check is written before the roll, so a failed roll still waits a full
            // interval.
            Write(item, WanderKey, (now + WanderCheckMinutes * 60f).ToString("R", CultureInfo.InvariantCulture));
            // A missing stamp reads as 0, so the first check only schedules. Example at level 1:
            // each 10-minute check has a 45% chance to send it away for 3 to 6 minutes.
            if (next <= 0 || UnityEngine.Random.value >= WanderChance[i]) return;
            float min = WanderMinMinutes[i], max = WanderMaxMinutes[i];
            // Min and max are ordered first, so swapped settings still give a valid range.
            float minutes = UnityEngine.Random.Range(Mathf.Min(min, max), Mathf.Max(min, max));
            Write(item, AwayKey, (now + minutes * 60f).ToString("R", CultureInfo.InvariantCulture));
            Write(item, AwayWhyKey, "shy");
            string why2 = level == 1 ? (munin ? "Мунін ще тебе не терпить і відлетів." : "Хугін ще тебе соромиться й відлетів.") : (munin ? "Мунін полетів кудись у своїх справах." : "Хугін полетів провітритися.");
            if (p != null) RavenMsg.Center(p, why2 + "\nЗгодом повернеться.", 3);
        }

        internal static void ResetAway()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null || item.m_customData == null) continue;
                // All three keys go, so a pending departure is dropped along with any current
                // absence.
                item.m_customData.Remove(AwayKey); item.m_customData.Remove(AwayWhyKey); item.m_customData.Remove(LeaveKey);
            }
        }

        internal static void Tick(Player p)
        {
            // The day is read once per tick for both ravens.
            int day = Day();
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null) continue;
                // A raven that is awake but has no stored owner is bound to whoever wears it now.
                if (Active(item) && string.IsNullOrEmpty(Read(item, OwnerKey))) Bind(item, p);   // woken before trust started to remember
                // Wander runs before Peck so a raven that just left stops pecking in the same
                // tick.
                Wander(p, munin, item);   // while away there is nothing to peck
                Peck(p, munin, item);     // a stranger's pet hurts its holder every few minutes
                RavenAura.Hungry(p, munin, item);
                int fed;
                // Without a feeding day the raven starts as fed yesterday and drained today, so no
                // drain is owed yet.
                if (!int.TryParse(Read(item, FedKey), out fed)) { Write(item, FedKey, (day - 1).ToString()); Write(item, DecayKey, day.ToString()); continue; }   // a fresh pet is a hungry pet
                int decayed;
                // A missing drain day falls back to the feeding day.
                if (!int.TryParse(Read(item, DecayKey), out decayed)) decayed = fed;
                // Stored days ahead of today are pulled back to today and nothing is drained this
                // tick.
                if (fed > day || decayed > day) { Write(item, FedKey, Math.Min(fed, day).ToString()); Write(item, DecayKey, day.ToString()); continue; }   // clock moved back
                // Days up to the day after feeding are free. Example: fed and drained on day 10,
                // today 14, gives 14 - 11 = 3 days, a loss of 30 points; the cap of 3 holds even
                // after a long absence.
                int missed = Mathf.Min(day - Mathf.Max(decayed, fed + 1), MaxHungryDays);   // days already fed do not count
                if (missed > 0)
                {
                    // The drain day moves forward even when no points are taken, so skipped days
                    // are not charged later.
                    Write(item, DecayKey, day.ToString());
                    if (!Full(item) && Active(item) && !Stranger(item, p)) SetPoints(item, Points(item) - HungryLossPerDay * missed);
                }
            }
        }
        private const string OwnerKey = "RavenWatch_owner";
        private const string OwnerNameKey = "RavenWatch_ownerName";

        internal static float MinStrength = 100f, MaxStrength = 300f;   // at the first level / at the top
        internal static float Strength(ItemDrop.ItemData item)
        {
            int span = Mathf.Max(1, MaxLevel - 1);
            // Level 0 and level 1 both give 100; with MaxLevel 7, level 4 gives 100 + 200 × 3 / 6
            // = 200 and level 7 gives 300.
            return Mathf.Round(MinStrength + (MaxStrength - MinStrength) * Mathf.Max(0, Level(item) - 1) / span);
        }

        internal static float PerLevelPoints = 100f;
        internal static float DeedOwnShare = 0.5f, DeedOtherShare = 0.35f, DeedDailyCap = 40f;
        internal static float PeckMinutes = 5f, PeckDamage = 10f;
        /// <summary>
        /// Per side (0 Hugin, 1 Munin): when the next peck is due, and which item the timer was
        /// armed for.
        /// </summary>
        private static readonly float[] nextPeck = new float[2];
        private static readonly ItemDrop.ItemData[] peckItem = new ItemDrop.ItemData[2];

        internal static float HungryLossPerDay = 10f;

        internal static float WakeAwaySeconds = 60f;
        internal static float RitualAwaySeconds = 1800f;
        internal static float WanderCheckMinutes = 10f;
        /// <summary>
        /// Index i is for level i + 1, so these arrays also set which levels can wander at all.
        /// </summary>
        internal static float[] WanderChance = new float[] { 0.45f, 0.15f };
        internal static float[] WanderMinMinutes = new float[] { 3f, 2f };
        internal static float[] WanderMaxMinutes = new float[] { 6f, 4f };

        /// <summary>
        /// Eight names cover levels 0 to 7, matching the seven default trophy steps.
        /// </summary>
        private static readonly string[] HuginRanks = { "Чужий", "Насторожений", "Придивляється", "Знайомий", "Супутник", "Довірений", "Побратим", "Око Одіна" };
        private static readonly string[] MuninRanks = { "Чужий", "Терпить тебе", "Бурчить менше", "Майже свій", "Бойовий кум", "Кровний брат", "Кат твоїх ворогів", "Пам'ять Одіна" };

        /// <summary>
        /// Each entry is "Prefab:count"; the entry at index n is the ritual from level n to n + 1,
        /// and the number of valid entries is MaxLevel.
        /// </summary>
        internal static string Heads = "TrophyEikthyr:2,TrophyTheElder:2,TrophyBonemass:2,TrophyDragonQueen:2,TrophyGoblinKing:2,TrophySeekerQueen:2,TrophyFader:2";   // Steps() is keyed off it

        internal const string OldHeads = "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";

        internal const string ThreeHeads = "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";

        /// <summary>
        /// Same "Prefab:points" format that Foods parses; points are added per single item fed.
        /// </summary>
        internal static string HuginFoods = "Raspberry:5,Blueberries:6,Cloudberry:10,Honey:8,Mushroom:5,MushroomYellow:8,MushroomBlue:12,MushroomJotunPuffs:12,MushroomMagecap:14,Fish1:6,Fish2:8,Fish5:10,Fish4_cave:12,Fish6:12,Fish7:12,Fish8:12,Fish9:14,Fish10:14,Fish11:16,Fish12:16";
        internal static string MuninFoods = "RawMeat:5,DeerMeat:6,NeckTail:5,WolfMeat:10,LoxMeat:12,SerpentMeat:14,HareMeat:12,ChickenMeat:12,BugMeat:14,AsksvinMeat:16,VoltureMeat:16,BoneMawSerpentMeat:16";
    }
}

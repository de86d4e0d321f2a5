/*
 * Keeps a 0–100 satiety level per raven item and drains it lazily. The level and the WorldTime at
 * which it was written are stored together as invariant-culture strings in item.m_customData.
 * Value derives the current level by subtracting Rate() times the elapsed time, but only while
 * Draining holds; Sync writes that decayed level back and reports how long the bird sat at zero.
 * Tick, called per persona slot, rolls a favourite food, syncs at most every SyncSeconds, turns
 * starving time into trust loss through Trust.Melt, and runs the food and coin stealing. Zone maps
 * the level to five bands that drive cost and gain multipliers and player-facing texts, while the
 * two-slot arrays are indexed 0 for the non-munin persona and 1 for munin and are cleared by
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    /// Ситість воронів. Для гравця це число 0–100, а не HP.
    ///
    /// Зони:
    ///   0         голодує
    ///   1–15      голодний
    ///   16–40     просить їсти
    ///   41–80     ситий
    ///   81–100    об'ївся
    ///
    /// Живе на item.m_customData (збережуваних) і рахується від WorldTime.Now.
    internal static class Satiety
    {
        /// <summary>
        /// Store always writes this pair together, and Stored requires both to parse. A bird with
        /// only one of the two keys is therefore treated as uninitialised and falls back to
        /// Initial.
        /// </summary>
        private const string Key = "RavenWatch_sat";
        private const string AtKey = "RavenWatch_satAt";

        /// <summary>
        /// Holds the favourite's prefab name. RollFav writes it only while it is empty, so once set
        /// it stays for the life of the item.
        /// </summary>
        private const string FavKey = "RavenWatch_fav";
        private const string FavKnownKey = "RavenWatch_favKnown"; // "1" once it is known
        private const string FavHintKey = "RavenWatch_favHints"; // how many hints the raven has given on it
        private const string OldFedKey = "RavenWatch_fedDay"; // read only, from builds before the scale

        /// <summary>
        /// These are inclusive upper bounds in Zone. For example, 15 is Hungry, 15.01 is Empty, 40
        /// is Empty and 80.5 is Stuffed.
        /// </summary>
        internal const float HungryAt = 15f;
        internal const float AskAt = 40f;
        internal const float StuffedAt = 80f;
        /// <summary>
        /// Since caps elapsed time at this many game days. At PerDay 30 a single read can remove at
        /// most 90 points.
        /// </summary>
        private const float MaxDays = 3f;

        /// <summary>
        /// These values double as indices into ZoneWords and ZoneHex, so the order of those arrays
        /// must match them.
        /// </summary>
        internal const int Starving = 0;
        internal const int Hungry = 1;
        internal const int Empty = 2;
        internal const int Fed = 3;
        internal const int Stuffed = 4;

        /// <summary>
        /// Real seconds between writes for one slot in Tick. Reads through Value stay exact between
        /// writes because they decay from the stored timestamp.
        /// </summary>
        private const float SyncSeconds = 5f;

        /// <summary>
        /// These are static but not const, so other code can change them at runtime. PerDay is the
        /// number of points lost per game day of draining.
        /// </summary>
        internal static float PerDay = 30f;
        /// <summary>
        /// UsedGift takes this fraction of a gift's cost from satiety. For example, a cost of 10
        /// removes 3 points.
        /// </summary>
        internal static float GiftShare = 0.3f;
        internal static float HungryCostMul = 1.5f;
        internal static float StarveCostMul = 2f;
        internal static float FedGainMul = 1.25f;  // training is quicker on a fed stomach
        /// <summary>
        /// This file only shows it in ZoneText.
        /// </summary>
        internal static float StuffedStrikePct = 25f;
        internal static float FavFillMul = 1.5f;  // the raven's favourite food fills it 1.5× as much
        internal static float FavTrustMul = 2f; // …and counts for 2× as much trust, up to its cap
        internal static float FavFedMul = 2f;
        internal static float StealMinutes = 5f;
        /// <summary>
        /// Percent chance per theft of also taking coins. CoinTake is the most coins taken in one
        /// theft.
        /// </summary>
        internal static float CoinChance = 25f;
        internal static int CoinTake = 100;
        /// <summary>
        /// OnKill adds CorpseFill with a CorpseChance percent chance.
        /// </summary>
        internal static float CorpseFill = 8f;
        internal static float CorpseChance = 50f;
        /// <summary>
        /// Value returns this for a null item, Fresh writes it, and Initial uses it when the
        /// old-format day key is absent.
        /// </summary>
        internal static float StartValue = 60f;

        /// <summary>
        /// Holds the Time.frameCount at which each slot's zone was cached. -1 forces a recompute,
        /// and Change resets both slots so a change is seen in the same frame.
        /// </summary>
        private static readonly int[] _zoneFrame = { -1, -1 };
        private static readonly int[] _zoneWorn = { Fed, Fed };

        /// <summary>
        /// Indexed by the zone constants Starving through Stuffed.
        /// </summary>
        internal static readonly string[] ZoneWords =
        {
            "голодує", "голодний", "просить їсти", "ситий", "об'ївся",
        };

        /// <summary>
        /// One colour per zone, in the same order as ZoneWords.
        /// </summary>
        internal static readonly string[] ZoneHex =
        {
            "#FF5A5A", "#E8843C", "#FFD54F", "#9FD49F", "#B48CE6",
        };

        /// <summary>
        /// Maps prefab names to food classes 1–5. ClassOf uses this table before its point-based
        /// fallback, so a listed prefab always gets its listed class.
        /// </summary>
        private static readonly Dictionary<string, int> Classes = new Dictionary<string, int>
        {
            // 1 щось просте, з початку шляху
            { "Raspberry", 1 },
            { "Honey", 1 },
            { "Mushroom", 1 },
            { "Fish1", 1 },
            // 2 щось із темного лісу
            { "Blueberries", 2 },
            { "MushroomYellow", 2 },
            { "Fish2", 2 },
            // 3 щось із холодних чи мокрих країв
            { "MushroomBlue", 3 },
            { "Fish5", 3 },
            { "Fish4_cave", 3 },
            { "Fish6", 3 },
            // 4 щось із далеких земель
            { "Cloudberry", 4 },
            { "MushroomJotunPuffs", 4 },
            { "MushroomMagecap", 4 },
            { "Fish7", 4 },
            { "Fish8", 4 },
            { "Fish9", 4 },
            // 5 щось із самого краю світу
            { "Fish10", 5 },
            { "Fish11", 5 },
            { "Fish12", 5 },
            { "RawMeat", 1 },
            { "DeerMeat", 1 },
            { "NeckTail", 1 },
            { "WolfMeat", 3 },
            { "SerpentMeat", 3 },
            { "LoxMeat", 4 },
            { "HareMeat", 4 },
            { "ChickenMeat", 4 },
            { "BugMeat", 4 },
            { "AsksvinMeat", 5 },
            { "VoltureMeat", 5 },
            { "BoneMawSerpentMeat", 5 },
        };

        /// <summary>
        /// Indexed by class 1–5 after callers clamp. Index 0 is never read.
        /// </summary>
        private static readonly string[] ClassWords = { "", "щось просте, з початку шляху", "щось із темного лісу", "щось із холодних чи мокрих країв", "щось із далеких земель", "щось із самого краю світу" };

        // One pair per persona.
        private static readonly float[] NextSteal = { -1f, -1f };
        /// <summary>
        /// Tracks whether the pre-theft warning has been given in the current hungry spell, per
        /// slot.
        /// </summary>
        private static readonly bool[] Warned = new bool[2];
        /// <summary>
        /// Time.time of the last corpse peck. Starting at -999 lets the first kill pass the
        /// 60-second cooldown.
        /// </summary>
        private static float _corpseAt = -999f;

        /// <summary>
        /// NextSync is each slot's next allowed sync time. SyncItem is the item last synced there,
        /// so a swapped-in bird syncs at once.
        /// </summary>
        private static readonly float[] NextSync = new float[2];
        private static readonly ItemDrop.ItemData[] SyncItem = new ItemDrop.ItemData[2];

        /// <summary>
        /// Returns null for a null item, a missing dictionary or a missing key. Every parse that
        /// uses it then fails into its fallback.
        /// </summary>
        private static string Read(ItemDrop.ItemData item, string key)
        {
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>
        /// Creates the dictionary on first write. The item must not be null.
        /// </summary>
        private static void Write(ItemDrop.ItemData item, string key, string v)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        /// <summary>
        /// Gives points per second. For example, PerDay 30 with a game day of 1800 seconds gives
        /// about 0.0167 per second.
        /// </summary>
        private static float Rate()
        {
            return PerDay / Power.GameDaySeconds();
        }

        /// <summary>
        /// Satiety drains only for an active bird that is not a stranger to the local player and
        /// that is either not away or on a perch. Otherwise the level is frozen.
        /// </summary>
        private static bool Draining(ItemDrop.ItemData item)
        {
            return item != null && Trust.Active(item) && !Trust.Stranger(item, Player.m_localPlayer) && (!Trust.Away(item) || Perches.On(item));
        }

        private static bool Stored(ItemDrop.ItemData item, out float v, out double at)
        {
            // The float parse may fail and short-circuit, so `at` must be assigned beforehand.
            at = 0;
            return float.TryParse(Read(item, Key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                   double.TryParse(Read(item, AtKey), NumberStyles.Float, CultureInfo.InvariantCulture, out at);
        }

        /// <summary>
        /// A timestamp in the future yields 0 instead of a negative drain, which would raise the
        /// level.
        /// </summary>
        private static float Since(double at)
        {
            var dt = WorldTime.Now - at;
            return dt <= 0 ? 0f : (float)Math.Min(dt, MaxDays * Power.GameDaySeconds());
        }

        /// <summary>
        /// Handles birds that only carry the old fed-day key: they get 30 if the current day is
        /// past that day and 70 otherwise. Without EnvMan the current day counts as 0, which gives
        /// 70 for any non-negative stored day.
        /// </summary>
        private static float Initial(ItemDrop.ItemData item)
        {
            return int.TryParse(Read(item, OldFedKey), out var day)
                ? ((EnvMan.instance != null ? EnvMan.instance.GetDay() : 0) > day ? 30f : 70f)
                : StartValue;
        }

        /// <summary>
        /// Clamps to 0–100 and keeps up to four decimals. The "R" format round-trips the double
        /// timestamp, and because the stamp is always now, the stored number is the level as of
        /// this moment.
        /// </summary>
        private static void Store(ItemDrop.ItemData item, float v)
        {
            Write(item, Key, Mathf.Clamp(v, 0f, 100f).ToString("0.####", CultureInfo.InvariantCulture));
            Write(item, AtKey, WorldTime.Now.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Read-only. An uninitialised bird reports Initial without storing it, and a non-draining
        /// bird reports its stored level unchanged.
        /// </summary>
        internal static float Value(ItemDrop.ItemData item)
        {
            if (item == null) return StartValue;
            if (!Stored(item, out var v, out var at)) return Initial(item);
            return Draining(item) ? Mathf.Clamp(v - Rate() * Since(at), 0f, 100f) : Mathf.Clamp(v, 0f, 100f);
        }

        private static float Sync(ItemDrop.ItemData item)
        {
            // First contact writes the initial level and counts no starving time.
            if (!Stored(item, out var v, out var at)) { Store(item, Initial(item)); return 0f; }
            // Rewrites the same level with a fresh timestamp, so frozen periods never count as
            // drain once draining resumes.
            if (!Draining(item)) { Store(item, v); return 0f; }
            var dt = Since(at);
            // The floor keeps the division below finite when PerDay is 0 or negative.
            var rate = Mathf.Max(0.000001f, Rate());
            var after = v - rate * dt;
            // Store clamps a negative `after` to 0, so the overshoot is reported only through the
            // return value.
            Store(item, after);
            // Returns how many seconds of the elapsed time were spent at zero, capped at dt.
            // Example: v=5, rate 0.01/s, dt=1000 gives after=-5, so 500 seconds starving.
            return after >= 0f ? 0f : Mathf.Min(dt, -after / rate);
        }

        /// <summary>
        /// Sync first moves the timestamp to now, so Value then returns the just-stored level with
        /// no extra elapsed time. Store clamps the sum, so 95 + 15 becomes 100.
        /// </summary>
        internal static void Change(ItemDrop.ItemData item, float by)
        {
            if (item == null) return;
            Sync(item);
            Store(item, Value(item) + by);
            _zoneFrame[0] = _zoneFrame[1] = -1;
        }

        /// <summary>
        /// Sync's starving-seconds result is discarded here, so time spent at zero before a Set
        /// causes no trust loss.
        /// </summary>
        internal static void Set(ItemDrop.ItemData item, float v)
        {
            if (item == null) return;
            Sync(item);
            Store(item, v);
        }

        /// <summary>
        /// Overwrites without syncing, which discards any pending drain and starving time.
        /// </summary>
        internal static void Fresh(ItemDrop.ItemData item)
        {
            if (item != null) Store(item, StartValue);
        }

        /// <summary>
        /// Gives real minutes until the level decays back to StuffedAt. For example, at 95 with a
        /// rate of 1/60 per second, 15 points take 900 seconds, or 15 minutes; whether the bird is
        /// draining is not checked.
        /// </summary>
        internal static float StuffedMinutes(ItemDrop.ItemData item)
        {
            var over = Value(item) - StuffedAt;
            return over <= 0f || PerDay <= 0f ? 0f : over / Rate() / 60f;
        }

        /// <summary>
        /// Checks run in ascending order, so each band's lower bound is the previous threshold
        /// exclusive.
        /// </summary>
        internal static int Zone(float v)
        {
            return v <= 0f ? Starving : v <= HungryAt ? Hungry : v <= AskAt ? Empty : v <= StuffedAt ? Fed : Stuffed;
        }

        internal static int Zone(ItemDrop.ItemData item)
        {
            return Zone(Value(item));
        }

        // Read once a frame per persona.
        private static int ZoneWorn(bool munin)
        {
            var i = munin ? 1 : 0;
            if (_zoneFrame[i] == Time.frameCount) return _zoneWorn[i];
            var item = Trust.Worn(munin);
            // A missing or non-draining worn bird counts as Fed. CostMul then gives 1 and GainMul
            // gives FedGainMul.
            _zoneWorn[i] = Draining(item) ? Zone(item) : Fed;
            _zoneFrame[i] = Time.frameCount;
            return _zoneWorn[i];
        }

        /// <summary>
        /// Both checks require Draining, so a frozen bird is never reported as starving or stuffed,
        /// whatever its stored level.
        /// </summary>
        internal static bool IsStarving(ItemDrop.ItemData item)
        {
            return Draining(item) && Value(item) <= 0f;
        }

        internal static bool IsStuffed(ItemDrop.ItemData item)
        {
            return Draining(item) && Value(item) > StuffedAt;
        }

        internal static bool StuffedWorn(bool munin)
        {
            return ZoneWorn(munin) == Stuffed;
        }

        internal static string ZoneWord(ItemDrop.ItemData item)
        {
            return ZoneWords[Zone(item)];
        }

        internal static string ZoneHexOf(ItemDrop.ItemData item)
        {
            return ZoneHex[Zone(item)];
        }

        /// <summary>
        /// Starving gives StarveCostMul, Hungry gives HungryCostMul, and every other zone gives 1.
        /// </summary>
        internal static float CostMul(bool munin)
        {
            switch (ZoneWorn(munin))
            {
                case Hungry: return HungryCostMul;
                case Starving: return StarveCostMul;
            }
            return 1f;
        }

        /// <summary>
        /// Gives an empty string outside the two hungry zones, so callers can append it
        /// unconditionally.
        /// </summary>
        internal static string CostNote(bool munin)
        {
            switch (ZoneWorn(munin))
            {
                case Starving: return " <color=#FF5A5A>(×" + Num(StarveCostMul) + " — голодує)</color>";
                case Hungry: return " <color=#E8843C>(×" + Num(HungryCostMul) + " — голодний)</color>";
            }
            return "";
        }

        /// <summary>
        /// No gain while Hungry or Starving. Fed gives FedGainMul, and Empty and Stuffed give 1.
        /// </summary>
        internal static float GainMul(bool munin)
        {
            switch (ZoneWorn(munin))
            {
                case Starving:
                case Hungry: return 0f;
                case Fed: return FedGainMul;
            }
            return 1f;
        }

        internal static void UsedGift(bool munin, float cost)
        {
            var item = Trust.Worn(munin);
            // Goes through Change, which syncs first and clamps at 0.
            if (Draining(item) && cost > 0f) Change(item, -cost * GiftShare);
        }

        /// <summary>
        /// Uses up to two decimals and a decimal comma: 1.5 gives "1,5" and 2 gives "2".
        /// </summary>
        internal static string Num(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// An explicit class of 1 or more wins after clamping to 1–5, then the table, then the
        /// points. For example, 10 points gives 3 and 15 points gives 5.
        /// </summary>
        internal static int ClassOf(string prefab, int points, int given)
        {
            if (given >= 1) return Mathf.Clamp(given, 1, 5);
            if (prefab != null && Classes.TryGetValue(prefab, out var c)) return c;
            return points <= 6 ? 1 : (points <= 9 ? 2 : (points <= 11 ? 3 : (points <= 14 ? 4 : 5)));
        }

        /// <summary>
        /// Class 1 fills 15 and class 5 fills 35. Out-of-range classes are clamped first.
        /// </summary>
        internal static float FillOfClass(int c)
        {
            return 10f + 5f * Mathf.Clamp(c, 1, 5);
        }

        internal static float FillOf(Trust.Food f, bool fav)
        {
            // A favourite fills FavFillMul times as much. A null food fills nothing.
            return f == null ? 0f : f.Fill * (fav ? FavFillMul : 1f);
        }

        /// <summary>
        /// Gives 0 when the bird needs no more trust or is full.
        /// </summary>
        internal static float TrustOf(ItemDrop.ItemData item, Trust.Food f, bool fav)
        {
            if (item == null || f == null || Trust.Need(item) <= 0f || Trust.Full(item)) return 0f;

            var have = Value(item);
            var fill = FillOf(f, fav);
            // Only the part of the fill that raises the level toward AskAt earns trust. For
            // example, with have 30 and fill 15, used is 10; 8 points then give 8×10/40 = 2,
            // doubled for a favourite and capped by today's remaining food trust.
            var used = Mathf.Clamp(Mathf.Min(have + fill, AskAt) - have, 0f, fill);
            return Mathf.Min(f.Points * used / AskAt * (fav ? FavTrustMul : 1f), Trust.FoodLeftToday(item));
        }

        /// Priority: food that still fits under the stuffed line, then the most trust,
        /// then the most filling one that fits (or the least filling one that doesn't).
        internal static Trust.Food Best(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Foods the player lacks are skipped. The method returns null when none remain.
            if (p == null) return null;

            Trust.Food pick = null;
            var score = float.MinValue;
            var have = Value(item);

            foreach (var f in Trust.Foods(munin))
            {
                if (Trust.Have(p, f.Prefab) <= 0) continue;

                // The favourite bonus applies only once the favourite is revealed. The 0.01
                // tolerance lets a fill that lands exactly on StuffedAt count as fitting.
                bool fav = KnownFav(item, f.Prefab), fits = have + FillOf(f, fav) <= StuffedAt + 0.01f;
                // The 100000 bonus for fitting dominates, trust times 100 comes next, and the fill
                // breaks ties. Among non-fitting foods, negating the fill prefers the smallest
                // overshoot.
                var s = (fits ? 100000f : 0f) + TrustOf(item, f, fav) * 100f + (fits ? FillOf(f, fav) : -FillOf(f, fav));
                // Strict comparison keeps the earlier food in Foods order on an exact tie.
                if (s > score) { score = s; pick = f; }
            }

            return pick;
        }

        internal static string Preview(ItemDrop.ItemData item, Trust.Food f)
        {
            if (item == null || f == null) return "";
            var fav = KnownFav(item, f.Prefab);
            var have = Value(item);
            // Shows the level after feeding, capped at 100 to match Store's clamp.
            var to = Mathf.Min(100f, have + FillOf(f, fav));
            var tr = TrustOf(item, f, fav);
            // The trust part is shown only from 0.05, so it does not appear when it would round to
            // zero.
            return "ситість " + Mathf.RoundToInt(have) + " → " + Mathf.RoundToInt(to) +
                   (tr >= 0.05f ? " · довіра +" + tr.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') : "");
        }

        // --- favourite food -----------------------------------------------
        // Rolled once from the raven's foods and saved on the bird.

        private static void RollFav(ItemDrop.ItemData item, bool munin)
        {
            // Rolls only while no favourite is stored and ObjectDB exists. Tick calls this only
            // while the bird is draining.
            if (!string.IsNullOrEmpty(FavOf(item)) || ObjectDB.instance == null) return;
            var foods = Trust.Foods(munin);
            if (foods.Count == 0) return;
            Write(item, FavKey, foods[Random.Range(0, foods.Count)].Prefab);
        }

        internal static string FavOf(ItemDrop.ItemData item)
        {
            return Read(item, FavKey);
        }

        /// <summary>
        /// A null or empty favourite never matches, even when the prefab is null.
        /// </summary>
        internal static bool IsFav(ItemDrop.ItemData item, string prefab)
        {
            var f = FavOf(item);
            return !string.IsNullOrEmpty(f) && f == prefab;
        }

        internal static bool FavKnown(ItemDrop.ItemData item)
        {
            return Read(item, FavKnownKey) == "1";
        }

        /// <summary>
        /// Best, Preview and TrustOf use this so a hidden favourite gives no scoring bonus. Steal
        /// uses IsFav, so a theft of the hidden favourite still fills extra.
        /// </summary>
        internal static bool KnownFav(ItemDrop.ItemData item, string prefab)
        {
            return FavKnown(item) && IsFav(item, prefab);
        }

        internal static void Reveal(ItemDrop.ItemData item)
        {
            if (item != null) Write(item, FavKnownKey, "1");
        }

        internal static Trust.Food FavFood(ItemDrop.ItemData item, bool munin)
        {
            var f = FavOf(item);
            if (string.IsNullOrEmpty(f)) return null;
            // Returns null if the stored prefab is no longer in this persona's food list.
            foreach (var x in Trust.Foods(munin)) if (x.Prefab == f) return x;
            return null;
        }

        /// The name once it is known, otherwise the hints given so far.
        internal static string FavLine(ItemDrop.ItemData item, bool munin)
        {
            var f = FavFood(item, munin);
            if (f == null) return "";
            if (FavKnown(item)) return "Улюблена їжа: <color=#FFD54F>★ " + f.Name + "</color>";
            var n = Hints(item);
            var how = new List<string>();
            // The non-munin persona reveals the kind at 1 hint, the class at 2 and the first
            // letter at 3. Munin skips the kind, giving the class at 1 and the letter at 2.
            if (!munin && n >= 1) how.Add(KindOf(f.Prefab));
            if (n >= (munin ? 1 : 2)) how.Add(ClassWords[Mathf.Clamp(f.Class, 1, 5)]);
            if (n >= (munin ? 2 : 3)) how.Add("на «" + First(f.Name) + "»");
            return "Улюблена їжа: <color=#FFD54F>???</color>" + (how.Count > 0 ? " <color=#9a9a9a>(" + string.Join(", ", how.ToArray()) + ")</color>" : "");
        }

        private static int Hints(ItemDrop.ItemData item)
        {
            // A missing or unparsable counter counts as zero hints.
            return int.TryParse(Read(item, FavHintKey), out var v) ? v : 0;
        }

        private static string KindOf(string prefab)
        {
            // The prefix and name checks run before the default, so every prefab that matches none
            // of them is described as meat.
            if (prefab == null) return "щось";
            if (prefab.StartsWith("Fish")) return "рибне";
            if (prefab.StartsWith("Mushroom")) return "грибне";
            if (prefab == "Honey") return "солодке";
            if (prefab.EndsWith("berry") || prefab.EndsWith("berries") || prefab.EndsWith("Berries")) return "ягідне";
            return "м'ясне";
        }

        private static string First(string name)
        {
            // Shows only the first character, upper-cased with invariant rules.
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        }

        internal static string Say(Player p, bool munin, string tag, params string[] values)
        {
            // Callers treat a null or empty result as a signal to use their built-in lines.
            if (Plugin.Instance == null) return null;
            Composer.Extra.Clear();
            // Values are read as key/value pairs, and an odd trailing value is ignored.
            for (var i = 0; i + 1 < values.Length; i += 2)
                Composer.Extra[values[i]] = values[i + 1];
            // The finally block clears the extras even if composing throws, so no stale values
            // leak into the next call.
            try { return Plugin.Instance.ComposeTagged(p, munin, tag); }
            finally { Composer.Extra.Clear(); }
        }

        private static string Coins(int n)
        {
            // Passes three word forms so Memory.Plural can pick the one that fits n.
            return n + " " + Memory.Plural(n, "монету", "монети", "монет");
        }

        /// One hint per call; the last one repeats once they run out.
        internal static string Hint(Player p, ItemDrop.ItemData item, bool munin)
        {
            var f = FavFood(item, munin);
            if (f == null || FavKnown(item)) return null;

            // room is the number of distinct hints for the persona: 2 for munin, 3 otherwise.
            int n = Hints(item), room = (munin ? 2 : 3);
            // The stored counter grows until it reaches room, after which n stays on the last
            // hint. For the non-munin persona, calls give n = 0, 1, 2, 2 and so on.
            if (n >= room) n = room - 1; else Write(item, FavHintKey, (n + 1).ToString());
            var place = ClassWords[Mathf.Clamp(f.Class, 1, 5)];

            // Munin has no kind hint, so its first hint is the class and its second the letter.
            var tag = munin
                ? (n == 0 ? "fav_hint_place" : "fav_hint_letter")
                : (n == 0 ? "fav_hint_kind" : (n == 1 ? "fav_hint_place" : "fav_hint_letter"));
            // All values are passed every time, so the composed line can use any of them whatever
            // the tag.
            var say = Say(p, munin, tag, "kind", Gen(KindOf(f.Prefab)), "place", place, "letter", First(f.Name));
            if (!string.IsNullOrEmpty(say)) return say;
            if (!munin)
            {
                if (n == 0) return Pick("Знаєш, чого мені хочеться? Чогось " + Gen(KindOf(f.Prefab)) + ". Це підказка, якщо що.",
                                       "Не те щоб я натякав, але зараз би щось " + KindOf(f.Prefab) + ". Отак.");
                if (n == 1) return Pick("Моя улюблена їжа — " + place + ". Більше не скажу. Ну, може, згодом.",
                                       "Підказка друга: шукай " + place + ". Я ж не можу все за тебе.");
                return Pick("Гаразд, востаннє: назва на «" + First(f.Name) + "». Далі сам{|а}.",
                            "Усе, здаюся: на «" + First(f.Name) + "». Принесеш — побачиш, яким я буваю вдячним.");
            }

            if (n == 0) return Pick("Є одне м'ясо, за яке я б тебе навіть похвалив. Шукай " + place + ".",
                                    "Хочеш знати, що я люблю? М'ясо. А саме — " + place + ". Шукай, ледащо.");
            return Pick("Добре, тупице, підкажу: на «" + First(f.Name) + "». Тепер навіть ти знайдеш.",
                        "На «" + First(f.Name) + "». Принесеш — я, може, навіть не клюну тебе тиждень.");
        }

        /// <summary>
        /// Maps each kind word from KindOf to its genitive form for use after the word for "some".
        /// Unmatched input gets the meat form.
        /// </summary>
        private static string Gen(string kind)
        {
            switch (kind)
            {
                case "рибне": return "рибного";
                case "грибне": return "грибного";
                case "солодке": return "солодкого";
                case "ягідне": return "ягідного";
                default: return "м'ясного";
            }
        }

        /// <summary>
        /// Each of the two lines has an equal chance.
        /// </summary>
        private static string Pick(string a, string b)
        {
            return Random.value < 0.5f ? a : b;
        }

        internal static string FavLineSaid(Player p, bool munin, bool first, string food)
        {
            // The first favourite feeding uses the fav_first tag, and later ones use fav_again.
            var say = Say(p, munin, first ? "fav_first" : "fav_again", "food", food);
            if (!string.IsNullOrEmpty(say)) return say;
            if (first)
            {
                return munin
                    ? Pick("О! ОЦЕ інша справа. Запам'ятай, що ти мені да{в|ла}, бо вдруге підказувати не буду.",
                           "Нарешті щось путнє! Ось це я люблю. Не кажи нікому, що я радів.")
                    : Pick("Це ж моя улюблена! Ти вгада{в|ла}... чи підслуха{в|ла}? Байдуже. Дякую!",
                           "Ох. Оце смак. Тепер ти знаєш мою таємницю — бережи її.");
            }
            return munin
                ? Pick("Моє улюблене. Цього разу не клюну. Мабуть.", "Ось це я поважаю. Давай ще колись.")
                : Pick("Улюблене! Ти мене розбещуєш. Продовжуй.", "Знову моє улюблене. Ти найкращ{ий|а} з людей. Ну, з тих, кого я знаю.");
        }

        internal static string StuffedSaid(Player p, bool munin)
        {
            var say = Say(p, munin, "stuffed");
            if (!string.IsNullOrEmpty(say)) return say;
            return munin
                ? Pick("Уф. Більше не лізе. Я тепер не ворон, а бочка.", "Нажерся. Нікуди не полечу, не проси.")
                : Pick("Ох, я об'ївся. Літати сьогодні буду хіба що в думках.", "Досить. Ще ложку — і я впаду з твого плеча.");
        }

        // ---- the raven who eats without asking ---------------------------

        /// While hungry or starving: takes food from your inventory and,
        /// by chance, some coins.
        private static void Steal(Player p, bool munin, ItemDrop.ItemData item)
        {
            var i = munin ? 1 : 0;
            // Theft needs a Hungry or Starving zone and a bird that is active, not a stranger and
            // not away. Leaving any of these resets the timer and warning, so the next hungry
            // spell starts a new delay.
            if (Zone(item) > Hungry || !Trust.Active(item) || Trust.Stranger(item, p) || Trust.Away(item))
            {
                NextSteal[i] = -1f;
                Warned[i] = false;
                return;
            }

            // On the first eligible tick the timer is set StealMinutes×30 seconds ahead (150
            // seconds at 5) and nothing is taken yet.
            if (NextSteal[i] < 0f) { NextSteal[i] = Time.time + StealMinutes * 30f; return; }
            if (Time.time < NextSteal[i]) return;

            string why;
            // Returning without rescheduling makes the check repeat on every tick until the bird
            // is back on the shoulder.
            if (RavenSkills.OffShoulder(p, munin, out why)) return;

            var tier = Tone.TierOf(Trust.Level(item));
            // From tone tier 3 each theft is preceded by a one-minute warning. Warned is cleared
            // after the theft, so the next cycle warns again.
            if (tier >= 3 && !Warned[i])
            {
                Warned[i] = true;
                NextSteal[i] = Time.time + 60f;
                var said = Say(p, munin, "steal_warn");
                RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(said) ? said
                    : (munin ? "Даю тобі хвилину. Потім сам полізу в сумку." : "Я дуже голодний. Ще хвилина — і я візьму сам, вибач наперед."));
                return;
            }

            // The interval is never shorter than one minute, even if StealMinutes is below 1.
            NextSteal[i] = Time.time + Mathf.Max(1f, StealMinutes) * 60f;
            Warned[i] = false;

            var name = Plugin.RavenName(munin);
            var food = StealPick(p, munin, tier);
            string what = null;
            if (food != null)
            {
                // Exactly one item is removed.
                p.GetInventory().RemoveItem(Trust.FindName(p, food.Prefab), 1);
                var fav = IsFav(item, food.Prefab);
                // The fill goes through Change, and no trust is added for stolen food.
                Change(item, FillOf(food, fav));
                p.Message(MessageHud.MessageType.TopLeft, name + " поцупив із сумки: " + food.Name + " (ситість +" + Mathf.RoundToInt(FillOf(food, fav)) + ", довіри — ні)");
                what = Say(p, munin, "steal_food", "food", food.Name);
                if (string.IsNullOrEmpty(what)) what = munin
                    ? Pick("Сам узяв. Чекати на тебе — здохнеш.", "Не дивись так. Ти мене не годува{в|ла} — я сам себе нагодував.")
                    : Pick("Пробач, я взяв трохи. Ти, здається, забу{в|ла} про мене.", "Я позичив у тебе з сумки. Неповернення гарантую.");
            }

            // Rolled independently of the food, so a theft can take coins, food, both or neither.
            var coins = Random.value * 100f < CoinChance ? TakeCoins(p) : 0;
            if (coins > 0)
            {
                // Checked after removal, so zero coins left means the raven took everything.
                var allOfThem = Trust.Have(p, "Coins") == 0;
                p.Message(MessageHud.MessageType.TopLeft, name + " забрав " + Coins(coins));
                var said = Say(p, munin, allOfThem ? "steal_coins_all" : "steal_coins", "coins", Coins(coins));
                if (string.IsNullOrEmpty(said)) said = allOfThem
                    ? (munin ? "Забрав усе, що було: " + Coins(coins) + ". Злидар. Куплю собі м'яса, раз ти не годуєш."
                             : "Узяв " + Coins(coins) + ". Усі, що були. Куплю собі поїсти, раз ти не годуєш.")
                    : (munin ? Coins(coins) + " — мої. На жратву. Бо від тебе не дочекаєшся."
                             : "Забрав собі " + Coins(coins) + ". Куплю на них їжі в торговця. Ну, колись.");
                what = said;
            }

            // With neither food nor coins taken, the raven makes no sound and says nothing.
            if (what == null) return;
            ScreamFx.Caw(p, munin ? 0.85f : 1.3f, 0.5f);
            RavenSkills.SayFromShoulder(p, munin, what);
        }

        private static Trust.Food StealPick(Player p, bool munin, int tier)
        {
            var have = new List<Trust.Food>();
            foreach (var f in Trust.Foods(munin)) if (Trust.Have(p, f.Prefab) > 0) have.Add(f);
            if (have.Count == 0) return null;

            // After sorting ascending by Points, tier 0–1 takes the highest-point food, tier 2 a
            // random one and tier 3 and up the lowest.
            have.Sort((a, b) => a.Points.CompareTo(b.Points));
            return tier <= 1 ? have[have.Count - 1] : (tier == 2 ? have[Random.Range(0, have.Count)] : have[0]);
        }

        private static int TakeCoins(Player p)
        {
            // Takes at most CoinTake and never more than the player has. Zero coins gives 0
            // without touching the inventory.
            var n = Mathf.Min(CoinTake, Trust.Have(p, "Coins"));
            if (n <= 0) return 0;
            p.GetInventory().RemoveItem(Trust.FindName(p, "Coins"), n);
            return n;
        }

        // ---- pecking at kills ----------------------------------------------

        internal static void OnKill()
        {
            // Only the munin slot pecks at kills.
            var p = Player.m_localPlayer;
            var item = Trust.Worn(true);
            // Requires a level of Empty or lower, meaning 40 or below.
            if (p == null || !Draining(item) || Trust.Away(item) || Zone(item) > Empty) return;
            // Enforces at least 60 seconds between pecks, then applies a CorpseChance percent
            // roll.
            if (Time.time - _corpseAt < 60f || Random.value * 100f >= CorpseChance) return;
            string why;
            if (RavenSkills.OffShoulder(p, true, out why)) return;

            // The cooldown starts only after the shoulder check passes, so a failed check leaves
            // the next kill eligible.
            _corpseAt = Time.time;
            Change(item, CorpseFill);
            p.Message(MessageHud.MessageType.TopLeft, "Мунін поклював здобич: ситість +" + Mathf.RoundToInt(CorpseFill));
            var said = Say(p, true, "corpse");
            RavenSkills.SayFromShoulder(p, true, !string.IsNullOrEmpty(said) ? said
                : Pick("Поклював трохи. Свіженьке. Не дякуй.", "Ням. Хоч хтось тут мене годує — ці трупи."));
        }

        internal static void Tick(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return;
            var i = munin ? 1 : 0;

            var drain = Draining(item);
            // Rolling only while draining means a frozen or stranger's bird gets no favourite
            // until it is active with its player.
            if (drain) RollFav(item, munin);

            // Sync at most every few seconds per slot, or at once when the slot holds another bird.
            if (!object.ReferenceEquals(SyncItem[i], item) || Time.time >= NextSync[i] || Time.time < NextSync[i] - SyncSeconds)
            {
                SyncItem[i] = item;
                NextSync[i] = Time.time + SyncSeconds;
                var starvedSeconds = Sync(item);
                // Trust melts in proportion to the share of a game day spent at zero. For example,
                // 500 starving seconds in an 1800-second day melt 0.28 × HungryLossPerDay.
                if (starvedSeconds > 0f && drain) Trust.Melt(item, Trust.HungryLossPerDay * starvedSeconds / Power.GameDaySeconds());
            }

            // Stealing runs on every tick, independent of the sync throttle.
            if (p != null) Steal(p, munin, item);
        }

        internal static void Reset()
        {
            // Clears all per-persona state, so the next Tick re-syncs at once and theft timers
            // start from scratch.
            NextSteal[0] = NextSteal[1] = -1f;
            Warned[0] = Warned[1] = false;
            _corpseAt = -999f;
            NextSync[0] = NextSync[1] = 0f;
            SyncItem[0] = SyncItem[1] = null;
            _zoneFrame[0] = _zoneFrame[1] = -1;
        }
        
        internal static string Scale(ItemDrop.ItemData item)
        {
            var v = Value(item);
            // Builds a 20-bar gauge from the rounded tenth of the level. For example, 57 becomes
            // 6, giving 12 coloured and 8 grey bars; RoundToInt rounds halves to even, so 45 gives
            // 4.
            var n = Mathf.Clamp(Mathf.RoundToInt(v / 10f), 0, 10);
            return "<b><color=" + ZoneHexOf(item) + ">" + new string('|', n * 2) +
                   "</color><color=#555555>" + new string('|', (10 - n) * 2) + "</color></b> " + Mathf.RoundToInt(v) + " · <color=" +
                   ZoneHexOf(item) + ">" + ZoneWord(item) + "</color>";
        }

        /// <summary>
        /// Range labels are built from the thresholds plus 1 to match the rounded whole numbers the
        /// player sees.
        /// </summary>
        internal static string ZoneText(int z)
        {
            switch (z)
            {
                case Satiety.Starving: return "Голодує (0): дари коштують ×" + Satiety.Num(Satiety.StarveCostMul) + " сили, сила не набирається, сидить понурий, удар −" + RavenAbilities.R(Trust.StarveStrikePct) + "%, раз на " + RavenAbilities.R(Trust.StarvePeckMinutes) + " хв клює тебе на " + RavenAbilities.R(Trust.StarvePeckDamage) + " здоров'я, довіра тане на " + RavenAbilities.R(Trust.HungryLossPerDay) + " за добу, краде їжу й монети.";
                case Satiety.Hungry: return "Голодний (1–" + RavenAbilities.R(Satiety.HungryAt) + "): дари коштують ×" + Satiety.Num(Satiety.HungryCostMul) + " сили, сила не набирається, раз на " + RavenAbilities.R(Satiety.StealMinutes) + " хв краде їжу із сумки, а іноді й монети (до " + Satiety.CoinTake + ").";
                case Satiety.Empty: return "Просить їсти (" + RavenAbilities.R(Satiety.HungryAt + 1f) + "–" + RavenAbilities.R(Satiety.AskAt) + "): усе як завжди, але нагадує про себе. Їжа зараз дає найбільше довіри.";
                case Satiety.Fed: return "Ситий (" + RavenAbilities.R(Satiety.AskAt + 1f) + "–" + RavenAbilities.R(Satiety.StuffedAt) + "): сила набирається на " + RavenAbilities.R((Satiety.FedGainMul - 1f) * 100f) + "% швидше. Найкращий стан.";
                default: return "Об'ївся (" + RavenAbilities.R(Satiety.StuffedAt + 1f) + "–100): лінивий — не відлітає погуляти, удар −" + RavenAbilities.R(Satiety.StuffedStrikePct) + "%.";
            }
        }
    }
}

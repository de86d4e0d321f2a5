using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Strength: stored on the raven item, capped by its trust strength and spent on the ravens' gifts.
    /// Hugin charges in peace (lore, learning, places, the map, traders, rest by a fire),
    /// Munin in battle (kills, nests, raids, near deaths and deaths); Munin's deeds pay more at night.
    /// </summary>
    internal static class Power
    {
        private const string Key = "RavenWatch_power";
        private const float Start = 50f;
        private const string DeathGainKey = "RavenWatch_deathPower";
        private const string PovMaxKey = "RavenWatch_povmax";
        private const string RereadKey = "RavenWatch_reread";
        private const string VegvisirKey = "RavenWatch_vegvisir";
        private const string RereadSpotsKey = "RavenWatch_rereadSpots";
        // (spots re-read this day)
        private const string PlacesKey = "RavenWatch_places";
        private const string DailyKey = "RavenWatch_dailyDay";
        private static float _knowledgeWindow;
        private static float _knowledgeGiven;
        // (the capped knowledge earned this window)
        internal static bool Scouting; // (while set, revealed map does not pay)
        private static int _explored;
        private static float _nextRest;
        private static Heightmap.Biome _lastBiome;

        internal static float MaxWorn(bool munin)
        {
            var worn = WornItem(munin);
            return worn == null ? Trust.MinStrength : Trust.Strength(worn);
        }

        /// <summary>
        /// Mentions Path of Valheiman character levels in Hugin's description when that mod is loaded.
        /// </summary>
        internal static void NoticePov()
        {
            if (AccessTools.TypeByName("PassiveTree.Progress") == null) return;
            if (HowHugin.Contains("рівень персонажа")) return;
            HowHugin = "новий рівень персонажа (+" + Mathf.RoundToInt(PovLevelGain) + "), " + HowHugin;
        }

        internal static float Get(ItemDrop.ItemData item)
        {
            string raw;
            float v;
            if (item != null && item.m_customData != null && item.m_customData.TryGetValue(Key, out raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return Mathf.Clamp(v, 0f, Trust.Strength(item));
            return Start;
        }

        private static void Set(ItemDrop.ItemData item, float v)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Stored with at most two decimals in the invariant culture, so a comma decimal
            // separator never breaks the parse in Get.
            item.m_customData[Key] = Mathf.Clamp(v, 0f, Trust.Strength(item)).ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static void SetValue(ItemDrop.ItemData item, float v) => Set(item, v);

        internal static int Current(bool munin)
        {
            var worn = WornItem(munin);
            return worn == null ? 0 : Mathf.FloorToInt(Get(worn));
        }

        private static ItemDrop.ItemData WornItem(bool munin)
        {
            RavenItem.Worn(Player.m_localPlayer, out var hugin, out var muninItem);
            return munin ? muninItem : hugin;
        }

        private static void Gain(bool munin, float amount, string why) => Gain(munin, amount, why, true);

        /// <summary>
        /// Pays strength for deeds noticed outside this class.
        /// </summary>
        internal static void Earn(bool munin, float amount, string why, bool deed) => Gain(munin, amount, why, deed);

        private static void Gain(bool munin, float amount, string why, bool deed) => Gain(munin, amount, why, deed, munin);

        internal static float NightMul = 1.5f;

        private static void Gain(bool munin, float amount, string why, bool deed, bool night)
        {
            // Night multiplies the amount before anything else, so the deed record, the stored
            // strength and the note all see the raised value. The night flag defaults to the munin
            // flag, so only Munin's deeds pay more at night unless a caller passes it.
            if (night && EnvMan.instance != null && EnvMan.IsNight()) amount *= NightMul;
            var worn = WornItem(munin);
            // (a crow kept at home fixes nothing)
            if (worn != null && Trust.Away(worn)) return;
            // The deed is recorded even when no raven is worn, the amount is zero or strength is
            // already full, since the check on those comes only after this line.
            if (deed) Trust.Deed(munin, amount, why);
            if (worn == null || amount <= 0f || !Trust.Active(worn)) return;
            var cap = Trust.Strength(worn);
            var current = Get(worn);
            // When strength is already at the cap, nothing is written and no note is shown.
            if (current >= cap) return;
            Set(worn, current + amount);
            // The note reports only what fitted under the cap. With the cap at 100, 95 held and a
            // gain of 10, Set clamps to 100 and the note shows 5.
            GainNote.Strength(munin, Mathf.Min(amount, cap - current), why);
        }

        internal static bool Spend(Player p, bool munin, float cost)
        {
            var worn = WornItem(munin);
            if (worn == null) return false;
            var current = Get(worn);
            // On failure nothing is deducted; the message shows current strength floored and the
            // cost rounded.
            if (current < cost)
            {
                RavenMsg.Center(p, (munin ? "Мунін видихся: " : "Хугін знесилений: ") +
                                   Mathf.FloorToInt(current) + "/" + Mathf.RoundToInt(cost) + " сили." +
                                   (munin ? "\nЙди когось убий — тоді поговоримо." : "\nДай йому перепочити, сили прийдуть."), 1);
                return false;
            }
            Set(worn, current - cost);
            return true;
        }

        internal static string Describe(ItemDrop.ItemData item, bool munin, bool owned)
        {
            var costs = munin
                ? "Думка −" + Mathf.RoundToInt(MuninThoughtCost) +
                  ", Крик −" + Mathf.RoundToInt(ScreamCost) +
                  ", Лють −" + Mathf.RoundToInt(FuryCost) +
                  ", Крила −" + Mathf.RoundToInt(WingsCost) +
                  ", Зцілення −" + Mathf.RoundToInt(HealCost) +
                  ", Кігті −" + Mathf.RoundToInt(Strike.MuninCost)
                : "Думка −" + Mathf.RoundToInt(ThoughtCost) +
                  ", Розвідка −" + Mathf.RoundToInt(ScoutCost) +
                  ", Світло −" + Mathf.RoundToInt(LightCost) +
                  ", Злет −" + Mathf.RoundToInt(LeapCost) +
                  ", Тінь −" + Mathf.RoundToInt(ShadowCost) +
                  ", Під крилом −" + Mathf.RoundToInt(DomeCost) +
                  ", Удар в очі −" + Mathf.RoundToInt(Strike.HuginCost);
            var strength = owned ? "Сила: <color=orange>" + Mathf.FloorToInt(Get(item)) + "/" + Mathf.RoundToInt(Trust.Strength(item)) + "</color> (" + costs + ")" :
                "Сила витрачається на дари (" + costs + ")";
            return strength + "\nЗаряджається" + (munin ? " в бою" : " у мирі") + ": " + (munin ? HowMunin : HowHugin) + ".";
        }

        internal static void OnKill(int boss, int stars)
        {
            if (boss > 0) Gain(true, 30f, "бос");
            else Gain(true, 1f + Mathf.Clamp(stars, 0, 2), "вбивство");
        }

        internal static void OnNearDeath()
        {
            Gain(true, 10f, "ледве {вижив|вижила}");
        }

        internal static void OnNest()
        {
            Gain(true, 5f, "гніздо");
        }

        internal static void OnRaid()
        {
            Gain(true, KnowledgePerMinute, "рейд");
        }

        internal static void OnDeath()
        {
            Trust.OnDeath();
            // A death pays at most once per DeathGainMinutes.
            var p = Player.m_localPlayer;
            if (p != null && DeathGainMinutes > 0f)
            {
                // Another death inside the window returns before Gain, so the raven gets nothing
                // and no deed is recorded. Trust.OnDeath above still runs for every death.
                if (WorldTime.Left(p.m_customData, DeathGainKey) > 0f) { return; }
                WorldTime.Set(p.m_customData, DeathGainKey, DeathGainMinutes * 60f);
            }
            // Passes false for the deed flag, so a death never counts as a deed. Munin's night
            // bonus still applies: 40 becomes 60 at night.
            Gain(true, 40f, "твоя смерть", false);
        }

        private const float KnowledgePerMinute = 20f;

        internal static void OnLearned(string what)
        {
            // The window is 60 s of Time.time and starts at the first learning after the last one
            // ran out. It is not a rolling minute.
            if (Time.time - _knowledgeWindow > 60f) { _knowledgeWindow = Time.time; _knowledgeGiven = 0f; }
            // Each learning pays up to 5, and the window pays up to 20 in all. The fifth learning
            // in a window pays nothing.
            var left = Mathf.Min(5f, KnowledgePerMinute - _knowledgeGiven);
            if (left <= 0f) { return; }
            _knowledgeGiven += left;
            Gain(false, left, what);
        }

        internal static void OnSkillLevel()
        {
            Gain(false, 3f, "навичка");
        }

        internal static void OnPovLevel(Player p, int level)
        {
            // The highest level seen is kept, so a level reached again does not pay twice.
            string raw;
            int seen;
            // A missing or unparsable record counts as a first sighting. It stores the level and
            // pays nothing, so installing the mod mid-game does not pay for levels already
            // reached.
            if (!p.m_customData.TryGetValue(PovMaxKey, out raw) || !int.TryParse(raw, out seen))
            {
                p.m_customData[PovMaxKey] = level.ToString(); // first sighting: that level is already spent
                return;
            }
            if (level <= seen) return;
            p.m_customData[PovMaxKey] = level.ToString();
            // Pays for every level skipped. Going from 3 to 6 pays 3 × PovLevelGain, which is 45
            // at the default.
            if (PovLevelGain > 0f) Gain(false, PovLevelGain * (level - seen), "новий рівень");
        }

        /// <summary>
        /// The length of a game day in seconds, so every once-per-day count means a game day
        /// rather than a real one; 1800 when unknown.
        /// </summary>
        internal static float GameDaySeconds()
        {
            // Falls back whenever EnvMan is absent or the day length is zero or negative.
            return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L
                ? EnvMan.instance.m_dayLengthSec
                : 1800f;
        }

        /// <summary>
        /// Awarded for lore: a rune stone, a monolith, a Vegvisir. Fresh lore pays both ravens.
        /// A re-read pays Hugin only, once per spot (rounded to 4 m) and for at most RereadPerDay
        /// spots a game day.
        /// </summary>
        internal static void OnLore(Player p, bool fresh, string what, Vector3 at)
        {
            if (p == null) { return; }
            // Fresh lore pays Munin without the night bonus, since night is passed as false.
            if (fresh) { Gain(false, NewStoneHugin, what); Gain(true, NewStoneMunin, what, true, false); return; }
            if (RereadHugin <= 0f || RereadPerDay <= 0) { return; }
            // One count for the stones and for Vegvisirs alike.
            string raw;
            // When the day timer has run out, it restarts and the spot list starts empty, so the
            // old list is dropped without being read.
            if (WorldTime.Left(p.m_customData, RereadKey) <= 0f)
            {
                WorldTime.Set(p.m_customData, RereadKey, GameDaySeconds());
                raw = "|";
            }
            else if (!p.m_customData.TryGetValue(RereadSpotsKey, out raw) || string.IsNullOrEmpty(raw)) { raw = "|"; }
            var spot = Spot(at) + "|";
            // The list is kept as "|a|b|", so matching "|" + spot + "|" cannot match part of
            // another spot.
            if (raw.Contains("|" + spot)) { return; }
            // The day limit counts spots already paid. A new spot past the limit is neither paid
            // nor recorded.
            if (raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Length >= RereadPerDay) { return; }
            p.m_customData[RereadSpotsKey] = raw + spot;
            // A re-read is not a deed, and Hugin gets no night bonus.
            Gain(false, RereadHugin, what, false);
        }

        internal static float RereadHugin = 5f;
        internal static int RereadPerDay = 5;

        /// <summary>
        /// Records the Vegvisir's locations and says whether any of them was new to the player.
        /// </summary>
        internal static bool NewVegvisir(Player p, Vegvisir v)
        {
            string raw;
            p.m_customData.TryGetValue(VegvisirKey, out raw);
            raw = raw ?? "";
            var added = false;
            foreach (var loc in v.m_locations)
            {
                if (loc == null || string.IsNullOrEmpty(loc.m_locationName)) { continue; }
                var token = "|" + loc.m_locationName + "|";
                if (raw.Contains(token)) { continue; }
                // An empty record gets a leading "|" first, so every name sits between two bars,
                // like "|A|B|".
                raw = (raw.Length == 0 ? "|" : raw) + loc.m_locationName + "|";
                added = true;
            }
            if (added) { p.m_customData[VegvisirKey] = raw; }
            return added;
        }

        /// <summary>
        /// Awards a visit to a trader, once per game day per trader.
        /// </summary>
        internal static void OnTrader(Player p, string name)
        {
            if (p == null) { return; }
            var key = "RavenWatch_trader_" + name;
            // Each trader name has its own key, so visiting one trader does not block another on
            // the same day.
            if (WorldTime.Left(p.m_customData, key) > 0f) { return; }
            WorldTime.Set(p.m_customData, key, GameDaySeconds());
            Gain(false, 10f, "торговець");
        }

        /// <summary>
        /// Where on a small grid the spot is, so a standing player is one spot and not a new one every step.
        /// </summary>
        internal static string Spot(Vector3 p)
        {
            // Cells are 4 m, rounded to the nearest cell. Points at x = 1.9 and x = −1.9 both fall
            // in cell 0.
            return Mathf.RoundToInt(p.x / 4f) + "," + Mathf.RoundToInt(p.z / 4f);
        }

        /// <summary>
        /// Pays a point for every 400 explored map cells, except while scouting.
        /// </summary>
        internal static void OnExplored()
        {
            if (Scouting) { return; }
            // Only successful Explore calls count. The counter lives only for the session and is
            // cleared by Reset.
            if (++_explored < 400) { return; }
            _explored = 0;
            Gain(false, 1f, "мапа");
        }

        /// <summary>
        /// Biomes and other places: pays on the first entry in a character's lifetime.
        /// </summary>
        internal static void OnPlace(Player p, string place, string why)
        {
            string raw;
            p.m_customData.TryGetValue(PlacesKey, out raw);
            raw = raw ?? "";
            var token = "|" + place + "|";
            if (raw.Contains(token)) return;
            // Bounded: a long career crosses many exact spots.
            if (raw.Length > 6000) raw = Trim(raw);
            p.m_customData[PlacesKey] = raw + token;
            Gain(false, 15f, why);
        }

        /// <summary>
        /// Forgets that a biome was found, so it pays again; true when it had been recorded.
        /// </summary>
        internal static bool ForgetPlace(Player p, string biome)
        {
            string raw;
            // The "RavenWatch_lands" record is cleared as well, and this happens even when the
            // function later returns false.
            if (p.m_customData.TryGetValue("RavenWatch_lands", out raw) && raw != null)
                p.m_customData["RavenWatch_lands"] = raw.Replace("|" + biome + "|", "|");
            if (!p.m_customData.TryGetValue(PlacesKey, out raw) || string.IsNullOrEmpty(raw)) return false;
            var token = "|biome:" + biome + "|";
            if (!raw.Contains(token)) return false;
            p.m_customData[PlacesKey] = raw.Replace(token, "|");
            // Tick pays a biome only when it changes, so clearing the track lets the current one pay again.
            if (_lastBiome.ToString() == biome) _lastBiome = Heightmap.Biome.None;
            return true;
        }

        /// <summary>
        /// Keeps biome marks and the most recent exact spots, dropping the old middle.
        /// </summary>
        private static string Trim(string raw)
        {
            var biomes = new List<string>();
            var spots = new List<string>();
            foreach (var t in raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (t.StartsWith("biome:")) { biomes.Add("|" + t + "|"); } else { spots.Add("|" + t + "|"); }
            }
            // Drops the older half of the spots, since new ones are appended at the end. Biome
            // marks are always kept, so a biome never pays twice because of trimming.
            spots.RemoveRange(0, spots.Count / 2);
            return string.Join("", biomes.ToArray()) + string.Join("", spots.ToArray());
        }

        /// <summary>
        /// Pays DailyGain once per game day to an active raven that is not away.
        /// </summary>
        private static void Daily(bool munin)
        {
            var item = WornItem(munin);
            if (item == null || !Trust.Active(item) || Trust.Away(item) || DailyGain <= 0f) return;
            // With no EnvMan the day is 0, so the daily pay is given at most once until a real day
            // number is available.
            var day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            string raw;
            int last;
            // The day is stored on the raven item, so each raven gets its own daily pay.
            if (item.m_customData.TryGetValue(DailyKey, out raw) && int.TryParse(raw, out last) && last == day)
                return;
            item.m_customData[DailyKey] = day.ToString();
            // Not a deed, and no night bonus for either raven.
            Gain(munin, DailyGain, "новий день", false, false);
        }

        /// <summary>
        /// Regular upkeep: the daily pay, new biomes, Hugin's chores and rest by a fire.
        /// </summary>
        internal static void Tick(Player p)
        {
            GainNote.Tick(p);
            Daily(false);
            Daily(true);
            // Biome discovery, chores and fire rest all need Hugin to be worn. The daily pay above
            // does not.
            if (WornItem(false) == null) return;

            // A biome reached for the first time is a discovery.
            var biome = p.GetCurrentBiome();
            // _lastBiome changes only inside this check, so a biome is offered to OnPlace once per
            // change. OnPlace's record then stops repeat pay across visits.
            if (biome != _lastBiome && biome != Heightmap.Biome.None)
            {
                _lastBiome = biome;
                OnPlace(p, "biome:" + biome, "новий біом"); // once per biome, not once per visit
            }

            HuginChores.Tick(p);

            if (Time.time < _nextRest) return;
            // The next check is scheduled before the fire test, so a tick away from a fire still
            // waits a full interval.
            _nextRest = Time.time + HuginChores.RestSeconds(p, RestSeconds);

            var se = p.GetSEMan();
            if (!se.HaveStatusEffect(CampFire)) { return; }
            // By the fire Hugin gains only while the player sits or rests beside it.
            if (p.IsSitting() || se.HaveStatusEffect(Resting)) { Gain(false, 1f, "вогонь", false); }
        }

        /// <summary>
        /// Clears the session's counters.
        /// </summary>
        internal static void Reset()
        {
            HuginChores.Reset();
            GainNote.Reset();
            _explored = 0;
            _lastBiome = Heightmap.Biome.None;
            Scouting = false;
        }

        private static readonly int CampFire = "CampFire".GetStableHashCode();
        private static readonly int Resting = "Resting".GetStableHashCode();

        internal static float MuninThoughtCost = 1f;
        internal static float ThoughtCost = 1f;
        internal static float ScoutCost = 40f;
        internal static float DailyGain = 10f; // (strength for a day spent around)
        internal static float ScreamCost = 60f;
        internal static float FuryCost = 60f;
        internal static float LightCost = 20f;
        internal static float WingsCost = 30f;
        internal static float LeapCost = 50f;
        internal static float HealCost = 40f;
        internal static float ShadowCost = 60f;
        internal static float DomeCost = 60f;

        internal static string HowHugin = "щодня +10, нові предмети й рецепти, нові руни, моноліти Path of Valheiman і Вегвізири (+20, повторне читання +5, до 5 каменів на день), рівні навичок, сон у ліжку, відпочинок біля вогню (у затишку швидше), ремесло й готування, врожай, ягоди й мед, робота (рубка дерев, видобуток, риболовля; уночі в 1,5 раза більше), плавання на кораблі, піші подорожі (до 30 на день), нові біоми й підземелля, розмови з торговцями";
        internal static string HowMunin = "щодня +10, твої вбивства (бос +30), удари по ворогах і рани від них, парирування (+2), знищені гнізда (+5), відбитий рейд (+20), медовуха (+2), трофеї (+1), нові руни й Вегвізири (+10), коли ледве виживаєш (+10), і твоя смерть (+40); уночі все в 1,5 раза більше";
        internal static float DeathGainMinutes = 10f; // (minutes before another death pays)
        internal static float PovLevelGain = 15f; // (strength a Path of Valheiman character level is worth)
        internal static float NewStoneHugin = 20f; // (strength for a rune stone read for the first time)
        internal static float NewStoneMunin = 10f;
        internal static float RestSeconds = 20f; // (how often to check for rest by a fire)
    }

    /// <summary>
    /// A newly known item pays Hugin for learning.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AddKnownItem")]
    static class PowerKnownItemPatch
    {
        private static readonly FieldInfo Known = AccessTools.Field(typeof(Player), "m_knownMaterial");

        static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
        {
            // Reads the private known-material set before the game adds the item, so the Postfix
            // knows whether the item was new. Raven and reroll items never pay.
            var set = Known != null ? Known.GetValue(__instance) as HashSet<string> : null;
            bool munin;
            __state = __instance == Player.m_localPlayer && set != null && item != null &&
                      !set.Contains(item.m_shared.m_name) && !RavenItem.IsRaven(item, out munin) &&
                      !RavenItem.IsReroll(item);
        }

        static void Postfix(bool __state)
        {
            if (__state) Power.OnLearned("нова знахідка");
        }
    }

    /// <summary>
    /// A newly known recipe pays Hugin for learning.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    static class PowerKnownRecipePatch
    {
        private static readonly FieldInfo Known = AccessTools.Field(typeof(Player), "m_knownRecipes");

        static void Prefix(Player __instance, Recipe recipe, out bool __state)
        {
            var set = Known != null ? Known.GetValue(__instance) as HashSet<string> : null;
            __state = __instance == Player.m_localPlayer && set != null && recipe != null && recipe.m_item != null &&
                      !set.Contains(recipe.m_item.m_itemData.m_shared.m_name);
        }

        static void Postfix(bool __state)
        {
            if (__state) Power.OnLearned("новий рецепт");
        }
    }

    /// <summary>
    /// Skill level-ups feed Hugin separately.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    static class PowerSkillPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Power.OnSkillLevel();
        }
    }

    /// <summary>
    /// Reading a rune stone pays: as fresh lore when it taught a new text, as a re-read otherwise.
    /// </summary>
    [HarmonyPatch(typeof(RuneStone), "Interact")]
    static class PowerRuneStonePatch
    {
        static void Prefix(Humanoid character, bool hold, out int __state)
        {
            var p = character as Player;
            // Counts known texts before the interaction. −1 marks a held press or another
            // character, and the Postfix skips those.
            __state = !hold && p != null && p == Player.m_localPlayer ? p.GetKnownTexts().Count : -1;
        }

        static void Postfix(RuneStone __instance, Humanoid character, int __state)
        {
            if (__state < 0) return;
            var p = (Player)character; // the Prefix already checked this cast
            var count = p.GetKnownTexts().Count;
            // Fresh only when the interaction added a text. Otherwise it counts as a re-read at
            // this stone's spot.
            var fresh = count > __state;
            Power.OnLore(p, fresh, "руни", __instance.transform.position);
        }
    }

    /// <summary>
    /// Path of Valheiman monoliths, patched only when that mod is present: draining one for the first
    /// time pays as fresh lore, using one already drained pays as a re-read.
    /// </summary>
    static class PovMonoliths
    {
        private static bool _tried;

        internal static void Patch()
        {
            // The attempt happens once per session, even when it fails or the target types are
            // absent.
            if (_tried) return;
            _tried = true;
            try
            {
                var mono = AccessTools.TypeByName("PassiveTree.Monoliths");
                var stone = AccessTools.TypeByName("PassiveTree.RuneMonolith");
                var drain = mono != null ? AccessTools.Method(mono, "Drain", new[] { typeof(Player), typeof(Vector3) }) : null;
                var touch = stone != null ? AccessTools.Method(stone, "Interact", null) : null;
                if (drain == null || touch == null) return; // POV not the monolith build: nothing to do
                var h = new Harmony("valsarel.ravenwatch.monoliths");
                h.Patch(drain,
                    prefix: new HarmonyMethod(typeof(PovMonoliths), nameof(DrainPrefix)),
                    postfix: new HarmonyMethod(typeof(PovMonoliths), nameof(DrainPostfix)));
                h.Patch(touch, prefix: new HarmonyMethod(typeof(PovMonoliths), nameof(InteractPrefix)));
                if (Plugin.Instance != null) Plugin.Instance.Log("Path of Valheiman: rune monoliths charge the ravens");
            }
            catch (Exception e)
            {
                // No monolith strength gains, but everything else still works.
                if (Plugin.Instance != null) Plugin.Instance.Log("Path of Valheiman monoliths failed: " + e.Message);
            }
        }

        private static string Key(Vector3 at)
        {
            // The key is rounded to whole metres on x and z. It must match the unique key the
            // monolith code sets, or the Drain check never sees a change.
            return "pt.mono." + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }

        private static void DrainPrefix(Player p, Vector3 at, out bool __state)
        {
            // Pays only if this drain is what creates the key, so draining an already drained
            // monolith gives nothing here.
            __state = p != null && p == Player.m_localPlayer && !p.HaveUniqueKey(Key(at));
        }

        private static void DrainPostfix(Player p, Vector3 at, bool __state)
        {
            if (__state && p.HaveUniqueKey(Key(at))) Power.OnLore(p, true, "моноліт", at); // pays as new
        }

        private static void InteractPrefix(MonoBehaviour __instance, Humanoid user, bool hold)
        {
            var p = Player.m_localPlayer;
            if (hold || p == null || user != p) return;
            var at = __instance.transform.position;
            // A monolith not drained yet pays nothing on a plain interaction. Its pay comes
            // through Drain.
            if (p.HaveUniqueKey(Key(at))) Power.OnLore(p, false, "моноліт", at); // pays as a re-read
        }
    }

    /// <summary>
    /// Using a Vegvisir pays as lore: fresh when it shows a location not seen before.
    /// </summary>
    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    static class PowerVegvisirPatch
    {
        static void Postfix(Vegvisir __instance, Humanoid character, bool hold, bool __result)
        {
            if (!hold && __result && character == Player.m_localPlayer)
                Power.OnLore(Player.m_localPlayer, Power.NewVegvisir(Player.m_localPlayer, __instance), "Вегвізир", __instance.transform.position);
        }
    }

    /// <summary>
    /// Talking to a trader pays, once a game day per trader.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Interact")]
    static class PowerTraderPatch
    {
        static void Postfix(Trader __instance, Humanoid character, bool hold)
        {
            if (!hold && character == Player.m_localPlayer) Power.OnTrader(Player.m_localPlayer, __instance.m_name);
        }
    }

    /// <summary>
    /// Counts revealed map area and pays every so often.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Explore", typeof(int), typeof(int))]
    static class PowerExplorePatch
    {
        static void Postfix(bool __result)
        {
            if (__result) Power.OnExplored();
        }
    }
}

/*
 * Keeps a spendable power value on each of the two worn raven items, stored as text in the item's
 * m_customData and held between zero and Trust.Strength of that item. The munin flag picks which
 * worn item a call touches: kills, near-death and death feed the munin item, while discoveries,
 * skill and character levels, new places, daily readings and campfire rest feed the other one.
 * Gain and Spend read and write through Get and Set, and Describe turns the same values into
 * tooltip text. The Harmony postfixes at the end turn game events into these calls, only for the
 * local player. Counters, the rest timer, the last biome and the daily table are static and shared
 * by every call; Reset clears part of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Power
    {
        /// <summary>
        /// The value is stored with invariant culture, so a decimal point is used whatever the
        /// system locale is.
        /// </summary>
        private const string Key = "RavenWatch_power";
        /// <summary>
        /// Get returns this when the item has nothing stored or the text fails to parse, and it is
        /// returned without the clamp applied to stored values.
        /// </summary>
        private const float Start = 50f;
        /// <summary>
        /// Describe rounds these costs for display only; Spend takes whatever cost its caller
        /// passes in.
        /// </summary>
        internal static float MuninThoughtCost = 1f;
        internal static float ThoughtCost = 1f;
        internal static float ScoutCost = 40f;
        internal static float ScreamCost = 60f;
        internal static float FuryCost = 60f;
        internal static float LightCost = 20f;
        internal static float WingsCost = 30f;
        internal static float LeapCost = 50f;
        internal static float HealCost = 40f;
        internal static float ShadowCost = 60f;
        /// <summary>
        /// Describe appends this after the text that explains how power recharges; NoticePov may
        /// prepend a level entry to it.
        /// </summary>
        internal static string HowHugin = "нові предмети й рецепти, рунні камені, рівні навичок, відпочинок біля вогню, нові біоми й підземелля, розмови з торговцями";
        internal static string HowMunin = "твої вбивства (бос +30), коли ледве виживаєш (+10), і твоя смерть (+40)";

        private const string PovMaxKey = "RavenWatch_povmax";
        /// <summary>
        /// OnPovLevel adds this much per level gained, and a value of zero or less turns that gain
        /// off.
        /// </summary>
        internal static float PovLevelGain = 15f;
        internal static void NoticePov()
        {
            // The level entry is only added when the type PassiveTree.Progress resolves by name.
            if (AccessTools.TypeByName("PassiveTree.Progress") == null) return;
            // This check stops a second call from prepending the entry twice.
            if (HowHugin.Contains("рівень персонажа")) return;
            HowHugin = "новий рівень персонажа (+" + Mathf.RoundToInt(PovLevelGain) + "), " + HowHugin;
        }

        // Макс, не поточне.
        internal static float MaxWorn(bool munin)
        {
            // When nothing is worn, this falls back to Trust.MinStrength instead of zero.
            ItemDrop.ItemData item = WornItem(munin);
            return item == null ? Trust.MinStrength : Trust.Strength(item);
        }

        internal static float Get(ItemDrop.ItemData item)
        {
            string raw;
            // A stored value above the item's current strength reads as the cap, but it is not
            // rewritten.
            if (item != null && item.m_customData != null && item.m_customData.TryGetValue(Key, out raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return Mathf.Clamp(v, 0f, Trust.Strength(item));
            return Start;
        }

        private static void Set(ItemDrop.ItemData item, float v)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The value is clamped again on write and keeps at most two decimals, so 12.5 is
            // stored as "12.5" and 40 as "40".
            item.m_customData[Key] = Mathf.Clamp(v, 0f, Trust.Strength(item)).ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static void SetValue(ItemDrop.ItemData item, float v)
        {
            Set(item, v);
        }

        internal static int Current(bool munin)
        {
            ItemDrop.ItemData item = WornItem(munin);
            // Floors the value, so 12.75 shows as 12; returns 0 when no item is worn.
            return item == null ? 0 : Mathf.FloorToInt(Get(item));
        }

        // Сила належить спорядженому дару: спорядив іншого — його сила.
        private static ItemDrop.ItemData WornItem(bool munin)
        {
            RavenItem.Worn(Player.m_localPlayer, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin2);
            return munin ? munin2 : hugin;
        }

        // Дрібні надбання мовчки; про великі — повідомлення.
        private static void Gain(bool munin, float amount, string why)
        {
            Gain(munin, amount, why, true);
        }
        private static void Gain(bool munin, float amount, string why, bool deed)
        {
            ItemDrop.ItemData item = WornItem(munin);
            // An item that Trust marks as away gets no power, and no deed is recorded for it.
            if (item != null && Trust.Away(item)) return;
            // The deed is recorded before the null check, so it still counts when no item is worn.
            if (deed) Trust.Deed(munin, amount);
            if (item == null) return;
            if (amount <= 0f || !Trust.Active(item)) return;
            float max = Trust.Strength(item);
            float cur = Get(item);
            // A full item gets nothing, and no message is shown.
            if (cur >= max) return;
            Set(item, cur + amount);
            // Only gains of 5 or more that have a reason are announced, and the shown number is
            // capped by the room left: max 100, current 90 and a gain of 30 shows "+10".
            if (amount >= 5f && !string.IsNullOrEmpty(why) && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + " +" + Mathf.RoundToInt(Mathf.Min(amount, max - cur)) + " сили: " + Grammar.Fix(why), 0, null);
        }

        /// <summary>
        /// With no worn item this returns false and shows no message; a cost equal to the current
        /// value still succeeds and leaves 0.
        /// </summary>
        internal static bool Spend(Player p, bool munin, float cost)
        {
            ItemDrop.ItemData item = WornItem(munin);
            if (item == null) return false;
            float cur = Get(item);
            if (cur < cost)
            {
                RavenMsg.Center(p, (munin ? "Мунін видихся: " : "Хугін знесилений: ")
                    + Mathf.FloorToInt(cur) + "/" + Mathf.RoundToInt(cost) + " сили."
                    + (munin ? "\nЙди когось убий — тоді поговоримо." : "\nДай йому перепочити, сили прийдуть."), 1);
                return false;
            }
            Set(item, cur - cost);
            return true;
        }

        internal static string Describe(ItemDrop.ItemData item, bool munin, bool owned)
        {
            string costs = munin
                ? "Думка −" + Mathf.RoundToInt(MuninThoughtCost) + ", Крик −" + Mathf.RoundToInt(ScreamCost)
                + ", Лють −" + Mathf.RoundToInt(FuryCost) + ", Крила −" + Mathf.RoundToInt(WingsCost)
                + ", Зцілення −" + Mathf.RoundToInt(HealCost)
                : "Думка −" + Mathf.RoundToInt(ThoughtCost) + ", Розвідка −" + Mathf.RoundToInt(ScoutCost)
                + ", Світло −" + Mathf.RoundToInt(LightCost) + ", Злет −" + Mathf.RoundToInt(LeapCost)
                + ", Тінь −" + Mathf.RoundToInt(ShadowCost);
            // The owned form shows the floored current value over the rounded strength; the other
            // form lists the costs only.
            string strength = owned
                ? "Сила: <color=orange>" + Mathf.FloorToInt(Get(item)) + "/" + Mathf.RoundToInt(Trust.Strength(item)) + "</color> (" + costs + ")"
                : "Сила витрачається на дари (" + costs + ")";
            return strength + "\nЗаряджається" + (munin ? " в бою" : " у мирі") + ": "
                + (munin ? HowMunin : HowHugin) + ".";
        }

        internal static void OnKill(int boss, int stars)
        {
            // Ordinary kills give 1 plus stars clamped to 0..2, so 1 to 3 points, with no reason
            // text and therefore no message; a 5-star kill gives 3.
            if (boss > 0) Gain(true, 30f, "бос");
            else Gain(true, 1f + Mathf.Clamp(stars, 0, 2), null);
        }

        internal static void OnNearDeath()
        {
            // The braces in the reason are passed through Grammar.Fix when the message is built.
            Gain(true, 10f, "ледве {вижив|вижила}");
        }

        internal static void OnDeath()
        {
            // Trust.OnDeath runs first, and the gain that follows is not recorded as a deed.
            Trust.OnDeath();
            Gain(true, 40f, "він запам'ятав, як ти {здох|здохла}", false);
        }

        internal static void OnLearned(string what)
        {
            // The window is fixed, not sliding: it restarts once more than 60 seconds have passed
            // since it opened.
            if (Time.time - _knowledgeWindow > 60f) { _knowledgeWindow = Time.time; _knowledgeGiven = 0f; }
            // Each discovery gives at most 5 and a window gives at most 20, so five discoveries
            // inside one minute give 5, 5, 5, 5 and then 0.
            float amt = Mathf.Min(5f, KnowledgePerMinute - _knowledgeGiven);
            if (amt <= 0f) return;
            // The amount is counted against the window even when Gain then adds nothing.
            _knowledgeGiven += amt;
            Gain(false, amt, what);
        }

        private const float KnowledgePerMinute = 20f;
        private const string PlacesKey = "RavenWatch_places";
        private static float _knowledgeWindow, _knowledgeGiven;

        internal static void OnSkillLevel()
        {
            // Three points per skill level-up, given silently.
            Gain(false, 3f, null);
        }

        // Рівень персонажа він також запам'ятовує (+15 за кожен новий); перший лише записується.
        internal static void OnPovLevel(Player p, int level)
        {
            string raw;
            // The first level seen, or a stored value that fails to parse, is only recorded and
            // gives no power.
            if (!p.m_customData.TryGetValue(PovMaxKey, out raw) || !int.TryParse(raw, out int known))
            {
                p.m_customData[PovMaxKey] = level.ToString();
                return;
            }
            if (level <= known) return;
            p.m_customData[PovMaxKey] = level.ToString();
            // The gain scales with the jump: known 4, new level 7 and a gain of 15 gives 45.
            if (PovLevelGain > 0f) Gain(false, PovLevelGain * (level - known), "новий рівень");
        }

        /// <summary>
        /// Maps each key to the in-game day it last paid out; it lives in memory only and Reset
        /// empties it.
        /// </summary>
        private static readonly Dictionary<string, int> ReadToday = new Dictionary<string, int>();

        internal static void OnceADay(string key, float amount, string why)
        {
            // Without EnvMan every call counts as day 0, so each key pays out only once until
            // Reset.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int seen;
            if (ReadToday.TryGetValue(key, out seen) && seen == day) return;
            ReadToday[key] = day;
            Gain(false, amount, why);
        }

        internal static string Spot(Vector3 p)
        {
            // Snaps x and z to a 4-unit grid so the same object always gets the same key: (9, y,
            // -7) gives "2,-2".
            return Mathf.RoundToInt(p.x / 4f) + "," + Mathf.RoundToInt(p.z / 4f);
        }

        // Обжитий світ: відкриті клітинки карти, нові біоми, відпочинок біля вогню.
        internal static bool Scouting;
        /// <summary>
        /// Counts explored map cells; every 400 of them give one point of power.
        /// </summary>
        private static int _explored;
        private static float _nextRest;
        private static Heightmap.Biome _lastBiome;
        /// <summary>
        /// Hashed status effect names, used for the HaveStatusEffect lookups in Tick.
        /// </summary>
        private static readonly int CampFire = "CampFire".GetStableHashCode();
        private static readonly int Resting = "Resting".GetStableHashCode();

        internal static void OnExplored()
        {
            // While Scouting is set, explored cells are not counted at all.
            if (Scouting) return;
            if (++_explored < 400) return;
            _explored = 0;
            Gain(false, 1f, null);
        }

        internal static void OnPlace(Player p, string place, string why)
        {
            // Visited places are kept on the player as one string of "|place|" entries, so they
            // survive between sessions.
            if (!p.m_customData.TryGetValue(PlacesKey, out string known)) known = "";
            string mark = "|" + place + "|";
            if (known.Contains(mark)) return;
            // Past 6000 characters the older half is dropped, and places in it can pay out again.
            if (known.Length > 6000) known = known.Substring(known.Length / 2);
            p.m_customData[PlacesKey] = known + mark;
            Gain(false, 15f, why);
        }

        internal static void Tick(Player p)
        {
            // Neither biome nor rest tracking runs unless the item picked by munin = false is
            // worn.
            if (WornItem(false) == null) return;
            Heightmap.Biome biome = p.GetCurrentBiome();
            // A biome counts only when it differs from the last one seen, and OnPlace then pays
            // once per biome for each character.
            if (biome != _lastBiome && biome != Heightmap.Biome.None)
            {
                _lastBiome = biome;
                OnPlace(p, "biome:" + biome, "новий біом");
            }
            // The rest check runs at most once every RestSeconds, which gives 1 point per 20
            // seconds by default.
            if (Time.time < _nextRest) return;
            _nextRest = Time.time + RestSeconds;
            SEMan se = p.GetSEMan();
            if (se.HaveStatusEffect(CampFire) && (p.IsSitting() || se.HaveStatusEffect(Resting)))
                Gain(false, 1f, null, false); // не заслуга: без запису в Trust
        }

        internal static float RestSeconds = 20f;

        /// <summary>
        /// The rest timer, the knowledge window and the stored places and levels are left as they
        /// are.
        /// </summary>
        internal static void Reset()
        {
            _explored = 0;
            _lastBiome = Heightmap.Biome.None;
            ReadToday.Clear();
            Scouting = false;
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownItem")]
    internal static class PowerKnownItemPatch
    {
        /// <summary>
        /// If the field cannot be found, set stays null and discoveries never pay.
        /// </summary>
        private static readonly FieldInfo Known = AccessTools.Field(typeof(Player), "m_knownMaterial");
        /// <summary>
        /// Whether the name is new is checked before AddKnownItem runs and is handed to Postfix
        /// through __state; raven and reroll items do not count.
        /// </summary>
        private static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
        {
            HashSet<string> set = Known != null ? Known.GetValue(__instance) as HashSet<string> : null;
            __state = __instance == Player.m_localPlayer && set != null && item != null && !set.Contains(item.m_shared.m_name)
                && !RavenItem.IsRaven(item, out _) && !RavenItem.IsReroll(item);
        }
        private static void Postfix(bool __state) { if (__state) Power.OnLearned("нова знахідка"); }
    }

    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    internal static class PowerKnownRecipePatch
    {
        private static readonly FieldInfo Known = AccessTools.Field(typeof(Player), "m_knownRecipes");
        /// <summary>
        /// Same pattern as for items, with a recipe keyed by its result item's shared name.
        /// </summary>
        private static void Prefix(Player __instance, Recipe recipe, out bool __state)
        {
            HashSet<string> set = Known != null ? Known.GetValue(__instance) as HashSet<string> : null;
            __state = __instance == Player.m_localPlayer && set != null && recipe != null && recipe.m_item != null
                && !set.Contains(recipe.m_item.m_itemData.m_shared.m_name);
        }
        private static void Postfix(bool __state) { if (__state) Power.OnLearned("новий рецепт"); }
    }

    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    internal static class PowerSkillPatch
    {
        private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Power.OnSkillLevel(); }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    internal static class PowerRuneStonePatch
    {
        private static void Postfix(RuneStone __instance, Humanoid character, bool hold, bool __result)
        {
            // Only a plain press that succeeds counts, once per stone's grid spot per day.
            if (!hold && __result && character == Player.m_localPlayer)
                Power.OnceADay("stone:" + Power.Spot(__instance.transform.position), 20f, "рунний камінь");
        }
    }

    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    internal static class PowerVegvisirPatch
    {
        private static void Postfix(Vegvisir __instance, Humanoid character, bool hold, bool __result)
        {
            // Same rule as for rune stones: 20 points once per grid spot per day.
            if (!hold && __result && character == Player.m_localPlayer)
                Power.OnceADay("vegvisir:" + Power.Spot(__instance.transform.position), 20f, "Вегвізир");
        }
    }

    [HarmonyPatch(typeof(Trader), "Interact")]
    internal static class PowerTraderPatch
    { // розмови з торговцем
        private static void Postfix(Trader __instance, Humanoid character, bool hold)
        {
            // There is no result check here; each trader name pays 10 once per day.
            if (!hold && character == Player.m_localPlayer) Power.OnceADay("trader:" + __instance.m_name, 10f, "розмова з торговцем");
        }
    }

    [HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) })]
    internal static class PowerExplorePatch
    { // вперше відкриті клітинки карти
        // Counts each call of the two-int Explore overload that returns true.
        private static void Postfix(bool __result) { if (__result) Power.OnExplored(); }
    }
}

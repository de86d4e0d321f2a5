/*
 * Turns the current profile's lifetime statistics into display strings in a context dictionary for
 * diary text, and looks up kill counts by enemy token. Fill adds a key only when there is
 * something to show, so a missing key stands for zero or too little. Numbers use non-breaking
 * thousands separators, counts take a plural word form, and distances become kilometres with a
 * decimal comma. Figures come from the first stats record of the profile when present, falling
 * back to GetStat, and an exception while reading one counts as zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WeldaVex
{
    /// <summary>Lifetime counters of this character, for the diary pages that speak of the past.</summary>
    internal static class Stats
    {
        /// <summary>The context variables for the pages that speak of the past.</summary>
        internal static void Fill(Dictionary<string, string> v, Diary.Summary s)
        {
            // Without a game or profile nothing is added, so callers see the same absent keys as
            // for zero counts.
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof == null) return;
            int deaths = Get(prof, PlayerStatType.Deaths);
            if (deaths > 0) v["deaths_all"] = Count(deaths, "смерть", "смерті", "смертей");
            // The summary's last death cause is mapped to its matching death counters; an unknown
            // or null cause gives 0 and no key.
            int same = CauseDeaths(prof, s.LastDeathCause);
            if (same > 0) v["cause_times"] = Times(same);
            // The last argument picks the wording with times over a bare number.
            Put(v, "tombs_times", Get(prof, PlayerStatType.TombstonesOpenedOwn), true);
            Put(v, "bosses_all", Get(prof, PlayerStatType.BossKills), false);
            Put(v, "kills_all", Get(prof, PlayerStatType.EnemyKills), false);
            Put(v, "trees_all", Get(prof, PlayerStatType.Tree), false);
            Put(v, "mines_all", Get(prof, PlayerStatType.Mines), false);
            Put(v, "fish_all", Get(prof, PlayerStatType.Fish), false);
            Put(v, "fish_lost", Get(prof, PlayerStatType.FishLost), false);
            Put(v, "built_all", Get(prof, PlayerStatType.BuildingsBuilt), false);
            Put(v, "portals_times", Get(prof, PlayerStatType.PortalsUsed), true);
            Put(v, "sleep_all", Get(prof, PlayerStatType.Sleep), false);
            Put(v, "food_all", Get(prof, PlayerStatType.FoodEaten), false);
            Put(v, "berries_all", Get(prof, PlayerStatType.Berries), false);
            Put(v, "jumps_all", Get(prof, PlayerStatType.Jumps), false);
            int streak = Get(prof, PlayerStatType.DaysLoggedInRow);
            if (streak > 0) v["streak_max"] = Count(streak, "день", "дні", "днів");
            // Time in base is counted in seconds; shown in whole hours.
            int hours = Get(prof, PlayerStatType.TimeInBase) / 3600;
            if (hours > 0) v["base_hours"] = Num(hours) + " год";
            Km(v, "km_all", Total(prof, PlayerStatType.DistanceTraveled));
            Km(v, "air_km", Total(prof, PlayerStatType.DistanceAir));
            Km(v, "sail_km", Total(prof, PlayerStatType.DistanceSail));
            // The enemy kill table is looked up once and shared by both enemy keys; when it is
            // null, neither key is set.
            Dictionary<string, float> enemies = Enemies(prof);
            Enemy(v, enemies, "killer_kills", s.LastKiller);
            Enemy(v, enemies, "top_kills", s.TopKill);
        }

        /// <summary>
        /// The cast truncates toward zero, so 12.9 becomes 12.
        /// </summary>
        private static int Get(PlayerProfile prof, PlayerStatType t)
        {
            return (int)Total(prof, t);
        }

        /// <summary>One figure by type, read from the first stats record of the profile.</summary>
        private static float Total(PlayerProfile prof, PlayerStatType t)
        {
            // The first record is indexed first; GetStat is used only when that record is missing.
            try
            {
                if (prof.m_playerStats != null && prof.m_playerStats.Length > 0 && prof.m_playerStats[0] != null)
                    return prof.m_playerStats[0][t];
                return prof.GetStat(t);
            }
            catch { return 0; }
        }

        private static Dictionary<string, float> Enemies(PlayerProfile prof)
        {
            // Kill counts come from the first entry of the first record's enemy stats array; a
            // missing level at any step yields null.
            if (prof.m_playerStats == null || prof.m_playerStats.Length == 0 || prof.m_playerStats[0] == null) return null;
            Dictionary<string, float>[] st = prof.m_playerStats[0].m_enemyStats;
            return st != null && st.Length > 0 ? st[0] : null;
        }

        /// <summary>The kills of this character by one prefab token.</summary>
        internal static int Kills(string token)
        {
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            Dictionary<string, float> e = prof != null ? Enemies(prof) : null;
            float v;
            // Keys in the enemy table carry a leading $, so the token troll is looked up as
            // $troll. A missing profile, table, token or entry gives 0.
            return e != null && !string.IsNullOrEmpty(token) && e.TryGetValue("$" + token, out v) ? (int)v : 0;
        }

        /// <summary>Kills of this character by one prefab, into <paramref name="key"/>, shown only when real.</summary>
        private static void Enemy(Dictionary<string, string> v, Dictionary<string, float> enemies, string key, string token)
        {
            if (enemies == null || String.IsNullOrEmpty(token)) return;
            float n;
            // Values below one add nothing, and fractions are truncated.
            if (enemies.TryGetValue("$" + token, out n) && n >= 1f) v[key] = Num((int)n);
        }

        /// <summary>Deaths of this character from the same cause as the last one.</summary>
        private static int CauseDeaths(PlayerProfile prof, string cause)
        {
            switch (cause)
            {
                case "creature": return Get(prof, PlayerStatType.DeathByEnemyHit);
                case "Fall": return Get(prof, PlayerStatType.DeathByFall);
                // Some causes sum several counters: any burning, lava or ashlands ocean cause
                // returns the total of four counters.
                case "Drowning": case "Water": return Get(prof, PlayerStatType.DeathByDrowning) + Get(prof, PlayerStatType.DeathByWater);
                case "Burning": case "CinderFire": case "AshlandsLava": case "AshlandsOcean": return Get(prof, PlayerStatType.DeathByBurning) + Get(prof, PlayerStatType.DeathByLava) + Get(prof, PlayerStatType.DeathByVoidLava) + Get(prof, PlayerStatType.DeathByAshlandsOcean);
                case "Poisoned": return Get(prof, PlayerStatType.DeathByPoisoned);
                case "Freezing": return Get(prof, PlayerStatType.DeathByFreezing);
                case "Tree": return Get(prof, PlayerStatType.DeathByTree);
                default: return 0;
            }
        }

        private static void Put(Dictionary<string, string> v, string key, int n, bool times)
        {
            if (n > 0) v[key] = times ? Times(n) : Num(n);
        }

        private static void Km(Dictionary<string, string> v, string key, float meters)
        {
            // Below 100 m nothing is shown; otherwise the value has one decimal with a comma, so
            // 12345 m gives 12,3 км.
            if (meters >= 100f) v[key] = (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " км";
        }

        /// <summary>1234 -> "1 234"; the plain notation at 1234 objects is unreadable. Non-breaking spaces: line breaking would split them too.</summary>
        private static string Num(int n)
        {
            // Invariant culture fixes the group separator as a comma before it is swapped,
            // whatever the player's locale.
            return n.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "\u00A0");
        }

        private static string Count(int n, string one, string few, string many)
        {
            // Picks the word form from the last digits. 1, 21 and 101 take the first form, but 11
            // does not; 2–4 and 22–24 take the second unless the last two digits are 12–14;
            // everything else, such as 0, 5, 11, 12 and 25, takes the third.
            int d = n % 10, m = n % 100;
            string w = d == 1 && m != 11 ? one : d >= 2 && d <= 4 && (m < 12 || m > 14) ? few : many;
            return Num(n) + " " + w;
        }

        private static string Times(int n)
        {
            return Count(n, "раз", "рази", "разів");
        }
    }
}

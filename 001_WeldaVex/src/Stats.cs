/*
 * Fills a dictionary of named text values with the player's lifetime statistics, read from the
 * game's player profile. Fill reads each counter through Get and writes a key only when the value
 * is positive, or, for distances, at least 100 m, so a missing key means there is nothing to show.
 * The last death cause, last killer and top kill come from the Diary.Summary passed in. Numbers
 * are formatted with no-break thousands separators, comma decimals and plural word forms chosen
 * from the last digits.
 */
using System.Collections.Generic;
using System.Globalization;

namespace WeldaVex
{
    /// <summary>The player's lifetime statistics for the diary page.</summary>
    internal static class Stats
    {
        internal static void Fill(Dictionary<string, string> v, Diary.Summary s)
        {
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // With no running game or no profile, v is left untouched.
            if (prof == null) return;

            int deaths = Get(prof, PlayerStatType.Deaths);
            if (deaths > 0) v["deaths_all"] = Count(deaths, "смерть", "смерті", "смертей");
            // A null or unrecognised cause falls to the default case, returns 0 and writes no
            // cause_times key.
            int causeTimes = CauseDeaths(prof, s.LastDeathCause);
            if (causeTimes > 0) v["cause_times"] = Times(causeTimes);
            Put(v, "tombs_times", Get(prof, PlayerStatType.TombstonesOpenedOwn), true);
            Put(v, "bosses_all", Get(prof, PlayerStatType.BossKills), false);
            Put(v, "kills_all", Get(prof, PlayerStatType.EnemyKills), false);
            Put(v, "trees_all", Get(prof, PlayerStatType.Tree), false);
            Put(v, "mines_all", Get(prof, PlayerStatType.Mines), false);
            Put(v, "fish_all", Get(prof, PlayerStatType.FishCaught), false);
            Put(v, "fish_lost", Get(prof, PlayerStatType.FishLost), false);
            Put(v, "built_all", Get(prof, PlayerStatType.BuildingsBuilt), false);
            Put(v, "portals_times", Get(prof, PlayerStatType.PortalsUsed), true);
            Put(v, "sleep_all", Get(prof, PlayerStatType.Sleep), false);
            Put(v, "food_all", Get(prof, PlayerStatType.FoodEaten), false);
            Put(v, "berries_all", Get(prof, PlayerStatType.BerriesEaten), false);
            Put(v, "jumps_all", Get(prof, PlayerStatType.Jumps), false);
            int streak = Get(prof, PlayerStatType.LoginStreakMax);
            if (streak > 0) v["streak_max"] = Count(streak, "день", "дні", "днів");
            // The stat is divided by 3600, taking it as seconds. Integer division drops the
            // partial hour, so 7199 gives 1, and anything under 3600 writes no key.
            int baseHours = Get(prof, PlayerStatType.TimeInBase) / 3600;
            if (baseHours > 0) v["base_hours"] = Num(baseHours) + " год";

            Km(v, "km_all", prof.GetStat(PlayerStatType.DistanceTraveled));
            Km(v, "air_km", prof.GetStat(PlayerStatType.DistanceAir));
            Km(v, "sail_km", prof.GetStat(PlayerStatType.DistanceSail));

            Dictionary<string, float> enemies = Enemies(prof);
            Enemy(v, enemies, "killer_kills", s.LastKiller);
            Enemy(v, enemies, "top_kills", s.TopKill);
        }

        private static int Get(PlayerProfile prof, PlayerStatType t)
        {
            // Any exception from reading the stat becomes 0, which Fill treats the same as "never
            // happened".
            try { return (int)prof.GetStat(t); } catch { return 0; }
        }

        // Kill counts per enemy, keyed by the creature's name token, from the first stats set.
        private static Dictionary<string, float> Enemies(PlayerProfile prof)
        {
            // Returns null when there are no stats sets or no enemy table. Enemy then writes
            // nothing.
            if (prof.m_playerStats == null || prof.m_playerStats.Length == 0 || prof.m_playerStats[0] == null) return null;
            Dictionary<string, float>[] per = prof.m_playerStats[0].m_enemyStats;
            return per != null && per.Length > 0 ? per[0] : null;
        }

        private static void Enemy(Dictionary<string, string> v, Dictionary<string, float> enemies, string key, string token)
        {
            if (enemies == null || string.IsNullOrEmpty(token)) return;
            float n;
            // Keys carry a leading "$", so a token "troll" looks up "$troll". Counts below 1 are
            // skipped, and the float is truncated toward zero.
            if (enemies.TryGetValue("$" + token, out n) && n >= 1f) v[key] = Num((int)n);
        }

        private static int CauseDeaths(PlayerProfile prof, string cause)
        {
            switch (cause)
            {
                case "creature": return Get(prof, PlayerStatType.DeathByEnemyHit);
                case "Fall": return Get(prof, PlayerStatType.DeathByFall);
                // Either cause name is counted as the sum of both the drowning and the water
                // counters.
                case "Drowning": case "Water": return Get(prof, PlayerStatType.DeathByDrowning) + Get(prof, PlayerStatType.DeathByWater);
                case "Burning": case "CinderFire": case "AshlandsLava": case "AshlandsOcean":
                    // Each of the four fire and lava cause names is counted as the sum of all four
                    // burn-related counters.
                    return Get(prof, PlayerStatType.DeathByBurning) + Get(prof, PlayerStatType.ShieldBurned)
                        + Get(prof, PlayerStatType.BurnedByCinderFire) + Get(prof, PlayerStatType.AshlandDeaths);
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
            // For example, 12345 m becomes "12.3" (the "0.0" format rounds), then "12,3 км".
            // Anything under 100 m writes no key.
            if (meters >= 100f) v[key] = (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " км";
        }

        /// <summary>
        /// For example, 1234567 formats as "1,234,567", and each comma is then replaced, giving
        /// groups split by no-break spaces.
        /// </summary>
        private static string Num(int n)
        {
            // NBSP as the thousands separator, so the number never breaks across lines.
            return n.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "\u00A0");
        }

        private static string Count(int n, string one, string few, string many)
        {
            int m10 = n % 10, m100 = n % 100;
            // For example, 21 gives one (m10 1, m100 21), 11 gives many (m100 is 11), 23 gives
            // few, 13 gives many (m100 in 12–14), and 0 gives many.
            string w = m10 == 1 && m100 != 11 ? one : m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? few : many;
            return Num(n) + " " + w;
        }

        private static string Times(int n) { return Count(n, "раз", "рази", "разів"); }
    }
}

/*
 * Fills a string dictionary with formatted player-profile statistics for a letter template,
 * writing a key only for a positive count, a distance of at least 100 meters, or an enemy count of
 * at least one. Numbers get non-breaking-space thousands groups, Ukrainian plural nouns and
 * comma-decimal kilometers. The summary supplies the last death cause, last killer and top kill
 * used for the cause and enemy lookups. Keys already in the dictionary are left alone when their
 * stat is skipped.
 */
using System.Collections.Generic;
using System.Globalization;

namespace WeldaVex
{
    // Player stats for the daily raven letter. Every value is added only when it is non-zero — a stat
    // that cannot be read just never appears.
    internal static class Stats
    {
        internal static void Fill(Dictionary<string, string> v, Diary.Summary s)
        {
            // With no running game there is no profile, so nothing is written at all.
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof == null) return;

            // Goes through Get, so a stat that throws reads as 0 and its key is skipped.
            int deaths = Get(prof, PlayerStatType.Deaths);
            if (deaths > 0) v["deaths_all"] = Count(deaths, "смерть", "смерті", "смертей");

            // how often the last death's cause has killed
            int causeDeaths = CauseDeaths(prof, s.LastDeathCause);
            if (causeDeaths > 0) v["cause_times"] = Times(causeDeaths);

            Put(v, "tombs_times", Get(prof, PlayerStatType.TombstonesOpenedOwn), true);
            Put(v, "bosses_all", Get(prof, PlayerStatType.BossKills), false);
            Put(v, "kills_all", Get(prof, PlayerStatType.EnemyKills), false);
            Put(v, "trees_all", Get(prof, PlayerStatType.Tree), false);
            Put(v, "mines_all", Get(prof, PlayerStatType.Mines), false);
            Put(v, "fish_all", Get(prof, PlayerStatType.FishCaught), false);
            Put(v, "fish_lost", Get(prof, PlayerStatType.FishingLost), false);
            Put(v, "built_all", Get(prof, PlayerStatType.PiecesPlaced), false);
            Put(v, "portals_times", Get(prof, PlayerStatType.PortalsUsed), true);
            Put(v, "sleep_all", Get(prof, PlayerStatType.Sleep), false);
            Put(v, "food_all", Get(prof, PlayerStatType.FoodEaten), false);
            Put(v, "berries_all", Get(prof, PlayerStatType.Berries), false);
            Put(v, "jumps_all", Get(prof, PlayerStatType.Jumps), false);
            int streak = Get(prof, PlayerStatType.DayStreak);
            if (streak > 0) v["streak_max"] = Count(streak, "день", "дні", "днів");
            // Integer division drops partial hours: 5399 becomes 1, and anything under 3600 writes
            // nothing.
            int hours = Get(prof, PlayerStatType.TimeInBase) / 3600;
            if (hours > 0) v["base_hours"] = Num(hours) + " год";

            // Distances are passed as raw floats, so fractions of a meter still count toward the
            // 100 meter threshold.
            Km(v, "km_all", prof.GetStat(PlayerStatType.DistanceTraveled));
            Km(v, "air_km", prof.GetStat(PlayerStatType.DistanceAir));
            Km(v, "sail_km", prof.GetStat(PlayerStatType.DistanceSail));

            // May be null, in which case both enemy lookups below return without writing.
            Dictionary<string, float> enemies = Enemies(prof);
            Enemy(v, enemies, "killer_kills", s.LastKiller);
            Enemy(v, enemies, "top_kills", s.TopKill);
        }

        static int Get(PlayerProfile prof, PlayerStatType t)
        {
            // The cast truncates toward zero, and any exception gives 0 so callers skip the stat.
            try { return (int)prof.GetStat(t); } catch { return 0; }
        }

        // the first enemy table of the first stats record
        static Dictionary<string, float> Enemies(PlayerProfile prof)
        {
            // Only index 0 of the stats records and of its enemy tables is ever read.
            if (prof.m_playerStats == null || prof.m_playerStats.Length == 0 || prof.m_playerStats[0] == null) return null;
            Dictionary<string, float>[] e = prof.m_playerStats[0].m_enemyStats;
            return e != null && e.Length > 0 ? e[0] : null;
        }

        // looked up as "$" + token; set only on a real count
        static void Enemy(Dictionary<string, string> v, Dictionary<string, float> enemies, string key, string token)
        {
            if (enemies == null || string.IsNullOrEmpty(token)) return;
            // The cast truncates, so a stored 3.7 is shown as 3; values below 1 write nothing.
            float n; if (enemies.TryGetValue("$" + token, out n) && n >= 1f) v[key] = Num((int)n);
        }

        // the death counters that match the cause of the last death
        static int CauseDeaths(PlayerProfile prof, string cause)
        {
            // Unlisted causes, including null, fall to default and give 0, so no cause_times key
            // is written.
            switch (cause)
            {
                case "creature": return Get(prof, PlayerStatType.DeathByEnemyHit);
                case "Fall": return Get(prof, PlayerStatType.DeathByFall);
                case "Drowning":
                // Both cause names sum the same two counters, for example 2 + 1 gives 3, shown as
                // "3 рази".
                case "Water": return Get(prof, PlayerStatType.DeathByDrowning) + Get(prof, PlayerStatType.DeathByWater);
                case "Burning":
                case "CinderFire":
                case "AshlandsLava":
                case "AshlandsOcean":
                    return Get(prof, PlayerStatType.DeathByBurning) + Get(prof, PlayerStatType.AshlandsLava)
                        + Get(prof, PlayerStatType.AshlandsOcean);
                case "Poisoned": return Get(prof, PlayerStatType.DeathByPoisoned);
                case "Freezing": return Get(prof, PlayerStatType.DeathByFreezing);
                case "Tree": return Get(prof, PlayerStatType.DeathByTree);
                default: return 0;
            }
        }

        static void Put(Dictionary<string, string> v, string key, int n, bool times)
        {
            // With times set the count gets the раз noun forms, otherwise it is the bare grouped
            // number.
            if (n > 0) v[key] = times ? Times(n) : Num(n);
        }

        // distances come in meters
        static void Km(Dictionary<string, string> v, string key, float meters)
        {
            // 12340 meters gives "12.3", then the dot becomes a comma, yielding "12,3 км"; 99
            // meters writes nothing.
            if (meters >= 100f) v[key] = (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " км";
        }

        // thousands are grouped with non-breaking spaces
        static string Num(int n)
        {
            // 1234567 formats as "1,234,567", then each comma becomes a non-breaking space.
            return n.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "\u00A0");
        }

        // Ukrainian plural: 1 раз, 2 рази, 5 разів (11–14 always third)
        static string Count(int n, string one, string few, string many)
        {
            int d = n % 10, h = n % 100;
            // 21 has d=1, h=21, giving the first form; 23 gives the second; 12 has d=2 but h=12,
            // giving the third; 111 has h=11, also the third.
            string f = d == 1 && h != 11 ? one : (d >= 2 && d <= 4 && (h < 12 || h > 14) ? few : many);
            return Num(n) + " " + f;
        }

        static string Times(int n)
        {
            return Count(n, "раз", "рази", "разів");
        }
    }
}

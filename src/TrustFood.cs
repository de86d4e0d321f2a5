/*
 * Covers trust losses and the ravens' comings and goings. Tick handles the Hugin slot, then the
 * Munin slot: it binds an unowned awake raven, runs Wander, the stranger peck, the hunger aura and
 * Starve, then charges missed feeding days from the fed and decay day marks. Wander turns a
 * pending ritual departure into an away period, handles the return, and for low levels schedules
 * short random absences. Lose and Melt take points only from a raven of this player that is not
 * full. The tuning values and two-entry arrays at the end are shared across the class, slot 0 for
 * Hugin and 1 for Munin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Trust
    {
        static void Lose(ItemDrop.ItemData item, float points)
        {
            // A full raven keeps its points, so one ready for its ritual isn't pushed back below
            // Need.
            if (item == null || Full(item) || points <= 0f) return;
            // Away ravens and those owned by someone else lose nothing.
            if (Away(item) || Stranger(item, Player.m_localPlayer)) return;
            SetPoints(item, Points(item) - points);
        }

        /// <summary>
        /// Each death costs DeathLoss from both worn ravens.
        /// </summary>
        internal static void OnDeath() { foreach (bool munin in new[] { false, true }) Lose(Worn(munin), DeathLoss); }
        internal static void OnTakenOff(ItemDrop.ItemData item)
        {
            // The loss is a share of the current Need: with TakeOffLoss 0.30 a level-2 raven (Need
            // 200) loses 60.
            if (item != null) Lose(item, Need(item) * TakeOffLoss);
        }

        internal static void ResetFeeding()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null) continue;
                // Yesterday as the fed day lets the raven eat today and counts one hungry day,
                // while decay marked today means no loss is charged for earlier days.
                Write(item, FedKey, (Day() - 1).ToString());
                Write(item, DecayKey, Day().ToString());
            }
        }

        static double WorldNow { get { return WorldTime.Now; } }

        internal static float AwayLeft(ItemDrop.ItemData item)
        {
            double until;
            // A missing or unparseable return time means not away; the remaining seconds pass
            // through WorldTime.Sane and never go below 0.
            return item != null && double.TryParse(Read(item, AwayKey), NumberStyles.Float, CultureInfo.InvariantCulture, out until)
                ? Mathf.Max(0f, WorldTime.Sane(until - WorldNow)) : 0f;
        }

        internal static bool Away(ItemDrop.ItemData item) { return AwayLeft(item) > 0f; }

        /// <summary>
        /// Trust that food may still give today. A raven eats once a game day, so once it has
        /// eaten that is nothing; before that, whatever its level still lacks.
        /// </summary>
        internal static float FoodLeftToday(ItemDrop.ItemData item)
        {
            if (item == null || FedToday(item)) return 0f;
            return Mathf.Max(0f, Need(item) - Points(item));
        }

        /// <summary>
        /// Trust lost to hunger as it goes, the same as a hungry day in Tick: only an awakened
        /// raven of this player that is not yet full melts.
        /// </summary>
        internal static void Melt(ItemDrop.ItemData item, float points)
        {
            if (item == null || points <= 0f || Full(item) || !Active(item) || Stranger(item, Player.m_localPlayer)) return;
            SetPoints(item, Points(item) - points);
        }

        internal static string AwayAction(bool munin, ItemDrop.ItemData item, string what)
        {
            return Plugin.RavenName(munin) + " відлетів: " + what + ".\nПовернеться за " + RavenAbilities.Span(AwayLeft(item)) + ".";
        }

        internal static int SettledLevel(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            int level = Level(item);
            // Ritual has already raised the stored level, so while the departure is pending or the
            // ritual absence lasts the previous level is reported.
            bool leaving = !string.IsNullOrEmpty(Read(item, LeaveKey)) || Read(item, AwayWhyKey) == "ritual";
            return leaving ? Mathf.Max(0, level - 1) : level;
        }

        internal static int ShownLevel(bool munin, ItemDrop.ItemData item)
        {
            int level = Level(item);
            // Unlike SettledLevel, drops back only while the departure is pending, not during the
            // absence itself.
            return string.IsNullOrEmpty(Read(item, LeaveKey)) ? level : Mathf.Max(0, level - 1);
        }

        static string RitualLeaveText(bool munin)
        {
            return munin ? "Мунін полетів до Одіна хизуватися." : "Хугін полетів до Одіна з новиною.";
        }

        internal static string AwayText(bool munin, ItemDrop.ItemData item)
        {
            if (Read(item, AwayWhyKey) == "ritual")
                return Plugin.RavenName(munin) + " у Одіна, ще " + RavenAbilities.Span(AwayLeft(item)) + ".";
            string headline = Level(item) <= 1
                ? (munin ? "Мунін ще тебе не терпить і відлетів." : "Хугін ще тебе соромиться й відлетів.")
                : (munin ? "Мунін полетів кудись у своїх справах." : "Хугін полетів провітритися.");
            return headline + "\nПовернеться за " + RavenAbilities.Span(AwayLeft(item)) + ".";
        }

        static void Wander(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Three stages run in order: a pending ritual departure, a finished absence, then
            // random shy wandering.
            bool away = Away(item);
            double go;
            bool leaving = double.TryParse(Read(item, LeaveKey), NumberStyles.Float, CultureInfo.InvariantCulture, out go);
            // The departure fires once its time has passed, or at once if it lies more than four
            // hours ahead, as after a jump in world time.
            if (leaving && !away && (WorldNow >= go || go - WorldNow > 4 * 60 * 60))
            {
                item.m_customData.Remove(LeaveKey);
                // Level 1 right after a ritual means the raven has just woken, so it takes
                // WakeAwaySeconds; later rituals use RitualAwaySeconds, both at least one second.
                Write(item, AwayKey, (WorldNow + Mathf.Max(1f, Level(item) <= 1 ? WakeAwaySeconds : RitualAwaySeconds)).ToString("R", CultureInfo.InvariantCulture));
                Write(item, AwayWhyKey, "ritual");
                Outfits.OdinGift(munin, item);
                if (p != null) RavenMsg.Center(p, RitualLeaveText(munin), 2);
                return;
            }
            string why = Read(item, AwayWhyKey);
            // The absence has ended but its reason is still stored; removing the reason makes this
            // return run once.
            if (!away && !string.IsNullOrEmpty(why))
            {
                item.m_customData.Remove(AwayWhyKey);
                string gift = why == "ritual" ? Outfits.TakeNewGift(item) : null;
                if (why == "ritual") RavenAura.BackFromOdin(p, munin);
                if (p != null && why == "ritual")
                {
                    int lv = Level(item);
                    // A return from a ritual at level 1 or 3 queues the matching guide step.
                    if (lv == 1) Guide.Queue(p, 2, 20f);
                    if (lv == 3) Guide.Queue(p, 3, 20f);
                }
                if (p != null) RavenMsg.Center(p, why == "ritual"
                    ? Plugin.RavenName(munin) + (Level(item) > 1 ? " повернувся і підріс." : " повернувся.") + (gift != null ? "\nОдін передав йому: " + gift + "." : "")
                    : Plugin.RavenName(munin) + " повернувся на плече.", 1);
            }
            int building = Level(item);
            // Shy wandering applies only to levels 1 through WanderChance.Length, and never while
            // away or with a departure pending; with the defaults that is levels 1 and 2.
            if (away || leaving || building < 1 || building > WanderChance.Length) return;
            int step = building - 1;
            double now = WorldNow, next;
            if (!double.TryParse(Read(item, WanderKey), NumberStyles.Float, CultureInfo.InvariantCulture, out next)) next = 0;
            // Checks run at most every WanderCheckMinutes; a stored next check more than four
            // hours ahead is ignored as stale.
            if (now < next && next - now <= 4 * 60 * 60) return;
            Write(item, WanderKey, (now + WanderCheckMinutes * 60).ToString("R", CultureInfo.InvariantCulture));
            // The first check on an item only stores the next check time; later ones roll against
            // the level's chance, e.g. 0.45 at level 1.
            if (next <= 0 || UnityEngine.Random.value >= WanderChance[step]) return;
            // Min and max are ordered before rolling so swapped config values still work; the
            // level-1 defaults give 3 to 6 minutes.
            float minutes = UnityEngine.Random.Range(Mathf.Min(WanderMinMinutes[step], WanderMaxMinutes[step]), Mathf.Max(WanderMinMinutes[step], WanderMaxMinutes[step]));
            Write(item, AwayKey, (now + minutes * 60).ToString("R", CultureInfo.InvariantCulture));
            Write(item, AwayWhyKey, "shy");
            string opening = building == 1 ? (munin ? "Мунін ще тебе не терпить і відлетів." : "Хугін ще тебе соромиться й відлетів.")
                : (munin ? "Мунін полетів кудись у своїх справах." : "Хугін полетів провітритися.");
            if (p != null) RavenMsg.Center(p, opening + "\nЗгодом повернеться.", 3);
        }

        internal static void ResetAway()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                // Clears away and departure state from both worn ravens but keeps the wander check
                // time.
                if (item != null && item.m_customData != null)
                {
                    item.m_customData.Remove(AwayKey);
                    item.m_customData.Remove(AwayWhyKey);
                    item.m_customData.Remove(LeaveKey);
                }
            }
        }

        internal static void Tick(Player p)
        {
            // Reads the day once so both ravens are judged against the same day.
            int day = Day();
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null)
                {
                    // With no raven in a slot the starve flag and slot are cleared, so a later
                    // raven is seen as new by Starve.
                    NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, false);
                    StarveItem[munin ? 1 : 0] = null;
                    continue;
                }
                // Binds an awake raven to the player whose Tick first sees it without an owner.
                if (Active(item) && string.IsNullOrEmpty(Read(item, OwnerKey))) Bind(item, p);
                Wander(p, munin, item);
                Peck(p, munin, item);
                RavenAura.Hungry(p, munin, item);
                Starve(p, munin, item);
                Outfits.SeenStart(item);

                int fed, marked;
                if (!int.TryParse(Read(item, FedKey), out fed))
                {
                    // An item with no fed day starts as fed yesterday and is charged nothing this
                    // time.
                    Write(item, FedKey, (day - 1).ToString()); Write(item, DecayKey, day.ToString());
                    continue;
                }
                // Without a decay mark the fed day stands in.
                if (!int.TryParse(Read(item, DecayKey), out marked)) marked = fed;
                if (fed > day || marked > day) { Write(item, FedKey, Mathf.Min(fed, day).ToString()); Write(item, DecayKey, day.ToString()); continue; } // часи змінилися
                // Counts days after the day following the last feed, beyond those already charged,
                // capped at MaxHungryDays: fed on day 10, marked day 10, now day 13 gives min(13 -
                // 11, 3) = 2, so 20 points with the default loss.
                int overdue = Mathf.Min(day - Mathf.Max(marked, fed + 1), MaxHungryDays);
                if (overdue <= 0) continue;
                // The mark moves to today even when no points are taken, so those days are never
                // charged later.
                Write(item, DecayKey, day.ToString());
                if (!Full(item) && Active(item) && !Stranger(item, p)) SetPoints(item, Points(item) - HungryLossPerDay * overdue);
            }
        }
        /// <summary>
        /// Tuning values that are not readonly, read across the class.
        /// </summary>
        internal static float MinStrength = 100f, MaxStrength = 300f, PerLevelPoints = 100f;
        internal static float DeedOwnShare = 0.5f, DeedOtherShare = 0.35f, DeedDailyCap = 40f;
        internal static float DeathLoss = 20f, TakeOffLoss = 0.30f, HungryLossPerDay = 10f;
        internal static float RitualRange = 25f;
        internal static float WakeAwaySeconds = 60f, RitualAwaySeconds = 1800f, WanderCheckMinutes = 10f;
        /// <summary>
        /// Indexed by level minus 1; their length sets the highest level that wanders.
        /// </summary>
        internal static float[] WanderChance = { 0.45f, 0.15f }, WanderMinMinutes = { 3f, 2f }, WanderMaxMinutes = { 6f, 4f };
        /// <summary>
        /// Entries of prefab:count; Steps turns each into one level step, and WakeText reads the
        /// count of the first.
        /// </summary>
        internal static string Heads = "TrophyEikthyr:2,TrophyTheElder:2,TrophyBonemass:2,TrophyDragonQueen:2,TrophyGoblinKing:2,TrophySeekerQueen:2,TrophyFader:2";
        /// <summary>
        /// Entries of prefab:points for each raven; Foods parses and caches them.
        /// </summary>
        internal static string HuginFoods = "Raspberry:5,Blueberries:6,Cloudberry:10,Honey:8,Mushroom:5,MushroomYellow:8,MushroomBlue:12,MushroomJotunPuffs:12,MushroomMagecap:14,Fish1:6,Fish2:8,Fish5:10,Fish4_cave:12,Fish6:12,Fish7:12,Fish8:12,Fish9:14,Fish10:14,Fish11:16,Fish12:16", MuninFoods = "RawMeat:5,DeerMeat:6,NeckTail:5,WolfMeat:10,LoxMeat:12,SerpentMeat:14,HareMeat:12,ChickenMeat:12,BugMeat:14,AsksvinMeat:16,VoltureMeat:16,BoneMawSerpentMeat:16";
        internal static float PeckMinutes = 1f, PeckDamage = 10f;
        /// <summary>
        /// PeckItem remembers which item the stranger-peck timer was armed for, NextPeck when it
        /// fires.
        /// </summary>
        static readonly float[] NextPeck = new float[2];
        static readonly ItemDrop.ItemData[] PeckItem = new ItemDrop.ItemData[2];

        internal static float StarveStrikePct = 50f, StarvePeckMinutes = 30f, StarvePeckDamage = 10f;
        /// <summary>
        /// Starve and StarveNow share these slots; LastStarveLine starts at -1 so any line may come
        /// first.
        /// </summary>
        static readonly ItemDrop.ItemData[] StarveItem = new ItemDrop.ItemData[2];
        static readonly float[] NextStarvePeck = new float[2];
        static readonly int[] LastStarveLine = { -1, -1 };
        static readonly string[] HuginStarveLines = { "Це тобі за порожній живіт. Ворони пам'ятають, хто їх годує.",
            "Дзьоб — то нагадування. Я голодний, якщо ти раптом {забув|забула}.", "Ти сьогодні {їв|їла}? А я ні. Ось і рахуйся.",
            "Мудрість натщесерце гірчить. І дзьобає.", "Одін своїх воронів годував. Просто кажу.",
            "Клюю не зі зла — з голоду. Зміниш одне, минеться й друге.", "Жменька ягід — і я знову чемний. Домовились?",
            "Голодний розум погано радить. І боляче клює." };
        static readonly string[] MuninStarveLines = { "На тобі, скнаро! Це за те, що я досі голодний.",
            "Сам жереш, а мені хоч кістку кинь, жмот триклятий!", "Нагодуєш — перестану. Не нагодуєш — продовжу, хай тобі грець.",
            "Я тобі не прикраса на плечі, я жерти хочу, бодай тебе!", "Ще раз забудеш — виклюю щось важливіше за вухо.",
            "Голодний ворон — злий ворон. А я, курва, дуже голодний.", "Оце за вчора. А завтра буде за сьогодні, якщо не нагодуєш.",
            "Шлунок порожній, терпець теж. На, тримай!" };
        /// <summary>
        /// Trust per talk and the most talk may give a raven in one game day.
        /// </summary>
        internal static float TalkTrust = 1f, TalkDailyCap = 10f;
        /// <summary>
        /// Class is how far along the way the food comes from, 1 to 5; Fill is how much satiety one
        /// piece gives, by that class.
        /// </summary>
        internal sealed class Food { public string Prefab; public int Points; public string Name; public int Class; public float Fill; }
        /// <summary>
        /// Per-raven time before which OrderPeck does nothing.
        /// </summary>
        static readonly float[] NextOrderPeck = new float[2];
        /// <summary>
        /// Cache keys for Foods: the config string and the object database each list was built
        /// from.
        /// </summary>
        static readonly string[] _foodsFrom = new string[2];
        static readonly ObjectDB[] _foodsDb = new ObjectDB[2];
    }
}

/*
 * Trust levels follow a trophy list: Steps parses Heads into cached steps, their count is
 * MaxLevel, and NextStep picks the step at the raven's current level. Ritual checks the raven, its
 * trust and the player's place at the stones, then consumes the trophies, raises the level with
 * points reset, schedules the departure that Wander later performs, and saves a backup. Stone
 * lookups go through a short-lived cache of all BossStone objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Trust
    {
        static ObjectDB _stepsDb;

        static BossStone[] _stones; static float _stonesAt = -1f;
        internal sealed class Step { public string Prefab; public int Count; public string Name; }

        static List<Step> _steps;
        static string _stepsFrom;

        internal static List<Step> Steps()
        {
            // Rebuilt when the Heads string or the object database instance changes; a null
            // database matches a null cache key.
            if (_steps != null && _stepsFrom == Heads && _stepsDb == ObjectDB.instance) return _steps;
            List<Step> steps = new List<Step>();
            foreach (string raw in Heads.Split(','))
            {
                string[] parts = raw.Split(':');
                int count;
                // Entries need prefab:count with a positive count; unlike Foods, a step stays even
                // if its prefab is unknown, named by the prefab string.
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out count) || count <= 0) continue;
                Step s = new Step(); s.Prefab = parts[0].Trim(); s.Count = count;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(s.Prefab) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                s.Name = item != null && Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : s.Prefab;
                steps.Add(s);
            }
            _steps = steps; _stepsFrom = Heads; _stepsDb = ObjectDB.instance;
            return steps;
        }
        /// <summary>
        /// Level 0 maps to the first step, the waking ritual; a raven at MaxLevel has none.
        /// </summary>
        internal static Step NextStep(ItemDrop.ItemData item) { List<Step> steps = Steps(); int level = Level(item); return level >= 0 && level < steps.Count ? steps[level] : null; }
        internal static BossStone[] Stones()
        {
            // Rescans after half a second of unscaled time, or when that clock reads earlier than
            // the last scan.
            if (_stones == null || Time.unscaledTime - _stonesAt > 0.5f || Time.unscaledTime < _stonesAt)
            { _stones = UnityEngine.Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None); _stonesAt = Time.unscaledTime; }
            return _stones;
        }
        // Камінь із потрібним трофеєм (спершу), інакше ближчий камінь.
        internal static BossStone StoneFor(Player p, string trophy)
        {
            // Only stones within RitualRange plus 5 count; a stone taking the trophy wins over a
            // nearer one that doesn't.
            BossStone withTrophy = null, nearest = null; float bestTrophy = RitualRange + 5f, bestAny = RitualRange + 5f;
            foreach (BossStone stone in Stones())
            {
                if (stone == null) continue;
                float d = Vector3.Distance(stone.transform.position, p.transform.position);
                if (d < bestAny) { bestAny = d; nearest = stone; }
                if (d >= bestTrophy || trophy == null || stone.m_itemStand == null || stone.m_itemStand.m_supportedItems == null) continue;
                foreach (ItemDrop item in stone.m_itemStand.m_supportedItems)
                    if (item != null && item.gameObject.name == trophy) { bestTrophy = d; withTrophy = stone; break; }
            }
            return withTrophy != null ? withTrophy : nearest;
        }
        /// <summary>
        /// Returns the first stone in range that takes the trophy, not necessarily the nearest.
        /// </summary>
        internal static BossStone ExactStone(Player p, string trophy) { if (p == null || trophy == null) return null; foreach (BossStone stone in Stones()) { if (stone == null || stone.m_itemStand == null || stone.m_itemStand.m_supportedItems == null || Vector3.Distance(stone.transform.position, p.transform.position) > RitualRange) continue; foreach (ItemDrop item in stone.m_itemStand.m_supportedItems) if (item != null && item.gameObject.name == trophy) return stone; } return null; }
        // null — камені не під рукою.
        internal static bool? TrophyHung(Player p, string trophy) { if (!AtStones(p)) return null; BossStone stone = ExactStone(p, trophy); return stone != null && stone.m_itemStand.HaveAttachment(); }
        internal static bool AtStones(Player p) { foreach (BossStone stone in Stones()) if (stone != null && Vector3.Distance(stone.transform.position, p.transform.position) <= RitualRange) return true; return false; }
        internal static string Ritual(Player p, bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            if (Away(item)) return AwayAction(munin, item, "ритуал без нього не проведеш");
            string why;
            if (RavenSkills.OffShoulder(p, munin, out why))
                return Plugin.RavenName(munin) + " зараз " + why + ".\nРитуал — коли повернеться на плече.";
            if (Stranger(item, p)) return Plugin.RavenName(munin) + " не твій — обряд з ним проведе лише " + OwnerName(item) + ".";
            Step step = NextStep(item);
            // At MaxLevel no step is left.
            if (step == null) return Plugin.RavenName(munin) + " уже довіряє тобі цілком.";
            // A level-0 raven always passes this check, since Full treats level 0 as full.
            if (!Full(item)) return Plugin.RavenName(munin) + " ще не готовий: довіра " + Mathf.FloorToInt(Points(item)) + "/" + Mathf.RoundToInt(Need(item)) + ".";
            if (!AtStones(p))
                return munin ? "Тут Мунін обряду не прийме, йолопе.\nДо Жертовних каменів!" : "Хугін чекатиме біля Жертовних каменів.\nТут обряду не буде.";
            if (TrophyHung(p, step.Prefab) != true)
                return munin ? "Мунін на голі камені не клює.\nСпершу повісь " + step.Name + " на камінь цього боса, тоді й поговоримо."
                    : "Хугін дивиться на порожній камінь.\nСпершу повісь " + step.Name + " на камінь цього боса — тоді обряд.";
            // Trophies are counted only after one of the same kind hangs on its stone.
            if (Have(p, step.Prefab) < step.Count) return "Потрібно: " + step.Name + " ×" + step.Count + " (є " + Have(p, step.Prefab) + ").";
            p.GetInventory().RemoveItem(FindName(p, step.Prefab), step.Count, -1, false);
            // Level 0 before the ritual means this is the waking, which also binds the raven to
            // the player.
            bool firstTime = Level(item) == 0;
            if (firstTime) Bind(item, p);
            // Points restart at 0 for the new level.
            SetLevel(item, Level(item) + 1, 0f);
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            RitualFx.Play(p, munin, step.Prefab);
            LastChance.Flash(p, at, munin ? new Color(1f, 0.3f, 0.2f) : new Color(0.6f, 0.8f, 1f));
            LastChance.Ring(at, new Color(1f, 0.9f, 0.6f, 1f), munin ? new Color(0.7f, 0.1f, 0.1f, 1f) : new Color(0.3f, 0.5f, 0.9f, 1f));
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, firstTime ? "awake" : "levelup") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? "Тепер я з тобою по-справжньому." : line);
            // The departure is stored in world time; until Wander sends the raven off, ShownLevel
            // and SettledLevel still report the old level.
            Write(item, LeaveKey, (WorldNow + RitualLeaveDelay).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Backup.Save(p, item);
            return firstTime ? (munin ? "Мунін прокинувся й вилаявся!" : "Хугін розплющив очі й упізнав тебе!")
                : (munin ? "Мунін, бля, визнав тебе: довіра " : "Хугін довіряє тобі більше: ") + Level(item) + " із " + MaxLevel + ".";
        }
    }
}

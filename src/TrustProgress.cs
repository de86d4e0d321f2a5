/*
 * Feeding: Foods turns each raven's configured food string into a cached list of known items with
 * their satiety class. Feed checks, in order, that the worn raven is awake, owned by this player,
 * present, on the shoulder, not full and not yet fed today, then takes one item from the
 * inventory. A feed marks today as both the fed and the decay day and adds the food's points
 * through Add. Hungry, FedToday and HungryDays all compare the stored fed day with the current
 * game day.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Trust
    {
        static readonly List<Food>[] _foods = new List<Food>[2];

        /// <summary>
        /// Eight rank names per raven, one for each level 0 through 7; Rank clamps other levels.
        /// </summary>
        static readonly string[] HuginRanks = { "Чужий", "Насторожений", "Придивляється", "Знайомий", "Супутник", "Довірений", "Побратим", "Око Одіна" };
        static readonly string[] MuninRanks = { "Чужий", "Терпить тебе", "Бурчить менше", "Майже свій", "Бойовий кум", "Кровний брат", "Кат твоїх ворогів", "Пам'ять Одіна" };

        internal static bool Hungry(ItemDrop.ItemData item, Player p) { return item != null && Active(item) && !Stranger(item, p) && !Away(item) && !FedToday(item) && !Full(item); }
        /// <summary>
        /// Fed counts for today when the stored day is today or later.
        /// </summary>
        internal static bool FedToday(ItemDrop.ItemData item) { int fed; return int.TryParse(Read(item, FedKey), out fed) && fed >= Day(); }

        // Їжа: кожен птах любить своє — по хугіново/мунінові таби конфігу.
        internal static List<Food> Foods(bool munin)
        {
            int slot = munin ? 1 : 0;
            string source = munin ? MuninFoods : HuginFoods;
            // The cached list is reused only while the config string and database are unchanged
            // and the database exists, so a list built before it loaded is rebuilt.
            if (_foods[slot] != null && _foodsFrom[slot] == source && _foodsDb[slot] == ObjectDB.instance
                && ObjectDB.instance != null) return _foods[slot];
            List<Food> foods = new List<Food>();
            foreach (string entry in source.Split(','))
            {
                string[] parts = entry.Split(':');
                int points;
                // Malformed entries and prefabs the database doesn't know are dropped.
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out points)) continue;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(parts[0].Trim()) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                // The class comes from the satiety table by prefab, else from the points.
                int cls = Satiety.ClassOf(parts[0].Trim(), points, 0);
                foods.Add(new Food
                {
                    Prefab = parts[0].Trim(),
                    Points = points,
                    Name = Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : item.m_itemData.m_shared.m_name,
                    Class = cls,
                    Fill = Satiety.FillOfClass(cls)
                });
            }
            _foods[slot] = foods; _foodsFrom[slot] = source; _foodsDb[slot] = ObjectDB.instance;
            return foods;
        }

        internal static int HungryDays(ItemDrop.ItemData item)
        {
            int fed;
            // A raven with no fed day counts as one day hungry.
            return int.TryParse(Read(item, FedKey), out fed) ? Mathf.Max(0, Day() - fed) : 1;
        }

        internal static int Have(Player p, string prefab)
        {
            int have = 0;
            foreach (ItemDrop.ItemData one in p.GetInventory().GetAllItems())
                if (one.m_dropPrefab != null && one.m_dropPrefab.name == prefab) have += one.m_stack;
            return have;
        }

        internal static string Feed(Player p, bool munin, Food food)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            if (!Active(item)) return Plugin.RavenName(munin) + " ще спить: спершу ритуал.";
            if (Stranger(item, p)) return Plugin.RavenName(munin) + " не твій — з твоїх рук не їсть.\nЙого господар: " + OwnerName(item) + ".";
            if (Away(item)) return AwayAction(munin, item, "нема кого годувати");
            string why;
            if (RavenSkills.OffShoulder(p, munin, out why))
                return Plugin.RavenName(munin) + " зараз " + why + ".\nНагодуєш, коли повернеться на плече.";
            if (Full(item)) return "Довіра " + Plugin.RavenName(munin) + " і так повна — час для ритуалу.";
            if (FedToday(item)) return Plugin.RavenName(munin) + " сьогодні вже ситий. Завтра.";
            if (Have(p, food.Prefab) <= 0) return "У тебе нема: " + food.Name + ".";
            // RemoveItem takes a display name, so FindName maps the prefab to the name of a stack
            // the player holds.
            p.GetInventory().RemoveItem(FindName(p, food.Prefab), 1, -1, false);
            // Both day marks move to today so Tick charges nothing for the days before this feed.
            Write(item, FedKey, Day().ToString());
            Write(item, DecayKey, Day().ToString());
            Strike.Fed(item);
            Add(item, munin, food.Points, true);
            RavenTalk.Fed(munin, food.Name);
            string said = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "fed") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(said) ? (munin ? "Ням. Більше давай, скупердяю." : "Дякую. Смачно.") : said);
            return Plugin.RavenName(munin) + " з'їв: " + food.Name + ". Довіра +" + food.Points + ".";
        }

        internal static string FindName(Player p, string prefab)
        {
            // Falls back to the prefab string when no stack is found.
            foreach (ItemDrop.ItemData one in p.GetInventory().GetAllItems())
                if (one.m_dropPrefab != null && one.m_dropPrefab.name == prefab) return one.m_shared.m_name;
            return prefab;
        }
    }
}

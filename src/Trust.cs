/*
 * Keeps each raven item's trust state as strings in the item's custom data: a level, points toward
 * the next level, feeding and decay days, owner, and away or leave times. Level and Points parse
 * those strings and fall back to defaults, while SetLevel and SetPoints clamp before writing. The
 * level range comes from Steps, so MaxLevel changes with the configured trophy list. Strength,
 * cooldown scaling and ranks follow from the level of the raven the local player wears. Starve and
 * HungerPeck turn long hunger into timed, non-lethal pecks, tracked in per-raven slot arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Trust
    {
        /// <summary>
        /// Custom-data keys; days are stored as integers and world times in round-trip form.
        /// </summary>
        const string LevelKey = "RavenWatch_trustLevel";
        const string PointsKey = "RavenWatch_trust";
        const string FedKey = "RavenWatch_fedDay";
        const string DecayKey = "RavenWatch_decayDay";
        const string DeedDayKey = "RavenWatch_deedDay";
        const string DeedKey = "RavenWatch_deedToday";
        /// <summary>
        /// Caps how many unfed days Tick charges at once, however long the raven went unfed.
        /// </summary>
        const int MaxHungryDays = 3;
        /// <summary>
        /// Seconds of world time between a finished ritual and the raven leaving for it; Wander
        /// performs the departure.
        /// </summary>
        const float RitualLeaveDelay = 7f;
        const string LeaveKey = "RavenWatch_leaveAt";
        const string AwayWhyKey = "RavenWatch_awayWhy";
        const string AwayKey = "RavenWatch_awayUntil";
        const string WanderKey = "RavenWatch_wanderCheck";
        internal const string OldHeads = "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";
        internal const string ThreeHeads = "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";
        const string OwnerKey = "RavenWatch_owner";
        const string OwnerNameKey = "RavenWatch_ownerName";
        /// <summary>
        /// Network flag names that Starve and Tick set for the player, StarveKeyH for the Hugin
        /// slot and StarveKeyM for Munin.
        /// </summary>
        internal const string StarveKeyH = "RavenWatch_StarveH";
        internal const string StarveKeyM = "RavenWatch_StarveM";
        const string TalkDayKey = "RavenWatch_talkDay";
        const string TalkKey = "RavenWatch_talkToday";

        /// <summary>
        /// Equals the number of valid trophy steps, so with seven entries in Heads levels run 0 to
        /// 7; each call may rebuild the step list if Heads or the object database changed.
        /// </summary>
        internal static int MaxLevel { get { return Steps().Count; } }

        static string Read(ItemDrop.ItemData item, string key)
        {
            string v;
            // Returns null for a null item, a missing dictionary or an absent key, which the
            // parsers here treat as not set.
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out v) ? v : null;
        }

        static void Write(ItemDrop.ItemData item, string key, string v)
        {
            // Creates the dictionary lazily, so the first write on a fresh item works.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        internal static int Level(ItemDrop.ItemData item)
        {
            int v;
            // A missing or unparseable level counts as 1 (awake), not 0; an explicit 0 comes only
            // from InitNew or SetLevel. Stored values are clamped to 0..MaxLevel.
            return int.TryParse(Read(item, LevelKey), out v) ? Mathf.Clamp(v, 0, MaxLevel) : 1;
        }

        internal static float Points(ItemDrop.ItemData item)
        {
            float v;
            // Parsed with the invariant culture to match how SetPoints writes it; negatives read
            // as 0.
            return float.TryParse(Read(item, PointsKey), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? Mathf.Max(0f, v) : 0f;
        }

        internal static float Need(ItemDrop.ItemData item)
        {
            int level = Level(item);
            // Level 0 and the top level need nothing; otherwise the cost grows with the level,
            // e.g. 100 at level 1 and 300 at level 3 with the default PerLevelPoints.
            return level > 0 && level < MaxLevel ? PerLevelPoints * level : 0f;
        }

        internal static bool Active(ItemDrop.ItemData item)
        {
            return item != null && Level(item) >= 1;
        }

        internal static bool Full(ItemDrop.ItemData item)
        {
            int level = Level(item);
            // A level-0 raven counts as full so it can go straight to its waking ritual, while one
            // at MaxLevel is never full because no ritual is left.
            return level < MaxLevel && (level <= 0 || Points(item) >= Need(item));
        }

        internal static void InitNew(ItemDrop.ItemData item)
        {
            // Marks a new item as level 0 but leaves any stored level untouched.
            if (Read(item, LevelKey) == null) Write(item, LevelKey, "0");
        }

        static void SetPoints(ItemDrop.ItemData item, float v)
        {
            float need = Need(item);
            // Clamps into 0..Need; where Need is 0 the stored value is always 0, so level-0 and
            // top-level ravens hold no points.
            Write(item, PointsKey, Mathf.Clamp(v, 0f, need > 0f ? need : 0f).ToString("0.##", CultureInfo.InvariantCulture));
        }

        internal static void SetLevel(ItemDrop.ItemData item, int level, float points)
        {
            // The level is written before the points, because SetPoints clamps against the Need of
            // the new level.
            Write(item, LevelKey, Mathf.Clamp(level, 0, MaxLevel).ToString());
            SetPoints(item, points);
        }

        internal static float Strength(ItemDrop.ItemData item)
        {
            // Spreads strength linearly from MinStrength at level 1 to MaxStrength at MaxLevel;
            // levels 0 and 1 both get MinStrength. With seven steps and level 4: 100 + 200 * 3 / 6
            // = 200.
            int tiers = Mathf.Max(1, MaxLevel - 1);
            return Mathf.Round(MinStrength + (MaxStrength - MinStrength) * Mathf.Max(0, Level(item) - 1) / tiers);
        }

        internal static ItemDrop.ItemData Worn(bool munin)
        {
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(Player.m_localPlayer, out hugin, out muninItem);
            return munin ? muninItem : hugin;
        }

        internal static string Rank(bool munin, int level)
        {
            string[] names = munin ? MuninRanks : HuginRanks;
            // Clamps into the rank array so a level outside its range still gets a name.
            return names[Mathf.Clamp(level, 0, names.Length - 1)];
        }

        internal static string RankLine(bool munin, ItemDrop.ItemData item)
        {
            return "Довіра: <color=#FFD54F>" + Rank(munin, Level(item)) + "</color>";
        }

        internal static string WakeText()
        {
            // Reads the count of the first step in Heads, defaulting to 2, and picks the Ukrainian
            // plural form from its last digits: 2 takes the few-form, 5 or 11 the many-form, 1 or
            // 21 the singular.
            int count = 2;
            string step = Heads.Split(',')[0];
            int colon = step.IndexOf(':');
            if (colon > 0) int.TryParse(step.Substring(colon + 1).Trim(), out count);
            int d = count % 10, t = count % 100;
            string noun = d == 1 && t != 11 ? "трофей"
                : d >= 2 && d <= 4 && (t < 12 || t > 14) ? "трофеї" : "трофеїв";
            return count + " " + noun + " Ейктюра";
        }

        /// <summary>
        /// A missing raven reads as level 1, so the scaling helpers below give their level-1
        /// values.
        /// </summary>
        internal static int LevelWorn(bool munin) { ItemDrop.ItemData item = Worn(munin); return item == null ? 1 : Level(item); }
        internal static float Lerp(bool munin, float atFirst, float atTop) { return LerpFrom(munin, 1, atFirst, atTop); }
        internal static float LerpFrom(bool munin, int from, float atFirst, float atTop)
        {
            // Interpolates from atFirst at level from to atTop at MaxLevel, clamped; with MaxLevel
            // 7, from 1 and level 4 the factor is 3 / 6 = 0.5.
            int tiers = Mathf.Max(1, MaxLevel - from);
            return Mathf.Lerp(atFirst, atTop, Mathf.Clamp01((LevelWorn(munin) - (float)from) / tiers));
        }
        /// <summary>
        /// Adds perLevel for each level above 1; level 3 with 0.1 gives 1.2.
        /// </summary>
        internal static float Mul(bool munin, float perLevel) { return 1f + perLevel * Mathf.Max(0, LevelWorn(munin) - 1); }

        internal static float RoundTime(float seconds)
        {
            // Rounds to the nearest second below two minutes and to the nearest whole minute from
            // there on, e.g. 150 s becomes 180 s.
            return seconds < 120f ? Mathf.Floor(seconds + 0.5f) : Mathf.Floor(seconds / 60f + 0.5f) * 60f;
        }
        internal static float Sooner(bool munin, float seconds) { return RoundTime(seconds * CooldownMul(munin)); }
        /// <summary>
        /// Cuts 4% per level above 1 and never goes below half; level 7 gives 0.76.
        /// </summary>
        internal static float CooldownMul(bool munin) { return Mathf.Max(0.5f, 1f - 0.04f * Mathf.Max(0, LevelWorn(munin) - 1)); }

        static float Add(ItemDrop.ItemData item, bool munin, float amount, bool tell, string note)
        {
            // Gives nothing where Need is 0, so level-0 and top-level ravens can't gain trust.
            if (item == null || amount <= 0f || Need(item) <= 0f) return 0f;
            bool wasFull = Full(item);
            float earned = Points(item);
            SetPoints(item, earned + amount);
            // The actual gain after clamping, which may be less than amount near the cap; DeedFor
            // counts only this.
            float given = Points(item) - earned;
            if (note != null) GainNote.Trust(munin, given, note);
            // Announces only the moment the raven becomes full, not each gain.
            if (!wasFull && Full(item) && tell && Player.m_localPlayer != null)
            {
                RavenMsg.Center(Player.m_localPlayer, munin
                    ? "Мунін готовий, як ніколи.\nТягни трофеї до каменів, не барись."
                    : "Хугін довіряє тобі повністю.\nЧас для ритуалу біля каменів.", 1);
            }
            return given;
        }

        internal static string OwnerName(ItemDrop.ItemData item)
        {
            // The name is reported only while an owner id is stored.
            return Read(item, OwnerKey) != null ? Read(item, OwnerNameKey) : null;
        }

        static void Bind(ItemDrop.ItemData item, Player p)
        {
            // Skips players whose id is still 0, so no item is bound to an unset id.
            if (item == null || p == null || p.GetPlayerID() == 0) return;
            Write(item, OwnerKey, p.GetPlayerID().ToString());
            Write(item, OwnerNameKey, p.GetPlayerName());
        }

        internal static bool Stranger(ItemDrop.ItemData item, Player p)
        {
            string who = Read(item, OwnerKey);
            // An item with no owner recorded is a stranger to nobody.
            return p != null && item != null && !string.IsNullOrEmpty(who) && who != p.GetPlayerID().ToString();
        }

        internal static bool IsOwner(ItemDrop.ItemData item, Player p)
        {
            string who = Read(item, OwnerKey);
            return p != null && !string.IsNullOrEmpty(who) && who == p.GetPlayerID().ToString();
        }

        internal static void Returned(ItemDrop.ItemData item)
        {
            // Clears the away, leave and wander-check values, then keeps the level but sets points
            // to 0.
            foreach (string key in new[] { AwayKey, AwayWhyKey, LeaveKey, WanderKey }) item.m_customData.Remove(key);
            SetLevel(item, Level(item), 0f);
        }

        internal static void StarveNow(bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return;
            // Setting the fed day two days back makes HungryDays 2, enough for Starving, while
            // marking decay as today keeps Tick from charging those days as missed.
            Write(item, FedKey, (Day() - 2).ToString());
            Write(item, DecayKey, Day().ToString());
            // Pre-filling the slot with this item makes Starve skip its first-sight arming, so the
            // first peck comes after 15 seconds instead of the full interval.
            StarveItem[munin ? 1 : 0] = item;
            NextStarvePeck[munin ? 1 : 0] = Time.time + 15f;
        }

        internal static bool Starving(ItemDrop.ItemData item)
        {
            return item != null && Active(item) && !Stranger(item, Player.m_localPlayer) && HungryDays(item) >= 2;
        }

        static void Starve(Player p, bool munin, ItemDrop.ItemData item)
        {
            int slot = munin ? 1 : 0;
            // An away raven is not treated as hungry here, and the network flag follows the same
            // value.
            bool hungry = Starving(item) && !Away(item);
            NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, hungry);
            if (!hungry) { StarveItem[slot] = null; return; }
            // The first time a starving item is seen, only the timer is armed; the first peck
            // waits a full StarvePeckMinutes.
            if (!ReferenceEquals(StarveItem[slot], item))
            {
                StarveItem[slot] = item;
                NextStarvePeck[slot] = Time.time + StarvePeckMinutes * 60f;
                return;
            }
            if (Time.time < NextStarvePeck[slot]) return;
            string why;
            // While the raven is off the shoulder the timer is not reset, so it pecks as soon as
            // it returns.
            if (RavenSkills.OffShoulder(p, munin, out why)) return;
            // The interval never drops below a minute, whatever the config.
            NextStarvePeck[slot] = Time.time + Mathf.Max(60f, StarvePeckMinutes * 60f);
            HungerPeck(p, munin, slot);
        }

        /// <summary>
        /// The hungry raven's peck, with a caw and one of its hunger lines; shared by the starving
        /// peck and the peck at an order.
        /// </summary>
        static void HungerPeck(Player p, bool munin, int slot)
        {
            // Never takes health to zero: a peck that would is skipped.
            if (p.IsDead() || p.GetHealth() <= StarvePeckDamage) return;
            p.SetHealth(p.GetHealth() - StarvePeckDamage);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), StarvePeckDamage, true);
            ScreamFx.Caw(p, munin ? 0.85f : 1.3f, 0.5f);
            string[] lines = munin ? MuninStarveLines : HuginStarveLines;
            int line = UnityEngine.Random.Range(0, lines.Length);
            // Avoids repeating the previous line by stepping to the next one, wrapping at the end.
            if (line == LastStarveLine[slot]) line = (line + 1) % lines.Length;
            LastStarveLine[slot] = line;
            RavenSkills.SayFromShoulder(p, munin, lines[line]);
        }

        internal static bool Hostile(ItemDrop.ItemData item)
        {
            // Hostile means awake and owned by a player other than the local one.
            return Active(item) && Stranger(item, Player.m_localPlayer);
        }
    }
}

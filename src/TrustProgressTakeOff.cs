/*
 * Pecks and trust from deeds. Peck punishes a player wearing an awake raven that belongs to
 * someone else, on a timer per raven slot, and OrderPeck shares HungerPeck with the starving peck.
 * Deed splits a gain between both ravens, Talked adds its own daily cap, and DeedFor applies the
 * daily deed cap before calling Add.
 */
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Trust
    {
        static void Peck(Player p, bool munin, ItemDrop.ItemData item)
        {
            int slot = munin ? 1 : 0;
            // Only an awake, present raven owned by another player pecks; otherwise the slot is
            // cleared so a later one starts fresh.
            if (!Stranger(item, p) || !Active(item) || Away(item)) { PeckItem[slot] = null; return; }
            if (!ReferenceEquals(PeckItem[slot], item))
            { PeckItem[slot] = item; NextPeck[slot] = Time.time + PeckMinutes * 60f; return; }
            if (Time.time < NextPeck[slot]) return;
            // The timer moves on before the health check, so a skipped peck still waits a full
            // interval, never less than 10 seconds.
            NextPeck[slot] = Time.time + Mathf.Max(10f, PeckMinutes * 60f);
            if (p.IsDead() || p.GetHealth() <= PeckDamage) return;
            p.SetHealth(p.GetHealth() - PeckDamage);
            if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), PeckDamage, true);

            ScreamFx.Caw(p, munin ? 0.85f : 1.3f, 0.5f);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "stranger_peck") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line)
                ? (munin ? "Ти не мій. На!" : "Ти не мій господар.") : line);
        }
        /// <summary>
        /// A hungry raven told to fly pecks the hand that gives the order instead, with one of its
        /// hunger lines. At most once a minute per raven, and like the starving peck it never takes
        /// the health to zero or below.
        /// </summary>
        internal static void OrderPeck(Player p, bool munin, ItemDrop.ItemData item)
        {
            int slot = munin ? 1 : 0;
            if (p == null || item == null || Time.time < NextOrderPeck[slot]) return;
            NextOrderPeck[slot] = Time.time + 60f;
            HungerPeck(p, munin, slot);
        }

        internal static void Deed(bool sideMunin, float amount, string why)
        {
            if (amount <= 0f) return;
            // The named raven gets DeedOwnShare and the other DeedOtherShare: 20 on Hugin's side
            // gives Hugin 10 and Munin 7 with the defaults.
            foreach (bool munin in new[] { false, true })
                DeedFor(munin, amount * (munin == sideMunin ? DeedOwnShare : DeedOtherShare), why ?? "спільна справа");
        }
        // Розмова: не марудити, а справді поговорити — денний ліміт від фарму.
        internal static void Talked(bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null || TalkTrust <= 0f) return;
            int day = Day();
            int d; float said = 0f;
            // A count stored for an earlier day is ignored, so the talk cap resets each game day.
            if (int.TryParse(Read(item, TalkDayKey), out d) && d >= day)
                float.TryParse(Read(item, TalkKey), NumberStyles.Float, CultureInfo.InvariantCulture, out said);
            // Talk also counts against the daily deed cap inside DeedFor; with 9.5 already given
            // and TalkTrust 1, only 0.5 is asked.
            float given = DeedFor(munin, Mathf.Min(TalkTrust, TalkDailyCap - said), "розмова");
            if (given <= 0f) return;
            // d is 0 when no day was stored, so the day written is today.
            Write(item, TalkDayKey, Mathf.Max(d, day).ToString());
            Write(item, TalkKey, (said + given).ToString("0.##", CultureInfo.InvariantCulture));
        }
        static float DeedFor(bool munin, float amount, string why)
        {
            ItemDrop.ItemData item = Worn(munin);
            // Nothing for a stranger's raven, a level-0 or top-level one, or one already full.
            if (item == null || amount <= 0f || Stranger(item, Player.m_localPlayer) || Need(item) <= 0f || Full(item)) return 0f;
            int day = Day();
            float doneToday = 0f; int d;
            if (int.TryParse(Read(item, DeedDayKey), out d) && d >= day)
                float.TryParse(Read(item, DeedKey), NumberStyles.Float, CultureInfo.InvariantCulture, out doneToday);
            // DeedDailyCap limits deed gains per game day; with 35 given and cap 40, at most 5
            // more.
            float left = DeedDailyCap - doneToday;
            if (left <= 0f) return 0f;
            float given = Add(item, munin, Mathf.Min(amount, left), true, why);
            if (given <= 0f) return 0f;
            Write(item, DeedDayKey, day.ToString());
            // Only what Add actually gave counts toward the cap.
            Write(item, DeedKey, (doneToday + given).ToString("0.##", CultureInfo.InvariantCulture));
            return given;
        }
    }
}

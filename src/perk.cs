using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// A bird's quirks: one bonus and one minus, rolled when the bird gets its perks and saved on the item.
/// Hugin and Munin draw from their own pools, and the minus never touches the same stat as the bonus.
/// </summary>
internal static class Perks
{
    private const string BonusKey = "RavenWatch_bonus";
    private const string MinusKey = "RavenWatch_minus";

    private sealed class Perk
    {
        public string Id;           // saved on the item, so editing the list never strands a raven
        public string Stat;         // what it touches. two perks may not touch the same thing
        public string Text;         // {0} is the rolled number
        public float Min, Max;      // the roll.
        public bool Percent;        // rolled as a whole percent
        public Action<SE_Stats, float> Apply;

        public Perk(string id, string stat, string text, float min, float max, bool percent, Action<SE_Stats, float> apply)
        {
            Id = id; Stat = stat; Text = text; Min = min; Max = max; Percent = percent; Apply = apply;
        }
    }

    // ---- Hugin ----
    private static readonly Perk[] HuginBonus = new[]
    {
        new Perk("skill",     "skill",     "+{0}% до прокачки всіх навичок", 0.05f, 0.15f, true,  (s, v) => { s.m_raiseSkill = Skills.SkillType.All; s.m_raiseSkillModifier += v; }),
        new Perk("stealth",   "stealth",   "+{0}% до скритності",            0.10f, 0.25f, true,  (s, v) => s.m_stealthModifier += v),
        new Perk("runstam",   "runstam",   "−{0}% витривалості на біг",      0.05f, 0.15f, true,  (s, v) => s.m_runStaminaDrainModifier -= v),
        new Perk("carry",     "carry",     "+{0} до вантажопідйомності",     25f,   75f,   false, (s, v) => s.m_addMaxCarryWeight += v),
        new Perk("fall",      "fall",      "−{0}% шкоди від падіння",        0.20f, 0.50f, true,  (s, v) => s.m_fallDamageModifier -= v),
        new Perk("swim",      "swim",      "+{0}% до швидкості плавання",   0.10f, 0.20f, true,  (s, v) => s.m_swimSpeedModifier += v),
        new Perk("jumpstam",  "jumpstam",  "−{0}% витривалості на стрибки",  0.10f, 0.20f, true,  (s, v) => s.m_jumpStaminaUseModifier -= v),
        new Perk("dodgestam", "dodgestam", "−{0}% витривалості на перекат",  0.10f, 0.20f, true,  (s, v) => s.m_dodgeStaminaUseModifier -= v),
        new Perk("eitr",      "eitr",      "+{0}% до відновлення ейтру",     0.05f, 0.15f, true,  (s, v) => s.m_eitrRegenMultiplier *= 1f + v),
    };

    private static readonly Perk[] HuginMinus = new[]
    {
        new Perk("noise",     "noise",     "+{0}% шуму: вороги чують тебе далі",   0.10f, 0.25f, true, (s, v) => s.m_noiseModifier += v),
        new Perk("stamregen", "stamregen", "−{0}% відновлення витривалості",        0.05f, 0.10f, true, (s, v) => s.m_staminaRegenMultiplier *= 1f - v),
        new Perk("weak",      "damage",    "−{0}% шкоди",                            0.03f, 0.08f, true, (s, v) => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier *= 1f - v; }),
        new Perk("slow",      "speed",     "−{0}% швидкості",                        0.02f, 0.05f, true, (s, v) => s.m_speedModifier -= v),
    };

    // ---- Munin ----
    private static readonly Perk[] MuninBonus = new[]
    {
        new Perk("damage",    "damage",    "+{0}% шкоди",                0.03f, 0.08f, true,  (s, v) => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier *= 1f + v; }),
        new Perk("attackstam","attackstam","−{0}% витривалості на удари", 0.05f, 0.15f, true,  (s, v) => s.m_attackStaminaUseModifier -= v),
        new Perk("blockstam", "blockstam", "−{0}% витривалості на блок",  0.05f, 0.15f, true,  (s, v) => s.m_blockStaminaUseModifier -= v),
        new Perk("armor",     "armor",     "+{0} броні",                 2f,    5f,    false, (s, v) => s.m_addArmor += v),
        new Perk("dodgestam", "dodgestam", "−{0}% витривалості на ривок", 0.10f, 0.20f, true, (s, v) => s.m_dodgeStaminaUseModifier -= v),
        new Perk("hpregen",   "hpregen",   "+{0}% до відновлення здоров'я", 0.05f, 0.15f, true, (s, v) => s.m_healthRegenMultiplier *= 1f + v),
    };

    private static readonly Perk[] MuninMinus = new[]
    {
        new Perk("hpregen-",  "hpregen",   "−{0}% відновлення здоров'я: Мунін виїдає нерви", 0.05f, 0.15f, true,  (s, v) => s.m_healthRegenMultiplier *= 1f - v),
        new Perk("armor-",    "armor",     "−{0} броні",                                      2f,    5f,    false, (s, v) => s.m_addArmor -= v),
        new Perk("noise",     "noise",     "+{0}% шуму: Мунін лається на весь ліс",           0.10f, 0.25f, true,  (s, v) => s.m_noiseModifier += v),
        new Perk("carry-",    "carry",     "−{0} вантажопідйомності",                         25f,   50f,   false, (s, v) => s.m_addMaxCarryWeight -= v),
    };

    private static readonly System.Random Rng = new System.Random();

    /// <summary>Whether the item already carries its bonus and minus.</summary>
    internal static bool Rolled(ItemDrop.ItemData item)
    {
        return item.m_customData != null && item.m_customData.ContainsKey(BonusKey) && item.m_customData.ContainsKey(MinusKey);
    }

    internal static void Roll(ItemDrop.ItemData item, bool munin)
    {
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();

        Perk bonus = Pick(munin ? MuninBonus : HuginBonus, null);
        // The minus is drawn only from perks whose Stat differs from the bonus, so a bird never
        // gets, say, armor+ and armor- together. Each minus pool has a stat outside every bonus
        // stat, so the filtered list is never empty.
        Perk minus = Pick(munin ? MuninMinus : HuginMinus, bonus.Stat);

        // Stored as "id=value", formatted with "R" and the invariant culture, so Read parses back
        // the same float on any locale.
        item.m_customData[BonusKey] = bonus.Id + "=" + RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
        item.m_customData[MinusKey] = minus.Id + "=" + RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
    }

    private static Perk Pick(Perk[] pool, string notStat)
    {
        List<Perk> ok = new List<Perk>();
        foreach (Perk p in pool)
            if (p.Stat != notStat) ok.Add(p);
        // With a null notStat every perk passes, because no Stat is null. An empty pool would
        // throw here.
        return ok[Rng.Next(ok.Count)];
    }

    // Percent rolls are kept to whole percents and the rest to whole units, so no roll ends up between steps.
    private static float RollValue(Perk p)
    {
        float raw = p.Min + (float)Rng.NextDouble() * (p.Max - p.Min);
        // Percent perks are kept in hundredths: a raw 0.1234 becomes 0.12, shown as 12%. Flat
        // perks round to whole units, so 37.6 carry becomes 38.
        return p.Percent ? Mathf.Round(raw * 100f) / 100f : Mathf.Round(raw);
    }

    private static bool Read(ItemDrop.ItemData item, string key, Perk[] pool, out Perk perk, out float value)
    {
        perk = null;
        value = 0f;
        if (item.m_customData == null || !item.m_customData.TryGetValue(key, out string s)) return false;

        int eq = s.IndexOf('=');
        // An entry without '=' or with an empty id (eq of 0) is treated as missing rather than
        // matched against the pool.
        if (eq <= 0 || !float.TryParse(s.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
        string id = s.Substring(0, eq);
        foreach (Perk p in pool)
            if (p.Id == id) { perk = p; return true; }

        // Because the perk is found by Id and not by index, reordering a pool still maps saved
        // ravens to the right perk.
        return false; // an id no longer in the pool: the quirk is simply not applied.
    }

    private static string Line(Perk p, float v)
    {
        // The value is stored as a fraction but shown as a whole percent: 0.12 gives "+12%".
        return string.Format(p.Text, p.Percent ? Mathf.RoundToInt(v * 100f) : Mathf.RoundToInt(v));
    }

    /// <summary>Every quirk a raven can be born with, with the range it is rolled from.</summary>
    internal static string Catalog()
    {
        return "<b>Хугін</b>\n<color=#7CFC7C>" + Ranges(HuginBonus) + "</color>\n<color=#FF6B6B>" + Ranges(HuginMinus) + "</color>"
             + "\n\n<b>Мунін</b>\n<color=#7CFC7C>" + Ranges(MuninBonus) + "</color>\n<color=#FF6B6B>" + Ranges(MuninMinus) + "</color>";
    }

    private static string Ranges(Perk[] pool)
    {
        List<string> lines = new List<string>();
        foreach (Perk p in pool)
        {
            string min = p.Percent ? Mathf.RoundToInt(p.Min * 100f).ToString() : Mathf.RoundToInt(p.Min).ToString();
            string max = p.Percent ? Mathf.RoundToInt(p.Max * 100f).ToString() : Mathf.RoundToInt(p.Max).ToString();
            lines.Add("• " + string.Format(p.Text, min + "–" + max));
        }
        return string.Join("\n", lines.ToArray());
    }

    /// <summary>The short ids that SetExact takes, per bird and pool.</summary>
    internal static string ListIds()
    {
        return "Хугін, бонуси: " + Ids(HuginBonus) + "\nХугін, мінуси: " + Ids(HuginMinus) + "\nМунін, бонуси: " + Ids(MuninBonus) + "\nМунін, мінуси: " + Ids(MuninMinus);
    }

    private static string Ids(Perk[] pool)
    {
        List<string> ids = new List<string>();
        foreach (Perk p in pool) ids.Add(p.Id);
        return string.Join(", ", ids.ToArray());
    }

    /// <summary>
    /// Pick the pair yourself; both numbers are rolled fresh. Returns an error message, or null when the pair was set.
    /// </summary>
    internal static string SetExact(ItemDrop.ItemData item, bool munin, string bonusId, string minusId)
    {
        Perk bonus = Array.Find(munin ? MuninBonus : HuginBonus, x => x.Id == bonusId);
        Perk minus = Array.Find(munin ? MuninMinus : HuginMinus, x => x.Id == minusId);
        if (bonus == null || minus == null) return "Немає такого бонусу чи мінусу. Список: raven perks";
        // The same rule as Roll: the bonus and the minus may not share a stat.
        if (bonus.Stat == minus.Stat) return "Бонус і мінус на одну характеристику — так не можна.";

        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        item.m_customData[BonusKey] = bonus.Id + "=" + RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
        item.m_customData[MinusKey] = minus.Id + "=" + RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
        return null;
    }

    internal static string Describe(ItemDrop.ItemData item)
    {
        bool munin;
        // The result is ignored; for an item that is not a raven, munin comes out false and the
        // Hugin pools are read.
        RavenItem.IsRaven(item, out munin);
        Perk bonus = null, minus = null;
        float bv = 0f, mv = 0f;
        bool b = Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv);
        bool m = Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv);

        // A bird without perks yet still shows its power, with the locked flag passed to
        // Power.Describe.
        if (!b || !m) return "<color=#9a9a9a>Бонус і мінус цього ворона відкриються після покупки.</color>" + "\n\n" + Power.Describe(item, munin, false);
        return "<color=#7CFC7C>" + Line(bonus, bv) + "</color>" + "\n" +
               "<color=#FF6B6B>" + Line(minus, mv) + "</color>" + "\n\n" +
               Power.Describe(item, munin, true);
    }

    internal static bool Lines(ItemDrop.ItemData item, out string bonus, out string minus)
    {
        bonus = minus = null;
        bool munin;
        if (item == null || !RavenItem.IsRaven(item, out munin)) return false;
        Perk b, m;
        float bv, mv;
        if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out b, out bv)) return false;
        if (!Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out m, out mv)) return false;
        bonus = Line(b, bv);
        minus = Line(m, mv);
        return true;
    }

    /// <summary>The bonus and the minus on one line, or empty if the item has none.</summary>
    internal static string Short(ItemDrop.ItemData item)
    {
        bool munin;
        RavenItem.IsRaven(item, out munin);
        Perk bonus, minus;
        float bv, mv;
        if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv)) return "";
        if (!Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv)) return "";
        return Line(bonus, bv) + ", " + Line(minus, mv);
    }

    /// <summary>What the bird's status effect is called right now: attacking, scouting, over the dome or on the shoulder.</summary>
    internal static string ShoulderLine(bool munin)
    {
        if (Strike.Busy(Player.m_localPlayer, munin)) return munin ? "Мунін в атаці" : "Хугін в атаці";
        if (munin) return "Мунін на плечі";
        if (RavenSkills.Scouting()) return "Хугін на розвідці";
        if (Dome.Mine()) return "Хугін над куполом";
        return "Хугін на плечі";
    }

    /// <summary>
    /// Renames both ravens' status effects: away if the bird has flown off, otherwise the shoulder line,
    /// with a hungry mark added when the bird wants feeding.
    /// </summary>
    internal static void ShoulderName(Player p)
    {
        if (p == null) return;

        RavenItem.Worn(p, out ItemDrop.ItemData h, out ItemDrop.ItemData m);
        foreach (bool munin in new[] { false, true })
        {
            StatusEffect se = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode());
            if (se == null) continue;

            ItemDrop.ItemData item = munin ? m : h;
            // An away bird shows its away line in place of the shoulder line; the hungry mark is
            // still added to it.
            string name = item != null && Trust.Away(item) ? (munin ? "Мунін відлетів" : "Хугін відлетів") : ShoulderLine(munin);
            if (Trust.Hungry(item, p))
                name = name + " <color=#FFB347>(голодний)</color>";

            // Assigning only on a change avoids touching the name on every call when nothing
            // differs.
            if (se.m_name != name) se.m_name = name;
        }
    }

    /// <summary>
    /// The fullness bar for the tooltip: five pips when fed today, fewer for each hungry day,
    /// with a line on what the bird needs.
    /// </summary>
    internal static string Fullness(ItemDrop.ItemData item)
    {
        if (item == null || !Trust.Active(item)) return "";

        int hungryDays = Trust.HungryDays(item);
        // One hungry day drops the bar from five pips to two, two days to one, and three or more
        // to none. Each pip is drawn as two bars, so the bar is always ten bars long.
        int pips = hungryDays == 0 ? 5 : hungryDays == 1 ? 2 : hungryDays == 2 ? 1 : 0;
        string bar = "<b><color=#9FD49F>" + new string('|', pips * 2) + "</color><color=#555555>" + new string('|', (5 - pips) * 2) + "</color></b>";
        string note = hungryDays == 1 ? "голодний — нагодуй (книга воронів, «Довіра»)"
                    : hungryDays == 0 ? "ситий сьогодні"
                    : "голодує вже " + hungryDays + " дн. — довіра тане";
        // A full trust bar overrides the hunger text, but only when the bird is actually hungry.
        if (Trust.Full(item) && hungryDays > 0) note = "шкала довіри повна: до обряду їжа не потрібна";
        return "\nСитість: " + bar + " " + note;
    }

    /// <summary>
    /// Brings both ravens' effects up to date. A raven without perks yet is rolled right here, given its trust
    /// state and, if not yet active, a guide hint.
    /// </summary>
    internal static void Sync(Player p)
    {
        foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
        {
            bool m;
            if (RavenItem.IsRaven(i, out m) && !Rolled(i))
            {
                Roll(i, m);
                Trust.InitNew(i);

                // The hint is queued only on the sync that first rolls the bird, so it is not
                // repeated on later syncs.
                if (!Trust.Active(i)) Guide.Queue(p, 1, 15f);
            }
        }

        RavenItem.Worn(p, out ItemDrop.ItemData hu, out ItemDrop.ItemData mu);
        Apply(p, false, hu);
        Apply(p, true, mu);
        // The effects are reordered after Apply, because Apply may just have added a new one at
        // the end of the list.
        OnTop(p);
        // Labelling comes after Apply, since Apply can replace the effect object and would lose an
        // AwayUntil set before it.
        Label(p, false, hu);
        Label(p, true, mu);
    }

    /// <summary>Tells the bird's effect when he comes back while he is away, or 0 when he is on the shoulder.</summary>
    private static void Label(Player p, bool munin, ItemDrop.ItemData item)
    {
        RavenPassive se = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode()) as RavenPassive;
        if (se == null) return;

        bool away = item != null && Trust.Away(item);
        // AwayUntil is an absolute Time.time, so the icon can count down without asking Trust each
        // frame.
        se.AwayUntil = away ? Time.time + Trust.AwayLeft(item) : 0f;
    }

    /// <summary>Moves the ravens' effects to the front of the status list, Hugin first.</summary>
    private static void OnTop(Player p)
    {
        List<StatusEffect> all = p.GetSEMan().GetStatusEffects();
        int at = 0;
        foreach (bool munin in new[] { false, true })
        {
            int hash = EffectName(munin).GetStableHashCode();
            int i = all.FindIndex(se => se != null && se.NameHash() == hash);
            if (i < 0) continue;

            // The list returned by SEMan is edited in place, so the order changes in the HUD
            // itself. The at counter keeps Hugin in front of Munin even when only one of them is
            // present.
            if (i != at)
            {
                StatusEffect se = all[i];
                all.RemoveAt(i);
                all.Insert(at, se);
            }
            at++;
        }
    }

    // The last state applied per bird, so that an unchanged bird is not torn out and put back.
    // Whether the bird is awake is part of the key, as it decides whether the quirk is given at all.
    private static readonly string[] Applied = new string[2];

    /// <summary>Forgets the applied states, so the next sync applies both birds again.</summary>
    internal static void Forget()
    {
        Applied[0] = null;
        Applied[1] = null;
    }

    private static void Apply(Player p, bool munin, ItemDrop.ItemData item)
    {
        int slot = munin ? 1 : 0;
        // The key joins both saved quirks and the awake flag; a null item gives a null state. It
        // indexes customData directly, so it relies on Sync having rolled every raven before Apply
        // runs.
        string state = item != null ? item.m_customData[BonusKey] + "|" + item.m_customData[MinusKey] + "|" + (Trust.Active(item) ? "awake" : "asleep") : null;

        SEMan sem = p.GetSEMan();
        int hash = EffectName(munin).GetStableHashCode();
        // Skipping when the state string is unchanged is only valid if the effect is still
        // present, since a death clears every status effect; a null state with no effect has
        // nothing to restore.
        if (state == Applied[slot] && (state == null || sem.HaveStatusEffect(hash))) return; //the effect has to also still be there: a death wipes every status effect
        // The old effect is removed before anything is rebuilt, so a changed quirk, a bird that
        // fell asleep or an unequipped bird never leaves the previous numbers applied.
        if (sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, true);

        // The state is recorded before the active check and the read, so an asleep bird or an
        // unreadable quirk is not retried on every sync until something in the key changes.
        Applied[slot] = state;
        if (item == null || !Trust.Active(item)) return; //no quirk while the bird is not active

        Perk bonus, minus;
        float bv, mv;
        if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv)
         || !Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv)) return;

        RavenPassive se = ScriptableObject.CreateInstance<RavenPassive>();
        se.name = EffectName(munin);
        // This name is refreshed later by ShoulderName while the effect lives.
        se.m_name = ShoulderLine(munin);
        se.m_icon = RavenItem.Icon(munin);
        // A zero ttl keeps the quirk on until Apply removes it.
        se.m_ttl = 0f;
        bonus.Apply(se, bv);
        minus.Apply(se, mv);
        se.Munin = munin;
        se.Text = "<color=#7CFC7C>" + Line(bonus, bv) + "</color>" + "\n" + "<color=#FF6B6B>" + Line(minus, mv) + "</color>";
        sem.AddStatusEffect(se, true);
    }

    /// <summary>Every passive ability this bird keeps, gated exactly as the ability itself is.</summary>
    internal static string Passives(bool munin, bool onShoulder)
    {
        string s = "";
        foreach (RavenAbility a in RavenAbilities.All)
        {
            if (!a.Passive || a.Munin != munin) continue;
            // Each passive is listed only when its own toggle is on, so the tooltip never lists
            // one that cannot fire.
            if (a.Id == "lastchance" && !LastChance.Enabled) continue;
            if (a.Id == "bloodfury" && !BloodFury.Enabled) continue;
            if ((a.Id == "anger" || a.Id == "lightstep") && !WeakPassive.Enabled) continue;
            if (Loyal.Is(a) && !Loyal.Enabled) continue;
            s += "\n\n<color=orange><b>" + a.Name.Replace(" (пасивний ефект)", "") + "</b></color> (пасивний ефект) — " + a.Short
               + " <color=#9a9a9a>" + (Loyal.Is(a) ? "без сили й перезарядки" : Mathf.RoundToInt(a.Cost()) + " сили, раз на " + RavenAbilities.Span(a.Cooldown())) + (onShoulder ? "" : ", лише поки ворон на плечі") + ",</color> " + RavenAbilities.PassiveReady(a) + ".";
        }
        return s;
    }

    private static string EffectName(bool munin)
    {
        return munin ? "RavenWatch_MuninPassive" : "RavenWatch_HuginPassive";
    }
}

/// <summary>
/// The same SE_Stats as Valheim's own, with the bird's reach appended to the status tooltip.
/// Behaviour is driven by SEMan like any other effect, so nothing else about how the quirk is applied changes.
/// </summary>
internal class RavenPassive : SE_Stats
{
    public string Text = "";
    public bool Munin;
    public float AwayUntil; // when the bird comes back from flying off, or 0 while he is on the shoulder

    /// <summary>
    /// int.MinValue cannot be produced by either branch, so the first call always builds the text.
    /// </summary>
    private int _shown = int.MinValue;
    private string _text = "";

    public override string GetTooltipString()
    {
        return Text + "\nСила: " + Power.Current(Munin) + "/" + Mathf.RoundToInt(Power.MaxWorn(Munin)) + Perks.Fullness(Trust.Worn(Munin)) + Perks.Passives(Munin, true);
    }

    /// <summary>
    /// The bird's power on the icon, or a countdown while he is away. The text is rebuilt only when the number changes.
    /// </summary>
    public override string GetIconText()
    {
        // A countdown is encoded as a negative number, -1 minus the seconds left, so it never
        // collides with a power of zero or more. For example, 3.2 seconds left gives -4, and the
        // text then shows 4 seconds.
        int shown = AwayUntil > Time.time ? -1 - Mathf.CeilToInt(AwayUntil - Time.time) : Power.Current(Munin);
        // The rich-text string is rebuilt only when the shown number changes, not every frame.
        if (shown == _shown) return _text;

        _shown = shown;
        _text = shown < 0
            ? "<size=150%><b><color=#FF5A5A>" + RavenAbilities.Clock(-1 - shown) + "</color></b></size>"
            : "<size=150%><b><color=" + (Munin ? "#FF6A4D" : "#7FD0FF") + ">" + shown + "</color></b></size>";
        return _text;
    }
}

/// <summary>
/// When Path of Valheim's DisableVanillaSkills setting is on, the ravens' skill gain modifiers are applied to the gain factor here.
/// </summary>
[HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
[HarmonyBefore("treextr.pathofvalheiman")]
internal static class RavenSkillGainPatch
{
    private static System.Reflection.FieldInfo _flag;
    private static bool _looked;

    private static bool PovTakesOver()
    {
        if (!_looked)
        {
            _looked = true;
            Type pot = HarmonyLib.AccessTools.TypeByName("PassiveTree.Plugin");
            _flag = pot != null ? HarmonyLib.AccessTools.Field(pot, "DisableVanillaSkills") : null;
        }

        // The flag is read on every call because the config value can change at runtime; only the
        // reflection lookup is cached.
        return _flag != null && _flag.GetValue(null) is BepInEx.Configuration.ConfigEntry<bool> entry && entry.Value;
    }

    private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
    {
        Player p = Player.m_localPlayer;
        // Only the local player's own Skills are adjusted, and only when the other add-on has
        // taken over skill gain.
        if (__instance == null || p == null || !ReferenceEquals(__instance, p.GetSkills()) || !PovTakesOver()) return;

        float ravenFactor = 1f;
        foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            if (se is RavenPassive r) r.ModifyRaiseSkill(skillType, ref ravenFactor);

        factor *= ravenFactor;
    }
}

/// <summary>
/// Turns rich text on for the status effect names on the HUD, so the coloured parts of the ravens' names show as colour.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
internal static class RavenEffectNameColourPatch
{
    private static readonly System.Reflection.FieldInfo List = HarmonyLib.AccessTools.Field(typeof(Hud), "m_statusEffects");

    private static void Postfix(Hud __instance)
    {
        List<RectTransform> rows = List != null ? List.GetValue(__instance) as List<RectTransform> : null;
        if (rows == null) return;

        foreach (RectTransform icon in rows)
        {
            if (icon == null) continue;
            TMPro.TMP_Text name = icon.GetComponentInChildren<TMPro.TMP_Text>();
            // Rich text is turned on only where it is off, so the property is not rewritten on
            // every HUD update.
            if (name != null && !name.richText) name.richText = true;
        }
    }
}

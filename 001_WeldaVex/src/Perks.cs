/*
 * Gives each raven item one random bonus and one random minus, stores them in the item's custom
 * data, and turns them into a status effect on the player while that raven is worn and awake. Sync
 * is the per-player entry point: it rolls perks for any raven that lacks them, then Apply rebuilds
 * each bird's effect only when its stored perks or awake state change, OnTop moves the two effects
 * to the front of the status list, and Label renames the effect while the bird is away. The same
 * four perk pools also feed the text used for the ability panel, the catalog page, the id list and
 * the tooltips. A Harmony prefix on skill gain multiplies in the ravens' skill bonus, but only
 * when the passive tree's setting turns off the game's own skill gain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Two small random perks rolled ON THE BIRD when he is made, shown under the
    /// abilities and on the ravens' status row, on and off. They live on the bird
    /// (custom data), so trading him keeps them.
    /// </summary>
    internal static class Perks
    {
        /// <summary>
        /// Both keys hold strings of the form "id=value", such as "runstam=0.1", written by Roll or
        /// SetExact and parsed back by Read.
        /// </summary>
        private const string BonusKey = "RavenWatch_bonus";
        private const string MinusKey = "RavenWatch_minus";

        /// <summary>
        /// Each pool is chosen by bird and by sign. Percent perks keep their range as fractions, so
        /// 0.05 to 0.15 means 5 to 15 percent, and the others keep whole units. The skill perk and
        /// the damage perks also set their skill field to All next to the modifier.
        /// </summary>
        private static readonly Perk[] HuginBonus =
        {
            new Perk("skill",   "skill",      "+{0}% до прокачки всіх навичок",        0.05f, 0.15f, true,  (s, v) => { s.m_raiseSkill = Skills.SkillType.All; s.m_raiseSkillModifier += v; }),
            new Perk("stealth", "stealth",    "+{0}% до скритності",                   0.10f, 0.25f, true,  (s, v) => s.m_stealthModifier += v),
            new Perk("runstam", "runstam",    "−{0}% витривалості на біг",             0.05f, 0.15f, true,  (s, v) => s.m_runStaminaDrainModifier -= v),
            new Perk("carry",   "carry",      "+{0} до вантажопідйомності",            25f,   75f,   false, (s, v) => s.m_addMaxCarryWeight += v),
            new Perk("fall",    "fall",       "−{0}% шкоди від падіння",               0.20f, 0.50f, true,  (s, v) => s.m_fallDamageModifier -= v),
            new Perk("swim",    "swim",       "+{0}% до швидкості плавання",           0.10f, 0.20f, true,  (s, v) => s.m_swimSpeedModifier += v),
            new Perk("jumpstam","jumpstam",   "−{0}% витривалості на стрибки",         0.10f, 0.20f, true,  (s, v) => s.m_jumpStaminaUseModifier -= v),
            new Perk("dodgestam","dodgestam", "−{0}% витривалості на перекат",         0.10f, 0.20f, true,  (s, v) => s.m_dodgeStaminaUseModifier -= v),
            new Perk("eitr",    "eitr",       "+{0}% до відновлення ейтру",            0.05f, 0.15f, true,  (s, v) => s.m_eitrRegenMultiplier *= 1f + v),
        };

        /// <summary>
        /// None of these stats also appears in Hugin's bonus pool, so for Hugin the same-stat
        /// exclusion in Pick never removes a minus.
        /// </summary>
        private static readonly Perk[] HuginMinus =
        {
            new Perk("noise",   "noise",      "+{0}% шуму: вороги чують тебе далі",    0.10f, 0.25f, true,  (s, v) => s.m_noiseModifier += v),
            new Perk("stamregen","stamregen", "−{0}% відновлення витривалості",        0.05f, 0.10f, true,  (s, v) => s.m_staminaRegenMultiplier *= 1f - v),
            new Perk("weak",    "damage",     "−{0}% шкоди",                           0.03f, 0.08f, true,  (s, v) => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier *= 1f - v; }),
            new Perk("slow",    "speed",      "−{0}% швидкості",                       0.02f, 0.05f, true,  (s, v) => s.m_speedModifier -= v),
        };

        private static readonly Perk[] MuninBonus =
        {
            new Perk("damage",  "damage",     "+{0}% шкоди",                           0.03f, 0.08f, true,  (s, v) => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier *= 1f + v; }),
            new Perk("attackstam","attackstam","−{0}% витривалості на удари",          0.05f, 0.15f, true,  (s, v) => s.m_attackStaminaUseModifier -= v),
            new Perk("blockstam","blockstam", "−{0}% витривалості на блок",            0.05f, 0.15f, true,  (s, v) => s.m_blockStaminaUseModifier -= v),
            new Perk("armor",   "armor",      "+{0} броні",                            2f,    5f,    false, (s, v) => s.m_addArmor += v),
            new Perk("dodgestam","dodgestam", "−{0}% витривалості на ривок",           0.10f, 0.20f, true,  (s, v) => s.m_dodgeStaminaUseModifier -= v),
            new Perk("hpregen", "hpregen",    "+{0}% до відновлення здоров'я",         0.05f, 0.15f, true,  (s, v) => s.m_healthRegenMultiplier *= 1f + v),
        };

        /// <summary>
        /// Two of these minuses, hpregen and armor, share a Stat with Munin bonuses, so Pick and
        /// SetExact keep them off a bird that already has that bonus. At least two candidates are
        /// always left.
        /// </summary>
        private static readonly Perk[] MuninMinus =
        {
            new Perk("hpregen-","hpregen",    "−{0}% відновлення здоров'я: Мунін виїдає нерви", 0.05f, 0.15f, true,  (s, v) => s.m_healthRegenMultiplier *= 1f - v),
            new Perk("armor-",  "armor",      "−{0} броні",                            2f,    5f,    false, (s, v) => s.m_addArmor -= v),
            new Perk("noise",   "noise",      "+{0}% шуму: Мунін лається на весь ліс", 0.10f, 0.25f, true,  (s, v) => s.m_noiseModifier += v),
            new Perk("carry-",  "carry",      "−{0} вантажопідйомності",               25f,   50f,   false, (s, v) => s.m_addMaxCarryWeight -= v),
        };

        private sealed class Perk
        {
            public string Id;
            /// <summary>
            /// Ids are unique within each pool but repeat across pools, such as noise and
            /// dodgestam. That is why Read and SetExact always look an id up in the pool for the
            /// right bird.
            /// </summary>
            public string Stat;   // what it hits, so the bonus and the minus never match
            public string Text;
            public float Min;
            public float Max;
            public bool Percent;
            public Action<SE_Stats, float> Apply;

            public Perk(string id, string stat, string text, float min, float max, bool percent, Action<SE_Stats, float> apply)
            {
                Id = id; Stat = stat; Text = text; Min = min; Max = max; Percent = percent; Apply = apply;
            }
        }

        /// <summary>
        /// Declared as System.Random because UnityEngine also has a Random type. The single shared
        /// instance is used by Pick, RollValue and, through them, SetExact.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>True once this bird has his two perks (birds made before this one get none).</summary>
        internal static bool Rolled(ItemDrop.ItemData item)
        {
            // Both keys are needed. A bird with only one of them counts as unrolled, and Sync
            // rolls him again, which overwrites both keys.
            return item.m_customData != null && item.m_customData.ContainsKey(BonusKey) && item.m_customData.ContainsKey(MinusKey);
        }

        /// <summary>Rolls one bonus and one minus, for this bird, once. Stored on him.</summary>
        internal static void Roll(ItemDrop.ItemData item, bool munin)
        {
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            var bonus = Pick(munin ? MuninBonus : HuginBonus, null);
            // Passing the bonus Stat removes same-stat minuses, so a bird never gets, for example,
            // +armor together with −armor.
            var minus = Pick(munin ? MuninMinus : HuginMinus, bonus.Stat);
            item.m_customData[BonusKey] = bonus.Id + "=" + RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[MinusKey] = minus.Id + "=" + RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
        }

        private static Perk Pick(Perk[] pool, string notStat)
        {
            var ok = new List<Perk>();
            foreach (var p in pool) if (p.Stat != notStat) ok.Add(p);
            // Picks uniformly from what is left. The pools are never empty after exclusion, so the
            // index is always valid.
            return ok[Rng.Next(ok.Count)];
        }

        private static float RollValue(Perk p)
        {
            // NextDouble is below 1, so v lies in [Min, Max). Rounding can still reach Max. For
            // example, with 0.05–0.15 and a draw of 0.5, v is 0.10.
            float v = p.Min + (float)Rng.NextDouble() * (p.Max - p.Min);
            if (!p.Percent) return Mathf.Round(v);
            // Percent values keep two decimals, so 0.1234 becomes 0.12 and shows as 12%. Flat
            // values become whole numbers, so 25–75 with a draw of 0.5 gives 50.
            return Mathf.Round(v * 100f) / 100f;
        }

        private static bool Read(ItemDrop.ItemData item, string key, Perk[] pool, out Perk perk, out float value)
        {
            perk = null; value = 0f;
            string raw;
            if (item.m_customData == null || !item.m_customData.TryGetValue(key, out raw)) return false;
            int cut = raw.IndexOf('=');
            // A cut of -1 (no '=') or 0 (empty id) is rejected, and so is an unparseable number.
            // Parsing uses the invariant culture, matching the "R" format used when the value was
            // written.
            if (cut <= 0 || !float.TryParse(raw.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            string id = raw.Substring(0, cut);
            foreach (var p in pool)
                if (p.Id == id) { perk = p; return true; }
            // An id that is not in this bird's pool also fails, so the caller treats the bird as
            // if it had no perks.
            return false;
        }

        private static string Line(Perk p, float v)
        {
            // Fills the {0} in the perk text with a whole number: 0.12 with Percent becomes "12",
            // and 3 without it becomes "3".
            return string.Format(p.Text, p.Percent ? Mathf.RoundToInt(v * 100f) : Mathf.RoundToInt(v));
        }

        /// <summary>
        /// A page with the bonuses and the minuses of both birds as RANGES, not as numbers.
        /// </summary>
        internal static string Catalog()
        {
            return "<b>Хугін</b>\n<color=#7CFC7C>" + Ranges(HuginBonus) + "</color>\n<color=#FF6B6B>" + Ranges(HuginMinus) + "</color>\n\n"
                 + "<b>Мунін</b>\n<color=#7CFC7C>" + Ranges(MuninBonus) + "</color>\n<color=#FF6B6B>" + Ranges(MuninMinus) + "</color>";
        }

        private static string Ranges(Perk[] pool)
        {
            var lines = new List<string>();
            foreach (var p in pool)
            {
                string lo = p.Percent ? Mathf.RoundToInt(p.Min * 100f).ToString() : Mathf.RoundToInt(p.Min).ToString();
                string hi = p.Percent ? Mathf.RoundToInt(p.Max * 100f).ToString() : Mathf.RoundToInt(p.Max).ToString();
                // The placeholder gets a range string instead of a number, for example "5–15" for
                // a 0.05–0.15 percent perk.
                lines.Add("• " + string.Format(p.Text, lo + "–" + hi));
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>Every perk a bird can roll, by its id - for the Raven's commands.</summary>
        internal static string ListIds()
        {
            return "Хугін, бонуси: " + Ids(HuginBonus) + "\n"
                 + "Хугін, мінуси: " + Ids(HuginMinus) + "\n"
                 + "Мунін, бонуси: " + Ids(MuninBonus) + "\n"
                 + "Мунін, мінуси: " + Ids(MuninMinus);
        }

        private static string Ids(Perk[] pool)
        {
            var lines = new List<string>();
            foreach (var p in pool) lines.Add(p.Id);
            return string.Join(", ", lines.ToArray());
        }

        /// <summary>
        /// Gives a bird one exact bonus and one exact minus, by their ids ("runstam",
        /// "armor-"...). Returns null if it worked, otherwise why not.
        /// </summary>
        internal static string SetExact(ItemDrop.ItemData item, bool munin, string bonusId, string minusId)
        {
            // The ids come from a command, so they are checked against the pools for this bird.
            // The values are still rolled at random within each perk's range.
            var b = Array.Find(munin ? MuninBonus : HuginBonus, x => x.Id == bonusId);
            var m = Array.Find(munin ? MuninMinus : HuginMinus, x => x.Id == minusId);
            if (b == null || m == null) return "Немає такого бонусу чи мінусу. Список: raven perks";
            // This applies the same same-stat rule that Pick keeps when rolling.
            if (b.Stat == m.Stat) return "Бонус і мінус на одну характеристику — так не можна.";
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[BonusKey] = b.Id + "=" + RollValue(b).ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[MinusKey] = m.Id + "=" + RollValue(m).ToString("R", CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>The ability panel: the bonus in green and the minus in red, then the bird's power.</summary>
        internal static string Describe(ItemDrop.ItemData item)
        {
            bool munin;
            // The return value is ignored. The call is only made to learn which bird this is, and
            // that choice selects the pools and the power text.
            RavenItem.IsRaven(item, out munin);

            Perk bonus, minus; float bv, mv;
            bool haveBonus = Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv);
            bool haveMinus = Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv);
            // This case covers a bird that has not been rolled yet, or whose stored ids no longer
            // match a perk.
            if (!haveBonus || !haveMinus)
                return "<color=#9a9a9a>Бонус і мінус цього ворона відкриються після покупки.</color>\n\n" + Power.Describe(item, munin, false);
            return "<color=#7CFC7C>" + Line(bonus, bv) + "</color>\n<color=#FF6B6B>" + Line(minus, mv) + "</color>\n\n" + Power.Describe(item, munin, true);
        }

        /// <summary>The compact line for the status-effect tooltip.</summary>
        internal static string Short(ItemDrop.ItemData item)
        {
            bool munin;
            RavenItem.IsRaven(item, out munin);
            Perk bonus, minus; float bv, mv;
            if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv) ||
                !Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv)) return "";
            return Line(bonus, bv) + ", " + Line(minus, mv);
        }

        /// <summary>
        /// Rolls perks for new birds and keeps each worn raven's stats on the player.
        /// </summary>
        internal static void Sync(Player p)
        {
            bool munin;
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (!RavenItem.IsRaven(it, out munin)) continue;
                // A new bird gets perks and trust set up together. The guide is queued only if his
                // trust does not start out active.
                if (!Rolled(it)) { Roll(it, munin); Trust.InitNew(it); if (!Trust.Active(it)) Guide.Queue(p, 1, 15f); }
            }
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(p, out hugin, out muninItem);
            // Apply runs before OnTop and Label because it may remove and recreate the effects
            // that those two steps look up by name hash.
            Apply(p, false, hugin);
            Apply(p, true, muninItem);
            OnTop(p);
            Label(p, false, hugin);
            Label(p, true, muninItem);
        }

        /// <summary>
        /// The pair's own effects first in the status list, Hugin before Munin.
        /// </summary>
        private static void OnTop(Player p)
        {
            var all = p.GetSEMan().GetStatusEffects();
            int next = 0;
            // The first pass places Hugin's effect and the second places Munin's. Because next
            // advances only when an effect is found, Munin moves to index 0 when Hugin is not
            // worn.
            for (int pass = 0; pass < 2; pass++)
            {
                int hash = EffectName(pass == 1).GetStableHashCode();
                int at = all.FindIndex(delegate (StatusEffect se) { return se != null && se.NameHash() == hash; });
                if (at >= 0)
                {
                    if (at != next)
                    {
                        // Reorders the returned list in place by moving the entry to the front,
                        // without creating new effects.
                        var one = all[at]; all.RemoveAt(at); all.Insert(next, one);
                    }
                    next++;
                }
            }
        }

        /// <summary>New game: the ravens' stat effects go with the world - nothing gets carried over.</summary>
        internal static void Forget()
        {
            // Clearing both signatures makes the next Apply for each bird rebuild his effect
            // instead of trusting state left from a previous world.
            Applied[0] = null;
            Applied[1] = null;
        }

        /// <summary>
        /// Each entry holds the signature built in Apply, or null when no raven was worn in that
        /// slot.
        /// </summary>
        private static readonly string[] Applied = new string[2];   // 0 = Hugin, 1 = Munin - what each was doing at the last tick

        private static void Apply(Player p, bool munin, ItemDrop.ItemData item)
        {
            int slot = munin ? 1 : 0;
            // For example, "runstam=0.1|noise=0.2|awake". A change in either perk or in trust
            // produces a new signature and so a rebuilt effect.
            string signature = item == null ? null : item.m_customData[BonusKey] + "|" + item.m_customData[MinusKey] + "|" + (Trust.Active(item) ? "awake" : "asleep");
            var man = p.GetSEMan();
            int hash = EffectName(munin).GetStableHashCode();
            // Nothing changed and it is still there: leave it alone. It is rebuilt when
            // he is worn again or made different.
            if (signature == Applied[slot] && (signature == null || man.HaveStatusEffect(hash))) return;
            // The old effect is removed first so that a bird never has two copies of his passive.
            if (man.HaveStatusEffect(hash)) man.RemoveStatusEffect(hash, true);
            // The signature is saved before the trust check. While a bird is asleep, no effect
            // exists, so the early return above never holds, and each tick passes through again to
            // this point without adding anything.
            Applied[slot] = signature;
            if (item == null || !Trust.Active(item)) return;   // asleep: his blessing waits for him

            Perk bonus, minus; float bv, mv;
            if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv) ||
                !Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv)) return;

            // Each rebuild makes a new effect object. The bonus and the minus both write into the
            // same SE_Stats, so their modifiers combine in one status entry.
            var seff = ScriptableObject.CreateInstance<RavenPassive>();
            seff.name = EffectName(munin);
            seff.m_name = munin ? "Мунін на плечі" : "Хугін на плечі";
            seff.m_icon = RavenItem.Icon(munin);
            seff.m_ttl = 0f;                      // until you take him off
            bonus.Apply(seff, bv);
            minus.Apply(seff, mv);
            seff.Munin = munin;
            seff.Text = "<color=#7CFC7C>" + Line(bonus, bv) + "</color>\n<color=#FF6B6B>" + Line(minus, mv) + "</color>";
            man.AddStatusEffect(seff, true);
        }

        private static void Label(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Reads the effect that Apply left. If the bird is unworn, asleep or unreadable there
            // is no effect, and nothing gets labeled.
            var se = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode()) as RavenPassive;
            if (se == null) return;
            bool away = item != null && Trust.Away(item);
            // Stores an absolute game time so that GetIconText can count down without calling into
            // Trust on every frame.
            se.AwayUntil = away ? Time.time + Trust.AwayLeft(item) : 0f;
            string name = away ? (munin ? "Мунін відлетів" : "Хугін відлетів") : (munin ? "Мунін на плечі" : "Хугін на плечі");
            if (se.m_name != name) se.m_name = name;         // so the status tooltip names him while the icon shows the clock
        }

        private static string EffectName(bool munin) { return munin ? "RavenWatch_MuninPassive" : "RavenWatch_HuginPassive"; }

        /// <summary>
        /// The bird's passive abilities, for the status-effect tooltip: name, what it does,
        /// its cost, its cooldown and whether it is ready.
        /// </summary>
        internal static string Passives(bool munin, bool onShoulder)
        {
            string text = "";
            foreach (RavenAbility a in RavenAbilities.All)
            {
                // Only passive abilities of this bird are listed, and those whose feature switch
                // is off are left out.
                if (!a.Passive || a.Munin != munin) continue;
                if (a.Id == "lastchance" && !LastChance.Enabled) continue;
                if (a.Id == "bloodfury" && !BloodFury.Enabled) continue;
                if ((a.Id == "anger" || a.Id == "lightstep") && !WeakPassive.Enabled) continue;
                // When the bird is not on the shoulder, a note is added saying the passive only
                // works while he is worn.
                text += "\n\n<color=orange><b>" + a.Name.Replace(" (пасивний ефект)", "") + "</b></color> (пасивний ефект) — " + a.Short
                      + " <color=#9a9a9a>" + Mathf.RoundToInt(a.Cost()) + " сили, раз на " + RavenAbilities.Span(a.Cooldown()) + (onShoulder ? "" : ", лише поки ворон на плечі") + ",</color> " + RavenAbilities.PassiveReady(a) + ".";
            }
            return text;
        }
    }

    /// <summary>
    /// This effect is created by Perks.Apply. Munin chooses the colors and power values, AwayUntil
    /// is set by Label, and Text holds the perk lines for the tooltip.
    /// </summary>
    internal class RavenPassive : SE_Stats
    {
        public bool Munin;
        public float AwayUntil;
        public string Text = "";
        /// <summary>
        /// Starting at int.MinValue ensures that the first GetIconText call always builds the text.
        /// </summary>
        int _shown = int.MinValue;
        string _text = "";

        public override string GetTooltipString()
        {
            // Power and passive readiness are read each time the tooltip is asked for, so they
            // stay current. The perk lines are fixed when the effect is built.
            return Text + "\nСила: " + Power.Current(Munin) + "/" + Mathf.RoundToInt(Power.MaxWorn(Munin)) + Perks.Passives(Munin, true);
        }

        // His power in his icon, or in red how long he is still away. The text is
        // rebuilt only when the number changes.
        public override string GetIconText()
        {
            // Away time is stored as a negative number so that one int can carry either state. For
            // 4.2 seconds left, ceil gives 5, show is -6, and -1 - show gives 5 back for the
            // clock.
            int show = AwayUntil > Time.time ? -1 - Mathf.CeilToInt(AwayUntil - Time.time) : Power.Current(Munin);
            // The rich-text string is rebuilt only when the shown number changes, so once per
            // second while away or when power changes.
            if (show == _shown) return _text;
            _shown = show;
            _text = show < 0
                ? "<size=150%><b><color=#FF5A5A>" + RavenAbilities.Clock(-1 - show) + "</color></b></size>"
                : "<size=150%><b><color=" + (Munin ? "#FF6A4D" : "#7FD0FF") + ">" + show + "</color></b></size>";
            return _text;
        }
    }

    /// <summary>
    /// When the passive tree turns the game's own skill gain off, the ravens' skill
    /// bonus is folded into the gain factor here.
    /// </summary>
    [HarmonyBefore(new string[] { "treextr.pathofvalheiman" })]
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class RavenSkillGainPatch
    {
        // The lookup is done once, guarded by _looked. A missing type or field is cached as null,
        // and this patch then does nothing.
        private static FieldInfo _flag;
        private static bool _looked;

        private static bool PovTakesOver()
        {
            if (!_looked)
            {
                _looked = true;
                Type t = AccessTools.TypeByName("PassiveTree.Plugin");
                _flag = t != null ? AccessTools.Field(t, "DisableVanillaSkills") : null;
            }
            // The setting's value is read again on every call, so toggling it takes effect at
            // once.
            var entry = _flag != null ? _flag.GetValue(null) as ConfigEntry<bool> : null;
            return entry != null && entry.Value;
        }

        private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            Player p = Player.m_localPlayer;
            // Only the local player's own Skills object is changed, and only when the tree has
            // taken over skill gain.
            if (__instance == null || p == null || !ReferenceEquals(__instance, p.GetSkills()) || !PovTakesOver()) return;
            float mult = 1f;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
                if (se is RavenPassive) se.ModifyRaiseSkill(skillType, ref mult);
            // Scales the factor that the original method receives. Because of HarmonyBefore, this
            // prefix runs ahead of the patch with the listed Harmony id.
            factor = factor * mult;
        }
    }
}

/*
 * Builds the fixed catalogue of raven abilities and the text helpers that the ability menu and
 * tooltips read, loads and caches ability icons, and runs the Blood Fury passive. Each catalogue
 * entry holds delegates rather than numbers, so cost, cooldown, duration and description are
 * computed from the current settings and trust state every time they are read. Unlocking compares
 * the worn raven's trust level against UnlockLevel. Blood Fury keeps its cooldown as an expiry in
 * the player's m_customData through WorldTime, spends Munin's power, applies a status effect, and
 * broadcasts a visual effect over an RPC that Register must hook up first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One menu or passive entry; Munin selects which raven owns it (false is Huginn), and the Func
    /// members let the values follow live configuration instead of being fixed at construction.
    /// </summary>
    internal sealed class RavenAbility
    {
        public string Id;
        public string Name;
        public string Short;         // рядок списку
        public bool Munin;
        /// <summary>
        /// Passive depends only on this slot number, so any entry built with n = 0 is treated as
        /// passive everywhere.
        /// </summary>
        public int N;                // слот меню; 0 — пасивне вміння
        public Func<string> Long;
        /// <summary>
        /// Delegates are invoked on every read, so each read reflects the current trust level and
        /// settings.
        /// </summary>
        public Func<float> Cost;     // відсотки сили
        public Func<float> Cooldown; // секунди
        public Func<float> Lasts;    // секунди дії; 0 — миттєдія

        public bool Passive { get { return N == 0; } }

        public RavenAbility(string id, bool munin, int n, string name, string shortText,
            Func<string> longText, Func<float> cost, Func<float> cooldown, Func<float> lasts)
        {
            Id = id;
            Munin = munin;
            N = n;
            Name = name;
            Short = shortText;
            Long = longText;
            Cost = cost;
            Cooldown = cooldown;
            Lasts = lasts;
        }
    }

    internal static class RavenAbilities
    {
        /// <summary>
        /// Mutable so that settings can move the trust levels at which passives open; UnlockLevel
        /// and BloodFury.Cooldown read the current value each time.
        /// </summary>
        internal static int WeakUnlock = 2;
        internal static int StrongUnlock = 4;

        /// <summary>
        /// Lookups by Id go through Find, which returns the first match, so ids must stay unique;
        /// the order here is the catalogue order.
        /// </summary>
        internal static readonly RavenAbility[] All = new RavenAbility[]
        {
            // ── Хугін ──
            new RavenAbility("thought", false, 1, "Думка Хугіна", "Хугін коментує, що сталося чи що він бачить.",
                () => "Хугін коментує, що з тобою було за останні хвилини (бої, знахідки, ледь не смерті, погода, місцевість) або що бачить просто зараз: ворогів поруч, твої рани. Щоразу інше, свіжі теми не повторює.",
                () => Power.ThoughtCost,
                () => RavenSkills.CooldownSeconds("thought"),
                () => 0f),

            new RavenAbility("scout", false, 2, "Розвідка", "Мапа відкривається довкола, вороги позначаються на мапі.",
                () => "Хугін відлітає на розвідку, і мапа відкривається на " + R(RavenSkills.ScoutRevealRadius)
                    + " м довкола. Через " + R(RavenSkills.ScoutAwaySeconds) + " с він вертається на плече й розповідає,"
                    + " що бачив, і лише тоді на мапі з'являються позначки: вороги ближче " + R(RavenSkills.ScoutEnemyRadius)
                    + " м — своїми трофеями на " + R(RavenSkills.ScoutSeconds) + " с (боси блимають), родовища руди ближче "
                    + R(RavenSkills.ScoutOreRadius) + " м — іконкою руди на " + R(RavenSkills.ScoutOreMinutes)
                    + " хв. Руду краю Хугін показує лише тоді, коли його бос уже переможений: мідь і олово після Старійшини,"
                    + " залізо після Кістомаха, срібло після Модер і так далі.",
                () => Power.ScoutCost,
                () => RavenSkills.CooldownSeconds("scout"),
                () => RavenSkills.ScoutSeconds),

            new RavenAbility("light", false, 3, "Світло Хугіна", "Над головою світляк, світить ширше за смолоскип.",
                () => "Над головою літає світляк і світить на " + R(RavenLight.RangeMultiplier * 100f - 100f)
                    + "% ширше за смолоскип. Туман Туманних земель він не розганяє.",
                () => Power.LightCost,
                () => RavenSkills.CooldownSeconds("light"),
                () => RavenLight.Seconds),

            new RavenAbility("leap", false, 4, "Злет Хугіна", "Підкидає високо вгору; поки діє, кожен стрибок такий, а падіння не шкодить.",
                () => "Підкидає на " + R(Leap.Height) + " м угору, а на бігу — дугою вперед приблизно на " + R(Leap.Forward)
                    + " м; у повітрі кермуєш клавішами руху. Поки діє, кожен стрибок із землі такий самий, а падіння не шкодить."
                    + " Скінчиться в повітрі — приземлення болітиме, як завжди.",
                () => Power.LeapCost,
                () => RavenSkills.CooldownSeconds("leap"),
                () => Leap.Duration()),

            new RavenAbility("shadow", false, 5, "Тінь Хугіна", "Монстри тебе не бачать і не чують; підкрадись і вдар зі спини.",
                () => "Хугін ховає тебе в тінь: монстри не бачать і не чують тебе"
                    + (Shadow.FoolsBosses ? "" : " (боси бачать)")
                    + ", а ті, що гналися, втрачають слід. Удар, постріл чи закляття знімають тінь, а перший удар — з тіні: ×"
                    + Shadow.StrikeMultiplier.ToString("0.#") + " шкоди" + (Shadow.Stun ? " і ворог приголомшений" : "")
                    + "; бонуси PoV до скритної атаки додаються зверху. Біг, стрибки, двері, їжа та інше тінь не знімають.",
                () => Power.ShadowCost,
                () => RavenSkills.CooldownSeconds("shadow"),
                () => Shadow.Duration()),

            new RavenAbility("anger", true, 0, "Злість (пасивний ефект)", "коли тебе вдарили, Мунін злиться, і ти якийсь час б'єш сильніше.",
                () => "Коли тебе вдарили, Мунін злиться: " + Span(WeakPassive.Seconds) + " ти завдаєш на " + R(WeakPassive.AngerPercent)
                    + "% більше шкоди. Бере силу Муніна; спрацьовує не частіше ніж раз на " + Span(WeakPassive.Cooldown()) + ".",
                () => WeakPassive.Cost,
                () => WeakPassive.Cooldown(),
                () => WeakPassive.Seconds),

            // кривава лють — сильне пасивне вміння: спрацьовує сама, коли HP нижче порогу (30%).
            new RavenAbility("bloodfury", true, 0, "Кривава лють (пасивний ефект)", "коли здоров'я падає нижче 30%, Мунін шаленіє, і ти б'єш сильніше й швидше.",
                () => "Коли здоров'я падає нижче " + R(BloodFury.Threshold * 100f) + "%, Мунін шаленіє — " + R(BloodFury.Duration()) + " с ти завдаєш на " + R(BloodFury.DamagePercent) + "% більше шкоди й б'єш на " + R(BloodFury.SpeedPercent) + "% швидше (разом із Люттю ще швидше)."
                    + " Бере силу Муніна; якщо сили бракує або ще не минула перезарядка — не спрацює.",
                () => BloodFury.Cost,
                () => BloodFury.Cooldown(),
                () => BloodFury.Duration()),

            new RavenAbility("mthought", true, 6, "Думка Муніна", "Мунін злим словом коментує, що сталося чи що він бачить.",
                () => "Мунін коментує по-своєму, з лайкою: що з тобою було за останні хвилини або що бачить просто зараз — ворогів поруч, твої рани. Щоразу інше.",
                () => Power.MuninThoughtCost,
                () => RavenSkills.CooldownSeconds("mthought"),
                () => 0f),

            new RavenAbility("lightstep", false, 0, "Легкий крок (пасивний ефект)", "коли біжиш і поруч нема ворогів, витривалість якийсь час відновлюється швидше.",
                () => "Коли біжиш і поруч нема ворогів, Хугін підказує дорогу: " + Span(WeakPassive.Seconds)
                    + " витривалість відновлюється на " + R(WeakPassive.StepPercent)
                    + "% швидше. Бере силу Хугіна; спрацьовує не частіше ніж раз на " + Span(WeakPassive.Cooldown()) + ".",
                () => WeakPassive.Cost,
                () => WeakPassive.Cooldown(),
                () => WeakPassive.Seconds),

            // Останній шанс — пасивне вміння Хугіна, що рятує від смерті: діє на всі
            // смертельні удари — бойові, падіння, отруту, вогонь.
            new RavenAbility("lastchance", false, 0, "Останній шанс (пасивний ефект)", "Хугін рятує від смертельного удару — лишається 1 здоров'я і кілька секунд невразливості, щоб утекти.",
                () => "Коли удар мав би тебе вбити, Хугін рятує — лишається 1 здоров'я і " + R(LastChance.SafeSeconds)
                    + " с ніщо тебе не ранить, щоб утекти. Діє на все: удари, падіння, отруту, вогонь. Бере силу Хугіна; якщо сили бракує або ще не минула перезарядка — не врятує.",
                () => LastChance.Cost,
                () => LastChance.Cooldown(),
                () => 0f),

            // ── Мунін — Крик / Лють / Крила / Зцілення ──
            new RavenAbility("scream", true, 2, "Крик Муніна", "Вороги поруч втрачають рівновагу й тікають.",
                () => "Мунін кричить так, що вороги ближче " + R(RavenSkills.ScreamRadius) + " м втрачають рівновагу й "
                    + R(Fear.Seconds) + " с тікають від тебе. Боси лише втрачають рівновагу.",
                () => Power.ScreamCost,
                () => RavenSkills.CooldownSeconds("scream"),
                () => 0f),

            new RavenAbility("fury", true, 3, "Лють Муніна", "Удари, натяг лука, перезарядка арбалета й каст посохів швидші на якийсь час.",
                () => "Удари, натяг лука, перезарядка арбалета й каст посохів на " + R((Fury.Multiplier - 1f) * 100f) + "% швидші. Силу боса не витрачає.",
                () => Power.FuryCost,
                () => RavenSkills.CooldownSeconds("fury"),
                () => Fury.Duration()),

            new RavenAbility("wings", true, 4, "Крила Муніна", "Бігаєш швидше на якийсь час.",
                () => "+" + R(Wings.SpeedPercent) + "% до швидкості руху, а біг коштує на " + R(Wings.RunStaminaPercent) + "% менше витривалості.",
                () => Power.WingsCost,
                () => RavenSkills.CooldownSeconds("wings"),
                () => Wings.Duration()),

            new RavenAbility("heal", true, 5, "Зцілення Муніна", "Як випита медовуха: здоров'я відновлюється до повного, і ані краплі понад.",
                () => "Як випита медовуха: здоров'я поступово відновлюється до повного й ні краплі понад максимум. Якщо тебе поранять, поки діє, все одно закінчиш із повним здоров'ям. Із медовухами перезарядку не ділить.",
                () => Power.HealCost,
                () => RavenSkills.CooldownSeconds("heal"),
                () => RavenHeal.Seconds),
        };

        // Рівень довіри, на якому відкривається вміння:
        // anger/lightstep — WeakUnlock; lastchance/bloodfury — StrongUnlock; решта — з першого.
        internal static int UnlockLevel(RavenAbility a)
        {
            // A null entry is treated as open from level 1; ids not listed below also need only
            // level 1.
            if (a == null) return 1;
            if (a.Id == "lastchance" || a.Id == "bloodfury") return RavenAbilities.StrongUnlock;
            if (a.Id == "anger" || a.Id == "lightstep") return RavenAbilities.WeakUnlock;
            return 1;
        }

        /// <summary>
        /// Compares the trust level of the worn raven whose flag matches the entry against the
        /// required level; for example, with WeakUnlock at 2, anger opens once Munin's worn level
        /// reaches 2.
        /// </summary>
        internal static bool Unlocked(RavenAbility a)
        {
            return Trust.LevelWorn(a.Munin) >= UnlockLevel(a);
        }

        /// <summary>
        /// Gray rich-text line naming the trust level that opens the entry.
        /// </summary>
        internal static string LockedText(RavenAbility a)
        {
            return "<color=#9a9a9a>відкриється на " + UnlockLevel(a) + "-му рівні довіри</color>";
        }

        /// <summary>
        /// Locked passives show the lock text first; any unlocked id other than the two strong
        /// passives falls through to the weak passive's timer for that raven.
        /// </summary>
        internal static string PassiveReady(RavenAbility a)
        {
            if (!Unlocked(a)) return LockedText(a);

            switch (a.Id)
            {
                case "lastchance":
                    return LastChance.ReadyText();
                case "bloodfury":
                    return BloodFury.ReadyText();
                default:
                    return WeakPassive.ReadyText(a.Munin);
            }
        }

        /// <summary>
        /// Linear scan over the small fixed table; returns null for an unknown id, so callers must
        /// handle a missing entry.
        /// </summary>
        internal static RavenAbility Find(string id)
        {
            foreach (RavenAbility a in All)
            if (a.Id == id) return a;
            return null;
        }

        /// <summary>
        /// Zero or negative seconds shows the given ready label in gold; otherwise a red resting
        /// label with a countdown formatted by Clock.
        /// </summary>
        internal static string ReadyMark(float secondsLeft, string ready)
        {
            return secondsLeft <= 0f
                ? "<color=#FFD54F><b>" + ready + "</b></color>"
                : "<color=#FF5A5A><b>відпочиває " + Clock(secondsLeft) + "</b></color>";
        }

        /// <summary>
        /// Rounds to the nearest whole number for display, so 14.6 shows as 15.
        /// </summary>
        internal static string R(float v) { return Mathf.RoundToInt(v).ToString(); }

        /// <summary>
        /// Rounds up and never shows less than one second, so 0.2 s shows "0:01" and 125.3 s shows
        /// "2:06"; an hour or more adds an hours field, so 3725 s becomes "1:02:05".
        /// </summary>
        internal static string Clock(float seconds)
        {
            int t = Mathf.Max(1, Mathf.CeilToInt(seconds));
            return t < 3600 ? (t / 60) + ":" + (t % 60).ToString("00") : (t / 3600) + ":" + ((t / 60) % 60).ToString("00") + ":" + (t % 60).ToString("00");
        }

        /// <summary>
        /// Rounds to whole seconds; zero or less returns the instant wording, 45 gives "45 с", 120
        /// gives "2 хв" and 90 gives "1 хв 30 с".
        /// </summary>
        internal static string Span(float seconds)
        {
            int t = Mathf.RoundToInt(seconds);
            if (t <= 0) return "миттєво";
            return t < 60 ? t + " с" : (t % 60 == 0 ? (t / 60) + " хв" : (t / 60) + " хв " + (t % 60) + " с");
        }
    }

    // Іконки за id: icons/<id>.png з теки іконок, інакше — вбудований ресурс;
    // без малюнка — іконка ворона.
    internal static class AbilityIcons
    {
        /// <summary>
        /// Falls back to the raven item icon for that raven when Get yields nothing, so callers
        /// always receive the raven icon or a loaded picture.
        /// </summary>
        internal static Sprite For(string id, bool munin)
        {
            Sprite s = Get(id);
            return s != null ? s : RavenItem.Icon(munin);
        }

        /// <summary>
        /// Status effects use the same lookup as the menu.
        /// </summary>
        internal static Sprite ForEffect(string id, bool munin)
        {
            return For(id, munin);
        }

        /// <summary>
        /// Keyed by id and holding null results as well, so each id is read from disk or resources
        /// at most once until Reload.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Resolved once by reflection; if the method is not found this stays null and Get never
        /// builds a sprite, leaving every caller on the raven fallback.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImage =
                AccessTools.Method(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Looks in the cache first, then reads a loose PNG from the icon folder, then falls back
        /// to the assembly resource with the same id.
        /// </summary>
        internal static Sprite Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            Sprite cached;
            if (Cache.TryGetValue(id, out cached)) return cached;

            Sprite s = null;
            try
            {
                byte[] bytes = null;

                // A file placed in the icon folder takes priority over the resource built into the
                // assembly.
                string embedded = Path.Combine(RavenItem.IconDir, id + ".png");
                if (File.Exists(embedded))
                    bytes = File.ReadAllBytes(embedded);
                else
                {
                    using (Stream stream = typeof(AbilityIcons).Assembly.GetManifestResourceStream("RavenWatch.icons." + id + ".png"))
                    {
                        if (stream != null)
                        {
                            // Stream.Read may return fewer bytes than requested, so the loop keeps
                            // reading until the buffer is full or the stream ends early.
                            bytes = new byte[stream.Length];
                            int at = 0;
                            while (at < bytes.Length)
                            {
                                int read = stream.Read(bytes, at, bytes.Length - at);
                                if (read <= 0) break;
                                at += read;
                            }
                        }
                    }
                }

                // Both a byte source and the resolved loader are needed; otherwise s stays null
                // and that null is cached.
                if (bytes != null && LoadImage != null)
                {
                    // The 2×2 size is only a starting size, because LoadImage resizes the texture
                    // to the PNG; the true argument requests mipmaps, which the trilinear filter
                    // below makes use of.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    // Keeps the texture out of scene saving and unloading, which is why Reload has
                    // to destroy it explicitly.
                    t.hideFlags = HideFlags.HideAndDontSave;

                    if ((bool)LoadImage.Invoke(null, new object[] { t, bytes }))
                    {
                        t.filterMode = FilterMode.Trilinear;
                        // The sprite covers the whole image with a centered pivot at 100 pixels
                        // per unit.
                        s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                        s.name = "RavenWatch_" + id;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed; s remains null and is cached like any other
                // miss.
                if (Plugin.Instance != null) Plugin.Instance.Log("Gift icon " + id + " failed: " + e.Message);
            }

            Cache[id] = s; // negative too, so a broken file isn't retried EVERY frame
            return s;
        }

        /// <summary>
        /// Destroys every cached sprite and its texture and empties the cache, so the next Get
        /// reads files again.
        /// </summary>
        internal static void Reload()
        {
            // Textures are gathered into a set first so that a texture shared by several sprites
            // is destroyed only once.
            HashSet<Texture2D> ours = new HashSet<Texture2D>();
            foreach (Sprite s in Cache.Values)
            {
                if (s == null) continue;
                if (s.texture != null) ours.Add(s.texture);
                UnityEngine.Object.Destroy(s);
            }

            foreach (Texture2D t in ours) UnityEngine.Object.Destroy(t);

            Cache.Clear();
        }
    }

    // Кривава лють — сильне пасивне вміння Муніна. Коли здоров'я впало нижче порогу,
    // Мунін шаленіє: гравець б'є сильніше й швидше. Перезарядка зберігається в
    // m_customData гравця через WorldTime; сила витрачається, коли умова вже виконана.
    // Шкода — через m_damageModifier, швидкість атаки — через m_modifyAttackSkill.
    internal static class BloodFury
    {
        internal const string EffectName = "RavenWatch_BloodFury";
        /// <summary>
        /// Stable hash of the effect name, used by On to detect the running status effect.
        /// </summary>
        internal static readonly int Hash = "RavenWatch_BloodFury".GetStableHashCode();
        internal const string RpcFx = "RavenWatch_BloodFuryFx";

        /// <summary>
        /// Key in m_customData under which WorldTime stores the cooldown expiry.
        /// </summary>
        private const string Key = "RavenWatch_bloodFury";

        /// <summary>
        /// The fields below are mutable settings that are read each time an ability is used; Cost
        /// is a percentage of Munin's power.
        /// </summary>
        internal static bool Enabled = true;
        internal static float Cost = 50f;
        internal static float CooldownMinutes = 30f;
        internal static float CooldownMinutesTop = 10f;
        internal static float Seconds = 15f;
        internal static float Threshold = 0.30f;
        internal static float DamagePercent = 30f;
        internal static float SpeedPercent = 20f;

        /// <summary>
        /// Lazily created status-effect template, reused and reconfigured on every start.
        /// </summary>
        private static SE_Stats _template;
        /// <summary>
        /// Re-entrancy guard: while one trigger is in progress, a nested Check returns at once.
        /// </summary>
        private static bool _busy;

        /// <summary>
        /// Seconds of cooldown remaining; a null player counts as ready.
        /// </summary>
        private static float Left(Player p)
        {
            return p == null ? 0f : WorldTime.Left(p.m_customData, Key);
        }

        /// <summary>
        /// Minutes interpolated by Trust.LerpFrom between CooldownMinutes and CooldownMinutesTop,
        /// counting from StrongUnlock for Munin, then converted to seconds and passed through
        /// Trust.RoundTime.
        /// </summary>
        internal static float Cooldown()
        {
            return Trust.RoundTime(Trust.LerpFrom(true, RavenAbilities.StrongUnlock,
                CooldownMinutes, CooldownMinutesTop) * 60f);
        }

        /// <summary>
        /// Base seconds scaled by Munin's trust multiplier and rounded half up; if the multiplier
        /// were 1.1, 15 × 1.1 = 16.5 would give 17.
        /// </summary>
        internal static float Duration()
        {
            return Mathf.Floor(Seconds * Trust.Mul(true, 0.05f) + 0.5f);
        }

        /// <summary>
        /// Removing the key makes Left report zero, so the passive is ready at once.
        /// </summary>
        internal static void ResetCooldown()
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.m_customData.Remove(Key);
        }

        internal static string ReadyText()
        {
            float left = Left(Player.m_localPlayer);
            return RavenAbilities.ReadyMark(left, "готовий");
        }

        /// <summary>
        /// Shows the power cost, Munin's current power, and the ready or resting mark.
        /// </summary>
        internal static string Status()
        {
            return "−" + Mathf.RoundToInt(Cost) + " сили (є " + Power.Current(true) + ") · " + ReadyText();
        }

        /// <summary>
        /// Only the local player can count as raging; any other character returns false.
        /// </summary>
        internal static bool On(Character c)
        {
            return c != null && c == Player.m_localPlayer
                && c.GetSEMan().HaveStatusEffect(Hash);
        }

        /// <summary>
        /// Meant to run whenever the local player's health may have dropped; every guard below
        /// returns silently, and the cooldown is set only after power has actually been spent.
        /// </summary>
        internal static void Check(Character c)
        {
            if (!Enabled || _busy || c == null || c != Player.m_localPlayer || c.IsDead()) return;

            float hp = c.GetHealth();
            // Triggers only below the threshold: with 200 max health and 0.30, 59 health triggers
            // but exactly 60 does not; an effect already running also blocks it.
            if (hp <= 0f || hp >= c.GetMaxHealth() * Threshold || On(c)) return;

            Player p = (Player)c;
            ItemDrop.ItemData w, h;
            RavenItem.Worn(p, out w, out h);
            // Needs a worn Munin item (the second output) that is present, at settled trust level
            // StrongUnlock or higher, with no cooldown remaining.
            if (h == null || Trust.Away(h)
                || Trust.SettledLevel(h) < RavenAbilities.StrongUnlock || Left(p) > 0f) return;

            // Set before spending power and always cleared in finally, even on an early return or
            // an exception.
            _busy = true;

            try
            {
                // If there is not enough power, nothing happens and no cooldown starts, so the
                // next health drop tries again.
                if (!Power.Spend(p, true, Cost)) return;

                // The cooldown is never stored as less than 10 seconds, even if Cooldown()
                // evaluates lower.
                WorldTime.Set(p.m_customData, Key, Mathf.Max(10f, Cooldown()));
                Start(p);
                // Broadcasts the visual effect; Spawn runs where the handler from Register is
                // installed.
                RavenFx.Broadcast(RpcFx, p, Spawn);

                // Prefers a composed line tagged for this event and uses the fixed shout when
                // nothing is returned.
                string cry = Plugin.Instance != null
                    ? Plugin.Instance.ComposeTagged(p, true, "bloodfury") : null;

                RavenSkills.SayFromShoulder(p, true, string.IsNullOrEmpty(cry)
                    ? "КРОВ! ТЕПЕР ВОНИ ЗДОХНУТЬ!" : cry);
                // The centered message uses Span, so 15 seconds reads "15 с".
                RavenMsg.Center(p, "Кривава лють Муніна!\nРви їх " + RavenAbilities.Span(Duration()) + "!", 1);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Blood fury failed: " + e.Message);
            }
            finally
            {
                // Clearing here keeps a failed attempt from leaving the guard set for good.
                _busy = false;
            }
        }

        /// <summary>
        /// Reconfigures the shared template before each add, so changed settings and trust level
        /// take effect on the next trigger.
        /// </summary>
        private static void Start(Player p)
        {
            SE_Stats se = RavenFx.Template<SE_Stats>(ref _template, EffectName);
            se.m_name = "Кривава лють";
            se.m_tooltip = "+" + Mathf.RoundToInt(DamagePercent) + "% шкоди, +"
                + Mathf.RoundToInt(SpeedPercent) + "% до швидкості атаки";
            se.m_icon = AbilityIcons.ForEffect("bloodfury", true);
            // Lasts at least one second even if Duration rounds to zero.
            se.m_ttl = Mathf.Max(1f, Duration());
            se.m_modifyAttackSkill = Skills.SkillType.All;
            // A DamagePercent of 30 gives a multiplier of 1.3; negative settings are clamped to
            // 1.0.
            se.m_damageModifier = 1f + Mathf.Max(0f, DamagePercent) / 100f;
            // The true argument is passed to the status-effect manager's add call together with
            // the effect.
            p.GetSEMan().AddStatusEffect(se, true);
        }

        /// <summary>
        /// Installs the handler for the effect RPC; broadcasts sent before this call have no
        /// handler for Spawn.
        /// </summary>
        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
        }

        /// <summary>
        /// Purely cosmetic; any failure is logged and does not affect the rage itself.
        /// </summary>
        private static void Spawn(Player p)
        {
            try
            {
                // Effects are centered 1.2 units above the player's position and tinted red,
                // reusing the flash and ring helpers from LastChance.
                Vector3 at = p.transform.position + Vector3.up * 1.2f;
                LastChance.Flash(p, at, new Color(1f, 0.15f, 0.10f));
                LastChance.Ring(at, new Color(0.75f, 0.05f, 0.05f, 1f), new Color(0.30f, 0.02f, 0.02f, 1f));
                ScreamFx.Caw(p, 0.6f, 1f);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Blood fury effect failed: " + e.Message);
            }
        }
    }

}

/*
 * Builds the catalogue of raven abilities and decides when each one unlocks and how its state
 * reads in the UI. Each catalogue entry pairs an id and titles with delegates that build the long
 * description and report cost, cooldown and duration. Those delegates are evaluated on each call,
 * so they read whatever the tuning classes hold at that moment. Unlock levels come from a fixed
 * chain of special cases, then from a dictionary that SetLevels can override from a config string.
 * The remaining helpers turn numbers and timers into Unity rich-text strings for display.
 */
namespace WeldaVex
{
    internal static class RavenAbilities
    {
        /// <summary>
        /// Ids in this array are all distinct, which Find relies on. The boolean after the id is
        /// the value later read back as Munin. It splits the entries between the two ravens and
        /// decides whose trust level gates them. The integer is 0 for every entry titled as a
        /// passive effect.
        /// </summary>
        internal static readonly RavenAbility[] All = new RavenAbility[]
        {
            new RavenAbility("thought", false, 1, "Думка Хугіна",
                "Хугін усе бачить і має що сказати.",
                delegate
                {
                    // This text reads no tuning values, so it stays the same whatever the settings
                    // are; its duration lambda is fixed at zero.
                    return "Хугін бачить кожен твій крок і нічого не пропускає: бої, знахідки, рани, ворогів за кущами. " +
                        "Спитай — і почуєш, що про все це записано в його літописі. А коли довкола тихо, він згадає щось із того, що ви пройшли разом.";
                },
                () => Power.ThoughtCost, () => RavenSkills.CooldownSeconds("thought"), () => 0.0f),

            new RavenAbility("scout", false, 2, "Розвідка",
                "Мапа відкривається довкола, вороги позначаються на мапі.",
                delegate
                {
                    // Every distance and time passes through R, so fractional tuning values show
                    // as whole numbers. For example, a reveal radius of 37.6 reads "38".
                    return "Хугін відлітає на розвідку, і мапа відкривається на " + R(RavenSkills.RevealRadius()) +
                        " м довкола (з довірою до " + R(RavenSkills.ScoutRevealRadiusTop) + " м). Через " + R(RavenSkills.ScoutAwaySeconds) +
                        " с він вертається на плече й розповідає, що бачив, і лише тоді на мапі з'являються позначки: вороги ближче " +
                        R(RavenSkills.ScoutEnemyRadius) + " м — своїми трофеями на " + R(RavenSkills.ScoutSeconds) +
                        " с (боси блимають), родовища руди ближче " + R(RavenSkills.ScoutOreRadius) +
                        " м — іконкою руди на " + R(RavenSkills.ScoutOreMinutes) +
                        " хв. Руду краю Хугін показує лише тоді, коли його бос уже переможений: мідь і олово після Старійшини, " +
                        "залізо після Кістомаха, срібло після Модер і так далі. Ще він помічає входи під землю — " +
                        "склепи, поховальні камери, печери, шахти — і позначає їх на мапі на той самий час.";
                },
                () => Power.ScoutCost, () => RavenSkills.CooldownSeconds("scout"), () => RavenSkills.ScoutSeconds),

            new RavenAbility("light", false, 3, "Світло Хугіна",
                "Над головою світляк, світить ширше за смолоскип.",
                delegate
                {
                    // The multiplier is turned into the extra percentage over a torch. For
                    // example, 1.5 × 100 − 100 gives "50".
                    return "Над головою літає світляк і світить на " + R(RavenLight.RangeMultiplier * 100f - 100f) +
                        "% ширше за смолоскип, а від нього тихо розлітаються руни. Туман Туманних земель він не розганяє. " +
                        "Натисни дар ще раз — і світляк згасне; перезарядка однаково рахується від запуску.";
                },
                () => Power.LightCost, () => RavenSkills.CooldownSeconds("light"), () => RavenLight.Duration()),

            new RavenAbility("leap", false, 4, "Злет Хугіна",
                "Підкидає високо вгору; поки діє, кожен стрибок такий, а падіння не шкодить.",
                delegate
                {
                    return "Підкидає на " + R(Leap.Height) + " м угору, а на бігу — дугою вперед приблизно на " + R(Leap.Forward) +
                        " м; у повітрі кермуєш клавішами руху. Поки діє, кожен стрибок із землі такий самий, а падіння не шкодить. " +
                        "Скінчиться в повітрі — приземлення болітиме, як завжди.";
                },
                () => Power.LeapCost, () => RavenSkills.CooldownSeconds("leap"), () => Leap.Duration()),

            new RavenAbility("shadow", false, 5, "Тінь",
                "Монстри тебе не бачать і не чують; підкрадись і вдар зі спини.",
                delegate
                {
                    // The boss note appears only when FoolsBosses is false. The stun clause
                    // appears only when Stun is true. The "0.#" format keeps one decimal, so 2.5
                    // stays "2.5" and 2.0 shows "2", using the current culture's decimal
                    // separator.
                    return "Хугін ховає тебе в тінь: монстри не бачать і не чують тебе" +
                        (Shadow.FoolsBosses ? "" : " (боси бачать)") +
                        ", а ті, що гналися, втрачають слід. Удар, постріл чи закляття знімають тінь, а перший удар — з тіні: ×" +
                        Shadow.StrikeMultiplier.ToString("0.#") + " шкоди" + (Shadow.Stun ? " і ворог приголомшений" : "") +
                        "; бонуси PoV до скритної атаки додаються зверху. Біг, стрибки, двері, їжа та інше тінь не знімають.";
                },
                () => Power.ShadowCost, () => RavenSkills.CooldownSeconds("shadow"), () => Shadow.Duration()),

            new RavenAbility("dome", false, 6, "Під крилом",
                "Хугін накриває тебе куполом: монстри кружляють біля краю, а всередині ніхто нікого не ранить.",
                delegate
                {
                    return "Хугін розправляє крила, і довкола тебе на " + R(Dome.Radius) +
                        " м здіймається купол з рун. Монстри, що за тобою гналися, підбігають до краю й кружляють довкола, чекаючи, — " +
                        "увійти не можуть і не атакують. Під куполом ніхто нікого не ранить: ні ти звідти, ні тебе ззовні, тож стріляти з-під крила не вийде. " +
                        "Купол — як дах над головою: дощ і вітер лишаються зовні, але холод — ні; розпали всередині вогнище, і грітимешся, як у хаті. " +
                        "Захищає всіх, хто стоїть усередині. Боси на купол не зважають, а їхній удар по комусь під ним розбиває його. " +
                        "Біля боса й під землею не розкривається. Коли купол зникає, монстри кидаються на тебе, тож будь напоготові.";
                },
                () => Power.DomeCost, () => RavenSkills.CooldownSeconds("dome"), () => Dome.Duration()),

            new RavenAbility("hstrike", false, 7, "Удар в очі",
                "Хугін злітає туди, куди ти дивишся, і влучно дзьобає ворога.",
                delegate
                {
                    // The range bounds and the boss cap go through R. Blind time for bosses uses
                    // "0.#", so a fractional value like 1.5 s is not rounded away. BossCapHugin is
                    // a fraction, so 0.1 reads "10%".
                    return "Хугін зривається з плеча, летить до істоти, на яку ти дивишся (від " + R(Strike.Range) + " до " + R(Strike.RangeTop) +
                        " м — що вищий вишкіл, то далі; у прямій видимості; не влучив прицілом — бере найближчу попереду), пірнає й дзьобає. Б'є і монстрів, і дичину — оленів, кабанів, — " +
                        "але не приручених, не тих, кого ти саме приручаєш, і не своїх. " +
                        "Хто не чекав удару (не помітив тебе), отримує перший удар критом — але не тоді, коли ти в Тіні — колюча шкода, а тоді вертається на плече. " +
                        "Ціль осліплена на " +
                        R(Marks.BlindSeconds) +
                        " с (бос — на " + Marks.BlindBossSeconds.ToString("0.#") +
                        " с): нікого не бачить і не чує, губить того, за ким гналася, — час утекти чи зайти зі спини; перший удар по ній (твій чи друга) знімає осліплення. " +
                        "Сила удару своя, не від зброї: росте з вишколом, з довірою, за кожного боса, якого ти переміг з Хугіном на плечі, і коли він ситий. " +
                        "Хугін влучний: частіше за Муніна б'є критом (×2) і може дзьобнути ту саму ціль двічі чи тричі. Боса один виліт ранить не більше ніж на " +
                        R(Strike.BossCapHugin * 100f) + "% його здоров'я. Усе це — у книзі воронів, вкладка «Вишкіл».";
                },
                () => Strike.HuginCost, () => RavenSkills.CooldownSeconds("hstrike"), () => 0.0f),

            new RavenAbility("mstrike", true, 7, "Кігті",
                "Мунін летить туди, куди ти дивишся, і рве кігтями до трьох ворогів.",
                delegate
                {
                    // The wound, bleed and slow values are fractions or seconds shown the same way
                    // as in the Hugin strike text. BleedShare 0.25 and Slow 0.3 read "25%" and
                    // "30%".
                    return "Мунін зривається з плеча, летить до істоти, на яку ти дивишся (від " + R(Strike.Range) + " до " + R(Strike.RangeTop) +
                        " м — що вищий вишкіл, то далі; не влучив прицілом — бере найближчу попереду), і рве кігтями — і монстрів, і дичину, але не приручених, не тих, кого ти саме приручаєш, і не своїх; " +
                        "хто не чекав, отримує перший удар критом (крім як у Тіні) — рубляча шкода, сильніша за Хугінову; ще двох ворогів поруч він зачепить по дорозі. " +
                        "Першу ціль може роздерти двічі чи тричі, інших зачіпає раз; хитає їх, а тоді вертається. Кожному лишає рвану рану на " +
                        R(Marks.WoundSeconds) + " с (бос — " + Marks.WoundBossSeconds.ToString("0.#") + " с): стікає кров'ю — ще " + R(Marks.BleedShare * 100f) +
                        "% від удару — і кульгає на " + R(Marks.Slow * 100f) + "% повільніше. Сила удару своя, не від зброї: росте з вишколом, з довірою, за кожного боса, якого ти переміг з Муніном на плечі, і коли він ситий. " +
                        "Боса один виліт ранить не більше ніж на " + R(Strike.BossCapMunin * 100f) + "% його здоров'я. Усе це — у книзі воронів, вкладка «Вишкіл».";
                },
                () => Strike.MuninCost, () => RavenSkills.CooldownSeconds("mstrike"), () => 0.0f),

            new RavenAbility("anger", true, 0, "Злість (пасивний ефект)",
                "коли тебе вдарили, Мунін злиться, і ти якийсь час б'єш сильніше.",
                delegate
                {
                    // Span is used here instead of R with a unit. A zero duration or cooldown then
                    // reads as the word for "instantly" rather than "0 с".
                    return "Коли тебе вдарили, Мунін злиться: " + Span(WeakPassive.Seconds) + " ти завдаєш на " + R(WeakPassive.AngerPercent) +
                        "% більше шкоди. Бере силу Муніна; спрацьовує не частіше ніж раз на " + Span(WeakPassive.Cooldown()) + ".";
                },
                () => WeakPassive.Cost, () => WeakPassive.Cooldown(), () => WeakPassive.Seconds),

            new RavenAbility("bloodfury", true, 0, "Кривава лють (пасивний ефект)",
                "коли здоров'я падає нижче 30%, Мунін шаленіє, і ти б'єш сильніше й швидше.",
                delegate
                {
                    // Threshold is a fraction of health, so 0.3 reads "30". The duration is
                    // rounded seconds and the two bonuses are already percentages.
                    return "Коли здоров'я падає нижче " + R(BloodFury.Threshold * 100f) + "%, Мунін шаленіє — " +
                        R(BloodFury.Duration()) + " с ти завдаєш на " + R(BloodFury.DamagePercent) + "% більше шкоди й б'єш на " +
                        R(BloodFury.SpeedPercent) + "% швидше (разом із Люттю ще швидше). Бере силу Муніна; якщо сили бракує або ще не минула перезарядка — не спрацює.";
                },
                () => BloodFury.Cost, () => BloodFury.Cooldown(), () => BloodFury.Duration()),

            new RavenAbility("mthought", true, 6, "Думка Муніна",
                "Мунін усе бачить і все пам'ятає.",
                delegate
                {
                    // Fixed text with no tuning values, like the Hugin thought entry.
                    return "Мунін усе бачить і все пам'ятає: кожну твою дурницю, кожну рану, кожного ворога поруч. Спитай, якщо не боїшся відповіді. " +
                        "А в тиші він нагадає щось із вашого спільного минулого — і не завжди те, що хотілося б.";
                },
                () => Power.MuninThoughtCost, () => RavenSkills.CooldownSeconds("mthought"), () => 0.0f),

            new RavenAbility("lightstep", false, 0, "Легкий крок (пасивний ефект)",
                "коли біжиш і поруч нема ворогів, витривалість якийсь час відновлюється швидше.",
                delegate
                {
                    // Shares WeakPassive's seconds, cooldown and cost with the anger entry. Only
                    // the percentage differs: StepPercent instead of AngerPercent.
                    return "Коли біжиш і поруч нема ворогів, Хугін підказує дорогу: " + Span(WeakPassive.Seconds) + " витривалість відновлюється на " + R(WeakPassive.StepPercent) +
                        "% швидше. Бере силу Хугіна; спрацьовує не частіше ніж раз на " + Span(WeakPassive.Cooldown()) + ".";
                },
                () => WeakPassive.Cost, () => WeakPassive.Cooldown(), () => WeakPassive.Seconds),

            new RavenAbility("lastchance", false, 0, "Останній шанс (пасивний ефект)",
                "Хугін рятує від смертельного удару — лишається 1 здоров'я і кілька секунд невразливості, щоб утекти.",
                delegate
                {
                    // The cost and cooldown lambdas point at LastChance. Duration is fixed at zero
                    // because the safe window is described in the text rather than reported as a
                    // duration.
                    return "Коли удар мав би тебе вбити, Хугін рятує — лишається 1 здоров'я і " + R(LastChance.SafeSeconds) +
                        " с ніщо тебе не ранить, щоб утекти. Діє на все: удари, падіння, отруту, вогонь. Бере силу Хугіна; якщо сили бракує або ще не минула перезарядка — не врятує.";
                },
                () => LastChance.Cost, () => LastChance.Cooldown(), () => 0.0f),

            new RavenAbility("hloyal", false, 0, "Вірність (пасивний ефект)",
                "коли ти гинеш, Хугін може не піти в могилу й лишитися на плечі.",
                delegate
                {
                    // Chance is a fraction, so 0.25 reads "25%". All three lambdas return zero,
                    // matching the text's claim of no cost and no cooldown.
                    return "Коли ти гинеш, Хугін із шансом " + R(Loyal.Chance * 100f) +
                        "% не йде в могилу разом з рештою речей: лишається на плечі й зустрічає тебе після відродження — бігти по нього до надгробка не треба. " +
                        "Сили не бере й перезарядки не має; не діє, поки Хугін відлетів.";
                },
                () => 0f, () => 0f, () => 0f),

            new RavenAbility("mloyal", true, 0, "Впертість (пасивний ефект)",
                "коли ти гинеш, Мунін може вчепитися в плече й не піти в могилу.",
                delegate
                {
                    return "Коли ти гинеш, Мунін із шансом " + R(Loyal.Chance * 100f) +
                        "% вчіплюється кігтями в плече й нікуди не йде — ні в могилу, ні до валькірій. " +
                        "Після відродження він уже сидить на своєму місці й, звісно, усе тобі пригадає. " +
                        "Сили не бере й перезарядки не має; не діє, поки Мунін відлетів.";
                },
                () => 0f, () => 0f, () => 0f),

            new RavenAbility("scream", true, 2, "Крик",
                "Вороги поруч втрачають рівновагу й тікають.",
                delegate
                {
                    // Only the radius and the fear time are shown. Both are rounded whole numbers.
                    return "Мунін кричить так, що вороги ближче " + R(RavenSkills.ScreamRadius) + " м втрачають рівновагу й " +
                        R(Fear.Seconds) + " с тікають від тебе. Боси лише втрачають рівновагу.";
                },
                () => Power.ScreamCost, () => RavenSkills.CooldownSeconds("scream"), () => 0.0f),

            new RavenAbility("fury", true, 3, "Лють",
                "Удари, натяг лука, перезарядка арбалета й каст посохів швидші на якийсь час.",
                delegate
                {
                    // Multiplier is a speed factor, so 1.25 gives (1.25 − 1) × 100 = "25".
                    return "Удари, натяг лука, перезарядка арбалета й каст посохів на " + R((Fury.Multiplier - 1.0f) * 100.0f) +
                        "% швидші. Силу боса не витрачає.";
                },
                () => Power.FuryCost, () => RavenSkills.CooldownSeconds("fury"), () => Fury.Duration()),

            new RavenAbility("wings", true, 4, "Попутний вітер",
                "Бігаєш швидше на якийсь час.",
                delegate
                {
                    // Both values are already percentages and are only rounded.
                    return "+" + R(Wings.SpeedPercent) + "% до швидкості руху, а біг коштує на " + R(Wings.RunStaminaPercent) +
                        "% менше витривалості.";
                },
                () => Power.WingsCost, () => RavenSkills.CooldownSeconds("wings"), () => Wings.Duration()),

            new RavenAbility("heal", true, 5, "Зцілення Муніна",
                "Як випита медовуха: здоров'я відновлюється до повного, і ані краплі понад.",
                delegate
                {
                    // Fixed text; the duration comes from RavenHeal.Seconds.
                    return "Як випита медовуха: здоров'я поступово відновлюється до повного й ні краплі понад максимум. " +
                        "Якщо тебе поранять, поки діє, все одно закінчиш із повним здоров'ям. Із медовухами перезарядку не ділить.";
                },
                () => Power.HealCost, () => RavenSkills.CooldownSeconds("heal"), () => RavenHeal.Seconds),

            new RavenAbility("hflight", false, 8, "Крила Одіна", "Великий дар Хугіна. Ще в роботі.",
                delegate { return "Великий дар Хугіна. Ще в роботі — з'явиться в одному з наступних оновлень."; },
                () => 0.0f, () => 0.0f, () => 0.0f),

            new RavenAbility("mberserk", true, 8, "Звір Муніна",
                "Мунін будить у тобі звіра: удвічі більшим, на 50% сильнішим і з бронею +50%. Ще в роботі.",
                delegate { return "Мунін будить у тобі звіра, як у берсерка: ти стаєш удвічі більшим, б'єш на 50% сильніше, а броня — на 50% міцніша. Ще в роботі — з'явиться в одному з наступних оновлень."; },
                () => 0.0f, () => 0.0f, () => 0.0f),
        };

        /// <summary>
        /// These two mutable levels gate the passive pairs in UnlockLevel. WeakUnlock covers anger
        /// and lightstep, StrongUnlock covers lastchance and bloodfury. Unlike values set through
        /// SetLevels, they are not clamped.
        /// </summary>
        internal static int WeakUnlock = 2;
        internal static int StrongUnlock = 4;

        /// <summary>
        /// Default trust level per ability id. Dome and the passive ids are absent because
        /// UnlockLevel answers for them before it looks here. Any id missing from the dictionary
        /// falls back to level 1. The dictionary uses the default ordinal comparer, so keys are
        /// case-sensitive.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Levels =
            new System.Collections.Generic.Dictionary<string, int> {
                { "thought", 1 }, { "scout", 1 }, { "hstrike", 1 },
                { "light", 2 }, { "leap", 4 }, { "shadow", 5 }, { "hflight", 6 },
                { "mthought", 1 }, { "mstrike", 1 },
                { "scream", 2 }, { "wings", 3 }, { "heal", 4 }, { "fury", 5 }, { "mberserk", 6 },
            };

        /// <summary>
        /// Matches the two placeholder entries by id; their cost, cooldown and duration lambdas all
        /// return zero. A null ability is not a stub.
        /// </summary>
        internal static bool Stub(RavenAbility a)
        {
            return a != null && (a.Id == "hflight" || a.Id == "mberserk");
        }

        /// <summary>
        /// Expects a string like "leap:4, light:2", with pairs split on commas and each pair split
        /// on a colon. Parts without exactly one colon, or with a non-integer level, are skipped
        /// silently. Ids are trimmed and may be new. A repeated id keeps its last value. For
        /// example, "leap:9, light:x" sets leap to 7 and leaves light unchanged.
        /// </summary>
        internal static void SetLevels(string list)
        {
            if (string.IsNullOrEmpty(list)) return;
            string[] parts = list.Split(new char[] { ',' });
            foreach (string part in parts)
            {
                string[] kv = part.Split(new char[] { ':' });
                if (kv.Length != 2) continue;
                int level;
                if (!int.TryParse(kv[1].Trim(), out level)) continue;
                // The clamp keeps every configured level within 1..7. Writing an id that
                // UnlockLevel handles earlier, such as "dome", stores the value but it is never
                // read.
                Levels[kv[0].Trim()] = UnityEngine.Mathf.Clamp(level, 1, 7);
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match wins. Fixed passive ids come first,
        /// then dome, then whatever Loyal.Is accepts, then the weak passives. Only after those does
        /// it fall through to the Levels dictionary. A null ability, or an id absent from every
        /// branch, yields 1.
        /// </summary>
        internal static int UnlockLevel(RavenAbility a)
        {
            if (a == null) return 1;
            if (a.Id == "lastchance" || a.Id == "bloodfury") return StrongUnlock;
            if (a.Id == "dome") return Dome.UnlockLevel;
            if (Loyal.Is(a)) return Loyal.UnlockLevel;
            if (a.Id == "anger" || a.Id == "lightstep") return WeakUnlock;
            int level;
            return Levels.TryGetValue(a.Id, out level) ? level : 1;
        }

        internal static bool Shown(RavenAbility a)
        {
            // The Max(1, …) floor lets a raven at trust 0 still show its level-1 abilities.
            // Unlocked has no floor, so at trust 0 "thought" is shown (1 ≤ 1) but not unlocked (0
            // < 1). This method returns false for null, whereas Unlocked needs a non-null ability.
            return a != null && UnlockLevel(a) <= UnityEngine.Mathf.Max(1, Trust.LevelWorn(a.Munin));
        }

        internal static bool Unlocked(RavenAbility a)
        {
            return Trust.LevelWorn(a.Munin) >= UnlockLevel(a);
        }

        internal static string LockedText(RavenAbility a)
        {
            // Grey rich text. The level number is followed by the "-му" ordinal suffix, so level 4
            // reads "4-му".
            return "<color=#9a9a9a>відкриється на " + UnlockLevel(a) + "-му рівні довіри</color>";
        }

        internal static string PassiveReady(RavenAbility a)
        {
            // The lock check comes first, so a locked passive never shows a cooldown or readiness
            // state. The default branch serves anger and lightstep, passing the raven flag so
            // WeakPassive can report for the right raven. Any other id that reaches this branch is
            // routed there too.
            if (!Unlocked(a)) return LockedText(a);
            switch (a.Id)
            {
                case "lastchance": return LastChance.ReadyText();
                case "bloodfury": return BloodFury.ReadyText();
                case "hloyal":
                case "mloyal": return Loyal.ReadyText();
                default: return WeakPassive.ReadyText(a.Munin);
            }
        }

        internal static RavenAbility Find(string id)
        {
            // Linear scan over the catalogue that returns the first matching id. It returns null
            // when nothing matches, and callers such as Unlocked and PassiveReady must not receive
            // that null.
            foreach (RavenAbility a in All)
                if (a.Id == id) return a;
            return null;
        }

        internal static string ReadyMark(float secondsLeft, string ready)
        {
            // Zero or negative time left shows the given label in yellow bold. Anything positive
            // shows red bold "resting" followed by the remaining time from Clock.
            return secondsLeft <= 0f
                ? "<color=#FFD54F><b>" + ready + "</b></color>"
                : "<color=#FF5A5A><b>відпочиває " + Clock(secondsLeft) + "</b></color>";
        }

        internal static string R(float v)
        {
            // Mathf.RoundToInt rounds halves to the even integer, so 2.5 shows "2" and 3.5 shows
            // "4".
            return UnityEngine.Mathf.RoundToInt(v).ToString();
        }

        internal static string Clock(float seconds)
        {
            // Time is rounded up and never shows less than one second, so 0.2 s reads "0:01".
            // Under an hour the minutes are unpadded, so 75.3 s → 76 → "1:16". From an hour up it
            // adds hours, so 3725 s reads "1:02:05".
            int s = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(seconds));
            return s < 3600 ? s / 60 + ":" + (s % 60).ToString("00") : s / 3600 + ":" + (s / 60 % 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        // A word for a length of time — "10 с", "4 с" — and "миттєво" for one that isn't a length at all.
        internal static string Span(float seconds)
        {
            // Zero or negative means the effect has no length, which is why the word for
            // "instantly" is returned instead of a number.
            if (seconds <= 0f) return "миттєво";
            // Subtracting 0.01 before rounding up stops float noise from adding a second, so
            // 10.004 reads "10 с" rather than "11 с". A genuine 10.5 still becomes 11.
            int s = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(seconds - 0.01f));
            if (s < 60) return s + " с";
            // Whole minutes drop the seconds: 120 → "2 хв", while 90 → "1 хв 30 с". Anything under
            // 60 has already returned as seconds, for example 45.5 → "46 с".
            return s % 60 == 0 ? s / 60 + " хв" : s / 60 + " хв " + s % 60 + " с";
        }
    }
}

/*
 * Holds two phrase tables for perched birds and a component that poses a bird on its perch every
 * frame. PerchPatterns keeps the lines as plain string arrays, and nothing in this file reads
 * them. PerchPose takes an 11-slot pose in Init and finds leg and toe bones by name. It disables
 * the Animator and, in LateUpdate, samples either the idle clip or a one-shot clip by hand. It
 * then blends the stand and sit poses, adds crouch offsets, leans the body, bends the bones, and
 * shifts the bird so its feet stay where the clip put them. Callers drive it through Sit, Yaw,
 * Lift, Crouch, LeanAdd, Rate, Play and the optional PerchLife it calls back into.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Two tables with the same layout, one per field, kept as raw strings so that a reader
    /// elsewhere can parse them.
    /// </summary>
    internal static class PerchPatterns
    {
        /// <summary>
        /// Layout, read top to bottom: header entries of the form "[key] {group}" tie an event key
        /// to one or more brace-named groups, and some brace names end in a question mark. An empty
        /// entry ends the headers. After it, each entry starting with '@' opens a group, and every
        /// entry up to the next '@' belongs to that group. Entries may begin with ~1, ~23 or ~3,
        /// and the conversation groups put a caret word before the text. {name}, {stranger} and
        /// {a|b} choices appear inline.
        /// </summary>
        internal static readonly string[] Hugin =
        {
            "[perch_land] {хп_сів} {хвіст?}",
            "[perch_cozy] {хп_затишно}",
            "[perch_cold] {хп_холодно}",
            "[perch_greet] {хп_вітання}",
            "[perch_stranger] {хп_чужий}",
            "[perch_foe] {хп_ворог}",
            "[perch_wake] {хп_прокинувся}",
            "[perch_idle] {хп_думка}",
            "[dlg_perch_h_open] {хп_розмова}",
            "[dlg_perch_h_reply] {хп_відповідь}",
            "",
            "@хп_сів", "Сиджу. Думаю. Не заважай.",
            "Добра жердина. Рівна. Не те що деякі плечі.",
            "Нарешті щось, що не підстрибує на кожному кроці.",
            "Звідси видно далеко. І тебе теж, {name}.",
            "Посиджу трохи. Наберуся сил, поки ти бігаєш.",
            "~1 Не думай, що я тобі вдячний. Але жердина нічого.",
            "~1 Тут принаймні ніхто не махає мечем біля вуха.",
            "~23 Дякую за жердину, {name}. Справді.",
            "~3 Тут добре. Але біля тебе краще. Не кажи Муніну.",
            "Сів. Пір'я пригладжу, і можна жити.",
            "Жердина тримає. Отже, ти будува{в|ла} не наосліп.",
            "Звідси видно все. Розвідникові більше нічого й не треба.",
            "Крила відпочинуть. Голова — ні, голова в мене працює завжди.",
            "~1 Посиджу. Не тому, що ти попроси{в|ла}, а тому, що втомився.",
            "~1 Гм. Сидіти можна. Хвалити не буду.",
            "~23 Добре сидиться. Ти вгада{в|ла} з висотою.",
            "~23 Покличеш — прилечу. Але не поспішай.",
            "~3 Сиджу й чекаю тебе. Так і знай, {name}.",
            "@хп_затишно",
            "Тепло, сухо, затишно. Ось це я розумію — відпочинок.",
            "Вогонь, дах, тиша. Сила сама в пір'я тече.",
            "Затишно. Можна навіть подумати про щось, крім виживання.",
            "~1 Нарешті хтось подбав про ворона. Невже ти?",
            "~23 Гарно тут. Ти {старався|старалася}, я бачу.",
            "~3 Як удома. Ну, як в Одіна, тільки без його бурчання.",
            "Під дахом і біля вогню думки течуть рівніше.",
            "Тут навіть пір'я сохне як годиться.",
            "Добре місце. Сила сама тече, тільки встигай ловити.",
            "~1 Затишно. Не думав, що ти на таке здат{ен|на}.",
            "~23 Тепло. Посиджу довше, якщо дозволиш.",
            "~3 Ти зроби{в|ла} мені дім. Я це запам'ятаю, {name}.",
            "@хп_холодно",
            "Просто неба? Серйозно? Я ж не горобець.",
            "Дме. Сила набирається, як мед узимку: ледь-ледь.",
            "Тут холодно й голо. Дах би не завадив, {name}.",
            "Сиджу, мерзну, мудрію. Повільно.",
            "~1 Жердина в чистому полі. Геніально.",
            "~23 Може, наступну поставиш під дахом? Натяк.",
            "~3 Посиджу й тут. Але під дахом я б тебе більше любив.",
            "Вітер у пір'ї. Сила — по краплині.",
            "Вітер у хвіст, небо над головою. Відпочинок мрії.",
            "Без даху сила тече, як смола взимку.",
            "~1 Під відкритим небом. Ну звісно. Ворон же витримає.",
            "~23 Тут голо, {name}. Хоч стінку якусь, хоч стріху.",
            "~3 Мені й тут добре, бо ти недалеко. Але дах — це було б мудро.",
            "@хп_вітання",
            "О, {name} {повернувся|повернулася}. {Живий|Жива}, бачу.",
            "А ось і ти. Я вже думав, {загубився|загубилася}.",
            "{name}! Ти пахнеш пригодами. І трохи болотом.",
            "Ну, як там світ без мене? Тримається?",
            "~1 Знову ти. Ну добре.",
            "~1 {Прийшов|Прийшла} перевірити, чи я не втік? Не втік.",
            "~23 Радий тебе бачити, {name}. Не звикай до таких слів.",
            "~3 Нарешті. Без тебе тут занадто тихо.",
            "{name}. Ціл{ий|а}, бачу. Добре.",
            "Ти поверну{вся|лася} — значить, світ тебе ще не з'їв.",
            "Я бачив тебе ще здалеку. Ворон бачить усе.",
            "{name}! Розповідай, що там було. Тільки правду.",
            "~1 А, це ти. Я тут не на тебе чекав. Просто сидів.",
            "~23 Добре, що ти тут, {name}. Тихо було без тебе.",
            "~3 Ти прийш{ов|ла}. Тепер усе на місці.",
            "@хп_чужий",
            "{stranger}? Не пригадую, щоб тебе сюди кликали. Але обличчя я запам'ятав.",
            "Гей, {stranger}, ця жердина не для тебе.",
            "Дивлюсь на тебе, {stranger}. Уважно.",
            "Не підходь, {stranger}. Я кусаюсь. Інтелектуально.",
            "~1 Ще один. Скільки вас тут ходить?",
            "~23 А, {stranger}. Друг {name}? Ну, тоді живи.",
            "{stranger}, тебе сюди не кликали.",
            "Я пам'ятаю кожне обличчя, {stranger}. Твоє теж.",
            "Руки при собі, {stranger}. Я ворон Одіна, а не курка.",
            "Цікаво, {stranger}, що ти тут шукаєш?",
            "~1 Чужі тут ходять. Не подобається мені це.",
            "~3 {stranger}, якщо {name} тобі довіряє — привіт. Якщо ні — тим гірше для тебе.",
            "@хп_ворог",
            "Обережно! Там щось ворушиться.",
            "Ворог поруч. Не кажи, що я не попереджав.",
            "Я бачу його. А ти?",
            "Зброю в руки, {name}! Він іде сюди.",
            "~1 Ну от, і тут не дадуть посидіти спокійно.",
            "~3 Я тут, {name}. Пильную.",
            "Тихо! Щось підкрадається.",
            "Ворог близько, {name}. Я бачу його звідси.",
            "Добре, що я високо. Погано, що ти — ні.",
            "~1 Знову гості з кігтями. Ненавиджу гостей.",
            "~23 Він тут, {name}. Дивись, звідки йде.",
            "~3 Не бійся. Я дивлюсь тобі за спину.",
            "@хп_прокинувся",
            "Га? Хто? А, це ти...",
            "Я не спав. Я думав із заплющеними очима.",
            "Ніч надворі, а ти ходиш. Спи вже.",
            "~1 {Розбудив|Розбудила}. Вітаю. Задоволен{ий|а}?",
            "~23 О, {name}. Я тут дрімав трохи.",
            "~3 Тихо... Сідай поруч, ніч гарна.",
            "Мені снився Одін. Він теж бурчав.",
            "А... Я на варті. Завжди на варті.",
            "Сови не сплять, ворони — сплять. Принаймні намагаються.",
            "~1 Що, і поспати не можна?",
            "~23 Добре, що це ти, а не драугр.",
            "~3 Ти тут... Тоді я спокійно досплю.",
            "@хп_думка",
            "Цікаво, скільки пір'їн треба, щоб злетіти до Одіна. Рахую.",
            "Жердина — це філософія. Сидиш, а світ рухається сам.",
            "Звідси видно все: хто працює, хто ледарює. Ти — друге.",
            "Набираюсь сили. Тобі б теж не завадило.",
            "Одін каже: мудрість приходить до тих, хто сидить. Ось я й сиджу.",
            "~1 Тихо тут. Аж підозріло.",
            "~23 Ти робиш щось корисне, {name}? Я пильную.",
            "~3 Гарно отак: ти поруч, я на жердині, і ніхто не кричить.",
            "Мунін каже, що я забагато думаю. Мунін каже забагато.",
            "Іноді я рахую зірки. Іноді — твої помилки. Зірок менше.",
            "Жердина вчить терпіння. Ти теж спробуй колись.",
            "Цікаво, що про нас думають кури. Мабуть, заздрять.",
            "Пам'ятаю, як ти вперше мене поклика{в|ла}. Не дуже вміло.",
            "Одін бачить світ нашими очима. Тож не роби нічого соромного.",
            "~1 Сиджу тут, бо так вигідно. Не через тебе.",
            "~1 Тобі не здається, що ти забагато бігаєш і замало думаєш?",
            "~23 Тут добре думається. Та й ти недалеко.",
            "~23 Іноді сидіти — найрозумніше, що можна зробити.",
            "~3 Знаєш, {name}, я радий, що Одін послав мене саме до тебе.",
            "@хп_розмова", "^жердина Муніне, ти теж відчуваєш, як сила вертається?", "^рівна Добра в нас жердина. Хоч щось у цьому домі рівне.", "^сидіти Знаєш, сидіти — теж робота. Розумова.", "^задум Цікаво, що {name} знову задума{в|ла}. Щось велике, мабуть.", "^тиша Чуєш? Ніхто не кричить. Ніхто не біжить. Рай.",
            "~1 ^ти Посунься, Муніне. Ти займаєш пів жердини.", "~23 ^дім Тут затишно. Майже як удома в Одіна.", "~3 ^ми Нам із тобою пощастило, Муніне. Хоч ти й не визнаєш.",
            "^сила Муніне, скільки сили ти вже набрав? Чесно.", "^тиша Тихо як. Рай, а не жердина.", "^забуде Як думаєш, Муніне, {name} нас колись тут забуде?", "^вигадка Цікаво, хто першим вигадав жердину. Мудра була голова.", "^разом Муніне, ти колись думав, що ми отак сидітимемо разом?", "^пера Ти знову чистиш пір'я, Муніне? Третій раз за годину.",
            "~1 ^думаю Сиди тихо, Муніне. Я думаю.", "~23 ^дім Добре, що {name} постави{в|ла} нам жердину. Визнай.", "^їжа Муніне, ти знову голодний? По очах бачу.", "^забуде Іноді думаю: а що, як {name} про нас забуде? Ні, дурна думка.",
            "@хп_відповідь", "^сидіти Зате сила йде. А від твого бурчання — ні.", "^сидіти Посидь спокійно хоч раз. Тобі піде на користь.", "^нудьга|сидіти Нудно? Порахуй пір'їни. Я свої вже порахував.", "^задум Щось велике і, як завжди, без плану. Зате з гуркотом.", "^тиша Тиша — це коли ти мовчиш. Цінуй момент.",
            "~1 ^ти Я займаю рівно стільки, скільки заслуговую. Тобто більше.", "~23 ^дім Тут добре. Не зіпсуй, Муніне.", "~3 ^ми Знаю. Тільки не кажи це так ніжно, а то розчулюся.",
            "^ти Посунутись? Я тут сидів першим. Здається.", "^ти Не штовхайся. Жердина не така широка, як твоє самолюбство.", "^ми Може, й так. Але вголос я цього не скажу. Ой.",
            "^ми Тихіше, Муніне. Бо ще хтось почує, що ти м'якнеш.", "^сидіти Скільки треба, стільки й сидітимемо. Сила сама не набереться.", "^забуде Не забуде. Я це знаю. Я ж думка.", "^тиша Я чую. Але мовчу, бо мудрий.", "^крива Кривувата? То ти криво сидиш, Муніне.",
            "~1 ^нудьга|тиша Нудьга — то для дурних. Тобто для тебе.", "~3 ^забуде Нікуди {name} без нас не дінеться. І ми без {нього|неї}.",
            "^їжа Принесе, якщо попросиш чемно. Тобто ніколи.", "^їжа Принесе. {name} про нас не забуває. Про себе — буває.", "^думаєш Я завжди думаю. Спробуй і ти, хоч раз на рік.", "^дивись Дивлюсь, бо ти щось замишляєш. Я ж бачу.", "^смола Смолою пахне, бо свіжа. Тільки не здумай її гризти.", "^крива Рівна вона. Це в тебе погляд кривий.", "^дім Ото ж бо. Цінуй, поки маєш.", "^задум Головне, щоб не знову міст через болото.", "^жердина Бачиш? А ти бурчав. Я все чую, Муніне.",
        };

        /// <summary>
        /// Same layout as Hugin, with its own group names. Three headers (land, cold, stranger) add
        /// a second optional brace group. The caret words here line up with Hugin's: this table's
        /// opener ^крива is answered in Hugin's reply group, and Hugin's ^жердина and ^рівна
        /// openers have matching replies here. A caret may carry two words joined by a bar, as in
        /// ^сила|жердина.
        /// </summary>
        internal static readonly string[] Munin =
        {
            "[perch_land] {мп_сів} {матюк?}",
            "[perch_cozy] {мп_затишно}",
            "[perch_cold] {мп_холодно} {матюк?}",
            "[perch_greet] {мп_вітання}",
            "[perch_stranger] {мп_чужий} {матюк?}",
            "[perch_foe] {мп_ворог}",
            "[perch_wake] {мп_прокинувся}",
            "[perch_idle] {мп_думка}",
            "[dlg_perch_m_open] {мп_розмова}",
            "[dlg_perch_m_reply] {мп_відповідь}",
            "",

            "@мп_сів", "Сів. Не чіпай мене. Я відпочиваю.", "О, палиця. Шикарно. Королівські умови.",
            "Посиджу тут, поки ти знову кудись вляпаєшся.", "Нарешті ніхто не трясе мене, як мішок з картоплею.",
            "~1 Я сиджу тут не тому, що ти сказа{в|ла}. Я сам захотів.", "~1 Жердина. Для мене. Від тебе. Підозріло.",
            "~23 Ну, жердина норм. Не кажи нікому, що я сказав «норм».", "~3 Посиджу. Але ти далеко не йди, {дурню|дурепо}.",
            "Палиця як палиця. Не плече, але хоч потом не смердить.", "Сиджу. Хто торкнеться — хай пише заповіт.", "Нарешті ніхто не гарчить мені над вухом.",
            "Сів. Тепер би ще поклювати чогось — і життя вдалося.", "~1 Не радій. Я тут тимчасово.", "~1 Посадили, як курку на сідало. Чудово.",
            "~23 Ну... сидиться. Нормально сидиться.", "~3 Посиджу, поки ти поруч. Не зникай.",
            "@мп_затишно", "Тепло. Сухо. Ніхто не репетує. Я в раю, курва.", "Ото затишок. Аж підозріло, що це ти зроби{в|ла}.",
            "Дах, вогонь, тиша. Ще б м'яса — і я тебе майже люблю.", "~1 Ну хоч десь у тебе руки не з дупи.", "~23 Гарно тут. Окей. Визнаю. Раз.",
            "~3 Затишно. Як у тебе під плащем, тільки не смердить.", "Тепло, як у череві Йотуна. Тільки пахне краще.", "Тут можна жити. Навіть мені.",
            "Сухо, тепло, ніхто не дражнить. Це точно твій дім?", "~1 Затишно. Аж бісить, що мені подобається.", "~23 Добре тут. Може, навіть не клюватиму нікого. Годину.", "~3 Затишно. Ти постара{вся|лася}, {дурню|дурепо}. Дякую.",
            "@мп_холодно", "Ти мене на вітрі посади{в|ла}? Серйозно?", "Холодно, як у Йотуна в сраці.", "Тут дме з усіх боків. Сила? Яка нахрін сила?",
            "Мерзну тут, а ти десь грієшся. Справедливо.", "~1 Посади{в|ла} на вітрі. Ну дякую, {благодійнику|благодійнице}.", "~23 Дах. Дах! Хоч якийсь дах, {name}!", "~3 Холодно. Але для тебе посиджу. Цього разу.",
            "Хто садить ворона на вітер? Ти садиш.", "У мене пір'я дибки. Від холоду і від тебе.", "Сила тут набирається, як у тебе розум. Ледь-ледь.", "Дах, {name}. Чу{в|ла} про таке? Чотири палиці й солома.", "~1 Заморозити мене хочеш? Не дочекаєшся.",
            "~23 Холодно, але я терплю. Бачиш, який я?", "~3 Змерзну — гріти мене будеш ти. Домовились.",
            "@мп_вітання", "О, {name}. {Живий|Жива}. Шкода.", "Прийш{ов|ла}? Ну все, кінець тиші.", "А, це ти. Думав, хтось цікавий.",
            "Ну? Що {зламав|зламала} цього разу?", "~1 Знову ця пика. Йди звідси, я відпочиваю.", "~1 Ти мені снишся чи ти справді тут? Шкода, що справді.",
            "~23 {Прийшов|Прийшла}. Ну, я радий. Трохи. Не звикай.", "~3 Нарешті, {дурню|дурепо}. Я вже скучив. Тільки нікому.", "Жив{ий|а} ще? Ну, побачимо, надовго.",
            "Прийш{ов|ла} мене провідати? Мило. Аж нудить.", "Ти пахнеш, як мокрий кабан. Привіт.", "Нарешті щось рухається. А то я вже з нудьги засинав.", "~1 О, моя улюблена проблема.",
            "~23 Привіт, {name}. Так, я радий. Ні, не повторю.", "~3 Ти тут. Ну й добре. Мені так спокійніше.",
            "@мп_чужий", "Ей, {stranger}, гуляй звідси.", "{stranger}, ще крок — і я тобі око виклюю.", "Чого витріщаєшся, {stranger}? Воронів тут ще не було, чи що?",
            "Не твоя жердина, {stranger}. І не твій ворон.", "~1 Ще одне чуже обличчя. Їх тут розплідник?", "~23 А, {stranger}. Ну, якщо ти з {name}, то живи. Поки що.",
            "{stranger}, тут тобі не базар. Іди.", "Не на мене дивись, {stranger}. Куди-небудь ще.", "Ще крок, {stranger}, — і познайомишся з моїм дзьобом.",
            "{stranger}, у тебе пика, як у сіролюда після бійки.", "~1 Чужі. Ненавиджу чужих. І своїх теж.", "~3 {stranger}? Якщо з {name}, то хай буде. Але руки геть.",
            "@мп_ворог", "Ворог! Прокинься, {name}, шматок ледаря!", "Он він, гад. Бий його, чого стоїш!", "Я б сам його порвав, але я на відпочинку.",
            "Щось лізе. Я чую, як воно смердить.", "~1 Ну от, навіть посидіти спокійно не дають, курва.", "~3 Я поруч, {name}. Рви його.",
            "Гей, там гидота лізе! Хтось битиметься чи мені?", "Чую ворога. Смердить, як твої чоботи.", "Он, он, у кущах! Ти сліп{ий|а}?",
            "~1 Знову ця погань. Тут узагалі відпочити дадуть?", "~23 Ворог, {name}! Я прикрию. Морально.", "~3 Бережись, {дурню|дурепо}. Без тебе мені буде нудно.",
            "@мп_прокинувся", "Хто, курва, розбудив?!", "Ти знаєш, котра година? Я — так.", "Ще раз розбудиш — клюну в тім'я.", "~1 Ні, ну ти точно знущаєшся.",
            "~23 А, це ти. Ну добре, не клюватиму. Сьогодні.", "~3 Мм... ти тут... добре. Сплю далі.", "Я спав! Я спав, і мені снилося м'ясо!", "Що? Хто? Де? А. Це ти. Гірше й не буває.",
            "Розбудиш ще раз — прокинешся без брови.", "~1 Ні сну, ні спокою. Дякую, {name}.", "~23 Ну добре, вже не сплю. Чого тобі?", "~3 А, ти... Сідай поруч. Ні, не на мою жердину.",
            "@мп_думка", "Сиджу, накопичую злість. І силу. Але злість швидше.", "Якщо хтось тут зараз щось зламає — я все бачу.", "Жердина — це добре. Ніхто не мотає мене туди-сюди.",
            "Я тут подумав... ні, забудь. Думати — то Хугінова робота.", "Ти щось робиш, {name}? Бо виглядає, ніби ні.", "~1 Нудно. Може, когось клюнути? Тебе, наприклад.",
            "~23 Гарно тут. Тільки не кажи Хугіну, що я так сказав.", "~3 Сиджу і дивлюсь на тебе, {дурню|дурепо}. Подобається.", "Цікаво, якщо зараз клюнути Хугіна, він запам'ятає? Він усе запам'ятовує.",
            "Сиджу й вигадую, як помститися тому кабанові.", "Жердина — непогано. Але м'ясо було б краще.", "Я міг би зараз літати. Але лінь. Мудра лінь.",
            "Кажуть, ворони приносять погані вісті. Брешуть: ми самі — погані вісті.", "Якщо хтось сьогодні й помре, то не я. Я на жердині.", "~1 Знаєш, що найкраще в жердині? Тебе на ній нема.",
            "~1 Скільки ще тут сидіти? Я вже все обдивився.", "~23 Непогано тут. Тихо. Можна й подрімати.", "~23 Ти там не вляпайся без мене, чуєш?",
            "~3 Знаєш, {дурню|дурепо}... без тебе тут занадто тихо.", "@мп_розмова", "^крива Хугіне, тобі не здається, що ця палиця кривувата?", "^сидіти Скільки нам тут ще сидіти? Мені вже нудно.",
            "^задум Що там {цей дурень|ця дурепа} {name} знову затіває?", "^тиша Чуєш, як тихо? Аж хочеться когось клюнути.", "~1 ^ти Посунься, Хугіне. Ти тут не сам.",
            "~23 ^жердина Знаєш, а жердина ця нічого. Тільки нікому.", "~3 ^ми Слухай, Хугіне... нам із {name} пощастило. Тільки мовчи.",
            "^сидіти Хугіне, ще годину тут — і я стану совою.", "^тиша Хугіне, ти спиш? Не спи. Мені нудно.", "^їжа Хугіне, як думаєш, {name} хоч поїсти нам принесе?",
            "^думаєш Хугіне, ти знову думаєш? По обличчю ж видно.", "^ми Хугіне... а ми з тобою непогана пара. Тільки нікому.", "^смола Ця жердина пахне смолою. Мені подобається. Мовчи.",
            "~1 ^дивись Не дивись на мене, Хугіне. Дратуєш.", "~23 ^дім А знаєш, сидіти тут — не найгірше.", "^забуде Хугіне, а якщо {name} про нас забуде? Я ж {його|її} тоді знайду.",
            "^задум Цікаво, що {name} там знову ламає. Чую ж гуркіт.",
            "@мп_відповідь", "^жердина Сила йде, ага. А нудьга — швидше.", "^сидіти Сидіти — робота? Ти її придумав, щоб нічого не робити.",
            "^сидіти Нудно мені, а ти мене ще й повчаєш.", "^задум Щось дурне. І знову притягне якогось бруду.", "^тиша Рай? Рай — це коли ти мовчиш, Хугіне.", "~1 ^ти Посунься сам, розумнику.", "~23 ^дім Ну... тут і справді непогано. Окей.",
            "~3 ^ми Ну от, розчулився. Йди вже, пташко.", "^ти Займаю скільки хочу. Хочеш більше — злітай.", "^ти А ти не штовхайся крилом, розумнику.", "^ми Ой, тільки не плач мені тут, Хугіне.",
            "^ми Пощастило, ага. Особливо тобі — зі мною.", "^сидіти Сидіти — не робота. Робота — це когось клюнути.", "^їжа Голодний — не те слово. Хай {name} несе м'ясо, поки я не почав з тебе.",
            "^тиша Тихо, бо всі від тебе повтікали, Хугіне.", "^сила|жердина Сила? Сила — то добре. Але м'ясо краще.", "~1 ^тиша Рай? Нудьга смертна. Хоч би хтось когось з'їв.",
            "~3 ^забуде Нікуди {name} не дінеться. Куди ж без нас.", "^забуде Хай спробує. Я {його|її} знайду. І клюну.", "^сила Досить, щоб клюнути тебе. Двічі.",
            "^вигадка Якийсь ледачий птах, якому набридло літати. Мій герой.", "^пера Бо хтось тут линяє на мене, Хугіне.", "^їжа Голодний. Завжди. Це не секрет, це спосіб життя.",
            "^дім Добре, добре. Тут гарно. Задоволений?", "^рівна Рівна, бо я на ній сиджу. Решта тут — криве.", "^думаю Думай тихіше. Аж сюди чути, як скрипить.", "^разом Думав. І щоразу жахався. А тепер нічого, звик.",
        };
    }

    // A bird on a perch: the idle clip keeps playing and the tuned pose goes on top of it:
    // lean, legs, a glance. Each bird runs its own clock, so they drift out of step.
    internal class PerchPose : MonoBehaviour
    {
        /// <summary>
        /// Pose slot layout, as read in LateUpdate: 0..3 are left leg1, leg2, leg3 and front toes;
        /// 4..7 are the same for the right side; 8 is body lean; 9 and 10 are the left and right
        /// back talons. All values are degrees.
        /// </summary>
        internal const int Count = 11;
        /// <summary>
        /// Pose is the sit target and Stand the stand target, with Sit blending between them. A
        /// null or short Stand counts as 0 for the missing slots. A Pose shorter than Count stops
        /// LateUpdate right after the clip is sampled.
        /// </summary>
        internal float[] Pose, Stand;
        internal float Sit = 1f;           // 0 stand · 1 full sit
        internal float Yaw;                // glance, deg
        /// <summary>
        /// Added as a straight world-up offset on every posed frame, after the feet have been
        /// re-planted.
        /// </summary>
        internal float Lift;               // ground gone — settle in the air
        internal float Rate = 1f;          // per bird: shared transforms still tick together otherwise
        internal float Crouch;             // take-off wind-up, 0..1
        internal float LeanAdd;            // propulsion follow-through, deg
        /// <summary>
        /// Advances only while no busy clip is playing, so the idle loop resumes from the point
        /// where it stopped.
        /// </summary>
        float _clock;
        /// <summary>
        /// Optional. While it is null, neither the off-screen skip nor the at-rest skip can fire.
        /// When present, its ResetBones runs before the clip is sampled and its Apply runs last.
        /// </summary>
        internal PerchLife Life;
        /// <summary>
        /// The one-shot clip and the Time.time it started. LateUpdate clears it once the clip's
        /// length has passed.
        /// </summary>
        AnimationClip _busy;
        float _busyAt;
        internal bool Busy { get { return _busy != null; } }
        /// <summary>
        /// Replaces any clip already playing and restarts from time 0. The idle loop is paused
        /// until this clip expires.
        /// </summary>
        internal void Play(AnimationClip c) { _busy = c; _busyAt = Time.time; }
        /// <summary>
        /// Scratch buffer for the blended pose, reused every frame instead of allocating a new one.
        /// </summary>
        readonly float[] _mix = new float[Count];
        /// <summary>
        /// Filled in Init with clips whose names contain idle2, idle3 or idle4, without duplicates.
        /// Nothing in this class plays them, so callers pick from it for Play.
        /// </summary>
        internal readonly List<AnimationClip> Extras = new List<AnimationClip>();
        /// <summary>
        /// The first looping clip whose name contains "idle" and that is not one of the Extras.
        /// When it is null, no idle clip is sampled.
        /// </summary>
        AnimationClip _idle;
        /// <summary>
        /// The Animator's object, used as the target for every SampleAnimation call. It stays null
        /// when no Animator is found.
        /// </summary>
        GameObject _animGo;
        /// <summary>
        /// The Animator object's local position and rotation, recorded at Init. They are written
        /// back after each sample so that a clip cannot move or turn the whole model.
        /// </summary>
        Vector3 _rootPos;
        Quaternion _rootRot;
        /// <summary>
        /// The local rotation and position at Init. Each frame starts from these, so lean, glance
        /// and foot correction never build up across frames.
        /// </summary>
        Quaternion _baseRot;
        /// <summary>
        /// A random offset into the idle loop, so birds that start together do not play in step.
        /// </summary>
        float _phase;
        Vector3 _basePos;
        /// <summary>
        /// Set on the first at-rest frame. That frame is still posed, and later at-rest frames
        /// return early until something becomes live again.
        /// </summary>
        bool _still;

        /// <summary>
        /// Must run before the first LateUpdate. It sets the bases, picks the clips, samples frame
        /// 0 and only then records bone rest rotations, so each Rest is the idle's first frame
        /// rather than the bind pose.
        /// </summary>
        internal void Init(float[] pose)
        {
            Pose = pose ?? new float[Count];
            _baseRot = transform.localRotation;
            _basePos = transform.localPosition;
            // For example, a phase of 7.3 on a 2-second idle starts that bird 1.3 s into its loop.
            _phase = UnityEngine.Random.Range(0f, 10f);
            var an = GetComponentInChildren<Animator>(true);
            if (an != null)
            {
                // Turned off so the Animator does not overwrite bones; clips are sampled by hand
                // in LateUpdate instead.
                an.enabled = false;
                _animGo = an.gameObject;
                _rootPos = _animGo.transform.localPosition;
                _rootRot = _animGo.transform.localRotation;
                if (an.runtimeAnimatorController != null)
                {
                    // Clips are checked in the controller's order, so when several plain looping
                    // idles exist, the first one wins.
                    foreach (var c in an.runtimeAnimatorController.animationClips)
                    {
                        if (c == null) { continue; }
                        var n = c.name.ToLowerInvariant();
                        // This test comes first because "idle2" also contains "idle"; without it,
                        // such a clip could be taken as the main loop.
                        if (n.Contains("idle2") || n.Contains("idle3") || n.Contains("idle4"))
                        {
                            if (!Extras.Contains(c)) { Extras.Add(c); }
                        }
                        else if (_idle == null && n.Contains("idle") && c.isLooping) { _idle = c; }
                    }
                }
                // Puts the skeleton in the idle's first frame before the leg rest rotations below
                // are captured.
                if (_idle != null) { Sample(0f); }
            }
            // Every transform under the bird is scanned, including inactive ones, and only names
            // ending in ".l" or ".r" (case ignored) are kept.
            var bones = GetComponentsInChildren<Transform>(true);
            foreach (var t in bones)
            {
                var n = t.name.ToLowerInvariant();
                if (!n.EndsWith(".l") && !n.EndsWith(".r")) { continue; }
                var core = n.Substring(0, n.Length - 2);
                // Example: "Leg2.R" lowercases to "leg2.r", its core is "leg2", so kind is 1 and
                // the bone is on the right. "Mid2.L" gives kind 3, and "BackTalon1.R" gives kind
                // 4. Any other core gives -1 and is skipped.
                int kind = core == "leg1" ? 0 : core == "leg2" ? 1 : core == "leg3" ? 2
                         : core == "index1" || core == "mid1" || core == "ring1" ||
                           core == "index2" || core == "mid2" || core == "ring2" ? 3
                         : core == "backtalon1" || core == "backtalon2" ? 4 : -1;
                if (kind >= 0)
                {
                    // Foot marks the first toe segments (index1, mid1, ring1, backtalon1) on both
                    // sides. Their average position is what Feet() measures.
                    _legs.Add(new Leg
                    {
                        T = t, Kind = kind, Left = n.EndsWith(".l"), Rest = t.localRotation,
                        Foot = core == "index1" || core == "mid1" || core == "ring1" || core == "backtalon1",
                    });
                }
            }
        }

        /// <summary>
        /// Samples the idle at time t, then restores the root's local transform so the clip's root
        /// motion does not displace the model.
        /// </summary>
        void Sample(float t)
        {
            _idle.SampleAnimation(_animGo, t);
            _animGo.transform.localPosition = _rootPos;
            _animGo.transform.localRotation = _rootRot;
        }

        /// <summary>
        /// Looked up lazily on the first LateUpdate and retried each frame while none is found.
        /// </summary>
        Renderer _body;
        /// <summary>
        /// Becomes true only after a full pose has been applied, so the off-screen skip never fires
        /// before the bird has been posed at least once.
        /// </summary>
        bool _posed;
        /// <summary>
        /// Runs after the Animator pass. Each frame it resets to the recorded bases, samples one
        /// clip, blends the 11 slots, applies glance and lean, bends the legs, re-plants the feet
        /// and hands the right axis to Life.
        /// </summary>
        void LateUpdate()
        {
            // Off-screen birds are left alone once posed and once Life's stage has ended.
            if (_body == null) { _body = GetComponentInChildren<SkinnedMeshRenderer>(); }
            // All four conditions must hold; a missing renderer or a null Life keeps posing every
            // frame.
            if (_posed && _body != null && !_body.isVisible && Life != null && !Life.Stage) { return; }
            // On a perch and truly at rest: nothing is reposing, so re-doing this every frame
            // is pure churn. Rearm the instant anything is live.
            if (Life != null && !Life.Active && _busy == null && Mathf.Abs(Sit - Mathf.Round(Sit)) < 0.001f
                && Mathf.Abs(Yaw) < 0.01f && Crouch < 0.001f && Mathf.Abs(LeanAdd) < 0.01f)
            {
                // The first frame that meets the at-rest test still poses once, so a bird that
                // just settled gets its final pose before the work stops.
                if (_still) return;
                _still = true;
            }
            else { _still = false; }
            // Clip first, toes on top.
            foreach (var lg in _legs) { lg.T.localRotation = lg.Rest; }
            // The base transform is restored before anything else, so the lean and foot shift from
            // the previous frame never add onto this one.
            transform.localPosition = _basePos;
            transform.localRotation = _baseRot;
            // Runs after the legs and root are reset and before the clip is sampled, so the clip
            // and this frame's pose write over clean bones.
            if (Life != null) { Life.ResetBones(); }
            // Example: a 1.5 s clip played at Time.time 10 is dropped on the first frame at 11.5
            // or later, and the idle takes over that same frame.
            if (_busy != null && Time.time - _busyAt >= _busy.length) { _busy = null; }
            if (_busy != null)
            {
                // Sampled at the elapsed time since Play, with the same root restore as Sample.
                _busy.SampleAnimation(_animGo, Time.time - _busyAt);
                _animGo.transform.localPosition = _rootPos;
                _animGo.transform.localRotation = _rootRot;
            }
            else if (_idle != null)
            {
                // Scaled by Rate so birds drift apart. Example: at Rate 1.1, one second of play
                // moves this clock 1.1 s.
                _clock += Time.deltaTime * Rate;
                // Wraps into the clip's length, with a floor of 0.1 s so a zero-length clip cannot
                // divide by zero. Example: length 2, clock 3.5, phase 1.2 gives 4.7 wrapped to 0.7
                // s.
                Sample(Mathf.Repeat(_clock + _phase, Mathf.Max(0.1f, _idle.length)));
            }
            if (Pose == null || Pose.Length < Count) { return; }
            // Smoothstep of Sit, easing both ends. Sit 0.5 gives 0.5, and Sit 0.25 gives 0.0625 ×
            // 2.5 = 0.15625. Mathf.Lerp clamps t, so values outside 0..1 settle on stand or sit.
            float t = Sit * Sit * (3f - 2f * Sit);
            // Mix the whole pose first.
            for (int i = 0; i < Count; i++)
            {
                // Example for slot 1 with Stand 0, Pose 90, Sit 1 and Crouch 0.5: 90 + 35 × 0.5 =
                // 107.5 degrees.
                _mix[i] = Mathf.Lerp(Stand != null && Stand.Length > i ? Stand[i] : 0f, Pose[i], t)
                          + CrouchAdd[i] * Crouch;
            }
            var mix = _mix;
            // The glance turns the whole bird about local up, and both the lean and every bone
            // bend below follow this turned frame.
            var glance = Quaternion.AngleAxis(Yaw, Vector3.up);
            transform.localRotation = glance * _baseRot;
            // Measured after the glance but before the lean and leg bends, so the foot correction
            // below undoes only what the bends moved.
            var before = Feet();
            var parent = transform.parent;
            // The glance's right axis in world space, built from the parent's rotation, or
            // identity when there is no parent. Bones are turned about it in world space, so they
            // bend along the direction the bird faces.
            var wd = (parent != null ? parent.rotation : Quaternion.identity) * (glance * Vector3.right);
            // Lean is slot 8 plus LeanAdd, applied about local right and placed between the glance
            // and the base rotation.
            transform.localRotation = glance * Quaternion.AngleAxis(mix[8] + LeanAdd, Vector3.right) * _baseRot;
            // Every bone rotates about the glance's 'right', taken in the parent's frame.
            foreach (var lg in _legs)
            {
                // Left bones read slots 0..3 and right bones 4..7.
                int o = lg.Left ? 0 : 4;
                // Kinds 0..3 map straight to those four slots, and kind 4 (back talons) reads slot
                // 9 on the left or 10 on the right. Example: a right kind-2 bone reads mix[6].
                float a = lg.Kind == 0 ? mix[o] : lg.Kind == 1 ? mix[o + 1] : lg.Kind == 2 ? mix[o + 2]
                        : lg.Kind == 3 ? mix[o + 3] : mix[lg.Left ? 9 : 10];
                // Angles of 0.01 degrees or less are skipped. Bends are applied on top of the
                // clip's rotation for that bone, not in place of it.
                if (Mathf.Abs(a) > 0.01f) { lg.T.rotation = Quaternion.AngleAxis(a, wd) * lg.T.rotation; }
            }
            // Moves the bird back by however far the lean and bends moved the feet, then raises it
            // by Lift. Example: if the feet dropped 0.02 units, the body rises 0.02 units, plus
            // Lift.
            transform.position += before - Feet() + Vector3.up * Lift;
            // Called last, after the final body and leg rotations, with the same world axis the
            // bones used.
            if (Life != null) { Life.Apply(wd); }
            // Also set on every frame while Life is null.
            _posed = true;
        }

        /// <summary>
        /// Average world position of every bone flagged as Foot, or the bird's own position when
        /// none was found, in which case the correction in LateUpdate only adds Lift.
        /// </summary>
        Vector3 Feet()
        {
            var c = Vector3.zero; int n = 0;
            foreach (var lg in _legs) { if (lg.Foot) { c += lg.T.position; n++; } }
            return n > 0 ? c / n : transform.position;
        }

        /// <summary>
        /// Crouch offsets in the same 11-slot layout, scaled by Crouch. At Crouch 1, each leg gets
        /// -15, 35 and -20 degrees on leg1..leg3, and the body leans forward 8 degrees.
        /// </summary>
        internal static readonly float[] CrouchAdd = { -15f, 35f, -20f, 0f, -15f, 35f, -20f, 0f, 8f, 0f, 0f };
        /// <summary>
        /// One tracked bone: its Kind (0..4 as set in Init), its side, the rotation it had after
        /// the idle's first frame, and whether it counts toward Feet().
        /// </summary>
        sealed class Leg { public Transform T; public int Kind; public bool Left; public Quaternion Rest; public bool Foot; }
        /// <summary>
        /// Filled once in Init and read every LateUpdate, both for the reset to Rest and for the
        /// bends.
        /// </summary>
        readonly List<Leg> _legs = new List<Leg>();
        /// <summary>
        /// A preset in the 11-slot layout: both legs at -50, 90, -45 and 25 degrees, no lean, and
        /// both back talons at -25.
        /// </summary>
        internal static readonly float[] Squat = {
            -50f, 90f, -45f, 25f, -50f, 90f, -45f, 25f, 0f, -25f, -25f,
        };
    }
}

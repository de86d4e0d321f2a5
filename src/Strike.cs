/*
 * Works out how hard the two ravens strike and runs each strike, using progress saved as strings
 * in the raven item's custom data: the flight count gives a training level, and the bosses seen
 * give a tier. Launch picks targets from the camera aim and plans every peck ahead, with rolled
 * bursts and crits. It hands the plan to StrikeFlight, which calls Hit for each peck and then a
 * completion callback that reports the Tally. Send and OnStrike replay only the flight on other
 * clients, with no damage. Each Watch call records boss fights in the shared Fights map. A
 * BossDied broadcast is matched in OnBossDown, credited to the worn raven, and queued in Later for
 * TellLater. Register must run before either RPC can be handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Splatform;
using static WeldaVex.Plugin;

namespace WeldaVex
{
    internal static class Strike
    {
        /// <summary>
        /// Level cap. Need holds one entry per step from level 1 to 20, so 19 entries, and reaching
        /// level 20 takes 527 flights in all.
        /// </summary>
        internal const int MaxLevel = 20;
        /// <summary>
        /// Custom-data key for the count of flights that found a target, stored as a decimal
        /// string.
        /// </summary>
        private const string XpKey = "RavenWatch_strikes";
        /// <summary>
        /// Custom-data key for a comma-separated list of boss prefab names credited to this raven.
        /// </summary>
        private const string BossKey = "RavenWatch_bossesSeen";
        private const string FedAtKey = "RavenWatch_fedAt";
        /// <summary>
        /// Routed RPC names; Register binds both, and Send and BossDied invoke them.
        /// </summary>
        private const string Rpc = "RavenWatch_Strike";
        private const string RpcBoss = "RavenWatch_BossDown";
        /// <summary>
        /// Tag base for raven hits. Hit stores Marker − v, and Cut reads v back: for v = 45 the
        /// stored value is −46, and Cut computes −1 − (−46) = 45.
        /// </summary>
        internal const float Marker = -1f;

        internal static float Range = 30f; // м — на першому рівні вишколу
        internal static float RangeTop = 100f; // м — на двадцятому рівні. Інтерполяція від першого рівня до двадцятого
        /// <summary>
        /// Base damage per tier. Tier 0 means no boss yet, and tier i means Bosses[i − 1] was the
        /// furthest. Seven bosses plus tier 0 give the eight entries.
        /// </summary>
        internal static readonly float[] Base = { 20f, 45f, 70f, 95f, 120f, 145f, 180f, 210f };
        /// <summary>
        /// Order defines the tier; names are compared with Utils.GetPrefabName of the boss object.
        /// </summary>
        internal static readonly string[] Bosses =
            { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
        /// <summary>
        /// Display names in the same order as Bosses, indexed as tier − 1 or by the boss's index.
        /// </summary>
        internal static readonly string[] BossNames =
            { "Ейктюр", "Прадавній", "Кістянка", "Модер", "Яглут", "Королева", "Фейдер" };
        internal static float AimDegrees = 10f; // конус прицілу, градуси
        internal static float HuginCost = 25f;
        internal static float MuninCost = 35f;
        internal static float HuginCooldown = 45f;
        internal static float MuninCooldown = 60f;
        /// <summary>
        /// Fraction of a boss's max health one flight may take, shared across all pecks of that
        /// flight through capLeft in Hit.
        /// </summary>
        internal static float BossCapHugin = 0.03f;
        internal static float BossCapMunin = 0.05f;
        internal static float MuninMul = 1.2f;
        /// <summary>
        /// Percent damage bonus per training level above 1: level 20 gives 19 × 3 = 57%.
        /// </summary>
        internal static float TrainPct = 3f;
        internal static float TrustPct = 5f;
        /// <summary>
        /// Flat percent bonus while the fed timer runs, lasting FedMinutes after Fed is called.
        /// </summary>
        internal static float FedPct = 20f;
        internal static float FedMinutes = 10f;
        /// <summary>
        /// CritChance adds CritBonus to every roll, plus CritPerTrust for each trust level above 1.
        /// </summary>
        internal static float CritBonus = 10f;
        internal static float CritPerTrust = 5f;
        internal static readonly int[] Need =
            { 5, 8, 10, 13, 15, 18, 20, 23, 25, 28, 30, 33, 35, 38, 40, 43, 45, 48, 50 };
        /// <summary>
        /// Each pair is the chance at level 1 and at level 20; Lerp interpolates between them by
        /// training level.
        /// </summary>
        private static readonly float[] HuginCrit = { 15f, 35f };
        private static readonly float[] HuginDouble = { 10f, 25f };
        private static readonly float[] HuginTriple = { 2f, 10f };
        private static readonly float[] MuninCrit = { 10f, 25f };
        private static readonly float[] MuninDouble = { 15f, 30f };
        private static readonly float[] MuninTriple = { 5f, 15f };
        private static readonly System.Random Rng = new System.Random();

        internal static float Speed = 12f; // м/с до цілі
        internal static float ReturnSpeed = 10f; // м/с назад
        internal static float MissClear = 1.5f; // м від перешкоди, в яку упирається погляд
        internal static float SeriesGap = 0.45f; // с між загонами одного удару
        internal static float MuninReach = 8f; // м — як далеко від першої цілі Мунін шукає ще
        /// <summary>
        /// Boss fights under watch, keyed by the boss Character; Watch adds and prunes entries,
        /// OnBossDown consumes them, ResetFights clears them.
        /// </summary>
        private static readonly Dictionary<Character, Fight> Fights = new Dictionary<Character, Fight>();
        internal static float WatchRange = 50f; // м — на якій відстані помічаємо боса
        /// <summary>
        /// Pending boss announcements, each with a due time; TellLater delivers them during later
        /// Watch calls.
        /// </summary>
        private static readonly List<News> Later = new List<News>();

        internal static void Register()
        {
            // Both handlers take a ZPackage, so the writers in Send and BossDied must keep the
            // field order that the readers expect.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnStrike);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBoss, OnBossDown);
        }

        /// <summary>
        /// Returns null when the item, its custom-data dictionary or the key is missing, so callers
        /// treat "absent" and "not set" alike.
        /// </summary>
        private static string Get(ItemDrop.ItemData item, string key)
        {
            string v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out v)
                ? v
                : null;
        }

        private static void Put(ItemDrop.ItemData item, string key, string v)
        {
            // A null item is ignored; otherwise the value overwrites any earlier one under the
            // key.
            if (item != null) item.m_customData[key] = v;
        }

        internal static int Flights(ItemDrop.ItemData item)
        {
            int n;
            // A missing or unparsable value counts as 0 flights, and a negative one is raised to
            // 0.
            return int.TryParse(Get(item, XpKey), out n) ? Mathf.Max(0, n) : 0;
        }

        internal static int Level(ItemDrop.ItemData item)
        {
            int have, need;
            return Level(item, out have, out need);
        }

        /// <summary>
        /// Spends flights level by level against Need. With 14 flights: level 1 costs 5, leaving 9;
        /// level 2 costs 8, leaving 1; level 3 needs 10, so the result is level 3 with have = 1 and
        /// need = 10. At MaxLevel both outs are 0.
        /// </summary>
        internal static int Level(ItemDrop.ItemData item, out int have, out int need)
        {
            var left = Flights(item);
            var lv = 1;
            while (lv < MaxLevel && left >= Need[lv - 1])
            {
                left -= Need[lv - 1];
                lv++;
            }
            have = lv < MaxLevel ? left : 0;
            need = lv < MaxLevel ? Need[lv - 1] : 0;
            return lv;
        }

        internal static List<string> BossesSeen(ItemDrop.ItemData item)
        {
            // Empty entries and duplicates are skipped, so a malformed list such as
            // "Eikthyr,,Eikthyr" yields one name.
            var list = new List<string>();
            var v = Get(item, BossKey);
            if (string.IsNullOrEmpty(v)) return list;
            foreach (var name in v.Split(','))
                if (name.Length > 0 && !list.Contains(name)) list.Add(name);
            return list;
        }

        // Найдальший бос, якого пережили з цим вороном на плечі.
        internal static int Tier(ItemDrop.ItemData item)
        {
            // Takes the highest Bosses index + 1 among credited names. An unknown name gives
            // IndexOf −1, contributing 0. Eikthyr plus Bonemass give 3, and the clamp keeps the
            // result inside Base.
            var saw = 0;
            foreach (var prefab in BossesSeen(item))
            {
                var i = Array.IndexOf(Bosses, prefab);
                if (i + 1 > saw) saw = i + 1;
            }
            return Mathf.Clamp(saw, 0, Base.Length - 1);
        }

        internal static float RangeOf(ItemDrop.ItemData item)
        {
            // Linear from Range at level 1 to RangeTop at level 20, rounded to whole metres: level
            // 10 gives 30 + 70 × 9/19 ≈ 63.
            return Mathf.Round(Mathf.Lerp(Range, RangeTop, (Level(item) - 1) / 19f));
        }

        /// <summary>
        /// Same formula as Blow but for a chosen tier, which Credit uses to show damage before and
        /// after a new boss; the tier is clamped into Base.
        /// </summary>
        internal static float BlowWithTier(bool munin, ItemDrop.ItemData item, int tier)
        {
            var bonus = TrainBonus(item) + TrustBonus(item) + FedBonus(item);
            return Base[Mathf.Clamp(tier, 0, Base.Length - 1)] * (munin ? MuninMul : 1f)
                   * (1f + bonus / 100f) * StarveMul(item);
        }

        internal static string Why(bool munin, ItemDrop.ItemData item)
        {
            // Recomputes each factor with the same helpers as Blow and CritChance, so the
            // breakdown adds up to the real blow. Tier 0 selects the "no boss yet" text, so
            // BossNames[tier − 1] is read only for tiers 1 to 7.
            int tier = Tier(item);
            var baseV = BaseOf(munin, item);
            var train = TrainBonus(item);
            var trust = TrustBonus(item);
            var fed = FedBonus(item);
            var sum = train + trust + fed;
            var blow = Blow(munin, item);
            var starve = StarveMul(item);
            var by = tier == 0 ? "ще жодного боса з ним на плечі" : "найдальший бос, переможений з ним: " + BossNames[tier - 1];
            return "Основа: " + R(baseV) + " (" + by + (munin ? "; Мунін б'є на " + R((MuninMul - 1f) * 100f) + "% сильніше" : "") + ")"
                + "\n+ вишкіл " + Level(item) + "-го рівня: +" + R(train) + "%"
                + "\n+ довіра " + Trust.Level(item) + "-го рівня: +" + R(trust) + "%"
                + "\n+ ситий: " + (fed > 0f ? "+" + R(fed) + "% (ще " + RavenAbilities.Clock(FedLeft(item)) + ")"
                    : "0% (нагодуй — " + R(FedMinutes) + " хв по +" + R(FedPct) + "%)")
                + "\n" + (starve < 1f ? "<color=#FF6B6B>× голод: −" + R(Trust.StarveStrikePct) + "% (не їв з учора — нагодуй)</color>\n" : "")
                + "= " + R(baseV) + " × " + (1f + sum / 100f).ToString("0.00")
                + (starve < 1f ? " × " + starve.ToString("0.00") : "") + " = " + R(blow)
                + "\n\nКрит — удар ×2 = " + R(blow * 2f) + "."
                + "\nШанс криту " + R(CritChance(munin, item)) + "%: від вишколу " + R(Lerp(munin ? MuninCrit : HuginCrit, Level(item))) + "%"
                + " + " + R(CritBonus) + "% + довіра " + R(Mathf.Max(0, Trust.Level(item) - 1) * CritPerTrust) + "%."
                + "\nХто не помітив ворона, отримує перший удар критом (крім як у Тіні)."
                + "\n\nУдар не залежить від твоєї зброї. Боса один виліт ранить не більше ніж на "
                + R((munin ? BossCapMunin : BossCapHugin) * 100f) + "% здоров'я.";
        }

        private static string R(float v)
        {
            // Rounds to the nearest whole number for display; Unity's rounding sends .5 to the
            // even neighbour.
            return Mathf.RoundToInt(v) + "";
        }

        internal static float FedLeft(ItemDrop.ItemData item)
        {
            // Seconds left on the fed timer kept under FedAtKey; a null item counts as unfed.
            return item == null ? 0f : WorldTime.Left(item.m_customData, FedAtKey);
        }

        internal static void Fed(ItemDrop.ItemData item)
        {
            // Starts the timer at FedMinutes × 60 seconds; nothing is stored when FedMinutes is
            // zero or negative.
            if (item != null && FedMinutes > 0f) WorldTime.Set(item.m_customData, FedAtKey, FedMinutes * 60f);
        }

        /// <summary>
        /// Level 1 and trust level 1 add nothing; each bonus grows from the second level.
        /// </summary>
        internal static float TrainBonus(ItemDrop.ItemData item) { return (Level(item) - 1) * TrainPct; }
        internal static float TrustBonus(ItemDrop.ItemData item) { return Mathf.Max(0, Trust.Level(item) - 1) * TrustPct; }
        internal static float FedBonus(ItemDrop.ItemData item) { return FedLeft(item) > 0f ? FedPct : 0f; }

        internal static float StarveMul(ItemDrop.ItemData item)
        {
            // A starving raven keeps 1 − StarveStrikePct/100 of its blow. The clamp keeps the
            // factor between 0 and 1 whatever the percent is set to.
            return Trust.Starving(item) ? Mathf.Clamp01(1f - Trust.StarveStrikePct / 100f) : 1f;
        }

        internal static float BaseOf(bool munin, ItemDrop.ItemData item)
        {
            return Base[Tier(item)] * (munin ? MuninMul : 1f);
        }

        /// <summary>
        /// Worked example: Munin at tier 2 has base 70 × 1.2 = 84. At training level 5 (12%), trust
        /// level 3 (10%) and fed (20%), the bonus is 42%, so the blow is 84 × 1.42 ≈ 119.3, before
        /// any starve factor.
        /// </summary>
        internal static float Blow(bool munin, ItemDrop.ItemData item)
        {
            var tier = Tier(item);
            var bonus = TrainBonus(item) + TrustBonus(item) + FedBonus(item);
            return Base[tier] * (munin ? MuninMul : 1f) * (1f + bonus / 100f) * StarveMul(item);
        }

        /// <summary>
        /// Mathf.Lerp clamps t, so levels outside 1 to 20 stay at the pair's ends.
        /// </summary>
        private static float Lerp(float[] range, int level)
        {
            return Mathf.Lerp(range[0], range[1], (level - 1) / 19f);
        }

        // Шанс криту: вишкіл + надбавка + довіра, не більше 90%.
        internal static float CritChance(bool munin, ItemDrop.ItemData item)
        {
            // Hugin at level 1 and trust 1: 15 + 10 + 0 = 25%. At level 20 and trust 5: 35 + 10 +
            // 20 = 65%.
            float c = Lerp(munin ? MuninCrit : HuginCrit, Level(item))
                + CritBonus + Mathf.Max(0, Trust.Level(item) - 1) * CritPerTrust;
            return Mathf.Clamp(c, 0f, 90f);
        }
        /// <summary>
        /// In Launch only the first target rolls these burst chances.
        /// </summary>
        internal static float DoubleChance(bool munin, ItemDrop.ItemData item)
        {
            return Lerp(munin ? MuninDouble : HuginDouble, Level(item));
        }
        internal static float TripleChance(bool munin, ItemDrop.ItemData item)
        {
            return Lerp(munin ? MuninTriple : HuginTriple, Level(item));
        }

        internal static string Refused(Player p)
        {
            // A non-null string is the refusal text; null means the strike may go.
            if (Dome.Inside(p.transform.position)) return "Під куполом ніхто не б'ється — і ворон теж";
            return null;
        }

        internal static bool Busy(Player p, bool munin)
        {
            return StrikeFlight.Out(p, munin);
        }

        /// <summary>
        /// Counts a flight only when a target exists. The count is raised before lvGot is read, so
        /// lvGot &gt; lvSpent means this very flight crossed a Need threshold. Blow is read
        /// afterwards and already includes the new level.
        /// </summary>
        internal static string Launch(Player p, bool munin, ItemDrop.ItemData item)
        {
            var all = Targets(p, munin, RangeOf(item));
            int lvSpent = Level(item);
            if (all.Count > 0) Put(item, XpKey, (Flights(item) + 1).ToString());
            var lvGot = Level(item);

            // План усіх дзьобань наперед: кожне, долетівши, завдає свій удар.
            var plan = new List<Peck>();
            bool crit = false, combo = false;
            float critChance = CritChance(munin, item);
            float doubleChance = DoubleChance(munin, item), tripleChance = TripleChance(munin, item);
            foreach (var c in all)
            {
                int bursts = 1;
                // One roll chooses the burst count. At Hugin level 1 (triple 2, double 10), a roll
                // below 2 gives three bursts, 2 to 12 gives two, and anything else gives one.
                double roll = Rng.NextDouble() * 100;
                // Reference comparison, so only the primary target can get extra bursts; Munin's
                // extra targets always get one.
                if (c == all[0])
                {
                    if (roll < tripleChance) bursts = 3;
                    else if (roll < tripleChance + doubleChance) bursts = 2;
                }
                if (bursts > 1) combo = true;
                // Awareness is sampled while planning. An unaware target's first burst is a sure
                // crit, except while Shadow is on.
                bool freshPeek = Unaware(c) && !Shadow.On(p);
                for (int n = 0; n < bursts; n++)
                {
                    // Later bursts, and the first burst on an aware target, roll against
                    // critChance one by one.
                    var isCrit = (n == 0 && freshPeek) || Rng.NextDouble() * 100 < critChance;
                    if (isCrit) crit = true;
                    plan.Add(new Peck { Target = c, Id = c.GetZDOID(), Crit = isCrit });
                }
            }

            // The miss point is computed even when there are targets; it is passed to both the
            // local flight and the network message.
            var miss = MissPoint(p, RangeOf(item));
            var target = all.Count > 0
                ? (Localization.instance != null ? Localization.instance.Localize(all[0].m_name) : all[0].m_name)
                : null;
            var blow = Blow(munin, item);
            // Shared by every peck of this flight, so the boss cap in Hit spans all bursts and
            // targets.
            var capLeft = new Dictionary<Character, float>();
            var tally = new Tally();
            var range = RangeOf(item);
            // Compared with range in Report to tell the player that an obstacle cut the flight
            // short.
            var flown = Vector3.Distance(p.GetEyePoint(), miss);

            // Що скаже ворон: новий рівень, промах, крит, серія або звичайний удар.
            var what = munin ? "mstrike" : "hstrike";
            // The line spoken follows a fixed priority: level-up, then miss, then crit, then combo
            // (extra bursts, or Munin reaching more than one target), then a plain strike.
            var say = lvGot > lvSpent ? what + "_level"
                : plan.Count == 0 ? what + "_miss"
                : crit ? what + "_crit"
                : combo || (munin && all.Count > 1) ? what + "_combo"
                : what;

            // StrikeFlight calls the first callback with a plan index and the raven's position for
            // each peck that lands. The second runs at the end. Composer.Extra is cleared before
            // and after speaking, so the target name reaches only this one line.
            StrikeFlight.Fly(p, munin, plan, miss, (k, at) => Hit(p, munin, plan[k], blow, capLeft, at, tally),
                () =>
                {
                    Report(p, munin, tally, plan.Count == 0, range, flown);
                    if (p != null && !p.IsDead())
                    {
                        Composer.Extra.Clear();
                        if (target != null) Composer.Extra["target"] = target;
                        RavenSkills.StrikeSay(munin, say);
                        Composer.Extra.Clear();
                    }
                });
            // Sent after the local flight starts; receivers skip their own session, so the sender
            // never replays itself.
            Send(p, munin, plan, miss);

            if (lvGot > lvSpent)
            {
                RavenMsg.Center(p, Plugin.RavenName(munin) + ": вишкіл " + lvGot + "-го рівня! Удар сильніший.", 1);
                RavenFx.Play("sfx_levelup", p.transform.position, Quaternion.identity);
            }
            return say;
        }

        // Ціль — те, на що дивиться камера; без камери — напрям гравця.
        private static Transform Aim()
        {
            var cam = Utils.GetMainCamera();
            // Falls back to the local player's transform, not p, when no main camera exists.
            return cam != null ? cam.transform : Player.m_localPlayer.transform;
        }

        // На перешкоді по курсу точка відходить від неї на MissClear і піднімається
        // над землею й водою — ворон стане біля стіни, не всередині.
        private static Vector3 MissPoint(Player p, float range)
        {
            var aim = Aim();
            var eye = p.GetEyePoint();
            var fwd = aim.forward;
            // How far the eye lies ahead of the camera along the view. With a camera 4 m behind
            // the eye, the ray runs range + 4, so the reach counts roughly from the player.
            var eyeAhead = Mathf.Max(0f, Vector3.Dot(eye - aim.position, fwd));
            var maxDist = range + eyeAhead;
            RaycastHit hit;
            var pt = aim.position + fwd * maxDist;
            // If the camera ray hits something, the point is pulled back MissClear along the ray.
            if (Physics.Raycast(aim.position, fwd, out hit, maxDist, Sight, QueryTriggerInteraction.Ignore))
                pt = hit.point - fwd * MissClear;

            // Від очей гравця до точки теж не має бути перешкоди.
            var toAim = pt - eye;
            // A 0.3 m sphere cast from the eye catches obstacles between the player and the point
            // that the camera ray missed. The point stays at least 1 m out; the cast is skipped
            // when the point is within 0.1 m of the eye.
            if (toAim.sqrMagnitude > 0.01f && Physics.SphereCast(eye, 0.3f, toAim.normalized,
                    out hit, toAim.magnitude, Sight, QueryTriggerInteraction.Ignore))
                pt = eye + toAim.normalized * Mathf.Max(1f, hit.distance - MissClear);
            // Ground is the highest of terrain height, any collider found up to 50 m below the
            // point, and water level. The point is then lifted to at least MissClear above it.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pt) : float.MinValue;
            if (Physics.Raycast(pt + Vector3.up * 0.5f, Vector3.down, out hit, 50f, Sight, QueryTriggerInteraction.Ignore))
                ground = Mathf.Max(ground, hit.point.y);
            if (ZoneSystem.instance != null) ground = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
            if (pt.y < ground + MissClear) pt.y = ground + MissClear;
            return pt;
        }

        private static int Sight
        {
            get
            {
                // Zero marks "not built yet"; the mask is built on first use and cached in _sight.
                if (_sight == 0)
                    _sight = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
                return _sight;
            }
        }
        private static int _sight;

        internal static bool SeenFrom(Vector3 from, Character c)
        {
            // Only colliders on the Sight layers block the line, so creatures and players do not
            // hide each other.
            return !Physics.Linecast(from, c.GetCenterPoint(), Sight, QueryTriggerInteraction.Ignore);
        }

        internal static bool Seen(Player p, Character c)
        {
            return SeenFrom(p.GetEyePoint(), c);
        }

        // Мунін добирає ще до двох цілей біля першої, яких з неї видно.
        internal static List<Character> Targets(Player p, bool munin, float range)
        {
            var list = new List<Character>();
            var aim = Aim();
            var eye = aim.position;
            var fwd = aim.forward;
            Character inCone = null, look = null, near = null;
            float bestCone = float.MaxValue, bestLook = float.MaxValue, bestNear = float.MaxValue;

            foreach (var c in Character.GetAllCharacters())
            {
                if (!Prey(p, c)) continue;
                var d = Vector3.Distance(p.transform.position, c.transform.position);
                if (d > range || !Seen(p, c)) continue;
                var to = c.GetCenterPoint() - eye;
                var off = Vector3.Angle(fwd, to);
                // Для великих і близьких цілей конус ширший.
                float angle = Mathf.Max(AimDegrees,
                    Mathf.Atan2(c.GetRadius() + 0.6f, Mathf.Max(0.5f, to.magnitude)) * Mathf.Rad2Deg);
                float score = off + d * 0.15f;
                if (off <= angle && score < bestCone) { bestCone = score; inCone = c; }
                if (off <= 70f && score < bestLook) { bestLook = score; look = c; }
                if (d < bestNear) { bestNear = d; near = c; }
            }

            // Falls back from the cone to the 70° view and then to the nearest visible prey at any
            // angle; an empty list means a miss.
            var best = inCone != null ? inCone : look != null ? look : near;
            if (best == null) return list;
            list.Add(best);
            // Hugin strikes a single target.
            if (!munin) return list;

            var nearFirst = new List<Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == best || !Prey(p, c)) continue;
                // Munin's extras must be within MuninReach of the first target and visible from
                // its centre; their distance from the player is not checked.
                if (Vector3.Distance(c.transform.position, best.transform.position) < MuninReach
                    && SeenFrom(best.GetCenterPoint(), c)) nearFirst.Add(c);
            }
            nearFirst.Sort((a, b) => Vector3.Distance(a.transform.position, best.transform.position)
                .CompareTo(Vector3.Distance(b.transform.position, best.transform.position)));
            // Sorted nearest-first and capped at three targets in all.
            for (int i = 0; i < nearFirst.Count && list.Count < 3; i++) list.Add(nearFirst[i]);
            return list;
        }

        internal static bool Prey(Player p, Character c)
        {
            // Players, the dead, tamed creatures and those mid-taming are never prey.
            if (c == null || c == p || c.IsDead() || c is Player || c.IsTamed()) return false;
            if (BeingTamed(c)) return false;
            // Humanoids count only when BaseAI calls them hostile to the player; the faction check
            // below also excludes player-side and Dverger characters.
            if (c is Humanoid && !BaseAI.IsEnemy(p, c)) return false;
            switch (c.GetFaction())
            {
                case Character.Faction.Players:
                case Character.Faction.PlayerSpawned:
                case Character.Faction.Dverger:
                    return false;
            }
            // A valid ZNetView is required because each Peck carries the target's ZDOID for the
            // network.
            var z = c.GetComponent<ZNetView>();
            return z != null && z.IsValid();
        }

        internal static bool BeingTamed(Character c)
        {
            var tame = c.GetComponent<Tameable>();
            var z = c.GetComponent<ZNetView>();
            var zdo = z != null && z.IsValid() ? z.GetZDO() : null;
            if (tame == null || zdo == null) return false;
            // The taming timer starts at m_tamingTime. A drop of more than one second means taming
            // is underway.
            if (zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime) < tame.m_tamingTime - 1f) return true;
            // Його годували і він не голодний — приручається, не б'ємо.
            return zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) != 0L && !tame.IsHungry();
        }

        internal static bool Unaware(Character c)
        {
            // A character with no BaseAI counts as aware, so it never gets the free first-burst
            // crit.
            var ai = c != null ? c.GetComponent<BaseAI>() : null;
            return ai != null && !ai.IsAlerted();
        }

        private static void Report(Player p, bool munin, Tally t, bool none, float range, float flown)
        {
            if (p == null || p.IsDead()) return;
            var raven = munin ? "Кігті" : "Удар в очі";
            string msg;
            // Also covers a flight whose targets all died or vanished before any peck landed,
            // leaving the tally empty.
            if (none || t.Order.Count == 0)
            {
                // The obstacle note appears only when the flight stopped more than 3 m short of
                // full range.
                msg = "нікого в межах " + R(range) + " м" + (flown < range - 3 ? " · пролетів " + R(flown) + " м, далі перешкода" : "");
            }
            else
            {
                var parts = new List<string>();
                // Targets are listed in order of first hit. Names were captured at that hit, so
                // dead or destroyed targets still show.
                foreach (var c in t.Order)
                {
                    var hits = t.Hits[c];
                    var crits = t.Crits[c];
                    var effects = new List<string>();
                    // Picks the Ukrainian plural form: counts below 5 use "удари", larger ones
                    // "ударів".
                    if (hits > 1) effects.Add(hits + (hits < 5 ? " удари" : " ударів"));
                    if (crits > 0) effects.Add(crits > 1 ? "крит ×" + crits : "крит");
                    if (c == null || c.IsDead()) effects.Add("вбито");
                    else effects.Add(munin ? "кровотеча" : "осліплено");
                    parts.Add(t.Names[c] + " −" + R(t.Dealt[c]) + (effects.Count > 0 ? " (" + string.Join(", ", effects.ToArray()) + ")" : ""));
                }
                msg = string.Join(" · ", parts.ToArray());
            }
            p.Message(MessageHud.MessageType.TopLeft, raven + ": " + msg, 0,
                AbilityIcons.For(munin ? "mstrike" : "hstrike", munin));
        }

        /// <summary>
        /// Applies one peck. A crit doubles the blow. For bosses, capLeft starts at max health ×
        /// cap and shrinks with each peck: 5000 HP × 0.05 = 250 for Munin. A 240 crit leaves 10,
        /// the next peck deals 10, and later pecks are at most 0.5 and are skipped.
        /// </summary>
        private static void Hit(Player p, bool munin, Peck peck, float blow,
            Dictionary<Character, float> capLeft, Vector3 from, Tally tally)
        {
            var c = peck.Target;
            if (c == null || c.IsDead() || p == null) return;
            var v = blow * (peck.Crit ? 2f : 1f);
            if (c.IsBoss())
            {
                float left;
                if (!capLeft.TryGetValue(c, out left)) left = c.GetMaxHealth() * (munin ? BossCapMunin : BossCapHugin);
                v = Mathf.Min(v, left);
                capLeft[c] = left - v;
                if (v <= 0.5f) return;
            }
            var hit = new HitData();
            // Munin deals slash, Hugin pierce. Munin also pushes and staggers harder.
            if (munin) hit.m_damage.m_slash = v; else hit.m_damage.m_pierce = v;
            hit.m_point = c.GetCenterPoint();
            var dir = c.GetCenterPoint() - from;
            // Falls back to the target's own forward axis when the raven is almost at the hit
            // point.
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : c.transform.forward;
            hit.m_pushForce = munin ? 12f : 4f;
            hit.m_staggerMultiplier = munin ? 1.2f : 0.4f;
            hit.m_backstabBonus = 1f;
            // Unblockable and undodgeable, with no weapon skill, so the player's gear and skills
            // do not enter the hit.
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_ranged = true;
            hit.m_skill = Skills.SkillType.None;
            // Мітка −(1 + шкода): за нею Cut повертає шкоду до задуманої.
            hit.m_skillRaiseAmount = Marker - v;
            hit.SetAttacker(p);
            c.Damage(hit);
            // Read before tally.Add, so it is true only for this flight's first peck on the
            // target.
            var first = tally == null || !tally.Dealt.ContainsKey(c);
            if (tally != null) tally.Add(c, v, peck.Crit);
            // Мітка й кровотеча — лише на перше влучання.
            if (first)
            {
                Marks.Put(c, munin);
                // capLeft is passed along with the blow, so the bleed receives this flight's
                // remaining boss budget.
                if (munin) Marks.StartBleed(p, c, blow, capLeft, null);
            }
            if (peck.Crit && DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Weak, hit.m_point + Vector3.up * 0.6f, "КРИТ ×2", false);
        }

        // Якщо шкоду удару ворона щось збільшило, повертаємо її до задуманої.
        internal static void Cut(HitData hit)
        {
            // Ignores any hit whose m_skillRaiseAmount is above Marker, that is, any hit not
            // tagged by Hit.
            if (hit == null || hit.m_skillRaiseAmount > Marker) return;
            var v = Marker - hit.m_skillRaiseAmount;
            var total = hit.GetTotalDamage();
            // Only scales down. A tagged 45 that other modifiers raised to 60 is multiplied by
            // 0.75; a lowered total is left alone.
            if (total > v && total > 0f) hit.m_damage.Modify(v / total);
        }

        private static void Send(Player p, bool munin, List<Peck> plan, Vector3 miss)
        {
            if (ZRoutedRpc.instance == null) return;
            // Іншим гравцям шлемо лише політ: цілі, крити й точку промаху.
            var pkg = new ZPackage();
            // Layout: player ZDOID, Munin flag, miss point, peck count, then an ID and crit flag
            // per peck. OnStrike reads them in this same order.
            pkg.Write(p.GetZDOID());
            pkg.Write(munin);
            pkg.Write(miss);
            pkg.Write(plan.Count);
            foreach (var pk in plan) { pkg.Write(pk.Id); pkg.Write(pk.Crit); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
        }

        private static void OnStrike(long sender, ZPackage pkg)
        {
            try
            {
                // The sender already runs the flight locally, so its own message is ignored.
                if (sender == ZDOMan.GetSessionID()) return;
                var pid = pkg.ReadZDOID();
                var munin = pkg.ReadBool();
                var miss = pkg.ReadVector3();
                int n = pkg.ReadInt();
                var plan = new List<Peck>();
                for (int i = 0; i < n; i++)
                {
                    var cid = pkg.ReadZDOID();
                    var crit = pkg.ReadBool();
                    var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(cid) : null;
                    var t = go != null ? go.GetComponent<Character>() : null;
                    // Targets that this client cannot find are dropped, and the replay flies only
                    // to those it knows.
                    if (t != null) plan.Add(new Peck { Target = t, Id = cid, Crit = crit });
                }
                foreach (var wp in Player.GetAllPlayers())
                {
                    if (wp == null || wp.GetZDOID() != pid) continue;
                    var me = Player.m_localPlayer;
                    // Replays are skipped for strikes more than 120 m from the local player.
                    if (me != null && Vector3.Distance(me.transform.position, wp.transform.position) > 120f) return;
                    // No hit callback is passed here, so remote replays only show the flight and
                    // deal no damage.
                    StrikeFlight.Fly(wp, munin, plan, miss, null);
                    return;
                }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Strike message unreadable: " + e.Message); }
        }

        // Боси, бій з якими почався, поки ворон був на плечі.
        internal static void Watch(Player p)
        {
            // Delivers due announcements first, then refreshes fight state.
            if (p == null) return;
            if (Later.Count > 0) TellLater(p);
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            // A raven that is away, inactive or under the player's Dome gets no credit for fights;
            // the Dome condition applies only to Hugin.
            if (hugin != null) { if (Trust.Away(hugin) || !Trust.Active(hugin) || Dome.Mine()) hugin = null; }
            if (munin != null) { if (Trust.Away(munin) || !Trust.Active(munin)) munin = null; }
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsBoss() || c.IsDead()) continue;
                var pf = Utils.GetPrefabName(c.gameObject);
                if (Array.IndexOf(Bosses, pf) < 0) continue;
                Fight f;
                if (!Fights.TryGetValue(c, out f))
                {
                    // A new fight starts only within WatchRange; once recorded, its position keeps
                    // updating at any distance.
                    if (Vector3.Distance(p.transform.position, c.transform.position) > WatchRange) continue;
                    // Ворону бій зараховується, лише якщо бос ще був при повному здоров'ї.
                    var fresh = c.GetHealthPercentage() >= 0.98f;
                    Fights[c] = f = new Fight { Prefab = pf, Hugin = fresh ? hugin : null, Munin = fresh ? munin : null };
                }
                f.Last = c.transform.position;
                // Swapping or removing a raven mid-fight cancels its credit, because credit needs
                // the same item instance throughout.
                if (f.Hugin != null && !ReferenceEquals(f.Hugin, hugin)) f.Hugin = null;
                if (f.Munin != null && !ReferenceEquals(f.Munin, munin)) f.Munin = null;
            }
            List<Character> gone = null;
            foreach (var kv in Fights)
            {
                // Зниклого боса тримаємо ще 15 секунд — раптом надійде звістка про його смерть.
                bool drop;
                // A destroyed boss compares equal to null in Unity. It is kept for 15 s from the
                // first time that is noticed, so a late death message can still match.
                if (kv.Key == null)
                {
                    if (kv.Value.GoneAt <= 0f) kv.Value.GoneAt = Time.time;
                    drop = Time.time - kv.Value.GoneAt > 15f;
                }
                else
                    drop = !kv.Key.IsDead() && Vector3.Distance(p.transform.position, kv.Key.transform.position) > WatchRange * 2;
                if (drop) { if (gone == null) gone = new List<Character>(); gone.Add(kv.Key); }
            }
            // Removal happens after the loop, because a Dictionary cannot change while it is being
            // enumerated.
            if (gone != null) foreach (var c in gone) Fights.Remove(c);
        }

        internal static void ResetFights()
        {
            // Clears both fights and pending announcements.
            Fights.Clear();
            Later.Clear();
        }

        internal static void BossDied(Character c)
        {
            // Only bosses listed in Bosses are broadcast; prefab and position let receivers match
            // their own Fights entry.
            if (c == null || !c.IsBoss() || ZRoutedRpc.instance == null) return;
            var pf = Utils.GetPrefabName(c.gameObject);
            if (Array.IndexOf(Bosses, pf) < 0) return;
            var pkg = new ZPackage();
            pkg.Write(pf);
            pkg.Write(c.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcBoss, pkg);
        }

        private static void OnBossDown(long sender, ZPackage pkg)
        {
            try
            {
                var pf = pkg.ReadString();
                var pos = pkg.ReadVector3();
                var p = Player.m_localPlayer;
                if (p == null) return;
                Character key = null;
                Fight f = null;
                foreach (var kv in Fights)
                {
                    // The first fight with the same prefab whose last known position is within 40
                    // m of the death is taken.
                    if (kv.Value.Prefab == pf && Vector3.Distance(kv.Value.Last, pos) < 40f)
                    { key = kv.Key; f = kv.Value; break; }
                }
                if (f == null) return;
                // The fight is removed before the distance check, so a player too far away loses
                // it for good.
                Fights.Remove(key);
                // Далеко від місця смерті — не зараховуємо.
                if (Vector3.Distance(p.transform.position, pos) > WatchRange * 1.5f) return;
                // Credit runs separately for each raven; each checks its own start-of-fight item
                // against what is worn now.
                Memory.OnBoss(p, pf);
                ItemDrop.ItemData hu, mu;
                RavenItem.Worn(p, out hu, out mu);
                Credit(p, false, f.Hugin, hu, pf);
                Credit(p, true, f.Munin, mu, pf);
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Boss message unreadable: " + e.Message); }
        }

        // Новий бос записується ворону, який був на плечі від початку бою до кінця.
        private static void Credit(Player p, bool munin, ItemDrop.ItemData atStart, ItemDrop.ItemData now, string pf)
        {
            // Credits only the same item worn when the fight began, and only once per boss.
            // Example: tier 3 plus Moder (index 3) gives tier 4, so the shown blow goes from the
            // 95 base to the 120 base with unchanged bonuses.
            if (atStart == null || !ReferenceEquals(atStart, now)) return;
            var seen = BossesSeen(now);
            if (seen.Contains(pf)) return;
            int before = Tier(now);
            seen.Add(pf);
            Put(now, BossKey, string.Join(",", seen.ToArray()));
            int after = Tier(now);
            int i = Array.IndexOf(Bosses, pf);
            // When the tier does not rise (an earlier boss), the message just names the boss
            // instead of showing stronger damage.
            var deeper = after > before;
            var blowBefore = BlowWithTier(munin, now, before);
            var blowAfter = BlowWithTier(munin, now, after);
            Later.Add(new News
            {
                // Мунін озивається на кілька секунд пізніше.
                At = Time.time + 6f + (munin ? 3f : 0f),
                Munin = munin,
                Tag = deeper ? "strike_stronger" : "strike_boss",
                Corner = Plugin.RavenName(munin) + (deeper
                    ? ": удар сильнішає — " + R(blowBefore) + " → " + R(blowAfter)
                    : " бачив, як упав " + BossNames[i])
            });
        }

        private static void TellLater(Player p)
        {
            // Walks backwards so RemoveAt does not skip the next entry. Due items are removed even
            // when the player is dead, and then are never shown.
            for (int e = Later.Count - 1; e >= 0; e--)
            {
                var n = Later[e];
                if (Time.time < n.At) continue;
                Later.RemoveAt(e);
                if (p == null || p.IsDead()) continue;
                p.Message(MessageHud.MessageType.TopLeft, n.Corner, 0);
                ScreamFx.Caw(p, n.Munin ? 0.85f : 1.1f, 0.8f);
                RavenSkills.StrikeSay(n.Munin, n.Tag);
            }
        }

        /// <summary>
        /// Target is the local object that Hit damages; Id is what travels over the network and is
        /// resolved again on each receiver.
        /// </summary>
        internal sealed class Peck
        {
            public Character Target;
            public ZDOID Id;
            public bool Crit;
        }

        /// <summary>
        /// Hugin and Munin hold the item instances eligible for credit, or null when none is. Last
        /// is the boss position used for matching, and GoneAt is when the boss was first found
        /// destroyed.
        /// </summary>
        private sealed class Fight
        {
            public string Prefab;
            public ItemDrop.ItemData Hugin;
            public ItemDrop.ItemData Munin;
            public Vector3 Last;
            public float GoneAt;
        }

        /// <summary>
        /// At is a Time.time deadline; Tag picks the spoken line and Corner the top-left text.
        /// </summary>
        private sealed class News
        {
            public float At;
            public bool Munin;
            public string Tag;
            public string Corner;
        }

        /// <summary>
        /// Per-target totals for one flight, keyed by Character, with Order keeping first-hit order
        /// for Report.
        /// </summary>
        private sealed class Tally
        {
            public readonly List<Character> Order = new List<Character>();
            public readonly Dictionary<Character, float> Dealt = new Dictionary<Character, float>();
            public readonly Dictionary<Character, int> Hits = new Dictionary<Character, int>();
            public readonly Dictionary<Character, int> Crits = new Dictionary<Character, int>();
            public readonly Dictionary<Character, string> Names = new Dictionary<Character, string>();

            public void Add(Character c, float v, bool crit)
            {
                // The first peck on a target creates its entries and records its localized name at
                // that moment.
                if (!Dealt.ContainsKey(c))
                {
                    Order.Add(c);
                    Dealt[c] = 0f;
                    Hits[c] = 0;
                    Crits[c] = 0;
                    Names[c] = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
                }
                Dealt[c] += v;
                Hits[c]++;
                if (crit) Crits[c]++;
            }
        }
    }
}

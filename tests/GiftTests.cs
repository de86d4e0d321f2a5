/*
 * Tests each raven gift, the abilities pressed on a key or picked from the radial menu, against
 * one shared game world. Each test seats Hugin or Munin through Seat, fires a gift with Press,
 * then checks several things: the speech cards and corner messages, the power spent, trust, flags
 * on the player's ZDO and counters in the item's custom data. Time moves only through Loop.Run and
 * Loop.Frame, so flights, cooldowns and healing resolve in simulated seconds. The constructor
 * records the minimap pins that already exist so that Dispose can remove the ones a test adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>
    /// The named collection makes every test here share the same World fixture, which the
    /// constructor receives, and xUnit does not run tests in one collection in parallel, so each
    /// test sees a world the previous one cleared.
    /// </summary>
    [Collection("world")]
    public sealed class GiftTests : IDisposable
    {
        private readonly World _world;
        private readonly Player _p;
        private readonly List<Minimap.PinData> _pins;

        public GiftTests(World world)
        {
            _world = world;
            _p = world.Player;
            // ToList takes a separate snapshot, so pins added later do not show up in it; Dispose
            // and the scout test compare the live pin list against this copy.
            _pins = Minimap.instance.m_pins.ToList();
        }

        public void Dispose()
        {
            // Only pins missing from the snapshot are removed, such as the enemy pins the scout
            // adds, so pins that existed before the test stay.
            Minimap.instance.m_pins.RemoveAll(pin => !_pins.Contains(pin));
            _world.Clear();
        }

        // A raven on the shoulder with quirks that touch no gift, its arrival lines cleared away.
        private ItemDrop.ItemData Seat(bool munin, int level = 0, float power = 0f)
        {
            ItemDrop.ItemData item = _world.Seat(munin, level, power);
            // Fixed quirk values replace whatever the seated raven rolled, Munin getting armor and
            // Hugin carry weight, so power and damage figures in the tests do not vary from run to
            // run.
            item.m_customData["RavenWatch_bonus"] = munin ? "armor=2" : "carry=25";
            item.m_customData["RavenWatch_minus"] = "noise=0.1";
            // One second lets the arrival lines appear before they are cleared; clearing first
            // would leave them to be counted by Said.
            Loop.Run(1f);
            RavenSpeech.Clear(_p.gameObject);
            return item;
        }

        // Binds the gift to X alone and presses it.
        private static void Press(string id)
        {
            // Clearing every binding first means no other gift is still on X and fires alongside
            // the one named.
            RavenKeys.ClearAll();
            RavenKeys.Set(id, new KeyboardShortcut(KeyCode.X));
            World.Tap(KeyCode.X);
        }

        // The raven's lines still over the player.
        private string[] Said(bool munin)
        {
            // Cards marked Ending are fading out, so a line from an earlier press is not counted
            // as a new one.
            return UnityEngine.Object.FindObjectsByType<SpeechCard>(FindObjectsSortMode.None)
                .Where(c => c.Talker == _p.gameObject && c.IsMunin == munin && !c.Ending).Select(c => c.Text).ToArray();
        }

        [Fact]
        public void HuginsThoughtSaysALineAndEarnsTrustUpToTheDailyCap()
        {
            // Level 3 with 100 power is enough for a thought, and each press is expected to cost
            // exactly one power.
            ItemDrop.ItemData hugin = Seat(false, 3, 100f);
            float points = Trust.Points(hugin);
            int power = Power.Current(false);
            Press("thought");
            Assert.Single(Said(false));
            Assert.Equal(points + 1f, Trust.Points(hugin));
            Assert.Equal("1", hugin.m_customData["RavenWatch_talkToday"]);
            Assert.Equal(power - 1, Power.Current(false));

            // The counter is seeded at 9.5, so one more thought would make it 10.5, yet the stored
            // value becomes 10, which shows the daily count is clamped at its cap.
            hugin.m_customData["RavenWatch_talkToday"] = "9.5";
            // Five seconds pass between presses so the previous thought does not block the next
            // one.
            Loop.Run(5f);
            Press("thought");
            Assert.Equal("10", hugin.m_customData["RavenWatch_talkToday"]);
            Loop.Run(5f);
            points = Trust.Points(hugin);
            power = Power.Current(false);
            // At the cap a thought still costs one power but adds no trust, as the last two
            // asserts check.
            Press("thought");
            Assert.Equal(power - 1, Power.Current(false));
            Assert.Equal(points, Trust.Points(hugin));
        }

        [Fact]
        public void AnAsleepRavenOnlyGrumblesAtAThoughtOnItsOwnCooldown()
        {
            // Level 0 with no power leaves Munin asleep, yet a thought still produces one line.
            Seat(true);
            World.Shown(() => Press("mthought"));
            Assert.Single(Said(true));
            // A second press right away gets only the waiting message from the thought's own
            // cooldown, and the count of Munin's lines stays at one.
            Assert.Contains(World.Shown(() => Press("mthought")), m => m.StartsWith("Мунін тебе ігнорує. Зачекай "));
            Assert.Single(Said(true));
        }

        [Fact]
        public void HuginsScoutClearsTheMapAndComesBackWithEnemyOreAndDungeonPins()
        {
            // The player moves 3000 m along two axes, so the point 280 m ahead starts unexplored
            // and the reveal can be seen.
            _p.TeleportTo(_p.transform.position + new Vector3(3000f, 0f, 3000f), Quaternion.identity, false);
            Seat(false, 3, 100f);
            Character enemy = _world.Creature("Greydwarf", new Vector3(40f, 0f, 0f));
            GameObject trophy = ObjectDB.instance.GetItemPrefab("TrophyGreydwarf");
            // The enemy's drop is a trophy, and the scout's pin for it must use that trophy's
            // icon.
            enemy.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy });
            // Copper is placed ahead and silver behind, but the expected report lists only copper,
            // once.
            _world.Spawn<MineRock5>("rock", new Vector3(0f, 0f, 30f)).m_dropItems.m_drops.Add(
                new DropTable.DropData { m_item = Host.MakeItem("CopperOre", ItemDrop.ItemData.ItemType.Material, 50) });
            _world.Spawn<MineRock5>("rock", new Vector3(0f, 0f, -30f)).m_dropItems.m_drops.Add(
                new DropTable.DropData { m_item = Host.MakeItem("SilverOre", ItemDrop.ItemData.ItemType.Material, 50) });
            // The boss key is held only while the scout runs and is removed again once the raven
            // is back.
            _p.AddUniqueKey("defeated_gdking");
            // A location with an interior is expected to appear in the report as a dungeon.
            _world.Spawn<Location>("Crypt2", new Vector3(-60f, 0f, 0f)).m_hasInterior = true;
            Vector3 far = _p.transform.position + new Vector3(0f, 0f, 280f);
            Assert.False(Minimap.instance.IsExplored(far));
            Assert.Contains("Хугін полетів на розвідку. Дивись на мапу.", World.Shown(() => Press("scout")));
            Assert.True(Minimap.instance.IsExplored(far));
            // Twelve seconds cover the flight back, and the messages shown in that time carry the
            // report.
            string[] back = World.Shown(() => Loop.Run(12f));
            _p.RemoveUniqueKey("defeated_gdking");
            Assert.Same(trophy.GetComponent<ItemDrop>().m_itemData.GetIcon(),
                Minimap.instance.m_pins.Except(_pins).Single(pin => pin.m_name == "Greydwarf").m_icon);
            Assert.Contains("Хугін повернувся: ворогів поруч — 1.\nРуда поруч: $item_copperore ×1.\nПідземелля: поховальна камера.", back);
            // The clock runs on after the asserts so the scout's remaining time ends inside this
            // test rather than in the next one.
            Loop.Run(30f);
        }

        [Fact]
        public void HuginWillNotScoutFromUnderground()
        {
            Seat(false, 3, 100f);
            int power = Power.Current(false);
            // Inside an interior the scout is refused, and no power is charged for the refusal.
            _p.SetInInterior(true);
            Assert.Contains("Тут, під землею, Хугіну нікуди злетіти.\nВийди під небо — тоді й розвідаємо.", World.Shown(() => Press("scout")));
            Assert.Equal(power, Power.Current(false));
        }

        [Fact]
        public void HuginsLightHangsAWispOverThePlayerAndASecondPressPutsItOutForFree()
        {
            // At level 2 the light costs 20 power; the light is both a ZDO flag and a child object
            // named RavenWatch_Light under the player.
            Seat(false, 2, 100f);
            int power = Power.Current(false);
            ZDO zdo = _p.GetComponent<ZNetView>().GetZDO();
            Press("light");
            Assert.True(zdo.GetBool("RavenWatch_Light", false));
            Assert.NotNull(_p.transform.Find("RavenWatch_Light"));
            Assert.Equal(power - 20, Power.Current(false));
            // Putting the light out is free, so power stays 20 below where it started.
            Assert.Contains("Світляк Хугіна згас", World.Shown(() => Press("light")));
            Assert.False(zdo.GetBool("RavenWatch_Light", true));
            Assert.Equal(power - 20, Power.Current(false));
        }

        [Fact]
        public void HuginsLeapThrowsAJumpHighAndSparesTheFall()
        {
            Seat(false, 4, 200f);
            // The gift is pressed before the jump, so the jump it affects comes after it.
            Press("leap");
            float from = _p.transform.position.y, top = from;
            // Only the jump input is held while the jump plays out.
            _p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false);
            // At least ten frames run so the player has left the ground before IsOnGround can end
            // the loop, and 600 frames at most bound it if the player never lands.
            for (int i = 0; i < 600 && (i < 10 || !_p.IsOnGround()); i++)
            {
                Loop.Frame();
                top = Mathf.Max(top, _p.transform.position.y);
            }
            // The peak must be 11 to 16 m above the start.
            Assert.InRange(top - from, 11f, 16f);
            float health = _p.GetHealth();
            // A 20-point hit of the fall type must leave health unchanged, so the leap also
            // cancels fall damage.
            _p.Damage(new HitData(20f) { m_hitType = HitData.HitType.Fall });
            Assert.Equal(health, _p.GetHealth());
        }

        [Fact]
        public void HuginsShadowHidesThePlayerAndTheFirstBlowFromItHitsTripleAndStaggers()
        {
            Seat(false, 5, 200f);
            Press("shadow");
            // An AI greydwarf 1.5 m away does no harm in four seconds while the shadow hides the
            // player.
            Character enemy = _world.Creature("Greydwarf", new Vector3(0f, 0f, 1.5f), ai: true);
            float health = _p.GetHealth();
            Loop.Run(4f);
            Assert.Equal(health, _p.GetHealth());
            // Only the attack input is held, for 0.4 s, to land one blow from the shadow.
            _p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Loop.Run(0.4f);
            // That single blow must leave the enemy at 85 health and staggering, and it clears the
            // shadow flag on the player's ZDO.
            Assert.Equal(85f, enemy.GetHealth());
            Assert.True(enemy.IsStaggering());
            Assert.False(_p.GetComponent<ZNetView>().GetZDO().GetBool("RavenWatch_Shadow", true));
        }

        [Fact]
        public void HuginsDomeKeepsEveryoneUnderItUnhurtUntilPressedAgain()
        {
            Seat(false, 3, 200f);
            Press("dome");
            // An AI greydwarf stands within striking range of the player under the dome.
            _world.Creature("Greydwarf", new Vector3(0f, 0f, 1.5f), ai: true);
            float health = _p.GetHealth();
            Loop.Run(4f);
            Assert.Equal(health, _p.GetHealth());
            // A second press lifts the dome, after which three seconds are enough for the
            // greydwarf to do damage.
            Press("dome");
            Loop.Run(3f);
            Assert.True(_p.GetHealth() < health);
        }

        [Fact]
        public void TheDomeIsRefusedNearALivingBossAndUnderground()
        {
            Seat(false, 3, 200f);
            int power = Power.Current(false);
            // A boss 50 m away is close enough for the dome to be refused.
            Character boss = _world.Creature("Eikthyr", new Vector3(0f, 0f, 50f), boss: true);
            Assert.Contains("Біля боса Хугін купол не розкриє", World.Shown(() => Press("dome")));
            // The boss is removed before the underground check, so the second refusal comes from
            // being inside alone.
            UnityEngine.Object.Destroy(boss.gameObject);
            _p.SetInInterior(true);
            Assert.Contains("Під землею Хугін купол не розкриє", World.Shown(() => Press("dome")));
            // Neither refusal charges any power.
            Assert.Equal(power, Power.Current(false));
        }

        [Fact]
        public void ABossStillSeesThroughHuginsShadowUnlessTheShadowFoolsBosses()
        {
            Seat(false, 5, 400f);
            Press("shadow");
            // The boss and the troll stand at the same spot, so only the boss flag can explain why
            // one of them targets the player and the other does not.
            MonsterAI boss = _world.Creature("Eikthyr", new Vector3(0f, 0f, 10f), ai: true, boss: true).GetComponent<MonsterAI>();
            MonsterAI troll = _world.Creature("Troll", new Vector3(0f, 0f, 10f), ai: true).GetComponent<MonsterAI>();
            Loop.Run(0.5f);
            Assert.Same(_p, boss.GetTargetCreature());
            Assert.Null(troll.GetTargetCreature());
            // FoolsBosses is static and outlives this test, so the finally block sets it back even
            // if the assert fails.
            Shadow.FoolsBosses = true;
            try
            {
                Loop.Run(0.5f);
                Assert.Null(boss.GetTargetCreature());
            }
            finally { Shadow.FoolsBosses = false; }
        }

        [Fact]
        public void HuginsPeckFliesToTheEnemyLookedAtBlindsItAndCountsTheFlight()
        {
            // Far from where the world began, with a nearer enemy behind the back.
            _p.TeleportTo(_p.transform.position + new Vector3(3000f, 0f, 0f), Quaternion.identity, false);
            // Level 1 with 100 power is enough for a strike, and the strike count starts at zero.
            ItemDrop.ItemData hugin = Seat(false, 1, 100f);
            Character enemy = _world.Creature("Greydwarf", new Vector3(0f, 0f, 10f), ai: true, health: 300f);
            // The Neck is nearer the player but behind them, and it must come out untouched.
            Character behind = _world.Creature("Neck", new Vector3(0f, 0f, -6f), health: 300f);
            string[] shown = World.Shown(() => { Press("hstrike"); Loop.Run(4f); });
            // An upper bound of 280 from 300 health means the peck dealt at least 20 damage.
            Assert.InRange(enemy.GetHealth(), 0f, 280f);
            Assert.Contains(shown, m => m.StartsWith("Удар в очі: Greydwarf −") && m.EndsWith("осліплено)"));
            // Blinding shows as the enemy's AI no longer seeing the player.
            Assert.False(enemy.GetComponent<MonsterAI>().CanSeeTarget(_p));
            Assert.Equal(300f, behind.GetHealth());
            Assert.Equal("1", hugin.m_customData["RavenWatch_strikes"]);
        }

        [Fact]
        public void MuninsClawsFromTheRadialTearUpToThreeEnemiesThatLimpAndBleed()
        {
            Seat(true, 1, 100f);
            // Four Necks stand in a row 8 m ahead; the claws must hit exactly three of them.
            Character[] pack = Enumerable.Range(0, 4).Select(i => _world.Creature("Neck", new Vector3(i, 0f, 8f), health: 300f)).ToArray();
            // The count of messages shown so far lets MessagesSince return only the messages this
            // test produces.
            int seen = MessageHud.Shown.Count;
            // The gift is triggered through the radial menu here rather than through a key
            // binding.
            World.Radial("Ворони", "Кігті");
            Loop.Run(4f);
            Character[] torn = pack.Where(c => c.GetHealth() < 300f).ToArray();
            Assert.Equal(3, torn.Length);
            Assert.All(torn, c => Assert.True(c.GetRunSpeedFactor() < 1f));
            float[] health = torn.Select(c => c.GetHealth()).ToArray();
            Loop.Run(3f);
            // Each torn enemy loses more health over three more seconds with no new attack, which
            // is the bleeding.
            Assert.All(Enumerable.Range(0, 3), i => Assert.True(torn[i].GetHealth() < health[i]));
            Assert.Contains(World.MessagesSince(seen), m => m.StartsWith("Кігті: Neck −") && m.Contains("кровотеча"));
        }

        [Fact]
        public void AStrikeTrainsTheRavenOnlyWhenItFindsATarget()
        {
            ItemDrop.ItemData hugin = Seat(false, 1, 200f);
            // The counter starts one short of five, the number at which the raven reaches training
            // level 2.
            hugin.m_customData["RavenWatch_strikes"] = "4";
            // A strike with no one within 30 m reports the miss and leaves the counter at 4.
            Assert.Contains(World.Shown(() => { Press("hstrike"); Loop.Run(10f); }), m => m.StartsWith("Удар в очі: нікого в межах 30 м"));
            Assert.Equal("4", hugin.m_customData["RavenWatch_strikes"]);
            // Cooldowns are reset so the second strike is not refused, whether or not the miss
            // started one.
            RavenSkills.ResetCooldowns();
            _world.Creature("Greydwarf", new Vector3(0f, 0f, 10f));
            // The hit raises the counter to 5, and that is announced as training level 2.
            Assert.Contains("Хугін: вишкіл 2-го рівня! Удар сильніший.", World.Shown(() => Press("hstrike")));
            Assert.Equal("5", hugin.m_customData["RavenWatch_strikes"]);
            Loop.Run(4f);
        }

        [Fact]
        public void ABossKilledWithTheRavenOnTheShoulderStrengthensItsStrike()
        {
            ItemDrop.ItemData hugin = Seat(false, 1, 100f);
            Character boss = _world.Creature("Eikthyr", new Vector3(0f, 0f, 20f), boss: true, health: 500f);
            // The boss is alive near the raven for a second before a 1000-point hit, well over its
            // 500 health, kills it.
            Loop.Run(1f);
            boss.Damage(new HitData(1000f));
            // The strike is announced as rising from 20 to 45, and the boss's name is stored in
            // bossesSeen.
            Assert.Contains("Хугін: удар сильнішає — 20 → 45", World.Shown(() => Loop.Run(8f)));
            Assert.Equal("Eikthyr", hugin.m_customData["RavenWatch_bossesSeen"]);
        }

        [Fact]
        public void MuninsScreamStaggersTheEnemiesNearbyAndSendsThemRunning()
        {
            Seat(true, 2, 100f);
            // Only the greydwarf 3 m away is within the scream's reach; the one 12 m away is not.
            Character near = _world.Creature("Greydwarf", new Vector3(0f, 0f, 3f), ai: true);
            Character far = _world.Creature("Greydwarf", new Vector3(0f, 0f, 12f));
            Press("scream");
            Assert.True(near.IsStaggering());
            Assert.False(far.IsStaggering());
            Loop.Run(1.5f);
            // After 1.5 s the near enemy is more than 8 m away, so the scream sent it running.
            Assert.True(Vector3.Distance(near.transform.position, _p.transform.position) > 8f);
        }

        [Fact]
        public void MuninsScreamAtNobodyIsNotedInTheCorner()
        {
            Seat(true, 2, 100f);
            // With no enemy in range the scream still reports itself in a corner message.
            Assert.Contains("Мунін накричав на порожнечу", World.Shown(() => Press("scream")));
        }

        [Fact]
        public void MuninsFuryDrawsTheBowFaster()
        {
            Seat(true, 5, 200f);
            Inventory bag = _p.GetInventory();
            ItemDrop.ItemData bow = bag.AddItem(Host.MakeItem("Bow", ItemDrop.ItemData.ItemType.Bow, 1), 1);
            // The bow is equipped before the gift so the draw is measured with the fury active.
            _p.UseItem(bag, bow, true);
            Press("fury");
            // Only the block input is held, which here draws the bow for one second.
            _p.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false);
            Loop.Run(1f);
            float drawn = _p.GetAttackDrawPercentage();
            _p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            // The bow is unequipped before the assert so it is not left equipped if the range
            // check fails.
            _p.UnequipItem(bow);
            Assert.InRange(drawn, 0.72f, 0.77f);
        }

        [Fact]
        public void MuninsTailwindSpeedsTheRunAndSparesStamina()
        {
            Seat(true, 3, 200f);
            Press("wings");
            Vector3 from = _p.transform.position;
            float stamina = _p.GetStamina();
            // The run input is held while moving forward.
            _p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false);
            Loop.Run(1f);
            _p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            float ran = Vector3.Distance(from, _p.transform.position), spent = stamina - _p.GetStamina();
            // Stamina is refilled before the asserts so a failure does not leave the player
            // drained.
            _p.AddStamina(_p.GetMaxStamina());
            Assert.InRange(ran, 10.6f, 11.1f);
            Assert.InRange(spent, 6.8f, 7.2f);
        }

        [Fact]
        public void MuninsHealBringsHealthToFullOverTenSeconds()
        {
            Seat(true, 4, 200f);
            // Health drops to 5 before the heal; after five seconds it is expected between 12 and
            // 18, and full after ten.
            _p.SetHealth(5f);
            Press("heal");
            Loop.Run(5f);
            Assert.InRange(_p.GetHealth(), 12f, 18f);
            Loop.Run(5f);
            Assert.Equal(_p.GetMaxHealth(), _p.GetHealth());
        }

        [Fact]
        public void MuninWillNotHealSomeoneWholeAndChargesNothing()
        {
            Seat(true, 4, 200f);
            int power = Power.Current(true);
            // At full health the heal is refused, and the power is checked to be unchanged.
            Assert.Contains("Ти й так цілий, нема чого латати", World.Shown(() => Press("heal")));
            Assert.Equal(power, Power.Current(true));
        }

        [Fact]
        public void AGiftSaysWhyWhenHuginIsNotThereIsAsleepAwayOrNotYetTrusted()
        {
            // With no raven equipped every gift is refused first for Hugin's absence.
            Assert.Contains("Хугін зараз не на тобі", World.Shown(() => Press("scout")));
            ItemDrop.ItemData hugin = _world.Buy("RavenWatch_Hugin");
            _p.UseItem(_p.GetInventory(), hugin, true);
            Loop.Run(1f);
            // One second after equipping, Hugin is still flying in, and that refusal takes
            // priority over any other.
            Assert.Contains("Хугін ще летить до тебе", World.Shown(() => Press("scout")));
            Loop.Run(12f);
            // After it lands, a newly bought Hugin sleeps and asks to be brought something.
            Assert.Contains(World.Shown(() => Press("scout")), m => m.StartsWith("Хугін спить і тебе не чує.\nПринеси "));
            Trust.SetLevel(hugin, 1, 0f);
            // At trust level 1 the light names level 2 as the one that unlocks it.
            Assert.Contains("Світло Хугіна: відкриється на 2-му рівні довіри", World.Shown(() => Press("light")));
            // awayUntil holds a world time written with the invariant culture, set here to two
            // minutes ahead, which makes Hugin away.
            hugin.m_customData["RavenWatch_awayUntil"] = (WorldTime.Now + 120.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            Assert.Contains(World.Shown(() => Press("thought")), m => m.StartsWith("Хугін ще тебе соромиться й відлетів.\nПовернеться за "));
        }

        [Fact]
        public void AGiftWaitsWhileHuginIsBusyAndForItsCooldownAndStrength()
        {
            ItemDrop.ItemData hugin = Seat(false, 3, 200f);
            _world.Creature("Greydwarf", new Vector3(0f, 0f, 10f));
            Press("hstrike");
            // While the strike is in flight, any other gift reports that Hugin is attacking.
            Assert.Contains("Хугін в атаці — зараз повернеться", World.Shown(() => Press("thought")));
            Loop.Run(5f);
            Assert.Contains(World.Shown(() => Press("hstrike")), m => m.StartsWith("Хугін ще переводить подих. Зачекай "));
            // The strike cooldown is stored in the player's custom data, under a key built from
            // the gift id.
            Assert.True(_p.m_customData.ContainsKey("RavenWatch_cd_hstrike"));
            Press("dome");
            // While the dome is held, other gifts are refused until the dome is pressed again.
            Assert.Contains("Хугін тримає над тобою купол.\nНатисни «Під крилом» ще раз — і він повернеться.", World.Shown(() => Press("thought")));
            Press("dome");
            // Ten power against the light's cost of 20 produces the exhausted message with both
            // figures.
            Power.SetValue(hugin, 10f);
            Assert.Contains("Хугін знесилений: 10/20 сили.\nДай йому перепочити, сили прийдуть.", World.Shown(() => Press("light")));
            Power.SetValue(hugin, 200f);
            Press("scout");
            Assert.Contains(World.Shown(() => Press("thought")), m => m.StartsWith("Хугін на розвідці.\nПовернеться за "));
            // The clock runs on after the asserts so the scout's return plays out inside this
            // test.
            Loop.Run(45f);
        }
    }
}

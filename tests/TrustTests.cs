/*
 * Checks the raven trust rules from the player's side: feeding, the waking and level-up rituals at
 * boss stones, bringing a lost raven back, trust earned from deeds, hungry-day decay, death,
 * shyness, starving pecks and a stranger's raven. Each test seats ravens through the shared World
 * fixture and forces one condition by writing the raven item's custom data with Mark. It then
 * presses a book button through Only, or moves time on with Loop.Run or World.Jump. Finally it
 * reads the item data, player ZDO flags and shown messages back. Dispose drops the trader marker
 * and clears the world, so every test starts from a fresh player.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another on the same World fixture, so
    /// tests never share the player at the same moment.
    /// </summary>
    [Collection("world")]
    public sealed class TrustTests : IDisposable
    {
        private readonly World world;
        private readonly ItemsKit kit;
        /// <summary>
        /// Read through the fixture on each use, so a test always sees the fixture's current
        /// player.
        /// </summary>
        private Player P => world.Player;

        public TrustTests(World world)
        {
            this.world = world;
            kit = new ItemsKit(world);
        }

        public void Dispose()
        {
            // Removing the trader marker lets the next test's Hildir visit count as a fresh deed.
            P.m_customData.Remove("RavenWatch_trader_Hildir");
            world.Clear();
        }

        // A boss's Sacrificial stone near the player, with its trophy hung by the player.
        private ItemStand Stone(string trophy)
        {
            BossStone stone = world.Spawn<BossStone>("BossStone_" + trophy, Vector3.forward * 6f);
            ItemStand stand = stone.gameObject.AddComponent<ItemStand>();
            // The stand accepts only this boss's trophy, matching the stone the ritual looks for.
            stand.m_supportedItems.Add(ObjectDB.instance.GetItemPrefab(trophy).GetComponent<ItemDrop>());
            stone.m_itemStand = stand;
            world.Give(trophy, 1);
            // The one trophy given here is hung at once, so the stone starts filled and the bag
            // empty. Callers then give the ritual's own price separately, and a count of 0
            // afterwards proves the whole price was taken.
            Assert.True(stand.UseItem(P, P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == trophy)));
            return stand;
        }

        /// <summary>
        /// Values are written with the invariant culture, so a fraction reads as "103.5" in any
        /// locale, the same form Trusted returns.
        /// </summary>
        private static void Mark(ItemDrop.ItemData item, string key, object value) =>
            item.m_customData["RavenWatch_" + key] = Convert.ToString(value, CultureInfo.InvariantCulture);

        private static string Trusted(ItemDrop.ItemData item) => World.Data(item, "RavenWatch_trust");

        /// <summary>
        /// The current network time plus the given delay, in round-trip format; AwayFor(90) makes
        /// the book answer "1 хв 30 с".
        /// </summary>
        private static string AwayFor(double seconds) => (ZNet.instance.GetTimeSeconds() + seconds).ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Fails unless the click shows exactly one message, then returns that message for
        /// comparison.
        /// </summary>
        private static string Only(string caption) => Assert.Single(World.Shown(() => World.Click(caption)));

        private static string[] BookTexts() => GameObject.Find("RavenWatch_Book").GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

        // A talk with Hildir, a deed of the peaceful side once a game day.
        private void VisitHildir()
        {
            // The marker is cleared first, so the visit always counts even if a deed was already
            // logged today.
            P.m_customData.Remove("RavenWatch_trader_Hildir");
            Trader hildir = world.Spawn<Trader>("Hildir", Vector3.right * 3f);
            hildir.m_name = "Hildir";
            hildir.Interact(P, false, false);
            // Closes the shop opened by talking to the trader, so later book clicks are not
            // blocked by it.
            StoreGui.instance.Hide();
        }

        [Fact]
        public void FeedingHuginFromTheBookTakesABerryAndGivesTrust()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 2);
            // Level 2 with 50 points; one berry adds 5, giving the "55" checked below.
            Trust.SetLevel(hugin, 2, 50f);
            world.Give("Raspberry", 2);
            World.OpenBook("Довіра");
            Assert.Equal("Хугін з'їв: $item_raspberry. Довіра +5.", Only("Нагодувати"));
            Assert.Equal(1, kit.Count("Raspberry"));
            Assert.Equal("55", Trusted(hugin));
            Assert.Equal(ItemsKit.Today.ToString(), World.Data(hugin, "RavenWatch_fedDay"));
            Assert.NotEmpty(kit.Said());
        }

        [Fact]
        public void TheFeedButtonRefusesARavenThatCannotEatNow()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 2);
            world.Give("Raspberry", 1);
            World.OpenBook("Довіра");
            // Each refusal is caused alone and undone before the next one is set, so every message
            // is tied to a single condition.
            Mark(hugin, "trustLevel", 0);
            Assert.Equal("Хугін ще спить: спершу ритуал.", Only("Нагодувати"));
            Mark(hugin, "trustLevel", 2);
            // The real owner id is kept so it can be restored after faking another owner.
            string owner = World.Data(hugin, "RavenWatch_owner");
            Mark(hugin, "owner", 1);
            Mark(hugin, "ownerName", "Sigrun");
            Assert.Equal("Хугін не твій — з твоїх рук не їсть.\nЙого господар: Sigrun.", Only("Нагодувати"));
            Mark(hugin, "owner", owner);
            Mark(hugin, "awayUntil", AwayFor(90));
            Assert.Equal("Хугін відлетів: нема кого годувати.\nПовернеться за 1 хв 30 с.", Only("Нагодувати"));
            hugin.m_customData.Remove("RavenWatch_awayUntil");
            Mark(hugin, "trust", 200);
            Assert.Equal("Довіра Хугін і так повна — час для ритуалу.", Only("Нагодувати"));
            Mark(hugin, "trust", 0);
            Mark(hugin, "fedDay", ItemsKit.Today);
            Assert.Equal("Хугін сьогодні вже ситий. Завтра.", Only("Нагодувати"));
            // Yesterday's feeding date removes the already-fed cause; emptying the bag then leaves
            // only the missing berry.
            Mark(hugin, "fedDay", ItemsKit.Today - 1);
            P.GetInventory().RemoveAll();
            Assert.Equal("У тебе нема: $item_raspberry.", Only("Нагодувати"));
            // The raven item goes back into the bag and is right-clicked, after which the button
            // reports him not worn.
            P.GetInventory().AddItem(hugin);
            kit.RightClick(hugin);
            Assert.Equal("Хугін зараз не на тобі.", Only("Нагодувати"));
        }

        [Fact]
        public void TheWakingRitualAtTheStonesTakesTheTrophiesBindsHuginAndHeFliesToOdinAndBack()
        {
            // Seated with no level argument; the waking ritual is what makes it level 1 and binds
            // the owner.
            ItemDrop.ItemData hugin = world.Seat(false);
            Stone("TrophyEikthyr");
            world.Give("TrophyEikthyr", 2);
            World.OpenBook("Довіра");
            Assert.Equal("Хугін розплющив очі й упізнав тебе!", Only("Розбудити"));
            Assert.Equal(0, kit.Count("TrophyEikthyr"));
            Assert.Equal("1", World.Data(hugin, "RavenWatch_trustLevel"));
            Assert.Equal(P.GetPlayerID().ToString(), World.Data(hugin, "RavenWatch_owner"));
            Assert.Equal("Tester", World.Data(hugin, "RavenWatch_ownerName"));

            // Within 8 seconds the raven leaves the shoulder for Odin (ZDO flag 0). After 62 more
            // seconds he is back and the flag is 1.
            Assert.Contains("Хугін полетів до Одіна з новиною.", World.Shown(() => Loop.Run(8f)));
            Assert.Equal(0, kit.Zdo("RavenWatch_Shoulder"));
            Assert.Contains("Хугін повернувся.", World.Shown(() => Loop.Run(62f)));
            Assert.Equal(1, kit.Zdo("RavenWatch_Shoulder"));
        }

        [Fact]
        public void TheLevelUpRitualTakesTheNextBossTrophiesAndHuginComesBackGrownHalfAnHourLater()
        {
            // A shy chance of 0 keeps the level-2 raven from flying off on its own during the
            // half-hour jump below.
            World.Set("7. Trust", "Shy raven chance percent at level 2", 0f);
            ItemDrop.ItemData hugin = world.Seat(false, 1);
            // Level 1 with 100 points is ready for the next ritual, whose price is the next boss's
            // trophy.
            Trust.SetLevel(hugin, 1, 100f);
            Stone("TrophyTheElder");
            world.Give("TrophyTheElder", 2);
            World.OpenBook("Довіра");
            Assert.Equal("Хугін довіряє тобі більше: 2 із 7.", Only("Провести ритуал"));
            Assert.Equal(0, kit.Count("TrophyTheElder"));
            Assert.Equal("2", World.Data(hugin, "RavenWatch_trustLevel"));
            // The shoulder still shows level 1 right after the ritual; the new level appears only
            // when the raven comes back.
            Assert.Equal(1, kit.Zdo("RavenWatch_ShoulderLv"));

            Assert.Contains("Хугін полетів до Одіна з новиною.", World.Shown(() => Loop.Run(8f)));
            // Twenty-nine minutes is not enough and one more minute is, so the return comes at
            // thirty minutes.
            Assert.DoesNotContain("Хугін повернувся і підріс.", World.Shown(() => World.Jump(29 * 60)));
            Assert.Contains("Хугін повернувся і підріс.", World.Shown(() => World.Jump(60)));
            Assert.Equal(1, kit.Zdo("RavenWatch_Shoulder"));
            Assert.Equal(2, kit.Zdo("RavenWatch_ShoulderLv"));
        }

        [Fact]
        public void TheRitualButtonRefusesUntilTheRavenTheStonesAndTheTrophiesAreReady()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 1);
            Trust.SetLevel(hugin, 1, 100f);
            ItemStand stand = Stone("TrophyTheElder");
            world.Give("TrophyTheElder", 1);
            World.OpenBook("Довіра");
            // each step spoils one more thing; the checks go from the last of these to the first
            Assert.Equal("Потрібно: $item_trophytheelder ×2 (є 1).", Only("Провести ритуал"));
            stand.Interact(P, false, false);
            Assert.Equal("Хугін дивиться на порожній камінь.\nСпершу повісь $item_trophytheelder на камінь цього боса — тоді обряд.", Only("Провести ритуал"));
            // Moving the stone 100 m away makes the raven refuse for distance before any check of
            // the stone's trophy.
            stand.transform.position += Vector3.forward * 100f;
            Assert.Equal("Хугін чекатиме біля Жертовних каменів.\nТут обряду не буде.", Only("Провести ритуал"));
            Mark(hugin, "trust", 50);
            Assert.Equal("Хугін ще не готовий: довіра 50/100.", Only("Провести ритуал"));
            Mark(hugin, "trustLevel", 7);
            Assert.Equal("Хугін уже довіряє тобі цілком.", Only("Провести ритуал"));
            Mark(hugin, "owner", 1);
            Mark(hugin, "ownerName", "Sigrun");
            Assert.Equal("Хугін не твій — обряд з ним проведе лише Sigrun.", Only("Провести ритуал"));
            Mark(hugin, "awayUntil", AwayFor(90));
            Assert.Equal("Хугін відлетів: ритуал без нього не проведеш.\nПовернеться за 1 хв 30 с.", Only("Провести ритуал"));
            kit.RightClick(hugin);
            Assert.Equal("Хугін зараз не на тобі.", Only("Провести ритуал"));
        }

        [Fact]
        public void ALostRavenIsBroughtBackFromTheBookAtTheStonesForItsTrophies()
        {
            // Only this test's raven has a copy in the profile.
            foreach (string key in P.m_customData.Keys.Where(k => k.StartsWith("RavenWatch_copy_")).ToList()) P.m_customData.Remove(key);
            // The raven's id is kept so the returned item can be picked out of the bag afterwards.
            string id = World.Data(world.Seat(false, 1), "RavenWatch_id");
            world.Unseat();
            World.OpenBook("Мої ворони");
            // The list row ends with the raven's level in brackets and the price of two Eikthyr
            // trophies.
            Assert.Contains(BookTexts(), t => t.StartsWith("Хугін — ") && t.EndsWith(" (1)   <color=#E6C77C>$item_trophyeikthyr ×2</color>"));
            Assert.Equal("Повернути ворона можна лише біля Жертовних каменів.", Only("Повернути"));
            Stone("TrophyEikthyr");
            world.Give("TrophyEikthyr", 2);
            // One second of game time passes before the click.
            Loop.Run(1f);
            Assert.Equal("Хугін повернувся.\nВін у сумці: посади його на плече.", Only("Повернути"));
            Assert.Equal(0, kit.Count("TrophyEikthyr"));
            // The returned raven is a new generation: "2" after the first return.
            Assert.Equal("2", World.Data(P.GetInventory().GetAllItems().Single(i => World.Data(i, "RavenWatch_id") == id), "RavenWatch_gen"));
            // Once returned, the raven no longer appears in the list with a price.
            Assert.DoesNotContain(BookTexts(), t => t.Contains("$item_trophyeikthyr"));
        }

        [Fact]
        public void DeedsBuildBothRavensTrustAndTakingOneOffCostsAThirdOfItsBar()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 2), munin = world.Seat(true, 2);
            Trust.SetLevel(hugin, 2, 100f);
            Trust.SetLevel(munin, 2, 100f);
            VisitHildir();
            // One visit gives the worn Hugin 5 points (100 to 105) and the worn Munin 3.5 (100 to
            // 103.5).
            Assert.Equal("105", Trusted(hugin));
            Assert.Equal("103.5", Trusted(munin));
            // Taking Hugin off drops his trust from 105 to 45, a loss of 60.
            kit.RightClick(hugin);
            Assert.Equal("45", Trusted(hugin));
        }

        [Fact]
        public void DeedsGiveNoMoreThanTheDailyCap()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 2);
            Trust.SetLevel(hugin, 2, 100f);
            // 38 points already earned today leave room for 2 more under the daily cap of 40, so
            // the visit's 5 shrink to 2.
            Mark(hugin, "deedDay", ItemsKit.Today);
            Mark(hugin, "deedToday", 38);
            VisitHildir();
            Assert.Equal("102", Trusted(hugin));
            Assert.Equal("40", World.Data(hugin, "RavenWatch_deedToday"));
        }

        [Fact]
        public void HungryDaysMeltTrustThreeDaysAtMostAndAFullBarStaysFrozen()
        {
            World.Set("7. Trust", "Shy raven chance percent at level 2", 0f);
            ItemDrop.ItemData hugin = world.Seat(false, 2), munin = world.Seat(true, 2);
            Trust.SetLevel(hugin, 2, 100f);
            Trust.SetLevel(munin, 2, 200f);
            // Five game days of 1200 s with no feeding take Hugin from 100 to 70, 10 a day for
            // only three days. Munin at 200 keeps all of it.
            World.Jump(5 * 1200);
            Assert.Equal("70", Trusted(hugin));
            Assert.Equal("200", Trusted(munin));
        }

        [Fact]
        public void DyingCostsTheWornRavensTrustButNotAFullBar()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 2), munin = world.Seat(true, 2);
            Trust.SetLevel(hugin, 2, 100f);
            Trust.SetLevel(munin, 2, 200f);
            // Damage of twice the player's maximum health kills him. The worn Hugin drops from 100
            // to 80, while Munin at 200 loses nothing.
            P.Damage(new HitData(P.GetMaxHealth() * 2f));
            Assert.Equal("80", Trusted(hugin));
            Assert.Equal("200", Trusted(munin));
        }

        [Fact]
        public void AShyRavenFliesOffTheShoulderAndComesBackLater()
        {
            // A 100% shy chance at level 1 makes the flight-off certain once ten minutes have
            // passed.
            World.Set("7. Trust", "Shy raven chance percent at level 1", 100f);
            ItemDrop.ItemData hugin = world.Seat(false, 1);
            // Just over ten minutes triggers the flight-off, recorded with the reason "shy". Just
            // over six more minutes brings the raven back onto the shoulder.
            Assert.Contains("Хугін ще тебе соромиться й відлетів.\nЗгодом повернеться.", World.Shown(() => World.Jump(10 * 60 + 1)));
            Assert.Equal("shy", World.Data(hugin, "RavenWatch_awayWhy"));
            Assert.Equal(0, kit.Zdo("RavenWatch_Shoulder"));
            Assert.Contains("Хугін повернувся на плече.", World.Shown(() => World.Jump(6 * 60 + 1)));
            Assert.Equal(1, kit.Zdo("RavenWatch_Shoulder"));
        }

        [Fact]
        public void AStarvingRavenPecksButNeverDownToDeath()
        {
            // The peck interval is set to one minute. A feeding date two days back makes the raven
            // starving, and a decay date of today keeps this run from also taking trust.
            World.Set("7. Trust", "Starving peck minutes", 1f);
            ItemDrop.ItemData hugin = world.Seat(false, 2);
            Mark(hugin, "fedDay", ItemsKit.Today - 2);
            Mark(hugin, "decayDay", ItemsKit.Today);
            float health = P.GetHealth();
            Loop.Run(1f);
            // The starving flag is on the player's ZDO after one second.
            Assert.True(P.GetComponent<ZNetView>().GetZDO().GetBool("RavenWatch_StarveH", false));
            Loop.Run(61f);
            // After a minute one peck costs 10 health.
            Assert.Equal(health - 10f, P.GetHealth());
            Assert.NotEmpty(kit.Said());
            // At 10 health a further minute of pecks leaves health unchanged, so a peck never
            // kills.
            P.SetHealth(10f);
            Loop.Run(61f);
            Assert.Equal(10f, P.GetHealth());
        }

        [Fact]
        public void AStrangersRavenPecksItsWearerAndLearnsNothingFromHisDeeds()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 2);
            // Another owner id makes this raven a stranger's: he pecks the wearer for 10 within a
            // minute.
            Mark(hugin, "owner", 1);
            Mark(hugin, "ownerName", "Sigrun");
            float health = P.GetHealth();
            string points = Trusted(hugin);
            Loop.Run(62f);
            Assert.Equal(health - 10f, P.GetHealth());
            Assert.NotEmpty(kit.Said());
            // The deed is done while wearing a stranger's raven, and his trust stays exactly as it
            // was.
            VisitHildir();
            Assert.Equal(points, Trusted(hugin));
        }
    }
}

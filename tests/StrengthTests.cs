/*
 * Checks how each raven gains strength: kills, rune stones, learning, traders, map cells, upkeep,
 * parries, food, loot, wounds, nests, raids and a near death pay Hugin or Munin fixed amounts. A
 * night bonus, being away, the cap and per-day, per-minute and per-window limits shape the sums.
 * The constructor pins the time of day through EnvMan's debug time, and Dispose unpins it, clears
 * the world and restores the player id if GuideRaven changed it. Sums are read with
 * World.Strength. Notes are the messages shown since a saved count of MessageHud.Shown. The guide
 * raven and an old hungry raven are tested here too.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("world")]
    public sealed class StrengthTests : IDisposable
    {
        private readonly World world;
        /// <summary>
        /// 0 means the player id was never changed; GuideRaven stores the real id here so Dispose
        /// can put it back.
        /// </summary>
        private long character;

        public StrengthTests(World world)
        {
            this.world = world;
            EnvMan.instance.m_debugTimeOfDay = true;
            // 0.5 is used as day; the night test moves it to 0.95.
            EnvMan.instance.m_debugTime = 0.5f;
        }

        public void Dispose()
        {
            world.Clear();
            if (character != 0) Me.SetPlayerID(character, Me.GetPlayerName());
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        private Player Me => world.Player;

        internal static float Strength(ItemDrop.ItemData raven) => World.Strength(raven);

        internal static void Away(ItemDrop.ItemData raven, bool away)
        {
            // awayUntil is 600 s ahead, written with "R" and the invariant culture so it parses
            // back to the same double.
            if (away) raven.m_customData["RavenWatch_awayUntil"] = (ZNet.instance.GetTimeSeconds() + 600).ToString("R", CultureInfo.InvariantCulture);
            else raven.m_customData.Remove("RavenWatch_awayUntil");
        }

        private void Kill(bool boss = false)
        {
            // A creature 3 m ahead with 50 health, killed by 1000 damage from the player, so the
            // kill is his.
            World.Hit(world.Creature(boss ? "$enemy_eikthyr" : "$enemy_greydwarf", Vector3.forward * 3f, boss: boss, health: 50f), 1000f, Me);
        }

        private void Read(string label, Vector3 offset)
        {
            // A fresh stone at the offset; its label and text are set before the interaction reads
            // them.
            var stone = world.Spawn<RuneStone>("RuneStone", offset);
            stone.m_label = label;
            stone.m_text = "Руни " + label;
            stone.Interact(Me, false, false);
        }

        private string[] Notes(int since)
        {
            // Runs 3.5 s first so notes shown after a delay are included.
            Loop.Run(3.5f);
            return World.MessagesSince(since);
        }

        [Fact]
        public void KillsChargeMuninAndRuneStonesChargeHugin()
        {
            // Both ravens at trust level 2 with 50 strength, so no cap is reached.
            var hugin = world.Seat(false, 2, 50f);
            var munin = world.Seat(true, 2, 50f);
            float h = Strength(hugin), m = Strength(munin);
            int shown = MessageHud.Shown.Count;

            Kill();
            Read("lore_kills", Vector3.right * 2f);

            string[] notes = Notes(shown);
            Assert.Equal(h + 20f, Strength(hugin));
            // The kill gives Munin 1 and the rune stone gives him 10, reported as one "+11" note;
            // Hugin gets 20 from the stone.
            Assert.Equal(m + 1f + 10f, Strength(munin));
            Assert.Contains(notes, n => n.StartsWith("Хугін +20 сили"));
            Assert.Contains(notes, n => n.StartsWith("Мунін +11 сили"));
        }

        [Fact]
        public void AGiftWithoutStrengthIsRefusedWithTheRavensOwnWords()
        {
            var hugin = world.Seat(false, 2);
            var munin = world.Seat(true, 2);
            // 5 strength is below the 20 Hugin's light costs and the 60 Munin's scream costs, as
            // the refusals show.
            Power.SetValue(hugin, 5f);
            Power.SetValue(munin, 5f);
            World.Set("6. Keys", "Hugin light", new KeyboardShortcut(KeyCode.F7));
            World.Set("6. Keys", "Munin scream", new KeyboardShortcut(KeyCode.F8));
            int shown = MessageHud.Shown.Count;

            foreach (KeyCode key in new[] { KeyCode.F7, KeyCode.F8 }) World.Tap(key);

            string[] said = World.MessagesSince(shown);
            Assert.Contains("Хугін знесилений: 5/20 сили.\nДай йому перепочити, сили прийдуть.", said);
            Assert.Contains("Мунін видихся: 5/60 сили.\nЙди когось убий — тоді поговоримо.", said);
            // A refused gift spends nothing.
            Assert.Equal(5f, Strength(hugin));
            Assert.Equal(5f, Strength(munin));
        }

        [Fact]
        public void OnlyMuninEarnsHalfAgainAtNightNothingWhileAwayAndNoMoreThanHisStrength()
        {
            var hugin = world.Seat(false, 1, 50f);
            var munin = world.Seat(true, 1, 50f);
            float h = Strength(hugin), m = Strength(munin);
            // At 0.95 a kill pays Munin half again: 1 becomes 1.5. The rune stone still pays 10
            // and 20.
            EnvMan.instance.m_debugTime = 0.95f;

            Kill();
            Read("lore_night", Vector3.right * 2f);
            Assert.Equal(m + 1.5f + 10f, Strength(munin));
            Assert.Equal(h + 20f, Strength(hugin));

            EnvMan.instance.m_debugTime = 0.5f;
            // While away, Munin earns nothing from a kill.
            Away(munin, true);
            Kill();
            Assert.Equal(m + 11.5f, Strength(munin));

            Away(munin, false);
            // The loop run lets pending notes pass before the count is taken. From 95, a boss kill
            // stops at the cap of 100, and the note says +5.
            Power.SetValue(munin, 95f);
            Loop.Run(3.5f);
            int shown = MessageHud.Shown.Count;
            Kill(boss: true);
            Assert.Equal(100f, Strength(munin));
            Assert.Contains(Notes(shown), n => n.StartsWith("Мунін +5 сили"));
        }

        [Fact]
        public void ADeathPaysMuninOnlyOnceInTheWindow()
        {
            // With no chance to stay, the death applies in full.
            World.Set("5. Raven items", "Ravens stay after death chance", 0f);
            // The first death pays Munin 40; the second, inside the window, pays 0.
            foreach (float paid in new[] { 40f, 0f })
            {
                var munin = world.Seat(true, 1, 50f);
                float m = Strength(munin);
                World.Hit(Me, 1000f);
                Assert.True(Me.IsDead());
                Assert.Equal(m + paid, Strength(munin));
                world.Revive();
            }
            // Removes the RavenWatch_deathPower key the deaths left in the profile.
            Me.m_customData.Remove("RavenWatch_deathPower");
        }

        [Fact]
        public void LearningPaysHuginFiveAThingAndTwentyAMinuteAndSkillsApart()
        {
            // Early in a day, so no new day pays in between.
            double day = EnvMan.instance.m_dayLengthSec;
            // Moves the clock to the start of the next day, e.g. time 2500 with a 1200 s day gives
            // (2 + 1) × 1200 = 3600.
            World.Clock((Math.Floor(ZNet.instance.GetTimeSeconds() / day) + 1) * day);
            var hugin = world.Seat(false, 3, 50f);
            Loop.Run(61f);
            float h = Strength(hugin);
            // Five new item prefabs with unique names, so none is known yet.
            ItemDrop[] things = Enumerable.Range(0, 5).Select(i => Host.MakeItem("Lore" + Guid.NewGuid().ToString("N"), ItemDrop.ItemData.ItemType.Material, 10).GetComponent<ItemDrop>()).ToArray();

            Me.AddKnownItem(things[0].m_itemData);
            // Learning the same item twice pays 5 once.
            Me.AddKnownItem(things[0].m_itemData);
            Assert.Equal(h + 5f, Strength(hugin));
            foreach (ItemDrop t in things.Skip(1).Take(3)) Me.AddKnownItem(t.m_itemData);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = things[4];
            Me.AddKnownRecipe(recipe);
            // Three more items bring the minute to 20; the recipe then pays nothing because the
            // minute's 20 is used up.
            Assert.Equal(h + 20f, Strength(hugin));

            foreach (Skills.Skill skill in Me.GetSkills().GetSkillList().Where(k => k.m_type == Skills.SkillType.All)) skill.m_level = skill.m_accumulator = 0f;
            Me.GetSkills().RaiseSkill(Skills.SkillType.All, 1f);
            // Skills are zeroed first so the raise lands. It pays 3 outside the minute's cap.
            Assert.Equal(h + 23f, Strength(hugin));

            // After a new minute, a recipe pays 5 again: 28 in total.
            Loop.Run(61f);
            recipe.m_item = things[1];
            Me.AddKnownRecipe(recipe);
            Assert.Equal(h + 28f, Strength(hugin));
        }

        [Fact]
        public void ReadingAgainPaysHuginOncePerSpotAndFiveSpotsADay()
        {
            // Clears earlier rereads so the daily count starts at zero.
            Me.m_customData.Remove("RavenWatch_reread");
            var hugin = world.Seat(false, 3, 50f);
            var munin = world.Seat(true, 3, 50f);
            float h = Strength(hugin), m = Strength(munin);
            var vegvisir = world.Spawn<Vegvisir>("Vegvisir", Vector3.right * -40f);
            // A unique location name makes the vegvisir's place new.
            vegvisir.m_locations.Add(new Vegvisir.VegvisirLocation { m_locationName = "Eikthyrnir" + Guid.NewGuid().ToString("N") });

            vegvisir.Interact(Me, false, false);
            Assert.Equal(h + 20f, Strength(hugin));
            Assert.Equal(m + 10f, Strength(munin));
            // Six spots, each read twice. Hugin gets 5 for each of only five spots (25), and Munin
            // nothing.
            for (int spot = 0; spot < 6; spot++)
            {
                Read("lore_known", Vector3.right * (8f * spot));
                Read("lore_known", Vector3.right * (8f * spot));
            }
            // The second vegvisir visit pays 20 and 10 again.
            vegvisir.Interact(Me, false, false);

            Assert.Equal(h + 20f + 20f + 5 * 5f, Strength(hugin));
            Assert.Equal(m + 10f + 10f, Strength(munin));
        }

        [Fact]
        public void EachTraderPaysHuginOnceAGameDay()
        {
            var hugin = world.Seat(false, 3, 50f);
            float h = Strength(hugin);
            // Clears earlier visits so both traders pay today.
            Me.m_customData.Remove("RavenWatch_trader_Hildir");
            Me.m_customData.Remove("RavenWatch_trader_BogWitch");
            // Two traders pay 10 each; the second Hildir visit pays nothing, giving 20.
            foreach (string name in new[] { "Hildir", "Hildir", "BogWitch" })
            {
                Host.SpawnTrader(name, Me.transform.position + Vector3.forward * -2f).Interact(Me, false, false);
                StoreGui.instance.Hide();
            }
            Assert.Equal(h + 20f, Strength(hugin));
        }

        [Fact]
        public void RevealingFourHundredMapCellsPaysHuginAPoint()
        {
            var hugin = world.Seat(false, 3, 50f);
            float h = Strength(hugin);
            // The same 160 points, 36 m apart along one line, are explored twice; the expected
            // total is 2.
            for (int round = 0; round < 2; round++)
                for (int i = 0; i < 160; i++)
                    Minimap.instance.Explore(new Vector3(-10000f + 36f * i, 0f, 10000f), 1f);
            Assert.Equal(h + 2f, Strength(hugin));
        }

        [Fact]
        public void UpkeepPaysANewDayANewBiomeASleepAndRestByTheFire()
        {
            var hugin = world.Seat(false, 3, 50f);
            var munin = world.Seat(true, 3, 50f);
            float h = Strength(hugin), m = Strength(munin);
            // Takes DeepNorth out of the visited places so it counts as new.
            Me.m_customData["RavenWatch_places"] = Me.m_customData["RavenWatch_places"].Replace("|biome:DeepNorth|", "|");
            int shown = MessageHud.Shown.Count;

            // A full day's jump pays 10 to each.
            World.Jump(EnvMan.instance.m_dayLengthSec);
            Assert.Equal(h + 10f, Strength(hugin));
            Assert.Equal(m + 10f, Strength(munin));

            // Only the first DeepNorth visit pays, 15; Meadows and the repeat pay nothing.
            foreach (Heightmap.Biome biome in new[] { Heightmap.Biome.DeepNorth, Heightmap.Biome.Meadows, Heightmap.Biome.DeepNorth, Heightmap.Biome.Meadows })
            {
                Me.SetCurrentBiome(biome);
                Loop.Run(1f);
            }
            Assert.Equal(h + 25f, Strength(hugin));

            // A sleep in bed pays Hugin 10.
            Me.SetInBed(true);
            Me.SetSleeping(true);
            Loop.Run(2f);
            Me.SetSleeping(false);
            Me.SetInBed(false);
            Loop.Run(1f);
            Assert.Equal(h + 35f, Strength(hugin));

            // A status effect named CampFire stands for being by a fire. It pays nothing alone;
            // sitting by it for 25 s pays 1 to 2.
            var fire = ScriptableObject.CreateInstance<SE_Stats>();
            fire.name = "CampFire";
            Me.GetSEMan().AddStatusEffect(fire);
            Loop.Run(25f);
            Assert.Equal(h + 35f, Strength(hugin));
            Me.StartEmote("sit", false);
            Loop.Run(25f);
            Me.StopEmote();
            Assert.InRange(Strength(hugin), h + 36f, h + 37f);
            // Munin got only the new day's 10 in this test.
            Assert.Equal(m + 10f, Strength(munin));
            Assert.Contains(Notes(shown), n => n.Contains("новий день"));
        }

        [Fact]
        public void ParryMeadTrophyAndWoundsPayMunin()
        {
            var munin = world.Seat(true, 1, 50f);
            float m = Strength(munin);
            Character foe = world.Creature("$enemy_greydwarf", Vector3.forward * 2f, health: 50f);

            GameObject shield = Host.MakeItem("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 1);
            // A timed-block bonus lets the shield parry.
            shield.GetComponent<ItemDrop>().m_itemData.m_shared.m_timedBlockBonus = 2f;
            Me.GetInventory().AddItem(shield, 1);
            Me.UseItem(null, Me.GetInventory().GetAllItems().Last(), true);
            // The two true flags hold block. Two hits 1 s apart pay Munin 1 each.
            Me.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false);
            World.Hit(Me, 5f, foe);
            Loop.Run(1f);
            World.Hit(Me, 5f, foe);
            Me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            Assert.Equal(m + 2f, Strength(munin));

            // Empty food slots let the mead and the raspberry be consumed; together they pay 2.
            Me.GetFoods().Clear();
            Me.GetInventory().AddItem(Host.MakeItem("MeadTasty", ItemDrop.ItemData.ItemType.Consumable, 10), 1);
            Me.UseItem(null, Me.GetInventory().GetAllItems().Last(), true);
            world.Give("Raspberry", 1);
            Me.UseItem(null, Me.GetInventory().GetAllItems().Last(), true);
            Assert.Equal(m + 4f, Strength(munin));

            // The trophy pays 1; feathers pay nothing.
            foreach (string loot in new[] { "TrophyBoar", "Feathers" })
                Me.Pickup(UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(loot), Me.transform.position, Quaternion.identity));
            Assert.Equal(m + 5f, Strength(munin));

            // A 20-damage wound pays 1.
            World.Hit(Me, 20f, foe);
            Assert.Equal(m + 6f, Strength(munin));
        }

        [Fact]
        public void ANestAWholeRaidAndANearDeathPayMunin()
        {
            var munin = world.Seat(true, 1, 50f);
            float m = Strength(munin);

            foreach (bool nest in new[] { true, false })
            {
                var piece = world.Spawn<Destructible>(nest ? "Spawner_GreydwarfNest" : "Rock", Vector3.forward * 4f);
                // Only the nest gets a SpawnArea; it pays 5 and the rock nothing.
                if (nest) piece.gameObject.AddComponent<SpawnArea>();
                var hit = new HitData { m_damage = { m_damage = 10f } };
                hit.SetAttacker(Me);
                piece.Damage(hit);
            }
            Assert.Equal(m + 5f, Strength(munin));

            // A raid ended after 30 s pays nothing; one lasting 65 s pays 20.
            foreach (float stay in new[] { 30f, 65f })
            {
                RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "army_eikthyr" }, Me.transform.position);
                Loop.Run(stay);
                RandEventSystem.instance.SetRandomEvent(null, Vector3.zero);
                Loop.Run(1f);
            }
            Assert.Equal(m + 25f, Strength(munin));

            // Visits are off, and the 90% hit leaves the player alive; after 14 s the near death
            // pays 10.
            World.Set("1. Visits", "Enabled", false);
            World.Hit(Me, Me.GetMaxHealth() * 0.9f);
            Loop.Run(14f);
            Assert.False(Me.IsDead());
            Assert.Equal(m + 35f, Strength(munin));
        }

        // A character of its own, so no stage queued by another test comes first.
        private Raven GuideRaven()
        {
            character = Me.GetPlayerID();
            // A player id 1,000,000 higher gives a character with no guide keys of its own.
            Me.SetPlayerID(character + 1000000, Me.GetPlayerName());
            Guide.Enabled = true;
            World.Set("1. Visits", "Enabled", false);
            Me.m_customData.Remove("WeldaVex.guideDone");
            Me.m_customData.Remove("WeldaVex.guideWait");
            Plugin.Instance.RemoveOurTexts();
            // Lets the cleared texts settle before Hugin is bought; 30 s later the guide is there.
            Loop.Run(5.5f);
            world.Buy("RavenWatch_Hugin");
            Loop.Run(30f);
            // Single throws unless exactly one Hugin-type raven exists.
            return Raven.m_instances.Single(r => !r.m_isMunin);
        }

        private const string GuideTopic = "Твій ворон ще спить. Підійди — скажу, як його розбудити.\n[E] Talk";

        [Fact]
        public void TheCrimsonGuideComesAfterBuyingEvenWithVisitsOffAndIsDoneOnceTalkedTo()
        {
            Raven guide = GuideRaven();
            Assert.Equal(GuideTopic, guide.GetHoverText());
            var paint = new MaterialPropertyBlock();
            guide.m_visual.GetComponentInChildren<Renderer>(true).GetPropertyBlock(paint);
            // The guide is painted crimson through a property block.
            Assert.Equal(new Color(0.86f, 0.08f, 0.24f, 1f), paint.GetColor("_Color"));

            // Talking shows his speech, marks the guide done and drops the wait key.
            Assert.True(guide.Interact(Me, false, false));
            Assert.Contains(RavenSpeech.Host.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text.StartsWith("<b><color=#6EC1FF>Провідник:</color></b> Я — Провідник, посланець Одіна."));
            Assert.Equal("1", Me.m_customData["WeldaVex.guideDone"]);
            Assert.False(Me.m_customData.ContainsKey("WeldaVex.guideWait"));

            // Buying Munin afterwards brings no guide: the topic and the crimson are gone.
            world.Buy("RavenWatch_Munin");
            Loop.Run(40f);
            Assert.NotEqual(GuideTopic, guide.GetHoverText());
            guide.m_visual.GetComponentInChildren<Renderer>(true).GetPropertyBlock(paint);
            Assert.NotEqual(new Color(0.86f, 0.08f, 0.24f, 1f), paint.GetColor("_Color"));
        }

        [Fact]
        public void AnIgnoredGuideComesAgainAfterTheRepeatMinutes()
        {
            Raven guide = GuideRaven();
            Assert.Equal(GuideTopic, guide.GetHoverText());
            // Ignored for 11 minutes, he leaves; 90 s later he is back with the wait key set.
            Loop.Run(11f * 60f);
            Assert.True(guide.IsAway());
            Loop.Run(90f);
            Assert.Equal(GuideTopic, guide.GetHoverText());
            Assert.Equal("1", Me.m_customData["WeldaVex.guideWait"]);
            // Talking to him ends the guide.
            guide.Interact(Me, false, false);
        }

        [Fact]
        public void ARavenLeftHungryInAnOlderSaveRefusesOrdersAndPecks()
        {
            var hugin = world.Seat(false, 2, 100f);
            // Only a save from an older build holds a satiety: nothing in the program writes it now.
            hugin.m_customData["RavenWatch_sat"] = "20";
            // The last meal was 480 s ago with satiety 20.
            hugin.m_customData["RavenWatch_satAt"] = (ZNet.instance.GetTimeSeconds() - 480).ToString("R", CultureInfo.InvariantCulture);
            int shown = MessageHud.Shown.Count;

            // The hungry raven refuses the order and pecks: the player loses 10 health.
            World.Radial("Ворони", "Накази", "Лети поруч (Хугін)");
            Assert.Contains("Хугін: лети поруч — голодний — не полетить", World.MessagesSince(shown));
            Assert.Equal(Me.GetMaxHealth() - 10f, Me.GetHealth());

            // At satiety 60 he obeys; "both to me" then sends him back to the shoulder.
            hugin.m_customData["RavenWatch_sat"] = "60";
            World.Radial("Ворони", "Накази", "Лети поруч (Хугін)");
            World.Radial("Ворони", "Накази", "Обидва — до мене");
            Assert.Contains("Хугін: лечу поруч", World.MessagesSince(shown));
            Assert.Contains("Хугін: «Лети поруч» — повертаюсь на плече", World.MessagesSince(shown));
        }
    }
}

/*
 * Tests the raven items, Hugin and Munin, inside the shared game world: buying them, seating them
 * with right clicks, perks and the fate stone, sulking, death and reload, drawing ravens on any
 * player's shoulder bones, outings, and the profile copy with its duplicate check. Each test
 * drives time with Loop.Run or Loop.Frame. It then reads results from shown messages, ints on the
 * player's ZDO, item custom data and the player's custom data. Tests add their own restore steps
 * to _undo. Dispose runs those first, then resets the player flags that tests set and clears the
 * world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>What the raven item and trust tests share: right clicks and reads of the player and his bag.</summary>
    internal sealed class ItemsKit
    {
        private readonly World _world;

        public ItemsKit(World world)
        {
            _world = world;
        }

        public Player P => _world.Player;

        /// <summary>
        /// The in-game day number; Outings stores it as the raven's fed day so he counts as fed
        /// today.
        /// </summary>
        public static int Today => EnvMan.instance.GetDay();

        /// <summary>A right click on the item in the bag.</summary>
        public void RightClick(ItemDrop.ItemData item)
        {
            // Passes the player's own inventory, as a click in the bag does, then runs 0.6 s of
            // game loop so whatever the click sets off on later frames has happened before the
            // caller asserts.
            P.UseItem(P.GetInventory(), item, true);
            Loop.Run(0.6f);
        }

        /// <summary>The lines over the player's head now.</summary>
        public string[] Said() =>
            UnityEngine.Object.FindObjectsByType<SpeechCard>(FindObjectsSortMode.None)
                .Where(c => c.Talker == P.gameObject && !c.Ending).Select(c => c.Text).ToArray();

        /// <summary>
        /// A key that was never set reads as 0, which the tests use as "no raven drawn" or "no
        /// outing".
        /// </summary>
        public int Zdo(string key) => P.GetComponent<ZNetView>().GetZDO().GetInt(key, 0);

        /// <summary>
        /// Adds up stacks over every bag slot whose drop prefab has that name, skipping items with
        /// no prefab; 0 when none match.
        /// </summary>
        public int Count(string prefab) =>
            P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
    }

    /// <summary>
    /// Tests in this collection never run in parallel with each other, and each gets the same World
    /// through its constructor.
    /// </summary>
    [Collection("world")]
    public sealed class RavenItemTests : IDisposable
    {
        private readonly World world;
        private readonly ItemsKit kit;
        private Player P => world.Player;

        public RavenItemTests(World world)
        {
            this.world = world;
            kit = new ItemsKit(world);
        }

        /// <summary>
        /// Starts as a no-op; tests append restore steps with +=, and Dispose calls them in the
        /// order they were added.
        /// </summary>
        private Action _undo = () => { };

        public void Dispose()
        {
            // Restores settings first; then shelter, a water level far below the player so he is
            // not swimming, and sleep are reset, and the world is cleared.
            _undo();
            P.SetInShelter(false);
            P.SetWaterLevel(-10000f);
            P.SetSleeping(false);
            world.Clear();
        }

        /// <summary>
        /// First throws when no such transform exists, so a raven that is not drawn fails the test
        /// here.
        /// </summary>
        private static Transform Bird(Player p, bool munin) =>
            p.GetComponentsInChildren<Transform>().First(t => t.name == (munin ? "RavenWatch_ShoulderMunin" : "RavenWatch_ShoulderHugin"));

        // The size on the shoulder: the scale times a share that grows from 56 % at level 1 to 100 % at level 7.
        private static float Size(float scale, int level) => scale * Mathf.Pow(0.56f, 1f - (level - 1) / 6f);

        /// <summary>
        /// Perks are stored as "id=value"; "gone=0" gives "gone". A perk with no '=' makes
        /// Substring throw.
        /// </summary>
        private static string Id(string perk) => perk.Substring(0, perk.IndexOf('='));

        // A perk's rolled number as the tooltip shows it: fractions as whole percents, the rest as they are.
        private static string Number(string perk)
        {
            // The value after '=' is parsed with the invariant culture, so a '.' decimal works on
            // any machine. For example, 0.15 becomes 15 and 3.6 becomes 4.
            float v = float.Parse(perk.Substring(perk.IndexOf('=') + 1), CultureInfo.InvariantCulture);
            return Mathf.RoundToInt(v < 1f ? v * 100f : v).ToString();
        }

        [Fact]
        public void BuyingHuginFromHaldorPutsHimInTheBagWithABonusAndAMinusThatTheFateStoneRerolls()
        {
            ItemDrop.ItemData hugin = world.Buy("RavenWatch_Hugin");
            // The store's price for Hugin must equal the "Hugin price" setting, and the purchase
            // must leave no coins behind.
            Assert.Equal(Plugin.Instance.Config[new ConfigDefinition("5. Raven items", "Hugin price")].BoxedValue, StoreGui.instance.m_itemList.First(t => t.m_prefab.name == "RavenWatch_Hugin").m_price);
            Assert.Equal(0, kit.Count("Coins"));
            Assert.Equal("Хугін", hugin.m_shared.m_name);
            Loop.Run(1f);
            // The console reply is one string: its first line lists the bonus ids and its second
            // the minus ids, each after ": " and separated by ", ". The rolled perks must be among
            // them.
            string[] ids = World.Console("raven perks").Single().Split('\n');
            Assert.Contains(Id(hugin.m_customData["RavenWatch_bonus"]), ids[0].Split(": ")[1].Split(", "));
            Assert.Contains(Id(hugin.m_customData["RavenWatch_minus"]), ids[1].Split(": ")[1].Split(", "));

            ItemDrop.ItemData stone = world.Buy("RavenWatch_FateStone");
            // Hugin is seated first because the stone refuses to work with no raven on the
            // shoulder, as the next test shows.
            kit.RightClick(hugin);
            // Plants a bonus the roll would not produce, so a reroll shows up as a change.
            hugin.m_customData["RavenWatch_bonus"] = "gone=0";
            // World.Shown collects the messages shown while the action runs.
            string[] shown = World.Shown(() => kit.RightClick(stone));
            Assert.StartsWith("Камінь долі розсипався.\nХугін: ", Assert.Single(shown));
            Assert.NotEqual("gone=0", hugin.m_customData["RavenWatch_bonus"]);
            Assert.DoesNotContain(stone, P.GetInventory().GetAllItems());
        }

        [Fact]
        public void TheFateStoneStaysSilentWithNoRavenOnTheShoulder()
        {
            world.Buy("RavenWatch_Hugin");
            ItemDrop.ItemData stone = world.Buy("RavenWatch_FateStone");
            // With Hugin only in the bag, the stone answers with its silent message and is not
            // used up.
            Assert.Equal(new[] { "Камінь долі мовчить.\nСпершу посади ворона на плече." }, World.Shown(() => kit.RightClick(stone)));
            Assert.Contains(stone, P.GetInventory().GetAllItems());
        }

        [Fact]
        public void MuninsMinusNeverTouchesTheStatOfHisBonus()
        {
            ItemDrop.ItemData munin = world.Seat(true);
            // A hundred rolls, each with a fresh stone used straight from the bag, with no loop
            // time in between.
            for (int i = 0; i < 100; i++)
            {
                world.Give("RavenWatch_FateStone", 1);
                P.UseItem(P.GetInventory(), P.GetInventory().GetAllItems().First(s => s.m_dropPrefab.name == "RavenWatch_FateStone"), true);
                // armor+ with armor-, hpregen+ with hpregen-
                Assert.NotEqual(Id(munin.m_customData["RavenWatch_bonus"]), Id(munin.m_customData["RavenWatch_minus"]).TrimEnd('-'));
            }
            // Every one of the hundred stones was used up.
            Assert.Equal(0, kit.Count("RavenWatch_FateStone"));
        }

        [Fact]
        public void ASleepingRavenGivesNoQuirkAndAWokenOneWearsItAsAnEffect()
        {
            // Seat is given no trust level here, and the test expects no passive effect while the
            // raven sleeps.
            ItemDrop.ItemData hugin = world.Seat(false);
            SEMan se = P.GetSEMan();
            int hash = "RavenWatch_HuginPassive".GetStableHashCode();
            Assert.False(se.HaveStatusEffect(hash));
            // Setting trust level 1 wakes him. After a second his passive is a status effect whose
            // tooltip shows the bonus on a green first line and the minus on a red second line.
            Trust.SetLevel(hugin, 1, 0f);
            Loop.Run(1f);
            string[] lines = se.GetStatusEffect(hash).GetTooltipString().Split('\n');
            Assert.StartsWith("<color=#7CFC7C>", lines[0]);
            Assert.Contains(Number(hugin.m_customData["RavenWatch_bonus"]), lines[0]);
            Assert.StartsWith("<color=#FF6B6B>", lines[1]);
            Assert.Contains(Number(hugin.m_customData["RavenWatch_minus"]), lines[1]);
            // Taking him off the shoulder removes the effect.
            kit.RightClick(hugin);
            Assert.False(se.HaveStatusEffect(hash));
        }

        [Fact]
        public void RightClickSeatsHuginTakesHimOffAndHeSulksUntilRavenReady()
        {
            ItemDrop.ItemData hugin = world.Buy("RavenWatch_Hugin");
            kit.RightClick(hugin);
            Assert.True(hugin.m_equipped);
            // m_equipped marks him as seated, yet the game does not count him as equipped gear.
            Assert.False(P.IsItemEquiped(hugin));
            // The second click takes him off and starts a 30-minute sulk; during it a third click
            // is refused.
            Assert.Equal(new[] { "Хугін сумно злетів з плеча.\nНе сяде ще 30 хв." }, World.Shown(() => kit.RightClick(hugin)));
            Assert.False(hugin.m_equipped);
            Assert.StartsWith("Хугін ще сумує.\nСяде через ", Assert.Single(World.Shown(() => kit.RightClick(hugin))));
            Assert.False(hugin.m_equipped);
            // The "raven ready" console command ends the sulk early, so the next click seats him
            // again.
            Assert.Contains("образа минула", World.Console("raven ready").Single());
            kit.RightClick(hugin);
            Assert.True(hugin.m_equipped);
        }

        [Fact]
        public void ASecondHuginIsRefusedWhileMuninTakesTheOtherShoulder()
        {
            world.Seat(false);
            ItemDrop.ItemData munin = world.Buy("RavenWatch_Munin");
            kit.RightClick(munin);
            Assert.True(munin.m_equipped);
            ItemDrop.ItemData second = world.Buy("RavenWatch_Hugin");
            // The right shoulder is Hugin's. With it taken, a second Hugin is refused even though
            // Munin sits on the other shoulder.
            Assert.Equal(new[] { "На правому плечі вже сидить Хугін.\nДвом там тісно." }, World.Shown(() => kit.RightClick(second)));
            Assert.False(second.m_equipped);
        }

        [Fact]
        public void TakingOffARavenThatFlewAwayStartsNoSulk()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 1);
            // A raven whose awayUntil lies 300 s ahead is away. Taking him off then writes no
            // seatHugin key, the key the sulk is checked by, so he can be seated again at once.
            hugin.m_customData["RavenWatch_awayUntil"] = (ZNet.instance.GetTimeSeconds() + 300).ToString(CultureInfo.InvariantCulture);
            Assert.Equal(new[] { "Хугіна нема на плечі — образи не буде." }, World.Shown(() => kit.RightClick(hugin)));
            Assert.False(P.m_customData.ContainsKey("RavenWatch_seatHugin"));
            kit.RightClick(hugin);
            Assert.True(hugin.m_equipped);
        }

        [Fact]
        public void DyingTakesTheRavenOffWithoutASulkAndTheGraveGivesHimBackToTheShoulder()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 2);
            string[] shown = World.Shown(() =>
            {
                // Twice the maximum health as damage kills the player however much armor he wears.
                P.Damage(new HitData(P.GetMaxHealth() * 2f));
                Loop.Run(1f);
            });
            Assert.True(P.IsDead());
            Assert.False(hugin.m_equipped);
            Assert.DoesNotContain(shown, s => s.Contains("сумно злетів"));
            Assert.False(P.m_customData.ContainsKey("RavenWatch_seatHugin"));

            // Respawns the player and puts the same item back in the bag, as taking it from the
            // grave would. Within 2 s he is seated again and drawn on the shoulder.
            P.OnSpawned();
            P.SetHealth(P.GetMaxHealth());
            P.GetInventory().AddItem(hugin);
            Loop.Run(2f);
            Assert.True(hugin.m_equipped);
            Assert.Equal(1, kit.Zdo("RavenWatch_Shoulder"));
        }

        [Fact]
        public void ARavenSavedOnTheShoulderComesBackOnLoadAndWaitsThereWhileTheBagIsFull()
        {
            ItemDrop.ItemData hugin = world.Buy("RavenWatch_Hugin");
            Loop.Run(1f);
            P.GetInventory().RemoveItem(hugin);
            // Builds the saved-shoulder form the plugin reads on load: a 4×1 inventory holding
            // Hugin, saved to a ZPackage and stored in the profile as base64.
            var shelf = new Inventory("RavenWatch_shoulderItems", null, 4, 1);
            shelf.AddItem(hugin, new Vector2i(0, 0));
            var saved = new ZPackage();
            shelf.Save(saved);
            P.m_customData["RavenWatch_shoulderItems"] = saved.GetBase64();
            // Fills every empty slot so the raven has nowhere to go when loaded.
            world.Give("Torch", P.GetInventory().GetEmptySlots());

            string[] shown = World.Shown(() =>
            {
                // Sets off the load path. With the bag full he stays drawn on the shoulder (ZDO 1)
                // but not in the bag, and a message asks for a free slot.
                P.EquipInventoryItems();
                Loop.Run(1f);
            });
            Assert.Equal(new[] { "У сумці нема місця для Хугіна.\nЗвільни клітинку." }, shown);
            Assert.Equal(1, kit.Zdo("RavenWatch_Shoulder"));
            Assert.DoesNotContain(P.GetInventory().GetAllItems(), i => i.m_shared.m_name == "Хугін");

            // Freeing one slot is enough: within a second the same raven, with the same bonus, is
            // back in the bag and seated.
            P.GetInventory().RemoveItem(P.GetInventory().GetAllItems().First());
            Loop.Run(1f);
            ItemDrop.ItemData back = P.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "Хугін");
            Assert.Equal(hugin.m_customData["RavenWatch_bonus"], back.m_customData["RavenWatch_bonus"]);
            Assert.True(back.m_equipped);
            Assert.Equal(1, kit.Zdo("RavenWatch_Shoulder"));
        }

        [Fact]
        public void RavensOnTheShouldersAreDrawnForEveryPlayerSizedByTrustLevel()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 1);
            Assert.Equal(1, kit.Zdo("RavenWatch_Shoulder"));
            Assert.Equal(1, kit.Zdo("RavenWatch_ShoulderLv"));
            Assert.Equal("RightShoulder", Bird(P, false).parent.name);
            // Shoulder scale 0.3 at level 1 is 0.3 × 0.56 = 0.168; at level 4 it is 0.3 × 0.56^0.5
            // ≈ 0.224. Both are compared to 4 decimals.
            Assert.Equal(Size(0.3f, 1), Bird(P, false).localScale.x, 4);
            Trust.SetLevel(hugin, 4, 0f);
            Loop.Run(1f);
            Assert.Equal(4, kit.Zdo("RavenWatch_ShoulderLv"));
            Assert.Equal(Size(0.3f, 4), Bird(P, false).localScale.x, 4);

            Player guest = Guest();
            ZDO zdo = guest.GetComponent<ZNetView>().GetZDO();
            zdo.Set("RavenWatch_Shoulder", 2);
            // 7 << 4 is 112. The test expects the upper four bits to be read as Munin's level 7,
            // drawing him at full scale 0.3 on the left shoulder.
            zdo.Set("RavenWatch_ShoulderLv", 7 << 4);
            Loop.Run(1f);
            Assert.Equal("LeftShoulder", Bird(guest, true).parent.name);
            Assert.Equal(Size(0.3f, 7), Bird(guest, true).localScale.x, 4);
        }

        // Another player in the world, with the body bones the ravens sit on.
        private Player Guest()
        {
            var go = new GameObject("Player");
            // The object stays inactive while parts are added, so Player's Awake runs only once
            // the ZNetView and the bone chain exist.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            Transform bone = go.transform;
            // Each bone is nested in the one before, and both shoulders hang under Spine2.
            foreach (string b in new[] { "Visual", "Armature", "Hips", "Spine", "Spine1", "Spine2" }) bone = Child(b, bone);
            Child("LeftShoulder", bone);
            Child("RightShoulder", bone);
            Player guest = go.AddComponent<Player>();
            go.SetActive(true);
            guest.SetPlayerName("Guest");
            guest.transform.position = P.transform.position + Vector3.right * 4f;
            // Destroying the guest is queued for Dispose.
            _undo += () => UnityEngine.Object.Destroy(go);
            return guest;
        }

        private static Transform Child(string name, Transform parent)
        {
            Transform t = new GameObject(name).transform;
            // worldPositionStays false keeps each bone at its parent's position with no offset.
            t.SetParent(parent, false);
            return t;
        }

        [Fact]
        public void RavenShoulderAndRavenTiltMoveTheSittingRavensAndSaveTheSettings()
        {
            // The current shoulder and tilt settings are saved so _undo can write them back, since
            // the commands below change the config file.
            float scale = Shoulder.Scale, hugin = Shoulder.HuginTilt, munin = Shoulder.MuninTilt;
            Vector3 off = Shoulder.Offset, rot = Shoulder.Rotation;
            _undo += () =>
            {
                Plugin.Instance.SaveShoulder(scale, off, rot);
                Plugin.Instance.SaveTilt(hugin, munin);
            };
            // Level 7 draws at full scale, so the bird's scale equals the 0.5 just set.
            world.Seat(false, 7);
            Assert.Equal("raven: розмір 0.5, зсув 0.1 0.2 0.3, поворот 0 90 0, нахил Хугін 0°, Мунін 0°",
                World.Console("raven shoulder 0.5 0.1 0.2 0.3 0 90 0").Single());
            Loop.Run(1f);
            Assert.Equal(0.5f, Bird(P, false).localScale.x, 4);
            // In both the reply and the config, the first number of "raven tilt" goes to Munin and
            // the second to Hugin.
            Assert.Equal("raven: розмір 0.5, зсув 0.1 0.2 0.3, поворот 0 90 0, нахил Хугін -5°, Мунін 10°",
                World.Console("raven tilt 10 -5").Single());
            string cfg = System.IO.File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            foreach (string line in new[] { "Shoulder scale = 0.5", "Shoulder offset X = 0.1", "Shoulder offset Z = 0.3", "Shoulder rotation Y = 90", "Hugin tilt = -5", "Munin tilt = 10" })
                Assert.Contains(line, cfg);
        }

        [Fact]
        public void RavenEyesDimsTheEyesOfTheRavenOnTheShoulder()
        {
            // The template's shared material gives the eye glow the game itself uses; the current
            // glow list is saved so _undo restores it.
            Color game = Shoulder.Template(false).m_visual.GetComponentInChildren<Renderer>(true).sharedMaterial.GetColor("_EmissionColor");
            string list = (string)Plugin.Instance.Config[new ConfigDefinition("5. Raven items", "Eye glow by trust level")].BoxedValue;
            _undo += () => EyeGlow.SetList(list);
            world.Seat(false, 6);
            Assert.Equal(game, Glow());
            // After "raven eyes 50" the bird's emission is half of the game's color.
            Assert.Equal("raven: очі світяться на 50% від гри", World.Console("raven eyes 50").Single());
            Loop.Run(0.5f);
            Assert.Equal(game * 0.5f, Glow());
        }

        private Color Glow()
        {
            // Reads the per-renderer override block, not the shared material, which stays as the
            // game has it.
            var block = new MaterialPropertyBlock();
            Bird(P, false).GetComponentInChildren<Renderer>().GetPropertyBlock(block);
            return block.GetColor("_EmissionColor");
        }

        // A fed raven (a starving one droops and stays), an outing for sure at each look, and the next look far off.
        private void Outings()
        {
            world.Seat(false, 3).m_customData["RavenWatch_fedDay"] = ItemsKit.Today.ToString();
            World.Set("5. Raven items", "Raven outings chance percent", 100f);
            World.Set("5. Raven items", "Raven outings check from minutes", 5f);
            World.Set("5. Raven items", "Raven outings check to minutes", 5f);
        }

        // The director looks on the next frame; what it decided is read before the next tick could call a raven back.
        private static void Look()
        {
            // Sets the static timers through reflection: _sentAt to the last outing's time, and
            // _lookAt and Shoulder._next to 0, so the next frame makes a look.
            Traverse director = Traverse.Create(typeof(AnimDirector));
            director.Field("_sentAt").SetValue(Outing.LastAt);
            director.Field("_lookAt").SetValue(0f);
            Traverse.Create(typeof(Shoulder)).Field("_next").SetValue(0f);
            Loop.Frame();
        }

        /// <summary>
        /// World distance from the bird to its shoulder bone: more than 1 means flown off, less
        /// than 0.3 means back.
        /// </summary>
        private float FromShoulder(bool munin) => Vector3.Distance(Bird(P, munin).position, P.GetComponentsInChildren<Transform>().First(t => t.name == (munin ? "LeftShoulder" : "RightShoulder")).position);

        [Fact]
        public void ARavenLeavesTheShoulderOnAnOutingAndComesBack()
        {
            Outings();
            Look();
            // A nonzero OutH marks Hugin's outing. After 4 s he is over a metre away; within 60 s
            // in 0.1 s steps the outing ends; 15 s later he is back on the shoulder.
            Assert.NotEqual(0, kit.Zdo("RavenWatch_OutH"));
            Loop.Run(4f);
            Assert.True(FromShoulder(false) > 1f);
            Loop.Run(60f, 0.1f);
            Assert.Equal(0, kit.Zdo("RavenWatch_OutH"));
            Loop.Run(15f);
            Assert.True(FromShoulder(false) < 0.3f);
        }
        [Fact]
        public void NoOutingIndoorsUndergroundSwimmingAsleepOrWithHalfHealth()
        {
            Outings();
            foreach ((Action on, Action off) in new (Action, Action)[]
            {
                (() => P.SetInShelter(true), () => P.SetInShelter(false)),
                (() => P.SetInInterior(true), () => P.SetInInterior(false)),
                (() => P.SetWaterLevel(P.transform.position.y + 2.5f), () => P.SetWaterLevel(-10000f)),
                (() => P.SetSleeping(true), () => P.SetSleeping(false)),
                (() => { P.SetHealth(P.GetMaxHealth() * 0.45f); Loop.Run(7f); }, () => P.SetHealth(P.GetMaxHealth())),
            })
            {
                on();
                Look();
                Assert.Equal(0, kit.Zdo("RavenWatch_OutH"));
                off();
            }
            // With every condition lifted, the same look sends him out, so only the conditions
            // held him back.
            Look();
            Assert.NotEqual(0, kit.Zdo("RavenWatch_OutH"));
        }

        [Fact]
        public void AnOutingIsCalledBackWhenThePlayerGoesInIsHurtTeleportsOrSleeps()
        {
            Outings();
            Vector3 home = P.transform.position;
            foreach ((Action on, Action off) in new (Action, Action)[]
            {
                (() => P.SetInShelter(true), () => P.SetInShelter(false)),
                (() => P.Damage(new HitData(1f)), () => { P.SetHealth(P.GetMaxHealth()); Loop.Run(7f); }),
                (() => P.transform.position = home + Vector3.forward * 50f, () => { P.transform.position = home; Loop.Run(1f); }),
                (() => P.SetSleeping(true), () => P.SetSleeping(false)),
            })
            {
                // Each round starts an outing, sets off one cause and expects the outing ended
                // within a second. It then undoes the cause and waits 30 s before the next round.
                Look();
                Assert.NotEqual(0, kit.Zdo("RavenWatch_OutH"));
                on();
                Loop.Run(1f);
                Assert.Equal(0, kit.Zdo("RavenWatch_OutH"));
                off();
                Loop.Run(30f);
            }
        }

        // The raven's data as its copy in the profile holds it.
        private Dictionary<string, string> Copy(string id)
        {
            // Both the key and the value of each pair are UTF-8 text in base64.
            static string Text(string b64) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            // Drops the two-character kind prefix ("h;" for Hugin), then splits "key:value" pairs
            // on commas. A repeated key makes ToDictionary throw.
            return P.m_customData["RavenWatch_copy_" + id].Substring(2).Split(',').Select(p => p.Split(':'))
                .ToDictionary(p => Text(p[0]), p => Text(p[1]));
        }

        [Fact]
        public void AWokenRavenGetsAnIdAndItsCopyInTheProfileIsRenewedEveryHalfHour()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 3);
            // -1 makes the backup due at once, instead of waiting for its timer.
            Traverse.Create(typeof(Backup)).Field("_nextSave").SetValue(-1f);
            Loop.Run(3f);
            string id = World.Data(hugin, "RavenWatch_id");
            // The id is 12 lowercase hex digits; generation 1 is written both on the item and in
            // the profile.
            Assert.Matches("^[0-9a-f]{12}$", id);
            Assert.Equal("1", World.Data(hugin, "RavenWatch_gen"));
            Assert.Equal("1", P.m_customData["RavenWatch_gen_" + id]);
            Assert.StartsWith("h;", P.m_customData["RavenWatch_copy_" + id]);
            Assert.Equal(hugin.m_customData, Copy(id));

            Loop.Run(60f, 0.5f);
            Trust.SetLevel(hugin, 5, 0f);
            // At the 29-minute mark the copy still holds level 3; within two more minutes it is
            // renewed with level 5.
            Loop.Run(29f * 60f, 1f);
            Assert.Equal("3", Copy(id)["RavenWatch_trustLevel"]);
            Loop.Run(2f * 60f, 1f);
            Assert.Equal("5", Copy(id)["RavenWatch_trustLevel"]);
        }

        [Fact]
        public void ADuplicateRavenAndOneOfAnOlderGenerationCrumbleToFeathers()
        {
            ItemDrop.ItemData hugin = world.Seat(false, 3);
            Loop.Run(3f);
            // The clone has the same id and generation, unseated, as a duplicate would be.
            ItemDrop.ItemData dupe = hugin.Clone();
            dupe.m_equipped = false;
            P.GetInventory().AddItem(dupe);
            string echo = "Цей ворон був лише відлунням:\nсправжнього повернули біля каменів. Лишилось пір'я.";
            Assert.Equal(new[] { echo }, World.Shown(() => Loop.Run(3f)));
            Assert.DoesNotContain(dupe, P.GetInventory().GetAllItems());
            Assert.True(hugin.m_equipped);
            // The duplicate crumbles, the seated original stays, and the bag gains 3 feathers.
            Assert.Equal(3, kit.Count("Feathers"));

            // brought back at the stones in another world: this one is the older generation now
            string key = "rw_" + World.Data(hugin, "RavenWatch_id") + "_g2";
            // A global key "rw_<id>_g2" marks generation 2 of this raven as existing.
            ZoneSystem.instance.SetGlobalKey(key);
            _undo += () => ZoneSystem.instance.RemoveGlobalKey(key);
            // the one brought back lies after it in the bag and stays
            ItemDrop.ItemData back = hugin.Clone();
            back.m_equipped = false;
            back.m_customData["RavenWatch_gen"] = "2";
            P.GetInventory().AddItem(back);
            // Now the older seated one crumbles: he leaves the bag and the shoulder, his seat key
            // goes, and 3 more feathers make 6.
            Assert.Equal(new[] { echo }, World.Shown(() => Loop.Run(3f)));
            Assert.DoesNotContain(hugin, P.GetInventory().GetAllItems());
            Assert.Contains(back, P.GetInventory().GetAllItems());
            Assert.Equal(0, kit.Zdo("RavenWatch_Shoulder"));
            Assert.False(P.m_customData.ContainsKey("RavenWatch_seatHugin"));
            Assert.Equal(6, kit.Count("Feathers"));
        }
    }
}

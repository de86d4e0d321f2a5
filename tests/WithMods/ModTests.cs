/*
 * Tests the plug-in running beside Path of Valheiman and TalmeVik UI, on the one world shared by
 * the "world" collection. Each test seats or buys ravens through the World helpers and runs the
 * loop. It then checks item custom data, raven strength, shown messages or log lines. Dispose
 * resets the statics these tests change, hides the inventory and only then calls Clear, so the
 * next test starts from a seated-free, empty bag.
 */
using System;
using System.Linq;
using PassiveTree;
using SeneaLUI.Inv;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>The parts made for Path of Valheiman and TalmeVik UI, with the stand-ins of both installed.</summary>
    [Collection("world")]
    public sealed class ModTests : IDisposable
    {
        /// <summary>
        /// Injected by xUnit from the collection fixture, so every test here sees the same player
        /// and the same plug-in statics.
        /// </summary>
        private readonly World _world;

        public ModTests(World world)
        {
            _world = world;
        }

        public void Dispose()
        {
            // These statics outlive the test, so they are put back before Clear unseats the
            // ravens.
            Equipment.second = null;
            Progress.Current = null;
            // The first test turns the shoulder cells off; later tests expect them on.
            TalmeVikShoulders.Wanted = true;
            // Closes the window the shoulder-cell test opens, so it is not left open for the next
            // test.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _world.Clear();
        }

        private Player Me => _world.Player;

        private static float Strength(ItemDrop.ItemData raven) => World.Strength(raven);

        [Fact]
        public void TheSecondBeltMarksTheWornRavenAndLetsAStaleOneGo()
        {
            // With the shoulder cells off the seated raven stays in the bag, where the second belt sees it.
            TalmeVikShoulders.Wanted = false;
            ItemDrop.ItemData hugin = _world.Seat(false, 1, 10f);
            Assert.Equal("1", World.Data(hugin, "RavenWatch_worn"));

            // Path of Valheiman's second slot still holds the raven after it left the bag.
            Equipment.second = hugin;
            Me.GetInventory().RemoveItem(hugin);
            // The log count is taken here so the check below reads only lines written during this
            // run.
            int log = BepInEx.Logging.Logger.Lines.Count;
            // One second of frames lets the second belt notice that its raven is no longer in the
            // bag.
            Loop.Run(1f);
            Assert.Null(Equipment.second);
            Assert.False(hugin.m_equipped);
            Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(log), l => l.Contains("Second belt: let go of a stale") && l.Contains("not in the bag"));
        }

        [Fact]
        public void DrainingAMonolithPaysAsNewLoreAndUsingItAgainAsARereading()
        {
            // Without this marker the first drain counts as new lore: strength goes from h to h +
            // 20, then a second use adds 5, giving h + 25.
            Me.m_customData.Remove("RavenWatch_reread");
            ItemDrop.ItemData hugin = _world.Seat(false, 3, 50f);
            float h = Strength(hugin);
            RuneMonolith stone = _world.Spawn<RuneMonolith>("RuneMonolith", Vector3.right * 3f);

            stone.Interact(Me, false);
            Assert.Equal(h + 20f, Strength(hugin));
            stone.Interact(Me, false);
            Assert.Equal(h + 25f, Strength(hugin));
        }

        [Fact]
        public void EachNewCharacterLevelPaysHugin()
        {
            // Clearing the stored highest level makes level 3 the starting point, so it pays
            // nothing; going from 3 to 5 is two new levels, 30 in all.
            Me.m_customData.Remove("RavenWatch_povmax");
            ItemDrop.ItemData hugin = _world.Seat(false, 3, 50f);
            float h = Strength(hugin);
            // The level the character has when the ravens first see it is already spent.
            Progress.Current = new Progress { Level = 3 };
            Loop.Run(5.5f);
            Assert.Equal(h, Strength(hugin));

            Progress.Current.Level = 5;
            Loop.Run(5.5f);
            Assert.Equal(h + 30f, Strength(hugin));
        }

        [Fact]
        public void TheTooltipNamesEachRavenAndLeavesOtherItemsBe()
        {
            _world.Give("Coins", 1);
            // Taken before the Buy calls, which add and spend their own coins.
            ItemDrop.ItemData coins = Me.GetInventory().GetAllItems().Single();
            Assert.Equal("Ворон думки", Tips.Category(_world.Buy("RavenWatch_Hugin")));
            Assert.Equal("Ворон пам'яті", Tips.Category(_world.Buy("RavenWatch_Munin")));
            // An item that is not a raven keeps its item type as its category.
            Assert.Equal(coins.m_shared.m_itemType.ToString(), Tips.Category(coins));
        }

        [Fact]
        public void TheShoulderCellSeatsARavenFromTheBagAndTakesItOffWithASulk()
        {
            ItemDrop.ItemData hugin = _world.Buy("RavenWatch_Hugin");
            InventoryGui.instance.Show(null);
            Loop.Run(1f);
            // The cell that is not Munin's is Hugin's.
            ShoulderCell cell = UnityEngine.Object.FindObjectsOfType<ShoulderCell>().Single(c => !c.Munin);
            var click = new PointerEventData(null) { button = PointerEventData.InputButton.Left };

            cell.OnPointerClick(click);
            Assert.Same(hugin, RavenSeat.On(Me, false));
            Assert.Equal(new[] { hugin }, RavenSeat.Shelved(Me));
            Assert.DoesNotContain(hugin, Me.GetInventory().GetAllItems());

            // Taken off through the cell, he sulks as after a right click.
            Assert.Equal(new[] { "Хугін сумно злетів з плеча.\nНе сяде ще 30 хв." }, World.Shown(() => cell.OnPointerClick(click)));
            // This player key is left by the sulk that follows taking a raven off.
            Assert.True(Me.m_customData.ContainsKey("RavenWatch_seatHugin"));
            Assert.False(hugin.m_equipped);
            Assert.Empty(RavenSeat.Shelved(Me));
            Assert.Contains(hugin, Me.GetInventory().GetAllItems());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>
    /// The stand-in world with the plug-in started as the loader starts it: loaded first, then the world
    /// boots, the game starts and the local player spawns. Harmony patches and the plug-in's statics are
    /// process-wide, so every test shares this one world.
    /// </summary>
    public sealed class World
    {
        public World()
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "weldavex-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            Host.Boot();
            Host.StartGame();
            Player = Host.SpawnPlayer("Tester");
            Loop.Run(1f);
        }

        public Player Player { get; }

        private Trader _haldor;

        /// <summary>Puts the amount of a game item into the bag, in as many stacks as it takes.</summary>
        public void Give(string prefab, int amount)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            for (int left = amount; left > 0; left -= go.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize)
                Player.GetInventory().AddItem(go, left);
        }

        /// <summary>Buys one item from Haldor through his store window, paying with coins given for it.</summary>
        public ItemDrop.ItemData Buy(string prefab)
        {
            if (_haldor == null) _haldor = Host.SpawnTrader("Haldor", Player.transform.position + Vector3.forward * 2f);
            _haldor.transform.position = Player.transform.position + Vector3.forward * 2f;
            _haldor.Interact(Player, false, false);
            int i = StoreGui.instance.m_itemList.FindIndex(t => t.m_prefab.name == prefab);
            Give("Coins", StoreGui.instance.m_itemList[i].m_price);
            var before = Player.GetInventory().GetAllItems().ToList();
            StoreGui.instance.SelectItem(i, false);
            StoreGui.instance.BuySelectedItem();
            StoreGui.instance.Hide();
            return Player.GetInventory().GetAllItems().Except(before).Single();
        }

        /// <summary>
        /// A raven bought and put on its shoulder with a right click; with a level it is already woken
        /// (bound to the player) at that trust level, with the given strength.
        /// </summary>
        public ItemDrop.ItemData Seat(bool munin, int level = 0, float power = 0f)
        {
            ItemDrop.ItemData item = Buy(munin ? "RavenWatch_Munin" : "RavenWatch_Hugin");
            if (level > 0)
            {
                item.m_customData["RavenWatch_owner"] = Player.GetPlayerID().ToString();
                item.m_customData["RavenWatch_ownerName"] = Player.GetPlayerName();
                Trust.SetLevel(item, level, 0f);
                Power.SetValue(item, power);
            }
            Player.UseItem(Player.GetInventory(), item, true);
            Loop.Run(12f);
            return item;
        }

        /// <summary>Takes the ravens off without a sulk and empties the bag, for the next test.</summary>
        public void Clear()
        {
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems().Concat(RavenSeat.Shelved(Player)).ToList())
                if (item.m_equipped && RavenItem.IsRaven(item, out _)) RavenSeat.TakeOff(Player, item, false);
            Player.GetInventory().RemoveAll();
            RavenSeat.Reset(Player);
            RavenItem.ForgetWorn();
            Loop.Run(1f);
        }

        /// <summary>Centre and corner messages shown since the given count.</summary>
        public static string[] MessagesSince(int count)
        {
            return MessageHud.Shown.Skip(count).Select(m => m.m_text).ToArray();
        }

        /// <summary>Runs a console command and returns the lines it printed.</summary>
        public static string[] Console(string command)
        {
            int before = global::Console.instance.m_chatBuffer.Count;
            global::Console.instance.TryRunCommand(command);
            return global::Console.instance.m_chatBuffer.Skip(before).ToArray();
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}

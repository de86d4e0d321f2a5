using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>
    /// The stand-in world with the plug-in started as the loader starts it: loaded first, then the world
    /// boots, the game starts and the local player spawns. Harmony patches and the plug-in's statics are
    /// process-wide, so every test shares this one world; Clear puts it back after each test.
    /// </summary>
    public sealed class World
    {
        public World()
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "weldavex-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
#if WITH_MODS
            // The two other plug-ins installed beside this one (tests/WithMods).
            Chainloader.LoadPlugins(typeof(PassiveTree.Plugin).Assembly);
            Chainloader.LoadPlugins(typeof(SeneaLUI.TalmeVikUI).Assembly);
#endif
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            Host.Boot();
            Host.StartGame();
            Player = Host.SpawnPlayer("Tester");
            Loop.Run(1f);
            _home = Player.transform.position;
            // The Guide raven is left out: buying and waking ravens would queue its stages for later tests.
            Guide.Enabled = false;
        }

        public Player Player { get; }

        private readonly Vector3 _home;
        private Trader _haldor;
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private static readonly Dictionary<ConfigEntryBase, object> Settings = new Dictionary<ConfigEntryBase, object>();
        private static double? _netOffset;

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

        /// <summary>Takes the ravens off without a sulk and empties the bag.</summary>
        public void Unseat()
        {
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems().Concat(RavenSeat.Shelved(Player)).ToList())
                if (item.m_equipped && RavenItem.IsRaven(item, out _)) RavenSeat.TakeOff(Player, item, false);
            Player.GetInventory().RemoveAll();
            RavenSeat.Reset(Player);
            RavenItem.ForgetWorn();
            Loop.Run(1f);
        }

        /// <summary>Puts the world back for the next test: wheel, book, keys, settings, spawned things, clock, player, ravens.</summary>
        public void Clear()
        {
            Orders.ReturnBoth(Player);
            Wheel.Close();
            RavenBook.Close();
            RavenKeys.ClearAll();
            foreach (KeyValuePair<ConfigEntryBase, object> s in Settings) s.Key.BoxedValue = s.Value;
            Settings.Clear();
            foreach (GameObject go in _spawned) if (go != null) UnityEngine.Object.Destroy(go);
            _spawned.Clear();
            if (_netOffset != null) ZNet.instance.SetNetTime(Time.timeAsDouble + _netOffset.Value);
            _netOffset = null;
            if (Player.IsDead()) Revive();
            Player.SetHealth(Player.GetMaxHealth());
            Player.AddStamina(Player.GetMaxStamina());
            Player.TeleportTo(_home, Quaternion.identity, false);
            Player.SetInInterior(false);
            Unseat();
            Player.GetSEMan().RemoveAllStatusEffects();
            RavenSkills.ResetCooldowns();
            Diary.ClearEvents();
            Guide.Enabled = false;
        }

        /// <summary>The stand-in has no respawn: the same player comes back to life.</summary>
        public void Revive()
        {
            Player.OnSpawned(false);
            Player.SetHealth(Player.GetMaxHealth());
        }

        /// <summary>Sets a setting of the plug-in for this test; Clear puts it back.</summary>
        public static void Set(string section, string key, object value)
        {
            ConfigEntryBase e = Plugin.Instance.Config[new ConfigDefinition(section, key)];
            Settings.TryAdd(e, e.BoxedValue);
            e.BoxedValue = value;
        }

        /// <summary>Sets the world clock (game days, sulks, away times), not the frames; Clear puts it back.</summary>
        public static void Clock(double time)
        {
            _netOffset ??= ZNet.instance.GetTimeSeconds() - Time.timeAsDouble;
            ZNet.instance.SetNetTime(time);
        }

        /// <summary>Moves the world clock on and runs two seconds.</summary>
        public static void Jump(double seconds)
        {
            Clock(ZNet.instance.GetTimeSeconds() + seconds);
            Loop.Run(2f);
        }

        /// <summary>A new object with the component, this far from the player; Clear destroys it.</summary>
        public T Spawn<T>(string name, Vector3 offset) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = Player.transform.position + offset;
            _spawned.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>A creature this far from the player, with a mind of its own if ai; Clear destroys it.</summary>
        public Character Creature(string name, Vector3 offset, bool ai = false, bool boss = false, float health = 100f)
        {
            Character c = Spawn<ZNetView>(name, offset).gameObject.AddComponent<Humanoid>();
            c.m_name = name;
            c.m_health = health;
            c.m_boss = boss;
            if (ai) c.gameObject.AddComponent<MonsterAI>();
            return c;
        }

        /// <summary>One hit of the damage from the attacker (none: a fall).</summary>
        public static void Hit(Character target, float damage, Character attacker = null)
        {
            var hit = new HitData(damage);
            if (attacker != null) hit.SetAttacker(attacker);
            else hit.m_hitType = HitData.HitType.Fall;
            target.Damage(hit);
        }

        /// <summary>Holds a key down for a tenth of a second, then lets it go for another.</summary>
        public static void Tap(KeyCode key)
        {
            Input.Press(key);
            Loop.Run(0.1f);
            Input.Release(key);
            Loop.Run(0.1f);
        }

        /// <summary>Centre and corner messages shown since the given count.</summary>
        public static string[] MessagesSince(int count)
        {
            return MessageHud.Shown.Skip(count).Select(m => m.m_text).ToArray();
        }

        /// <summary>The centre and corner messages the action brought.</summary>
        public static string[] Shown(Action act)
        {
            int count = MessageHud.Shown.Count;
            act();
            return MessagesSince(count);
        }

        /// <summary>Runs a console command and returns the lines it printed.</summary>
        public static string[] Console(string command)
        {
            int before = global::Console.instance.m_chatBuffer.Count;
            global::Console.instance.TryRunCommand(command);
            return global::Console.instance.m_chatBuffer.Skip(before).ToArray();
        }

        /// <summary>A value of an item's or the player's custom data, or null.</summary>
        public static string Data(ItemDrop.ItemData item, string key) => item.m_customData.GetValueOrDefault(key);

        public static string Data(Player p, string key) => p.m_customData.GetValueOrDefault(key);

        /// <summary>A raven's strength as stored on its item, not held to its cap.</summary>
        public static float Strength(ItemDrop.ItemData raven)
        {
            return float.Parse(raven.m_customData["RavenWatch_power"], CultureInfo.InvariantCulture);
        }

        /// <summary>Clicks the first shown uGUI button with this caption.</summary>
        public static void Click(string caption)
        {
            UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .First(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<TMP_Text>(true)?.text == caption)
                .onClick.Invoke();
            Loop.Frame();
        }

        /// <summary>Clicks an IMGUI control of an open window and returns the texts drawn after the click.</summary>
        public static string[] Gui(string label)
        {
            GUI.ClickNext(label);
            Loop.Frame();
            Loop.Frame();
            return GUI.Drawn.ToArray();
        }

        /// <summary>Opens the Book of ravens with its key and turns to the tab.</summary>
        public static void OpenBook(string tab)
        {
            RavenKeys.Set(RavenKeys.BookId, new KeyboardShortcut(KeyCode.B));
            Tap(KeyCode.B);
            Click(tab);
        }

        public static RadialBase Wheel => Hud.instance.m_radialMenu;

        /// <summary>Opens the G wheel, picks each named piece and returns the names on the wheel then.</summary>
        public static string[] Radial(params string[] path)
        {
            Wheel.Open(Hud.instance.m_config);
            Loop.Frame();
            Pick(path);
            return Pieces().Select(e => e.Name).ToArray();
        }

        /// <summary>Points at each named piece of the open wheel in turn and clicks it.</summary>
        public static void Pick(params string[] path)
        {
            foreach (string name in path)
            {
                Point(name);
                Tap(KeyCode.Mouse0);
            }
        }

        public static void Point(string name)
        {
            int i = Pieces().FindIndex(e => e.Name == name);
            Assert.True(i >= 0, name + " is not on the wheel");
            Wheel.Select(i);
        }

        /// <summary>What the wheel holds, found by pointing at each piece in turn.</summary>
        public static List<RadialMenuElement> Pieces()
        {
            var list = new List<RadialMenuElement>();
            for (int i = 0; ; i++)
            {
                Wheel.Select(i);
                if (Wheel.Selected == null) return list;
                list.Add(Wheel.Selected);
            }
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}

using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Hugin, Munin and the fate stone as items of the game: made from game items, put into the
    // object database and the network scene, and sold by Haldor. Also answers which item is
    // which raven, and which ravens the player wears.
    internal static class RavenItem
    {
        internal static bool Enabled = true;
        internal static int HuginPrice = 1500;
        internal static int MuninPrice = 1500;
        internal static int RerollPrice = 1000;

        // Written by the plug-in after the config is read, before the items are made.
        internal static string HuginDescription = "";
        internal static string MuninDescription = "";

        // Icons the player puts here (hugin.png, munin.png, and the gifts' <id>.png) win over the
        // built-in ones.
        internal static string IconDir { get { return Path.Combine(Paths.ConfigPath, Plugin.Name, "icons"); } }

        private const string HuginPrefab = "RavenWatch_Hugin";
        private const string MuninPrefab = "RavenWatch_Munin";
        private const string StonePrefab = "RavenWatch_FateStone";

        // The game items they are made from: the ravens from a belt (a utility item, so a right
        // click puts one on), the fate stone from the thunder stone.
        private const string RavenBase = "BeltStrength";
        private const string StoneBase = "Thunderstone";

        // The names the items carry; the bag, the tooltips and the stacks know them by these.
        private const string StoneName = "Камінь долі ворона";

        private static string ItemName(bool munin) { return Plugin.RavenName(munin); }

        // Made once and shared by every object database and network scene of the session.
        private static GameObject _holder;
        private static readonly GameObject[] Prefabs = new GameObject[3];   // Hugin, Munin, stone

        // The same three offers every time, so the store finds its selected line again.
        private static List<Trader.TradeItem> _goods;


        internal static bool IsRaven(ItemDrop.ItemData item, out bool munin)
        {
            munin = false;
            if (item == null || item.m_shared == null) { return false; }

            string name = item.m_shared.m_name;
            if (name == ItemName(false)) { return true; }
            if (name != ItemName(true)) { return false; }

            munin = true;
            return true;
        }

        internal static bool IsReroll(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == StoneName;
        }


        // The worn ravens are asked for many times a frame, so they are looked up once a frame and
        // again after every change that ForgetWorn reports.
        private static Player _wornOf;
        private static int _wornFrame = -1;
        private static ItemDrop.ItemData _wornHugin, _wornMunin;

        // The raven seated on each shoulder, or null.
        internal static void Worn(Player p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin)
        {
            if (_wornFrame != Time.frameCount || _wornOf != p)
            {
                RavenSeat.SeatedOf(p, out _wornHugin, out _wornMunin);
                _wornOf = p;
                _wornFrame = Time.frameCount;
            }
            hugin = _wornHugin;
            munin = _wornMunin;
        }

        internal static void ForgetWorn()
        {
            _wornOf = null;
            _wornFrame = -1;
            _wornHugin = null;
            _wornMunin = null;
        }


        // One Hugin and one Munin at a time: any other raven of the same kind that is still
        // marked as worn comes off, quietly, without a sulk.
        internal static void KeepSingle(Player p)
        {
            if (p == null) { return; }

            ForgetWorn();
            ItemDrop.ItemData hugin, munin;
            Worn(p, out hugin, out munin);

            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
            all.AddRange(RavenSeat.Shelved(p));
            foreach (ItemDrop.ItemData item in all)
            {
                bool m;
                if (!item.m_equipped || !IsRaven(item, out m) || item == (m ? munin : hugin)) { continue; }

                RavenSeat.TakeOff(p, item, false);
                if (Plugin.Instance != null) { Plugin.Instance.Log("A second " + ItemName(m) + " was taken off: one of each raven at a time"); }
            }
        }


        // The model icons, rendered once the game's ravens are loaded.
        private static readonly Sprite[] Rendered = new Sprite[2];
        private static readonly bool[] RenderTried = new bool[2];
        private static bool _iconsDone;
        private static float _nextIcons;

        // Every frame; tries once a second until both ravens have had their picture taken.
        internal static void TickIcons()
        {
            if (_iconsDone || Time.time < _nextIcons) { return; }
            _nextIcons = Time.time + 1f;

            bool made = false;
            _iconsDone = true;
            for (int i = 0; i < 2; i++)
            {
                if (RenderTried[i]) { continue; }

                bool munin = i == 1;
                // The template of the other raven is no use: the picture would show the wrong bird.
                Raven template = Shoulder.Template(munin);
                if (template == null || template.m_visual == null || template.m_isMunin != munin)
                {
                    _iconsDone = false;
                    continue;
                }

                RenderTried[i] = true;
                Rendered[i] = IconRender.Render(munin);
                if (Plugin.Instance != null) { Plugin.Instance.Log(ItemName(munin) + " icon: " + IconRender.Why); }
                if (Rendered[i] == null) { continue; }

                GameObject prefab = Prefabs[i];
                if (prefab != null) { prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icon(munin) }; }
                made = true;
            }

            if (!made) { return; }

            // Ravens already lying on the ground keep item data of their own: they get the icon
            // too, and the raven model in place of their mesh.
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
            {
                bool munin;
                if (!IsRaven(drop.m_itemData, out munin)) { continue; }

                drop.m_itemData.m_shared.m_icons = new[] { Icon(munin) };
                DropLook.Dress(drop);
            }
        }


        // The raven's icon: a picture from the icon folder (or built in) first, else the rendered
        // model, else whatever the item shows.
        internal static Sprite Icon(bool munin)
        {
            Sprite own = AbilityIcons.Get(munin ? "munin" : "hugin");
            if (own != null) { return own; }

            int i = munin ? 1 : 0;
            if (Rendered[i] != null) { return Rendered[i]; }

            return Prefabs[i] != null ? Prefabs[i].GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
        }


        // Makes the three items from the game items found in the list, once per session.
        private static void Make(List<GameObject> from)
        {
            if (_holder == null)
            {
                // Kept switched off, so the copies stay prefabs and never wake in the world.
                _holder = new GameObject("RavenWatch_Items");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            if (Prefabs[0] == null) { Prefabs[0] = AsRaven(Copy(from, RavenBase, HuginPrefab, ItemName(false), HuginDescription), false); }
            if (Prefabs[1] == null) { Prefabs[1] = AsRaven(Copy(from, RavenBase, MuninPrefab, ItemName(true), MuninDescription), true); }
            if (Prefabs[2] == null) { Prefabs[2] = Copy(from, StoneBase, StonePrefab, StoneName, StoneDescription()); }
        }

        // A raven is worn on the shoulder, not as the belt it was made from: none of the belt's
        // own effects come with it, and it shows the raven's icon.
        private static GameObject AsRaven(GameObject go, bool munin)
        {
            if (go == null) { return null; }

            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;

            Sprite icon = Icon(munin);
            if (icon != null) { shared.m_icons = new[] { icon }; }
            return go;
        }

        private static GameObject Copy(List<GameObject> from, string baseName, string prefabName, string name, string description)
        {
            GameObject source = from.Find(g => g != null && g.name == baseName);
            if (source == null || source.GetComponent<ItemDrop>() == null)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("No " + baseName + " in the game to make " + prefabName + " from"); }
                return null;
            }

            GameObject go = Object.Instantiate(source, _holder.transform, false);
            go.name = prefabName;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = name;
            shared.m_description = description;
            shared.m_maxStackSize = 1;
            return go;
        }

        private static string StoneDescription()
        {
            return "Камінь долі ворона. Правий клік у сумці — і ворон на твоєму плечі (чи обидва) отримає новий бонус "
                + "і новий мінус замість тих, що мав. Камінь при цьому розсипається.";
        }


        // Into an object database: its item list and its lookup by name hash.
        internal static void Register(ObjectDB db)
        {
            if (!Enabled || db == null) { return; }

            Make(db.m_items);
            foreach (GameObject prefab in Prefabs)
            {
                if (prefab == null) { continue; }
                if (!db.m_items.Contains(prefab)) { db.m_items.Add(prefab); }
                db.m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
            }

            // By now every other plug-in is loaded.
            Power.NoticePov();
        }

        // Into the network scene, so drops of these items spawn on every machine.
        internal static void Register(ZNetScene scene)
        {
            if (!Enabled || scene == null) { return; }

            Make(scene.m_prefabs);
            foreach (GameObject prefab in Prefabs)
            {
                if (prefab != null && !scene.m_prefabs.Contains(prefab)) { scene.m_prefabs.Add(prefab); }
            }
        }


        // Haldor's list, with Hugin, Munin and the fate stone at the configured prices.
        internal static void Offer(Trader trader, List<Trader.TradeItem> list)
        {
            if (!Enabled || trader == null || list == null || Utils.GetPrefabName(trader.gameObject) != "Haldor") { return; }

            if (_goods == null)
            {
                if (Prefabs[0] == null || Prefabs[1] == null || Prefabs[2] == null) { return; }

                _goods = new List<Trader.TradeItem>
                {
                    new Trader.TradeItem { m_prefab = Prefabs[0].GetComponent<ItemDrop>(), m_stack = 1, m_price = HuginPrice },
                    new Trader.TradeItem { m_prefab = Prefabs[1].GetComponent<ItemDrop>(), m_stack = 1, m_price = MuninPrice },
                    new Trader.TradeItem { m_prefab = Prefabs[2].GetComponent<ItemDrop>(), m_stack = 1, m_price = RerollPrice },
                };
            }

            foreach (Trader.TradeItem offer in _goods)
            {
                if (!list.Contains(offer)) { list.Add(offer); }
            }
        }


        // The fate stone: the worn raven gets a new bonus and a new minus, and the stone is gone.
        // With both ravens on the shoulders, both are rolled.
        internal static void Reroll(Player p, Inventory inventory, ItemDrop.ItemData stone)
        {
            if (p == null || p != Player.m_localPlayer || inventory == null) { return; }

            ItemDrop.ItemData hugin, munin;
            Worn(p, out hugin, out munin);
            if (hugin == null && munin == null)
            {
                RavenMsg.Center(p, "Камінь долі мовчить.\nСпершу посади ворона на плече.");
                return;
            }

            string told = "Камінь долі розсипався.";
            if (hugin != null) { Perks.Roll(hugin, false); told += "\n" + ItemName(false) + ": " + Perks.Short(hugin); }
            if (munin != null) { Perks.Roll(munin, true); told += "\n" + ItemName(true) + ": " + Perks.Short(munin); }

            inventory.RemoveOneItem(stone);
            RavenMsg.Center(p, told);
        }
    }


    // The items go into the object database when it wakes, after the game's own items are
    // listed.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class RavenItemDbPatch
    {
        static void Postfix(ObjectDB __instance) { RavenItem.Register(__instance); }
    }


    // A world's database takes over the menu's lists: the items are put in again.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class RavenItemDbCopyPatch
    {
        static void Postfix(ObjectDB __instance) { RavenItem.Register(__instance); }
    }


    // Before the network scene indexes its prefabs.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RavenItemScenePatch
    {
        static void Prefix(ZNetScene __instance) { RavenItem.Register(__instance); }
    }


    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class RavenItemTraderPatch
    {
        static void Postfix(Trader __instance, List<Trader.TradeItem> __result) { RavenItem.Offer(__instance, __result); }
    }


    // Using the fate stone rolls the worn raven anew; every other item is used as the game uses it.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class RavenItemUsePatch
    {
        static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!RavenItem.IsReroll(item)) { return true; }

            RavenItem.Reroll(__instance as Player, inventory ?? __instance.GetInventory(), item);
            return false;
        }
    }


    // A raven dropped on the ground shows the raven itself.
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class RavenItemDropPatch
    {
        static void Postfix(ItemDrop __instance) { DropLook.Dress(__instance); }
    }
}

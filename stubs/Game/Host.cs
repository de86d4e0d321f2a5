// Stand-in for the host game's own start-up: builds the stand-in world that the example and the tests
// run in (the game's singletons, the prefabs and items the plug-in looks up, one local player).
using System.Collections.Generic;
using UnityEngine;

public static class Host
{
    // Item prefab name, type, stack size.
    private static readonly (string name, ItemDrop.ItemData.ItemType type, int stack)[] Items =
    {
        ("Coins", ItemDrop.ItemData.ItemType.Material, 999),
        ("Feathers", ItemDrop.ItemData.ItemType.Material, 50),
        ("CryptKey", ItemDrop.ItemData.ItemType.Utility, 1),
        ("Torch", ItemDrop.ItemData.ItemType.Torch, 1),
        ("BeltStrength", ItemDrop.ItemData.ItemType.Utility, 1),
        ("Hammer", ItemDrop.ItemData.ItemType.Tool, 1),
        ("Thunderstone", ItemDrop.ItemData.ItemType.Material, 50),
        ("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 1),
        ("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, 1),
        ("TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyTheElder", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyBonemass", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyDragonQueen", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyGoblinKing", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophySeekerQueen", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyFader", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyGreydwarf", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy, 20),
        ("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy, 20),
    };

    // Food the ravens eat: berries, mushrooms, honey and fish for Hugin, raw meat for Munin.
    private static readonly string[] Foods =
    {
        "Raspberry", "Blueberries", "Cloudberry", "Honey", "Mushroom", "MushroomYellow", "MushroomBlue",
        "MushroomJotunPuffs", "MushroomMagecap", "Fish1", "Fish2", "Fish4_cave", "Fish5", "Fish6", "Fish7",
        "Fish8", "Fish9", "Fish10", "Fish11", "Fish12",
        "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "SerpentMeat", "HareMeat", "ChickenMeat",
        "BugMeat", "AsksvinMeat", "VoltureMeat", "BoneMawSerpentMeat",
    };

    // Networked effects and things the plug-in spawns or copies by name.
    private static readonly string[] Effects =
    {
        "vfx_offering", "vfx_skilllevelup", "fx_bossstone_attach", "fx_bossstone_activate_Eikthyr",
        "fx_bossstone_activate_TheElder", "fx_bossstone_activate_Bonemass", "fx_bossstone_activate_DragonQueen",
        "fx_bossstone_activate_Yagluth", "demister_ball", "wood_pole2",
    };

    // Sounds: a prefab with an AudioSource.
    private static readonly string[] Sounds =
    {
        "sfx_raven_kaw", "sfx_raven_flap", "sfx_crow_idle", "sfx_levelup", "sfx_offering", "sfx_metalgate_close",
        "sfx_bossstone_attach_done", "sfx_goblinbrute_taunt", "sfx_seeker_overlay", "sfx_weapons_nature_impact",
    };

    // An item prefab with its shared data (name token "$item_<name>", a blank icon); tests may add more.
    public static GameObject MakeItem(string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_icons = new[] { Blank() };
        if (type == ItemDrop.ItemData.ItemType.Consumable)
        {
            s.m_food = 10f;
            s.m_foodStamina = 10f;
            s.m_foodBurnTime = 600f;
        }
        if (type == ItemDrop.ItemData.ItemType.Helmet)
        {
            s.m_armor = 2f;
            // the worn part
            Prefab("attach", go.transform);
        }
        // A tool builds the pieces of its table.
        if (type == ItemDrop.ItemData.ItemType.Tool) s.m_buildPieces = new PieceTable();
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    // A prefab (or a part of one): out of the scene, never woken; Instantiate makes live copies.
    private static GameObject Prefab(string name, Transform parent = null)
    {
        GameObject go = Loop.Prefab(() => new GameObject(name));
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    private static Sprite Blank()
    {
        return Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
    }

    private static EffectList Effect(GameObject prefab)
    {
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
    }

    // The game's ravens: Hugin ("Raven") and Munin, each with a visual child, glowing eyes and its effects.
    private static GameObject MakeRaven(string name, bool munin, GameObject kaw, GameObject poof)
    {
        GameObject go = Prefab(name);
        GameObject visual = Prefab("Visual", go.transform);
        visual.AddComponent<Animator>();
        var eyes = new Material(Shader.Find("Standard"));
        eyes.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.4f));
        Prefab("Body", visual.transform).AddComponent<SkinnedMeshRenderer>().sharedMaterial = eyes;
        GameObject mark = Prefab("exclamation", go.transform);
        Raven raven = go.AddComponent<Raven>();
        raven.m_visual = visual;
        raven.m_exclamation = mark;
        raven.m_isMunin = munin;
        raven.m_idleEffect = Effect(kaw);
        raven.m_despawnEffect = Effect(poof);
        return go;
    }

    // The stand-in world, with the local game as the server.
    public static void Boot()
    {
        var items = new List<GameObject>();
        foreach (var (name, type, stack) in Items) items.Add(MakeItem(name, type, stack));
        foreach (string food in Foods)
            items.Add(MakeItem(food, food.StartsWith("Fish") ? ItemDrop.ItemData.ItemType.Fish : ItemDrop.ItemData.ItemType.Consumable, 20));

        var prefabs = new List<GameObject>(items);
        var named = new Dictionary<string, GameObject>();
        foreach (string n in Sounds)
        {
            GameObject s = Prefab(n);
            s.AddComponent<AudioSource>();
            prefabs.Add(named[n] = s);
        }
        foreach (string n in Effects) prefabs.Add(named[n] = Prefab(n));
        prefabs.Add(MakeRaven("Raven", false, named["sfx_raven_kaw"], named["vfx_offering"]));
        prefabs.Add(MakeRaven("Munin", true, named["sfx_raven_kaw"], named["vfx_offering"]));
        GameObject hatchling = Prefab("Hatchling");
        hatchling.AddComponent<MonsterAI>().m_alertedEffects = Effect(named["sfx_crow_idle"]);
        prefabs.Add(hatchling);

        // Components whose Awake reads lists are added inactive, filled, then switched on.
        GameObject net = new GameObject("_NetworkManager");
        net.SetActive(false);
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        net.SetActive(true);

        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ObjectDB>().m_items.AddRange(items);
        // Game waits, switched off, for StartGame.
        main.AddComponent<Game>().enabled = false;
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<RandEventSystem>();
        main.SetActive(true);

        // The game's two helper ravens stand in the world, hidden until they have something to say.
        foreach (string bird in new[] { "Raven", "Munin" }) Object.Instantiate(ZNetScene.instance.GetPrefab(bird)).name = bird;

        GameObject cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();

        GameObject gui = new GameObject("_GameMain_GUI");
        gui.AddComponent<Canvas>();
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<DamageText>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<TextViewer>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<StoreGui>().m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
        gui.AddComponent<Menu>();
    }

    // The world is loaded: Game is switched on and the frame runs its Start (which the plug-in patches).
    public static void StartGame()
    {
        Game.instance.enabled = true;
        Loop.Frame();
    }

    // The local player, with a network object, an inventory, spawned.
    public static Player SpawnPlayer(string name = "Tester")
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        // The body's bones the ravens sit on.
        Transform bone = go.transform;
        foreach (string b in new[] { "Visual", "Armature", "Hips", "Spine", "Spine1", "Spine2" }) bone = Child(b, bone);
        Child("Head", Child("Neck", bone));
        Child("LeftShoulder", bone);
        Child("RightShoulder", bone);
        Player player = go.AddComponent<Player>();
        go.SetActive(true);
        player.SetPlayerName(name);
        player.SetLocalPlayer();
        player.OnSpawned(false);
        return player;
    }

    private static Transform Child(string name, Transform parent)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        return t;
    }

    // A trader in the world, selling the given prefabs.
    public static Trader SpawnTrader(string name, Vector3 position, params (string prefab, int stack, int price)[] goods)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        Trader trader = go.AddComponent<Trader>();
        trader.m_name = name;
        foreach (var (prefab, stack, price) in goods)
            trader.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>(), m_stack = stack, m_price = price });
        return trader;
    }
}

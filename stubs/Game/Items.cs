// Stand-in for the host game's items: dropped items and their data, inventories, the object database,
// recipes, drop tables, effect lists, the trader and his store window. They keep what the plug-in sets
// and do the plain bookkeeping; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData == null) m_itemData = new ItemData();
        // Instantiate copies the reference: each item in the world keeps its own data.
        m_itemData = m_itemData.Clone();
        // Unlike the game, nothing is read from a network object here: each copy only clones its
        // prefab's data and, when it has no drop prefab yet, looks one up by name.
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
    }

    // "Coins(Clone)" -> "Coins"
    internal static string PrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i).TrimEnd() : name;
    }

    // A copy of the item, lying in the world at the given place.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    // Serializable, as in the game: Instantiate gives the copy its own item data.
    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // The shared data stays shared; everything else, custom data included, is the copy's own.
        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Hands:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                case ItemType.Torch:
                case ItemType.Ammo:
                case ItemType.Trinket:
                    return true;
            }
            return false;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        }

        // Plain text: description, then the numbers that matter for this item.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1, bool compact = false)
        {
            SharedData s = item.m_shared;
            // Builds plain, untranslated text, unlike the game, whose tooltip is localized and
            // uses rich-text markup, so wording here never matches the game's.
            var sb = new System.Text.StringBuilder();
            sb.Append(s.m_description);
            if (compact) return sb.ToString();
            sb.Append("\n");
            if (s.m_questItem) sb.Append("\nQuest item");
            if (!s.m_teleportable) sb.Append("\nNot teleportable");
            if (s.m_value > 0) sb.Append("\nValue: " + s.m_value);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1) sb.Append("\nStack: " + stack + "/" + s.m_maxStackSize);
            sb.Append("\nWeight: " + (s.m_weight * Mathf.Max(1, stack)).ToString("0.0"));
            if (s.m_maxQuality > 1) sb.Append("\nQuality: " + qualityLevel);
            if (s.m_useDurability) sb.Append("\nDurability: " + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability()));
            if (s.m_armor > 0f) sb.Append("\nArmor: " + (s.m_armor + Mathf.Max(0, qualityLevel - 1) * s.m_armorPerLevel));
            if (s.m_food > 0f) sb.Append("\nHealth: " + s.m_food + "\nStamina: " + s.m_foodStamina + "\nDuration: " + s.m_foodBurnTime + "s");
            if (worldLevel > 0) sb.Append("\nWorld level: " + worldLevel);
            if (!string.IsNullOrEmpty(s.m_setName)) sb.Append("\nSet: " + s.m_setName + " (" + s.m_setSize + ")");
            if (s.m_equipStatusEffect != null) sb.Append("\n" + s.m_equipStatusEffect.name);
            if (crafting && item.m_crafterName.Length > 0) sb.Append("\nCrafted by " + item.m_crafterName);
            return sb.ToString();
        }

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Fish,
            Trinket
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_timedBlockBonus = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public PieceTable m_buildPieces;
        }
    }
}

// A grid of item slots.
public partial class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_equipped) list.Add(item);
        return list;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // By shared name (the item's name token); quality -1 matches any.
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, isPrefabName)) return item;
        return null;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool isPrefabName)
    {
        string n = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : null) : item.m_shared.m_name;
        return n == name && (quality < 0 || item.m_quality == quality);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (name == null || Matches(item, name, quality, false)) n += item.m_stack;
        return n;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return m_inventory.Count < m_width * m_height;
    }

    // The first free cell, row by row; (-1, -1) when full.
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FreeStack(ItemDrop.ItemData like)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item != like && item.m_shared.m_name == like.m_shared.m_name && item.m_quality == like.m_quality
                && item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData have in m_inventory)
            if (have.m_shared.m_name == item.m_shared.m_name && have.m_quality == item.m_quality)
                room += Mathf.Max(0, have.m_shared.m_maxStackSize - have.m_stack);
        return room >= stack;
    }

    // Fills existing stacks of the same item first, then free cells.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        ItemDrop.ItemData stack;
        while (left > 0 && (stack = FreeStack(item)) != null)
        {
            int n = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n;
            left -= n;
        }
        if (left > 0)
        {
            item.m_stack = left;
            item.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // Into the given cell: an empty cell takes the item, a stack of the same item takes what fits.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality
            || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
        there.m_stack += item.m_stack;
        Changed();
        return true;
    }

    // A new item made from the prefab's data.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    // Takes the amount from stacks of that name, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = false)
    {
        var stacks = new List<ItemDrop.ItemData>();
        // worldLevelBased is ignored in this stub, unlike the game, which takes world level into
        // account when choosing stacks to remove.
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, itemQuality, false)) stacks.Add(item);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves amount of item from the other inventory into cell (x, y); the same inventory moves it
    // within the grid, swapping with a different item in the target cell.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Clamp(amount, 1, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        if (there != null && (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality))
        {
            if (amount < item.m_stack) return false;
            // swap the two
            fromInventory.m_inventory.Remove(item);
            m_inventory.Remove(there);
            there.m_gridPos = item.m_gridPos;
            fromInventory.m_inventory.Add(there);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
            fromInventory.Changed();
            if (fromInventory != this) Changed();
            return true;
        }
        if (there != null)
        {
            int n = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (n <= 0) return false;
            there.m_stack += n;
            fromInventory.RemoveItem(item, n);
            Changed();
            return true;
        }
        if (amount == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            item.m_stack -= amount;
            m_inventory.Add(part);
        }
        fromInventory.Changed();
        if (fromInventory != this) Changed();
        return true;
    }

    private const int SaveVersion = 1;

    // Each item by its prefab name and its own values; Load finds the shared data again in ObjectDB.
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version is read and discarded, unlike the game, whose Load checks it to know which
        // fields follow; together with Save's own field order, this stub only reads what it wrote
        // itself.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            var custom = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++)
            {
                string key = pkg.ReadString();
                custom[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Debug.LogWarning("Inventory " + m_name + ": unknown item " + prefabName);
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}

// The item and status effect database: prefabs with ItemDrop, found by name or name hash.
public partial class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance { get { return m_instance; } }

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    // Takes over the other database's lists, as a fresh world does with the one from the menu.
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        GameObject go;
        return m_itemByHash.TryGetValue(hash, out go) ? go : null;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
}

// What a table of possible drops gives: up to a number of picks by weight.
public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }
}

// A list of effect prefabs spawned together (sounds, particles); Create instantiates them.
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float baseScale = 1f, int variant = -1, ZDOID parentZdo = default(ZDOID))
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform))
            {
                Transform child = parent.Find(e.m_childTransform);
                if (child != null) parent = child;
            }
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            if (e.m_inheritParentRotation && parent != null) rot = parent.rotation;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * baseScale;
            if (e.m_inheritParentScale && parent != null) go.transform.localScale = parent.lossyScale;
            if (e.m_attach && parent != null) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// A trader standing in the world: what he sells, and the store window he opens.
public partial class Trader : MonoBehaviour
{
    public string m_name = "Trader";
    public float m_dialogHeight = 1.5f;
    public float m_hideDialogDelay = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    // The last line said, for anyone who wants to read it back.
    public string m_lastSaid = "";

    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    // The items on offer now: those without a key, or whose world key is set.
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem t in m_items)
            if (string.IsNullOrEmpty(t.m_requiredGlobalKey)
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(t.m_requiredGlobalKey)))
                list.Add(t);
        return list;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void OnBought(TradeItem item)
    {
        Say(m_randomBuy, "Buy");
    }

    public void Say(List<string> texts, string trigger)
    {
        if (texts == null || texts.Count == 0) return;
        Say(texts[UnityEngine.Random.Range(0, texts.Count)], trigger);
    }

    public void Say(string text, string trigger)
    {
        m_lastSaid = text;
        if (Chat.instance != null)
            Chat.instance.SetNpcText(gameObject, Vector3.up * m_dialogHeight, 20f, m_hideDialogDelay, "", text, false);
    }
}

// The trader's store window: the list of what he sells, the selected line and the buying.
public partial class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;
    public static StoreGui instance { get { return m_instance; } }

    public GameObject m_rootPanel;
    public ItemDrop m_coinPrefab;
    public float m_hideDistance = 5f;
    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;
    public List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();

    private void Awake()
    {
        m_instance = this;
        if (m_rootPanel == null)
        {
            m_rootPanel = new GameObject("Store", typeof(RectTransform));
            m_rootPanel.transform.SetParent(transform, false);
        }
        m_rootPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        if (!IsVisible() || m_trader == null) return;
        Player p = Player.m_localPlayer;
        // Walking away from the trader, or dying, closes the store.
        if (p == null || p.IsDead() || Vector3.Distance(m_trader.transform.position, p.transform.position) > m_hideDistance)
            Hide();
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_rootPanel != null && m_instance.m_rootPanel.activeSelf;
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_selectedItem = null;
        m_rootPanel.SetActive(false);
    }

    public void FillList()
    {
        m_itemList = m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        if (m_selectedItem == null || !m_itemList.Contains(m_selectedItem))
            m_selectedItem = m_itemList.Count > 0 ? m_itemList[0] : null;
    }

    public void SelectItem(int index, bool center)
    {
        // center is ignored, unlike the game, which also scrolls the list to keep the chosen line
        // in view.
        m_selectedItem = index >= 0 && index < m_itemList.Count ? m_itemList[index] : null;
    }

    public int GetPlayerCoins()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_coinPrefab == null) return 0;
        return p.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }

    public bool CanAfford(Trader.TradeItem item)
    {
        return item != null && GetPlayerCoins() >= item.m_price;
    }

    // Pays the price in coins and puts the bought stack into the local player's inventory.
    public void BuySelectedItem()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_selectedItem == null || m_selectedItem.m_prefab == null || !CanAfford(m_selectedItem)) return;
        Inventory inv = p.GetInventory();
        Trader.TradeItem bought = m_selectedItem;
        ItemDrop.ItemData item = bought.m_prefab.m_itemData.Clone();
        item.m_dropPrefab = bought.m_prefab.gameObject;
        item.m_stack = Mathf.Min(bought.m_stack, item.m_shared.m_maxStackSize);
        item.m_durability = item.GetMaxDurability();
        item.m_pickedUp = true;
        if (!inv.CanAddItem(item)) return;
        inv.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, bought.m_price);
        inv.AddItem(item);
        if (m_trader != null) m_trader.OnBought(bought);
        FillList();
    }
}

// Stand-in for the host game's screen UI: the HUD (with its radial menu and status effect list), the
// inventory window with its grids, and tooltips. They keep their state and objects; nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.UI;

public partial class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance { get { return m_instance; } }

    public GameObject m_rootObject;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_hotKeyBar;
    public RadialBase m_radialMenu;
    public ValheimRadialConfig m_config;
    // One row per shown status effect: an icon with a name text below it.
    private List<RectTransform> m_statusEffects = new List<RectTransform>();

    private void Awake()
    {
        m_instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("root", typeof(RectTransform));
            m_rootObject.transform.SetParent(transform, false);
        }
        if (m_statusEffectListRoot == null)
        {
            GameObject list = new GameObject("StatusEffects", typeof(RectTransform));
            list.transform.SetParent(m_rootObject.transform, false);
            m_statusEffectListRoot = (RectTransform)list.transform;
        }
        if (m_hotKeyBar == null)
        {
            GameObject bar = new GameObject("HotKeyBar", typeof(RectTransform));
            bar.transform.SetParent(m_rootObject.transform, false);
            m_hotKeyBar = (RectTransform)bar.transform;
        }
        if (m_radialMenu == null)
        {
            GameObject radial = new GameObject("RadialMenu", typeof(RectTransform));
            radial.transform.SetParent(transform, false);
            m_radialMenu = radial.AddComponent<RadialBase>();
        }
        if (m_config == null) m_config = ScriptableObject.CreateInstance<ValheimRadialConfig>();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null) UpdateStatusEffects(p.GetSEMan().GetStatusEffects());
    }

    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            RectTransform last = m_statusEffects[m_statusEffects.Count - 1];
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
            if (last != null) Destroy(last.gameObject);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            GameObject row = new GameObject("StatusEffect", typeof(RectTransform));
            row.transform.SetParent(m_statusEffectListRoot, false);
            row.AddComponent<Image>();
            GameObject name = new GameObject("Name", typeof(RectTransform));
            name.transform.SetParent(row.transform, false);
            name.AddComponent<TextMeshProUGUI>();
            m_statusEffects.Add((RectTransform)row.transform);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            StatusEffect se = statusEffects[i];
            RectTransform row = m_statusEffects[i];
            row.GetComponent<Image>().sprite = se.m_icon;
            row.GetComponentInChildren<TMP_Text>().text = se.m_name;
        }
    }

    public static bool InRadial()
    {
        return m_instance != null && m_instance.m_radialMenu != null && m_instance.m_radialMenu.IsOpen;
    }

    public static bool IsUserHidden()
    {
        // Always false in this stub, unlike the game, where it reports whether the player has
        // hidden the HUD; code that checks it here always sees the HUD as shown.
        return false;
    }
}

// The inventory window: the player's grid, a container grid, the crafting panel and dragging items.
public partial class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    public static InventoryGui instance { get { return m_instance; } }

    public Animator m_animator;
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TextMeshProUGUI m_playerName;
    public TextMeshProUGUI m_recipeName;
    public Button m_tabCraft;
    public Button m_craftButton;
    public Scrollbar m_recipeListScroll;

    private bool m_visible;
    private int m_activeGroup = 1;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    // The recipe the craft button makes.
    public Recipe m_selectedRecipe;

    private void Awake()
    {
        m_instance = this;
        if (m_animator == null) m_animator = GetComponent<Animator>();
        if (m_inventoryRoot == null) m_inventoryRoot = Panel("root", transform);
        if (m_player == null) m_player = Panel("Player", m_inventoryRoot);
        if (m_container == null) m_container = Panel("Container", m_inventoryRoot);
        if (m_crafting == null)
        {
            m_crafting = Panel("Crafting", m_inventoryRoot);
            m_crafting.gameObject.AddComponent<Image>();
        }
        if (m_playerGrid == null) m_playerGrid = Panel("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        if (m_containerGrid == null) m_containerGrid = Panel("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        if (m_playerName == null) m_playerName = Panel("PlayerName", m_player).gameObject.AddComponent<TextMeshProUGUI>();
        if (m_recipeName == null) m_recipeName = Panel("RecipeName", m_crafting).gameObject.AddComponent<TextMeshProUGUI>();
        if (m_tabCraft == null) m_tabCraft = MakeButton("TabCraft", "Craft");
        if (m_craftButton == null) m_craftButton = MakeButton("CraftButton", "Craft");
        if (m_recipeListScroll == null) m_recipeListScroll = Panel("RecipeListScroll", m_crafting).gameObject.AddComponent<Scrollbar>();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static RectTransform Panel(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private Button MakeButton(string name, string label)
    {
        RectTransform rt = Panel(name, m_crafting);
        rt.gameObject.AddComponent<Image>();
        Button b = rt.gameObject.AddComponent<Button>();
        Panel("Text", rt).gameObject.AddComponent<TextMeshProUGUI>().text = label;
        return b;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_visible;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        m_currentContainer = container;
        m_activeGroup = activeGroup;
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
        m_playerName.text = p.GetPlayerName();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_dragItem = null;
        m_dragInventory = null;
        m_inventoryRoot.gameObject.SetActive(false);
        UITooltip.HideTooltip();
    }

    private void Update()
    {
        if (!m_visible) return;
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead())
        {
            Hide();
            return;
        }
        m_playerGrid.UpdateInventory(p.GetInventory(), p, m_dragItem);
        if (m_currentContainer != null)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_recipeName.text = m_selectedRecipe != null && m_selectedRecipe.m_item != null
            ? m_selectedRecipe.m_item.m_itemData.m_shared.m_name : "";
    }

    // A click on a grid cell: picks the item up to drag, or puts the dragged item down there.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player p = Player.m_localPlayer;
        if (p == null || grid == null) return;
        if (m_dragItem == null)
        {
            if (item == null) return;
            m_dragItem = item;
            m_dragInventory = grid.GetInventory();
            m_dragAmount = mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack;
            return;
        }
        if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
        m_dragItem = null;
        m_dragInventory = null;
        m_dragAmount = 1;
    }

    // Puts the item in the hand to be dragged from that inventory (null empties the hand).
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void OnCraftPressed()
    {
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
    }

    // Makes the selected recipe's item into the player's inventory.
    private void DoCrafting(Player player)
    {
        if (m_selectedRecipe == null || m_selectedRecipe.m_item == null) return;
        // Adds the recipe's item without checking for or using up any ingredients, unlike the
        // game, which takes the recipe's resources from the player before the item is made.
        ItemDrop.ItemData item = player.GetInventory().AddItem(m_selectedRecipe.m_item.gameObject, m_selectedRecipe.m_amount);
        if (item != null)
        {
            item.m_crafterID = player.GetPlayerID();
            item.m_crafterName = player.GetPlayerName();
        }
    }
}

// One inventory shown as a grid of elements (icon, amount, equipped mark).
public partial class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    private Inventory m_inventory;
    private List<Element> m_elements = new List<Element>();
    private int m_width;
    private int m_height;

    public enum Modifier { Select, Split, Move }

    public partial class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public GameObject m_equiped;
        public UITooltip m_tooltip;
        public bool m_used;
    }

    private void Awake()
    {
        if (m_gridRoot == null) m_gridRoot = (RectTransform)transform;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public Element GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_width != inventory.GetWidth() || m_height != inventory.GetHeight()) Build(inventory.GetWidth(), inventory.GetHeight());
        foreach (Element e in m_elements) e.m_used = false;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            Element e = GetElement(item.m_gridPos.x, item.m_gridPos.y, m_width);
            if (e == null) continue;
            e.m_used = true;
            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            e.m_icon.color = item == dragItem ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
            e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_equiped.SetActive(item.m_equipped);
            e.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());
        }
        foreach (Element e in m_elements)
        {
            if (e.m_used) continue;
            e.m_icon.enabled = false;
            e.m_amount.text = "";
            e.m_equiped.SetActive(false);
            e.m_tooltip.Set("", "");
        }
    }

    private void Build(int width, int height)
    {
        foreach (Element e in m_elements) if (e.m_go != null) Destroy(e.m_go);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                GameObject go;
                if (m_elementPrefab != null) go = Instantiate(m_elementPrefab, m_gridRoot);
                else
                {
                    go = new GameObject("Element", typeof(RectTransform));
                    go.transform.SetParent(m_gridRoot, false);
                }
                ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var e = new Element { m_pos = new Vector2i(x, y), m_go = go };
                e.m_icon = Part(go, "icon").GetComponent<Image>() ?? Part(go, "icon").AddComponent<Image>();
                e.m_amount = Part(go, "amount").GetComponent<TMP_Text>() ?? Part(go, "amount").AddComponent<TextMeshProUGUI>();
                e.m_equiped = Part(go, "equiped");
                e.m_tooltip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
                m_elements.Add(e);
            }
    }

    private static GameObject Part(GameObject element, string name)
    {
        Transform t = element.transform.Find(name);
        if (t != null) return t.gameObject;
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(element.transform, false);
        return go;
    }

    // Puts amount of item from the other inventory into the cell at pos.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// A hover tooltip: a topic and a text shown from a prefab while the pointer is over the object.
public partial class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_text = "";
    public string m_topic = "";

    private static UITooltip m_current;
    private static GameObject m_tooltip;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        if (anchor != null) m_anchor = anchor;
        if (fixedPosition != Vector2.zero) m_fixedPosition = fixedPosition;
        if (m_current == this) UpdateTextElements();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnHoverStart(gameObject);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    private void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        m_current = this;
        if (m_tooltipPrefab == null || m_text.Length == 0 && m_topic.Length == 0) return;
        Transform parent = go.transform.root;
        m_tooltip = Instantiate(m_tooltipPrefab, parent);
        UpdateTextElements();
    }

    private void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        Transform topic = m_tooltip.transform.Find("Topic");
        Transform text = m_tooltip.transform.Find("Text");
        if (topic != null && topic.GetComponent<TMP_Text>() != null) topic.GetComponent<TMP_Text>().text = m_topic;
        if (text != null && text.GetComponent<TMP_Text>() != null) text.GetComponent<TMP_Text>().text = m_text;
    }

    public static bool IsVisible()
    {
        return m_tooltip != null;
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

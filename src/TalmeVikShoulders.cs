using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex;

/// <summary>
/// The two shoulder cells on the doll of TalmeVik UI, the other inventory add-on, reached by
/// reflection: Munin's left of the doll's head cell, Hugin's right. While they are up, a raven on
/// a shoulder leaves the bag for RavenSeat's shelf; off, or without TalmeVik UI, the ravens on the
/// shoulders stay in the bag with the worn frame.
/// </summary>
internal static class TalmeVikShoulders
{
    internal static bool Wanted = true;
    /// <summary>Cell size and place beside the head cell, in the head's pixels (config).</summary>
    internal static float Size = 30f, OutX = -10f, DownY = 2f;
    /// <summary>How much a hovered cell grows, and how fast it eases there.</summary>
    internal static float HoverScale = 1.15f, HoverSpeed = 10f;

    private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly MethodInfo TipObjectOf = AccessTools.Method(typeof(ShoulderCell), "TipObject");

    private static bool _dollLooked;
    private static Type _doll;
    private static bool _tipsLooked;
    private static MethodInfo _tipShow, _tipHide, _tipItem, _tipPlain;
    private static RectTransform _head;
    private static float _lookAgain;
    private static ShoulderCell[] _cells;
    /// <summary>What was in the hand at the last inventory frame, so a drop can be told after the game took it.</summary>
    private static ItemDrop.ItemData _drag;
    private static bool _holds, _released;
    private static Sprite _disc;

    /// <summary>The cells are up: seated ravens go from the bag onto the shelf.</summary>
    internal static bool Holds { get { return _holds; } }
    /// <summary>The cells are off for good (switched off, gone, or no TalmeVik UI): shelved ravens go back to the bag.</summary>
    internal static bool Released { get { return _released; } }

    /// <summary>TalmeVik UI's doll type, looked up once; null without the add-on.</summary>
    private static Type Doll()
    {
        if (_dollLooked) return _doll;
        _dollLooked = true;
        _doll = AccessTools.TypeByName("SeneaLUI.Inv.Doll");
        if (_doll != null && Plugin.Instance != null) Plugin.Instance.Log("TalmeVik UI: shoulder cells on its doll");
        return _doll;
    }

    /// <summary>Every inventory frame: places the cells beside the doll's head cell and refreshes them.</summary>
    internal static void Update(InventoryGui gui)
    {
        if (!Wanted || Doll() == null) { Kill(); return; }
        Player p = Player.m_localPlayer;
        if (p == null) return;
        _drag = DragItem.GetValue(gui) as ItemDrop.ItemData;
        RectTransform head = Head(gui);
        // The add-on is there but its doll is not built yet: nothing changes until it is.
        if (head == null) return;
        if (_cells == null || _cells[0] == null || _cells[1] == null) Build(gui, head);
        // The cells fade with the head cell they sit beside.
        CanvasGroup cg = head.GetComponent<CanvasGroup>();
        float alpha = cg != null ? cg.alpha : 1f;
        _cells[0].Follow(head, true, alpha);
        _cells[0].Refresh(p);
        _cells[1].Follow(head, false, alpha);
        _cells[1].Refresh(p);
        _holds = true;
        _released = false;
    }

    /// <summary>The doll's head cell, searched for at most twice a second while it is missing.</summary>
    private static RectTransform Head(InventoryGui gui)
    {
        if (_head != null) return _head;
        if (Time.unscaledTime < _lookAgain) return null;
        _lookAgain = Time.unscaledTime + 0.5f;
        Component doll = gui.gameObject.GetComponentInChildren(_doll, true);
        if (doll == null) return null;
        foreach (RectTransform t in doll.GetComponentsInChildren<RectTransform>(true))
            if (string.Equals(t.name, "Head", StringComparison.OrdinalIgnoreCase)) { _head = t; break; }
        return _head;
    }

    private static void Build(InventoryGui gui, RectTransform head)
    {
        Kill();
        // The game's own tooltip prefab, from a cell of the player's grid.
        UITooltip own = gui.m_playerGrid != null ? gui.m_playerGrid.GetComponentInChildren<UITooltip>(true) : null;
        GameObject tipPrefab = own != null ? own.m_tooltipPrefab : null;
        bool shared = TipFind();
        _cells = new ShoulderCell[2];
        for (int i = 0; i < 2; i++)
        {
            ShoulderCell c = ShoulderCell.Make(head, i == 1, Disc(), tipPrefab);
            // The shared tooltip asks the cell for its content through a delegate of its own type.
            if (shared) c.TipProvider = TipObjectOf.CreateDelegate(_tipShow.GetParameters()[1].ParameterType, c);
            _cells[i] = c;
        }
    }

    /// <summary>Removes the cells; the shelf lets its ravens go back to the bag.</summary>
    internal static void Kill()
    {
        if (_cells != null)
            foreach (ShoulderCell c in _cells)
                if (c != null) UnityEngine.Object.Destroy(c.gameObject);
        _cells = null;
        _drag = null;
        _holds = false;
        _released = true;
    }

    /// <summary>
    /// A click on a cell. With a raven in the hand it sits down on its shoulder; otherwise an
    /// empty cell seats the raven from the bag, and a seated one is taken off into the bag — the
    /// right click keeps it in the hand, to be put down in a cell of one's choosing.
    /// </summary>
    internal static void Clicked(bool munin, bool right)
    {
        Player p = Player.m_localPlayer;
        InventoryGui gui = InventoryGui.instance;
        if (p == null || gui == null) return;
        ItemDrop.ItemData hand = DragItem.GetValue(gui) as ItemDrop.ItemData;
        if (hand != null)
        {
            bool kind;
            // Anything but a raven stays in the hand.
            if (RavenItem.IsRaven(hand, out kind) && RavenSeat.Sit(p, hand, false)) Hand(gui, null, null);
            return;
        }
        ItemDrop.ItemData on = RavenSeat.On(p, munin);
        if (on == null) { RavenSeat.SitFromBag(p, munin); return; }
        if (RavenSeat.TakeOff(p, on, true) && right) Hand(gui, on, p.GetInventory());
    }

    /// <summary>
    /// After a cell of a grid was clicked: a raven that was in the hand and went onto the doll's
    /// head cell (the helmet) sits down on its own shoulder.
    /// </summary>
    internal static void SelectedOn(InventoryGui gui, InventoryGrid grid, Vector2i pos)
    {
        ItemDrop.ItemData was = _drag;
        _drag = DragItem.GetValue(gui) as ItemDrop.ItemData;
        Player p = Player.m_localPlayer;
        bool munin;
        if (!_holds || p == null || was == null || !RavenItem.IsRaven(was, out munin) || !OnHead(grid, pos)) return;
        if (!RavenSeat.Sit(p, was, false)) return;
        // Whether or not the helmet cell took it, it is on the shoulder now and no longer in the hand.
        if (DragItem.GetValue(gui) == was) Hand(gui, null, null);
        _drag = null;
    }

    private static bool OnHead(InventoryGrid grid, Vector2i pos)
    {
        if (_head == null || grid == null || grid.GetInventory() == null) return false;
        InventoryGrid.Element e = grid.GetElement(pos.x, pos.y, grid.GetInventory().GetWidth());
        if (e == null || e.m_go == null) return false;
        Transform t = e.m_go.transform;
        return t == _head || _head.IsChildOf(t) || t.IsChildOf(_head);
    }

    /// <summary>Puts an item in the game's hand, or empties it with null.</summary>
    private static void Hand(InventoryGui gui, ItemDrop.ItemData item, Inventory from)
    {
        SetupDrag.Invoke(gui, new object[] { item, from, item != null ? item.m_stack : 1 });
        _drag = item;
    }

    /// <summary>
    /// TalmeVik UI's shared tooltip (SeneaLUI.Inv.Tips), looked up once: Show(anchor, content
    /// delegate), Hide(anchor), an item's content with a note, and a plain one. False when any is
    /// missing; then each cell keeps the game's own tooltip.
    /// </summary>
    internal static bool TipFind()
    {
        if (!_tipsLooked)
        {
            _tipsLooked = true;
            Type tips = AccessTools.TypeByName("SeneaLUI.Inv.Tips");
            if (tips != null)
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(tips))
                {
                    if (!m.IsStatic) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (m.Name == "Show" && ps.Length == 2 && ps[0].ParameterType == typeof(RectTransform)
                        && typeof(Delegate).IsAssignableFrom(ps[1].ParameterType)) _tipShow = m;
                    else if (m.Name == "Hide" && ps.Length == 1 && ps[0].ParameterType == typeof(RectTransform)) _tipHide = m;
                    else if (m.Name == "ForItem" && ps.Length == 2 && ps[0].ParameterType == typeof(ItemDrop.ItemData)
                        && ps[1].ParameterType == typeof(string)) _tipItem = m;
                    else if (m.Name == "Plain" && ps.Length == 3 && ps[0].ParameterType == typeof(string)
                        && ps[1].ParameterType == typeof(string) && ps[2].ParameterType == typeof(int)) _tipPlain = m;
                }
        }
        return _tipShow != null && _tipHide != null && _tipItem != null && _tipPlain != null;
    }

    internal static void TipShow(RectTransform rt, ShoulderCell cell)
    {
        if (TipFind() && cell.TipProvider != null) _tipShow.Invoke(null, new object[] { rt, cell.TipProvider });
    }

    internal static void TipExit(RectTransform rt)
    {
        if (TipFind()) _tipHide.Invoke(null, new object[] { rt });
    }

    /// <summary>The shared tooltip's content for a seated raven, with the shoulder it sits on.</summary>
    internal static object ItemTip(ItemDrop.ItemData item, string slot)
    {
        return _tipItem.Invoke(null, new object[] { item, slot });
    }

    /// <summary>
    /// The shared tooltip's content for an empty shoulder: title, text and kind (1 Hugin,
    /// 2 Munin), made once into the cell's cache.
    /// </summary>
    internal static object EmptyTip(ref object cache, string title, string text, int kind)
    {
        if (cache == null) cache = _tipPlain.Invoke(null, new object[] { title, text, kind });
        return cache;
    }

    /// <summary>
    /// A white disc with a soft one-pixel rim, made once: the cells' ring and face, and the
    /// round portraits of the speech cards and bubbles.
    /// </summary>
    internal static Sprite Disc()
    {
        if (_disc != null) return _disc;
        const int n = 128;
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.HideAndDontSave;
        float r = n / 2f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Alpha falls from 1 to 0 across the pixel on the rim.
                float dx = x + 0.5f - r, dy = y + 0.5f - r;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(r - d)));
            }
        tex.Apply();
        _disc = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
        _disc.hideFlags = HideFlags.HideAndDontSave;
        return _disc;
    }
}

/// <summary>
/// A shoulder cell: a small round frame beside the player's figure in the inventory. One frame is Hugin's, the other
/// is Munin's; each shows its seated raven. Clicks go to TalmeVikShoulders.Clicked — this is only the display.
/// </summary>
internal sealed class ShoulderCell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// Gold rims a shoulder with a raven on it, Dim an empty one; Back is the dark face inside the
    /// ring.
    /// </summary>
    private static readonly Color Gold = new(0.85f, 0.72f, 0.43f);
    private static readonly Color Dim = new(0.35f, 0.31f, 0.25f);
    private static readonly Color Back = new(0.08f, 0.07f, 0.06f, 0.92f);

    internal bool Munin;
    internal RectTransform Rt;
    internal Delegate TipProvider;

    private Image _rim, _icon;
    private CanvasGroup _cg;
    private UITooltip _tip;
    private bool _over;
    private ItemDrop.ItemData _shown;
    /// <summary>
    /// Any negative state forces the next Refresh to rebuild colours and tooltip at once, skipping
    /// the quarter-second throttle.
    /// </summary>
    private int _state = -1;                 // 0 empty 1 home 2 away
    private float _scale = 1f;
    private float _nextRefresh;

    // Cached tooltip objects: an item's tooltip is rebuilt at most twice a second.
    private object _emptyTip;
    private object _tipObj;
    private ItemDrop.ItemData _tipItem;
    private bool _tipAway;
    private float _tipUntil;

    /// <summary>
    /// The cell is parented to the given transform here, but Follow moves it under the head's
    /// parent before placing it.
    /// </summary>
    internal static ShoulderCell Make(Transform parent, bool munin, Sprite disc, GameObject tipPrefab)
    {
        var go = new GameObject(munin ? "RavenWatch_ShoulderMunin" : "RavenWatch_ShoulderHugin", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var c = go.AddComponent<ShoulderCell>();
        c.Munin = munin;
        c.Rt = (RectTransform)go.transform;
        c.Rt.anchorMin = c.Rt.anchorMax = c.Rt.pivot = new Vector2(0.5f, 0.5f);
        c._cg = go.AddComponent<CanvasGroup>();
        c._rim = go.AddComponent<Image>();
        c._rim.sprite = disc;
        c._rim.raycastTarget = true;

        // A ring and a dark face inside it. The back is clipped to the same disc; the icon fills it.
        var b = new GameObject("back", typeof(RectTransform));
        b.transform.SetParent(go.transform, false);
        var br = (RectTransform)b.transform;
        br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
        // A 2-pixel inset leaves the outer disc showing as a ring around the dark face.
        br.offsetMin = new Vector2(2, 2); br.offsetMax = new Vector2(-2, -2);
        var bi = b.AddComponent<Image>();
        bi.sprite = disc;
        bi.color = Back;
        bi.raycastTarget = false;
        // The mask clips the icon to the disc; showMaskGraphic keeps the dark face itself visible.
        var m = b.AddComponent<Mask>();
        m.showMaskGraphic = true;

        var ig = new GameObject("icon", typeof(RectTransform));
        ig.transform.SetParent(b.transform, false);
        var ir = (RectTransform)ig.transform;
        ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
        ir.offsetMin = ir.offsetMax = Vector2.zero;
        ir.localScale = new Vector3(munin ? -1 : 1, 1, 1);                 // Munin's icon is mirrored
        c._icon = ig.AddComponent<Image>();
        c._icon.sprite = AbilityIcons.Get(munin ? "munin" : "hugin");
        c._icon.preserveAspect = true;
        c._icon.raycastTarget = false;

        // The game's own tooltip only when TalmeVikShoulders has no shared one.
        if (tipPrefab != null && !TalmeVikShoulders.TipFind())
        {
            c._tip = go.AddComponent<UITooltip>();
            c._tip.m_tooltipPrefab = tipPrefab;
        }
        go.transform.SetAsLastSibling();
        return c;
    }

    internal void Follow(RectTransform head, bool right, float alpha)
    {
        // Position and scale are worked out in the head's parent space, so the cell must share
        // that parent.
        if (Rt.parent != head.parent) Rt.SetParent(head.parent, false);
        // Keeps the cell drawn above the head it sits beside.
        if (Rt.GetSiblingIndex() < head.GetSiblingIndex()) Rt.SetAsLastSibling();
        Rect r = head.rect;
        // Offsets are in the head's local units, out past its left or right edge and down from its
        // bottom edge.
        var local = new Vector3(right ? r.xMax + TalmeVikShoulders.OutX : r.xMin - TalmeVikShoulders.OutX, r.yMin - TalmeVikShoulders.DownY, 0);
        Rt.position = head.TransformPoint(local);
        Rt.sizeDelta = new Vector2(TalmeVikShoulders.Size, TalmeVikShoulders.Size);
        float want = _over ? TalmeVikShoulders.HoverScale : 1f;
        // Frame-rate independent easing: each frame closes 1 - e^(-speed*dt) of the gap, so at
        // speed 10 and dt 0.1 about 63% of it.
        _scale = Mathf.Lerp(_scale, want, 1f - Mathf.Exp(-TalmeVikShoulders.HoverSpeed * Time.unscaledDeltaTime));
        var hs = head.localScale;
        // Follows the head's own scale, so the cell shrinks and grows with the figure.
        Rt.localScale = new Vector3(hs.x * _scale, hs.y * _scale, 1f);
        // A grown cell is raised to the top so its enlarged disc is not hidden under neighbouring
        // cells.
        if (_over && _scale > 1.01f)
        {
            int top = Rt.parent.childCount - 1;
            if (Rt.GetSiblingIndex() != top) Rt.SetAsLastSibling();
        }
        // Alpha is written only when it changes, to avoid touching the CanvasGroup every frame.
        if (!Mathf.Approximately(_cg.alpha, alpha)) _cg.alpha = alpha;
    }

    internal void Refresh(Player p)
    {
        if (_state >= 0 && Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.25f;
        var d = RavenSeat.On(p, Munin);
        // 0 empty, 1 seated and home, 2 seated but away.
        int state = d == null ? 0 : Trust.Away(d) ? 2 : 1;
        // Nothing is redrawn unless the raven or its state changed since the last check.
        if (d == _shown && state == _state) return;
        _shown = d; _state = state;
        _rim.color = state == 0 ? Dim : Gold;
        _icon.color = state == 2 ? new Color(1f, 1f, 1f, 0.5f) : state == 0 ? new Color(0.45f, 0.45f, 0.45f, 0.45f) : Color.white;
        if (_tip == null) return;
        string slot = Munin ? "Ліве плече" : "Праве плече";
        if (d == null)
        {
            _tip.Set(slot, (Munin ? "Тут сидить Мунін." : "Тут сидить Хугін.") + "\nПеретягни ворона сюди або на шолом,\nабо клікни — сяде ворон із сумки.", null, default(Vector2));
            return;
        }
        _tip.Set(d.m_shared.m_name, slot + (state == 2 ? " (зараз відлетів)" : "") + ". Клік — зняти в сумку.\n\n"
            + ItemDrop.ItemData.GetTooltip(d, d.m_quality, false, d.m_worldLevel, -1, false), null, default(Vector2));
    }

    /// The shared tooltip's content: the seated raven's tooltip, or a hint for an empty shoulder.
    internal object TipObject()
    {
        var p = Player.m_localPlayer;
        var d = p != null ? RavenSeat.On(p, Munin) : null;
        string slot = Munin ? "Ліве плече" : "Праве плече";
        if (d != null)
        {
            bool away = Trust.Away(d);
            // Rebuilt when the raven changes, when it leaves or returns, or after half a second,
            // so its tooltip text stays current.
            if (_tipObj == null || d != _tipItem || away != _tipAway || Time.unscaledTime >= _tipUntil)
            {
                _tipObj = TalmeVikShoulders.ItemTip(d, slot + (away ? " · зараз відлетів" : ""));
                _tipItem = d; _tipAway = away; _tipUntil = Time.unscaledTime + 0.5f;
            }
            return _tipObj;
        }
        return TalmeVikShoulders.EmptyTip(ref _emptyTip, slot,
            Munin ? "Тут сидить Мунін.\nПеретягни ворона сюди або на шолом,\nабо клікни — сяде ворон із сумки."
                  : "Тут сидить Хугін.\nПеретягни ворона сюди або на шолом,\nабо клікни — сяде ворон із сумки.", Munin ? 2 : 1);
    }

    /// <summary>
    /// Resetting the state makes the next Refresh skip its throttle and redraw at once.
    /// </summary>
    public void OnPointerEnter(PointerEventData e) { _over = true; _state = -1;
        TalmeVikShoulders.TipShow(Rt, this); }                 // state -1: refresh at once
    public void OnPointerExit(PointerEventData e) { _over = false; TalmeVikShoulders.TipExit(Rt); }
    // Disabled with the inventory: no exit event comes, so close the tooltip here.
    private void OnDisable() { if (_over) { _over = false; TalmeVikShoulders.TipExit(Rt); } }

    public void OnPointerClick(PointerEventData e)
    {
        // Middle and other buttons do nothing, yet still force a refresh below.
        if (e.button == PointerEventData.InputButton.Left) TalmeVikShoulders.Clicked(Munin, false);
        else if (e.button == PointerEventData.InputButton.Right) TalmeVikShoulders.Clicked(Munin, true);
        _state = -1;          // the click may have seated the raven: refill in the next frame
    }
}

/// <summary>After each inventory update: places the shoulder cells; on an error removes them and switches them off.</summary>
[HarmonyPatch(typeof(InventoryGui), "Update")]
internal static class TalmeVikShouldersUpdatePatch
{
    /// <summary>
    /// Any exception removes the cells and turns them off for good, so a failure is logged once
    /// instead of every frame.
    /// </summary>
    private static void Postfix(InventoryGui __instance)
    {
        try { TalmeVikShoulders.Update(__instance); }
        catch (Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Shoulder cells: " + e.Message);
            TalmeVikShoulders.Kill();
            TalmeVikShoulders.Wanted = false;
        }
    }
}

/// <summary>After an item is selected in a grid: lets TalmeVikShoulders handle drag-and-drop onto and off the shoulder cells.</summary>
[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class TalmeVikShouldersDropPatch
{
    /// <summary>
    /// Errors here are only logged; the cells stay active.
    /// </summary>
    private static void Postfix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
    {
        try { TalmeVikShoulders.SelectedOn(__instance, grid, pos); }
        catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Shoulder drop: " + e.Message); }
    }
}

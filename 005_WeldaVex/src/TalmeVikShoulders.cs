using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex;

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

// Stand-in for the TalmeVik UI plug-in (namespace SeneaLUI), with only what WeldaVex looks up by name: the
// doll it puts on the game's inventory screen, with its head cell, and its shared tooltip (Tips): an item's
// kind line, showing and hiding content at an anchor, and the content made for an item or from plain text.
// Content is kept as it is handed over; nothing is drawn.
using System;
using BepInEx;
using UnityEngine;

namespace SeneaLUI
{
    // The plug-in: puts its doll on the inventory screen once the game has made that screen.
    [BepInPlugin("seneal.talmevikui", "TalmeVik UI", "1.0.0")]
    public class TalmeVikUI : BaseUnityPlugin
    {
        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.GetComponentInChildren<Inv.Doll>(true) != null) return;
            var doll = new GameObject("Doll", typeof(RectTransform));
            doll.transform.SetParent(gui.m_player, false);
            doll.AddComponent<Inv.Doll>();
        }
    }
}

namespace SeneaLUI.Inv
{
    // The player's figure with the equipment cells around it; the helmet's cell is named Head.
    public class Doll : MonoBehaviour
    {
        private void Awake()
        {
            new GameObject("Head", typeof(RectTransform)).transform.SetParent(transform, false);
        }
    }

    // What a tooltip shows: an item with a note, or a title, a text and a kind.
    public sealed class Tip
    {
        public ItemDrop.ItemData Item;
        public string Title, Text;
        public int Kind;
    }

    public static class Tips
    {
        // The anchor the tooltip is shown at and what gives its content; null while hidden.
        public static RectTransform Anchor;
        public static Func<object> Content;

        // The kind line of an item's tooltip: its item type.
        public static string Category(ItemDrop.ItemData item) { return item.m_shared.m_itemType.ToString(); }

        public static void Show(RectTransform anchor, Func<object> content) { Anchor = anchor; Content = content; }

        public static void Hide(RectTransform anchor)
        {
            if (Anchor != anchor) return;
            Anchor = null;
            Content = null;
        }

        public static object ForItem(ItemDrop.ItemData item, string note) { return new Tip { Item = item, Text = note }; }

        public static object Plain(string title, string text, int kind) { return new Tip { Title = title, Text = text, Kind = kind }; }
    }
}

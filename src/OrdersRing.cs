/*
 * Builds the outer orders wheel, plus the factory methods the inner rings use for their elements.
 * InitRadialConfig lays the wheel out around the call-both element, with Hugin's perch, first
 * order and inner-ring link on one side and Munin's mirrored on the other. Placeholder elements
 * hold the slots a missing raven would fill. Order and Perch read the current state when the wheel
 * is built to pick labels and subtitles. The actions here look up the local player again when
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace WeldaVex;

/// <summary>
/// Operation wheel: what your ravens are doing - or can do. Perching and calling
/// stand in the first ring, the remaining orders of each raven live in their own
/// ring one step in. An element that cannot fire yet says what it needs right there.
///
/// Backing fields resolved by the name compiler-generated auto-properties use.
/// </summary>
internal class OrdersRing : ScriptableObject, IRadialConfig
{
    /// <summary>
    /// Resolved once, when the class loads. AccessTools.Field yields null for an absent field, and
    /// Piece then skips that text.
    /// </summary>
    private static readonly FieldInfo NameField =
        AccessTools.Field(typeof(RadialMenuElement), "<Name>k__BackingField");
    private static readonly FieldInfo SubField =
        AccessTools.Field(typeof(RadialMenuElement), "<SubTitle>k__BackingField");
    private static readonly FieldInfo DescField =
        AccessTools.Field(typeof(RadialMenuElement), "<Description>k__BackingField");

    /// <summary>
    /// Indexed by order number, parallel to Orders.Names. Order reads Desc[order], so an order past
    /// the last entry would throw.
    /// </summary>
    internal static readonly string[] Desc =
    {
        "",
        "Летить поруч, трохи позаду й вище свого плеча, скільки триває наказ або доки " +
            "не скажеш «Повернись».",
        "Кружляє над тобою, скільки триває наказ або доки не скажеш «Повернись».",
        "Летить уперед, глядить і повертається: вороги попереду — на карті на якийсь час. " +
            "Лише попереду й лише вороги.",
        "Переворот у повітрі навколо себе.",
        "Повне коло вгору й через голову.",
        "Злітає високо й круто пірнає перед тобою над самою землею.",
    };

    private static OrdersRing _instance;

    public string LocalizedName => "Накази";

    public Sprite Sprite => AbilityIcons.For("main");

    internal static OrdersRing Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = CreateInstance<OrdersRing>();
                _instance.name = "RavenWatch_Orders";
                // Never a level to save.
                _instance.hideFlags = HideFlags.HideAndDontSave;
            }

            return _instance;
        }
    }

    public void InitRadialConfig(RadialBase radial)
    {
        Player p = Player.m_localPlayer;
        List<RadialMenuElement> els = new List<RadialMenuElement>();

        bool hasHugin = RavenSeat.On(p) != null;
        bool hasMunin = RavenSeat.On(p, true) != null;

        // Both go to a seat is the top-level reach for the most common request.
        if (radial.IsTopLevel)
        {
            // On the top level this adds an eighth slot ahead of the rest; inside another ring the
            // wheel has seven. Empty keeps the slot when either raven is not seated.
            els.Add(hasHugin && hasMunin ? PerchBoth(p) : Empty());
        }

        // Using Empty instead of dropping the element keeps each side's slots at fixed positions.
        els.Add(hasHugin ? Perch(p, munin: false) : Empty());
        els.Add(Order(p, munin: false, 1));
        els.Add(More(radial, false));

        els.Add(Piece("RavenWatch_OrdBoth", AbilityIcons.For("main"), "Обидва — до мене",
            "накази й жердини",
            "Обидва ворони кидають, що роблять, злітають із жердин і летять тобі на плечі.",
            true, () =>
            {
                Perches.AllHome(Player.m_localPlayer);
                return true;
            }));

        els.Add(More(radial, true));
        els.Add(Order(p, munin: true, 1));
        els.Add(hasMunin ? Perch(p, munin: true) : Empty());

        radial.ConstructRadial(els);
    }

    // ---------------------------------------------------------------------
    // Perches
    // ---------------------------------------------------------------------

    /// <summary>
    /// One element for sitting and for calling back from a perch, depending on
    /// where the raven is now - same place, one mnemonic.
    /// </summary>
    internal static RadialMenuElement Perch(Player p, bool munin)
    {
        // One slot either sends the raven to a perch or calls it off one, depending on whether it
        // is perched when the wheel is built. A raven that is not seated counts as not perched.
        ItemDrop.ItemData it = RavenSeat.On(p, munin);
        bool onPerch = it != null && Perches.On(it);
        string name = (onPerch ? "З жердини" : "На жердину") + (munin ? " (Мунін)" : " (Хугін)");
        string desc = onPerch
            ? "Кличе його з жердини. Ближче " + Mathf.RoundToInt(Perches.FarFly) +
                " м він прилетить від неї; далі — з'явиться біля тебе."
            : "Шукає найближчу жердину з вільним місцем до " +
                Mathf.RoundToInt(Perches.FindRadius) +
                " м, яку видно (не за стіною), і сідає на неї відпочити й набратися сили.";
        return Piece("RavenWatch_OrdPerch" + (munin ? "M" : "H"), RavenItem.Icon(munin),
            name, Perches.OrderSub(p, munin), desc, true, () =>
            {
                // Re-reads the local player at click time and does nothing when there is none, yet
                // still returns true.
                Player pl = Player.m_localPlayer;
                if (pl != null) Perches.Order(pl, munin);
                return true;
            });
    }

    internal static RadialMenuElement PerchBoth(Player p)
    {
        ItemDrop.ItemData h = RavenSeat.On(p);
        ItemDrop.ItemData m = RavenSeat.On(p, true);
        // True if either raven is on a perch, which flips the whole element to its recall wording.
        // OrderBoth is called in both cases.
        bool anyOn = (h != null && Perches.On(h)) || (m != null && Perches.On(m));
        return Piece("RavenWatch_OrdPerchBoth", AbilityIcons.For("main"),
            anyOn ? "Обидва з жердин" : "Обидва на жердину",
            anyOn ? "покликати тих, що сидять" : "кожен на своє місце · безкоштовно",
            anyOn ? "Кличе з жердин тих воронів, що сидять."
                : "Обидва шукають найближчі вільні місця на жердинах до " +
                    Mathf.RoundToInt(Perches.FindRadius) +
                    " м, які видно, і сідають.", true, () =>
                {
                    Player pl = Player.m_localPlayer;
                    if (pl != null) Perches.OrderBoth(pl);
                    return true;
                });
    }

    // ---------------------------------------------------------------------
    // Building blocks for the other rings (shared with OrdersMore).
    // ---------------------------------------------------------------------

    private RadialMenuElement More(RadialBase radial, bool munin)
    {
        // Instantiates a group element that opens the OrdersMore ring for this raven, passing this
        // ring and the radial along.
        GroupElement g = Instantiate(RadialData.SO.GroupElement);
        g.Init(OrdersMore.For(munin), this, radial);
        return g;
    }

    internal static RadialMenuElement Empty()
    {
        EmptyElement e = Instantiate(RadialData.SO.EmptyElement);
        e.Init();
        return e;
    }

    /// <summary>
    /// Built on the plain emote element: Interact runs the order and
    /// CloseOnInteract shuts the menu.
    /// </summary>
    internal static RadialMenuElement Piece(string id, Sprite icon, string name,
        string sub, string desc, bool usable, Func<bool> act)
    {
        // Starts from a copy of the emote element with the default emote and no localisation
        // string, then overrides its id, texts, tint and callbacks.
        EmoteElement e = Instantiate(RadialData.SO.EmoteElement);
        e.gameObject.name = id;
        e.Init(new EmoteDataMapping
        {
            Emote = default(Emotes),
            Sprite = icon,
            LocaString = ""
        });

        // Writes the backing fields directly. A null FieldInfo leaves that text as Init set it.
        if (NameField != null) NameField.SetValue(e, name);
        if (SubField != null) SubField.SetValue(e, sub);
        if (DescField != null) DescField.SetValue(e, desc);

        if (e.Icon != null)
        {
            // The usable flag only changes this tint to a translucent grey; Interact is bound
            // either way.
            e.Icon.color = usable ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
        }

        e.Interact = act;
        // Every element built here closes the menu after interaction.
        e.CloseOnInteract = () => true;
        return e;
    }

    internal static RadialMenuElement Order(Player p, bool munin, int order)
    {
        // For example, order 3 for Munin gives the id RavenWatch_Ord3M.
        string id = "RavenWatch_Ord" + order + (munin ? "M" : "H");
        string name = Orders.Names[order] + (munin ? " (Мунін)" : " (Хугін)");
        string block = Orders.Why(p, munin, order);
        bool running = p != null && Orders.Of(p, munin) == order;
        // The subtitle is the blocking reason from Orders.Why if there is one, else 'already
        // running' when this order is current, else the cost with an optional wait. A cost of 10
        // and a wait of 4.6 s, for example, give "10 сили · чекати 5 с". A non-null reason also
        // greys the icon.
        string sub = block ?? (running ? "уже виконує"
            : Orders.Cost.ToString("0") + " сили" +
                (Orders.WaitOf(order) > 0f ? " · чекати " + Mathf.RoundToInt(Orders.WaitOf(order)) + " с" : ""));
        return Piece(id, RavenItem.Icon(munin), name, sub, Desc[order], block == null, () =>
        {
            Player pl = Player.m_localPlayer;
            if (pl != null) Orders.Give(pl, munin, order);
            return true;
        });
    }

}

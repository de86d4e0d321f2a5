/*
 * Builds the inner ring for one raven: the five flying orders from OrdersRing.Order, a feed
 * element and a recall element, handed to the radial in that order. Each raven gets its own cached
 * config, chosen by the munin flag. The same flag picks the element ids, icons and which raven the
 * actions address.
 */
using System.Collections.Generic;
using UnityEngine;
using Valheim.UI;

namespace WeldaVex;

/// <summary>
/// The rest of a raven's orders, one step in from the first ring: the further
/// flying orders, feeding from the pouch, and calling him back.
/// </summary>
internal class OrdersMore : ScriptableObject, IRadialConfig
{
    private bool _munin;
    private static OrdersMore _h, _m;

    /// <summary>
    /// Creates each config once and reuses it. Unity's null check also treats a destroyed instance
    /// as missing, so in that case it is rebuilt.
    /// </summary>
    internal static OrdersMore For(bool munin)
    {
        OrdersMore o = munin ? _m : _h;
        if (o == null)
        {
            o = CreateInstance<OrdersMore>();
            o._munin = munin;
            o.name = "RavenWatch_OrdersMore" + (munin ? "M" : "H");
            o.hideFlags = HideFlags.HideAndDontSave;
            if (munin) _m = o;
            else _h = o;
        }

        return o;
    }

    public string LocalizedName => _munin ? "Мунін: ще" : "Хугін: ще";

    public Sprite Sprite => RavenItem.Icon(_munin);

    public void InitRadialConfig(RadialBase radial)
    {
        Player p = Player.m_localPlayer;
        bool m = _munin;
        List<RadialMenuElement> els = new List<RadialMenuElement>();

        // Orders 2 to 6 appear here; order 1 sits in the outer ring.
        els.Add(OrdersRing.Order(p, m, 2));
        els.Add(OrdersRing.Order(p, m, 3));
        els.Add(OrdersRing.Order(p, m, 4));
        els.Add(OrdersRing.Order(p, m, 5));
        els.Add(OrdersRing.Order(p, m, 6));
        els.Add(OrdersRing.Piece("RavenWatch_OrdFeed" + (m ? "M" : "H"), RavenItem.Icon(m),
            "Погодувати з торби", "потрібна торба з кормом",
            "Згодує корм із торби на вороні. Буде, коли з'явиться торба.", false,
            () => false));

        // Read when the ring is built, not when clicked. Any nonzero order counts as running, and
        // this only sets the subtitle and tint, because Piece binds the recall action either way.
        bool live = p != null && Orders.Of(p, m) != 0;
        els.Add(OrdersRing.Piece("RavenWatch_OrdBack" + (m ? "M" : "H"),
            RavenItem.Icon(m), "Повернись", live ? "кинути наказ і на плече" : "наказу немає",
            "Безкоштовно.", live,
            () =>
            {
                Orders.Return(Player.m_localPlayer, m);
                return true;
            }));
        radial.ConstructRadial(els);
    }
}

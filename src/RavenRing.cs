/*
 * Runs a hold-to-pick raven wheel opened from a key. OpenByKey opens the host radial config first,
 * switches it to this one, and records the key and the time. Tick then waits for the key to be let
 * go: a quick tap leaves the wheel open, a release over a piece clicks that piece through the
 * radial's own OnInteract, and a release anywhere else closes the wheel. InitRadialConfig lays out
 * Hugin's pieces and Munin's mirrored around an empty gap, each built by Piece. Each piece's
 * action looks up the local player again when it is picked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Valheim.UI;

namespace WeldaVex;

// The wheel your raven brings, held on a key. Released on the middle, it does
// nothing: the whole point is that reading it never costs a thing. Released on
// a piece, it closes and does that piece. A quick tap leaves it open.
internal class RavenRing : ScriptableObject, IRadialConfig
{
    /// <summary>
    /// A release sooner than this after opening counts as a tap: opened at 10.0 and released at
    /// 10.2 gives 0.2 &lt; 0.3, so nothing is picked and the wheel stays up.
    /// </summary>
    internal const float HoldSeconds = 0.3f;
    public string LocalizedName => "Кільце ворона";
    public Sprite Sprite => AbilityIcons.For("main");

    /// <summary>
    /// Each of these handles may be null if the field is not found, so every write below checks it
    /// first.
    /// </summary>
    static readonly FieldInfo NameField = AccessTools.Field(typeof(RadialMenuElement), "<Name>k__BackingField");
    static readonly FieldInfo SubField = AccessTools.Field(typeof(RadialMenuElement), "<SubTitle>k__BackingField");
    static readonly FieldInfo DescField = AccessTools.Field(typeof(RadialMenuElement), "<Description>k__BackingField");
    /// <summary>
    /// m_selected is read in Tick to learn which piece the pointer rests on, and OnInteract is
    /// invoked so the pick goes through the radial's own click path.
    /// </summary>
    static readonly FieldInfo Selected = AccessTools.Field(typeof(RadialBase), "m_selected");
    static readonly MethodInfo Interact = AccessTools.Method(typeof(RadialBase), "OnInteract");

    static RavenRing _instance;
    internal static RavenRing Instance
    {
        get
        {
            // The instance is made once, hidden and never saved, so Open always gets the same
            // object, and Tick only checks the config's type.
            if (_instance == null) { _instance = CreateInstance<RavenRing>(); _instance.name = "RavenWatch_Ring"; _instance.hideFlags = HideFlags.HideAndDontSave; }
            return _instance;
        }
    }

    /// <summary>
    /// KeyCode.None means no hold is running, and Tick returns at once until OpenByKey sets a key.
    /// </summary>
    static KeyCode _key = KeyCode.None;
    static float _since;

    internal static void OpenByKey(KeyCode key)
    {
        Hud hud = Hud.instance;
        RadialBase r = hud != null ? hud.m_radialMenu : null;
        // Nothing opens while a radial is already showing or while there is no local player.
        if (r == null || Hud.InRadial() || Player.m_localPlayer == null) return;
        // Settings-Input may be off; opening and swapping must still work.
        r.CanOpen = true;
        // The host config is opened first and then handed to ours.
        r.Open(hud.m_config, null);
        // If the host config did not open, ours is not opened either and no key is stored, so Tick
        // stays idle.
        if (!Hud.InRadial()) return;
        r.Open(Instance, null);
        _key = key;
        // This is the start time for the tap-versus-hold test in Tick.
        _since = Time.unscaledTime;
    }

    internal static void Tick()
    {
        if (_key == KeyCode.None) return;
        Hud hud = Hud.instance;
        RadialBase r = hud != null ? hud.m_radialMenu : null;
        // The hold ends once the wheel is closed or switched to another config, so a later release
        // cannot pick in a different wheel.
        if (r == null || !Hud.InRadial() || !(r.CurrentConfig is RavenRing)) { _key = KeyCode.None; return; }
        if (RavenKeys.Held(_key)) return;     // still held, the wheel moves on its own
        bool quick = Time.unscaledTime - _since < HoldSeconds;
        // The key is cleared before acting, so one release is handled once even if the pick
        // throws.
        _key = KeyCode.None;
        if (quick) return;                    // too quick to move the mouse to anything
        RadialMenuElement pick = Selected != null ? Selected.GetValue(r) as RadialMenuElement : null;
        // Let the radial do the pick as if it were clicked.
        if (pick != null && pick.Interact != null && Interact != null)
        {
            // If the pick throws, the wheel is closed so it is not left open after a half-done
            // action.
            try { Interact.Invoke(r, null); }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven ring pick failed: " + e.Message);
                r.QueuedClose();
            }
        }
        else
        {
            r.QueuedClose();                  // released on the middle: nothing
        }
    }

    // Hugin's pieces on one side, Munin's mirrored on the other, with a gap
    // between them.
    public void InitRadialConfig(RadialBase radial)
    {
        Player player = Player.m_localPlayer;
        List<RadialMenuElement> elements = new List<RadialMenuElement>();
        bool top = radial.IsTopLevel;              // the book lives on the top level only
        if (top)
            elements.Add(Piece("RavenWatch_RingBook", AbilityIcons.For("book"), "Книга воронів",
                "дари · ворони · довіра", "Усе про твоїх воронів.", true,
                () => { RavenBook.Open(); return true; }));
        // The order sets the mirror: Hugin's thought, feed and seat, an empty gap, then Munin's
        // seat, feed and thought. That makes seven pieces, or eight with the book on the top
        // level.
        elements.Add(Thought(player, false));
        elements.Add(Feed(player, false));
        elements.Add(Seat(player, false));
        elements.Add(Empty());
        elements.Add(Seat(player, true));
        elements.Add(Feed(player, true));
        elements.Add(Thought(player, true));
        radial.ConstructRadial(elements);
    }

    static RadialMenuElement Empty()
    {
        // An EmptyElement fills a sector with nothing to do, which makes the gap between the two
        // ravens.
        EmptyElement e = UnityEngine.Object.Instantiate(RadialData.SO.EmptyElement);
        e.Init();
        return e;
    }

    /// <summary>
    /// Unusable pieces get a grey, half-transparent icon, but their action is still attached, so
    /// callers pass one that returns false for a dead piece.
    /// </summary>
    static RadialMenuElement Piece(string id, Sprite icon, string name, string sub, string desc, bool usable, Func<bool> act)
    {
        EmoteElement element = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
        element.gameObject.name = id;
        element.Init(new EmoteDataMapping { Emote = default(Emotes), Sprite = icon, LocaString = "" });
        if (NameField != null) NameField.SetValue(element, name);
        if (SubField != null) SubField.SetValue(element, sub);
        if (DescField != null) DescField.SetValue(element, desc);
        if (element.Icon != null) element.Icon.color = usable ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
        element.Interact = act;
        element.CloseOnInteract = () => true;
        return element;
    }

    // The raven sitting on that shoulder, if any.
    static ItemDrop.ItemData Worn(Player p, bool munin)
    {
        // RavenSeat.On gives whatever sits on that shoulder, and a missing player gives null
        // without asking.
        return p == null ? null : RavenSeat.On(p, munin);
    }

    static RadialMenuElement Thought(Player p, bool munin)
    {
        RavenAbility a = RavenAbilities.Find(munin ? "mthought" : "thought");
        bool here = Worn(p, munin) != null;
        // A missing ability, an empty shoulder or an ability not yet shown all give a greyed
        // piece. Its subtitle tells an empty shoulder apart from a raven that cannot do it yet.
        if (a == null || !here || !RavenAbilities.Shown(a))
            return Piece("RavenWatch_RingThought" + (munin ? "M" : "H"),
                AbilityIcons.For(munin ? "mthought" : "thought", munin),
                munin ? "Думка Муніна" : "Думка Хугіна",
                here ? "ще не вміє" : "не на плечі", "", false, () => false);
        return Piece("RavenWatch_RingThought" + (munin ? "M" : "H"), AbilityIcons.For(a.Id, a.Munin), a.Name,
            RavenSkills.Status(a), a.Short, RavenSkills.UsableNow(a),
            () => { RavenSkills.Use(a); return true; });
    }

    internal static Trust.Food BestFood(Player p, bool munin)
    {
        Trust.Food best = null;
        if (p == null) return null;
        // Among the foods held at least once, the one with the most points wins. On a tie the
        // earlier one in Trust.Foods stays, since only strictly more points replace it: holding
        // foods worth 3 and 5 picks 5.
        foreach (Trust.Food f in Trust.Foods(munin))
            if (Trust.Have(p, f.Prefab) > 0 && (best == null || f.Points > best.Points)) best = f;
        return best;
    }

    static RadialMenuElement Feed(Player p, bool munin)
    {
        string id = "RavenWatch_RingFeed" + (munin ? "M" : "H");
        string title = munin ? "Погодувати Муніна" : "Погодувати Хугіна";
        ItemDrop.ItemData raven = Worn(p, munin);
        Trust.Food food = BestFood(p, munin);
        // The raven's own icon is used when there is no food, or when its prefab or ItemDrop
        // cannot be found.
        Sprite icon = FoodIcon(food) ?? RavenItem.Icon(munin);
        // The first matching reason wins, in this order, and null means feeding can go ahead. The
        // last test covers a missing food, so food is non-null past this point.
        string why = raven == null ? "не на плечі" : !Trust.Active(raven) ? "ще спить" : Trust.Stranger(raven, p) ? "не твій" : Trust.Away(raven) ? "відлетів"
                : Trust.Full(raven) ? "довіра повна — час для ритуалу" : Trust.FedToday(raven) ? "сьогодні вже ситий"
                : food == null ? (munin ? "нема сирого м'яса" : "нема ягід, грибів, меду чи риби") : null;
        if (why != null)
            return Piece(id, icon, title, why, "", false, () => false);
        // The subtitle shows the food's name, how many are held and the trust it adds, plus a
        // hungry note when Trust.Hungry holds.
        string sub = food.Name + " ×" + Trust.Have(p, food.Prefab) + " · довіра +" + food.Points
            + (Trust.Hungry(raven, p) ? " · голодний" : "");
        // The action feeds the food chosen when the wheel was built, but looks up the player again
        // at pick time, and shows Trust.Feed's message top-left.
        return Piece(id, icon, title, sub, "Згодує найкраще, що є в сумці.", true,
            () => { Player q = Player.m_localPlayer; if (q != null) q.Message(MessageHud.MessageType.TopLeft, Trust.Feed(q, munin, food)); return true; });
    }

    static Sprite FoodIcon(Trust.Food food)
    {
        // Any missing link, from ObjectDB to the prefab to its ItemDrop, gives null.
        if (food == null || ObjectDB.instance == null) return null;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(food.Prefab);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop == null ? null : drop.m_itemData.GetIcon();
    }

    static RadialMenuElement Seat(Player p, bool munin)
    {
        string id = "RavenWatch_RingSeat" + (munin ? "M" : "H");
        string name = Plugin.RavenName(munin);
        // The take-off action looks up the shoulder again when picked, so a raven removed since
        // the wheel was built is not taken off twice.
        ItemDrop.ItemData raven = Worn(p, munin);
        // A raven on the shoulder can be taken off; otherwise one in the bag can
        // be seated, unless it is still sulking.
        if (raven != null)
            return Piece(id, RavenItem.Icon(munin), "Зняти " + (munin ? "Муніна" : "Хугіна"),
                (munin ? "з лівого" : "з правого") + " плеча в сумку",
                "Знятий ворон ображається на якийсь час.", true,
                () => { Player q = Player.m_localPlayer; ItemDrop.ItemData r = q != null ? RavenSeat.On(q, munin) : null; if (r != null) RavenSeat.TakeOff(q, r, true); return true; });
        bool in_bag = false;
        if (p != null)
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out bool side) && side == munin) { in_bag = true; break; }
        if (!in_bag) return Piece(id, RavenItem.Icon(munin), name, "нема ні на плечі, ні в сумці", "", false, () => false);
        // A non-empty string from Left means the raven is still sulking. It becomes the subtitle,
        // and it also greys the piece out.
        string left = p != null ? RavenSeat.Left(p, munin) : "";
        return Piece(id, RavenItem.Icon(munin), "Посадити " + (munin ? "Муніна" : "Хугіна"),
            left.Length > 0 ? "ще ображений: " + left : (munin ? "на ліве плече" : "на праве плече"),
            "", left.Length == 0, () => { Player q = Player.m_localPlayer; if (q != null) RavenSeat.SitFromBag(q, munin); return true; });
    }
}

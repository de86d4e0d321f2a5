using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Valheim.UI;

namespace WeldaVex;

// The radial your ravens join: one piece per thing they can do, only for
// whichever Hugin/Munin is on your shoulder, and closed again on every pick.
// The vanilla elements do the sector space-out work, and only construct what we
// hand them.
internal class RavenRadial : ScriptableObject, IRadialConfig
{
    internal static bool Enabled = true;

    public string LocalizedName => "Ворони";   // the emote wheel's own
    public Sprite Sprite => AbilityIcons.For("main");

    static RavenRadial _instance;
    internal static RavenRadial Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = CreateInstance<RavenRadial>();
                _instance.name = "RavenWatch_Radial";
                _instance.hideFlags = HideFlags.HideAndDontSave;
            }
            return _instance;
        }
    }

    const string AbilityPrefix = "RavenWatch_Ability_";
    /// <summary>
    /// These are compiler backing fields of auto-properties, so they are found by their generated
    /// names. Each write is skipped when the lookup fails.
    /// </summary>
    static readonly FieldInfo NameField = AccessTools.Field(typeof(RadialMenuElement), "<Name>k__BackingField");
    static readonly FieldInfo SubField = AccessTools.Field(typeof(RadialMenuElement), "<SubTitle>k__BackingField");
    static readonly FieldInfo DescField = AccessTools.Field(typeof(RadialMenuElement), "<Description>k__BackingField");

    public void InitRadialConfig(RadialBase radial)
    {
        List<RadialMenuElement> elements = new List<RadialMenuElement>();
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData hugin = null;
        ItemDrop.ItemData munin = null;
        // With no local player both ravens stay null, and the wheel gets only the empty
        // placeholder.
        if (player != null) RavenItem.Worn(player, out hugin, out munin);
        bool any = hugin != null || munin != null;
        if (any) elements.Add(Book());
        if (any)
        {   // the group piece opens the raven ring
            GroupElement group = UnityEngine.Object.Instantiate<GroupElement>(RadialData.SO.GroupElement);
            group.Init(RavenRing.Instance, this, radial);
            elements.Add(group);
            // and the orders ring
            GroupElement orders = UnityEngine.Object.Instantiate<GroupElement>(RadialData.SO.GroupElement);
            orders.Init(OrdersRing.Instance, this, radial);
            elements.Add(orders);
        }
        foreach (RavenAbility a in RavenAbilities.All)
        {
            if (a.Passive) continue;
            // Each active ability belongs to one raven and is only listed while that raven is
            // worn.
            if ((a.Munin ? munin : hugin) == null) continue;       // that raven is not here
            if (!RavenAbilities.Shown(a)) continue;                // does not know it yet
            elements.Add(Ability(a));
        }
        // The radial gets at least one element, so an empty list never reaches ConstructRadial.
        if (elements.Count == 0)
        {
            EmptyElement empty = UnityEngine.Object.Instantiate<EmptyElement>(RadialData.SO.EmptyElement);
            empty.Init();
            elements.Add(empty);
        }
        radial.ConstructRadial(elements);
    }

    // the element name tells which raven the piece belongs to
    static string AbilityName(bool munin) => AbilityPrefix + (munin ? "munin" : "hugin");

    // The radial keeps the last element you opened the menu on and shows its
    // card on the next one. After you set your raven down that card points at a
    // piece that is gone: forget it rather than showing a husk.
    internal static bool Stale(RadialMenuElement e)
    {
        // Only pieces named by Ability carry the prefix. Book and foreign elements are never
        // stale.
        if (e == null || !e.gameObject.name.StartsWith(AbilityPrefix)) return false;
        RavenItem.Worn(Player.m_localPlayer, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin);
        // The munin name must be tested because the hugin name is not a prefix of it. Any other
        // prefixed piece is treated as Hugin's.
        return e.gameObject.name.StartsWith(AbilityName(true)) ? munin == null : hugin == null;
    }

    // Elements are pooled: the SAME object is re-initialised for a later piece
    // on a later day, and whatever we set stays until the next open. So the
    // line under the title has to be written fresh every time.
    internal static void Fresh(RadialMenuElement e)
    {
        if (e == null || !e.gameObject.name.StartsWith(AbilityPrefix)) return;
        string key = e.gameObject.name;
        // The ability id is taken from after the last underscore in the element name, so ids
        // containing '_' will not be found here.
        RavenAbility a = RavenAbilities.Find(key.Substring(key.LastIndexOf('_') + 1));
        if (a == null) return;
        if (SubField != null) SubField.SetValue(e, RavenSkills.Status(a));
        // Dimmed grey and part-transparent while the ability cannot be used right now, matching
        // the colour set at build time.
        if (e.Icon != null) e.Icon.color = RavenSkills.UsableNow(a) ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
    }

    static RadialMenuElement Book()
    {
        EmoteElement element = UnityEngine.Object.Instantiate<EmoteElement>(RadialData.SO.EmoteElement);
        element.gameObject.name = "RavenWatch_Book";
        EmoteDataMapping mapping = new EmoteDataMapping
        {
            Emote = default(Emotes),
            Sprite = AbilityIcons.For("book"),
            LocaString = ""
        };
        element.Init(mapping);
        if (NameField != null) NameField.SetValue(element, "Книга воронів");
        if (SubField != null) SubField.SetValue(element, "дари · ворони · довіра · клавіші");
        if (DescField != null) DescField.SetValue(element, "Що вміють ворони, що вони тобі дають, довіра (годування й ритуал) і клавіші для дарів.");
        element.Interact = () => { RavenBook.Open(); return true; };
        element.CloseOnInteract = () => true;
        return element;
    }

    static RadialMenuElement Ability(RavenAbility a)
    {
        EmoteElement element = UnityEngine.Object.Instantiate<EmoteElement>(RadialData.SO.EmoteElement);
        // The name becomes "RavenWatch_Ability_hugin_" or "RavenWatch_Ability_munin_" followed by
        // the id; Stale and Fresh read it back from this.
        element.gameObject.name = AbilityName(a.Munin) + "_" + a.Id;
        EmoteDataMapping mapping = new EmoteDataMapping
        {
            Emote = default(Emotes),
            Sprite = AbilityIcons.For(a.Id, a.Munin),
            LocaString = ""
        };
        element.Init(mapping);
        if (NameField != null) NameField.SetValue(element, a.Name);
        if (SubField != null) SubField.SetValue(element, RavenSkills.Status(a));
        if (DescField != null) DescField.SetValue(element, a.Short);
        if (element.Icon != null) element.Icon.color = RavenSkills.UsableNow(a) ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
        element.Interact = () => { RavenSkills.Use(a); return true; };
        element.CloseOnInteract = () => true;
        return element;
    }
}

// Once our wheel is laid out, the book is moved into the seat nearest
// clockwise from straight up on its own page, and the layout is redone.
[HarmonyPatch(typeof(RadialBase), "SetRadialLayout")]
internal static class RavenRadialBookFirstPatch
{
    static readonly FieldInfo Elements = AccessTools.Field(typeof(RadialBase), "m_elements");
    static readonly MethodInfo Layout = AccessTools.Method(typeof(RadialBase), "SetRadialLayout");
    /// <summary>
    /// Set while this patch re-runs the layout itself, so that the nested call to this postfix
    /// returns at once instead of recursing.
    /// </summary>
    static bool _again;

    // Angle measured from straight up, clockwise, in degrees.
    static float Clock(Vector3 p)
    {
        // Atan2(x, y) puts zero straight up and grows clockwise. For example (1, 0) gives 90 and
        // (−1, 0) gives −90, which becomes 270.
        float a = Mathf.Atan2(p.x, p.y) * Mathf.Rad2Deg;
        return a < 0f ? a + 360f : a;
    }

    static void Postfix(RadialBase __instance)
    {
        if (_again || !(__instance.CurrentConfig is RavenRadial) || Elements == null || Layout == null) return;
        try
        {
            RadialArray<RadialMenuElement> arr = Elements.GetValue(__instance) as RadialArray<RadialMenuElement>;
            RadialMenuElement[] all = arr != null ? arr.GetArray : null;
            if (all == null) return;
            // The backing array may be longer than the live count, so only live slots are scanned.
            int count = Mathf.Min(arr.Count, all.Length);
            int book = -1;
            for (int i = 0; i < count; i++)
                if (all[i] != null && all[i].gameObject.name == "RavenWatch_Book") { book = i; break; }
            if (book < 0) return;
            // Only swap within the page the book is on.
            int per = Mathf.Max(1, __instance.MaxElementsPerLayer);
            int seat = -1; float best = 999f;
            for (int i = 0; i < count; i++)
            {
                if (all[i] == null || i / per != book / per) continue;
                float c = Clock(all[i].LocalPosition);
                // A seat within 5 degrees either side of the top is skipped, so the book lands on
                // the first seat clockwise after it.
                if (c < 5f || c > 355f) continue;     // too close to straight up
                if (c < best) { best = c; seat = i; }
            }
            if (seat < 0 || seat == book) return;
            RadialMenuElement t = all[book]; all[book] = all[seat]; all[seat] = t;
            _again = true;
            // The layout runs again so that the swapped elements take each other's positions.
            try { Layout.Invoke(__instance, null); }
            finally { _again = false; }
        }
        catch (Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Ravens radial: book first failed: " + e.Message);
        }
    }
}

// Picking the piece last opened on shows ITS card, so leaving the menu on a
// piece you no longer have paints that piece's name and line on the way out.
// Roll the last-used back to null before the menu rebuilds when it is one of
// ours and its raven is gone.
[HarmonyPatch(typeof(ValheimRadialConfig), "InitRadialConfig")]
internal static class RavenRadialLastUsedPatch
{
    static readonly FieldInfo LastUsed = AccessTools.Field(typeof(RadialBase), "m_lastUsed");

    /// <summary>
    /// This runs before the vanilla config rebuilds, so the last-used card is cleared or refreshed
    /// before it is shown.
    /// </summary>
    static void Prefix(RadialBase radial)
    {
        if (LastUsed == null || radial == null) return;
        try
        {
            RadialMenuElement e = LastUsed.GetValue(radial) as RadialMenuElement;
            if (RavenRadial.Stale(e)) LastUsed.SetValue(radial, null);
            else RavenRadial.Fresh(e);     // otherwise the card shows last open's status
        }
        catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Ravens radial cleanup failed: " + e.Message); }
    }
}

// Join the emote group of the wheel when your ravens are out.
[HarmonyPatch(typeof(ValheimRadialConfig), "AddEmoteGroup")]
internal static class RavenRadialPatch
{
    static void Postfix(ValheimRadialConfig __instance, RadialBase radial, List<RadialMenuElement> elements)
    {
        // Both switches and a local player are required. Any failure is logged, and the emote
        // group is still built without the ravens.
        if (!RavenItem.Enabled || !RavenRadial.Enabled || Player.m_localPlayer == null || elements == null) return;
        try
        {
            RavenItem.Worn(Player.m_localPlayer, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin);
            if (hugin == null && munin == null) return;
            GroupElement group = UnityEngine.Object.Instantiate<GroupElement>(RadialData.SO.GroupElement);
            group.Init(RavenRadial.Instance, __instance, radial);
            elements.Add(group);
        }
        catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Ravens radial group failed: " + e.Message); }
    }
}

// Pooled elements are re-initialised through ElementInfo.Set; refresh ours
// before each one.
[HarmonyPatch]
internal static class RavenRadialFreshPatch
{
    static MethodBase TargetMethod()
    {
        Type ei = AccessTools.TypeByName("Valheim.UI.ElementInfo");
        if (ei == null) return null;
        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(ei))
        {
            if (m.Name != "Set") continue;
            ParameterInfo[] p = m.GetParameters();
            // The overload is picked by its first parameter, because ElementInfo is reached by
            // type name and its Set overloads can't be named directly.
            if (p.Length > 0 && p[0].ParameterType == typeof(Valheim.UI.RadialMenuElement)) return m;
        }
        return null;
    }

    /// <summary>
    /// When the method is not found the patch is not applied at all, instead of Harmony failing on
    /// a null target.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;
    static void Prefix(RadialMenuElement element)
    {
        // A failed refresh must not stop the vanilla Set; any exception here is dropped.
        try { RavenRadial.Fresh(element); } catch { }
    }
}

namespace WeldaVex;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Valheim.UI;

/// <summary>The ravens' own radial: the book and each active ability of the ravens worn, an empty filler when there is none.</summary>
internal class RavenRadial : ScriptableObject, IRadialConfig
{
  internal static bool Enabled = true;
  internal const string BookName = "RavenWatch_Book";
  public string LocalizedName => "Ворони";
  public Sprite Sprite => AbilityIcons.For("main");
  private static RavenRadial? _instance;
  internal static RavenRadial Instance
  {
    get
    {
      if (_instance == null)
      {
        _instance = ScriptableObject.CreateInstance<RavenRadial>();
        _instance.name = "RavenWatch_Radial";
        // Kept out of the scene and unloading, so the single config survives scene changes.
        _instance.hideFlags = HideFlags.HideAndDontSave;
      }
      return _instance;
    }
  }

  public void InitRadialConfig(RadialBase radial)
  {
    var elements = new List<RadialMenuElement>();
    var p = Player.m_localPlayer;
    ItemDrop.ItemData? hugin = null, munin = null;
    if (p != null)
      RavenItem.Worn(p, out hugin, out munin);
    // Each worn raven adds its own active abilities; the book shows while any raven is worn.
    var any = hugin != null || munin != null;
    // The book, while a raven sits on the shoulder.
    if (any)
      elements.Add(Book());
    foreach (var a in RavenAbilities.All)
    {
      if (a.Passive || (a.Munin ? munin : hugin) == null)
        continue;
      elements.Add(Ability(a));
    }
    // The radial is given at least one element; the filler keeps an empty group from being built.
    if (elements.Count == 0)
    {
      var filler = UnityEngine.Object.Instantiate(RadialData.SO.EmptyElement);
      filler.Init();
      elements.Add(filler);
    }
    radial.ConstructRadial(elements);
  }

  /// <summary>
  /// The element exposes these only as get-only auto properties, so their compiler backing fields
  /// are written instead; a renamed field leaves the stock text.
  /// </summary>
  private static readonly FieldInfo? NameField = AccessTools.Field(typeof(RadialMenuElement), "<Name>k__BackingField");
  private static readonly FieldInfo? SubField = AccessTools.Field(typeof(RadialMenuElement), "<SubTitle>k__BackingField");
  private static readonly FieldInfo? DescField = AccessTools.Field(typeof(RadialMenuElement), "<Description>k__BackingField");
  private const string AbilityPrefix = "RavenWatch_Ability_";

  /// <summary>
  /// Names end in the raven's name so Stale can tell whose ability an element was.
  /// </summary>
  private static string AbilityName(bool munin) => AbilityPrefix + (munin ? "munin" : "hugin");

  /// <summary>Whether the element is an ability of a raven no longer on the shoulder.</summary>
  internal static bool Stale(RadialMenuElement? e)
  {
    if (e == null || !e.gameObject.name.StartsWith(AbilityPrefix))
      return false;
    RavenItem.Worn(Player.m_localPlayer, out var h, out var m);
    // Checked against the local player at the moment of the call, not when the element was built.
    return e.gameObject.name.EndsWith("munin") ? m == null : h == null;
  }

  /// <summary>The book: the game's emote element, the sprite and the title look the stock way.</summary>
  private static RadialMenuElement Book()
  {
    var e = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
    e.gameObject.name = BookName;
    // An empty LocaString and no emote keep the stock look while the fields and Interact are
    // overridden below.
    e.Init(new EmoteDataMapping { Emote = Emotes.None, Sprite = AbilityIcons.For("book"), LocaString = "" });
    NameField?.SetValue(e, "Книга воронів");
    SubField?.SetValue(e, "дари · ворони · довіра · клавіші");
    DescField?.SetValue(e, "Що вміють ворони, що вони тобі дають, довіра (годування й ритуал) і клавіші для дарів.");
    e.Interact = () => { RavenBook.Open(); return true; };
    e.CloseOnInteract = () => true;
    return e;
  }

  /// <summary>One ability: the game's emote element with the ability's own sprite; usable ones sit in full, the rest are dimmed.
  /// Activating it uses the ability.</summary>
  private static RadialMenuElement Ability(RavenAbility a)
  {
    var e = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
    e.gameObject.name = AbilityName(a.Munin);
    e.Init(new EmoteDataMapping { Emote = Emotes.None, Sprite = AbilityIcons.For(a.Id, a.Munin), LocaString = "" });
    NameField?.SetValue(e, a.Name);
    SubField?.SetValue(e, RavenSkills.Status(a));
    DescField?.SetValue(e, a.Short);
    if (e.Icon != null)
      e.Icon.color = RavenSkills.UsableNow(a) ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
    e.Interact = () => { RavenSkills.Use(a); return true; };
    e.CloseOnInteract = () => true;
    return e;
  }
}

/// <summary>Adds the ravens' own group to the game's emote radial while a raven sits on the shoulder.</summary>
[HarmonyPatch(typeof(ValheimRadialConfig), "AddEmoteGroup")]
internal static class RavenRadialPatch
{
  private static void Postfix(ValheimRadialConfig __instance, RadialBase radial, List<RadialMenuElement> elements)
  {
    var p = Player.m_localPlayer;
    if (!RavenItem.Enabled || !RavenRadial.Enabled || p == null || elements == null)
      return;
    try
    {
      RavenItem.Worn(p, out var h, out var m);
      if (h == null && m == null)
        return;
      // The group opens the ravens' own radial inside the emote radial.
      var group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
      group.Init(RavenRadial.Instance, __instance, radial);
      elements.Add(group);
    }
    catch (Exception e)
    {
      if (Plugin.Instance != null)
        Plugin.Instance.Log("Ravens radial group failed: " + e.Message);
    }
  }
}

/// <summary>Clears the radial's "last used" slot before the game builds its radial, when it points at an ability of a raven no longer worn.</summary>
[HarmonyPatch(typeof(ValheimRadialConfig), nameof(ValheimRadialConfig.InitRadialConfig))]
internal static class RavenRadialLastUsedPatch
{
  private static readonly FieldInfo? LastUsed = AccessTools.Field(typeof(RadialBase), "m_lastUsed");

  /// <summary>
  /// Runs before the game builds the radial, so it never tries to restore an element of a raven
  /// taken off.
  /// </summary>
  private static void Prefix(RadialBase radial)
  {
    if (LastUsed == null || radial == null)
      return;
    try
    {
      if (LastUsed.GetValue(radial) is RadialMenuElement last && RavenRadial.Stale(last))
        LastUsed.SetValue(radial, null);
    }
    catch (Exception e)
    {
      if (Plugin.Instance != null)
        Plugin.Instance.Log("Ravens radial cleanup failed: " + e.Message);
    }
  }
}

namespace WeldaVex;

using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Valheim.UI;

/// <summary>Puts the book first in the ravens' radial. The other options are left alone: the book is swapped with the filled slot
/// on its layer that comes first clockwise past the top, and the radial is laid out once more.</summary>
[HarmonyPatch(typeof(RadialBase), "SetRadialLayout")]
internal static class RavenRadialBookFirstPatch
{
  /// <summary>
  /// Set while the layout is invoked again from the postfix, so that nested run does not swap once
  /// more and recurse.
  /// </summary>
  private static bool _again;

  /// <summary>The slot's bearing clockwise from the top, in degrees.</summary>
  private static float Clock(Vector3 p)
  {
    // Atan2 of x over y measures from the top turning clockwise: a slot to the right gives 90.
    var a = Mathf.Atan2(p.x, p.y) * Mathf.Rad2Deg;
    return a < 0f ? a + 360f : a;
  }

  private static readonly FieldInfo? Elements = AccessTools.Field(typeof(RadialBase), "m_elements");
  private static readonly MethodInfo? Layout = AccessTools.Method(typeof(RadialBase), "SetRadialLayout");

  private static void Postfix(RadialBase __instance)
  {
    // Only the ravens' radial is touched; other radials keep the game's order.
    if (_again || __instance.CurrentConfig is not RavenRadial || Elements == null || Layout == null)
      return;
    try
    {
      var array = Elements.GetValue(__instance) as RadialArray<RadialMenuElement>;
      var slots = array?.GetArray; // the whole capacity array, free slots are null
      if (slots == null)
        return;
      var count = Mathf.Min(array!.Count, slots.Length);
      // The slot holding the book.
      var book = -1;
      for (var i = 0; i < count; i++)
      {
        if (slots[i] != null && slots[i].gameObject.name == RavenRadial.BookName)
        {
          book = i;
          break;
        }
      }
      if (book < 0)
        return;
      // The first filled slot clockwise on the same layer.
      var perLayer = Mathf.Max(1, __instance.MaxElementsPerLayer);
      var first = -1;
      var firstClock = 999f;
      for (var i = 0; i < count; i++)
      {
        if (slots[i] == null || i / perLayer != book / perLayer)
          continue;
        var slot = Clock(slots[i]!.LocalPosition);
        // The slot at the top is skipped, so the book lands on the first slot past it.
        if (slot < 5f || slot > 355f) // within 5 degree of the top
          continue;
        if (slot < firstClock)
        {
          firstClock = slot;
          first = i;
        }
      }
      if (first < 0 || first == book)
        return;
      // Swaps the book into that slot and lays the radial out again.
      var held = slots[book];
      slots[book] = slots[first];
      slots[first] = held;
      _again = true;
      try
      {
        // Laid out again so the swapped slots take each other's positions.
        Layout!.Invoke(__instance, null);
      }
      finally
      {
        // Cleared in finally so an exception does not leave every later layout unpatched.
        _again = false;
      }
    }
    catch (Exception e)
    {
      // The layout stands as the game left it.
      if (Plugin.Instance != null)
        Plugin.Instance.Log("Ravens radial: book first failed: " + e.Message);
    }
  }
}

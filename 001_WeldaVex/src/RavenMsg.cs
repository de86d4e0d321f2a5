namespace WeldaVex;

using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

/// <summary>Centre messages for the ravens: the local player's stay on screen longer than the game's own, then fade.</summary>
internal static class RavenMsg
{
  private const float GameSeconds = 4f;
  private const float FadeSeconds = 2f;

  private static readonly FieldInfo? CenterText = AccessTools.Field(typeof(MessageHud), "m_messageCenterText");
  private static string? _text;
  private static float _holdUntil;

  /// <summary>Shows the text in the middle of the screen; for the local player it is held for extra rounds of the game's own time.</summary>
  internal static void Center(Character who, string text, int extra = 1)
  {
    if (who == null || string.IsNullOrEmpty(text))
      return;
    who.Message(MessageHud.MessageType.Center, text, 0, null, false);
    if (who != Player.m_localPlayer || extra <= 0)
    {
      _text = null;
      return;
    }
    _text = text;
    // The game shows a centre message for about four seconds; with extra 1 the text is held until
    // 8 - 2 = 6 s, and the two-second fade ends at the eight-second mark.
    _holdUntil = Time.unscaledTime + GameSeconds * (extra + 1) - FadeSeconds;
  }

  /// <summary>Keeps the held text visible until its time is up, then fades it; lets go once another message replaces it. Runs every frame.</summary>
  internal static void Tick()
  {
    if (_text == null || MessageHud.instance == null)
      return;
    var label = CenterText != null ? CenterText.GetValue(MessageHud.instance) as TMP_Text : null;
    if (label == null)
    {
      _text = null;
      return;
    }
    // The label may hold the localized text, so both forms are compared; any other text means a
    // newer message took over and holding stops.
    if (label.text != _text && (Localization.instance == null || label.text != Localization.instance.Localize(_text)))
    {
      _text = null;
      return;
    }
    if (Time.unscaledTime < _holdUntil)
    {
      // A zero-time fade to full alpha keeps the game's own fade from hiding the text while it is
      // held.
      label.CrossFadeAlpha(1f, 0f, true);
      return;
    }
    label.CrossFadeAlpha(0f, FadeSeconds, true);
    _text = null;
  }
}

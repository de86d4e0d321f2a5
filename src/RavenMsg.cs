using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace WeldaVex;

// Shows a line in the middle of the screen. For your own player the caption is
// kept fully visible for the game's hold time, once more per extra round, and
// then faded out the way the game fades its own. Valheim gives no ended signal.
internal static class RavenMsg
{
    /// <summary>
    /// With one extra round the caption stays fully visible for 4 × 2 − 2 = 6 seconds and fades
    /// over the last 2, so it ends at 8.
    /// </summary>
    const float GameSeconds = 4f;   // roughly how long Valheim keeps a caption
    const float FadeSeconds = 2f;   // the game's own fade down

    /// <summary>
    /// Looked up by name through reflection; if the field is missing this is null and Tick gives up
    /// on the hold instead of throwing.
    /// </summary>
    static readonly FieldInfo CenterText = AccessTools.Field(typeof(MessageHud), "m_messageCenterText");

    private static string _text;
    private static float _holdUntil;

    internal static void Center(Character who, string text, int extra = 1)
    {
        if (who == null || string.IsNullOrEmpty(text)) return;
        who.Message(MessageHud.MessageType.Center, text);
        // Other players, or no extra rounds, leave the game's own timing alone and cancel any hold
        // still pending from an earlier caption.
        if (who != Player.m_localPlayer || extra <= 0) { _text = null; return; }
        _text = text;
        // Hold for the game's own time per round, less its fade.
        _holdUntil = Time.unscaledTime + GameSeconds * (extra + 1) - FadeSeconds;
    }

    /// <summary>
    /// Meant to run every frame. It keeps the caption at full alpha until the hold ends, then
    /// starts one fade and stops tracking it.
    /// </summary>
    internal static void Tick()
    {
        if (_text == null || MessageHud.instance == null) return;
        TMP_Text t = CenterText != null ? CenterText.GetValue(MessageHud.instance) as TMP_Text : null;
        if (t == null) { _text = null; return; }
        // The game localises the caption, so it may read back as a different
        // string; anything else means another message took over.
        if (t.text != _text && (Localization.instance == null || t.text != Localization.instance.Localize(_text)))
        {
            _text = null;
            return;
        }
        // A zero-length cross-fade to full alpha undoes the game's own fade for as long as the
        // hold lasts.
        if (Time.unscaledTime < _holdUntil) { t.CrossFadeAlpha(1f, 0f, true); return; }
        t.CrossFadeAlpha(0f, FadeSeconds, true);   // match the game's own fade down
        _text = null;
    }
}

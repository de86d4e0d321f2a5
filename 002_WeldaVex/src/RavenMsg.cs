using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace WeldaVex
{
    // A centered message for a character. The local player's own line is shown again after a pause,
    // unless another line has taken its place on the screen by then.
    internal static class RavenMsg
    {
        // How far behind the first one the repeat comes.
        internal static float RepeatAfter = 3f;

        private static readonly FieldInfo CenterText = AccessTools.Field(typeof(MessageHud), "m_messageCenterText");

        private static string _text;              // the line to repeat
        private static float _repeatAt;
        private static Character _who;
        private static int _left;                 // repeats still to come after this one

        internal static void Center(Character who, string text, int extra = 1)
        {
            if (who == null || string.IsNullOrEmpty(text)) return;
            who.Message(MessageHud.MessageType.Center, text);
            // only the local player's own line is repeated
            if (who != Player.m_localPlayer || RepeatAfter <= 0f) return;
            // extra 0 means no repeat; extra 2 gives two repeats, each RepeatAfter seconds apart.
            _text = extra > 0 ? text : null;
            _who = who;
            _left = extra - 1;
            _repeatAt = Time.time + RepeatAfter;
        }

        // run every frame
        internal static void Tick()
        {
            if (_text == null || Time.time < _repeatAt) return;
            string text = _text;
            // The state is advanced before the checks below, so a skipped repeat is not tried
            // again the next frame.
            if (_left > 0) { _left--; _repeatAt = Time.time + RepeatAfter; }
            else _text = null;
            if (_who == null || MessageHud.instance == null) return;
            // another line is on screen now — the repeat is dropped
            TMPro.TMP_Text shown = CenterText != null ? CenterText.GetValue(MessageHud.instance) as TMPro.TMP_Text : null;
            // The line on screen may be the raw text or its localised form; either counts as still
            // ours.
            if (shown != null && shown.text != text &&
                (Localization.instance == null || shown.text != Localization.instance.Localize(text)))
            { _text = null; return; }
            _who.Message(MessageHud.MessageType.Center, text);
        }
    }
}

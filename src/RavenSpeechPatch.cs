/*
 * Ties the raven speech cards into Chat: a talker with a live card counts as showing dialog, and
 * clearing a talker's NPC text fades its cards.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Chat), "IsDialogVisible")]
    internal static class RavenSpeechVisiblePatch
    {
        private static void Postfix(GameObject talker, ref bool __result)
        {
            if (!__result && RavenSpeech.Has(talker)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Chat), "ClearNpcText", typeof(GameObject))]
    internal static class RavenSpeechClearPatch
    {
        private static void Prefix(GameObject talker)
        {
            RavenSpeech.Clear(talker);
        }
    }
}

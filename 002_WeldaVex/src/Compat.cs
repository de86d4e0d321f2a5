using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// Called when the game starts.
[HarmonyPatch(typeof(Game), "Start")]
internal static class GameStartPatch
{
    /// <summary>
    /// On every game start the session is reset and the mute RPCs are registered on the new routed
    /// RPC instance; without this a second world joined in the same run would keep the previous
    /// session's state.
    /// </summary>
    static void Postfix()
    {
        if (Plugin.Instance != null) Plugin.Instance.ResetSession();
        Plugin.RegisterRpcs();
    }
}

// While one of our texts is current, the raven's random text pools are
// swapped for a single line holding our topic; the original pools are kept
// and given back as soon as our text is no longer current.
[HarmonyPatch(typeof(Raven), "Update")]
internal static class RavenUpdatePatch
{
    /// <summary>
    /// Keyed by raven; each entry holds the raven's two original pools, plain then important, in
    /// that order, so index 0 and 1 must match the restore below.
    /// </summary>
    private static readonly Dictionary<Raven, List<string>[]> Saved = new();
    private static readonly System.Reflection.FieldInfo RandomTextTimer =
        AccessTools.Field(typeof(Raven), "m_randomTextTimer");

    static void Prefix(Raven __instance)
    {
        var cur = Plugin.CurrentText(__instance);
        var ours = cur != null && cur.m_key != null && cur.m_key.StartsWith("WeldaVex_");

        if (ours) Plugin.MarkSpawned();

        // Zeroing the timer each frame while a quip is held keeps the raven from rolling a random
        // line of its own.
        if (Plugin.HoldsQuip(__instance) && RandomTextTimer != null) RandomTextTimer.SetValue(__instance, 0f);

        var was = Saved.TryGetValue(__instance, out var saved);
        if (ours)
        {
            // Only the first frame of our text saves the pools; saving again would store our
            // one-line lists and the originals would be lost.
            if (!was)
            {
                // Destroyed ravens compare equal to null under Unity, so stale keys are dropped
                // here before a new entry is added.
                Purge();
                Saved[__instance] = new[] { __instance.m_randomTexts, __instance.m_randomTextsImportant };
            }
            // The lists are replaced only when they differ from the topic, so a new list is not
            // allocated every frame.
            if (__instance.m_randomTexts == null || __instance.m_randomTexts.Count != 1
                || __instance.m_randomTexts[0] != cur.m_topic)
            {
                __instance.m_randomTexts = new List<string> { cur.m_topic };
                __instance.m_randomTextsImportant = new List<string> { cur.m_topic };
            }
        }
        else if (was)
        {
            // Once our text stops being current the saved pools go back and the entry is removed,
            // so the next text of ours saves afresh.
            __instance.m_randomTexts = saved[0];
            __instance.m_randomTextsImportant = saved[1];
            Saved.Remove(__instance);
        }
    }

    private static void Purge()
    {
        List<Raven> dead = null;
        foreach (var r in Saved.Keys)
            if (r == null) (dead ??= new()).Add(r);
        if (dead != null) foreach (var r in dead) Saved.Remove(r);
    }

    internal static void Forget(Raven r) { Saved.Remove(r); }
}

// The raven's exclamation mark. For our non-quip texts it shows while the
// text is pending and the raven has spawned; quips keep it hidden.
// A quip that has landed is reported to the plugin.
[HarmonyPatch(typeof(Raven), "Update")]
internal static class RavenExclamationPatch
{
    static void Postfix(Raven __instance)
    {
        var cur = Plugin.CurrentText(__instance);
        if (cur == null || cur.m_key == null || !cur.m_key.StartsWith("WeldaVex_")) return;

        var quip = Plugin.IsQuip(cur.m_key);

        // A landed quip is reported every frame while it stays pending, spawned and not flying;
        // the receiver must tolerate repeats.
        if (quip && Plugin.IsPending(cur) && Plugin.IsSpawned(__instance) && !Plugin.IsFlying(__instance)
            && Plugin.Instance != null)
            Plugin.Instance.QuipLanded(__instance, cur);

        // Quips fall through even when the exclamation option is off, so a mark left on is still
        // hidden for them.
        if (__instance.m_exclamation == null || (!quip && !Plugin.Exclamation)) return;
        var show = !quip && Plugin.IsPending(cur) && Plugin.IsSpawned(__instance);
        if (__instance.m_exclamation.activeSelf != show) __instance.m_exclamation.SetActive(show);
    }
}

// Holders decide when their raven leaves, not the game.
[HarmonyPatch(typeof(Raven), "FlyAway")]
internal static class RavenHoldPatch
{
    /// <summary>
    /// Returning false skips the game's FlyAway, so a held raven stays until its holder releases
    /// it.
    /// </summary>
    static bool Prefix(Raven __instance) { return !Plugin.HoldsQuip(__instance) && !Plugin.HoldsVisit(__instance); }
}

// The dictionary entry and the raven have to leave at the same time.
[HarmonyPatch(typeof(Raven), "OnDestroy")]
internal static class RavenDestroyPatch
{
    /// <summary>
    /// Without this the dictionary would keep a destroyed raven and its lists until the next purge.
    /// </summary>
    static void Prefix(Raven __instance) { RavenUpdatePatch.Forget(__instance); }
}

// Once the raven has talked with one of our texts, our texts are removed.
[HarmonyPatch(typeof(Raven), "Talk")]
internal static class RavenTalkPatch
{
    static void Postfix(Raven __instance)
    {
        var cur = Plugin.CurrentText(__instance);
        if (cur == null || cur.m_key == null || !cur.m_key.StartsWith("WeldaVex_")) return;
        if (Plugin.Instance != null) Plugin.Instance.RemoveOurTexts();
    }
}

// Keep the window swallowing keys while open; otherwise WASD/E/Tab would
// walk the character around.
[HarmonyPatch(typeof(TextInput), "IsVisible")]
internal static class TextInputPatch
{
    static void Postfix(ref bool __result)
    {
        // Reporting the text input as visible makes the game treat keystrokes as typing while our
        // window is open.
        if (Plugin.Instance != null && Plugin.Instance.WindowOpen) __result = true;
    }
}

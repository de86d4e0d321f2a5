using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
/// <summary>
/// Game.Start - the world is loaded.
/// </summary>
[HarmonyPatch(typeof(Game), "Start")]
internal static class GameStartPatch
{
    /// <summary>
    /// Runs on every world load, so the per-session state is reset before the RPCs and the other
    /// patches are set up again.
    /// </summary>
    private static void Postfix()
    {
        if (Plugin.Instance != null)
        {
            Plugin.Instance.ResetSession();
        }

        Plugin.RegisterRpcs();
        TalmeVik.Patch();
        PovMonoliths.Patch();
    }
}

/// <summary>
/// Our text lives in a key with the WeldaVex_ prefix. While such an entry
/// is current, the raven's random texts are replaced with a single element -
/// our topic - and the original lists are restored once it is gone.
/// While a quip holds the raven, its random text timer is kept at zero.
/// </summary>
[HarmonyPatch(typeof(Raven), "Update")]
internal static class RavenUpdatePatch
{
    /// <summary>
    /// Per raven, the original lists from before our entry took over: [0] is m_randomTexts, [1] is
    /// m_randomTextsImportant.
    /// </summary>
    private static readonly Dictionary<Raven, List<string>[]> Saved =
        new Dictionary<Raven, List<string>[]>();

    private static readonly FieldInfo RandomTextTimer =
        AccessTools.Field(typeof(Raven), "m_randomTextTimer");

    private static void Prefix(Raven __instance)
    {
        Raven.RavenText entry = Plugin.CurrentText(__instance);
        bool ours = entry != null && entry.m_key != null &&
            entry.m_key.StartsWith("WeldaVex_");
        if (ours)
        {
            Plugin.MarkSpawned();
        }

        GuideLook.Update(__instance);

        // Zeroing the timer on every frame keeps the game from cycling to another random text
        // while the quip holds the raven.
        if (Plugin.HoldsQuip(__instance) && RandomTextTimer != null)
        {
            RandomTextTimer.SetValue(__instance, 0f);
        }

        List<string>[] saved;
        bool hadSaved = Saved.TryGetValue(__instance, out saved);

        if (ours)
        {
            // Saves only on the first frame of our entry. Saving later would store our one-topic
            // list in place of the originals.
            if (!hadSaved)
            {
                Purge();
                Saved[__instance] =
                    new[] { __instance.m_randomTexts, __instance.m_randomTextsImportant };
            }

            // Builds new lists only when the topic changes, not on every frame.
            if (__instance.m_randomTexts == null ||
                __instance.m_randomTexts.Count != 1 ||
                __instance.m_randomTexts[0] != entry.m_topic)
            {
                __instance.m_randomTexts = new List<string> { entry.m_topic };
                __instance.m_randomTextsImportant = new List<string> { entry.m_topic };
            }
        }
        else if (hadSaved)
        {
            __instance.m_randomTexts = saved[0];
            __instance.m_randomTextsImportant = saved[1];
            Saved.Remove(__instance);
        }
    }

    /// <summary>
    /// Ravens destroyed without OnDestroy reaching us leave dead entries here -
    /// we drop them when the next one appears, otherwise a dead Unity wrapper
    /// would sit here forever.
    /// </summary>
    private static void Purge()
    {
        List<Raven> dead = null;
        foreach (Raven kept in Saved.Keys)
        {
            // A destroyed raven compares equal to null through Unity's equality, but its key stays
            // in the dictionary. Dead keys are collected first and removed after the loop, because
            // removing entries while enumerating the dictionary throws.
            if (kept == null)
            {
                if (dead == null)
                {
                    dead = new List<Raven>();
                }

                dead.Add(kept);
            }
        }

        if (dead != null)
        {
            foreach (Raven d in dead)
            {
                Saved.Remove(d);
            }
        }
    }

    internal static void Forget(Raven r)
    {
        Saved.Remove(r);
    }
}

/// <summary>
/// Runs after the base Raven.Update: reports a quip raven that has landed and
/// sets the exclamation mark for our entries.
/// </summary>
[HarmonyPatch(typeof(Raven), "Update")]
internal static class RavenExclamationPatch
{
    private static void Postfix(Raven __instance)
    {
        Raven.RavenText entry = Plugin.CurrentText(__instance);
        if (entry == null || entry.m_key == null ||
            !entry.m_key.StartsWith("WeldaVex_"))
        {
            return;
        }

        // Quip entries handle their own mark. The game's exclamation is kept off for them, and
        // they are reported once the raven is spawned and no longer flying.
        bool haveOwnMark = Plugin.IsQuip(entry.m_key);
        if (haveOwnMark && Plugin.IsPending(entry) && Plugin.IsSpawned(__instance) &&
            !Plugin.IsFlying(__instance) && Plugin.Instance != null)
        {
            Plugin.Instance.QuipLanded(__instance, entry);
        }

        // Outside quips, the mark is left to the game when the Exclamation option is off.
        if (__instance.m_exclamation == null || (!haveOwnMark && !Plugin.Exclamation))
        {
            return;
        }

        bool wanted = !haveOwnMark && Plugin.IsPending(entry) && Plugin.IsSpawned(__instance);
        if (__instance.m_exclamation.activeSelf != wanted)
        {
            __instance.m_exclamation.SetActive(wanted);
        }
    }
}

/// <summary>
/// Keeps the raven from flying away while a quip or a visit holds it.
/// </summary>
[HarmonyPatch(typeof(Raven), "FlyAway")]
internal static class RavenHoldPatch
{
    private static bool Prefix(Raven __instance)
    {
        // Returning false skips the game's FlyAway for this call.
        return !Plugin.HoldsQuip(__instance) && !Plugin.HoldsVisit(__instance);
    }
}

/// <summary>
/// Drops the per-raven state when the raven is destroyed.
/// </summary>
[HarmonyPatch(typeof(Raven), "OnDestroy")]
internal static class RavenDestroyPatch
{
    private static void Prefix(Raven __instance)
    {
        RavenUpdatePatch.Forget(__instance);
        GuideLook.Forget(__instance);
    }
}

/// <summary>
/// After talking to a raven with our entry: tell the guide and remove our texts.
/// </summary>
[HarmonyPatch(typeof(Raven), "Talk")]
internal static class RavenTalkPatch
{
    private static void Postfix(Raven __instance)
    {
        Raven.RavenText entry = Plugin.CurrentText(__instance);
        if (entry == null || entry.m_key == null ||
            !entry.m_key.StartsWith("WeldaVex_"))
        {
            return;
        }

        if (Guide.IsGuide(entry.m_key))
        {
            Guide.Talked();
        }

        if (Plugin.Instance != null)
        {
            Plugin.Instance.RemoveOurTexts();
        }
    }
}

/// <summary>
/// The text input counts as visible while our window or one of our panels
/// wants it.
/// </summary>
[HarmonyPatch(typeof(TextInput), "IsVisible")]
internal static class TextInputPatch
{
    private static void Postfix(ref bool __result)
    {
        // This only ever forces true. When neither our window nor a panel wants input, the game's
        // own answer stands.
        if (Plugin.Instance != null && Plugin.Instance.WindowOpen)
        {
            __result = true;
        }

        if (DevPanel.Wants || WingPanel.Wants)
        {
            __result = true;
        }
    }
}
}

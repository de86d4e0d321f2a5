/*
 * Harmony patches that turn game actions by the local player into Diary entries, each of which
 * also marks him active because none of these types is on the passive list. The three damage
 * patches are prefixes that hand the hit to Mine.WorkHit with the work type; the rest are
 * postfixes calling Diary.Add. Postfixes on methods returning a bool log only when the game
 * reported success, and every patch checks the actor against the local player so other players'
 * actions are ignored.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// As a prefix this runs before the log takes the damage, and WorkHit receives the hit data
    /// itself.
    /// </summary>
    [HarmonyPatch(typeof(TreeLog), "Damage")]
    internal static class LogHitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Chop); } }

    /// <summary>
    /// Both rock classes are logged as the same Mine type.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "Damage")]
    internal static class Rock5HitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Mine); } }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    internal static class RockHitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Mine); } }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class BuildPatch
    {
        /// <summary>
        /// Only the local player's placements are logged; there is no result check here.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) { Diary.Add(Ev.Build, "", 0); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftPatch
    {
        /// <summary>
        /// The player argument is compared so crafting by anyone else is ignored.
        /// </summary>
        private static void Postfix(Player player)
        {
            if (player == Player.m_localPlayer) { Diary.Add(Ev.Craft, "", 0); }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UseItem")]
    internal static class CookPatch
    {
        /// <summary>
        /// A false result means the station did not take the item, so nothing is logged.
        /// </summary>
        private static void Postfix(Humanoid user, bool __result)
        {
            if (__result && Mine.Me(user)) { Diary.Add(Ev.Cook, "", 0); }
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class EatPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer) { Diary.Add(Ev.Eat, "", 0); }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class PortalPatch
    {
        private static void Postfix(Player player)
        {
            if (player == Player.m_localPlayer) { Diary.Add(Ev.Portal, "", 0); }
        }
    }

    [HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class SleepPatch
    {
        /// <summary>
        /// Only falling asleep is logged; waking up is ignored.
        /// </summary>
        private static void Postfix(Player __instance, bool sleep)
        {
            if (sleep && __instance == Player.m_localPlayer) { Diary.Add(Ev.Sleep, "", 0); }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class PickPatch
    {
        /// <summary>
        /// Only successful interactions by the player passing the Mine.Me check are logged.
        /// </summary>
        private static void Postfix(Humanoid character, bool __result)
        {
            if (__result && Mine.Me(character)) { Diary.Add(Ev.Pick, "", 0); }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class LootPatch
    {
        private static void Postfix(Humanoid character, bool __result)
        {
            if (__result && Mine.Me(character)) { Diary.Add(Ev.Loot, "", 0); }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class PetPatch
    {
        private static void Postfix(Humanoid user, bool __result)
        {
            if (__result && Mine.Me(user)) { Diary.Add(Ev.Pet, "", 0); }
        }
    }

    [HarmonyPatch(typeof(FishingFloat), "Catch")]
    internal static class FishPatch
    {
        private static void Postfix(Character owner)
        {
            // The catch counts only when the float's owner is the local player.
            if (owner != null && owner == Player.m_localPlayer) { Diary.Add(Ev.Fish, "", 0); }
        }
    }
}

/*
 * Harmony patches that watch deaths, hits and damage and pass each relevant event to Diary as an
 * Ev kind, a token string and a number. Prefixes run before the game's own method, so the last hit
 * is still readable when a death is handled. HitInfo reads Character's private m_lastHit through
 * reflection to find the attacker, and turns m_name into a token. A creature killed by the local
 * player is recorded here. One killed by another player is sent on through Plugin.SendKill with
 * that player's user id, together with the boss flag and star count.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Shared: pull the attacker out of the last hit.
    internal static class HitInfo
    {
        /// <summary>
        /// Looked up once; if the field is not found, LastHit returns null for every character.
        /// </summary>
        private static readonly FieldInfo LastHitField =
            AccessTools.Field(typeof(Character), "m_lastHit");

        internal static HitData LastHit(Character c)
        {
            return LastHitField != null ? LastHitField.GetValue(c) as HitData : null;
        }

        // Character.m_name is "$creature_greyling" or a plain name; keep it stable for phrase lookup.
        internal static string Token(Character c)
        {
            // An empty string rather than null, so callers can pass the result straight on as a
            // token.
            if (c == null || string.IsNullOrEmpty(c.m_name)) { return ""; }
            return c.m_name.StartsWith("$") ? c.m_name.Substring(1) : c.m_name;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // Every client runs this for every player; only the local player's own death is
            // recorded.
            if (__instance != Player.m_localPlayer) { return; }
            Diary.OnOwnDeath();
            HitData hit = HitInfo.LastHit(__instance);
            Character killer = hit != null ? hit.GetAttacker() : null;
            // A creature killer is recorded by its token with 1. A death by self, by another
            // player or with no attacker is recorded by the hit type's name with 0, or "Undefined"
            // when there was no last hit at all.
            if (killer != null && killer != __instance && !(killer is Player))
            {
                Diary.Add(Ev.Death, HitInfo.Token(killer), 1);
            }
            else
            {
                Diary.Add(Ev.Death, hit != null ? hit.m_hitType.ToString() : "Undefined", 0);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CreatureDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            // Players are skipped here, so only creature deaths count as kills.
            if (__instance is Player) { return; }
            HitData hit = HitInfo.LastHit(__instance);
            if (hit == null) { return; }
            Player killer = hit.GetAttacker() as Player;
            if (killer == null) { return; }

            string token = HitInfo.Token(__instance);
            int isBoss = __instance.IsBoss() ? 1 : 0;
            // A level 3 creature gives 2; a level of 0 or below is clamped to 0.
            int level = Mathf.Max(0, __instance.GetLevel() - 1);   // level 1 is plain, so this is stars

            if (killer == Player.m_localPlayer)
            {
                Diary.Killed(__instance, token);
                Diary.Add(Ev.Kill, token, isBoss);
            }
            else
            {
                // Another player's kill is passed on for that player.
                Plugin.SendKill(killer.GetZDOID().UserID, token, isBoss, level);
            }
        }
    }

    // Wounding an animal is hunting it; wounding anything else is just trouble.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class OutgoingHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player me = Player.m_localPlayer;
            // Only hits the local player deals to something other than itself.
            if (me == null || hit == null || __instance == me || hit.GetAttacker() != me) { return; }
            if (__instance is Player) { Diary.Add(Ev.Friendly, "", 0); return; }
            // Tamed animals are not counted as wounded.
            if (__instance.m_faction == Character.Faction.AnimalsVeg && !__instance.IsTamed())
            {
                Diary.WoundedAnimal(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class PlayerHurtPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            // As a postfix this runs after the damage is applied, so the health check below
            // already sees this hit; a hit that killed is skipped.
            if (__instance != Player.m_localPlayer || hit == null || __instance.IsDead()) { return; }
            if (hit.m_hitType == HitData.HitType.Fall) { Diary.Add(Ev.Fall, "", 0); }
            Character attacker = hit.GetAttacker();
            bool byCreature = attacker != null && !(attacker is Player);
            // Hurts from animals are left out, though they still count as a creature for the
            // low-health token.
            if (byCreature && attacker.m_faction != Character.Faction.AnimalsVeg)
            {
                Diary.HurtBy(attacker);
            }
            // For example 14 of 100 health gives 0.14 and triggers; the attacker's token is passed
            // only for a creature.
            if (__instance.GetHealthPercentage() < 0.15f)
            {
                Diary.OnLowHealth(byCreature ? HitInfo.Token(attacker) : "");
            }
        }
    }

    internal static class Mine
    {
        internal static bool Me(Humanoid h) { return h != null && h == Player.m_localPlayer; }

        internal static void WorkHit(HitData hit, Ev type)
        {
            // Records only work hits the local player made; the kind comes from the calling patch.
            if (hit != null && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer)
            {
                Diary.Add(type, "", 0);
            }
        }
    }

    /// <summary>
    /// Each tree hit by the local player is recorded as Ev.Chop.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "Damage")]
    internal static class TreeHitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Chop); } }
}

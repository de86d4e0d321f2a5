/*
 * Credits tree chopping to the diary: a Harmony prefix on TreeBase.Damage logs a Chop event for
 * each hit the local player makes on a tree.
 */
using HarmonyLib;

namespace WeldaVex
{
    internal static class Mine
    {
        internal static bool Me(Humanoid h)
        {
            return h != null && h == Player.m_localPlayer;
        }

        /// <summary>Рахує лише власні удари гравця.</summary>
        internal static void WorkHit(HitData hit, Ev type)
        {
            if (hit != null && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer)
                Diary.Add(type, "", 0);
        }
    }

    [HarmonyPatch(typeof(TreeBase), "Damage")]
    internal static class TreeHitPatch
    {
        static void Prefix(HitData hit)
        {
            Mine.WorkHit(hit, Ev.Chop);
        }
    }
}

/*
 * Hooks equipping and unequipping on a humanoid with Harmony patches, clearing RavenItem's worn
 * state around each call. RavenSeat.MaySit can veto an equip, and RavenSeat.TakenOff runs only
 * when an item really comes off.
 */
using HarmonyLib;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class RavenSeatEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            RavenItem.ForgetWorn();

            if (RavenSeat.MaySit(__instance, item)) return true;

            // Returning false skips the original EquipItem, so __result must be set here to report
            // the equip as failed.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class RavenSeatEquippedPatch
    {
        private static void Postfix()
        {
            RavenItem.ForgetWorn();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class RavenSeatUnequipPatch
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
        {
            // Captures the equipped flag before the original runs, so the postfix can see a real
            // change.
            __state = item != null && item.m_equipped;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __state)
        {
            RavenItem.ForgetWorn();

            // Fires only on a true→false transition, so unequipping an item that was never
            // equipped does not call TakenOff.
            if (__state && item != null && !item.m_equipped)
                RavenSeat.TakenOff(__instance, item);
        }
    }
}

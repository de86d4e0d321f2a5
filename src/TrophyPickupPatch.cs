using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// The message is shown only after Pickup actually put a trophy into the local player's inventory.
[HarmonyPatch]
internal static class TrophyPickupPatch
{
    // Iterate the method list and match by name, declaring type, return type and first parameter.
    private static MethodBase TargetMethod()
    {
        // Only methods declared on Humanoid itself are taken, so an override or a same-named
        // method inherited from a base type is never patched.
        foreach (MethodInfo m in typeof(Humanoid).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (m.Name != "Pickup" || m.DeclaringType != typeof(Humanoid) || m.ReturnType != typeof(bool)) continue;
            var ps = m.GetParameters();
            if (ps.Length >= 1 && ps[0].ParameterType == typeof(GameObject)) return m;
        }
        return null;
    }

    /// <summary>
    /// Harmony skips the whole patch when no matching Pickup exists, instead of failing on a null
    /// target.
    /// </summary>
    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    /// <summary>
    /// The trophy check runs before Pickup, because afterwards the ground object may already be
    /// gone; the result reaches Postfix through __state.
    /// </summary>
    private static void Prefix(GameObject go, out bool __state)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        __state = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
    }

    private static void Postfix(Humanoid __instance, bool __result, bool __state)
    {
        // All three must hold: a trophy, a successful pickup, and the local player, so other
        // characters picking up trophies trigger nothing.
        if (__state && __result && __instance == Player.m_localPlayer) HuginChores.OnTrophy();
    }
}

using System;
using System.Reflection;
using HarmonyLib;
using WeldaVex;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Works with the passive tree's second utility slot: remembers which ravens were
    /// worn, puts them back on for a while after loading or spawning, and lets go of
    /// a stale item held in the second slot.
    ///
    /// Without the passive tree it does nothing at all.
    /// </summary>
    internal static class PovBelt
    {
        private const string Key = "RavenWatch_worn";

        private static readonly PropertyInfo OnProp;
        private static readonly FieldInfo SecondField, UtilityField;
        private static readonly MethodInfo SetupEquipment;

        internal static bool Loading;                          // Player.Load is running
        private static float _restoreUntil;                    // until then, try once a second to put back the ravens that were worn
        private static float _next;

        static PovBelt()
        {
            UtilityField = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
            SetupEquipment = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
            Type eq = AccessTools.TypeByName("PassiveTree.Equipment");
            OnProp = eq != null ? AccessTools.Property(eq, "On") : null;
            SecondField = eq != null ? AccessTools.Field(eq, "second") : null;
        }

        private static bool Present { get { return OnProp != null; } }

        private static bool TalentOn()
        {
            // Any reflection failure counts as off.
            try { return OnProp != null && (bool)OnProp.GetValue(null, null); } catch { return false; }
        }

        /// <summary>The local player has spawned: try to put the worn ravens back for a minute.</summary>
        internal static void Spawned()
        {
            if (Present) _restoreUntil = Time.time + 60f;
        }

        internal static void Tick(Player p)
        {
            if (!Present || p == null) return;
            DropStale(p);
            bool munin;
            foreach (var it in p.GetInventory().GetAllItems())           // remembers each worn raven
                if (it.m_equipped && RavenItem.IsRaven(it, out munin))
                {
                    if (it.m_customData == null) it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                    // A marker left on the item keeps the worn state across saves, because custom
                    // data is saved with the item.
                    if (!it.m_customData.ContainsKey(Key)) it.m_customData[Key] = "1";
                }
            // _next limits retries to once a second. A _restoreUntil of 0 means no restore is
            // pending.
            if (_restoreUntil <= 0f || Time.time < _next) return;
            _next = Time.time + 1f;
            if (Time.time > _restoreUntil) { _restoreUntil = 0f; return; }
            if (!TalentOn()) return;
            {
                // put back the ravens that were worn, up to two utility items in all
                int wornUtility = 0;
                foreach (var it in p.GetInventory().GetEquippedItems())
                    if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) wornUtility++;
                foreach (var it in p.GetInventory().GetAllItems())
                {
                    if (wornUtility >= 2) break;
                    if (it.m_equipped || !RavenItem.IsRaven(it, out munin)) continue;
                    if (it.m_customData == null || !it.m_customData.ContainsKey(Key)) continue;
                    // Restoring is held only during the equip call, and finally clears it even if
                    // the equip throws.
                    RavenSeat.Restoring = true;
                    try { p.EquipItem(it, false); } finally { RavenSeat.Restoring = false; }
                    if (it.m_equipped) { wornUtility++; if (Plugin.Instance != null) Plugin.Instance.Log("Second belt: " + Plugin.RavenName(munin) + " is back on after loading."); }
                }
                // Once both slots are filled there is nothing left to restore.
                if (wornUtility >= 2) _restoreUntil = 0f;
            }
        }

        // the tree's second slot may still hold an item that is no longer in the bag,
        // or the same item as the main utility slot; clear it then
        private static void DropStale(Player p)
        {
            if (SecondField == null) return;
            try
            {
                var second = SecondField.GetValue(null) as ItemDrop.ItemData;
                if (second == null) return;
                var main = UtilityField != null ? UtilityField.GetValue(p) as ItemDrop.ItemData : null;
                // The check uses item references, so an item that was replaced in the bag counts
                // as gone.
                bool gone = !p.GetInventory().GetAllItems().Contains(second);
                if (!gone && second != main) return;
                SecondField.SetValue(null, null);
                // Only an item no longer in the bag is unmarked. One shared with the main slot
                // stays equipped there.
                if (gone) second.m_equipped = false;
                if (SetupEquipment != null) SetupEquipment.Invoke(p, null);
                // After clearing the slot, a short restore window opens unless a longer one is
                // already running.
                if (_restoreUntil <= 0f) _restoreUntil = Time.time + 10f;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Second belt: let go of a stale " + (second.m_shared != null ? second.m_shared.m_name : "item") + (gone ? " (not in the bag any more)" : " (the same as the first belt)"));
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Second belt check failed: " + e.Message); }
        }

        // the local player took a raven off: forget that he was worn
        internal static void Unequipped(Humanoid who, ItemDrop.ItemData item)
        {
            bool m;
            // Unequips during Load come from the game rebuilding equipment, not from the player.
            // They must keep the marker so the raven comes back.
            if (!Present || Loading || who != Player.m_localPlayer || item == null || !RavenItem.IsRaven(item, out m)) return;
            if (item.m_customData != null) item.m_customData.Remove(Key);
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    internal static class PovBeltLoadPatch
    {
        private static void Prefix() { PovBelt.Loading = true; }
        private static void Postfix() { PovBelt.Loading = false; }
        /// <summary>
        /// Loading is reset even when Load throws, otherwise later unequips would never clear the
        /// marker.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { PovBelt.Loading = false; return __exception; }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PovBeltSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            PovBelt.Spawned();
            RavenFx.Warm();                       // only now are the model's sockets there for the spark to sit on
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class PovBeltUnequipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item) { PovBelt.Unequipped(__instance, item); }
    }
}

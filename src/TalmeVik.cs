using System;
using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// Optional patch for the TalmeVik UI add-on. When that add-on is absent, nothing is patched and
    /// nothing is logged.
    /// </summary>
    internal static class TalmeVik
    {
        private static bool _tried;

        internal static void Patch()
        {
            // Runs at most once, even when the lookup or patch fails.
            if (_tried)
            {
                return;
            }
            _tried = true;
            try
            {
                // Found by name through reflection, so there is no compile-time dependency on the
                // other add-on.
                Type tips = AccessTools.TypeByName("SeneaLUI.Inv.Tips");
                var category = tips != null
                    ? AccessTools.Method(tips, "Category", new[] { typeof(ItemDrop.ItemData) })
                    : null;
                // Type or method not found: return quietly.
                if (category == null)
                {
                    return;
                }
                new Harmony("valsarel.ravenwatch.talmevik")
                    .Patch(category, postfix: new HarmonyMethod(typeof(TalmeVik), "CategoryPostfix"));
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("TalmeVik UI: ravens are called ravens in the tooltip");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("TalmeVik UI tooltip kind failed: " + ex.Message);
                }
            }
        }

        // A raven item's kind line in the tooltip names which raven it is.
        private static void CategoryPostfix(ItemDrop.ItemData item, ref string __result)
        {
            bool memory;
            // Non-raven items keep the label the other add-on chose.
            if (RavenItem.IsRaven(item, out memory))
            {
                __result = memory ? "Ворон пам'яті" : "Ворон думки";
            }
        }
    }
}

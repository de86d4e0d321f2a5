using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;

namespace WeldaVex
{
    // Prints the mod's raven lines: title in the bird's colour, Hugin's words in cream,
    // Munin's bubble darkened behind his red words.
    [HarmonyPatch(typeof(Chat), "SetNpcText")]
    static class Style
    {
        internal const string HuginTitle = "#FFC94A";
        internal const string HuginText = "#FFE6BF";
        internal const string MuninTitle = "#C8102E";
        const float MuninShade = 0.55f;                 // how much darker Munin's bubble gets

        static readonly System.Reflection.MethodInfo FindNpcText =
            AccessTools.Method(typeof(Chat), "FindNpcText", new System.Type[] { typeof(GameObject) });

        // Does this talker have a line on screen? Answers true when that cannot be checked.
        internal static bool HasNpcText(GameObject talker)
        {
            if (FindNpcText == null || Chat.instance == null) return true;
            return FindNpcText.Invoke(Chat.instance, new object[] { talker }) != null;
        }

        /// <summary>
        /// __state carries the result to the postfix: 0 not ours, 1 Hugin, 2 Munin.
        /// </summary>
        static void Prefix(GameObject talker, ref string topic, ref string text, out int __state)
        {
            __state = 0;
            bool munin;
            if (!Ours(talker, out munin)) return;
            __state = munin ? 2 : 1;
            string col = munin ? MuninTitle : HuginTitle;   // each bird speaks in his own: gold or red
            if (!string.IsNullOrEmpty(topic)) topic = "<color=" + col + ">" + topic + "</color>";
            if (string.IsNullOrEmpty(text)) return;
            // Only the orange tag the mod itself puts before a topic is recoloured.
            text = text.Replace("<color=orange>", "<color=" + col + ">");
            if (!munin) text = "<color=" + HuginText + ">" + text + "</color>";   // Хугін speaks in cream
        }

        // Munin's bubble is darkened so that his red words stand out against it.
        static void Postfix(Chat __instance, GameObject talker, int __state)
        {
            if (__state != 2 || FindNpcText == null) return;
            try
            {
                Chat.NpcText nt = FindNpcText.Invoke(__instance, new object[] { talker }) as Chat.NpcText;
                if (nt == null || nt.m_gui == null) return;
                foreach (UnityEngine.UI.Image img in nt.m_gui.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                {
                    Color c = img.color;
                    // Example: a colour of 0.8 becomes 0.44; alpha rises by 0.10, up to 1.
                    img.color = new Color(c.r * MuninShade, c.g * MuninShade, c.b * MuninShade,
                                          Mathf.Min(1f, c.a + 0.10f));
                }
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Munin bubble style failed: " + e.Message); }
        }

        // Is this talker one of the mod's ravens, and which bird. A local raven counts while it
        // holds one of the mod's lines; a shared copy of another player's raven always counts.
        static bool Ours(GameObject talker, out bool munin)
        {
            munin = false;
            if (talker == null) return false;
            Raven r = talker.GetComponent<Raven>();
            if (r != null)
            {
                Raven.RavenText cur = Plugin.CurrentText(r);
                if (cur == null || cur.m_key == null || !cur.m_key.StartsWith("WeldaVex_")) return false;
                munin = r.m_isMunin;
                return true;
            }
            // A talker without a Raven component is ours only if it is a kept shared copy.
            return Shared.IsCopy(talker, out munin);
        }
    }
}

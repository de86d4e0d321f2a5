/*
 * Strength and Trust feed Add, which sums rises into one slot per raven and stamps when the first
 * of them came. Tick, given the player, flushes each slot once Seconds have passed since that
 * stamp: Line builds the text, the slot is emptied, and the text is shown top-left. Reset empties
 * both slots without showing anything.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The short line at the top of the screen when a raven's strength or trust
    /// rises. Rises within Seconds of the first one are gathered into one line per
    /// raven, with the raven's icon; differing reasons are marked with an ellipsis.
    /// </summary>
    internal static class GainNote
    {
        internal static float Seconds = 3f;
        internal static bool On = true;

        sealed class Pending { public float Strength, Trust; public string Why; public bool Mixed; public float Since = -1f; }

        /// <summary>
        /// Slot 1 is used when munin is true, slot 0 otherwise; Since below zero marks an empty
        /// slot.
        /// </summary>
        static readonly Pending[] Notes = { new Pending(), new Pending() };

        internal static void Strength(bool munin, float amount, string why) { Add(munin, amount, 0f, why); }
        internal static void Trust(bool munin, float amount, string why) { Add(munin, 0f, amount, why); }

        static void Add(bool munin, float strength, float trust, string why)
        {
            // A call whose amounts are both zero or below is dropped before it can start the
            // timer.
            if (!On || strength <= 0f && trust <= 0f) return;
            Pending n = Notes[munin ? 1 : 0];
            if (n.Since < 0f) n.Since = Time.time;
            n.Strength += Mathf.Max(0f, strength);
            n.Trust += Mathf.Max(0f, trust);
            // An empty reason neither sets the reason nor marks it mixed.
            if (string.IsNullOrEmpty(why)) return;
            if (n.Why == null) n.Why = why;
            else if (n.Why != why) n.Mixed = true;
        }

        internal static void Tick(Player p)
        {
            for (int i = 0; i < 2; i++)
            {
                Pending n = Notes[i];
                // Timing counts from the first rise, not the latest, so a rise 2.9 s in still
                // shows at 3 s.
                if (n.Since < 0f || Time.time - n.Since < Seconds) continue;
                // The text is built before the fields are cleared, since Line reads them.
                string t = Line(i == 1, n);
                n.Strength = n.Trust = 0f;
                n.Since = -1f;
                n.Why = null;
                n.Mixed = false;
                if (t != null && p != null) p.Message(MessageHud.MessageType.TopLeft, t, 0, RavenItem.Icon(i == 1), false);
            }
        }

        internal static void Reset()
        {
            foreach (Pending n in Notes) { n.Strength = n.Trust = 0f; n.Since = -1f; n.Why = null; n.Mixed = false; }
        }

        static string Line(bool munin, Pending n)
        {
            int s = Mathf.RoundToInt(n.Strength);
            bool trust = n.Trust >= 0.05f;
            // With strength 0.4 and trust 0.03, both parts are left out and nothing shows, though
            // the slot is still emptied.
            if (s <= 0 && !trust) return null;
            string t = Plugin.RavenName(munin);
            if (s > 0) t += " +" + s + " сили";
            if (trust)
            {
                t += (s > 0 ? "," : "") + " +" + Num(n.Trust) + " довіри";
            }
            if (n.Why != null) t += " · " + Grammar.Fix(n.Why) + (n.Mixed ? "…" : "");
            return t;
        }

        /// <summary>
        /// Values of 10 or more are rounded to whole numbers: 12.6 gives "13", while 2.5 gives
        /// "2,5".
        /// </summary>
        static string Num(float v)
        {
            // Decimal comma instead of a dot.
            return (v >= 10f ? Mathf.Round(v).ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture)).Replace('.', ',');
        }
    }
}

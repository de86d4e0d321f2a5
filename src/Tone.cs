using System;

namespace WeldaVex
{
    // A banter line may start with a "~N" marker, one digit per tier it may be shown at.
    // The line is shown only when the current tier is among those digits.
    internal static class Tone
    {
        // Splits trust levels into three tiers.
        internal static int TierOf(int level)
        {
            // Levels 6 and above give tier 3, 4 and 5 give tier 2, everything lower, including
            // negatives, gives tier 1.
            return level >= 6 ? 3 : level >= 4 ? 2 : 1;
        }

        // Settles the tone the next banter draw uses, before a line is taken. A hostile
        // relationship always uses the first tier.
        internal static void Use(bool munin)
        {
            Tier = Trust.Hostile(Trust.Worn(munin)) ? 1 : TierOf(Trust.LevelWorn(munin));
        }

        // Judges one taken line against the current tier, mutating it to its unprefixed text.
        // A tone-less line passes as it stands, and a line matching no listed tier drops.
        internal static bool Take(ref string line)
        {
            if (line == null) return false;
            string text = line.TrimStart();
            if (text.Length < 2 || text[0] != '~') return true;
            int i = 1; bool match = false;
            while (i < text.Length && char.IsDigit(text[i]))
            {
                // Matching compares one digit at a time, so "~23" allows tiers 2 and 3, and
                // duplicate digits change nothing.
                if (text[i] - '0' == Tier) match = true;
                i++;
            }
            // A "~" not followed by a digit is ordinary text and is kept whole.
            if (i == 1) return true;
            if (!match) return false;
            line = text.Substring(i).TrimStart();
            return true;
        }

        /// <summary>
        /// Stays at tier 1 until Use first runs.
        /// </summary>
        internal static int Tier = 1;
    }
}

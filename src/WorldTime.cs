using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The game's clock, not the raven's own flight time.
    /// </summary>
    internal static class WorldTime
    {
        internal const float MaxAhead = 4f * 3600f;
        internal static double Now
        {
            // Without a network instance this falls back to Unity's time, which the stored stamps
            // were not measured against.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
        }

        /// <summary>
        /// The seconds still to go of a stored stamp: 0 where there is
        /// no readable stamp or where it lies implausibly far ahead.
        /// </summary>
        internal static float Left(Dictionary<string, string> data, string key)
        {
            string raw;
            double was;
            if (data == null || !data.TryGetValue(key, out raw)
                || !double.TryParse(raw, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out was)) return 0f;
            // A stamp in the past gives a negative result; a stamp in the future has this much
            // left.
            return Sane(was - Now);
        }

        internal static float Sane(double left)
        {
            // More than four hours ahead is taken as a stamp from a different clock and counts as
            // expired.
            return left > MaxAhead ? 0f : (float)left;
        }

        /// <summary>
        /// Stores a stamp in the game's own clock, ready for the same
        /// reads.
        /// </summary>
        internal static void Set(Dictionary<string, string> data, string key, double secondsFromNow)
        {
            if (data != null)
                data[key] = (Now + secondsFromNow).ToString("R", CultureInfo.InvariantCulture);
        }
    }
}

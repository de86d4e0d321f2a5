using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Paces the ravens' own lines: reactions to events, talks with each other, fireside stories,
    /// asking for food, outing remarks. After a line has been read the next one waits Gap seconds
    /// (an event only 20), and no more than PerTenMinutes lines come in ten minutes (events may go
    /// two over). What answers the player's own doing never asks here.
    /// </summary>
    internal static class Director
    {
        /// <summary>
        /// The kind of an own line. Events are let through sooner and more often than the rest.
        /// </summary>
        internal enum Voice { Event, Hunger, News, Comment, Talk, Story }

        /// <summary>
        /// Seconds of quiet after a line has been read, set from the config.
        /// </summary>
        internal static float Gap = 90f;

        /// <summary>
        /// Own lines both ravens may say in ten minutes; a talk counts as one.
        /// </summary>
        internal static int PerTenMinutes = 4;

        // An event may follow the last line this soon after it has been read.
        private const float EventGap = 20f;
        // Events may go this many over the ten-minute count.
        private const int EventExtra = 2;
        private const float Window = 600f;

        // When the last line will have been read: the time it was said plus its seconds.
        private static float _readAt = -9999f;
        // When each line of the last ten minutes was said, oldest first.
        private static readonly List<float> Said = new List<float>();

        /// <summary>
        /// True when a line of this kind may start now. Callers drop the line or try again later.
        /// </summary>
        internal static bool May(Voice v)
        {
            bool ev = v == Voice.Event;
            // A Gap set below 20 s shortens the event's wait as well.
            float quiet = ev ? Mathf.Min(EventGap, Gap) : Gap;
            if (Time.time < _readAt + quiet) return false;
            Forget();
            return Said.Count < PerTenMinutes + (ev ? EventExtra : 0);
        }

        /// <summary>
        /// Records a line of this kind that stays on screen for the given seconds.
        /// </summary>
        internal static void Spoke(Voice v, float seconds)
        {
            // A shorter line said while a longer one is still up doesn't cut the longer one's
            // reading time.
            _readAt = Mathf.Max(_readAt, Time.time + Mathf.Max(0f, seconds));
            Said.Add(Time.time);
            Forget();
        }

        // Drops the lines said more than ten minutes ago.
        private static void Forget()
        {
            float cutoff = Time.time - Window;
            int drop = 0;
            while (drop < Said.Count && Said[drop] < cutoff) drop++;
            if (drop > 0) Said.RemoveRange(0, drop);
        }
    }
}

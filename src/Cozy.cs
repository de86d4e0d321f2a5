using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The fireside chatter: while the player sits or rests by a fire with both ravens on the
    /// shoulders, the two now and then fall to talking over old times and the fire. Any line
    /// spoken nearby quiets it for as long as that line stays on screen.
    /// </summary>
    internal static class Cozy
    {
        private static readonly int CampFire = "CampFire".GetStableHashCode();
        private static readonly int Resting = "Resting".GetStableHashCode();

        // The first talk comes this long after sitting down, the next ones this far apart; the
        // Director has the last word.
        private const float FirstMin = 20f, FirstMax = 45f;
        private const float NextMin = 150f, NextMax = 300f;

        private static float _quietUntil;
        // When the next talk may come; below zero while the player is not by a fire.
        private static float _nextAt = -1f;

        /// <summary>
        /// No fireside talk starts for this many seconds.
        /// </summary>
        internal static void Quiet(float seconds)
        {
            _quietUntil = Mathf.Max(_quietUntil, Time.time + seconds);
        }

        /// <summary>
        /// Twice a second.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null || p.IsDead() || !ByFire(p))
            {
                _nextAt = -1f;
                return;
            }
            if (_nextAt < 0f)
            {
                _nextAt = Time.time + Random.Range(FirstMin, FirstMax);
                return;
            }
            if (Time.time < _nextAt || Time.time < _quietUntil) return;
            if (!Shoulder.Present(p, false) || !Shoulder.Present(p, true) || TalkBubble.Playing(p)) return;
            // Held, not dropped: tried again shortly.
            if (!Director.May(Director.Voice.Story))
            {
                _nextAt = Time.time + Random.Range(30f, 60f);
                return;
            }
            _nextAt = Time.time + Random.Range(NextMin, NextMax);
            RavenTalk.Talk(p, "rest", Director.Voice.Story);
        }

        // Warmed by a fire, and sitting or resting beside it.
        private static bool ByFire(Player p)
        {
            SEMan se = p.GetSEMan();
            return se != null && se.HaveStatusEffect(CampFire) && (p.IsSitting() || se.HaveStatusEffect(Resting));
        }
    }
}

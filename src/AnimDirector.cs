using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One arbiter per raven model for who drives it: the pin's landings, hovers, outings and
    /// orders, the dome, the strike, the fly-off. An act takes the bird from a lesser one (the
    /// order of RavenAct) and the one that held it yields. It also spaces the small idle gestures
    /// of a bird left to itself on the shoulder, and now and then sends the ravens on an outing.
    /// </summary>
    internal static class AnimDirector
    {
        internal static bool LogOn = false;

        /// <summary>The outings look: once in a random while between these many minutes…</summary>
        internal static float OutingMinMinutes = 20f, OutingMaxMinutes = 30f;
        /// <summary>…then an outing begins with this chance.</summary>
        internal static float OutingChance = 0.5f;

        private struct Hold
        {
            internal RavenAct Act;
            internal object User;
        }

        private static readonly Dictionary<GameObject, Hold> Holds = new Dictionary<GameObject, Hold>();
        private static readonly List<GameObject> Gone = new List<GameObject>();

        // A free bird can be taken by anyone; a held one by its own user with any act, or by
        // another with an act at least as high.
        private static bool May(Hold h, RavenAct act, object user)
        {
            return h.User == null || ReferenceEquals(h.User, user) || act >= h.Act;
        }

        /// <summary>
        /// Claims the bird for <paramref name="act"/>. False when another user holds it with a
        /// higher act. The one that held it yields, and an outing it cuts short is called off.
        /// </summary>
        internal static bool Take(GameObject bird, RavenAct act, object user, string why)
        {
            Holds.TryGetValue(bird, out Hold was);
            if (!May(was, act, user)) return false;
            Holds[bird] = new Hold { Act = act, User = user };
            // Set before the yield, so a release from the old user does not free the bird again.
            if (was.User != null && !ReferenceEquals(was.User, user) && was.User is IRavenUser old) old.Yield();
            if (was.Act == RavenAct.Outing && act > RavenAct.Outing) Outing.Interrupted(bird);
            if (was.Act == RavenAct.Command && act > RavenAct.Command) Orders.Interrupted(bird, act);
            if (LogOn && Plugin.Instance != null)
                Plugin.Instance.Log("Raven anim: " + bird.name + " " + act + " (" + why + "), was " + was.Act);
            return true;
        }

        /// <summary>Frees the bird, if this user still holds it.</summary>
        internal static void Release(GameObject bird, object user)
        {
            if (!Holds.TryGetValue(bird, out Hold h) || !ReferenceEquals(h.User, user)) return;
            Holds.Remove(bird);
            if (LogOn && Plugin.Instance != null)
                Plugin.Instance.Log("Raven anim: " + bird.name + " " + h.Act + " done");
        }

        /// <summary>Whether Take would succeed for some other user, without taking.</summary>
        internal static bool CanTake(GameObject bird, RavenAct act)
        {
            Holds.TryGetValue(bird, out Hold h);
            return May(h, act, null);
        }

        /// <summary>What holds the bird: None while it is left to itself.</summary>
        internal static RavenAct Of(GameObject bird)
        {
            return Holds.TryGetValue(bird, out Hold h) ? h.Act : RavenAct.None;
        }

        // --- Idle gestures ------------------------------------------------

        /// <summary>The bird's own small gestures; the order is ShoulderLife's IdleLast slots.</summary>
        internal enum Idle { Shake, Step, Preen }

        // The least time between two gestures of one kind, in seconds.
        private static readonly float[] KindGap = { 12f, 3f, 20f };
        // Quiet after any gesture of the bird, and between a gesture of one raven and one of the
        // other, so the two never move in step.
        private const float AfterGap = 1f, PairGap = 1.5f;

        /// <summary>True while an act holds the bird or a gesture of its own is playing.</summary>
        internal static bool Busy(ShoulderLife life)
        {
            return Of(life.gameObject) != RavenAct.None || Time.time < life.IdleBusyUntil;
        }

        internal static bool MayIdle(ShoulderLife life, Idle kind)
        {
            float now = Time.time;
            if (Busy(life) || now < life.IdleBusyUntil + AfterGap) return false;
            if (now - life.IdleLast((int)kind) < KindGap[(int)kind]) return false;
            ShoulderLife other = Shoulder.LifeOf(life.Player, !life.Munin);
            return other == null || now - other.IdleLastAt >= PairGap;
        }

        /// <summary>Notes a gesture that starts now and lasts <paramref name="seconds"/>.</summary>
        internal static void DidIdle(ShoulderLife life, Idle kind, float seconds)
        {
            life.IdleBusyUntil = Time.time + seconds;
            life.IdleMark((int)kind);
            life.IdleLastAt = Time.time;
            life.IdleLastKind = kind.ToString();
        }

        // --- Outings ------------------------------------------------------

        private static float _lookAt;
        private static float _sentAt = float.NaN;

        private static float Gap()
        {
            return Random.Range(OutingMinMinutes, OutingMaxMinutes) * 60f;
        }

        /// <summary>
        /// Twice a second from Shoulder.Tick. Once in a random while after the last sending (an
        /// order's too), looks whether the ravens may stretch their wings; then a coin toss decides.
        /// With both ravens ready, half the time both go, circling opposite ways.
        /// </summary>
        internal static void Schedule()
        {
            // Birds destroyed while held are forgotten.
            Gone.Clear();
            foreach (GameObject bird in Holds.Keys) if (bird == null) Gone.Add(bird);
            foreach (GameObject bird in Gone) Holds.Remove(bird);

            Player p = Player.m_localPlayer;
            if (!Outing.On || p == null) return;
            // A new sending draws a new wait from its own time.
            if (Outing.LastAt != _sentAt) { _sentAt = Outing.LastAt; _lookAt = _sentAt + Gap(); }
            if (Time.time < _lookAt) return;
            _lookAt = Time.time + Gap();
            if (!Outing.CanGo(p) || Random.value >= OutingChance) return;
            bool hugin = Outing.ReadyRaven(p, false), munin = Outing.ReadyRaven(p, true);
            if (!hugin && !munin) return;
            if (hugin && munin && Random.value < 0.5f) { Outing.StartBoth(p); return; }
            bool who = hugin && munin ? Random.value < 0.5f : munin;
            // Wide circles over a sailing ship; otherwise along behind, or circling either way.
            int mode = Senses.Sailing ? (Random.value < 0.5f ? Outing.WideRight : Outing.WideLeft)
                : Random.value < 0.5f ? Outing.Follow
                : Random.value < 0.5f ? Outing.CircleRight : Outing.CircleLeft;
            Outing.Start(p, who, mode);
        }
    }
}

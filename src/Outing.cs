using UnityEngine;

namespace WeldaVex
{
    // While a raven is out and the player sets out on a journey, it flies on
    // ahead, circles or scouts, and is called back early when the player is
    // in trouble.
    internal static class Outing
    {
        internal static bool On = true;

        // The flight's shape.
        internal const int None = 0;
        internal const int Follow = 1;
        internal const int CircleRight = 2;
        internal const int CircleLeft = 3;
        internal const int WideRight = 4;
        internal const int WideLeft = 5;
        internal const int Scout = 6;

        // One key per raven, stored on the player's ZDO.
        internal const string KeyH = "RavenWatch_OutH";
        internal const string KeyM = "RavenWatch_OutM";

        internal static bool IsWide(int m) { return m == WideRight || m == WideLeft; }
        internal static bool Clockwise(int m) { return m == CircleRight || m == WideRight; }

        internal static float FollowMin = 20f, FollowMax = 60f;

        internal static float CircleMin = 20f, CircleMax = 60f;

        internal static float RoadMin = 30f, RoadMax = 120f;
        internal static float SailMin = 60f, SailMax = 180f;

        // How long a scouting flight lasts.
        internal static float ScoutSeconds = 4.5f;

        // How far ahead a scouting flight looks for an enemy.
        internal static float ScoutRange = 40f;

        private static readonly float[] Until = new float[2];

        private static readonly int[] Mode = new int[2];

        /// <summary>
        /// Time of the last sending; begins far in the past so the first sending is never held back
        /// by a recent one.
        /// </summary>
        internal static float LastAt = -1000f;

        internal static int Of(Player p, bool munin)
        {
            var z = NetFlag.Zdo(p, false);
            // With no ZDO, a raven counts as not out.
            return z == null ? None : z.GetInt(munin ? KeyM : KeyH, None);
        }

        private static void Set(Player p, bool munin, int mode)
        {
            var z = NetFlag.Zdo(p, true);
            string key = munin ? KeyM : KeyH;
            // The ZDO is written only when the value changes, which avoids needless network
            // updates.
            if (z != null && z.GetInt(key, None) != mode) z.Set(key, mode);
            // Mode keeps the local copy so Tick can still see a finished flight's shape after the
            // ZDO is cleared to None.
            Mode[munin ? 1 : 0] = mode;
        }

        internal static bool Indoors()
        {
            return Senses.Underground || Senses.Indoors;
        }

        // Ends each outing when its time is up, or cuts it short when the
        // player is dead, indoors, hurt, low on health, moved far at once,
        // swimming, sleeping or in a fight.
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Nothing to do when neither raven is out.
            if (p == null || Of(p, false) == None && Of(p, true) == None) return;

            string why = null;
            if (p.IsDead()) why = "you died";
            else if (Indoors()) why = "you went in";
            else if (Time.time - Senses.HurtAt < 0.6f) why = "you were hurt";
            else if (Senses.Health01 < 0.4f) why = "your health is low";
            else if (Senses.Jumped) why = "you went far at once";
            else if (Senses.Swimming) why = "you swim";
            else if (Senses.Sleeping) why = "you sleep";
            else if (Senses.FoeNear || Senses.Attacking) why = "a fight";

            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                if (Of(p, munin) == None) continue;
                // With no reason to recall, a raven stays out until its time is up.
                if (why == null && Time.time < Until[i]) continue;
                int was = Mode[i];
                Set(p, munin, None);
                // A scouting flight that ran its full time reports back; one
                // cut short does not.
                if (why != null)
                {
                    if (AnimDirector.LogOn && Plugin.Instance != null)
                        Plugin.Instance.Log("Raven anim: " + (munin ? "Munin" : "Hugin") +
                            " called back early: " + why);
                }
                else if (was == Scout) Report(p, munin);
            }
        }

        // Eligibility for a going, as distinct from when it should start
        internal static bool CanGo(Player p)
        {
            // Sending needs health of at least 50%, while recall comes below 40%, so a bird is not
            // sent off and pulled back straight away.
            return p != null && !p.IsDead() && !Indoors() && !Senses.Fight &&
                   !Shoulder.Hovering(p) && !Senses.Swimming && !Senses.Sleeping &&
                   Senses.Health01 >= 0.5f;
        }

        // One bird's own eligibility: on the shoulder, pinned, idle, awake
        // and not already out.
        internal static bool ReadyRaven(Player p, bool munin)
        {
            var o = Shoulder.ModelOf(p, munin);
            if (o == null || Of(p, munin) != Outing.None) return false;
            // Hugin is away, so there is nothing to send until he is back.
            if (!munin && Shoulder.HuginAway) return false;
            ShoulderPin pin = o.GetComponent<ShoulderPin>();
            var life = o.GetComponent<ShoulderLife>();
            return pin != null && pin.enabled && AnimDirector.Of(o) == RavenAct.None &&
                   life != null && life.Level > 0 && !life.Sleepy;
        }

        private static float Length(int mode)
        {
            if (mode == Scout) return ScoutSeconds;
            // The duration is drawn in seconds; sailing wins over travelling, which wins over the
            // shape's own range.
            return Senses.Sailing ? Random.Range(SailMin, SailMax)
                   : Senses.Traveling ? Random.Range(RoadMin, RoadMax)
                   : mode == Follow ? Random.Range(FollowMin, FollowMax)
                   : Random.Range(CircleMin, CircleMax);
        }

        // Sends one raven out in the given shape; scouting stays silent
        // until its report.
        internal static bool Start(Player p, bool munin, int mode)
        {
            if (p == null || Shoulder.ModelOf(p, munin) == null || Indoors())
                return false;
            LastAt = Time.time;
            Set(p, munin, mode);
            Until[munin ? 1 : 0] = Time.time + Length(mode);
            if (mode != Scout)
                Say(munin, mode == Follow ? "out_follow"
                          : IsWide(mode) ? "out_sail" : "out_circle");
            return true;
        }

        // Both ravens circle in opposite directions, wide when sailing, and
        // come back a little apart.
        internal static bool StartBoth(Player p)
        {
            if (p == null || Shoulder.ModelOf(p, false) == null ||
                Shoulder.ModelOf(p, true) == null || Indoors())
                return false;
            LastAt = Time.time;
            bool first = Random.value < 0.5f;
            bool wide = Senses.Sailing;
            // Both birds share one drawn duration; Munin comes back 0.5 to 2.5 s after Hugin.
            float length = Length(CircleRight);
            Set(p, false, first ? (wide ? WideRight : CircleRight) : (wide ? WideLeft : CircleLeft));
            Set(p, true, first ? (wide ? WideLeft : CircleLeft) : (wide ? WideRight : CircleRight));
            Until[0] = Time.time + length;
            Until[1] = Time.time + length + Random.Range(0.5f, 2.5f);
            Say(Random.value < 0.5f, "out_both");
            return true;
        }

        // --- Scouting ----------------------------------------------------

        private static void Report(Player p, bool munin)
        {
            var target = Senses.Ahead(p, ScoutRange);
            // Extra is cleared before and after, so the target name is never carried into another
            // line.
            Composer.Extra.Clear();
            if (target != null)
                Composer.Extra["target"] = Localization.instance != null
                    ? Localization.instance.Localize(target.m_name) : target.m_name;
            Say(munin, target != null ? "out_scout_enemy" : "out_scout_clear", news: true);
            Composer.Extra.Clear();
        }

        private static void Say(bool munin, string tag)
        {
            Say(munin, tag, false);
        }

        // A scouting report goes through the News lane, everything else as
        // a comment.
        private static void Say(bool munin, string tag, bool news)
        {
            Director.Voice kind = news ? Director.Voice.News : Director.Voice.Comment;
            // When the lane is busy the line is dropped and not queued.
            if (!Director.May(kind)) return;
            RavenSkills.StrikeSay(munin, tag);
            Director.Spoke(kind, 4f);
        }

        internal static void Recall(Player p)
        {
            if (p == null) return;
            Set(p, false, None);
            Set(p, true, None);
        }
        internal static void Interrupted(GameObject model)
        {
            var pin = model != null ? model.GetComponent<ShoulderPin>() : null;
            if (pin == null || !ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
            Set(pin.Player, pin.Munin, None);
            // A zero end time means a later Start sets its own fresh time.
            Until[pin.Munin ? 1 : 0] = 0f;
        }
    }
}

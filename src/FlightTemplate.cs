using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// What one flight template is made of. Bundled templates and a user's
    /// own hold the same data, so any of them can be copied and edited.
    /// </summary>
    internal sealed class FlightTemplate
    {
        public string Name = "Новий шаблон";
        internal const int PoseBones = 7;

        /// <summary>True for a bundled template.</summary>
        public bool Builtin;

        /// <summary>
        /// 0 = any, 1 = hugin only, 2 = munin only.
        /// </summary>
        public int Only;

        // Which behaviours may be chosen from this template.
        public readonly bool[] Allowed = new bool[9];

        /// <summary>Relative weight when several templates may be drawn.</summary>
        public float Weight = 1f;

        public bool UseMotion = true;
        public bool UsePose = true;

        public float Speed = 1f;
        public float Turn = 1f;
        public float Bank = 1f;
        public float Glide = 1f;
        public float Beat = 1f;
        public float Wave;

        /// <summary>Pose clock rate, per second.</summary>
        public float WaveHz = 0.5f;

        /// <summary>
        /// Ten key poses for each tracked bone, looped by <see cref="At"/>.
        /// </summary>
        public readonly Vector3[,] Pose = new Vector3[10, PoseBones];

        internal bool For(bool munin)
        {
            // Only is 0 for any bird, 1 for hugin only and 2 for munin only. Any other value
            // matches no bird.
            if (Only == 0) return true;
            if (Only == 1 && !munin) return true;
            if (Only == 2) return munin;
            return false;
        }

        internal Vector3 At(float x, int bone)
        {
            // Wraps x into [0,10), so the tenth key pose blends back into the first to form a
            // closed loop.
            x = Mathf.Repeat(x, 10f);
            int i = Mathf.Clamp((int)x, 0, 9);
            int j = (i + 1) % 10;
            float f = Mathf.Clamp01(x - i);
            // Smoothstep eases the blend, so motion slows at each key pose instead of changing
            // direction sharply.
            f = f * f * (3f - 2f * f);
            return Vector3.Lerp(Pose[i, bone], Pose[j, bone], f);
        }

        /// <summary>
        /// An independent copy under a new name, never marked as bundled.
        /// </summary>
        internal FlightTemplate Copy(string name)
        {
            // Going through the text form gives a deep copy, so the arrays are not shared with the
            // source. The copy also has exactly the fields that ToText writes.
            FlightTemplate t = FlightTemplates.FromText(FlightTemplates.ToText(this));
            t.Name = name;
            t.Builtin = false;
            return t;
        }
    }
}

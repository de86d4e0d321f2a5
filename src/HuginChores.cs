using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The small deeds that charge the ravens, paid through Power as they happen. Munin's come in
    /// battle: a parry (+2), a mead (+2), a trophy picked up (+1) and the wounds enemies deal.
    /// Hugin's come in peace: a night's sleep in a bed, and rest by a fire, which comes quicker
    /// the more comfort there is around.
    /// </summary>
    internal static class HuginChores
    {
        internal static float ParryGain = 2f;
        internal static float MeadGain = 2f;
        internal static float TrophyGain = 1f;
        // Damage taken from creatures for one point of Munin's strength.
        internal static float HurtPerPoint = 20f;
        internal static float SleepGain = 10f;
        // Each comfort level above the first makes the rest by a fire this share quicker, up to
        // twice as quick.
        private const float ComfortStep = 0.1f;
        private const float MaxQuicker = 2f;

        private static float _hurt;
        private static bool _asleep;

        internal static void OnParry()
        {
            Power.Earn(true, ParryGain, "парирування", true);
        }

        internal static void OnMead()
        {
            Power.Earn(true, MeadGain, "медовуха", true);
        }

        internal static void OnTrophy()
        {
            Power.Earn(true, TrophyGain, "трофей", true);
        }

        /// <summary>
        /// A wound from a creature: the damage adds up, and each whole HurtPerPoint of it pays
        /// Munin a point; the rest waits for the next wound.
        /// </summary>
        internal static void OnHurt(float damage)
        {
            if (damage <= 0f || HurtPerPoint <= 0f) return;
            _hurt += damage;
            float points = Mathf.Floor(_hurt / HurtPerPoint);
            if (points < 1f) return;
            _hurt -= points * HurtPerPoint;
            Power.Earn(true, points, "рани", true);
        }

        /// <summary>
        /// Power's upkeep with Hugin worn: a sleep in a bed pays him once, on waking. Like the rest
        /// by a fire, it is not a deed.
        /// </summary>
        internal static void Tick(Player p)
        {
            bool asleep = p.InBed() && p.IsSleeping();
            if (_asleep && !asleep && !p.IsDead()) Power.Earn(false, SleepGain, "сон у ліжку", false);
            _asleep = asleep;
        }

        /// <summary>
        /// The wait between two rests by a fire: baseSeconds, shortened by the comfort where the
        /// player is, e.g. comfort 6 gives 20 / 1.5 ≈ 13 s.
        /// </summary>
        internal static float RestSeconds(Player p, float baseSeconds)
        {
            int comfort = SE_Rested.CalculateComfortLevel(p.InShelter(), p.transform.position);
            return baseSeconds / Mathf.Min(MaxQuicker, 1f + ComfortStep * Mathf.Max(0, comfort - 1));
        }

        internal static void Reset()
        {
            _hurt = 0f;
            _asleep = false;
        }
    }
}

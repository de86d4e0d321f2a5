using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Munin's healing — the spell "heal": like a mead, health rises to full over Seconds and not a
    /// drop over; a wound taken meanwhile is healed too, so it always ends at full health. It has
    /// no mead category, so it shares no cooldown with the meads.
    /// </summary>
    internal static class RavenHeal
    {
        internal static readonly int Hash = "RavenWatch_Heal".GetStableHashCode();
        internal const string EffectName = "RavenWatch_Heal";
        private static Effect _template;

        internal static float Seconds = 10f;

        internal static void Start(Player p)
        {
            Effect eff = RavenFx.Template(ref _template, EffectName);
            eff.m_name = "Зцілення Муніна";
            eff.m_tooltip = "Здоров'я відновлюється до повного за " + Mathf.RoundToInt(Seconds) + " с, і ні краплі понад";
            eff.m_icon = AbilityIcons.ForEffect("heal", true);
            // At least one second, so a zero setting still heals, within a second.
            eff.m_ttl = Mathf.Max(1f, Seconds);
            p.GetSEMan().AddStatusEffect(eff, true, 0, 0f, 0);
        }

        /// <summary>
        /// Each frame closes the gap to full health by this frame's share of the time that was
        /// left, so health rises evenly and the last frame tops it up whatever came between.
        /// </summary>
        internal class Effect : SE_Stats
        {
            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                if (m_character == null || m_character.IsDead()) return;
                float missing = m_character.GetMaxHealth() - m_character.GetHealth();
                if (missing <= 0f) return;
                // The time left before this frame; none left means the rest comes now.
                float left = m_ttl - m_time + dt;
                float share = left <= dt ? 1f : dt / left;
                m_character.Heal(missing * share, false);
            }
        }
    }
}

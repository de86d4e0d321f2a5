/*
 * Handles Munin's blood fury. Check gives the local player a temporary damage status effect when
 * health falls below a share of its maximum. It pays power, starts a cooldown stored in the
 * player's custom data, applies the effect through Start, and sends the visual burst to nearby
 * clients through the registered RPC. Register must run so Spawn handles that RPC, and Test fires
 * the same effect without any conditions or cost.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Ability of the worn raven: when health drops below the threshold, it
    // spends power and grants a short damage boost, then goes on cooldown.
    internal static class BloodFury
    {
        internal const string EffectName = "RavenWatch_BloodFury";
        internal const string RpcFx = "RavenWatch_BloodFuryFx"; // ефект для всіх поруч
        internal static readonly int Hash = EffectName.GetStableHashCode();
        private const string Key = "RavenWatch_bloodFury";

        internal static bool Enabled = true;
        internal static float Cost = 50f, CooldownMinutes = 30f, CooldownMinutesTop = 10f;
        internal static float Seconds = 15f, Threshold = 0.3f;
        internal static float DamagePercent = 30f, SpeedPercent = 20f;
        private static SE_Stats _template;
        private static bool _busy;

        private static float Left(Player p)
        { return p != null ? WorldTime.Left(p.m_customData, Key) : 0f; }
        /// <summary>
        /// Cooldown goes from CooldownMinutes to CooldownMinutesTop as trust rises above
        /// StrongUnlock, then is converted to seconds.
        /// </summary>
        internal static float Cooldown() { return Trust.RoundTime(Trust.LerpFrom(true, RavenAbilities.StrongUnlock, CooldownMinutes, CooldownMinutesTop) * 60f); }
        /// <summary>
        /// Adds 0.5 and floors, which rounds the scaled duration to whole seconds.
        /// </summary>
        internal static float Duration() { return Mathf.Floor(Seconds * Trust.Mul(true, 0.05f) + 0.5f); }
        internal static void ResetCooldown() { Player p = Player.m_localPlayer; if (p != null) p.m_customData.Remove(Key); }
        internal static string ReadyText() { return RavenAbilities.ReadyMark(Left(Player.m_localPlayer), "готовий"); }
        internal static string Status() { return "−" + Mathf.RoundToInt(Cost) + " сили (є " + Power.Current(true) + ") · " + ReadyText(); }

        internal static bool On(Character c) { return c != null && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash); }

        internal static void Check(Character c)
        {
            if (!Enabled || _busy || c == null || c != Player.m_localPlayer || c.IsDead()) return;
            float hp = c.GetHealth();
            // With Threshold 0.3 and 200 max health, it triggers only below 60 health, and not
            // again while the effect is active.
            if (hp <= 0f || hp >= c.GetMaxHealth() * Threshold || On(c)) return;
            Player p = (Player)c;
            RavenItem.Worn(p, out _, out ItemDrop.ItemData worn);
            if (worn == null || Trust.Away(worn) || Trust.SettledLevel(worn) < RavenAbilities.StrongUnlock || Left(p) > 0f
                || !Shoulder.Arrived(p, true)) return;
            // Blocks a nested Check while this one spends power and applies the effect.
            _busy = true;
            try
            {
                try
                {
                    // If the power can't be spent, nothing is set and the cooldown doesn't start.
                    if (!Power.Spend(p, true, Cost)) return;
                    // The cooldown is never shorter than 10 seconds, so a near-zero setting can't
                    // retrigger it at once.
                    WorldTime.Set(p.m_customData, Key, Mathf.Max(10f, Cooldown()));
                    Fire(p, false);
                }
                catch (System.Exception ex)
                {
                    if (Plugin.Instance != null) Plugin.Instance.Log("Blood fury failed: " + ex.Message);
                }
            }
            finally { _busy = false; }
        }

        private static void Fire(Player p, bool test)
        {
            Start(p);
            RavenFx.Broadcast(RpcFx, p, Spawn); // ефект на всіх, хто бачить
            // A test always speaks; a real trigger speaks only when passive speech is allowed. The
            // fixed line is used when no tagged phrase is made.
            if (test || RavenSkills.PassiveSpeaks())
            {
                string spoken = Plugin.Instance != null
                    ? Plugin.Instance.ComposeTagged(p, true, "bloodfury") : null;
                RavenSkills.SayFromShoulder(p, true, string.IsNullOrEmpty(spoken)
                    ? "КРОВ! ТЕПЕР ВОНИ ЗДОХНУТЬ!" : spoken);
            }
            RavenMsg.Center(p, "Кривава лють Муніна!\nРви їх " + RavenAbilities.Span(Duration()) + "!", 1);
        }

        internal static void Test(Player p)
        {
            if (p != null && !p.IsDead()) Fire(p, true);
        }

        private static void Start(Player p)
        {
            // The template is built once and cached in _template; its fields are refreshed on
            // every start, so changed settings take effect.
            var e = RavenFx.Template(ref _template, EffectName);
            e.m_name = "Кривава лють";
            e.m_tooltip = "+" + Mathf.RoundToInt(DamagePercent) + "% шкоди, +" + Mathf.RoundToInt(SpeedPercent) + "% до швидкості атаки";
            e.m_icon = AbilityIcons.ForEffect("bloodfury", true);
            e.m_ttl = Mathf.Max(1f, Duration());
            e.m_modifyAttackSkill = Skills.SkillType.All; // шкода для всіх навичок
            // DamagePercent 30 gives a modifier of 1.3, applied to all attack skills; negative
            // percents count as 0.
            e.m_damageModifier = 1f + Mathf.Max(0f, DamagePercent) / 100f;
            p.GetSEMan().AddStatusEffect(e, true);
        }

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
        }

        private static void Spawn(Player p)
        {
            try
            {
                // Errors in the visuals are logged and ignored, so a failed effect never breaks
                // the RPC handler.
                Vector3 at = p.transform.position + Vector3.up * 1.2f;
                LastChance.Flash(p, at, new Color(1f, 0.15f, 0.1f));
                LastChance.Ring(at, new Color(0.75f, 0.05f, 0.05f, 1f),
                    new Color(0.3f, 0.02f, 0.02f, 1f));
                ScreamFx.Caw(p, 0.6f, 1f);
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Blood fury effect failed: " + ex.Message);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The ravens' weak passives. When you are hurt, hits land harder; while you RUN (not walk),
    // stamina recovers faster. Each spends the raven's power and only while enough is there,
    // and each locks for its cooldown once it fires.
    internal static class WeakPassive
    {
        /// <summary>
        /// Raven power spent by either passive; it must be on hand before the passive fires.
        /// </summary>
        internal static float Cost = 10f;
        internal static float CooldownMinutes = 30f;
        /// <summary>
        /// Base buff length in seconds before Trust scales it.
        /// </summary>
        internal static float Seconds = 300f;
        internal static float AngerPercent = 10f;
        internal static float StepPercent = 10f;

        internal static bool Enabled = true;

        internal const string AngerName = "RavenWatch_Anger";
        internal const string StepName = "RavenWatch_LightStep";

        // Cooldown timestamps kept in the player's custom data.
        private const string AngerKey = "RavenWatch_angerAt";
        private const string StepKey = "RavenWatch_stepAt";

        // Cached status effect templates, refilled on each cast.
        private static SE_Stats _anger;
        private static SE_Stats _step;

        // Running is checked every two seconds.
        private static float _nextStepCheck;

        /// <summary>
        /// A missing player reads as no cooldown left.
        /// </summary>
        private static float Left(Player p, string key)
        {
            return p == null ? 0f : WorldTime.Left(p.m_customData, key);
        }

        /// <summary>
        /// Minutes to seconds: the default 30 gives 1800.
        /// </summary>
        internal static float Cooldown() { return CooldownMinutes * 60f; }

        internal static string ReadyText(bool munin)
        {
            return RavenAbilities.ReadyMark(Left(Player.m_localPlayer, munin ? AngerKey : StepKey), "готовий");
        }

        internal static string Status(bool munin)
        {
            return "−" + Mathf.RoundToInt(Cost) + " сили (є " + Power.Current(munin) + ") · " + ReadyText(munin);
        }

        /// <summary>
        /// Clears both cooldowns at once so both passives are ready again.
        /// </summary>
        internal static void ResetCooldown()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            p.m_customData.Remove(AngerKey);
            p.m_customData.Remove(StepKey);
        }

        private static bool Ready(Player p, bool munin, string key)
        {
            // Only the local, living player with the passives enabled can trigger them.
            if (!Enabled || p == null || p != Player.m_localPlayer || p.IsDead()) { return false; }
            ItemDrop.ItemData shoulder = Trust.Worn(munin);
            if (shoulder == null || Trust.Level(shoulder) < RavenAbilities.WeakUnlock) { return false; }
            if (Trust.Away(shoulder)) { return false; }
            if (Left(p, key) > 0f) { return false; }
            return Power.Current(munin) >= Cost;
        }

        private static void Begin(Player p, bool munin, string key, string tag, string fallback)
        {
            // If the power cannot be spent, nothing is set: no cooldown starts and the caller
            // still applies the effect.
            if (!Power.Spend(p, munin, Cost)) { return; }
            // The cooldown never drops below ten seconds, however much Trust shortens it; e.g. 30
            // minutes gives 1800 s before that.
            WorldTime.Set(p.m_customData, key, Mathf.Max(10f, Trust.Sooner(munin, Cooldown())));
            Say(p, munin, tag, fallback);
        }

        // The raven's own line for the passive, or the built-in one when none is composed.
        private static void Say(Player p, bool munin, string tag, string fallback)
        {
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, tag) : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? fallback : line);
        }

        // Anger: the next hits hurt more. Entered after the damage that earned it is settled.
        internal static void Hurt(Character c, float before)
        {
            Player p = c as Player;
            // Only a real drop in health counts; healing or an unchanged value does nothing.
            if (p == null || c.GetHealth() >= before) { return; }
            if (!Ready(p, true, AngerKey)) { return; }

            Begin(p, true, AngerKey, "anger", AngerLine);
            Anger(p);
        }

        private const string AngerLine = "Ах ти ж падло! Тепер я злий. Бий їх!";
        private const string StepLine = "Дихай рівно, я підкажу ритм. Ноги втомлюватимуться менше.";

        /// <summary>
        /// The dev panel's button: Munin's anger as it comes in the game (line, effect, message),
        /// with no hit needed, no power spent and the real cooldown left as it is.
        /// </summary>
        internal static void TestAnger(Player p)
        {
            if (p == null || p.IsDead()) { return; }
            Say(p, true, "anger", AngerLine);
            Anger(p);
        }

        /// <summary>
        /// The dev panel's button: Hugin's light step as it comes in the game, with no running
        /// needed, no power spent and the real cooldown left as it is.
        /// </summary>
        internal static void TestStep(Player p)
        {
            if (p == null || p.IsDead()) { return; }
            Say(p, false, "lightstep", StepLine);
            Step(p);
        }

        // The anger buff itself and its message.
        private static void Anger(Player p)
        {
            SE_Stats se = RavenFx.Template(ref _anger, AngerName);
            // With the default 10%, the result depends on what Trust.Mul returns for Munin with
            // step 0.05.
            float pct = AngerPercent * Trust.Mul(true, 0.05f);
            se.m_name = "Злість Муніна";
            se.m_tooltip = "+" + Mathf.RoundToInt(pct) + "% шкоди";
            se.m_icon = AbilityIcons.ForEffect("anger", true);
            // The buff always lasts at least one second.
            se.m_ttl = Mathf.Max(1f, Seconds * Trust.Mul(true, 0.05f));
            se.m_modifyAttackSkill = Skills.SkillType.All;
            // A percentage becomes a multiplier: 10% gives 1.1.
            se.m_damageModifier = 1f + pct / 100f;
            p.GetSEMan().AddStatusEffect(se, true);
            p.Message(MessageHud.MessageType.TopLeft, "Злість Муніна: +" + Mathf.RoundToInt(pct) +
                "% шкоди, " + RavenAbilities.Span(se.m_ttl), 0, null);
        }

        // Light step: stamina returns sooner, while you keep running. Walking never earns it.
        internal static void Tick(Player p)
        {
            // The check runs at most every two seconds; the timer is shared, not per player.
            if (Time.time < _nextStepCheck) { return; }
            _nextStepCheck = Time.time + 2f;
            if (p == null || !p.IsRunning()) { return; }
            if (!Ready(p, false, StepKey)) { return; }
            // Not while an enemy is within 25 metres - a stamina bonus is the wrong answer to
            // being hunted.
            foreach (Character c in Character.GetAllCharacters())
            {
                // Tamed creatures and other players never block the buff; only living hostile
                // characters within 25 metres do.
                if (c != null && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() && BaseAI.IsEnemy(p, c) &&
                    Vector3.Distance(c.transform.position, p.transform.position) < 25f)
                {
                    return;
                }
            }

            Begin(p, false, StepKey, "lightstep", StepLine);
            Step(p);
        }

        // The light step buff itself and its message.
        private static void Step(Player p)
        {
            SE_Stats se = RavenFx.Template(ref _step, StepName);
            float pct = StepPercent * Trust.Mul(false, 0.05f);
            se.m_name = "Легкий крок";
            se.m_tooltip = "+" + Mathf.RoundToInt(pct) + "% до відновлення витривалості";
            se.m_icon = AbilityIcons.ForEffect("lightstep", false);
            se.m_ttl = Mathf.Max(1f, Seconds * Trust.Mul(false, 0.05f));
            // A 10% bonus gives a stamina regen multiplier of 1.1.
            se.m_staminaRegenMultiplier = 1f + pct / 100f;
            p.GetSEMan().AddStatusEffect(se, true);
            p.Message(MessageHud.MessageType.TopLeft, "Легкий крок: витривалість відновлюється на " +
                Mathf.RoundToInt(pct) + "% швидше, " + RavenAbilities.Span(se.m_ttl), 0, null);
        }
    }

    // Every health change of the local player passes through SetHealth. Last Chance may
    // adjust the new value first; then the anger passive, both ravens' hurt reaction and
    // Blood Fury see what is left.
    [HarmonyPatch(typeof(Character), "SetHealth")]
    internal static class RavenHealthPatch
    {
        /// <summary>
        /// The prefix records the old health only for the local player; -1 marks every other
        /// character so the postfix does nothing for them.
        /// </summary>
        private static void Prefix(Character __instance, ref float health, out float __state)
        {
            __state = -1f;
            if (__instance == null || !object.ReferenceEquals(__instance, Player.m_localPlayer)) { return; }
            __state = __instance.GetHealth();
            // Last Chance adjusts the incoming value before it is applied, so the later checks see
            // the guarded health.
            health = LastChance.Guard(__instance, health);
        }

        private static void Postfix(Character __instance, float __state)
        {
            if (__state < 0f) { return; }
            WeakPassive.Hurt(__instance, __state);
            // The half-point margin keeps tiny changes from counting as a wound to the ravens.
            if (__instance.GetHealth() < __state - 0.5f)
            {
                bool[] both = { false, true };
                foreach (bool munin in both)
                {
                    ShoulderLife life = Shoulder.LocalLife(munin);
                    if (life != null) { life.Hurt(__state - __instance.GetHealth(), __instance.GetMaxHealth()); }
                }
            }

            BloodFury.Check(__instance);
        }
    }
}

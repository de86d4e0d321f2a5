using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Fury: a timed status effect on the local player that speeds attacks, bow
    /// draws and crossbow reloads. Draws and reloads get extra time per frame; a
    /// swing has no time to stretch, so the animator runs faster while it lasts.
    /// </summary>
    internal static class Fury
    {
        /// <summary>
        /// The hash must stay tied to EffectName, since it is the key for looking up the running
        /// effect.
        /// </summary>
        internal static readonly int Hash = EffectName.GetStableHashCode();

        internal const string EffectName = "RavenWatch_Fury";
        const string NetKey = "RavenWatch_Fury";
        internal static float Multiplier = 1.35f;
        internal static float Seconds = 10f;
        /// <summary>
        /// Duration at the top of the trust curve.
        /// </summary>
        internal static float SecondsTop = 20f;

        static SE_Stats _template;
        static float _set = -1f, _before = 1f;

        /// <summary>
        /// Set by the action-queue hook while a crossbow reload runs.
        /// </summary>
        internal static bool Reloading;

        static float _gestureUntil;

        /// <summary>
        /// Seconds the effect lasts, rounded to whole seconds.
        /// </summary>
        internal static float Duration()
        {
            // Adding 0.5 before Floor rounds half up. A value of 14.5 gives 15, where Mathf.Round
            // would give 14.
            return Mathf.Floor(Trust.Lerp(true, Seconds, SecondsTop) + 0.5f);
        }

        /// <summary>
        /// Adds the effect to the player.
        /// </summary>
        /// <param name="p">The wielder.</param>
        internal static void Start(Player p)
        {
            SE_Stats e = RavenFx.Template(ref _template, EffectName);
            e.m_name = "Лють";
            e.m_tooltip = "+" + Mathf.RoundToInt((Multiplier - 1f) * 100f) + "% до швидкості атаки, натягу лука й перезарядки арбалета";
            e.m_icon = AbilityIcons.ForEffect("fury", true);
            // The duration is at least one second, so a zero or negative setting still shows the
            // effect.
            e.m_ttl = Mathf.Max(1f, Duration());
            p.GetSEMan().AddStatusEffect(e, true, 0, 0f, 0);
        }

        internal static bool On(Character c)
        {
            return c != null && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash);
        }

        internal static void Publish(Player p)
        {
            NetFlag.Set(p, NetKey, p.GetSEMan().HaveStatusEffect(Hash));
        }

        internal static bool Shown(Player p)
        {
            return p != null && !p.IsDead() && NetFlag.Get(p, NetKey);
        }

        /// <summary>
        /// The whole speed factor for one character: fury and blood fury together.
        /// </summary>
        internal static float Speed(Character c)
        {
            float s = 1f;
            // The gain over 1 scales with trust, so the factor stays at or above 1 whenever
            // Trust.Mul gives a non-negative result.
            if (On(c)) s *= 1f + (Multiplier - 1f) * Trust.Mul(true, 0.1f);

            // The two boosts multiply. Fury 1.35 with a blood fury of 20% gives 1.62.
            if (BloodFury.On(c)) s *= 1f + Mathf.Max(0f, BloodFury.SpeedPercent) / 100f;
            return s;
        }

        /// <summary>
        /// While the local player attacks or reloads, the animator runs faster by
        /// Speed; when the boost ends mid-action, the earlier speed is put back.
        /// </summary>
        internal static void Tick(Character c, Animator anim)
        {
            // Only the local player's animator is changed; other players' speed arrives through
            // their own clients.
            if (!ReferenceEquals(c, Player.m_localPlayer) || c == null || anim == null) return;
            bool swinging = c.InAttack();

            bool reloading = !swinging && Reloading && c.InMinorAction();
            float speed = Speed(c);
            if ((swinging || reloading) && speed > 1.0001f)
            {
                float current = anim.speed;
                // The animator is scaled only when its speed is not the value set here, so the
                // boost is not applied again each frame. When something else changes the speed,
                // the new value is taken as the base.
                if (Mathf.Abs(current - _set) > 0.0001f)
                {
                    _before = current;
                    _set = current * speed;
                    anim.speed = _set;
                }
                return;
            }

            // The earlier speed is restored only while the action still runs and the speed is
            // still ours. Once the action ends, the game's own speed is left untouched.
            if (_set > 0f && (swinging || reloading) && Mathf.Abs(anim.speed - _set) <= 0.0001f) anim.speed = _before;
            _set = -1f;
        }

        internal static void Reset()
        {
            _set = -1f;
            _before = 1f;
            _gestureUntil = 0f;
            Reloading = false;
        }

        internal static void PlaySound(Player p)
        {
            RavenFx.Broadcast(RpcSound, p, SpawnSound);
        }

        internal const string RpcFx = "RavenWatch_FuryFx";
        internal const string RpcSound = "RavenWatch_FurySound";

        internal const string Sound = "sfx_goblinbrute_taunt";
        internal static float SoundStretch = 1.5f, SoundFadeIn = 1f;

        /// <summary>
        /// Tint given to the guardian-power effect.
        /// </summary>
        internal static Color FxColor = new Color(0.74f, 0.76f, 0.8f);

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
            RavenFx.Register(RpcSound, SpawnSound);
        }

        static void SpawnSound(Player p)
        {
            if (p != null) SoundBack.PlayNamed(Sound, p.transform, 0f, SoundStretch, SoundFadeIn);
        }

        /// <summary>
        /// Marks the next guardian-power press within four seconds as a gesture.
        /// </summary>
        internal static void Gesture()
        {
            _gestureUntil = Time.time + 4f;
        }

        internal static void CancelGesture()
        {
            _gestureUntil = 0f;
        }

        /// <summary>
        /// True, swallowing the press, when a gesture is pending for the local
        /// player; the effect is played instead.
        /// </summary>
        internal static bool TakeGesture(Player p)
        {
            // The window is four seconds from Gesture; after it the press goes through as usual.
            if (p != Player.m_localPlayer || Time.time >= _gestureUntil) return false;
            _gestureUntil = 0f;
            PlayFx(p);
            return true;
        }

        internal static void PlayFx(Player p)
        {
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        /// <summary>
        /// The guardian power's start effect on the player, tinted, with its
        /// sounds silenced.
        /// </summary>
        static void Spawn(Player p)
        {
            try
            {
                StatusEffect boss = BossPower(p);
                if (boss == null || boss.m_startEffects == null) return;
                GameObject[] ghosts = boss.m_startEffects.Create(p.transform.position, p.transform.rotation, p.transform, 1f);
                if (ghosts == null) return;
                foreach (GameObject g in ghosts)
                {
                    if (g == null) continue;

                    RavenLight.Tint(g, FxColor, 1f);

                    // Both the game's sound wrapper and the raw sources are turned off, because
                    // stopping only one can still let sounds play.
                    foreach (ZSFX z in g.GetComponentsInChildren<ZSFX>(true)) z.enabled = false;
                    foreach (AudioSource a in g.GetComponentsInChildren<AudioSource>(true))
                    {
                        a.Stop();
                        a.enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Fury effect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The guardian power the player has chosen; otherwise the first GP_ effect
        /// that carries start effects at all.
        /// </summary>
        static StatusEffect BossPower(Player p)
        {
            if (ObjectDB.instance == null) return null;
            string current = p != null ? p.GetGuardianPowerName() : null;
            StatusEffect fallback = null;
            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
            {
                if (se == null || !se.name.StartsWith("GP_")) continue;
                if (se.m_startEffects == null || se.m_startEffects.m_effectPrefabs == null
                    || se.m_startEffects.m_effectPrefabs.Length == 0) continue;
                // The chosen power wins at once. Until it is found, the first usable GP_ effect is
                // kept as the fallback.
                if (!string.IsNullOrEmpty(current) && se.name == current) return se;
                if (fallback == null) fallback = se;
            }
            return fallback;
        }

        /// <summary>
        /// Extra time per frame for the local player's draw or reload: dt times the
        /// speed gain.
        /// </summary>
        internal static float Extra(Player p, float dt)
        {
            // With a speed factor of 1.35 and dt of 0.02, each frame adds 0.007 s, so a draw fills
            // 35% faster.
            return p == Player.m_localPlayer ? dt * (Speed(p) - 1f) : 0f;
        }
    }

    /// <summary>
    /// A pending gesture swallows the guardian-power press.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    static class FuryGuardianPatch
    {
        static bool Prefix(Player __instance, ref bool __result)
        {
            if (!Fury.TakeGesture(__instance)) return true;
            // Returning false skips the game's method, so the power is not used and its cooldown
            // does not start.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    static class FuryGuardianKeyPatch
    {
        static void Prefix()
        {
            // A real press of the power key cancels a pending gesture, so that press is never
            // swallowed.
            Fury.CancelGesture();
        }
    }

    /// <summary>
    /// Bows: the draw time grows faster while a draw is under way.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    static class FuryDrawPatch
    {
        static void Postfix(Player __instance, float dt, ref float ___m_attackDrawTime)
        {
            // The extra time is added only while a draw is in progress, so an idle bow does not
            // build up draw time.
            if (___m_attackDrawTime > 0f) ___m_attackDrawTime += Fury.Extra(__instance, dt);
        }
    }

    /// <summary>
    /// Crossbow reload, which runs in the action queue rather than the draw.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
    static class FuryReloadPatch
    {
        static void Prefix(Player __instance, float dt, List<Player.MinorActionData> ___m_actionQueue)
        {
            if (__instance != Player.m_localPlayer) return;
            // Only the front of the queue counts as running, so a reload queued behind another
            // action is not sped up.
            bool reloading = ___m_actionQueue != null && ___m_actionQueue.Count > 0
                && ___m_actionQueue[0].m_type == Player.MinorActionData.ActionType.Reload;
            Fury.Reloading = reloading;
            if (reloading) ___m_actionQueue[0].m_time += Fury.Extra(__instance, dt);
        }
    }

    /// <summary>
    /// Swings and reloads: the animator runs faster for their frames.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("treextr.pathofvalheiman")]
    static class FuryAttackPatch
    {
        static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            Fury.Tick(___m_character, ___m_animator);
        }
    }
}

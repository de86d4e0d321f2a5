using System;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // "Last chance": the healing counterpart of Hugin's spite. When a hit would
    // kill the player, Hugin yanks them back to life with a little health, arms
    // a last-stand shield (SafeSeconds of immunity) and goes on cooldown. The
    // effect is the spite's inverse: a warm, shielded safety rather than a dark
    // nova - Hugin decides you are not done yet.
    internal static class LastChance
    {
        internal static bool Enabled = true;
        internal static float Cost = 50f;
        internal static float CooldownMinutes = 10f;
        internal static float SafeSeconds = 2f;
        internal const string RpcFx = "RavenWatch_LastChanceFx";

        private const string Key = "RavenWatch_lastChance";
        private static float _safeUntil;
        private static bool _busy;

        private static float Left(Player p)
        {
            return p == null ? 0f : WorldTime.Left(p.m_customData, Key);
        }

        internal static void Reset() { _safeUntil = 0f; }

        internal static void ResetCooldown()
        {
            var p = Player.m_localPlayer;
            if (p != null) p.m_customData.Remove(Key);
        }

        internal static string Status()
        {
            return "−" + Mathf.RoundToInt(Cost) + " сили (є " + Power.Current(false) + ") · "
                + ReadyText();
        }

        internal static string ReadyText()
        {
            return RavenAbilities.ReadyMark(Left(Player.m_localPlayer), "готовий");
        }

        internal static float Cooldown() { return CooldownMinutes * 60f; }

        // Called from the Character.Damage prefix while the incoming hit is still
        // in hand. Returns the health the player should keep: either the original
        // value, or the amount that keeps them alive.
        internal static float Guard(Character c, float health)
        {
            // Only the local player is guarded, and the busy flag stops a nested Damage call made
            // while the save is running from entering a second time.
            if (!Enabled || _busy || c == null || c != Player.m_localPlayer || c.IsDead())
                return health;

            // Already protected: swallow the hit outright (covers the leftover of
            // a burst of damage numbers arriving in the same window).
            if (Time.time < _safeUntil && health < c.GetHealth())
                return c.GetHealth();

            float before = c.GetHealth();
            // A hit that still leaves health above zero, or a player already at zero or below, is
            // not a save case, so the original value passes through untouched.
            if (health > 0f || before <= 0f) return health;   // not a killing blow

            var p = (Player)c;
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            // Every gate must hold: Hugin worn, not away, settled at the strong unlock level, off
            // cooldown and sitting on the shoulder. Failing any one lets the blow land.
            if (hugin == null || Trust.Away(hugin) || Trust.SettledLevel(hugin) < RavenAbilities.StrongUnlock
                || Left(p) > 0f || !Shoulder.Arrived(p, false)) return health;

            _busy = true;
            try
            {
                // Power is spent before anything else is armed. When the spend fails, no cooldown
                // is set and the blow kills as normal.
                if (!Power.Spend(p, false, Cost)) return health;     // no power: no trick
                // The cooldown is stored in the player's custom data, so it survives a relog.
                // Trust can shorten it, but never below 10 seconds.
                WorldTime.Set(p.m_customData, Key, Mathf.Max(10f, Trust.Sooner(false, Cooldown())));
                Fire(p, false);
                p.Message(MessageHud.MessageType.TopLeft,
                    "Останній шанс: Хугін відпочиватиме " + RavenAbilities.Span(Cooldown()));
                // Returning 1 leaves the player at one health point. The safe window set in Fire
                // then swallows any further hits in the same burst.
                return 1f;      // a death-saving blow: safe down to 1, Hugin grace
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Last chance failed: " + e.Message);
                // Any exception inside the save lets the original killing health through rather
                // than leaving the player in a half-saved state.
                return health;
            }
            finally { _busy = false; }
        }

        private static void Fire(Player p, bool test)
        {
            // A negative SafeSeconds gives no window at all, not a window that ends in the past.
            // With 2 seconds at Time.time 100, hits are swallowed until 102.
            _safeUntil = Time.time + Mathf.Max(0f, SafeSeconds);
            Play(p);
            if (test || RavenSkills.PassiveSpeaks())
            {
                string line = Plugin.Instance != null
                    ? Plugin.Instance.ComposeTagged(p, false, "lastchance")
                    : null;
                RavenSkills.SayFromShoulder(p, false,
                    string.IsNullOrEmpty(line) ? "Не сьогодні! Тікай, поки я тримаю!" : line);
            }
            Shield(p);
            RavenMsg.Center(p, "Хугін врятував твою дупу. Але більше не буде!", 1);
        }

        internal static void Test(Player p)
        {
            // The test path runs only the effects and shield. It spends no power and sets no
            // cooldown, and it always speaks because test forces the line.
            if (p != null && !p.IsDead()) Fire(p, true);
        }

        // Yank-back magic shield: a real vanilla status effect showing up in the
        // HUD so the player always knows how long Hugin has them sheltered.
        private static SE_Stats _shield;
        private static void Shield(Player p)
        {
            // A zero or negative window shows no HUD shield, which matches the zero-length
            // immunity.
            if (SafeSeconds <= 0f) return;
            SE_Stats visible = RavenFx.Template(ref _shield, "RavenWatch_HuginShield");
            visible.m_name = "Захист Хугіна";
            visible.m_tooltip =
                "Хугін вирвав тебе зі смерті: ніщо не ранить, поки діє. Тікай!";
            visible.m_icon = AbilityIcons.ForEffect("lastchance", false);
            visible.m_ttl = SafeSeconds;
            p.GetSEMan().AddStatusEffect(visible, true);
        }

        // Own warm glow + rising feather ring: a colour and shape unique to this
        // heal, so it can never be mistaken for the dark void-red spite nova.
        internal static void Flash(Player p, Vector3 at, Color color)
        {
            var g = new GameObject("RavenWatch_LastChanceFlash");
            g.transform.position = at;
            // The light is parented to the player with its world position kept, so the glow
            // follows them while it fades.
            g.transform.SetParent(p.transform, true);
            var light = g.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = 4f;
            light.range = 9f;
            var fade = g.AddComponent<LastChanceFade>();
            fade.Light = light;
            fade.Seconds = 1.2f;
        }

        internal static void Ring(Vector3 at, Color from, Color to)
        {
            var g = new GameObject("RavenWatch_LastChanceRing");
            g.transform.position = at;
            var fx = g.AddComponent<ParticleSystem>();
            // A freshly added system may start playing at once. It is stopped and cleared so the
            // settings below apply before the single Play call.
            fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = fx.main;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(from, to);
            main.gravityModifier = 0.15f;          // light: feathers rise
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The ring destroys its own GameObject once every particle has died, so nothing is
            // kept to clean it up.
            main.stopAction = ParticleSystemStopAction.Destroy;
            var em = fx.emission;
            em.rateOverTime = 0f;
            // Emission is a single burst of 48 at time zero with no continuous rate, which makes
            // it a one-shot ring.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 48) });
            var shape = fx.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.3f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f),
                    new GradientAlphaKey(0f, 1f) });
            var col = fx.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var rot = fx.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);    // tumbling, like a falling feather
            var lim = fx.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = 0.6f;
            lim.dampen = 0.15f;
            var mat = LeapFeathers.Material();
            if (mat != null) g.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            fx.Play();
        }

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
        }

        /// <summary>
        /// Broadcast sends the effect so other clients see it too. Spawn must be registered under
        /// RpcFx first, through Register.
        /// </summary>
        private static void Play(Player p) { RavenFx.Broadcast(RpcFx, p, Spawn); }

        private static void Spawn(Player p)
        {
            // A failed visual is only logged and never stops the save itself.
            try
            {
                var r = Shoulder.Template(false);
                Vector3 at = p.transform.position + Vector3.up * 1.2f;
                if (r != null && r.m_despawnEffect != null)
                    r.m_despawnEffect.Create(at, p.transform.rotation, null, 2.5f);
                Flash(p, at, new Color(1f, 0.9f, 0.6f));
                Ring(at, new Color(1f, 0.95f, 0.75f, 1f), new Color(1f, 0.78f, 0.3f, 1f));
                ScreamFx.Caw(p, 1.1f, 1f);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Last chance effect failed: " + e.Message);
            }
        }
    }

    // Warm glow that fades to nothing and removes itself (same role the spite's
    // red flash fills on the opposite trick).
    internal class LastChanceFade : MonoBehaviour
    {
        internal Light Light;
        internal float Seconds = 1.2f;
        private float _start;
        private float _from;

        private void Start()
        {
            _start = Time.time;
            _from = Light != null ? Light.intensity : 0f;
        }

        private void Update()
        {
            // The 0.1 floor keeps a zero or negative Seconds from dividing by zero. The light then
            // fades over a tenth of a second.
            float t = (Time.time - _start) / Mathf.Max(0.1f, Seconds);
            if (Light != null) Light.intensity = Mathf.Lerp(_from, 0f, t);
            if (t >= 1f) Destroy(gameObject);
        }
    }
}

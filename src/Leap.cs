using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Leap
    {
        internal const string EffectName = "RavenWatch_Leap";
        internal static readonly int Hash = EffectName.GetStableHashCode();

        internal static float Seconds = 7.5f;
        internal static float SecondsTop = 30f;
        internal static float Height = 12.5f;
        internal static float Forward = 30f;
        private const float TurnDegrees = 60f;

        // Set by the Jump prefix when the leaping player jumps from the ground;
        // consumed by the ForceJump prefix and cleared by the Jump postfix.
        internal static bool FromGround;

        private static SE_Stats _template;

        internal static float Duration()
        {
            // Adding 0.5 before Floor rounds the trust-scaled duration to whole seconds. For
            // example, 7.5 to 30 at half trust gives 18.75, which becomes 19.
            return Mathf.Floor(
                Trust.Lerp(false, Seconds, SecondsTop) + 0.5f);
        }

        internal static void Start(Player p)
        {
            SE_Stats visible = RavenFx.Template(ref _template, EffectName);
            visible.m_name = "Злет Хугіна";
            visible.m_tooltip =
                "Кожен стрибок із землі — на " + Mathf.RoundToInt(Height)
                + " м угору. Падіння не шкодить, поки діє закляття";
            visible.m_icon = AbilityIcons.ForEffect("leap", false);
            // The one-second floor keeps a zero or negative duration from giving an effect that
            // never shows.
            visible.m_ttl = Mathf.Max(1f, Duration());
            // The status effect handles fall immunity while it is active.
            visible.m_fallDamageModifier = -1f;
            p.GetSEMan().AddStatusEffect(visible, true);
        }

        internal static void Reset()
        {
            _flying = false;
            _measuring = false;
            FromGround = false;
        }

        internal static bool Gliding(Player p)
        {
            // A glide counts only between 0.15 and 30 seconds after the jump. This skips the
            // take-off frame and bounds a lost landing.
            return p != null && Time.time - _jumpedAt < 30f && Time.time - _jumpedAt > 0.15f
                && !p.IsOnGround() && On(p);
        }

        internal static bool On(Character c)
        {
            return c != null && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash);
        }

        // A fixed launch speed produced different heights depending on drag and run-up.
        // The first jump measures the real apex; from then on only the vertical speed is
        // corrected so the lift lands on Height.
        internal static float Speed()
        {
            float g = Mathf.Max(1f, -Physics.gravity.y);
            // v = sqrt(2gh) is the launch speed that peaks at height h. For example, with g 9.81
            // and h 12.5, v is about 15.7, and the measured correction then scales it.
            return Mathf.Sqrt(2f * g * Mathf.Max(1f, Height * Trust.Mul(false, 0.05f))) * _correction;
        }

        internal static void Shape(ref Vector3 vel)
        {
            Vector3 run = new Vector3(vel.x, 0f, vel.z);
            vel.y = Speed();                        // this is what the height belongs to
            // Below 1.5 m/s of run-up the horizontal part is zeroed, so a standing jump goes
            // straight up.
            if (run.magnitude < 1.5f || Forward <= 0f) // standing start or level 0: straight up
            {
                vel.x = 0f;
                vel.z = 0f;
                return;
            }
            // Spread Forward metres over the whole climb and descent.
            float g = Mathf.Max(1f, -Physics.gravity.y);
            float mul = Trust.Mul(false, 0.05f);
            // airTime is the total flight time up and down, 2·sqrt(2h/g). For h 12.5 that is about
            // 3.2 s, so 30 m forward needs about 9.4 m/s.
            float airTime = 2f * Mathf.Sqrt(2f * Mathf.Max(1f, Height * mul) / g);
            Vector3 push = run.normalized * (Forward * mul / airTime);
            vel.x = push.x;
            vel.z = push.z;
        }

        private static bool _measuring;
        private static float _startY, _topY;
        private static float _jumpedAt = -100f;
        private static bool _flying;
        private static Vector3 _dir;
        private static float _hSpeed;
        private static float _flightStart;
        private static float _correction = 1f;

        private static readonly FieldInfo Body =
            AccessTools.Field(typeof(Character), "m_body");
        private static readonly FieldInfo MoveDir =
            AccessTools.Field(typeof(Character), "m_moveDir");

        internal static void Begin(Player p, Vector3 vel)
        {
            _measuring = true;
            _startY = _topY = p.transform.position.y;
            Vector3 h = new Vector3(vel.x, 0f, vel.z);
            // Flight is held only when there is real horizontal speed. A straight-up leap is left
            // to vanilla motion.
            _flying = h.magnitude > 0.1f;
            _dir = _flying ? h.normalized : Vector3.zero;
            _hSpeed = h.magnitude;
            _flightStart = Time.time;
            _jumpedAt = Time.time;
        }

        // Character.UpdateMotion overwrites the rigidbody velocity with move dir * speed
        // every frame, so the horizontal flight is re-applied right after it.
        internal static void Hold(Character c)
        {
            if (!_flying || c != Player.m_localPlayer) return;
            // Ground contact in the first 0.3 s is the take-off itself and must not end the
            // flight.
            bool landed = Time.time - _flightStart > 0.3f && c.IsOnGround();
            if (landed || c.IsSwimming() || c.IsDead() || Time.time - _flightStart > 30f)
            {
                _flying = false;
                return;
            }

            var body = Body != null ? Body.GetValue(c) as Rigidbody : null;
            if (body == null)
            {
                _flying = false;
                return;
            }

            // Steer gently toward the current move direction and keep the
            // vertical velocity (gravity) as it is.
            object dirValue = MoveDir != null ? MoveDir.GetValue(c) : null;
            Vector3 dir = dirValue is Vector3 ? (Vector3)dirValue : Vector3.zero;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
                _dir = Vector3.RotateTowards(_dir, dir.normalized,
                    TurnDegrees * (float)Math.PI / 180f * Time.fixedDeltaTime, 0f);
            Vector3 v = body.linearVelocity;
            Vector3 h = _dir * _hSpeed;
            // Only horizontal velocity is replaced. The vertical part is kept so gravity still
            // shapes the arc.
            body.linearVelocity = new Vector3(h.x, v.y, h.z);
        }

        private static void Feathers(Player p)
        {
            if (p != null) LeapFeathers.Update(p, On(p));
        }

        private static float _airSince = -1f;
        private static float _landedAt = -10f;

        private static void Landing(Player p)
        {
            if (p == null || !On(p) || p.IsDead())
            {
                _airSince = -1f;
                return;
            }
            if (!p.IsOnGround())
            {
                if (_airSince < 0f) _airSince = Time.time;
                return;
            }
            // Only a real stretch in the air counts as a landing, and at most
            // one burst per touchdown.
            if (_airSince >= 0f && Time.time - _airSince > 0.45f
                && Time.time - _landedAt > 0.6f)
            {
                _landedAt = Time.time;
                LeapFx.Land(p);
            }
            _airSince = -1f;
        }

        internal static void Tick(Player p)
        {
            Feathers(p);
            Landing(p);
            if (!_measuring || p == null) return;
            float y = p.transform.position.y;
            if (y > _topY)
            {
                _topY = y;
                return;
            }
            // The reading is taken only once the player has dropped half a metre below the apex,
            // so jitter at the top does not end the measurement early.
            if (y > _topY - 0.5f) return;   // still near the top

            _measuring = false;
            float rose = _topY - _startY;
            // Small readings, or a player no longer in the air, mean no clean jump happened.
            if (rose < 5f || p.IsOnGround()) return;
            // Height goes with speed squared, so the correction scales by sqrt(target/actual). For
            // example, 10 m against a 12.5 m target gives ×1.118. It is clamped to 0.5–3 so one
            // bad reading cannot run away.
            _correction = Mathf.Clamp(_correction * Mathf.Sqrt(Height * Trust.Mul(false, 0.05f) / rose), 0.5f, 3f);
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Hugin's leap reached " + rose.ToString("0.0") + " m of "
                    + Height.ToString("0") + "; speed correction now " + _correction.ToString("0.00"));
        }
    }

    // The jump's visual pair. Same broadcast pattern as the scream.
    internal static class LeapFx
    {
        private const string RpcFeathers = "RavenWatch_LeapFeathers";
        private const string RpcFlap = "RavenWatch_LeapFlap";
        private const string RpcLand = "RavenWatch_LeapLand";

        internal static void Register()
        {
            RavenFx.Register(RpcFeathers, SpawnFeathers);
            RavenFx.Register(RpcFlap, SpawnFlap);
            RavenFx.Register(RpcLand, SpawnLand);
        }

        internal static void Feathers(Player p) { RavenFx.Broadcast(RpcFeathers, p, SpawnFeathers); }
        internal static void Flap(Player p) { RavenFx.Broadcast(RpcFlap, p, SpawnFlap); }
        internal static void Land(Player p) { RavenFx.Broadcast(RpcLand, p, SpawnLand); }

        private static void SpawnFeathers(Player p)
        {
            try
            {
                WeldaVex.Feathers.VanishSound(p.transform.position + Vector3.up * 1.2f);
                WeldaVex.Feathers.Ring(p.transform.position, WeldaVex.Feathers.RingCount, WeldaVex.Feathers.RingRadius);
                WeldaVex.Feathers.Dust(p.transform.position, 14, 2.5f);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Leap feathers failed: " + e.Message);
            }
        }

        private static void SpawnLand(Player p)
        {
            try
            {
                WeldaVex.Feathers.Ring(p.transform.position, WeldaVex.Feathers.LandCount, WeldaVex.Feathers.LandRadius);
                WeldaVex.Feathers.Dust(p.transform.position, 8, 1.6f);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Leap landing failed: " + e.Message);
            }
        }

        private static void SpawnFlap(Player p)
        {
            RavenFx.Play("sfx_raven_flap",
                p.transform.position + Vector3.up * 1.2f, p.transform.rotation);
        }
    }

    // A light feather trail at the player's feet for the whole flight. It
    // stops when the leap effect ends. Reuses the wisp's particle material.
    internal static class LeapFeathers
    {
        private static ParticleSystem _fx;

        internal static void Update(Player p, bool on)
        {
            // Only one trail exists at a time. It starts when the effect appears and ends when it
            // drops.
            if (on && _fx == null)
            {
                _fx = Feathers.FeetTrail(p);
            }
            else if (!on && _fx != null)
            {
                Feathers.EndTrail(_fx);
                _fx = null;
            }
        }

        private static Material _mat;

        internal static Material Material()
        {
            // The material is cached. The wisp's particle material comes first, and
            // Sprites/Default is the fallback when no wisp is found.
            if (_mat != null) return _mat;
            var wisp = RavenLight.Wisp();
            if (wisp != null)
                foreach (var r in wisp.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (r.sharedMaterial != null) { _mat = r.sharedMaterial; return _mat; }
            var sh = Shader.Find("Sprites/Default");
            if (sh != null) _mat = new Material(sh);
            return _mat;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class LeapFlightPatch
    {
        private static void Postfix(Character __instance)
        {
            Leap.Hold(__instance);
        }
    }

    // Armed before vanilla Jump runs, read in the ForceJump prefix, and
    // cleared afterwards.
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class LeapJumpPatch
    {
        static void Prefix(Character __instance)
        {
            // The flag is set only for a leaping character standing on the ground, so a mid-air
            // jump gets no boost.
            Leap.FromGround = Leap.On(__instance) && __instance.IsOnGround();
        }

        static void Postfix(Character __instance)
        {
            Leap.FromGround = false;
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            foreach (bool munin in new[] { false, true })
            {
                var life = Shoulder.LocalLife(munin);
                if (life != null) life.Flap(0.9f);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "ForceJump")]
    internal static class LeapForceJumpPatch
    {
        static void Prefix(Character __instance, ref Vector3 vel)
        {
            // Recognised only via Leap.FromGround (set and cleared around Jump()).
            if (!Leap.FromGround || __instance != Player.m_localPlayer) return;
            // The flag is cleared before shaping, so a second ForceJump from the same Jump keeps
            // vanilla velocity.
            Leap.FromGround = false;    // one ground jump only, even in a ForceJump cascade
            Leap.Shape(ref vel);
            // Begin must see the shaped velocity, because its horizontal part is what Hold keeps
            // applying.
            Leap.Begin((Player)__instance, vel);
            LeapFx.Flap((Player)__instance);
        }
    }
}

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

            Begin(p, true, AngerKey, "anger", "Ах ти ж падло! Тепер я злий. Бий їх!");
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

            Begin(p, false, StepKey, "lightstep", "Дихай рівно, я підкажу ритм. Ноги втомлюватимуться менше.");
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
                    if (life != null) { life.Hurt(); }
                }
            }

            BloodFury.Check(__instance);
        }
    }

    // The third effect of the top ability: dark feathers drifting off you while it lasts.
    //
    // Each client draws the trail itself, for every player whose flag is set, and stopping
    // one lets the particles already in the air settle before it is destroyed.
    internal static class WingsFx
    {
        private const string Key = "RavenWatch_Wings";
        // The burst is a one-shot sent to every client; the trail follows via NetFlag only.
        internal const string RpcBurst = "RavenWatch_WingsFx";
        private static Material _mat;
        private static bool _additive;

        internal static void Register() { RavenFx.Register(RpcBurst, SpawnBurst); }

        internal static void Burst(Player p) { RavenFx.Broadcast(RpcBurst, p, SpawnBurst); }

        private static void SpawnBurst(Player p)
        {
            try
            {
                Raven prefab = Shoulder.Template(true);
                Vector3 at = p.transform.position + Vector3.up * 1.2f - p.transform.forward * 0.3f;
                if (prefab != null && prefab.m_despawnEffect != null)
                {
                    prefab.m_despawnEffect.Create(at, p.transform.rotation, null, 1.5f);
                }

                ScreamFx.Caw(p, 1.3f, 0.7f);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("Wings effect failed: " + ex.Message); }
            }
        }

        internal static void Publish(Player p)
        {
            NetFlag.Set(p, Key, p.GetSEMan().HaveStatusEffect(Wings.Hash));
        }

        internal static void Reset()
        {
            // Destroys every trail this client drew.
            foreach (GameObject g in Drawn.Values)
            {
                if (g != null) { UnityEngine.Object.Destroy(g); }
            }

            Drawn.Clear();
        }

        // The trails this client drew, per player.
        private static readonly Dictionary<Player, GameObject> Drawn = new Dictionary<Player, GameObject>();

        private static float _next;

        internal static void Tick()
        {
            if (Time.time < _next) { return; }
            // Trails are reconciled twice a second, not every frame.
            _next = Time.time + 0.5f;

            List<Player> gone = null;
            foreach (var pair in Drawn)
            {
                // A null key or a player who no longer wants wings has the trail faded and the
                // entry dropped after the loop, since the dictionary cannot change while it is
                // enumerated.
                if (pair.Key == null || !Wants(pair.Key))
                {
                    Fade(pair.Value);
                    (gone ?? (gone = new List<Player>())).Add(pair.Key);
                }
            }

            if (gone != null) { foreach (Player p in gone) { Drawn.Remove(p); } }

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || !Wants(p)) { continue; }
                GameObject g;
                // A trail destroyed from outside is rebuilt; Make may return null, which is
                // retried on the next tick.
                if (!Drawn.TryGetValue(p, out g) || g == null) { Drawn[p] = Make(p); }
            }
        }

        // A living player whose wings flag is set.
        private static bool Wants(Player pl) { return !pl.IsDead() && NetFlag.Get(pl, Key); }

        internal static bool On(Player pl) { return pl != null && Wants(pl); }

        // Detach and let the feathers settle, then go - a hard Destroy mid-life clips them.
        private static void Fade(GameObject g)
        {
            if (g == null) { return; }
            ParticleSystem ps = g.GetComponent<ParticleSystem>();
            if (ps != null) { ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
            // Unparenting keeps the settling particles from following a player who is dying or
            // leaving.
            g.transform.SetParent(null, true);
            // Three seconds outlasts the longest feather life of 2.5 s.
            UnityEngine.Object.Destroy(g, 3f);
        }

        private static GameObject Make(Player pl)
        {
            try
            {
                GameObject g = new GameObject("RavenWatch_WingsTrail");
                g.transform.SetParent(pl.transform, false);
                // Low on the shoulders, so they come off your back.
                g.transform.localPosition = new Vector3(0f, 1.2f, -0.3f);

                ParticleSystem ps = g.AddComponent<ParticleSystem>();
                // Emission is turned off before anything is configured - otherwise the
                // first frames are a burst of particles with the default shape.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                Material mat = Mat();
                // Dark red with the additive fallback material, near-black with the sprite one.
                var main = ps.main;
                main.loop = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = _additive
                    ? new ParticleSystem.MinMaxGradient(
                        new Color(0.55f, 0.08f, 0.08f, 1f), new Color(0.35f, 0.05f, 0.05f, 1f))
                    : new ParticleSystem.MinMaxGradient(
                        new Color(0.06f, 0.05f, 0.06f, 1f), new Color(0.22f, 0.10f, 0.10f, 1f));
                main.gravityModifier = 0.08f;
                // World space means particles stay where they were emitted instead of moving with
                // the player.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // At most 120 feathers per trail.
                main.maxParticles = 120;

                // In world space, so they are left behind as you move; more come while moving.
                var emission = ps.emission;
                emission.rateOverTime = 2f;
                emission.rateOverDistance = 3f;

                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(0.5f, 0.6f, 0.2f);

                // A feather fades in, holds, and goes out over its life rather than just
                // vanishing.
                Gradient fade = new Gradient();
                fade.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f),
                    },
                    new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.1f),
                        new GradientAlphaKey(0.8f, 0.7f),
                        new GradientAlphaKey(0f, 1f),
                    });
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(fade);

                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);

                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.4f;
                noise.frequency = 0.6f;

                if (mat != null) { g.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat; }
                ps.Play();
                return g;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("Wings trail failed: " + ex.Message); }
                return null;
            }
        }

        // A sprite shader with a drawn feather texture when one is found: "Sprites/Default" is
        // alpha blended with no cull and no lighting. Without either shader the leap's additive
        // feather material is used, and the trail is tinted dark red so it still shows.
        private static Material Mat()
        {
            if (_mat != null) { return _mat; }
            Shader sh = Shader.Find("Sprites/Default");
            // Tried only when the sprite shader is missing.
            if (sh == null) { sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended"); }

            if (sh != null)
            {
                _mat = new Material(sh);
                _mat.mainTexture = FeatherTexture();
                _additive = false;
                return _mat;
            }

            _mat = LeapFeathers.Material();
            _additive = true;
            return _mat;
        }

        // A soft oval, fading to nothing at the edges.
        private static Texture2D FeatherTexture()
        {
            const int W = 16, H = 32;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            // The texture is kept out of scene saves and unloads and cached with the material.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color32[] px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // u and v run from -1 to 1 across the texture, centred on the pixel middle.
                    float u = (x + 0.5f - W / 2f) / (W / 2f);
                    float v = (y + 0.5f - H / 2f) / (H / 2f);
                    float d = u * u + v * v;
                    // Alpha is full well inside the oval and reaches zero at its edge: at d = 0.6
                    // it is exactly 1.
                    float a = Mathf.Clamp01((1f - d) * 2.5f);
                    // The rachis: a fainter line down the middle.
                    if (Mathf.Abs(u) < 0.12f) { a *= 0.6f; }
                    // Rows are stored bottom up, y times width plus x.
                    px[y * W + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }

            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }
    }
}

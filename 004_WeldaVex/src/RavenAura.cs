/*
 * Gives a summoned raven a particle aura once its level is high enough, and makes it ask the owner
 * for food on a timer. Attach builds one particle system under the raven's body bone, coloured by
 * which raven it is and denser from level 7, using a soft-dot material built once and shared.
 * Hungry is polled repeatedly; each raven keeps its own timer and last-spoken line in two-slot
 * arrays (0 Hugin, 1 Munin), and Reset clears both. Register must run before BackFromOdin so the
 * two return-caw names have handlers.
 */
using System;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The raven's looks:
    ///  LVL6 — a dim aura in the raven's own colour around the bird;
    ///  LVL7 — the aura is denser, with larger motes.
    /// Also the raven asks to be fed when it is hungry (the owner only).
    /// </summary>
    internal static class RavenAura
    {
        /// <summary>
        /// Attach returns without building anything below this level.
        /// </summary>
        internal const int FromLevel = 6;

        // ask-to-be-fed prompts
        internal static float FirstAskMin = 120f;
        /// <summary>
        /// Seconds of delay; the first ask is drawn between 120 and 300 s after the raven becomes
        /// ready.
        /// </summary>
        internal static float FirstAskMax = 300f;   // the first ask
        internal static float AskMin = 360f, AskMax = 540f;   // then every 6-9 min
        internal static float HintChance = 0.35f;           // sometimes a diet hint instead
        /// <summary>
        /// Absolute Time.time at which the next ask may fire; a negative value means the timer is
        /// not armed yet.
        /// </summary>
        private static readonly float[] NextAsk = { -1f, -1f };   // per raven: <0 not armed
        /// <summary>
        /// Index of the last fallback line spoken, so the same line is not picked twice in a row.
        /// </summary>
        private static readonly int[] LastLine = { -1, -1 };
        private const string RpcBackHugin = "RavenWatch_BackFromOdinH";
        private const string RpcBackMunin = "RavenWatch_BackFromOdinM";

        /// <summary>the raven comes back from Odin's hall - a caw for everybody in sight.</summary>
        internal static void Register()
        {
            // Each name carries the raven identity itself, so the handler needs no payload beyond
            // the player.
            RavenFx.Register(RpcBackHugin, (Player p) => { BackCaw(p, false); });
            RavenFx.Register(RpcBackMunin, (Player p) => { BackCaw(p, true); });
        }
        internal static void BackFromOdin(Player p, bool munin)
        {
            if (p == null) return;
            // The local callback makes the same BackCaw call as the registered handler for that
            // name.
            RavenFx.Broadcast(munin ? RpcBackMunin : RpcBackHugin, p,
                (Player x) => { BackCaw(x, munin); });
        }
        private static void BackCaw(Player p, bool munin)
        {
            // Munin gets 0.95 and Hugin 1.45 as the second argument; errors are only logged so the
            // caller carries on.
            try { ScreamFx.Caw(p, munin ? 0.95f : 1.45f, 1f); }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven return caw failed: " + ex.Message); }
        }

        /// <summary>attach the aura to a spawned raven (client only, idempotent)</summary>
        internal static void Attach(GameObject raven, bool munin, int level)
        {
            if (raven == null || level < FromLevel) return;
            // Inactive children are included, so a second call on the same raven finds the
            // existing aura and returns.
            foreach (Transform t in raven.GetComponentsInChildren<Transform>(true))
                if (t.name == "RavenWatch_Aura") return;          // already there
            try
            {
                Transform under = null;                            // over the body
                // The aura goes under the Spine1 bone when there is one so it follows the body,
                // otherwise under the root.
                foreach (Transform t in raven.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Spine1") { under = t; break; }
                if (under == null) under = raven.transform;

                GameObject go = new GameObject("RavenWatch_Aura");
                go.transform.SetParent(under, false);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared first so nothing is emitted with default settings; Play at
                // the end starts the configured system.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                bool glow = level >= 7;
                var main = ps.main;
                main.loop = true;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                // World space leaves emitted motes where they spawned, so they trail behind a
                // moving raven.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.06f);
                // Level 6 draws sizes from 0.012 to 0.024; level 7 and above up to 0.03.
                main.startSize = new ParticleSystem.MinMaxCurve(0.012f, glow ? 0.03f : 0.024f);
                main.gravityModifier = -0.015f;          // and a slow float up
                // At 3 per second with lifetimes up to 2.2 s, about 7 motes are alive at once,
                // well under this cap.
                main.maxParticles = 30;
                main.startColor = munin
                    ? new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.07f, 0.05f, 0.75f), new Color(0.80f, 0.18f, 0.08f, 0.6f))
                    : new ParticleSystem.MinMaxGradient(new Color(0.05f, 0.06f, 0.10f, 0.75f), new Color(0.16f, 0.20f, 0.32f, 0.6f));

                var em = ps.emission;
                em.rateOverTime = glow ? 3f : 1.5f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // Dividing by the bone's world scale keeps the world radius near 0.07; with a
                // scale of 0.01 the local radius becomes 7. The floor avoids division by zero.
                float sc = Mathf.Max(0.0001f, under.lossyScale.x);
                shape.radius = 0.07f / sc;               // ~7 cm from the body

                Gradient fade = new Gradient();          // fade in-out over each particle's life
                fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                var col = ps.colorOverLifetime; col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(fade);
                var size = ps.sizeOverLifetime; size.enabled = true;
                // Each mote shrinks linearly to 40% of its start size.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.4f));
                var noise = ps.noise; noise.enabled = true;
                noise.strength = 0.03f; noise.frequency = 0.8f;

                var pr = go.GetComponent<ParticleSystemRenderer>();
                Material m = Mat();
                // When no shader was found Mat returns null and the renderer keeps its default
                // material.
                if (m != null) pr.sharedMaterial = m;
                ps.Play();
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven aura failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Built on first use and then shared by every aura and every Dot caller.
        /// </summary>
        private static Material _mat;
        /// <summary>A soft round dot material</summary>
        internal static Material Dot() { return Mat(); }
        private static Material Mat()
        {
            if (_mat != null) return _mat;
            Shader sh = Shader.Find("Sprites/Default");
            // If neither shader exists, no material is cached and the next call tries again.
            if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (sh == null) return null;
            // a soft round sprite, drawn in white so the particle colour shows as-is
            const int N = 32;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Maps each pixel centre to -1..1; with N = 32, x = 0 gives (0.5 - 16) / 16 =
                    // -0.96875.
                    float fx = (x + 0.5f - N / 2f) / (N / 2f), fy = (y + 0.5f - N / 2f) / (N / 2f);
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(fx * fx + fy * fy));
                    // Alpha falls off as the square of distance from the centre: a pixel next to
                    // the centre has d ≈ 0.956 and a ≈ 233, and anything at radius 1 or more is 0.
                    byte a = (byte)(d * d * 255f);
                    px[y * N + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px);
            // Apply uploads the pixel data; without it the texture keeps no drawn dot.
            tex.Apply();
            _mat = new Material(sh);
            _mat.mainTexture = tex;
            _mat.hideFlags = HideFlags.HideAndDontSave;
            return _mat;
        }

        /// <summary>
        /// Both timers return to the unarmed state, so the next ready Hungry call starts the full
        /// first delay again.
        /// </summary>
        internal static void Reset()          // the prompts re-arm
        {
            NextAsk[0] = NextAsk[1] = -1f;
            LastLine[0] = LastLine[1] = -1;
        }

        /// <summary>Check every few seconds (client): the owner's raven of this aspect is active, not hostile,
        /// not fed today, not away, and on the shoulder — then it asks; sometimes a hint comes instead of the ask.</summary>
        internal static void Hungry(Player p, bool munin, ItemDrop.ItemData item)
        {
            int ix = munin ? 1 : 0;
            bool ready = p != null && item != null && Trust.Active(item) && !Trust.Hostile(item)
                         && !Trust.FedToday(item) && !Trust.Away(item) && Shoulder.LocalModel(munin) != null;
            // Any failed condition disarms the timer, so a raven that becomes ready again waits
            // the whole first delay.
            if (!ready) { NextAsk[ix] = -1f; return; }                 // the prompts reset with what changed
            if (NextAsk[ix] < 0f)
            {
                // The first ready call only arms the timer and says nothing.
                NextAsk[ix] = Time.time + UnityEngine.Random.Range(FirstAskMin, FirstAskMax);   // the first ask
                return;
            }
            if (Time.time < NextAsk[ix]) return;
            // If the Director refuses the Hunger voice, another try comes in 30 to 60 s instead of
            // the full interval.
            if (!Director.May(Director.Voice.Hunger)) { NextAsk[ix] = Time.time + UnityEngine.Random.Range(30f, 60f); return; }
            NextAsk[ix] = Time.time + UnityEngine.Random.Range(AskMin, AskMax);
            Director.Spoke(Director.Voice.Hunger, 8f);
            // In 35% of asks a diet hint is requested; an empty hint falls through to the normal
            // ask.
            string hint = UnityEngine.Random.value < HintChance ? Satiety.Hint(p, item, munin) : null;
            if (!string.IsNullOrEmpty(hint))
                RavenSkills.SayFromShoulder(p, munin, hint);
            else {
                // the raven knows what it ate: a BAD meal casts a cloud over the ask
                string reason = Satiety.Zone(item) <= 1 ? Satiety.Say(p, munin, "hungry_bad") : null;
                if (string.IsNullOrEmpty(reason) && Plugin.Instance != null)
                    reason = Plugin.Instance.ComposeTagged(p, munin, "hungry_ask");
                if (!string.IsNullOrEmpty(reason))
                    RavenSkills.SayFromShoulder(p, munin, reason);
                else {
                    string[] pool = munin ? MuninAsks : HuginAsks;
                    int ask = UnityEngine.Random.Range(0, pool.Length);
                    // On a repeat the pick moves to the next line, wrapping around: in a pool of
                    // 5, a repeat of 4 becomes 0.
                    if (ask == LastLine[ix] && pool.Length > 1) ask = (ask + 1) % pool.Length;
                    LastLine[ix] = ask;
                    RavenSkills.SayFromShoulder(p, munin, pool[ask]);
                }
            }
        }
        // Ukrainian.
        private static readonly string[] HuginAsks = new[]
        {
            "Я тут подумав... а подумав я про їжу. Нагодуй мене.",
            "На голодний шлунок і думки не думаються. Де мій обід?",
            "Ти сьогодні вже ї{в|ла}. А я — ні. Помічаєш несправедливість?",
            "Я не скаржуся. Я просто дуже голосно голодний.",
            "Нагодуй мене — і я розповім тобі щось розумне. Можливо."
        };
        /// <summary>
        /// Used when munin is true; lines with {a|b} forms are passed as they are to
        /// SayFromShoulder.
        /// </summary>
        private static readonly string[] MuninAsks = new[]
        {
            "ЖРАТИ ДАЙ, СУКА.",
            "Ще годину без їжі — і я почну з твого вуха.",
            "Ти що, забу{в|ла}, що я теж хочу жерти?",
            "Нагодуй мене, або я сам візьму. З твоєї пики.",
            "Порожній шлунок — злий Мунін. А злий Мунін — це твої проблеми."
        };
    }
}

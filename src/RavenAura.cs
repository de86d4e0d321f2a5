using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    /// <summary>
    /// Cosmetic extras for grown ravens.
    ///
    /// From level 6 a raven carries a slow plume of motes: dark blue-black
    /// for Hugin, red embers for Munin. From level 7 the plume is denser and
    /// the motes are larger. None of it changes how the raven plays.
    ///
    /// Also holds the caw played when a raven comes back, and Hugin's and
    /// Munin's own requests for food while they are hungry.
    /// </summary>
    internal static class RavenAura
    {
        internal const int FromLevel = 6;

        private const string RpcBackHugin = "RavenWatch_BackFromOdinH";
        private const string RpcBackMunin = "RavenWatch_BackFromOdinM";

        private static Material _mat;

        /// <summary>
        /// Registers the caw played when a raven comes back. The caw is
        /// anchored to the owner.
        /// </summary>
        internal static void Register()
        {
            RavenFx.Register(RpcBackHugin, p => BackCaw(p, false));
            RavenFx.Register(RpcBackMunin, p => BackCaw(p, true));
        }

        internal static void BackFromOdin(Player p, bool munin)
        {
            if (p == null)
            {
                return;
            }

            // The caw plays locally through the callback and is sent to others through the Hugin
            // or Munin RPC name.
            RavenFx.Broadcast(munin ? RpcBackMunin : RpcBackHugin, p, x => BackCaw(x, munin));
        }

        private static void BackCaw(Player p, bool munin)
        {
            // Munin's caw is pitched lower, 0.95, than Hugin's, 1.45.
            try { ScreamFx.Caw(p, munin ? 0.95f : 1.45f, 1f); }
            catch (Exception e)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("Raven return caw failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Adds a new aura object on each call; calling twice on one raven gives two plumes.
        /// </summary>
        internal static void Attach(GameObject raven, bool munin, int level)
        {
            if (raven == null || level < FromLevel)
            {
                return;
            }

            try
            {
                Transform anchor = null;
                // Includes inactive children, so the anchor is found even if the bone is disabled.
                foreach (var t in raven.GetComponentsInChildren<Transform>(true))
                {
                    // The first transform named Spine1 wins; without one the plume sits at the
                    // raven's root.
                    if (t.name == "Spine1") { anchor = t; break; }
                }

                if (anchor == null)
                {
                    anchor = raven.transform;
                }

                var go = new GameObject("RavenWatch_Aura");
                go.transform.SetParent(anchor, false);

                var ps = go.AddComponent<ParticleSystem>();
                // A new ParticleSystem may start playing with default settings; stopping and
                // clearing first ensures the first motes use the settings below.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var top = level >= 7;
                var main = ps.main;
                main.loop = true;
                // Shape scaling lets the parent scale shrink the emitter shape, which the radius
                // division below compensates for.
                main.scalingMode = ParticleSystemScalingMode.Shape;
                // World space lets motes trail behind as the raven moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.06f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.012f, top ? 0.03f : 0.024f);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.015f);
                main.maxParticles = 30;
                main.startColor = munin
                    ? new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.07f, 0.05f, 0.75f), new Color(0.8f, 0.18f, 0.08f, 0.6f))
                    : new ParticleSystem.MinMaxGradient(new Color(0.05f, 0.06f, 0.1f, 0.75f), new Color(0.16f, 0.2f, 0.32f, 0.6f));

                var emission = ps.emission;
                emission.rateOverTime = top ? 3f : 1.5f;

                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // Dividing the radius by the anchor's scale keeps the plume at
                // a constant world size on scaled-down birds.
                var worldScale = Mathf.Max(0.0001f, anchor.lossyScale.x);
                shape.radius = 0.07f / worldScale;

                var col = new Gradient();
                col.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                var cot = ps.colorOverLifetime;
                cot.enabled = true;
                cot.color = new ParticleSystem.MinMaxGradient(col);

                var sz = ps.sizeOverLifetime;
                sz.enabled = true;
                // Motes shrink to 40% of their start size by the end of their life.
                sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.4f));

                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.03f;
                noise.frequency = 0.8f;

                var r = go.GetComponent<ParticleSystemRenderer>();
                var m = Mat();
                if (m != null)
                {
                    r.sharedMaterial = m;
                }

                ps.Play();
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed so a broken aura never stops the raven from
                // spawning.
                if (Plugin.Instance != null) { Plugin.Instance.Log("Raven aura failed: " + e.Message); }
            }
        }

        /// <summary>A soft round dot on an unlit sprite shader.</summary>
        internal static Material Dot()
        {
            return Mat();
        }

        private static Material Mat()
        {
            // The material and texture are built once and shared by every aura; HideAndDontSave
            // keeps them alive across scene loads.
            if (_mat != null) { return _mat; }

            var shader = Shader.Find("Sprites/Default");
            if (shader == null) { shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended"); }
            // With neither shader found no material is made and the renderer keeps its default.
            if (shader == null) { return null; }

            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Sampling at pixel centres keeps the dot symmetric on an even 32-pixel grid.
                    var fx = (x + 0.5f - 16f) / 16f;
                    var fy = (y + 0.5f - 16f) / 16f;
                    var d = Mathf.Clamp01(1f - Mathf.Sqrt(fx * fx + fy * fy));
                    // Alpha falls off as the square of the distance from centre: 1 at the middle,
                    // 0 at radius 16 pixels and beyond, e.g. halfway out d = 0.5 gives alpha 63.
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(d * d * 255f));
                }
            }

            tex.SetPixels32(px);
            tex.Apply();

            _mat = new Material(shader);
            _mat.mainTexture = tex;
            _mat.hideFlags = HideFlags.HideAndDontSave;
            return _mat;
        }

        /// <summary>
        /// While hungry a raven asks for food on its own, on one clock per
        /// raven. The director decides whether the ask may be spoken now;
        /// if not, it is held and tried again shortly.
        /// </summary>
        internal static float FirstAskMin = 600f, FirstAskMax = 900f, AskMin = 480f, AskMax = 720f;
        /// <summary>
        /// Index 0 is Hugin, 1 is Munin. -1 means no ask is scheduled; the first eligible tick then
        /// arms the clock instead of speaking.
        /// </summary>
        private static readonly float[] NextAsk = new float[] { -1f, -1f };
        private static readonly int[] LastLine = new int[] { -1, -1 };

        internal static void Reset()
        {
            NextAsk[0] = NextAsk[1] = -1f;
            LastLine[0] = LastLine[1] = -1;
        }

        internal static void Hungry(Player p, bool munin, ItemDrop.ItemData item)
        {
            var i = munin ? 1 : 0;
            var eligible = p != null && item != null
                // A raven that is hostile, fed, full or away has no business asking.
                && Trust.Active(item)
                && !Trust.Hostile(item)
                && !Trust.FedToday(item)
                && !Trust.Full(item)
                && !Trust.Away(item)
                && Shoulder.LocalModel(munin) != null;
            if (!eligible)
            {
                // Out of the window means out of the window: the next spell of
                // hunger starts the clock again rather than remembering this one.
                NextAsk[i] = -1f;
                return;
            }

            // The first ask of a hungry spell comes 600 to 900 seconds after hunger is first seen,
            // not at once.
            if (NextAsk[i] < 0f)
            {
                NextAsk[i] = Time.time + UnityEngine.Random.Range(FirstAskMin, FirstAskMax);
                return;
            }

            // Time.time is in seconds since startup; NextAsk holds an absolute time, so Reset is
            // needed whenever that clock base changes.
            if (Time.time < NextAsk[i]) { return; }

            // Held, not dropped - a skipped ask still happens once the line clears.
            if (!Director.May(Director.Voice.Hunger))
            {
                // A held ask is retried 30 to 60 seconds later rather than waiting a full
                // interval.
                NextAsk[i] = Time.time + UnityEngine.Random.Range(30f, 60f);
                return;
            }

            // The next interval is set before speaking, so a failure in composing or saying still
            // leaves the clock advanced.
            NextAsk[i] = Time.time + UnityEngine.Random.Range(AskMin, AskMax);
            // Registers the hunger voice for 8 units with the director, which gates the next May
            // check.
            Director.Spoke(Director.Voice.Hunger, 8f);

            // A composed line takes precedence if available, otherwise fall back to static
            var composed = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "hungry_ask") : null;
            // A composed line skips the stock pool and leaves LastLine untouched.
            if (!string.IsNullOrEmpty(composed)) { RavenSkills.SayFromShoulder(p, munin, composed); return; }

            // One pool per raven; the same line is not picked twice in a row.
            var lines = munin ? MuninAsks : HuginAsks;
            var n = UnityEngine.Random.Range(0, lines.Length);
            // If the random pick repeats the previous line, step to the next index, wrapping at
            // the end; a one-line pool may repeat.
            if (n == LastLine[i] && lines.Length > 1) { n = (n + 1) % lines.Length; }
            LastLine[i] = n;
            RavenSkills.SayFromShoulder(p, munin, lines[n]);
        }

        // Static fallback lines for each raven.
        private static readonly string[] HuginAsks = new string[]
        {
            "Я тут подумав... а подумав я про їжу. Нагодуй мене.",
            "На голодний шлунок і думки не думаються. Де мій обід?",
            "Ти сьогодні вже {їв|їла}. А я — ні. Помічаєш несправедливість?",
            "Я не скаржуся. Я просто дуже голосно голодний.",
            "Нагодуй мене — і я розповім тобі щось розумне. Можливо."
        };

        private static readonly string[] MuninAsks = new string[]
        {
            "ЖРАТИ ДАЙ, СУКА.",
            "Ще годину без їжі — і я почну з твого вуха.",
            "Ти що, {забув|забула}, що я теж хочу жерти?",
            "Нагодуй мене, або я сам візьму. З твоєї пики.",
            "Порожній шлунок — злий Мунін. А злий Мунін — це твої проблеми."
        };
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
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

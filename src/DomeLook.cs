/*
 * Builds and animates the visible part of one dome from a Dome.State. Make creates a game object
 * at the state's position and records the start time. Build then attaches a shell sphere with no
 * collider, a point light, two rune particle systems and a raven from DomeRaven.Make. Each frame,
 * Update scales the shell and light in with an ease-out, pulses them in the dome's last five
 * seconds, and after Close fades them out and finally destroys the object. The materials, rune
 * texture, shader and property block are static and built lazily, so every dome shares them; each
 * dome's tint goes through the property block.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    // Everything visible for one dome: a blue shell that grows in and fades
    // out, a blue point light, rune particles on the rim and in the air, and a
    // raven circling above the rim.
    internal class DomeLook : MonoBehaviour
    {
        /// <summary>
        /// Read by the shell tint every frame, but the light colour and rune start colours copy it
        /// once in Build, so a change reaches existing domes only through the shell.
        /// </summary>
        internal static Color Blue = new Color(0.35f, 0.62f, 1f);

        // How visibly the shell holds colour.
        internal static float ShellOpacity = 0.35f;

        /// <summary>
        /// Lazily built by Shell() and shared by every dome's shell renderer; it lives for the
        /// session because of HideAndDontSave.
        /// </summary>
        static Material _shell;
        static Material _runes;
        static Texture2D _runeTex;
        /// <summary>
        /// The radius is read again every Update, so the shell follows a changing radius; the light
        /// range and particle shapes take it only once in Build.
        /// </summary>
        Dome.State _s;
        Renderer _shellRenderer;
        Light _light;
        ParticleSystem _ring, _air;
        GameObject _raven;
        /// <summary>
        /// Time.time at Make; the grow timer counts from here.
        /// </summary>
        float _born;
        const float GrowSeconds = 0.6f;
        const float FadeSeconds = 1.2f;

        /// <summary>
        /// Returns null on any exception, so callers must accept a dome with no look.
        /// </summary>
        internal static DomeLook Make(Dome.State s)
        {
            try
            {
                GameObject g = new GameObject("RavenWatch_Dome");
                g.transform.position = s.Pos;
                DomeLook d = g.AddComponent<DomeLook>();
                d._s = s;
                d._born = Time.time;
                d.Build();
                RavenFx.Play("vfx_offering", s.Pos, Quaternion.identity);
                RavenFx.Play("sfx_offering", s.Pos, Quaternion.identity);
                return d;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Dome look failed: " + e.Message);
                return null;
            }
        }

        void Build()
        {
            // Radius sampled once for the light range and rune shapes.
            float r = _s.Radius;

            // The shell is only a look: no collider.
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider col = sphere.GetComponent<Collider>();
            if (col != null) Destroy(col);
            sphere.name = "shell";
            sphere.transform.SetParent(transform, false);
            // Starts almost invisible; Update overwrites this with 2 * radius * grow each frame,
            // because the sphere primitive has a diameter of 1.
            sphere.transform.localScale = Vector3.one * 0.01f;
            _shellRenderer = sphere.GetComponent<Renderer>();
            // The shared material is kept as is, so all domes draw with one material; the per-dome
            // alpha comes from the property block in Update.
            _shellRenderer.sharedMaterial = Shell();
            _shellRenderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            _shellRenderer.receiveShadows = false;

            // The cast: a point light that lives until the dome closes.
            GameObject lg = new GameObject("light");
            lg.transform.SetParent(transform, false);
            lg.transform.localPosition = Vector3.up * 2f;
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Blue;
            _light.range = r * 1.6f;
            // Dark at first; Update raises it to 0.9 * grow * fade.
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;

            // Either system is null when the rune texture cannot load; Update and Close check for
            // that.
            _ring = Runes("ring", r, true);
            _air = Runes("air", r, false);

            // Null when no raven model is found, or the owner's own shoulder model when it could
            // be borrowed; Close hands it to DomeRaven.Release either way.
            _raven = DomeRaven.Make(transform, _s);
        }

        // Rune particles: a thin circle on the rim, or a hemisphere of them
        // drifting inside the dome.
        ParticleSystem Runes(string name, float r, bool ring)
        {
            Material mat = RuneMaterial();
            if (mat == null) return null;
            GameObject g = new GameObject(name);
            g.transform.SetParent(transform, false);
            // Turns local +Z to world up, so the circle lies flat on the ground and the hemisphere
            // opens upward.
            g.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // A freshly added system starts playing, and Unity refuses to change the duration of a
            // playing system, so it is stopped and cleared before setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 5f;
            // World simulation leaves emitted runes where they spawned, even if the dome object
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = ring
                ? new ParticleSystem.MinMaxCurve(3.0f, 4.5f)
                : new ParticleSystem.MinMaxCurve(4.0f, 6.0f);
            main.startSpeed = ring
                ? new ParticleSystem.MinMaxCurve(0.05f, 0.2f)
                : new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
            main.startSize = ring
                ? new ParticleSystem.MinMaxCurve(0.35f, 0.55f)
                : new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                Blue, Color.Lerp(Blue, Color.white, 0.45f));
            // Caps sized to the steady state: ring 9 per second times up to 4.5 s is about 40, and
            // air 4 per second times up to 6 s is 24.
            main.maxParticles = ring ? 40 : 24;
            // Negative gravity makes the runes rise slowly.
            main.gravityModifier = ring ? -0.03f : -0.01f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = ring ? 9f : 4f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            if (ring)
            {
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = r;
                // Emits from only the outer 5% of the radius, giving a thin rim; the hemisphere's
                // thickness of 1 fills the whole volume.
                sh.radiusThickness = 0.05f;
            }
            else
            {
                sh.shapeType = ParticleSystemShapeType.Hemisphere;
                sh.radius = r * 0.85f;
                sh.radiusThickness = 1f;
            }
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // White colour keys keep the blue start colour, because colour over lifetime
            // multiplies it; alpha fades in over the first 20% of life, holds at about 0.9 to 0.7,
            // then fades out.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f),
                    new GradientAlphaKey(0.7f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            ParticleSystem.TextureSheetAnimationModule tex = ps.textureSheetAnimation;
            // One random rune of the 4x4 sheet, held for the particle's life.
            tex.enabled = true;
            tex.numTilesX = 4; tex.numTilesY = 4;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // The upper bound stays just under 16, so the random start frame never goes past tile
            // 15.
            tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 15.99f);
            tex.cycleCount = 1;
            ParticleSystemRenderer psr = g.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = mat; psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            ps.Play();
            return ps;
        }

        void Update()
        {
            float r = _s.Radius;
            // Ease-out: at half the grow time, for example, 1 - 0.5 * 0.5 gives 0.75.
            float grow = Mathf.Clamp01((Time.time - _born) / GrowSeconds);
            grow = 1f - (1f - grow) * (1f - grow);
            float fade = 1f;
            if (_closing >= 0f)
                fade = 1f - Mathf.Clamp01((Time.time - _closing) / FadeSeconds);
            else
            {
                // Over the last five seconds it pulses, ever quicker.
                float left = Dome.LeftOf(_s);
                // Pulse speed rises from 6 rad/s at 5 s left to 16 rad/s at 0 s left, and |sin|
                // keeps fade between 0.55 and 1, so only closing can hide the shell.
                if (left < 5f)
                    fade = 0.55f + 0.45f * Mathf.Abs(
                        Mathf.Sin(Time.time * (6f + (5f - left) * 2f)));
            }

            if (_shellRenderer != null)
            {
                // Diameter 2r; with r = 10 a fully grown shell is 20 units across.
                _shellRenderer.transform.localScale =
                    Vector3.one * (2f * r * grow);
                Material m = _shellRenderer.sharedMaterial;
                if (m != null)
                    m.mainTextureOffset = new Vector2(
                        Time.time * 0.01f, Time.time * 0.025f);
                // After Close this hides the shell once fade falls under 0.02, that is, past about
                // 1.18 s.
                _shellRenderer.enabled = fade > 0.02f;
                // Tint and fade per renderer, leaving the shared material alone.
                MaterialPropertyBlock mpb = Block;
                // One static block serves every dome, so it is cleared before each use.
                mpb.Clear();
                // Alpha is ShellOpacity times fade; at the pulse low, 0.35 * 0.55 is about 0.19.
                mpb.SetColor("_Color", new Color(
                    Blue.r, Blue.g, Blue.b, ShellOpacity * fade));
                _shellRenderer.SetPropertyBlock(mpb);
            }
            if (_light != null)
                _light.intensity = 0.9f * grow * fade;
            // 7.2 s is the 1.2 s fade plus the longest air rune lifetime of 6 s, so world-space
            // runes already emitted can die out before their parent goes.
            if (_closing >= 0f && Time.time - _closing > 7.2f)
                Destroy(gameObject);
        }

        /// <summary>
        /// Created on first use and shared by all domes.
        /// </summary>
        static MaterialPropertyBlock Block =>
            _block ?? (_block = new MaterialPropertyBlock());
        static MaterialPropertyBlock _block;

        /// <summary>
        /// Negative means open; otherwise it holds the Time.time when Close ran.
        /// </summary>
        float _closing = -1f;
        internal void Close(bool burst)
        {
            // A second Close does nothing, and the Unity null check skips a component that is
            // already destroyed.
            if (_closing >= 0f || this == null) return;
            _closing = Time.time;
            // StopEmitting lets living runes finish their lifetime rather than vanish.
            if (_ring != null) _ring.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (_air != null)
                _air.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // A stand-in still on the dome leaves with the raven's despawn effect.
            bool raven = _raven != null && _raven.transform.parent == transform;
            if (raven)
            {
                Raven r = Shoulder.Template(false);
                if (r != null && r.m_despawnEffect != null)
                    r.m_despawnEffect.Create(_raven.transform.position,
                        Quaternion.identity);
            }
            // Release ignores null, starts a borrowed raven flying home, and destroys any other
            // raven after 0.1 s.
            DomeRaven.Release(_raven);
            _raven = null;
            // `burst` false skips the burst of light; the flap sounds either way.
            if (burst)
                RavenFx.Play("vfx_offering", _s.Pos + Vector3.up, Quaternion.identity);
            RavenFx.Play("sfx_raven_flap", _s.Pos, Quaternion.identity);
        }

        // Sprites/Default first, legacy alpha-blended particles as the fallback.
        static Shader _shader;
        /// <summary>
        /// Cached after the first success; if both lookups fail, every call repeats them and logs
        /// again.
        /// </summary>
        static Shader BlendShader()
        {
            if (_shader != null) return _shader;
            _shader = Shader.Find("Sprites/Default");
            if (_shader == null)
                _shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Dome shader: "
                    + (_shader != null ? _shader.name : "none"));
            return _shader;
        }

        static Material Shell()
        {
            if (_shell != null) return _shell;
            // Repeat wrap lets the scrolling offset from Update tile seamlessly.
            Texture2D tex = new Texture2D(128, 64, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            // A fixed seed gives the same shell texture on every run.
            System.Random rnd = new System.Random(7);
            float[] rough = new float[128];
            // One random value per column, so rough patches run as vertical strips.
            for (int x = 0; x < 128; x++) rough[x] = (float)rnd.NextDouble();
            for (int y = 0; y < 64; y++)
            {
                float tt = y / 63f;
                // Bright equator line, dim body, fading bands.
                float lines = Mathf.Pow(1f - Mathf.Abs(tt - 0.5f) * 2f, 6f);
                // 0.35 at the bottom row down to 0.15 at the top row.
                float band = Mathf.Lerp(0.35f, 0.15f, tt);
                for (int x = 0; x < 128; x++)
                {
                    // Torn, cloud-like rough patches.
                    float patch = Mathf.Clamp01(rough[x] * 2.2f - 1.6f)
                        * (0.5f + 0.5f * Mathf.Sin(tt * 40f + x * 0.3f));
                    // At the equator, band 0.25 * 0.5 + 0.9 gives 1.025, which clamps to 1.
                    float a = Mathf.Clamp01(band * 0.5f + lines * 0.9f + patch * 0.35f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            // Builds the mipmaps and drops the CPU copy; after this the texture can no longer be
            // written.
            tex.Apply(true, true);
            // White texture, alpha as the opacity; the colour comes from the tint.
            _shell = new Material(BlendShader());
            _shell.name = "RavenWatch dome shell";
            _shell.mainTexture = tex;
            _shell.hideFlags = HideFlags.HideAndDontSave;
            // The base tint; the property block overrides _Color for each renderer every frame.
            _shell.color = new Color(Blue.r, Blue.g, Blue.b, ShellOpacity);
            _shell.renderQueue = 3100;
            return _shell;
        }

        /// <summary>
        /// Gives other classes the same shared rune material; it can be null.
        /// </summary>
        internal static Material RuneMaterialPublic()
        {
            return RuneMaterial();
        }

        static Material RuneMaterial()
        {
            if (_runes != null) return _runes;
            // When loading fails, both stay null, so the next call tries again.
            if (_runeTex == null) _runeTex = LoadRunes();
            if (_runeTex == null) return null;
            _runes = new Material(BlendShader());
            _runes.name = "RavenWatch dome runes";
            _runes.mainTexture = _runeTex;
            _runes.hideFlags = HideFlags.HideAndDontSave;
            return _runes;
        }

        // The rune sheet ships as an embedded resource.
        static Texture2D LoadRunes()
        {
            try
            {
                // A missing resource gives a null stream, hence no rune texture and no rune
                // particles.
                using (System.IO.Stream st = typeof(DomeLook).Assembly
                    .GetManifestResourceStream("RavenWatch.runes.png"))
                {
                    if (st == null) return null;
                    byte[] data = new byte[st.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so it loops until the buffer is
                    // full or the stream ends.
                    while (read < data.Length)
                    {
                        int n = st.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    // A false result from Decode discards the texture.
                    if (!AbilityIcons.Decode(tex, data)) return null;
                    // Clamp stops the sheet's edge tiles from sampling the opposite edge.
                    tex.wrapMode = TextureWrapMode.Clamp;
                    return tex;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Dome runes failed: " + e.Message);
                return null;
            }
        }
    }
}

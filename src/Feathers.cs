using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    // Raven feathers, dispersed. Particle systems share a small texture sheet: fine ones that
    // loop around the player or trail behind a bird, and bursts that scatter outward. Both face
    // the camera, both are unlit, and every particle uses this mod's own sprite sheet, since
    // Valheim's own default sprite is a flat white square. A read failure only means no
    // feathers: the birds themselves are loaded from the game and never depend on this.
    internal static class Feathers
    {
        /// <summary>
        /// Loaded at most once: the flag is set before the attempt, so a sheet that fails to load
        /// stays null and is never retried.
        /// </summary>
        private static Material _mat;
        private static bool _looked;
        private static Material _smoke;
        private static bool _smokeLooked;
        private static List<AudioClip> _vanishClips;
        private static AudioSource _vanishLike;

        /// <summary>
        /// The sheet is 2x2 tiles. Make calls this before reading _tilesX and _tilesY, so every
        /// feather system picks up the tiling.
        /// </summary>
        internal static Material Feather()
        {
            if (!_looked)
            {
                _looked = true;
                _mat = Sheet("RavenWatch.feathers.png", "RavenWatch feathers");
                // Set even when the load fails. That is harmless, because Make returns null before
                // it uses the tiles when the material is null.
                _tilesX = 2;
                _tilesY = 2;
            }
            return _mat;
        }

        /// <summary>
        /// Like Feather: one attempt, and a null result is kept.
        /// </summary>
        internal static Material Smoke()
        {
            if (!_smokeLooked)
            {
                _smokeLooked = true;
                _smoke = Sheet("RavenWatch.smoke.png", "RavenWatch smoke");
            }
            return _smoke;
        }

        /// <summary>
        /// Builds an unlit sprite material from an embedded PNG. Returns null, after logging, when
        /// the resource, the shader or the decode is missing or fails.
        /// </summary>
        private static Material Sheet(string resource, string name)
        {
            try
            {
                byte[] bytes = null;
                using (Stream s = typeof(Feathers).Assembly.GetManifestResourceStream(resource))
                {
                    if (s != null)
                    {
                        bytes = new byte[s.Length];
                        // Stream.Read may return fewer bytes than asked for, so it loops until the
                        // buffer is full. A zero read ends the loop early and leaves the rest of
                        // the buffer zeroed.
                        int off = 0;
                        while (off < bytes.Length)
                        {
                            int n = s.Read(bytes, off, bytes.Length - off);
                            if (n <= 0) break;
                            off += n;
                        }
                    }
                }
                // The 2x2 size is only a placeholder until the decode fills the texture.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                Shader shader = Shader.Find("Sprites/Default");
                if (bytes == null || shader == null || !AbilityIcons.Decode(tex, bytes))
                {
                    if (Plugin.Instance != null) Plugin.Instance.Log(name + ": the sheet could not be loaded");
                    return null;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                // Bilinear keeps the 2x2 sheet from crawling along the feather edges.
                tex.filterMode = FilterMode.Bilinear;

                Material mat = new Material(shader);
                mat.name = name;
                mat.mainTexture = tex;
                // Kept out of the hierarchy and out of scene unloads, so the cached material
                // outlives scene changes.
                mat.hideFlags = HideFlags.HideAndDontSave;
                return mat;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log(name + " failed: " + e.Message);
                return null;
            }
        }

        // A particle system that follows whatever it was given, and gets out of the way
        // quietly when its subject is gone rather than orbiting an empty space.
        internal class Follow : UnityEngine.MonoBehaviour
        {
            internal Transform Target;
            void LateUpdate()
            {
                // Unity's overloaded != treats a destroyed object as null, so this branch runs
                // only while the subject still exists.
                if (Target != null) transform.position = Target.position;
                else if (!object.ReferenceEquals(Target, null))
                {
                    // A vanished body, not a destroyed one: stay at the spot until
                    // the feathers thin out, then come away.
                    Target = null;
                    // Reached when the field still holds a reference whose Unity object has been
                    // destroyed. Clearing Target means the delayed destroy is scheduled only once.
                    UnityEngine.Object.Destroy(gameObject, 2f);
                }
            }
        }

        /// <summary>
        /// A one-shot feather system with no emission of its own. Callers add bursts or rates.
        /// Returns null when the feather material or the parent is missing.
        /// </summary>
        internal static ParticleSystem Make(Transform parent, string name, Vector3 local)
        {
            Material mat = Feather();
            if (mat == null || parent == null) return null;

            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // AddComponent can start the system at once. Stopping and clearing first lets the
            // settings below apply before anything is emitted.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // Local, so a flock of feathers moves with its holder as one thing.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.28f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = Palette();
            // Every particle is tinted from the palette below, charcoal, slate or ash,
            // and those are the shades that reach a screen.
            main.gravityModifier = 0f;

            var em = ps.emission;
            // Zero, so only the bursts or rates a caller sets will emit.
            em.rateOverTime = 0f;

            // A feather keeps turning as it falls, which is the whole of why they read
            // as thrown small things rather than bits of brown confetti.
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

            // Tiling is used only once the sheet has been found (2x2). With a 1x1 sheet, every
            // particle uses the whole texture.
            if (_tilesX * _tilesY > 1)
            {
                var tex = ps.textureSheetAnimation;
                tex.enabled = true;
                tex.numTilesX = _tilesX;
                tex.numTilesY = _tilesY;
                tex.animation = ParticleSystemAnimationType.WholeSheet;
                tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                // The top of the range stays just under the tile count, so the random frame never
                // reaches a tile past the last. For 2x2 it is 0 to 3.99, which lands on frames 0
                // to 3.
                tex.startFrame = new ParticleSystem.MinMaxCurve(0f, _tilesX * _tilesY - 0.01f);
            }

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            // Billboard, which is what makes them feathers falling rather than cards.
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        // The feather's own colour, multiplied with the sprite's: charcoal, slate, a dull
        // blue, a warmer umber streak here and there, and ash.
        static ParticleSystem.MinMaxGradient Palette()
        {
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[]
            {
                new GradientColorKey(new Color(0.22f, 0.22f, 0.25f), 0f),    // charcoal
                new GradientColorKey(new Color(0.42f, 0.43f, 0.48f), 0.25f), // slate
                new GradientColorKey(new Color(0.24f, 0.28f, 0.42f), 0.5f),  // dull blue
                new GradientColorKey(new Color(0.38f, 0.3f, 0.26f), 0.75f),  // burnt umber
                new GradientColorKey(new Color(0.62f, 0.63f, 0.68f), 1f),    // ash
            }, new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 1f),
            });
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }

        /// <summary>
        /// White throughout, with alpha rising from 0 to 1 by inAt, held until outFrom, and falling
        /// to 0 at the end of life. Both arguments are fractions of lifetime and inAt should stay
        /// below outFrom.
        /// </summary>
        static Gradient Fade(float inAt, float outFrom)
        {
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f),
            }, new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inAt),
                new GradientAlphaKey(1f, outFrom), new GradientAlphaKey(0f, 1f),
            });
            return g;
        }

        // How many, over how long to gather (seconds), and how large the gathering feathers are.
        internal static int InCount = 36;
        internal static float InSeconds = 1.7f;
        internal static float InSize = 2.0f;
        // Feathers that follow once the bird is there: sparser than the appearing burst.
        internal static float OrbitPerSecond = 4f;
        // The sheet's tiles; set to 2x2 once the feather sheet has been looked up.
        private static int _tilesX = 1;
        private static int _tilesY = 1;
        // The spell's framing, as the player chooses it
        internal static int RingCount = 120, LandCount = 45;
        internal static float RingRadius = 4f, LandRadius = 2.2f;
        // The ring starts a little above the ground.
        internal static float RingHeight = 0.25f;
        // The leap's feathers, proportionally bigger: at normal size they vanished into the dust
        // around them.
        internal static float LeapFeatherSize = 1.5f;

        // The colour the rune glyphs are tinted with.
        internal static readonly Color MuninRune = new Color(0.55f, 0.57f, 0.62f, 1f);

        // Wings spread: how many feathers the gust throws; the runes are a third of that.
        internal static int GustFeathers = 110;
        // The player's feet, measured over the ground they walk. Measuring by distance keeps
        // the feathers separate at whatever pace they are making, so the trail stops where
        // the feet stop.
        internal static float FootFeathersPerMetre = 7.2f, FootRunesPerMetre = 2.4f;

        // Hugin's trail: pale steel going paler. Munin's: near black going a little lighter.
        internal static readonly Color HuginTrailA = new Color(0.55f, 0.57f, 0.62f, 1f), HuginTrailB = new Color(0.72f, 0.74f, 0.8f, 1f);
        internal static readonly Color MuninTrailA = new Color(0.08f, 0.07f, 0.09f, 1f), MuninTrailB = new Color(0.2f, 0.18f, 0.21f, 1f);

        // How many trail feathers per metre the bird flies.
        internal static float TrailPerMetre = 1.2f;

        /// <summary>
        /// The appearing effect: sound first, then feathers drawn in from a 3.3 m sphere onto a
        /// point above the feet. With a null player nothing happens. With no feather material only
        /// the sound plays.
        /// </summary>
        internal static void In(Player p)
        {
            if (p == null) return;
            // The vanishing sound played backwards, ending as the feathers have gathered.
            VanishSoundBack(p, Mathf.Max(0.2f, InSeconds));
            if (Feather() == null) return;
            Transform root = Holder(p, "RavenWatch_ShadowInRoot");
            // The home point the burst starts at and converges on, a little above the feet.
            ParticleSystem dust = Make(root, "RavenWatch_ShadowIn", Vector3.up * 1.1f);
            if (dust == null) return;
            // Clamped to the same 0.2 s floor as the sound, so the sound and the gathering end
            // together.
            float dur = Mathf.Max(0.2f, InSeconds);

            var main = dust.main;
            main.duration = 0.3f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.16f * InSize, 0.28f * InSize);
            // Long-lived, so they converge one after another over the whole window, launched
            // towards the home point at a speed that brings them in from the sphere's surface.
            main.startLifetime = new ParticleSystem.MinMaxCurve(dur * 0.9f, dur);
            // Negative: towards the point.
            main.startSpeed = new ParticleSystem.MinMaxCurve(-3.3f / dur * 1.05f, -3.3f / dur * 0.85f);
            main.maxParticles = InCount;

            // A sphere around the home point: they fall in from every direction.
            var shape = dust.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 3.3f;
            shape.radiusThickness = 0f; // the surface only

            var em = dust.emission;
            // Burst counts are shorts, so an InCount above 32767 would wrap.
            em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)InCount) });

            var col = dust.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.25f, 0.7f));

            // Small as they gather, which is what makes them look closed around something
            // rather than racing past it.
            var size = dust.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.35f)));

            dust.Play();
            // Removes the follower root along with the system, one second after the last feather
            // can have died.
            UnityEngine.Object.Destroy(dust.transform.parent.gameObject, dur + 1f);
        }

        // The clips of the raven template's despawn effect, gathered once, and the first audio
        // source found there, whose settings the reversed sound plays with.
        static void FindVanish()
        {
            // Gathered once. A missing template sets the list back to null, so the next call tries
            // again. A template with no clips keeps its empty list.
            if (_vanishClips != null) return;
            _vanishClips = new List<AudioClip>();
            Raven tpl = Shoulder.Template(false);
            if (tpl == null || tpl.m_despawnEffect == null || tpl.m_despawnEffect.m_effectPrefabs == null)
            {
                _vanishClips = null;
                return;
            }
            foreach (EffectList.EffectData fx in tpl.m_despawnEffect.m_effectPrefabs)
            {
                if (fx == null || fx.m_prefab == null) continue;
                AudioSource src = fx.m_prefab.GetComponentInChildren<AudioSource>(true);
                if (src == null) continue;
                // Only the first audio source found is kept. Its settings are what the reversed
                // sound plays with.
                if (_vanishLike == null) _vanishLike = src;
                ZSFX sfx = fx.m_prefab.GetComponentInChildren<ZSFX>(true);
                // A ZSFX's clip list is preferred over the source's single clip. Duplicates are
                // skipped in both cases.
                if (sfx != null && sfx.m_audioClips != null)
                {
                    foreach (AudioClip clip in sfx.m_audioClips)
                        if (clip != null && !_vanishClips.Contains(clip)) _vanishClips.Add(clip);
                }
                else if (src.clip != null && !_vanishClips.Contains(src.clip)) _vanishClips.Add(src.clip);
            }
            if (Plugin.Instance != null) Plugin.Instance.Log("Shadow sound: " + _vanishClips.Count + " variant(s) of Hugin's vanishing to play backwards");
        }

        // Has the reversed copies of the vanishing clips made ahead of time.
        internal static void PrepareVanish()
        {
            try
            {
                // Exceptions are logged and swallowed, so a failure here never stops the effect
                // that called it.
                FindVanish();
                if (_vanishClips != null)
                {
                    foreach (AudioClip clip in _vanishClips) SoundBack.Prepare(clip);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Shadow sound prepare failed: " + e.Message);
            }
        }

        // A reversed vanishing clip, picked at random among those already prepared, that ends
        // endIn seconds from now. With none ready yet, the preparing is started and the
        // forward sound plays instead.
        static void VanishSoundBack(Player p, float endIn)
        {
            FindVanish();
            // Only clips whose reversed copy already exists are candidates. Preparing is never
            // waited on here.
            List<AudioClip> ready = new List<AudioClip>();
            if (_vanishClips != null)
            {
                foreach (AudioClip clip in _vanishClips)
                    if (SoundBack.Get(clip) != null) ready.Add(clip);
            }
            Vector3 at = p.transform.position + Vector3.up * 1.1f;
            if (ready.Count == 0)
            {
                // With nothing ready yet, preparing starts now and the forward sound covers this
                // cast.
                PrepareVanish();
                VanishSound(at);
                return;
            }
            SoundBack.PlayEndingAt(SoundBack.Get(ready[UnityEngine.Random.Range(0, ready.Count)]), _vanishLike, at, p.transform, endIn);
        }

        // The sound of the raven template's own despawn effects, played at a point with
        // everything visible in them hidden. If they cannot be found, nothing plays.
        internal static void VanishSound(Vector3 at)
        {
            // Each despawn prefab that carries audio is spawned at the point, and its visible
            // parts are switched off at once.
            try
            {
                Raven tpl = Shoulder.Template(false);
                if (tpl == null || tpl.m_despawnEffect == null || tpl.m_despawnEffect.m_effectPrefabs == null) return;
                foreach (EffectList.EffectData fx in tpl.m_despawnEffect.m_effectPrefabs)
                {
                    if (fx == null || fx.m_prefab == null || fx.m_prefab.GetComponentInChildren<AudioSource>(true) == null) continue;
                    GameObject burst = UnityEngine.Object.Instantiate(fx.m_prefab, at, Quaternion.identity);
                    // Nothing of it is seen: only its sound is wanted.
                    float life = 2f;
                    foreach (ParticleSystem g in burst.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        g.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        g.gameObject.SetActive(false);
                    }
                    foreach (Renderer r in burst.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    foreach (AudioSource s in burst.GetComponentsInChildren<AudioSource>(true))
                        if (s.clip != null) life = Mathf.Max(life, s.clip.length + 0.5f);
                    // A prefab with its own TimedDestruction is left to remove itself.
                    if (burst.GetComponent<TimedDestruction>() == null) UnityEngine.Object.Destroy(burst, life);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Shadow sound failed: " + e.Message);
            }
        }

        // A steady extra few over the shoulders, so Hugin is "a stream of black feathers"
        // and not only the moment she arrives.
        internal static ParticleSystem Orbit(Player p)
        {
            if (p == null || Feather() == null) return null;
            ParticleSystem ps = Make(Holder(p, "RavenWatch_ShadowOrbitRoot"), "RavenWatch_ShadowOrbit", Vector3.up * 0.9f);
            if (ps == null) return null;
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.0f, 4.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            // Capped at 16. At 4 per second and an average life of about 3.1 s, around 12 are
            // alive at once, so the cap is rarely reached.
            main.maxParticles = 16;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.05f;
            shape.radiusThickness = 0.55f; // not every one keeps to the rim
            // The 90 degree turn lays the emitter circle flat on the ground.
            shape.rotation = new Vector3(90f, 0f, 0f);
            shape.position = new Vector3(0f, 0f, 0f);
            shape.randomPositionAmount = 0.35f;
            var em = ps.emission;
            em.rateOverTime = OrbitPerSecond;
            // Free to rise as well as drift: the ring wraps the figure rather than sitting at
            // her middle.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.08f, 0.22f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(-0.9f, 2.2f);
            vel.radial = new ParticleSystem.MinMaxCurve(-0.08f, 0.1f);
            Breeze(ps, 0.35f, 0.45f, 0.25f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.2f, 0.75f));
            ps.Play();
            return ps;
        }

        // Slate, steel, cold grey and ash, for Hugin. Munin has her own palette below.
        static ParticleSystem.MinMaxGradient HuginPalette()
        {
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[]
            {
                new GradientColorKey(new Color(0.42f, 0.45f, 0.55f), 0f),     // slate
                new GradientColorKey(new Color(0.6f, 0.62f, 0.68f), 0.35f),  // steel
                new GradientColorKey(new Color(0.5f, 0.52f, 0.58f), 0.65f),  // cold grey
                new GradientColorKey(new Color(0.82f, 0.84f, 0.88f), 1f),    // ash, near-white
            }, new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f),
            });
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }

        // Feathers thrown out in a ring under Hugin as she cast the spell: emitted on a flat
        // circle and fanned outward along the ground, rising only a little.
        internal static void Ring(Vector3 feet, int count, float radius)
        {
            GameObject go = new GameObject("RavenWatch_LeapRingRoot");
            go.transform.position = feet + Vector3.up * RingHeight;
            ParticleSystem ps = Make(go.transform, "RavenWatch_LeapRing", Vector3.zero);
            if (ps == null) { UnityEngine.Object.Destroy(go); return; }
            // How far a feather travels under the drag below over its life, so the burst's
            // extent runs in metres.
            float sf = (1f - Mathf.Exp(-2.4f)) / 1.5f;
            var main = ps.main;
            main.duration = 0.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.36f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.4f / sf, radius / sf);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f * LeapFeatherSize, 0.24f * LeapFeatherSize);
            main.startColor = HuginPalette();
            main.gravityModifier = 0.06f;
            // count is cast to short for the burst below, so it must stay within 32767.
            main.maxParticles = count;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.8f;
            shape.radiusThickness = 1f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Only the rise is added. Zero x and z leave the outward spread to the start speed.
            vel.y = new ParticleSystem.MinMaxCurve(0.1f, 1.6f);

            var em = ps.emission;
            em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)count) });

            // Strong drag, so the feathers land in about a second rather than streaming past the player.
            Drag(ps, 1.5f);
            Breeze(ps, 0.6f, 0.7f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.05f, 0.6f));
            ps.Play();
            // 2.6 s outlasts the longest feather life of 1.6 s, so nothing is cut off mid-flight.
            UnityEngine.Object.Destroy(go, 2.6f);
        }
        // Landing dust: the softened smoke sheet, in a ground-level puff.
        internal static void Dust(Vector3 feet, int count, float radius)
        {
            Material mat = Smoke();
            // Without the smoke sheet there is no dust. The feathers are not affected.
            if (mat == null) return;
            GameObject go = new GameObject("RavenWatch_Dust");
            go.transform.position = feet + Vector3.up * 0.3f;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Measured in horizontal metres, as the feathers are: the distance a puff covers
            // under the drag below.
            float sf = (1f - Mathf.Exp(-4f)) / 2f;
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.3f / sf, radius / sf);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.78f, 0.78f, 0.8f, 0.4f), new Color(0.62f, 0.63f, 0.66f, 0.3f));
            // Slightly negative, so the dust lifts a little as it spreads.
            main.gravityModifier = -0.01f;
            main.maxParticles = count;

            var em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)count) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.5f;
            shape.radiusThickness = 1f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            // Short, so the puff settles near the feet instead of sliding past them.
            Drag(ps, 2f);
            var szm = ps.sizeOverLifetime;
            szm.enabled = true;
            szm.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 2.2f)));

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.12f, 0.35f));

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var tex = ps.textureSheetAnimation;
            tex.enabled = true;
            tex.numTilesX = 2;
            tex.numTilesY = 2;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // The smoke sheet is treated as 2x2, so the random frame runs from 0 to 3.99.
            tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);

            ps.Play();
            UnityEngine.Object.Destroy(go, 3f);
        }

        // A light stream of Hugin-coloured feathers behind the player during the leap: a loop that
        // follows the player, sheds over time and over distance, and leaves the feathers in the
        // player's wake rather than on the spot the leap began.
        internal static ParticleSystem FeetTrail(Player p)
        {
            if (p == null) return null;
            GameObject go = new GameObject("RavenWatch_LeapTrailRoot");
            go.transform.position = p.transform.position;
            // The follower root moves with the player while world space leaves emitted feathers
            // behind. That is what produces the wake.
            ParticleSystem ps = Make(go.transform, "RavenWatch_LeapTrail", Vector3.up * 0.15f);
            if (ps == null) { UnityEngine.Object.Destroy(go); return null; }
            go.AddComponent<Follow>().Target = p.transform;
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f * LeapFeatherSize, 0.15f * LeapFeatherSize);
            main.startColor = HuginPalette();
            main.gravityModifier = 0.05f;
            main.maxParticles = 90;

            var em = ps.emission;
            em.rateOverTime = 2f;
            // Sheds 3 per metre while moving, plus 2 per second, so standing still still leaves a
            // few.
            em.rateOverDistance = 3f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.25f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            // Part of the follower's speed where the particles are born, so the feathers
            // spread behind the player without staying glued to the feet.
            var inh = ps.inheritVelocity;
            inh.enabled = true;
            inh.mode = ParticleSystemInheritVelocityMode.Initial;
            inh.curve = new ParticleSystem.MinMaxCurve(0.35f);

            Drag(ps, 1.2f);
            Breeze(ps, 0.25f, 0.8f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.1f, 0.55f));
            ps.Play();
            return ps;
        }

        static ParticleSystem.MinMaxGradient MuninPalette()
        {
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[]
            {
                new GradientColorKey(new Color(0.12f, 0.11f, 0.13f), 0f),    // near black
                new GradientColorKey(new Color(0.3f, 0.3f, 0.33f), 0.35f),  // mid grey
                new GradientColorKey(new Color(0.32f, 0.2f, 0.18f), 0.65f),  // brown
                new GradientColorKey(new Color(0.18f, 0.2f, 0.28f), 1f),     // dull blue-black
            }, new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f),
            });
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }

        /// <summary>
        /// Like Make, but for the rune sheet, treated as 4x4 glyph tiles. Returns null when the
        /// rune material or the parent is missing.
        /// </summary>
        internal static ParticleSystem MakeRunes(Transform parent, string name, Vector3 local)
        {
            Material mat = DomeLook.RuneMaterialPublic();
            if (mat == null || parent == null) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Upright: the billboarding below stands every glyph up, and the rotation is
            // then only a slight tilt about the view axis.
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(MuninRune, Color.Lerp(MuninRune, Color.white, 0.3f));
            main.gravityModifier = 0f;

            var em = ps.emission;
            em.rateOverTime = 0f;

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

            var tex = ps.textureSheetAnimation;
            tex.enabled = true;
            tex.numTilesX = 4;
            tex.numTilesY = 4;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // 0 to 15.99 picks any of the 16 tiles, never one past the last.
            tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 15.99f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        // A fixed drag, independent of particle size and speed, so the feathers of one burst
        // stop together rather than strewn along a curve.
        static void Drag(ParticleSystem ps, float drag)
        {
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            // The limit is high enough that it is never reached, so only the drag slows the
            // particles.
            lim.limit = new ParticleSystem.MinMaxCurve(100f);
            lim.drag = new ParticleSystem.MinMaxCurve(drag);
            // With both multipliers off, every particle loses speed at the same rate regardless of
            // size or speed. That keeps the distance formula in Ring and Dust valid.
            lim.multiplyDragByParticleSize = false;
            lim.multiplyDragByParticleVelocity = false;
        }

        // The air their own flight moves them through: each one drifts on its own noise, so
        // the feathers read as moving in air rather than as props.
        static void Breeze(ParticleSystem ps, float strength, float frequency, float scroll = 0f)
        {
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(strength);
            noise.frequency = frequency;
            // Zero leaves Unity's scroll speed untouched rather than setting it.
            if (scroll > 0f) noise.scrollSpeed = scroll;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;
        }

        // Wings going down: a wedge of dark plumage and runes opening out behind the player,
        // always in Munin's dark colours.
        internal static void Gust(Player p)
        {
            if (p == null || Feather() == null) return;
            GameObject root = new GameObject("RavenWatch_WingsGust");
            // Faces backwards from where the player looks, flattened to the ground and tipped
            // slightly up.
            root.transform.position = p.transform.position + Vector3.up * 1f;
            root.transform.rotation = Quaternion.LookRotation(
                -Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized + Vector3.up * 0.15f,
                Vector3.up);
            // Feathers and runes together: the same wedge twice over, with a third as many runes.
            int featherN = GustFeathers, runeN = Mathf.Max(1, GustFeathers / 3);
            ParticleSystem feathers = Make(root.transform, "RavenWatch_WingsGustFeathers", Vector3.zero);
            if (feathers != null) GustShape(feathers, featherN, 0.14f, 0.32f, MuninPalette());
            ParticleSystem runes = MakeRunes(root.transform, "RavenWatch_WingsGustRunes", Vector3.zero);
            if (runes != null) GustShape(runes, runeN, 0.12f, 0.22f, new ParticleSystem.MinMaxGradient(MuninRune, Color.Lerp(MuninRune, Color.white, 0.3f)));
            // 3.6 s covers the longest life of 2.8 s plus the 0.2 s last burst.
            UnityEngine.Object.Destroy(root, 3.6f);
        }

        static void GustShape(ParticleSystem ps, int count, float sizeMin, float sizeMax, ParticleSystem.MinMaxGradient color)
        {
            var main = ps.main;
            main.loop = false;
            main.duration = 0.4f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.75f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = color;
            main.gravityModifier = 0.05f;
            main.maxParticles = count;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 28f;
            sh.radius = 0.55f;
            sh.radiusThickness = 1f; // the body, not the edge of the wedge
            var em = ps.emission;
            // A decaying burst (densest first), not one at a time over the whole: it is what reads as
            // a stream.
            int b0 = Mathf.RoundToInt(count * 0.5f), b1 = Mathf.RoundToInt(count * 0.3f), b2 = Mathf.Max(0, count - b0 - b1);
            em.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)b0),
                new ParticleSystem.Burst(0.09f, (short)b1),
                new ParticleSystem.Burst(0.2f, (short)b2),
            });
            Drag(ps, 0.6f);
            Breeze(ps, 0.5f, 0.8f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.05f, 0.7f));
            ps.Play();
        }

        // Dark feathers and runes shed from a foot as the player walks, mostly by distance
        // covered and a little over time.
        internal static void FootStream(Transform foot)
        {
            ParticleSystem feathers = Make(foot, "RavenWatch_WingsFootFeathers", Vector3.zero);
            if (feathers != null)
            {
                Stream(feathers, FootFeathersPerMetre, 1f, 240);
                var m = feathers.main;
                m.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
                m.startColor = MuninPalette();
            }
            ParticleSystem runes = MakeRunes(foot, "RavenWatch_WingsFootRunes", Vector3.up * 0.1f);
            if (runes != null)
            {
                Stream(runes, FootRunesPerMetre, 0.3f, 80);
                var m = runes.main;
                m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            }
        }

        static void Stream(ParticleSystem ps, float perMetre, float perSecond, int max)
        {
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            // World space overrides Make's local setting, so shed feathers stay where they fell
            // instead of moving with the foot.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 1.2f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.02f, 0.1f);
            main.maxParticles = max;
            var em = ps.emission;
            em.rateOverTime = perSecond;
            em.rateOverDistance = perMetre;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.2f;
            // The foot's own velocity, so a quick step trails further than a slow one.
            var inh = ps.inheritVelocity;
            inh.enabled = true;
            inh.mode = ParticleSystemInheritVelocityMode.Initial;
            inh.curve = new ParticleSystem.MinMaxCurve(0.05f, 0.45f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.45f, 0.45f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.45f, 0.45f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.15f, 0.55f);
            Drag(ps, 1.3f);
            Breeze(ps, 0.55f, 0.9f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.08f, 0.55f));
            ps.Play();
        }

        // A continuous stream of feathers following a raven, like a comet's tail: released where
        // it is now, they fall and fade as it moves on ahead.
        internal static ParticleSystem Trail(Transform raven, bool munin)
        {
            if (raven == null) return null;
            GameObject go = new GameObject("RavenWatch_StrikeTrailRoot");
            go.transform.position = raven.position;
            ParticleSystem ps = Make(go.transform, "RavenWatch_StrikeTrail", Vector3.zero);
            if (ps == null) { UnityEngine.Object.Destroy(go); return null; }
            go.AddComponent<Follow>().Target = raven;
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Scale applies to the emitter shape only, not to the feathers themselves.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.12f);
            main.startColor = munin ? new ParticleSystem.MinMaxGradient(MuninTrailA, MuninTrailB) : new ParticleSystem.MinMaxGradient(HuginTrailA, HuginTrailB);
            main.gravityModifier = 0.08f;
            main.maxParticles = 40;

            var em = ps.emission;
            em.rateOverTime = 0f;
            // Emits by distance only, so a hovering raven leaves nothing behind it.
            em.rateOverDistance = TrailPerMetre;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.06f;
            Drag(ps, 1.5f);
            var rot = ps.rotationOverLifetime;
            // Make already enabled this module. This only widens the spin range.
            rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.1f, 0.5f));
            var szm = ps.sizeOverLifetime;
            szm.enabled = true;
            szm.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.7f)));
            ps.Play();
            return ps;
        }

        // The trail ends where it was left: emission off, the follower let go, and the particles
        // left to drift and fade where they were released, then removed along with their root.
        internal static void EndTrail(ParticleSystem ps)
        {
            if (ps == null) return;
            var em = ps.emission;
            em.enabled = false;
            Transform holder = ps.transform.parent;
            Follow f = holder != null ? holder.GetComponent<Follow>() : null;
            // Clearing Target stops the follower from moving emitted particles and from scheduling
            // a second destroy.
            if (f != null) f.Target = null;
            UnityEngine.Object.Destroy(holder != null ? holder.gameObject : ps.gameObject, 2f);
        }

        // A root of its own that follows the player, so the effect goes where the player does
        // without being parented into the player's hierarchy.
        static Transform Holder(Player p, string name)
        {
            GameObject host = new GameObject(name);
            host.transform.position = p.transform.position;
            host.AddComponent<Follow>().Target = p.transform;
            return host.transform;
        }

        // Stop the source and fling what it has out: the particles already in flight are pushed
        // outward and up, then removed along with their root.
        internal static void Release(ParticleSystem ps)
        {
            if (ps == null) return;
            var em = ps.emission;
            em.enabled = false;
            var vel = ps.velocityOverLifetime;
            vel.radial = new ParticleSystem.MinMaxCurve(3.2f, 4.8f);
            vel.y = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            UnityEngine.Object.Destroy(ps.transform.parent != null ? ps.transform.parent.gameObject : ps.gameObject, 1.5f);
        }
    }
}

/*
 * A Harmony prefix on ObjectDB.Awake passes the database to Outfits.Snapshot before the original
 * Awake body runs. The stage clones a raven's visual far above the world onto a free layer, and
 * renders it into a 512-square texture with its own disabled camera and two lights that see only
 * that layer. Show builds the stage, or rebuilds it when it is missing or when the munin flag or
 * level changes. Tick is then called each frame to redress when needed, orbit the camera and
 * render. Close destroys the stage and the texture.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeldaVex
{
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class OutfitVanillaPatch
    {
        /// <summary>
        /// VeryHigh puts this prefix ahead of lower-priority prefixes on the same Awake.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(ObjectDB __instance)
        {
            Outfits.Snapshot(__instance);
        }
    }

    // Off-screen preview of the raven in a given outfit, rendered into a texture.
    internal static class OutfitStage
    {
        private const int Size = 512;
        private static GameObject _stage;       // whole thing, far above the world
        private static GameObject _model;       // the raven's visual, in its own layer
        private static Camera _cam;
        private static Light[] _lamps;           // off between renders
        private static float _angle = 135f, _radius = 0.3f;
        /// <summary>
        /// Null until Build succeeds and again after Close.
        /// </summary>
        internal static RenderTexture Texture => _rt;
        private static RenderTexture _rt;
        private static bool _munin;
        private static string _code;
        private static int _version;
        private static int _level;               // rebuild when it changes
        private static Vector3 _center;

        /// <summary>
        /// Larger values shorten the camera distance in Frame, so the model fills more of the
        /// texture.
        /// </summary>
        internal static float Zoom = 2f; // distance divisor

        internal static bool Show(bool munin, int level)
        {
            var src = Shoulder.Template(munin);
            if (src == null || src.m_visual == null) { Close(); return false; }
            // A model destroyed elsewhere compares equal to null under Unity rules, so it also
            // forces a rebuild.
            if (_stage == null || _munin != munin || _level != level || _model == null) Build(src, munin, level);
            // Build leaves no stage when no free layer exists, so false here also covers that
            // case.
            return _stage != null;
        }

        internal static void Close()
        {
            if (_stage != null) UnityEngine.Object.Destroy(_stage);
            _stage = _model = null; _cam = null;
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); _rt = null; }
        }

        private static void Build(Raven src, bool munin, int level)
        {
            // Starting from Close means the previous stage and texture are destroyed before new
            // ones are made.
            Close();
            int layer = RavenFx.FreeLayer();
            if (layer < 0) return;
            _munin = munin;
            _level = level;
            _stage = new GameObject("RavenWatch_OutfitStage");
            // The cull masks already keep the world out of this camera, and the height keeps the
            // clone away from world geometry.
            _stage.transform.position = new Vector3(0f, 9100f, 0f);

            // The model (a clone).
            _model = UnityEngine.Object.Instantiate(src.m_visual, _stage.transform, false);
            _model.SetActive(true);
            Shared.RemoveExclamation(src, _model);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            _model.transform.localScale = src.m_visual.transform.localScale;
            foreach (var c in _model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (var anim in _model.GetComponentsInChildren<Animator>(true))
            {
                // Posed with the "teleportin" trigger: a few forced updates, then frozen.
                anim.enabled = true;
                anim.applyRootMotion = false;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                anim.Rebind();
                anim.Update(0f);
                anim.SetTrigger("teleportin");
                // Sixty steps of 0.1 advance six seconds of animation time, so the trigger's pose
                // has settled before the animator is disabled and the pose is frozen.
                for (int i = 0; i < 60; i++) anim.Update(0.1f);
                anim.enabled = false;
            }
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
                if (t != _model.transform && t.localScale.sqrMagnitude < 1e-6f) t.localScale = Vector3.one; // restore collapsed bones
            EyeGlow.Apply(_model, level);

            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                // Particles are hidden, and Measure skips them so they do not inflate the bounds.
                if (r is ParticleSystemRenderer) r.enabled = false;
                else if (r is SkinnedMeshRenderer smr && smr != null) smr.updateWhenOffscreen = true;
            }
            // Only the root is moved here. Tick moves every child after dressing, so pieces added
            // by Dress land on the stage layer too.
            _model.layer = layer;

            // Camera + lamps, only this layer.
            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.enabled = false;
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.08f, 0.065f, 0.05f, 1f);
            _cam.fieldOfView = 25f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            var key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(_stage.transform, false);
            key.type = LightType.Directional; key.intensity = 1.2f; key.color = new Color(1f, 0.96f, 0.9f);
            key.cullingMask = 1 << layer;
            key.transform.rotation = Quaternion.Euler(40f, 150f, 0f);
            var fill = new GameObject("Fill").AddComponent<Light>();
            fill.transform.SetParent(_stage.transform, false);
            fill.type = LightType.Directional; fill.intensity = 0.5f; fill.color = new Color(0.8f, 0.85f, 1f);
            fill.cullingMask = 1 << layer;
            fill.transform.rotation = Quaternion.Euler(20f, -60f, 0f);
            // The lights stay off except around the single render in Tick.
            key.enabled = fill.enabled = false;
            _lamps = new[] { key, fill };
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;
            // A null code makes the next Tick dress and measure even when the requested code
            // matches the last one.
            _code = null;
        }

        internal static void Tick(string code)
        {
            if (_stage == null || _model == null || _cam == null) return;
            // A change in Outfits.Version also triggers a redress, even when the code is
            // unchanged.
            if (code != _code || _version != Outfits.Version)
            {
                _code = code;
                _version = Outfits.Version;
                // Dress, move everything onto the stage layer, then measure.
                Outfits.Dress(_model, code);
                foreach (var t in _model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _model.layer;
                Measure();
            }
            // Unscaled time keeps the orbit turning while game time is slowed or paused. At 25
            // degrees a second, a full turn takes 14.4 seconds.
            _angle += Time.unscaledDeltaTime * 25f;
            Frame();
            if (_lamps != null) foreach (var l in _lamps) if (l != null) l.enabled = true;
            // The finally block turns the lights back off even if Render throws.
            try { _cam.Render(); }
            finally { if (_lamps != null) foreach (var l in _lamps) if (l != null) l.enabled = false; }
        }

        // Bounds over the enabled, non-particle renderers, with a fallback when there are none or they are implausible.
        private static void Measure()
        {
            Bounds b = new Bounds(_model.transform.position, Vector3.zero); bool any = false;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
                if (r.enabled && r is not ParticleSystemRenderer) { if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; } }
            // Empty, tiny (under 0.05) or huge (over 10) bounds are replaced by a 0.6 cube centred
            // 0.3 above the model root.
            if (!any || b.size.magnitude < 0.05f || b.size.magnitude > 10f) b = new Bounds(_model.transform.position + Vector3.up * 0.3f, Vector3.one * 0.6f);
            _center = b.center;
            // The radius is the half-diagonal of the bounds, so a sphere of that radius encloses
            // the whole box.
            _radius = Mathf.Max(0.05f, b.extents.magnitude);
        }

        private static void Frame()
        {
            // This fits the bounding sphere into the vertical field of view with 5% margin, then
            // applies Zoom. For example, with radius 0.3, sin 12.5° ≈ 0.2164 gives 1.386; times
            // 1.05 that is 1.455, and divided by 2 that is about 0.73.
            float distance = _radius / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f / Zoom;
            // The view is tilted slightly upward, about 14° from (0, 0.25, 1), and turned around
            // the vertical axis by the orbit angle.
            Vector3 dir = Quaternion.Euler(0f, _angle, 0f) * new Vector3(0f, 0.25f, 1f).normalized;
            // When Zoom brings the camera inside twice the radius (0.73 − 0.6 = 0.13 above), the
            // 0.01 floor keeps the near plane positive.
            _cam.nearClipPlane = Mathf.Max(0.01f, distance - _radius * 2f);
            _cam.farClipPlane = distance + _radius * 2f;
            _cam.transform.position = _center + dir * distance;
            _cam.transform.LookAt(_center);
        }
    }
}

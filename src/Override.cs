using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A snapshot of every outfit part, taken before ObjectDB.Awake runs and
    // ahead of other patches. The menu renders use this snapshot.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class OutfitVanillaPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ObjectDB __instance)
        {
            Outfits.Snapshot(__instance);
        }
    }

    // A small private theatre just for the raven menu portrait: its own
    // light, its own camera and its own render target, far away on a layer
    // nothing else looks at, so it can never show up in the world.
    //
    // The raven is a clone of the template's visual only, with its colliders
    // removed and its animators frozen after posing.
    internal static class OutfitStage
    {
        private const int Size = 512;

        private static GameObject _stage;
        private static GameObject _model;
        private static Camera _cam;
        private static Light[] _lamps;
        private static RenderTexture _rt;
        private static bool _munin;
        private static string _code;
        private static int _version;

        /// <summary>
        /// Starting yaw of the preview, in degrees; the camera orbits the model's centre at this
        /// angle.
        /// </summary>
        private static float _angle = 135f; // yaw around the vertical axis
        private static float _heldUntil;    // dragging pauses the turn briefly
        private static float _nextShot;
        private static float _radius = 0.3f;
        private static int _level;
        private static Vector3 _center;

        // Divides the camera distance, pulling the shot in.
        internal static float Zoom = 2f;

        internal static RenderTexture Texture { get { return _rt; } }

        // Holds off the turn for a moment after dragging, so the bird stays
        // where it was put.
        internal static void Turn(float degrees)
        {
            _angle += degrees;
            // The automatic turn resumes three unscaled seconds after the last drag, so the
            // preview keeps its pace while the game is paused.
            _heldUntil = Time.unscaledTime + 3f;
        }

        internal static bool Show(bool munin, int level)
        {
            var template = Shoulder.Template(munin);
            if (template == null || template.m_visual == null)
            {
                Close();
                return false;
            }
            // A missing clone, another bird or another level means a rebuild; a change of outfit
            // alone is handled by Tick re-dressing the same clone.
            if (_stage == null || _munin != munin || _level != level || _model == null)
            {
                Build(template, munin, level);
            }
            return _stage != null;
        }

        internal static void Close()
        {
            if (_stage != null) Object.Destroy(_stage);
            _stage = null;
            _model = null;
            _cam = null;
            if (_rt != null)
            {
                _rt.Release();
                Object.Destroy(_rt);
                _rt = null;
            }
        }

        private static void Build(Raven src, bool munin, int level)
        {
            // Build always starts from a torn-down stage, so the old clone and its render texture
            // are released before new ones are made.
            Close();
            int layer = RavenFx.FreeLayer();
            // Without a free layer there is no way to keep the stage out of other cameras, so no
            // stage is built and Show returns false.
            if (layer < 0) return;
            _munin = munin;
            _level = level;
            _stage = new GameObject("RavenWatch_OutfitStage");
            // High above the world, so the stage stays clear of terrain and other objects.
            _stage.transform.position = new Vector3(0f, 9100f, 0f);

            _model = Object.Instantiate(src.m_visual, _stage.transform, false);
            _model.SetActive(true);
            Shared.RemoveExclamation(src, _model);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            // Keep the game's own scale.
            _model.transform.localScale = src.m_visual.transform.localScale;
            // Collider removal is deferred to the end of the frame by Object.Destroy, which is
            // enough since the clone is only ever rendered.
            foreach (var c in _model.GetComponentsInChildren<Collider>(true))
                Object.Destroy(c);

            // Freeze the animator on a standing, at-rest pose.
            foreach (var anim in _model.GetComponentsInChildren<Animator>(true))
            {
                anim.enabled = true;
                anim.applyRootMotion = false;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                anim.Rebind();
                anim.Update(0f);
                // The trigger the game itself uses whenever a raven arrives
                // (Raven.m_arriveTrigger).
                anim.SetTrigger("teleportin");
                // Sixty steps of a tenth of a second run six seconds of animation, long enough for
                // the arrival to settle into its resting pose before the animator is switched off.
                for (int i = 0; i < 60; i++) anim.Update(0.1f);
                anim.enabled = false;
            }

            // Bones scaled to near zero are restored to unit scale on the
            // clone, so nothing shrinks away once the animator is disabled.
            foreach (var tr in _model.GetComponentsInChildren<Transform>(true))
            {
                if (tr == _model.transform) continue;
                if (tr.localScale.sqrMagnitude < 0.000001f)
                    tr.localScale = Vector3.one;
            }

            EyeGlow.Apply(_model, level);
            // Particle renderers are switched off; skinned meshes keep
            // updating while offscreen.
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are disabled here, so Measure skips them as well, both by
                // type and as disabled.
                if (r is ParticleSystemRenderer) { r.enabled = false; continue; }
                var smr = r as SkinnedMeshRenderer;
                if (smr != null) smr.updateWhenOffscreen = true;
            }
            _model.layer = layer;

            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.enabled = false;
            // Camera and lights see only the stage layer, and are enabled only while rendering, so
            // nothing outside the stage is drawn or lit.
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.082f, 0.09f, 0.106f, 1f);
            _cam.fieldOfView = 25f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            var key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(_stage.transform, false);
            key.type = LightType.Directional;
            key.intensity = 1.2f;
            key.color = new Color(1f, 0.96f, 0.9f);
            key.cullingMask = 1 << layer;
            key.transform.rotation = Quaternion.Euler(40f, 150f, 0f);
            var fill = new GameObject("Fill").AddComponent<Light>();
            fill.transform.SetParent(_stage.transform, false);
            fill.type = LightType.Directional;
            fill.intensity = 0.5f;
            fill.color = new Color(0.8f, 0.85f, 1f);
            fill.cullingMask = 1 << layer;
            fill.transform.rotation = Quaternion.Euler(20f, -60f, 0f);
            // Both lights stay off except around the single Render call in Tick.
            key.enabled = fill.enabled = false;
            _lamps = new[] { key, fill };

            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;
            // Clearing the cached code makes the next Tick dress the fresh clone even when the
            // outfit code has not changed.
            _code = null; // force a dress on the next Tick
        }

        internal static void Tick(string code)
        {
            if (_stage == null || _model == null || _cam == null) return;

            bool dressed = false;
            if (code != _code || _version != Outfits.Version)
            {
                dressed = true;
                _code = code;
                _version = Outfits.Version;
                Outfits.Dress(_model, code);
                // Dressing can add child objects, so every child is moved onto the stage layer
                // again, or the camera would not see the new pieces.
                foreach (var t in _model.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = _model.layer;
                Measure();
            }
            if (Time.unscaledTime >= _heldUntil)
                _angle += Time.unscaledDeltaTime * 25f;
            // About thirty shots a second; a clock that jumped back renders at once.
            if (!dressed && Time.unscaledTime < _nextShot && Time.unscaledTime >= _nextShot - 1f)
                return;
            // The camera renders at most every 1/30 s, but always right after a re-dress.
            _nextShot = Time.unscaledTime + 1f / 30f;

            Frame();
            if (_lamps != null)
                foreach (var l in _lamps)
                    if (l != null) l.enabled = true;
            // The lights are switched off again in finally even if rendering throws, so they never
            // stay on.
            try { _cam.Render(); }
            finally
            {
                if (_lamps != null)
                    foreach (var l in _lamps)
                        if (l != null) l.enabled = false;
            }
        }

        // Fits the shot to the visible, non-particle renderers, falling back
        // to a small box above the model when the bounds are implausible.
        private static void Measure()
        {
            var b = new Bounds(_model.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
            }
            if (any &&
                !(b.size.magnitude < 0.05f) &&
                !(b.size.magnitude > 10f))
            {
                _center = b.center;
                // Radius is the half-diagonal of the bounds, floored at 0.05 so the camera
                // distance never collapses to zero.
                _radius = Mathf.Max(0.05f, b.extents.magnitude);
            }
            else
            {
                _center = _model.transform.position + Vector3.up * 0.3f;
                // The fallback radius is the half-diagonal of a 0.6 m cube, about 0.52.
                _radius = Vector3.one.magnitude * 0.3f;
            }
        }

        private static void Frame()
        {
            // Distance at which a sphere of this radius just fills the vertical field of view,
            // plus 5% margin, divided by Zoom. Radius 0.5 at 25° gives 0.5 / sin 12.5° ≈ 2.31,
            // ×1.05 ≈ 2.43, over zoom 2 ≈ 1.21.
            float dist = _radius / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f / Zoom;
            float cy = Mathf.Cos(_angle * Mathf.Deg2Rad);
            float sy = Mathf.Sin(_angle * Mathf.Deg2Rad);
            Vector3 dir = (new Vector3(0f, 0.25f, 1f)).normalized;
            // Yaws the slightly raised view direction about the vertical axis by _angle.
            dir = new Vector3(dir.x * cy + dir.z * sy, dir.y, -dir.x * sy + dir.z * cy);
            // The clip planes span the bounding sphere with room to spare; near is floored at 0.01
            // because it must stay positive.
            _cam.nearClipPlane = Mathf.Max(0.01f, dist - _radius * 2f);
            _cam.farClipPlane = dist + _radius * 2f;
            _cam.transform.position = _center + dir * dist;
            _cam.transform.LookAt(_center);
        }
    }
}

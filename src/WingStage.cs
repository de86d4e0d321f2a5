/*
 * Builds a private copy of the raven model far above the world, on one free layer, with its own
 * disabled camera and lamps rendering into a 420-pixel square texture. Show builds it once,
 * retrying at most once a second until a measured beat, a model and a flight clip are all
 * available; Close tears it down. PoseKey and PoseLoop turn a key or loop share into a clip time
 * and key position. Pose samples the clip, pins the model in place, adds the WingKeys corrections
 * (plus WingMods offsets in the adaptive previews) and renders one frame. Aim orbits the camera
 * around the hip using Yaw, Pitch and Zoom.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    /// <summary>
    /// A second copy of the raven, rendered off-screen: the body posed from its flight clip while
    /// the wings move by the editor's numbers, so the beat can be previewed in the editor.
    /// </summary>
    internal static class WingStage
    {
        private const int Size = 420;
        private static GameObject _stage, _model;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static Transform[] _l, _r;
        private static Animator _anim;
        private static AnimationClip _clip;
        /// <summary>
        /// These are the bones named armature, hip(s), root or body, with their local positions
        /// taken after the idle sample. Pose restores them after every clip sample so the clip
        /// cannot shift the body.
        /// </summary>
        private static Transform[] _roots;
        private static Vector3[] _rootPos;
        /// <summary>
        /// Offset from the hip to the centre of the bone bounds, and the framing radius; both are
        /// measured once in Show.
        /// </summary>
        private static Vector3 _center;
        private static float _radius = 0.5f;
        private static Transform _hip;
        private static float _retryAt;
        private static readonly List<GameObject> _meshes = new List<GameObject>();
        private static readonly List<Light> _lamps = new List<Light>();
        private static readonly Color Back = new Color(0.2f, 0.22f, 0.26f, 1f);

        /// <summary>
        /// Camera orbit in degrees. Zoom divides the camera distance, so 1.3 brings the raven
        /// nearer than a snug fit.
        /// </summary>
        internal static float Yaw = 180f, Pitch = 10f, Zoom = 1.3f;
        internal static string Problem = "";
        /// <summary>
        /// Index into PreviewNames. 0 renders the keys alone; PreviewState reads 2–5 as climb,
        /// descent and the two bank directions.
        /// </summary>
        internal static int Preview;
        internal static readonly string[] PreviewNames =
        {
            "Без адаптиву", "Звичайний", "Підйом", "Ковзання вниз", "Віраж вправо", "Віраж вліво",
        };
        internal static RenderTexture Texture => _rt;

        /// <summary>
        /// Each Step fills _addL and _addR with per-bone offsets. _previewWas lets Pose reset the
        /// runner when the preview mode changes.
        /// </summary>
        private static readonly WingMods.Runner _mods = new WingMods.Runner();
        private static readonly Vector3[] _addL = new Vector3[3], _addR = new Vector3[3];
        private static float _u;
        private static int _previewWas = -1;

        /// <returns>False until there is a raven on a shoulder to borrow the clip from.</returns>
        internal static bool Show(bool munin)
        {
            // Once built, later calls return at once. Failures retry at most once per unscaled
            // second, each leaving its reason in Problem.
            if (_stage != null && _model != null) return true;
            if (Time.unscaledTime < _retryAt) return false;
            _retryAt = Time.unscaledTime + 1f;
            if (!ShoulderLife.BeatKnown)
            {
                // Sessions that opened the editor without ever flying.
                var player = Player.m_localPlayer;
                // Tries the player's model for false and then for true, and asks its ShoulderLife
                // to measure the loop that the clip timing depends on.
                var living = player != null ? Shoulder.ModelOf(player, false) ?? Shoulder.ModelOf(player, true) : null;
                var life = living != null ? living.GetComponent<ShoulderLife>() : null;
                if (life != null) life.EnsureLoop();
                if (!ShoulderLife.BeatKnown) { Problem = "Потрібен ворон на плечі: з нього міряється змах гри."; return false; }
            }
            var prefab = Shoulder.Template(munin);
            if (prefab == null || prefab.m_visual == null)
            {
                Problem = "Не знайдено модель ворона.";
                return false;
            }
            // The copy, camera and lamps all use this layer, so the masked camera and lamps see
            // only the copy.
            int layer = RavenFx.FreeLayer();
            if (layer < 0) { Problem = "Немає вільного шару для картинки."; return false; }
            Problem = "";

            _stage = new GameObject("RavenWatch_WingStage");
            _stage.transform.position = new Vector3(0f, 9200f, 0f);
            _model = Object.Instantiate(prefab.m_visual, _stage.transform, false);
            _model.SetActive(true);
            Shared.RemoveExclamation(prefab, _model);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = ShoulderLife.LevelFix;
            foreach (var c in _model.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            _anim = null;
            // Every animator is disabled so none overwrites the sampled pose; the first one found
            // supplies the clip.
            foreach (var a in _model.GetComponentsInChildren<Animator>(true))
            {
                a.enabled = false;
                if (_anim == null) _anim = a;
            }
            _clip = ShoulderLife.FlyClipOf(_anim);
            // Close clears _stage, so the next attempt after the delay rebuilds from scratch.
            if (_anim == null || _clip == null) { Problem = "У моделі немає кліпу польоту."; Close(); return false; }

            var roots = new List<Transform>();
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
            {
                // A bone that arrives with zero scale is normalized.
                if (t != _model.transform && t.localScale.sqrMagnitude < 1e-6f)
                    t.localScale = Vector3.one;
                t.gameObject.layer = layer;
                string n = t.name.ToLowerInvariant();
                if (n == "armature" || n == "hip" || n == "hips" || n == "root" || n == "body")
                    roots.Add(t);
            }
            _meshes.Clear();
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are switched off. Every other renderer, and each inactive
                // ancestor up to the model, is switched on so the whole mesh shows.
                if (r is ParticleSystemRenderer) { r.enabled = false; continue; }
                r.enabled = true;
                _meshes.Add(r.gameObject);
                for (var t = r.transform; t != null && t != _model.transform; t = t.parent)
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                if (r is SkinnedMeshRenderer sk)
                {
                    // Skinned meshes are skinned even when Unity judges them offscreen, and they
                    // write no motion vectors.
                    sk.updateWhenOffscreen = true;
                    sk.skinnedMotionVectors = false;
                }
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            WingKeys.Find(_model.transform, out _l, out _r);
            // Start from the idle pose, if the model has a looping idle clip.
            AnimationClip idle = null;
            if (_anim.runtimeAnimatorController != null)
                foreach (var k in _anim.runtimeAnimatorController.animationClips)
                    if (k != null && k.name.ToLowerInvariant().Contains("idle") && k.isLooping)
                    { idle = k; break; }
            // The idle sample sets the root positions stored just below.
            if (idle != null) idle.SampleAnimation(_anim.gameObject, 0f);
            _hip = null;
            foreach (var t in roots)
            {
                string n = t.name.ToLowerInvariant();
                if (n == "hip" || n == "hips") _hip = t;
            }
            // Without a hip, the first root found serves as the pivot; with no roots at all, Aim
            // falls back to the model's own position.
            if (_hip == null && roots.Count > 0) _hip = roots[0];
            _roots = roots.ToArray();
            _rootPos = new Vector3[_roots.Length];
            for (int i = 0; i < _roots.Length; i++) _rootPos[i] = _roots[i].localPosition;
            // _cam is still null here, so this poses key 2 of the first stroke without rendering,
            // and the bounds below are measured on that pose.
            PoseKey(0, 2f);
            Transform pivot = _hip != null ? _hip : _model.transform;
            Vector3 at = pivot.position;
            var b = new Bounds(at, Vector3.one * 0.1f);
            // The bounds cover bone pivots, not mesh extents, starting from a 0.1 box at the
            // pivot.
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
                if (t != _model.transform) b.Encapsulate(t.position);
            _center = b.center - at;
            // For example, extents (0.3, 0.2, 0.4) have length ≈ 0.54, giving a radius ≈ 0.62,
            // kept within 0.2–6.
            _radius = Mathf.Clamp(b.extents.magnitude * 1.15f, 0.2f, 6f);
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Wing panel: raven at " + _model.transform.position + ", hip " + at
                    + " (idle clip " + (idle != null ? idle.name : "none") + "), framed +" + _center
                    + " r " + _radius.ToString("0.00") + ", loop " + ShoulderLife.BeatStart.ToString("0.00")
                    + "+" + ShoulderLife.LoopLength.ToString("0.00") + " s, "
                    + ShoulderLife.StrokeCount + " strokes of " + _clip.name + ", layer " + layer
                    + ", wing bones " + (_l[0] != null) + "/" + (_r[0] != null));

            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            // The camera is disabled and masked to the stage layer, so it draws only when Pose
            // calls Render.
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Back;
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.02f;
            _cam.farClipPlane = 50f;
            _cam.enabled = false;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            _lamps.Clear();
            Lamp("Key", 1.2f, Color.white, Quaternion.Euler(40f, 150f, 0f), layer);
            Lamp("Fill", 0.6f, new Color(0.8f, 0.85f, 1f), Quaternion.Euler(20f, -40f, 0f), layer);
            Lamp("Back", 0.4f, Color.white, Quaternion.Euler(-30f, 0f, 0f), layer);

            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;
            Aim();
            return true;
        }

        /// <summary>
        /// Each lamp is directional, shadowless and masked to the stage layer, and it stays off
        /// except while Pose renders.
        /// </summary>
        private static void Lamp(string name, float power, Color c, Quaternion turn, int layer)
        {
            var light = new GameObject(name).AddComponent<Light>();
            light.transform.SetParent(_stage.transform, false);
            light.type = LightType.Directional;
            light.intensity = power;
            light.color = c;
            light.cullingMask = 1 << layer;
            light.shadows = LightShadows.None;
            light.transform.rotation = turn;
            light.enabled = false;
            _lamps.Add(light);
        }

        /// <summary>
        /// Destroying the stage also removes the model, camera and lamps under it. The render
        /// texture is not part of that hierarchy, so it is released and destroyed separately.
        /// </summary>
        internal static void Close()
        {
            if (_stage != null) Object.Destroy(_stage);
            _stage = null; _model = null; _cam = null; _anim = null;
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); _rt = null; }
        }

        /// <summary>Poses the key on its own stroke's share of the loop.</summary>
        internal static void PoseKey(int s, float x)
        {
            // x wrapped to 0..10 serves both as the key position for the corrections and, through
            // LoopU, as the source of the clip time.
            PoseAt(WingKeys.LoopU(s, x), Mathf.Repeat(x, WingKeys.Keys));
        }

        // Poses the loop at share u, each key on its own stroke's clock.
        internal static void PoseLoop(float u)
        {
            u -= Mathf.Floor(u);
            PoseAt(u, WingKeys.KeyX(u));
        }

        private static void PoseAt(float u, float x)
        {
            _u = u;
            // With BeatStart 0.2 s and LoopLength 0.8 s, u = 0.5 samples the clip at 0.6 s. _u is
            // kept for the adaptive runner's Step.
            Pose(ShoulderLife.BeatStart + u * ShoulderLife.LoopLength, x);
        }

        internal static bool Still { set => _mods.Settled = value; }

        private static WingMods.State PreviewState()
        {
            // Every preview starts from effort 0.3 and the Hugin bank limit; modes 2–5 then set
            // climb or bank.
            var s = new WingMods.State { MaxBank = RavenFlight.Hugin.Bank, Effort = 0.3f };
            if (Preview == 2) { s.Effort = 1f; s.Climb = 1f; }
            else if (Preview == 3) { s.Effort = 0f; s.Climb = -1f; }
            else if (Preview == 4) s.Bank = s.MaxBank;
            else if (Preview == 5) s.Bank = -s.MaxBank;
            return s;
        }

        /// <summary>
        /// Samples the flight clip at the given time, keeps the animator's own transform and the
        /// root bones in place, applies the wing corrections and renders the picture.
        /// </summary>
        private static void Pose(float time, float phase)
        {
            if (_model == null || _anim == null || _clip == null) return;
            var at = _anim.transform;
            // The animator's own transform is saved and restored around sampling, so the clip
            // moves only the bones beneath it.
            var pos = at.localPosition;
            var rot = at.localRotation;
            var sc = at.localScale;
            _clip.SampleAnimation(_anim.gameObject, time);
            at.localPosition = pos; at.localRotation = rot; at.localScale = sc;
            for (int i = 0; i < _roots.Length; i++)
                if (_roots[i] != null) _roots[i].localPosition = _rootPos[i];
            foreach (var m in _meshes)
                if (m != null && !m.activeSelf) m.SetActive(true);
            // Facing is the stage rotation with the shoulder's mounting rotation taken out; Apply
            // takes its sweep and lift axes from this frame.
            var facing = _stage.transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            // Adaptive offsets apply only for previews 1–5 with WingMods on; otherwise only the
            // key corrections are used.
            if (Preview > 0 && WingMods.On)
            {
                // Banking previews step a full second at once.
                float dtS = Time.unscaledDeltaTime;
                if (Preview == 4 || Preview == 5) dtS = 1f;
                // Changing the preview resets the runner, so no state carries over from the
                // previous mode.
                if (Preview != _previewWas) { _mods.Reset(); _previewWas = Preview; }
                _mods.Step(_u, phase, PreviewState(), false, dtS, _addL, _addR);
                WingKeys.Apply(_l, _r, facing, phase, _addL, _addR);
            }
            else WingKeys.Apply(_l, _r, facing, phase, null, null);
            Aim();
            if (_cam == null) return;
            // The lamps are lit only for this render.
            foreach (var l in _lamps) if (l != null) l.enabled = true;
            // The finally block turns the lamps back off even if Render throws.
            try { _cam.Render(); }
            finally { foreach (var l in _lamps) if (l != null) l.enabled = false; }
        }

        private static void Aim()
        {
            if (_cam == null) return;
            var q = Quaternion.Euler(Pitch, Yaw, 0f);
            Vector3 pivot = (_hip != null ? _hip.position : _model.transform.position) + _center;
            // The distance uses half of the 30° field of view. Radius 0.62 gives 0.62 / tan 15° ≈
            // 2.31, and Zoom 1.3 shortens that to ≈ 1.78, measured back from the hip plus _center
            // along the view direction.
            _cam.transform.position = pivot - q * Vector3.forward * (_radius / Mathf.Tan(Mathf.Deg2Rad * 15f)) / Zoom;
            _cam.transform.rotation = q;
        }
    }
}

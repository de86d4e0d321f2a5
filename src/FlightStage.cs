/*
 * Builds a private preview scene at a fixed point far above the map: a clone of the raven visual,
 * a camera that sees only one free layer, three directional lamps and a seat marker, all rendered
 * into a square texture. Show builds the scene, or keeps it when the same raven is already up, and
 * stamps the time it was called. FlightStageRun then calls Step from LateUpdate, which either
 * plays a recorded track through PoseReplay or steers the clone's RavenMotor along the chosen
 * route, and finally places the camera with Aim. Step closes everything once Show has gone unseen
 * for over a second or the local player changes, and an exception in Step also closes it. The
 * public statics are read every frame, so controls such as SpeedRow can change them at any time.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    /// <summary>
    /// Flight stage: an empty scene high above the map where a spare copy of
    /// the raven is flown by its own <see cref="RavenMotor"/> and rendered
    /// into a texture. The real raven is not touched.
    /// </summary>
    internal static class FlightStage
    {
        internal enum Route { Circle, Eight, Waves, Hover, Straight }
        internal enum View { Behind, Orbit, Wide }
        /// <summary>
        /// Names are in the same order as the Route members, so a member cast to int indexes its
        /// name, and a new member needs a name here too.
        /// </summary>
        internal static readonly string[] RouteNames = { "Коло", "Вісімка", "Хвилі", "Зависання", "Прямо" };
        /// <summary>
        /// Same order as the View members, indexed the same way.
        /// </summary>
        internal static readonly string[] ViewNames = { "За вороном", "Навколо", "Загальний" };

        /// <summary>
        /// Path, the camera view, Yaw (an added heading in degrees), Pitch, Zoom (it divides the
        /// camera distance, so 2 halves it) and RouteSize are read again by Step and Aim every
        /// frame.
        /// </summary>
        internal static Route Path = Route.Straight;
        internal static View Camera_ = View.Behind;
        internal static float Yaw;
        internal static float Pitch = 12f;
        internal static float Zoom = 1f;
        internal static float RouteSize = 7f;
        /// <summary>
        /// Multiplies the game delta time for the flight. At 0 the flight stops unless StepOnce
        /// holds a pending step.
        /// </summary>
        internal static float Speed = 1f;
        /// <summary>
        /// Set by Show when it fails and cleared when it succeeds.
        /// </summary>
        internal static string Problem = "";
        /// <summary>
        /// Base camera distance for the close views, set by Show from the raven's size.
        /// </summary>
        private static float _radius = 0.5f;

        // High above the world, out of its way.
        private static readonly Vector3 Origin = new Vector3(0f, 9400f, 0f);
        internal const int Size = 360;

        /// <summary>
        /// A one-shot delta time. Step uses it only while Speed is at or below 0, then resets it to
        /// 0.
        /// </summary>
        internal static float StepOnce;
        /// <summary>
        /// Scaled time that drives the Hover wobble and spin.
        /// </summary>
        private static float _clock;
        private static GameObject _stage;
        private static GameObject _model;
        /// <summary>
        /// Records which raven the stage was built for, so Show rebuilds when asked for the other
        /// one.
        /// </summary>
        private static bool _munin;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static ShoulderLife _life;
        private static RavenMotor _motor;
        /// <summary>
        /// Unscaled time of the last Show call. Step closes the stage when this is more than one
        /// second old.
        /// </summary>
        private static float _drawnAt;
        /// <summary>
        /// Smoothed flight heading in degrees, used by the Behind view.
        /// </summary>
        private static float _camYaw;

        // A recorded flight played back instead of a route.
        internal static BlackBox.Track Replay;
        /// <summary>
        /// Seconds into the track. Playback wraps it to 0 past the track length.
        /// </summary>
        internal static float ReplayT;
        internal static float ReplaySpeed = 1f;
        internal static bool ReplayPlay = true;

        // Marker at the seat position, shown only during a replay.
        private static GameObject _seat;
        /// <summary>
        /// Indexed in step with Replay.Bones. An entry stays null when the model has no transform
        /// of that name.
        /// </summary>
        private static Transform[] _repBones;
        private static BlackBox.Track _repFor;
        private static GameObject _repModel;

        internal static RenderTexture Texture { get { return _rt; } }

        internal static RavenMotor Motor
        {
            get { return _model != null ? _motor : null; }
        }

        /// <summary>
        /// The frame at ReplayT. It is null when there is no track or when IndexAt returns a
        /// negative index.
        /// </summary>
        internal static BlackBox.Frame ReplayFrame
        {
            get
            {
                if (Replay == null) return null;
                int k = Replay.IndexAt(ReplayT);
                return k < 0 ? null : Replay.Frames[k];
            }
        }

        /// <summary>
        /// Advances the replay clock and writes the recorded pose onto the
        /// model and its bones.
        /// </summary>
        private static void PoseReplay()
        {
            // Playback uses unscaled time, so it keeps running while the game time scale is zero.
            // Example: Length 4, ReplayT 3.9, step 0.2 gives 4.1, which wraps to 0.
            float span = Replay.Length;
            if (ReplayPlay)
            {
                ReplayT += Time.unscaledDeltaTime * ReplaySpeed;
                if (ReplayT > span) ReplayT = 0f;
            }
            // The clamp also holds a ReplayT set from outside inside [0, Length].
            ReplayT = Mathf.Clamp(ReplayT, 0f, span);
            BlackBox.Frame f = ReplayFrame;
            if (f == null) return;
            // The bone map is rebuilt only when the track or the model changed.
            if (!ReferenceEquals(_repFor, Replay) || !ReferenceEquals(_repModel, _model))
            {
                _repFor = Replay;
                _repModel = _model;
                System.Collections.Generic.Dictionary<string, Transform> names =
                    new System.Collections.Generic.Dictionary<string, Transform>();
                // Only the first transform found with each name is kept, so a later duplicate name
                // is never posed.
                foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
                    if (!names.ContainsKey(t.name)) names[t.name] = t;
                _repBones = new Transform[Replay.Bones.Length];
                for (int i = 0; i < _repBones.Length; i++)
                    if (names.TryGetValue(Replay.Bones[i], out Transform tr)) _repBones[i] = tr;
            }
            // The model's spawn point, two units above Origin. Frame positions are offsets from
            // it.
            Vector3 seatPos = Origin + Vector3.up * 2f;
            if (_seat != null) { _seat.SetActive(true); _seat.transform.position = seatPos; }
            _model.transform.position = seatPos + f.Pos;
            _model.transform.rotation = f.Rot;
            for (int i = 0; i < _repBones.Length; i++)
                if (_repBones[i] != null)
                {
                    // Bones are recorded in local space.
                    _repBones[i].localRotation = f.BoneRot[i];
                    _repBones[i].localPosition = f.BonePos[i];
                }
        }

        internal static ShoulderLife Life
        {
            get { return _model != null ? _life : null; }
        }

        /// <summary>
        /// Builds the stage for the given raven, or keeps it if it is already
        /// up. Returns false with <see cref="Problem"/> set when it can't.
        /// </summary>
        internal static bool Show(bool munin)
        {
            // The stamp is taken before the early return, so calling Show every frame keeps the
            // stage alive.
            _drawnAt = Time.unscaledTime;
            if (_stage != null && _model != null && _munin == munin) return true;
            // Tears down any previous stage and texture before building a new one.
            Close();
            Player player = Player.m_localPlayer;
            Raven raven = Shoulder.Template(munin);
            if (player == null || raven == null || raven.m_visual == null)
            {
                Problem = "Не знайдено модель ворона.";
                return false;
            }
            // The stage camera and lamps are limited to this layer, so they draw only the clone
            // and the seat.
            int layer = RavenFx.FreeLayer();
            if (layer < 0) { Problem = "Немає вільного шару для картинки."; return false; }
            Problem = "";
            _munin = munin;

            _stage = new GameObject("RavenWatch_FlightStage");
            _stage.transform.position = Origin;
            // Drives the stage every frame.
            _stage.AddComponent<FlightStageRun>();

            ShoulderLife src = Shoulder.LifeOf(player, munin);
            // The level is at least 1. It comes from the live ShoulderLife when there is one,
            // otherwise from Trust.LevelWorn.
            int level = src != null ? Mathf.Max(1, src.Level) : Mathf.Max(1, Trust.LevelWorn(munin));
            _model = UnityEngine.Object.Instantiate(raven.m_visual, Origin + Vector3.up * 2f, Quaternion.identity);
            _model.name = "RavenWatch_FlightStageRaven";
            _model.SetActive(true);
            Shared.RemoveExclamation(raven, _model);
            // The world scale of the source visual times Shoulder.Scale times the size for the
            // level.
            _model.transform.localScale = raven.m_visual.transform.lossyScale * Shoulder.Scale * Shoulder.SizeFor(level);

            // Destroy is deferred to the end of the frame, so these colliders still exist for the
            // rest of Show.
            foreach (Collider c in _model.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);

            // Puts the model in its looping idle pose once.
            Animator anim = _model.GetComponentInChildren<Animator>(true);
            // Samples time 0 of the first looping clip whose name contains "idle". With no such
            // clip the pose stays as cloned.
            if (anim != null && anim.runtimeAnimatorController != null)
                foreach (AnimationClip clip in anim.runtimeAnimatorController.animationClips)
                    if (clip != null && clip.name.ToLowerInvariant().Contains("idle") && clip.isLooping)
                    {
                        clip.SampleAnimation(anim.gameObject, 0f);
                        break;
                    }
            // Each non-particle renderer is enabled, and its inactive ancestors up to the model
            // root are activated, because a renderer under an inactive object is not drawn.
            foreach (Renderer rend in _model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left as they are.
                if (rend is ParticleSystemRenderer) continue;
                rend.enabled = true;
                for (Transform t = rend.transform; t != null && t != _model.transform; t = t.parent)
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                if (rend is SkinnedMeshRenderer smr)
                {
                    // Keeps skinned bounds updated, so the mesh is not culled when its bounds
                    // become stale.
                    smr.updateWhenOffscreen = true;
                    smr.skinnedMotionVectors = false;
                }
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            _life = _model.AddComponent<ShoulderLife>();
            _life.Init(player, munin, level);
            // Runs after AddComponent and includes inactive children, so every part of the clone
            // lands on the preview layer.
            foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            _life.Soaring = true;
            _life.Still = true;

            _life.VanillaFly = true;
            // The motor is built on the clone and launched forward at 6, with its body set
            // airborne, so the first Step already flies.
            _motor = RavenMotor.Of(_model, munin, player);
            _motor.Launch(Vector3.forward * 6f, "перегляд", 1f);
            _motor.Body.Airborne();
            // If SizeFor gives 0.6 this is 0.55. Aim places the camera _radius·6/Zoom away, so 3.3
            // units at Zoom 1. The value is clamped to 0.25–2.
            _radius = Mathf.Clamp(0.55f * Shoulder.SizeFor(level) / 0.6f, 0.25f, 2f);

            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.36f, 0.45f, 0.56f, 1f);
            _cam.fieldOfView = 40f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 200f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            // A low depth value makes this camera render before cameras with a higher depth. Its
            // output goes only into _rt.
            _cam.depth = -50f;
            Lamp("Key", 1.2f, Color.white, Quaternion.Euler(50, 150, 0), layer);
            Lamp("Fill", 0.6f, new Color(0.8f, 0.85f, 1f), Quaternion.Euler(20, -40, 0), layer);
            Lamp("Back", 0.4f, Color.white, Quaternion.Euler(-30, 0, 0), layer);

            // The 24-bit depth buffer lets the clone's parts hide each other correctly.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;
            // A small sphere without a collider, on the preview layer and under the stage. It
            // stays hidden until PoseReplay shows it.
            _seat = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _seat.name = "Seat";
            UnityEngine.Object.Destroy(_seat.GetComponent<Collider>());
            _seat.transform.SetParent(_stage.transform, false);
            _seat.transform.localScale = Vector3.one * 0.07f;
            _seat.layer = layer;
            Renderer sr = _seat.GetComponent<Renderer>();
            if (sr != null) { sr.shadowCastingMode = ShadowCastingMode.Off; sr.receiveShadows = false; }
            _seat.SetActive(false);
            // Clearing this forces PoseReplay to rebuild its bone map for the new model.
            _repModel = null;
            return true;
        }

        /// <summary>
        /// Adds a directional light under the stage. It lights only the preview layer and casts no
        /// shadows, so only its rotation and colour matter.
        /// </summary>
        private static void Lamp(string name, float power, Color c, Quaternion turn, int layer)
        {
            Light l = new GameObject(name).AddComponent<Light>();
            l.transform.SetParent(_stage.transform, false);
            l.type = LightType.Directional;
            l.intensity = power;
            l.color = c;
            l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None;
            l.transform.rotation = turn;
        }

        /// <summary>
        /// The camera, lamps and seat are children of _stage and go with it. The model is not
        /// parented there, so it is destroyed separately. Calling Close with nothing built only
        /// resets the fields.
        /// </summary>
        internal static void Close()
        {
            if (_model != null) UnityEngine.Object.Destroy(_model);
            if (_stage != null) UnityEngine.Object.Destroy(_stage);
            _model = null;
            _stage = null;
            _cam = null;
            _life = null;
            _motor = null;
            _seat = null;
            _repModel = null;
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }
        }

        /// <summary>
        /// Route point at u in [0,1], around the stage origin.
        /// </summary>
        private static Vector3 At(float u)
        {
            float t = u * Mathf.PI * 2f;
            float r = RouteSize;
            switch (Path)
            {
                case Route.Eight:
                    return Origin + new Vector3(Mathf.Sin(t) * r, 2f + Mathf.Sin(t * 2f) * 0.6f,
                        Mathf.Sin(t) * Mathf.Cos(t) * r);
                case Route.Waves:
                    return Origin + new Vector3(Mathf.Sin(t) * r * 1.4f,
                        2f + Mathf.Sin(t * 3f) * r * 0.45f, Mathf.Cos(t) * r * 0.8f);
                default:
                    return Origin + new Vector3(Mathf.Sin(t) * r, 2f + Mathf.Sin(t * 2f) * 0.8f,
                        Mathf.Cos(t) * r);
            }
        }

        /// <summary>
        /// Samples 64 points on the route and returns the u of the closest one, so the resolution
        /// is 1/64. On a tie the earlier sample wins. Squared distances are enough for the
        /// comparison.
        /// </summary>
        private static float Nearest(Vector3 p)
        {
            float best = 0f;
            float bd = float.MaxValue;
            const int N = 64;
            for (int i = 0; i < N; i++)
            {
                float u = i / (float)N;
                float d = (At(u) - p).sqrMagnitude;
                if (d < bd) { bd = d; best = u; }
            }
            return best;
        }

        internal static void Step()
        {
            // Does nothing until Show has built the clone and its motor.
            if (_model == null || _motor == null || _motor.Body == null) return;

            // Closes once nobody has drawn it for a second or the player changed.
            if (Time.unscaledTime - _drawnAt > 1f || Player.m_localPlayer == null
                || _life == null || !ReferenceEquals(_life.Player, Player.m_localPlayer))
            {
                Close();
                return;
            }
            // During a replay the motor and the life animation are not stepped at all.
            if (Replay != null)
            {
                // The recorded pose written straight onto the model, the seat
                // marker at the stage origin.
                PoseReplay();
                Aim();
                return;
            }
            if (_seat != null && _seat.activeSelf) _seat.SetActive(false);
            // Game delta time, so the flight also stops while the game time scale is zero.
            float dt = Time.deltaTime * Speed;
            if (Speed <= 0f && StepOnce > 0f)
            {
                dt = StepOnce;
                StepOnce = 0f;
            }
            // The life animation follows the preview speed. For example Speed = 0.25 gives
            // TimeScale 0.25, and a zero delta time gives 0 instead of dividing by zero.
            _life.TimeScale = Time.deltaTime > 0f ? dt / Time.deltaTime : 0f;
            _clock += dt;
            Transform t = _model.transform;
            // Brought back to the middle once it has flown off the stage.
            if ((t.position - Origin).sqrMagnitude > 2500f)
            {
                t.position = Origin + Vector3.up * 2f;
                _motor.Body.Vel = Vector3.forward * 4f;
            }
            FlightStyle s = _motor.Body.Style;
            Vector3 goal;
            if (Path == Route.Straight)
            {
                // Flies along the stage and is set back once it has gone far enough.
                Vector3 q = t.position;
                // Past 40 units ahead it jumps back to 30 units behind Origin. It keeps its height
                // but is moved onto the centre line.
                if (q.z - Origin.z > 40f) t.position = new Vector3(Origin.x, q.y, Origin.z - 30f);
                goal = new Vector3(Origin.x, Origin.y + 2f, t.position.z + 12f);
                _motor.Steer(goal, s.Cruise, false, 0f, dt, Vector3.zero, 0f);
                _motor.Finish(dt, 0f);
            }
            else if (Path == Route.Hover)
            {
                // Hangs over one spot and turns slowly.
                goal = Origin + Vector3.up * 2f
                    + new Vector3(Mathf.Sin(_clock * 0.4f) * 0.4f, Mathf.Sin(_clock * 0.7f) * 0.25f, 0f);
                // Steers toward a goal that wobbles ±0.4 sideways and ±0.25 vertically. FaceHint
                // turns the facing 20° per second of _clock.
                _motor.Steer(goal, 3f, true, 0f, dt, Vector3.zero, 0f);
                _motor.Body.FaceHint(Quaternion.Euler(0f, _clock * 20f, 0f) * Vector3.forward, 1f);
                _motor.Finish(dt, 0.7f);
            }
            else
            {
                // Aims a little ahead of the nearest route point.
                float u = Nearest(t.position);
                // The lead is a fraction of a lap. Example: Cruise 10 and RouteSize 7 give 4.5 /
                // 44.1 ≈ 0.10. The clamp keeps it within 0.03–0.2. u + lead may pass 1, and At
                // wraps through sine and cosine.
                float lead = Mathf.Clamp(s.Cruise * 0.45f
                    / (RouteSize * 6.3f), 0.03f, 0.2f);
                goal = At(u + lead);
                _motor.Steer(goal, s.Cruise, false, 0f, dt, Vector3.zero, 0f);
                _motor.Finish(dt, 0f);
            }
            // Runs after the motor has finished its step, so the life animation reads this frame's
            // flight.
            _life.Apply();
            Aim();
        }

        private static void Aim()
        {
            // Wide frames the stage centre from at least 20° pitch, at RouteSize·3.2/Zoom, so 22.4
            // units for size 7. The other views orbit the clone at _radius·6/Zoom.
            if (_cam == null || _model == null) return;
            Vector3 at = _model.transform.position;
            if (Camera_ == View.Wide)
            {
                Quaternion o = Quaternion.Euler(Mathf.Max(Pitch, 20f), Yaw, 0f);
                Vector3 mid = Origin + Vector3.up * 2f;
                _cam.transform.position = mid - o * Vector3.forward * (RouteSize * 3.2f / Zoom);
                _cam.transform.rotation = o;
                return;
            }
            float yaw = Yaw;
            // Behind follows the horizontal heading of the flight.
            if (Camera_ == View.Behind && Replay == null)
            {
                Vector3 v = _motor.Body.Vel;
                v.y = 0f;
                if (v.sqrMagnitude > 0.25f)
                    // Eased toward the heading, never snapped to it.
                    _camYaw = Mathf.LerpAngle(_camYaw,
                        Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, Mathf.Clamp01(Time.deltaTime * 2.5f));
                yaw = _camYaw + Yaw;
            }
            Quaternion r = Quaternion.Euler(Pitch, yaw, 0f);
            _cam.transform.position = at - r * Vector3.forward * (_radius * 6f / Zoom);
            _cam.transform.rotation = r;
        }

        /// <summary>
        /// Preview speed slider, pause button, single-frame step and presets.
        /// </summary>
        internal static void SpeedRow()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Швидкість перегляду", GUILayout.Width(140f));
            float v = GUILayout.HorizontalSlider(Speed, 0f, 1f, GUILayout.Width(120f));
            // The slider value is snapped to steps of 0.05, so 0.37 becomes 0.35. Speed is written
            // only when the slider actually moved, which leaves a value set elsewhere untouched.
            if (Mathf.Abs(v - Speed) > 0.0001f) Speed = Mathf.Round(v * 20f) / 20f;
            GUILayout.Label(Speed <= 0f ? "стоп" : "×" + Speed.ToString("0.00"), GUILayout.Width(48f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Toggles between paused (0) and full speed (1).
            if (GUILayout.Button(Speed <= 0f ? "▶" : "⏸", GUILayout.Width(36f))) Speed = Speed <= 0f ? 1f : 0f;
            // The frame step only applies while paused, because Step reads StepOnce only when Speed
            // ≤ 0.
            GUI.enabled = Speed <= 0f;
            // One step of 1/30 second. GUI.enabled is restored afterwards, so the following
            // buttons stay active.
            if (GUILayout.Button("кадр ▶", GUILayout.Width(64f))) StepOnce = 0.033333333f;
            GUI.enabled = true;
            if (GUILayout.Button("×0.1")) Speed = 0.1f;
            if (GUILayout.Button("×0.25")) Speed = 0.25f;
            if (GUILayout.Button("×0.5")) Speed = 0.5f;
            if (GUILayout.Button("×1")) Speed = 1f;
            GUILayout.EndHorizontal();
        }

        internal static string Status()
        {
            // Empty until a stage is built. A note is added when FlapRate is under 0.05.
            if (_motor == null || _motor.Body == null || _life == null) return "";
            // Speed, flap rate, bank and effort of the flying copy.
            FlightBody b = _motor.Body;
            return b.Speed.ToString("0.0") + " м/с · змахи ×" + _life.FlapRate.ToString("0.00")
                + (_life.FlapRate < 0.05f ? " (планерує)" : "")
                + " · крен " + _life.Flight.Bank.ToString("0") + "° · зусилля " + _life.Flight.Effort.ToString("0.00");
        }
    }

    internal sealed class FlightStageRun : MonoBehaviour
    {
        /// <summary>
        /// An exception in Step is logged with its message, and the stage is closed, which also
        /// destroys the object holding this component.
        /// </summary>
        private void LateUpdate()
        {
            try { FlightStage.Step(); }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Flight picture failed: " + e.Message);
                FlightStage.Close();
            }
        }
    }
}

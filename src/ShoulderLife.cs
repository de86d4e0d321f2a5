/*
 * Drives a shoulder raven's bones each frame: Init binds the player, animator and bones, and Apply
 * does the per-frame work. Perched, the animator runs and Apply layers a crossfade, perch legs, a
 * stabilized head look, spine hunch, wing poses and small tail, breath, shake, hop, step and jaw
 * motions over its pose. While VanillaFly is set the animator is off and a flight clip is sampled
 * by hand over a wing-beat loop measured once, with legs, flare and head added on top; landing
 * samples its own clip the same way. Measured clip data is static, so all ravens share it.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // One raven on a shoulder: turns the head, wings, legs and tail on top of the model's own
    // animation - glancing about when he has nothing to watch, looking at whatever is near when he has.
    internal class ShoulderLife : MonoBehaviour
    {
        /// <summary>
        /// Limits in degrees for the head's turn, applied by Turn and Nod after the wanted angle
        /// has been worked out, to idle glances and target looks alike.
        /// </summary>
        private const float MaxYaw = 75f;
        private const float MaxPitch = 35f;

        /// <summary>
        /// The head's look, eased in two stages in Apply: _lookMid chases the goal and _look chases
        /// _lookMid with the same factor, so a new goal starts slowly instead of with a jump. A
        /// finished landing sets both back to no turn.
        /// </summary>
        private Quaternion _look = Quaternion.identity;
        private Quaternion _lookMid = Quaternion.identity;
        /// <summary>
        /// The boss last cawed at; a boss with the same ZDOID gets no second caw, and a different
        /// boss replaces it.
        /// </summary>
        private ZDOID _bossSeen = ZDOID.None;

        /// <summary>
        /// RPC name for the heal pose; Register hooks its handler and Hug broadcasts it.
        /// </summary>
        private const string RpcHeal = "RavenWatch_PoseHeal";

        /// <summary>
        /// Search radii in metres: LookRange for the nearest enemy and BossRange for a boss, both
        /// used when scanning for other players' ravens; PlayerRange for glancing at other players.
        /// </summary>
        internal static float LookRange = 20f;
        internal static float BossRange = 40f;
        internal static float PlayerRange = 6f;
        /// <summary>
        /// Asleep, the head drops SleepyDegrees and the spine hunches HunchDegrees, both turned
        /// about the player's right.
        /// </summary>
        internal static float SleepyDegrees = 35f;
        internal static float HunchDegrees = 15f;

        /// <summary>
        /// Set by Init. Level at or below zero makes the bird asleep unless Wake or TakeOff keeps
        /// it up, and Level also sets Nerves; Munin selects the faster, twitchier timings
        /// throughout.
        /// </summary>
        internal Player Player;
        internal bool Munin;
        internal int Level;

        // The bird's flight templates: the motor asks for one, and this life eases the blend
        // along, putting a switch in at the top of a wing beat, or once it has waited long enough.
        internal readonly TemplateMix Mix = new TemplateMix();
        // The motor that flies this bird, made by RavenMotor.Of the first time it is asked for.
        internal RavenMotor Motor;
        // How fast the bird's own clock runs against the game's: 1 in the world, slower on the
        // flight stage when it plays in slow motion.
        internal float TimeScale = 1f;
        // The animator state the bird was in when a flight took the animator from it, 0 for none.
        // Once the animator has the bird again, it goes on from the end of that state.
        internal int PendingState;
        // The plain idle state seen on each raven's animator, [0] Hugin and [1] Munin, 0 until
        // one is seen; a fresh model of the same raven can be put straight onto it.
        internal static readonly int[] KnownIdle = new int[2];

        /// <summary>
        /// The head bone Apply turns: the first transform named exactly Neck, or head in any case,
        /// found by Init.
        /// </summary>
        private Transform _head;
        /// <summary>
        /// Spine1, hunched or held upright in Apply; its base fields follow the same keep-and-undo
        /// rule as the head's.
        /// </summary>
        private Transform _spine;
        private Quaternion _spineBase;
        private Quaternion _spineWritten;
        private bool _spineWrote;
        private Animator _anim;
        /// <summary>
        /// _base is the head's rotation before our turn and _written what we left on it; if the
        /// head still holds _written next frame, nothing else wrote it, so _base is put back before
        /// turning again.
        /// </summary>
        private Quaternion _base;
        private Quaternion _written;
        private bool _wrote;
        /// <summary>
        /// Set by Search every 0.4 s: _foe is a boss, enemy or nearby player to look at, _thing a
        /// hovered object; at most one of the two is set.
        /// </summary>
        private Character _foe;
        private Transform _thing;
        /// <summary>
        /// Glance timing for Turn: _nextGlance is when a new idle glance is picked, _glanceUntil
        /// when the current one ends.
        /// </summary>
        private float _nextSearch, _nextGlance, _glanceUntil;
        /// <summary>
        /// Until this time the bird counts as awake even at Level zero; Wake and TakeOff push it
        /// later, never earlier.
        /// </summary>
        private float _awakeUntil;
        /// <summary>
        /// Earliest times for the next caw and the next startle flap in Hurt.
        /// </summary>
        private float _nextCaw, _nextStartle;
        private float _glanceYaw, _glancePitch;
        /// <summary>
        /// The EyeGlow version last applied; when EyeGlow.Version differs, Apply runs EyeGlow.Apply
        /// again.
        /// </summary>
        private int _eyes;
        /// <summary>
        /// Static, so only the first raven to run Init logs its bone names.
        /// </summary>
        private static bool _bonesLogged;

        // Test sliders: a fixed wing pose for the local raven.
        internal static bool TestWings;
        /// <summary>
        /// Read only in Wings, for the local player's raven while TestWings is set, ahead of every
        /// other pose.
        /// </summary>
        internal static float TestOut, TestUp, TestElbow;

        /// <summary>
        /// Wing angles in degrees: Out swings wing1 about world up, Up rolls it about the player's
        /// forward axis, Elbow swings wing2 and, at 0.6, wing3. The Hz values are beats a second.
        /// </summary>
        internal static float FlapOut = 55f;
        internal static float FlapUp = 35f;
        internal static float FlapBeat = 40f;
        internal static float FlapHz = 3f;
        internal static float HoverHz = 2.1f;
        internal static float GlideOut = 70f;
        internal static float GlideUp = 10f;
        internal static float GlideElbow = 45f;
        internal static float TakeOffUp = 20f;
        internal static float TakeOffBeat = 75f;
        internal static float TakeOffHz = 2.4f;
        // Running he holds his wings out and beats them a little.
        internal static float RunOut = 50f;
        /// <summary>
        /// A negative Up lowers the wings while running; RunSpeed is the player speed in m/s above
        /// which Munin, with the wings effect on, takes this pose.
        /// </summary>
        internal static float RunUp = -20f;
        internal static float RunElbow = 10f;
        internal static float RunSpeed = 5f;
        internal static float RunBeat = 7f;
        internal static float RunBeatHz = 1.8f;

        /// <summary>
        /// Wing bones from FindWing; a side is null when the model has no wing1 bone for it.
        /// </summary>
        private Wing _left;
        private Wing _right;
        /// <summary>
        /// The shoulder flap runs until this time; Flap only ever pushes it later.
        /// </summary>
        private float _flapUntil;
        /// <summary>
        /// The smoothed wing angles PoseWing writes; the In set is added only to the wing nearer
        /// the player's head.
        /// </summary>
        private float _out, _up, _elbow;
        private float _inOut, _inUp, _inElbow;

        // Gifts: each answers with a pose.
        internal sealed class GiftPose {
            /// <summary>
            /// Out, Up and Elbow go on both wings, the In values only on the inner one; Shake is a
            /// 7 Hz wobble, in degrees, added to Up.
            /// </summary>
            public float Out, Up, Elbow, InOut, InUp, InElbow, Shake;
            public GiftPose(float o, float u, float e, float io, float iu, float ie, float shake) {
                Out = o; Up = u; Elbow = e; InOut = io; InUp = iu; InElbow = ie; Shake = shake;
            }
        }
        /// <summary>
        /// Moment ignores any pose name missing from this table.
        /// </summary>
        internal static readonly Dictionary<string, GiftPose> Poses = new Dictionary<string, GiftPose> {
            { "fury", new GiftPose(65f, 30f, 50f, 0f, 0f, 0f, 4f) },
            { "scream", new GiftPose(85f, 50f, 70f, 0f, 0f, 0f, 2f) },
            { "heal", new GiftPose(0f, 0f, 0f, 70f, 15f, 70f, 0f) },
        };
        internal static float ScreamSeconds = 1.3f;
        /// <summary>
        /// Seconds the heal pose is held after Hug or its RPC.
        /// </summary>
        internal static float HealSeconds = 2.5f;

        // What's being shown now and until when.
        private string _moment;
        /// <summary>
        /// The pose name shown and its end time; Wings clears the name once the time has passed.
        /// </summary>
        private float _momentUntil;
        /// <summary>
        /// Player position last frame for the speed estimate; zero means none yet, so the first
        /// frame skips the estimate.
        /// </summary>
        private Vector3 _lastPos;
        /// <summary>
        /// Horizontal player speed in m/s, smoothed and capped at 30, driving the balance pose and
        /// the lean.
        /// </summary>
        private float _speed;

        internal static void Register() {
            // An incoming heal RPC shows the heal pose on that player's Munin.
            RavenFx.Register(RpcHeal, p => Moment(p, true, "heal", HealSeconds));
        }

        internal static void Hug(Player p) {
            // Sends the heal RPC for player p and passes the same heal pose on Munin as the
            // callback.
            RavenFx.Broadcast(RpcHeal, p, x => Moment(x, true, "heal", HealSeconds));
        }

        // Wings up for a while.
        internal static void Moment(Player p, bool munin, string pose, float seconds) {
            // Nothing happens with no raven on that shoulder, a sleeping raven or an unknown pose.
            // A new moment replaces the current one outright, so a shorter call can cut a longer
            // one short.
            ShoulderLife b = Shoulder.LifeOf(p, munin);
            if (b == null || b.Asleep || !Poses.ContainsKey(pose)) return;
            b._moment = pose;
            b._momentUntil = Time.time + seconds;
        }

        internal void Flap(float seconds) {
            // A sleeping bird never flaps.
            if (Asleep) return;
            // Only a flap that starts from rest gets a fresh phase and rate; a call during a flap
            // just extends it, so the beat carries on unbroken.
            if (Time.time >= _flapUntil) {
                // Moves the start back by up to one beat, e.g. up to 1/3 s at 3 Hz, so flaps begin
                // at a random point of the wave; the rate varies by up to 15% either way.
                _flapFrom = Time.time - UnityEngine.Random.value / FlapHz;
                _flapRate = UnityEngine.Random.Range(0.85f, 1.15f);
            }
            _flapUntil = Mathf.Max(_flapUntil, Time.time + seconds);
        }

        /// <summary>
        /// Speed factor for the flight clip's loop in SampleFly, floored at 0.05; below 0.05, with
        /// a measured glide point, the loop runs on to the glide pose and holds there. Turning
        /// VanillaFly off sets it back to 1.
        /// </summary>
        internal float FlapRate = 1f;
        /// <summary>
        /// The shoulder flap's own rate, picked per flap in Flap.
        /// </summary>
        private float _flapRate = 1f;
        private float _flapFrom;

        /// <summary>
        /// Wing additions in flight: the runner fills three offsets per side each frame in
        /// KeyWings, and WingKeys.Apply puts them on the wing bones.
        /// </summary>
        private readonly WingMods.Runner _mods = new WingMods.Runner();
        private readonly Vector3[] _addL = new Vector3[3];
        private readonly Vector3[] _addR = new Vector3[3];

        internal float IdleLastAt = -1000f;
        internal string IdleLastKind = "";
        /// <summary>
        /// Last time each of three idle kinds was marked by IdleMark, indexed 0 to 2; starting far
        /// in the past means none counts as recent.
        /// </summary>
        private readonly float[] _idleLast = { -1000f, -1000f, -1000f };

        /// <summary>
        /// Weight of the perch leg stance. A finished landing sets it to 0 and PerchLegs raises it
        /// by 2.5 a second, so the stance eases in over 0.4 s.
        /// </summary>
        private float _perchW = 1f;

        // Wings during a leap: short bursts of beats between glides.
        private void LeapWings(out float o, out float u, out float e) {
            // Used while the local player is in a leap glide. Apply sets _lgBob back to 0 when the
            // glide ends, which marks the next call as a new leap.
            float t = Time.time;
            // A new leap: picks the glide bob's rate and phase, and puts the first burst of beats
            // 0.1 to 0.9 s away.
            if (_lgBob <= 0f) {
                _lgBob = UnityEngine.Random.Range(1.8f, 3.2f);
                _lgBobPhase = UnityEngine.Random.value * Mathf.PI * 2f;
                _lgNext = t + UnityEngine.Random.Range(0.1f, 0.9f);
                _lgUntil = 0f;
            }
            // A burst is one to three whole beats, since the integer Range leaves out 4; e.g. two
            // beats at 2.5 Hz last 0.8 s, followed by 0.5 to 1.8 s of glide before the next.
            if (t >= _lgNext && t >= _lgUntil) {
                _lgHz = Munin ? UnityEngine.Random.Range(3.0f, 3.9f) : UnityEngine.Random.Range(2.3f, 3.0f);
                _lgFrom = t;
                _lgUntil = t + UnityEngine.Random.Range(1, 4) / _lgHz;
                _lgNext = _lgUntil + UnityEngine.Random.Range(0.5f, 1.8f);
            }
            if (t < _lgUntil) {
                // The wave is measured from the burst's start, so every burst opens on the same
                // point of the beat.
                float wave = Mathf.Sin((t - _lgFrom) * _lgHz * Mathf.PI * 2f);
                // Munin beats narrower and faster, at 45% of the spread and 0.8 of the stroke;
                // Hugin takes the full spread.
                if (Munin) { o = FlapOut * 0.45f; u = FlapUp * 0.6f + wave * FlapBeat * 0.8f; e = FlapOut * 0.25f; }
                else { o = FlapOut; u = FlapUp + wave * FlapBeat * 0.9f; e = FlapOut * 0.6f; }
            } else {
                // Gliding: wings held out with a slow bob of 4 degrees.
                o = GlideOut; u = GlideUp + Mathf.Sin(t * _lgBob + _lgBobPhase) * 4f; e = GlideElbow;
            }
        }
        private float _lgNext, _lgUntil, _lgFrom, _lgHz, _lgBob, _lgBobPhase;

        /// <summary>
        /// Fury timing for Munin: each flare lasts FuryFlareSeconds, the gap to the next is
        /// FuryGapMin to FuryGapMax seconds, and FuryCawChance of the flares bring a caw.
        /// </summary>
        internal static float FuryFlareSeconds = 0.5f;
        internal static float FuryGapMin = 1.6f;
        internal static float FuryGapMax = 3.2f;
        internal static float FuryCawChance = 0.25f;
        internal static float FuryHunch = 10f;

        internal float Nerves {
            // Level 1 gives 1.35 and Level 7 or more 0.8, e.g. Level 4 gives 1.075; Level 0 or
            // below counts as Level 1. Timings divide by it, so lower levels glance, shake, fidget
            // and clack more often and ease the head faster.
            get { return Mathf.Lerp(1.35f, 0.8f, Mathf.Clamp01((Level - 1) / 6f)); }
        }

        /// <summary>
        /// Next flare time, 0 for not yet set; flare start time, -1 when no flare is running. Apply
        /// resets both whenever the fury is not shown.
        /// </summary>
        private float _furyNext, _furyFlareFrom = -1f;

        internal static float FlareOut = 30f, FlareUp = 15f;
        /// <summary>
        /// Flight flare weight, 0 to 1: FlareWings spreads the wings by it and Tuck reaches the
        /// legs forward above 0.25. Turning VanillaFly off clears it.
        /// </summary>
        internal float Flare;

        private void FuryPose(out float o, out float u, out float e) {
            float t = Time.time;
            // The first flare after fury begins comes 0.3 to 1 s in.
            if (_furyNext <= 0f) _furyNext = t + UnityEngine.Random.Range(0.3f, 1f);
            if (t >= _furyNext) {
                _furyFlareFrom = t;
                _furyNext = t + UnityEngine.Random.Range(FuryGapMin, FuryGapMax);
                if (UnityEngine.Random.value < FuryCawChance)
                    Caw(UnityEngine.Random.Range(0.8f, 0.95f), 0.55f);
            }
            // The flare: the wings snap up and go back down over the rest of it.
            float up = 0f;
            // The flare rises over its first quarter and falls over the rest; e.g. with 0.5 s, at
            // 0.1 s k is 0.2 and up 0.8, at 0.3 s k is 0.6 and up about 0.53. At k of 1 the flare
            // ends.
            if (_furyFlareFrom >= 0f) {
                float k = (t - _furyFlareFrom) / Mathf.Max(0.1f, FuryFlareSeconds);
                if (k >= 1f) _furyFlareFrom = -1f;
                else up = k < 0.25f ? k / 0.25f : 1f - (k - 0.25f) / 0.75f;
            }
            // A small tremble of 2.5 degrees at 23 rad/s, about 3.7 Hz, fading out as the flare
            // lifts.
            float buzz = Mathf.Sin(t * 23f) * 2.5f * (1f - up);
            // Between flares the wings sit a little out at 12, 10 and 8 degrees; at the flare's
            // top they reach 72, 42 and 58.
            o = Mathf.Lerp(12f, 72f, up);
            u = Mathf.Lerp(10f, 42f, up) + buzz;
            e = Mathf.Lerp(8f, 58f, up);
        }

        /// <summary>
        /// Set by TakeOff; while set, Wings picks the take-off beat unless a test, leap, soar or
        /// hover pose comes first, and eases toward it fastest.
        /// </summary>
        private bool _takingOff;

        internal bool VanillaFly {
            get { return _vanillaFly; }
            set {
                // Setting the same value again does nothing, so repeated sets never restart the
                // crossfade.
                if (_vanillaFly == value) return;
                // Taking off during a landing ends it and puts the pinned root bones back where
                // they were held.
                if (value && _landing) {
                    _landing = false;
                    if (_rootBones != null) {
                        for (int q = 0; q < _rootBones.Length; q++)
                            if (_rootBones[q] != null) _rootBones[q].localPosition = _rootPos[q];
                        _rootBones = null;
                    }
                }
                // The pose is captured before the animator is switched, so the crossfade starts
                // from what was last shown: 0.25 s into flight, 0.35 s out of it.
                Snapshot(value ? BlendTakeOff : BlendLand);
                // The per-flight wing state and its runner start over on every change.
                Flight = default(WingMods.State); _mods.Reset();
                _vanillaFly = value;
                // Flying keeps the animator on only when no flight clip exists; then SampleFly
                // returns false and Apply runs its perched path.
                if (_anim != null) _anim.enabled = !value || FlyClip(_anim) == null;
                if (!value) {
                    // Back on a perch: the level turn is undone and legs, reach, flap rate and
                    // flare return to rest.
                    Unlevel(); _tuck = 0f; _reach = 0f; FlapRate = 1f; Flare = 0f;
                }
                // The animator has the bird again: it goes on from the end of the state a flight
                // left pending. A landing takes that state itself instead.
                if (!value && !_landing && PendingState != 0 && _anim != null && _anim.enabled && _anim.isInitialized) {
                    // Normalized time 1 starts the state at its end.
                    _anim.Play(PendingState, 0, 1f);
                    PendingState = 0;
                }
                // Root bones pinned during flight are let go at their held positions.
                if (!value && _rootBones != null) {
                    for (int i = 0; i < _rootBones.Length; i++)
                        if (_rootBones[i] != null) _rootBones[i].localPosition = _rootPos[i];
                    _rootBones = null;
                }
                // Writes the first frame of the crossfade at once.
                if (!value) Blend();
                // A random point in the flight loop, so the two ravens do not beat in step.
                _flyT = UnityEngine.Random.Range(0f, 1f);
            }
        }
        private bool _vanillaFly;
        private float _flyT;

        // Settling onto a perch with the landing animation the model ships.
        internal static float LandLead = 0.5f;
        /// <summary>
        /// Landing window: LandLead seconds before touchdown to LandAfter after it, clipped to the
        /// clip; LandSpeed scales playback.
        /// </summary>
        internal static float LandAfter = 3f;
        internal static float LandSpeed = 1f;
        /// <summary>
        /// Static: found and measured once, from the first raven's animator that asks, and shared
        /// by all ravens.
        /// </summary>
        private static AnimationClip _landClip;
        private static bool _landLooked;
        /// <summary>
        /// The played window in clip seconds, -1 until FindLanding has measured it.
        /// </summary>
        private static float _landA = -1f, _landB = -1f;
        private bool _landing;
        /// <summary>
        /// _landT is progress through the window, 0 to 1; _landState the animator state played when
        /// the landing ends; _landWay0 the Way value at the start, which reported progress is
        /// measured from.
        /// </summary>
        private float _landT;
        private int _landState;
        private float _landWay0;
        internal bool Landing { get { return _landing; } }
        /// <summary>
        /// Landing progress through the window, clamped to 0 to 1.
        /// </summary>
        internal float LandU { get { return Mathf.Clamp01(_landT); } }
        // Forget what was measured, so the next landing looks at the clip again.
        internal static void ReLand() { _landLooked = false; _landClip = null; _landA = _landB = -1f; }

        private AnimationClip LandClip() {
            // _landLooked is set only once a controller exists, so a call before the animator is
            // ready tries again later.
            if (_landLooked) return _landClip;
            if (_anim == null || _anim.runtimeAnimatorController == null) return null;
            _landLooked = true;
            foreach (AnimationClip c in _anim.runtimeAnimatorController.animationClips) {
                if (c == null) continue;
                string nm = c.name.ToLowerInvariant();
                // The first clip whose name has swoopin, flyin or land counts as the landing;
                // island is ruled out because it contains land.
                if (nm.Contains("swoopin") || nm.Contains("flyin") || (nm.Contains("land") && !nm.Contains("island"))) {
                    _landClip = c; break;
                }
            }
            if (_landClip != null) { long t = Slow.Start(); FindLanding(_landClip); Slow.End(t, "raven landing analysis"); }
            else Log("Landing clip: none found, our own settle is used");
            return _landClip;
        }
        private void FindLanding(AnimationClip clip) {
            // The hip is the first bone named hip or hips; an armature seen before one stands in
            // if none is named so.
            Transform hip = null;
            foreach (Transform t in _anim.GetComponentsInChildren<Transform>(true)) {
                string nm = t.name.ToLowerInvariant();
                if (nm == "hip" || nm == "hips") { hip = t; break; }
                if (hip == null && nm == "armature") hip = t;
            }
            // Every bone's rotation and position is saved first, because sampling the clips below
            // writes over the skeleton; they are put back once the measuring is done.
            Transform[] bs = _anim.GetComponentsInChildren<Transform>(true);
            Quaternion[] start = new Quaternion[bs.Length];
            Vector3[] startP = new Vector3[bs.Length];
            for (int i = 0; i < bs.Length; i++) { start[i] = bs[i].localRotation; startP[i] = bs[i].localPosition; }
            // 240 samples of the hip's position in the animator's own space, e.g. a 2 s clip gives
            // one about every 8.4 ms.
            float clipLength = clip.length;
            const int n = 240;
            float step = clipLength / (n - 1);
            Vector3[] way = new Vector3[n];
            for (int i = 0; i < n; i++) {
                clip.SampleAnimation(_anim.gameObject, i * step);
                way[i] = hip != null ? _anim.transform.InverseTransformPoint(hip.position) : Vector3.zero;
            }
            clip.SampleAnimation(_anim.gameObject, clipLength);

            // Where each root bone stands in the idle pose, for the perch after landing.
            AnimationClip idler = null;
            // The first looping clip named idle is sampled at its start, so the root positions
            // recorded below are the idle perch's, not the landing's.
            foreach (AnimationClip c in _anim.runtimeAnimatorController.animationClips)
                if (c != null && c.name.ToLowerInvariant().Contains("idle") && c.isLooping) { idler = c; break; }
            if (idler != null) idler.SampleAnimation(_anim.gameObject, 0f);
            _landRoot = new Dictionary<string, Vector3>();
            string seen = "";
            foreach (Transform t in bs) {
                string nm = t.name.ToLowerInvariant();
                // Only the first bone of each root name is recorded.
                if (nm == "armature" || nm == "hip" || nm == "hips" || nm == "root" || nm == "body") {
                    if (!_landRoot.ContainsKey(nm)) {
                        _landRoot[nm] = t.localPosition;
                        seen += " " + t.name + " " + t.localPosition.ToString("F3");
                    }
                }
            }
            Log("Landing perch roots (" + (idler != null ? idler.name : "no idle clip") + "):" + seen);
            for (int i = 0; i < bs.Length; i++) { bs[i].localRotation = start[i]; bs[i].localPosition = startP[i]; }
            // Touchdown is the first sample within 4% of the hip's widest distance from its final
            // spot; e.g. a 2 s clip whose first such sample is 150 touches at about 1.26 s and
            // plays 0.76 to 2.0 s. If the hip never moves, the last sample counts.
            Vector3 goal = way[n - 1];
            float far = 0f;
            for (int i = 0; i < n; i++) far = Mathf.Max(far, (way[i] - goal).magnitude);
            int first = n - 1;
            if (far > 0.0001f)
                for (int i = 0; i < n; i++) if ((way[i] - goal).magnitude <= far * 0.04f) { first = i; break; }
            float touch = first * step;
            _landTouch = touch;
            _landA = Mathf.Max(0f, touch - LandLead);
            _landB = Mathf.Min(clipLength, touch + LandAfter);
            // A window shorter than 0.2 s falls back to the clip's last 1.5 s.
            if (_landB - _landA < 0.2f) { _landA = Mathf.Max(0f, clipLength - 1.5f); _landB = clipLength; }

            // How far along the landing the hip has got, as a curve.
            const int parts = 32;
            // 33 points of progress: how much of the hip's distance to its final spot, as it stood
            // at the window's start, has been covered. The running maximum keeps the curve from
            // going back, and the last point is forced to 1.
            _landWay = new float[parts + 1];
            Vector3 from = Sample(way, step, _landA) - goal;
            float span = from.magnitude;
            float reached = 0f;
            for (int i = 0; i <= parts; i++) {
                float u = Mathf.Lerp(_landA, _landB, (float)i / parts);
                // If the hip is already at its final spot at the window's start, a smoothstep
                // stands in for the curve.
                float p = span > 0.0001f ? Mathf.Clamp01(1f - (Sample(way, step, u) - goal).magnitude / span) : Mathf.SmoothStep(0f, 1f, (float)i / parts);
                reached = Mathf.Max(reached, p);
                _landWay[i] = reached;
            }
            _landWay[parts] = 1f;
            Log("Landing clip: " + clip.name + " (" + clipLength.ToString("0.00") + " s), touches down at " + touch.ToString("0.00") + " s, played "
                + _landA.ToString("0.00") + "–" + _landB.ToString("0.00") + " s");
        }

        // Linear between the samples.
        private static Vector3 Sample(Vector3[] path, float step, float t) {
            // t in seconds over the step gives a fractional sample; the indices are clamped to the
            // path and Vector3.Lerp clamps its factor, so times past either end give the end
            // sample.
            float at = t / step;
            int i = Mathf.Clamp((int)at, 0, path.Length - 1);
            int j = Mathf.Min(i + 1, path.Length - 1);
            return Vector3.Lerp(path[i], path[j], at - i);
        }

        private static float[] _landWay;
        private static float _landTouch = -1f;
        private static float Way(float u) {
            // Before any curve is measured, a smoothstep stands in.
            if (_landWay == null) return u * u * (3f - 2f * u);
            // Linear between the 33 points; e.g. u of 0.5 lands exactly on point 16.
            float x = Mathf.Clamp01(u) * (_landWay.Length - 1);
            int i = Mathf.Min((int)x, _landWay.Length - 1), j = Mathf.Min(i + 1, _landWay.Length - 1);
            return Mathf.Lerp(_landWay[i], _landWay[j], x - i);
        }

        /// <summary>
        /// Idle local positions of the root bones, keyed by lower-case name; BeginLand and
        /// HoldPerchRoots pin bones to them.
        /// </summary>
        private static Dictionary<string, Vector3> _landRoot;

        internal static bool LandHold;          // test: hold the landing where it is
        internal static float LandNudge = 0f;   // test: jump forward/back
        /// <summary>
        /// Playback factor applied only before touchdown; it starts at 1 for each landing.
        /// </summary>
        private float _landRate = 1f;
        /// <summary>
        /// Cached bones whose names are in _landRoot, found on the first HoldPerchRoots call.
        /// </summary>
        private Transform[] _perchRoots;

        /// <summary>
        /// Starts at the window's start; the landing then ends in the state a flight left pending,
        /// if any.
        /// </summary>
        internal bool BeginLand() { return BeginLand(-1f); }

        internal bool BeginLand(float from) {
            // Fails without an animator, a landing clip, or a measured window.
            if (_anim == null || LandClip() == null || _landA < 0f) return false;
            _landing = true;
            _landRate = 1f;
            // from is the clip time the animator was already at, mapped into the window; e.g. a
            // window of 0.76 to 2.0 s and from 1.2 s gives 0.35. Earlier times start at 0.
            _landT = from > _landA ? Mathf.Clamp01((from - _landA) / Mathf.Max(0.05f, _landB - _landA)) : 0f;
            _landState = 0;
            // With a from time, the animator's current state is the one the landing ends in.
            if (from >= 0f && _anim.isInitialized) _landState = _anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            // Without one, the state a flight left pending is the one the landing ends in.
            if (_landState == 0) _landState = PendingState;
            // The pending state is taken here or dropped either way.
            PendingState = 0;
            _landWay0 = Way(_landT);
            // The animator is switched off; StepLand samples the clip by hand each frame.
            _anim.enabled = false;
            // Root bones stay pinned, and their held positions are swapped for the idle perch's
            // where a name matches, so the bird ends standing where it perches.
            if (_rootBones == null) HoldRoots();
            if (_landRoot != null) {
                for (int i = 0; i < _rootBones.Length; i++) {
                    Vector3 p;
                    if (_rootBones[i] != null && _landRoot.TryGetValue(_rootBones[i].name.ToLowerInvariant(), out p)) _rootPos[i] = p;
                }
            }
            return true;
        }

        internal void HoldPerchRoots() {
            // Needs a measured landing; pins the root bones to their idle perch positions on every
            // call.
            if (_anim == null || LandClip() == null || _landRoot == null) return;
            if (_perchRoots == null) {
                List<Transform> found = new List<Transform>();
                foreach (Transform t in _anim.GetComponentsInChildren<Transform>(true))
                    if (_landRoot.ContainsKey(t.name.ToLowerInvariant())) found.Add(t);
                _perchRoots = found.ToArray();
            }
            foreach (Transform t in _perchRoots)
                if (t != null) t.localPosition = _landRoot[t.name.ToLowerInvariant()];
        }

        internal float LandClipTime() {
            // -1 unless the running animator is playing the landing clip on layer 0.
            if (_anim == null || !_anim.enabled || !_anim.isInitialized || LandClip() == null) return -1f;
            AnimatorClipInfo[] cs = _anim.GetCurrentAnimatorClipInfo(0);
            if (cs == null || cs.Length == 0 || cs[0].clip != _landClip) return -1f;
            // Normalized time wrapped to one pass, in seconds: e.g. 1.4 of a 2 s clip gives 0.8 s.
            return Mathf.Repeat(_anim.GetCurrentAnimatorStateInfo(0).normalizedTime, 1f) * _landClip.length;
        }

        internal bool StepLand(out float progress) {
            // Returns true while the landing goes on; progress is 1 once it is done or when none
            // is running.
            progress = 1f;
            if (!_landing || _landClip == null) return false;
            float span = Mathf.Max(0.05f, _landB - _landA);
            float at = _landA + Mathf.Clamp01(_landT) * span;
            // Before touchdown _landRate scales the speed; after it the clip plays at rate 1.
            float rate = at < _landTouch ? _landRate : 1f;
            // Progress per frame in window lengths: e.g. a 1.24 s window at 60 fps and LandSpeed 1
            // gains about 0.013, ending after about 75 frames.
            if (!LandHold) _landT += Time.deltaTime * TimeScale * LandSpeed * rate / span;
            if (LandNudge != 0f) {
                _landT = Mathf.Clamp(_landT + LandNudge, 0f, 0.999f);
                LandNudge = 0f;
            }
            float u = Mathf.Clamp01(_landT);
            // The animator's own transform is kept as it was around the sample, so the clip cannot
            // move or turn the bird as a whole.
            Transform top = _anim.transform;
            Vector3 pos = top.localPosition;
            Quaternion rot = top.localRotation;
            Vector3 scale = top.localScale;
            _landClip.SampleAnimation(_anim.gameObject, _landA + u * span);
            top.localPosition = pos;
            top.localRotation = rot;
            top.localScale = scale;
            if (_rootBones != null) {
                for (int i = 0; i < _rootBones.Length; i++)
                    if (_rootBones[i] != null) _rootBones[i].localPosition = _rootPos[i];
            }
            // The crossfade from the pose before landing layers over the sampled clip.
            Blend();
            // Progress counts from where the landing started: e.g. a start at Way 0.4 and Way 0.7
            // now give 0.5.
            progress = _landWay0 < 0.999f ? Mathf.Clamp01((Way(u) - _landWay0) / (1f - _landWay0)) : 1f;
            // LandHold keeps the landing running even at its end.
            if (u < 1f || LandHold) return true;

            _landing = false;
            // Finished: a 0.2 s crossfade into the animator's pose, as the animator takes the bird
            // back.
            Snapshot(0.2f);
            _anim.enabled = true;
            // The animator writes the bones again, so the remembered written values are dropped
            // and the look starts from rest; the perch stance eases in from zero.
            _look = _lookMid = Quaternion.identity;
            _wrote = false;
            _spineWrote = false;
            _perchW = 0f;
            if (_landState != 0) {
                // The landing state plays from its end, so the animator carries on past the
                // landing.
                _anim.Play(_landState, 0, 1f);
                _landState = 0;
            }
            if (_rootBones != null) {
                for (int i = 0; i < _rootBones.Length; i++)
                    if (_rootBones[i] != null) _rootBones[i].localPosition = _rootPos[i];
                _rootBones = null;
            }
            return false;
        }

        // Crossfading from a snapshot of the pose to whatever is written next.
        internal static float BlendLand = 0.35f;
        /// <summary>
        /// Crossfade lengths in seconds into flight and out of it; LogLandings logs the biggest
        /// bone turns at the start of each crossfade made while not flying.
        /// </summary>
        internal static float BlendTakeOff = 0.25f;
        internal static bool LogLandings = false;
        /// <summary>
        /// Every bone under the animator except its own transform, found on the first Snapshot,
        /// with the snapshot pose, the current targets and what Blend wrote last.
        /// </summary>
        private Transform[] _blendBones;
        private Quaternion[] _blendRot;
        private Vector3[] _blendPos;
        private float _blendStart = -1f;
        private float _blendLen;
        private Quaternion[] _toRot;
        private Quaternion[] _wroteRot;
        private Vector3[] _toPos;
        private Vector3[] _wrotePos;
        /// <summary>
        /// True from Snapshot until the first Blend, which then takes every bone's current pose as
        /// its target.
        /// </summary>
        private bool _blendFirst;
        /// <summary>
        /// Text of bone turns for the landing log, cleared after each Blend.
        /// </summary>
        private string _blendNote = "";

        internal float BlendW {
            get {
                // -1 when no crossfade runs, else 0 to 1 through it.
                if (_blendStart < 0f) return -1f;
                return Mathf.Clamp01((Time.time - _blendStart) / Mathf.Max(0.01f, _blendLen));
            }
        }

        private void NoteBone(Transform b, float angle) {
            string nm = b.name.ToLowerInvariant();
            // Only turns of 25 degrees or more on the main body, neck, wing1 and leg1 bones are
            // logged.
            if (angle < 25f) return;
            if (nm != "armature" && nm != "hip" && nm != "spine" && nm != "spine1" && nm != "neck" && !nm.StartsWith("wing1") && !nm.StartsWith("leg1")) return;
            _blendNote += " " + b.name + " " + Mathf.RoundToInt(angle) + "°";
        }

        private void Snapshot(float seconds) {
            // A zero or negative length means no crossfade.
            if (_anim == null || seconds <= 0f) return;
            if (_blendBones == null) {
                List<Transform> found = new List<Transform>();
                foreach (Transform t in _anim.GetComponentsInChildren<Transform>(true))
                    if (t != _anim.transform) found.Add(t);
                _blendBones = found.ToArray();
                _blendRot = new Quaternion[_blendBones.Length];
                _blendPos = new Vector3[_blendBones.Length];
                _toRot = new Quaternion[_blendBones.Length];
                _wroteRot = new Quaternion[_blendBones.Length];
                _toPos = new Vector3[_blendBones.Length];
                _wrotePos = new Vector3[_blendBones.Length];
            }
            for (int i = 0; i < _blendBones.Length; i++) {
                if (_blendBones[i] == null) continue;
                _blendRot[i] = _blendBones[i].localRotation;
                _blendPos[i] = _blendBones[i].localPosition;
            }
            // A new snapshot replaces any crossfade in progress, starting from the pose as it
            // stands mid-fade.
            _blendStart = Time.time;
            _blendLen = seconds;
            _blendFirst = true;
        }

        private void Blend() {
            // Each call blends from the snapshot toward each bone's current pose. A bone that
            // still holds what Blend wrote last was not written since, so its previous target is
            // kept rather than the blended value.
            if (_blendStart < 0f || _blendBones == null) return;
            float t = (Time.time - _blendStart) / _blendLen;
            // Done: bones nobody has written since get their target outright, so the last partial
            // step does not stay. If the fade ends before any call, nothing was written to undo.
            if (t >= 1f) {
                _blendStart = -1f;
                if (_blendFirst) return;
                for (int i = 0; i < _blendBones.Length; i++) {
                    Transform b = _blendBones[i];
                    if (b == null) continue;
                    if (Quaternion.Angle(b.localRotation, _wroteRot[i]) <= 0.01f) b.localRotation = _toRot[i];
                    if ((b.localPosition - _wrotePos[i]).sqrMagnitude <= 1e-10f) b.localPosition = _toPos[i];
                }
                return;
            }
            // Smoothstep, e.g. halfway through gives 0.5 and a quarter through about 0.16.
            float w = t * t * (3f - 2f * t);
            for (int i = 0; i < _blendBones.Length; i++) {
                Transform b = _blendBones[i];
                if (b == null) continue;
                // While flying, the bone LevelBody turns is left out, so it keeps the levelled
                // rotation.
                if (_vanillaFly && b == _levelTop) continue;
                Quaternion rot = b.localRotation;
                Vector3 pos = b.localPosition;
                if (_blendFirst || Quaternion.Angle(rot, _wroteRot[i]) > 0.01f) _toRot[i] = rot;
                if (_blendFirst && !_vanillaFly && LogLandings) NoteBone(b, Quaternion.Angle(_blendRot[i], rot));
                if (_blendFirst || (pos - _wrotePos[i]).sqrMagnitude > 1e-10f) _toPos[i] = pos;
                b.localRotation = _wroteRot[i] = Quaternion.Slerp(_blendRot[i], _toRot[i], w);
                b.localPosition = _wrotePos[i] = Vector3.Lerp(_blendPos[i], _toPos[i], w);
            }
            if (_blendFirst && !_vanillaFly && LogLandings && _blendNote.Length > 0) Log("Landing pose: biggest bone turns" + _blendNote);
            _blendFirst = false;
            _blendNote = "";
        }

        /// <summary>
        /// Playback speed for the flight clip; FlyClipName is tried first by exact name; FlyFrom
        /// and FlyTo are the slice, as fractions of the clip, used when no loop is measured or
        /// FlyAuto is off.
        /// </summary>
        internal static float FlyClipSpeed = 1f;
        internal static string FlyClipName = "HuginFlyAway";
        internal static float FlyFrom = 0.25f, FlyTo = 0.8f;

        /// <summary>
        /// All bones under the animator and their rotations one span earlier, for the seam blend in
        /// SampleFly.
        /// </summary>
        private Transform[] _bones;
        private Quaternion[] _held;
        /// <summary>
        /// Where in a beat the wings are widest, 0 to 1, from FindGlide; -1 until measured, which
        /// turns the glide hold off.
        /// </summary>
        private static float _glidePhase = -1f;
        /// <summary>
        /// Root bones and their held local positions, pinned during flight and landing so motion
        /// the clip keys on them cannot shift the bird; null when nothing is pinned.
        /// </summary>
        private Transform[] _rootBones;
        private Vector3[] _rootPos;
        /// <summary>
        /// Whole beats in the measured loop, at least 1.
        /// </summary>
        private static int _loopBeats = 1;

        private static AnimationClip _flyClip;
        private static bool _flyLooked;
        private static AnimationClip FlyClip(Animator anim) {
            // Searched once, on the first animator with a controller; the answer, even none, is
            // kept for all ravens.
            if (_flyLooked) return _flyClip;
            if (anim == null || anim.runtimeAnimatorController == null) return null;
            _flyLooked = true;
            AnimationClip[] clips = anim.runtimeAnimatorController.animationClips;

            StringBuilder all = new StringBuilder("Raven animation clips:");
            AnimationClip named = null, best = null, any = null;
            foreach (AnimationClip c in clips) {
                if (c == null) continue;
                all.Append(' ').Append(c.name).Append(c.isLooping ? "(loop " : "(").Append(c.length.ToString("0.00")).Append("s)");
                string nm = c.name.ToLowerInvariant();
                // Priority: an exact FlyClipName match, then the first looping clip named for
                // flying that is not a landing, then any such clip.
                if (FlyClipName.Length > 0 && c.name == FlyClipName) named = c;
                bool fly = nm.Contains("fly") || nm.Contains("flap") || nm.Contains("flight");
                bool landy = nm.Contains("land") || nm.Contains("flyin") || nm.Contains("swoop");
                if (fly && c.isLooping && !landy && best == null) best = c;
                if (fly && !landy && any == null) any = c;
            }
            _flyClip = named != null ? named : best != null ? best : any;
            all.Append(". Flying with: ").Append(_flyClip != null ? _flyClip.name : "none (our own wing beats)");
            if (Plugin.Instance != null) Plugin.Instance.Log(all.ToString());
            return _flyClip;
        }

        // Where a beat falls in this clip, measured from the wing bones' poses through the clip.
        private void FindLoop(AnimationClip clip) {
            // Set first, so a failed measure is not tried again.
            _loopLooked = true;
            List<Transform> bs = new List<Transform>();
            // The wing bones are those whose names start with wing; only their rotations are
            // sampled here and put back.
            foreach (Transform b in GetComponentsInChildren<Transform>(true))
                if (b.name.ToLowerInvariant().StartsWith("wing")) bs.Add(b);
            if (bs.Count == 0 || clip.length <= 0.1f) { Log("Flight loop: no wing bones found, the set slice is played"); return; }

            // 400 samples across the clip; e.g. a 2 s clip gives a step of about 5 ms.
            const int steps = 400;
            float step = clip.length / (steps - 1);
            Quaternion[,] q = new Quaternion[steps, bs.Count];
            Quaternion[] wing0 = new Quaternion[bs.Count];
            for (int b = 0; b < bs.Count; b++) wing0[b] = bs[b].localRotation;
            for (int i = 0; i < steps; i++) {
                clip.SampleAnimation(_anim.gameObject, i * step);
                for (int b = 0; b < bs.Count; b++) q[i, b] = bs[b].localRotation;
            }
            for (int b = 0; b < bs.Count; b++) bs[b].localRotation = wing0[b];

            // Beats are looked for within 12% to 92% of the clip, away from its ends, with lengths
            // from 0.2 s (at least two samples) to 1.6 s or half that middle; e.g. a 2 s clip
            // tries 40 to 160 samples between samples 48 and 368.
            int lo = Mathf.RoundToInt(steps * 0.12f), hi = Mathf.RoundToInt(steps * 0.92f);
            int min = Mathf.Max(2, Mathf.RoundToInt(0.2f / step)), max = Mathf.Min((hi - lo) / 2, Mathf.RoundToInt(1.6f / step));
            int start = -1; float[] diff = new float[max + 2];
            for (int L = min; L <= max; L++) {
                float s = 0f; int c = 0;
                // The average summed wing turn, in degrees, between each pose and the one L
                // samples later, taking every other start.
                for (int i = lo; i + L <= hi; i += 2) { s += Diff(q, i, i + L, bs.Count); c++; }
                diff[L] = c > 0 ? s / c : float.MaxValue;
            }
            // The first length the pose comes back on, close to the best found, is one beat.
            float floor = float.MaxValue;
            for (int L = min; L <= max; L++) floor = Mathf.Min(floor, diff[L]);
            // The first local minimum within 15% plus half a degree of the best, so a length of
            // two or more beats is not taken when one beat already matches.
            for (int L = min + 1; L < max; L++) if (diff[L] <= diff[L - 1] && diff[L] <= diff[L + 1] && diff[L] <= floor * 1.15f + 0.5f) { start = L; break; }
            if (start < 0) { Log("Flight loop: no wing beat found in " + clip.name + ", the set slice is played"); return; }

            // As many whole beats as fit the middle, 1 to 6; e.g. a beat of 95 samples in 320
            // gives 3.
            int beats = Mathf.Clamp((hi - lo) / start, 1, 6);
            // Cut where the seam is best joined.
            float bestSeam = float.MaxValue; int at = -1;
            // The loop starts where the pose and the pose that many beats later match best, so the
            // wrap from end to start jumps least.
            for (int i = lo; i + beats * start <= hi; i++) {
                float c = Diff(q, i, i + beats * start, bs.Count); if (c < bestSeam) { bestSeam = c; at = i; }
            }
            if (at < 0) { Log("Flight loop: no room for whole beats in " + clip.name + ", the set slice is played"); return; }
            _loopA = at * step; _loopB = (at + beats * start) * step;
            // Beat rate from the beat length, e.g. 95 samples of about 5 ms, about 0.48 s, gives
            // 2.1 Hz.
            BeatHz = 1f / Mathf.Max(0.1f, start * step);
            _loopBeats = beats;

            MeasureBody(clip, _loopA, _loopB);
            FindGlide(clip, _loopA, start * step);
            FindStroke(clip, _loopA, _loopB);
            Log("Flight loop: " + clip.name + " " + _loopA.ToString("0.00") + "–" + _loopB.ToString("0.00") + " s, " + beats + " beats of "
                + (start * step).ToString("0.00") + " s, seam " + (bestSeam / bs.Count).ToString("0.0") + "° a bone (" + bs.Count + " wing bones)");
        }

        // Where the wings are widest over a beat: gliding is held at that part of it.
        private void FindGlide(AnimationClip clip, float a, float beat) {
            // The wingtips: the feather end bones where present, else wing3 on each side.
            Transform l = null, r = null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                string nm = t.name.ToLowerInvariant();
                if (nm == "wing3feathers3.l_end" || (l == null && nm == "wing3.l")) l = t;
                if (nm == "wing3feathers3.r_end" || (r == null && nm == "wing3.r")) r = t;
            }
            // Without both tips, the glide pose sits a quarter of the way into the beat.
            if (l == null || r == null || beat <= 0f) { _glidePhase = 0.25f; return; }
            const int n = 40;
            float best = -1f; int bestAt = 0;
            // 40 samples over the loop's first beat; the widest tip-to-tip spread gives the glide
            // phase, e.g. sample 12 gives 0.3.
            for (int i = 0; i < n; i++) {
                clip.SampleAnimation(_anim.gameObject, a + beat * i / n);
                float span = (l.position - r.position).sqrMagnitude;
                if (span > best) { best = span; bestAt = i; }
            }
            _glidePhase = (float)bestAt / n;
            Log("Flight glide: wings widest at " + Mathf.RoundToInt(_glidePhase * 100f) + "% of a beat");
        }

        internal static int Strokes = -1;     // strokes in a loop, as seen; -1 until a loop is measured
        /// <summary>
        /// Falls back to the measured beats, at least 1, until strokes are found.
        /// </summary>
        internal static int StrokeCount { get { return Strokes > 0 ? Strokes : Mathf.Max(1, _loopBeats); } }

        internal static float[] StrokeTops;   // each top: fraction of the loop, 0 to 1
        /// <summary>
        /// The lowest point between each top and the next, as the same loop fraction; both arrays
        /// are null when no tops are found.
        /// </summary>
        internal static float[] StrokeBottoms;
        private void FindStroke(AnimationClip clip, float a, float b) {
            // The left wingtip, the body axis from hip to neck and the two wing roots give each
            // sample's height.
            Transform tip = null, hip = null, neck = null, wl = null, wr = null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                string nm = t.name.ToLowerInvariant();
                if (nm == "wing3feathers3.l_end" || (tip == null && nm == "wing3.l")) tip = t;
                if (hip == null && (nm == "hip" || nm == "hips")) hip = t;
                if (neck == null && nm == "neck") neck = t;
                if (nm == "wing1.l") wl = t;
                if (nm == "wing1.r") wr = t;
            }
            if (tip == null || hip == null || neck == null || wl == null || wr == null || b <= a) { Log("Wing stroke: bones missing, even halves"); return; }

            const int n = 240;
            float[] up = new float[n];
            // 240 samples over the loop; the log shows every other one as a percentage.
            for (int i = 0; i < n; i++) up[i] = TipUp(clip, a + (b - a) * i / n, tip, hip, neck, wl, wr);
            StringBuilder curve = new StringBuilder();
            for (int i = 0; i < n; i += 2) curve.Append(Mathf.RoundToInt(up[i] * 100f)).Append(' ');
            Log("Wing stroke curve over the loop (" + (b - a).ToString("0.00") + " s, wingtip up in % of the wing, every "
                + (((b - a) * 2f / n) * 1000f).ToString("0") + " ms): " + curve);

            // A top has to stand out over a stretch, not just a single sample.
            int hold = Mathf.Max(2, Mathf.RoundToInt(0.12f / ((b - a) / n)));
            // A top is at least 0.2, rises over the hold samples before it and is not passed by
            // the hold after it, checked around the loop's wrap; e.g. a 1.43 s loop gives a hold
            // of 20. On a flat top only its first sample counts.
            List<int> tops = new List<int>();
            for (int i = 0; i < n; i++) {
                if (up[i] < 0.2f) continue;
                bool peak = true;
                for (int k = 1; k <= hold && peak; k++)
                    if (((up[(i - k + n) % n] >= up[i]) || (up[(i + k) % n] > up[i]))) peak = false;
                if (peak) tops.Add(i);
            }
            if (tops.Count == 0) { StrokeTops = null; StrokeBottoms = null; Strokes = -1; Log("Wing stroke: no tops found, the beat as measured"); return; }

            StrokeTops = new float[tops.Count];
            StrokeBottoms = new float[tops.Count];
            StringBuilder parts = new StringBuilder();
            for (int s = 0; s < tops.Count; s++) {
                int from = tops[s];
                // The last top runs to the first one a loop later, hence tops[0] plus n, with the
                // index taken modulo n.
                int to = s + 1 < tops.Count ? tops[s + 1] : tops[0] + n;
                int dip = from;
                float least = float.MaxValue;
                for (int i = from; i < to; i++) if (up[i % n] < least) { least = up[i % n]; dip = i; }
                StrokeTops[s] = from / (float)n;
                StrokeBottoms[s] = (dip % n) / (float)n;
                parts.Append(" ").Append(s + 1).Append(": ").Append(((to - from) * (b - a) / n).ToString("0.00")).Append(" s, down ").Append(Mathf.RoundToInt((dip - from) * 100f / (to - from))).Append("%;");
            }
            Strokes = tops.Count;
            Log("Wing stroke: " + Strokes + " strokes in the loop," + parts);
        }

        // How high a wingtip is over the shoulders, as a share of the wing's reach.
        private float TipUp(AnimationClip clip, float time, Transform tip, Transform hip, Transform neck, Transform wl, Transform wr) {
            clip.SampleAnimation(_anim.gameObject, time);
            // The height is the cosine between the wing's reach from its left root and a direction
            // square to both the hip-neck axis and the wing span, flipped to point along the
            // bird's up: 1 points straight that way, 0 level, -1 straight down.
            Vector3 up = (neck.position - hip.position).normalized;
            Vector3 sideways = Vector3.ProjectOnPlane(wr.position - wl.position, up).normalized;
            Vector3 outward = Vector3.Cross(up, sideways).normalized;
            if (Vector3.Dot(outward, transform.up) < 0f) outward = -outward;
            Vector3 reach = tip.position - wl.position;
            return Vector3.Dot(reach, outward) / Mathf.Max(0.0001f, reach.magnitude);
        }

        // The body's direction over the loop, so its nose-up can be taken out while flying.
        private void MeasureBody(AnimationClip clip, float a, float b) {
            // The hip is the first bone named hip, hips or spine1, in bone order.
            Transform hip = null, neck = null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                string nm = t.name.ToLowerInvariant();
                if (hip == null && (nm == "hip" || nm == "hips" || nm == "spine1")) hip = t;
                if (neck == null && nm == "neck") neck = t;
            }
            if (hip == null || neck == null) { Log("Flight level: no hip or neck bone, flown as the clip has it"); return; }
            Vector3 sum = Vector3.zero;
            // 21 samples across the loop; their hip-to-neck directions, in the raven's own space,
            // are averaged.
            for (int i = 0; i <= 20; i++) {
                clip.SampleAnimation(_anim.gameObject, Mathf.Lerp(a, b, i / 20f));
                sum += transform.InverseTransformDirection(neck.position - hip.position).normalized;
            }
            _clipBody = sum.normalized;
            _haveBody = true;
            // Degrees the average points above the raven's horizontal, for the log.
            float upDeg = Mathf.Asin(Mathf.Clamp(_clipBody.y, -1f, 1f)) * Mathf.Rad2Deg;
            Log("Flight level: the clip holds the body " + upDeg.ToString("0") + "° up, " + Mathf.RoundToInt(FlyLevel * 100f) + "% of it taken out");
        }

        private void LevelBody() {
            // Skipped without a measured body, with FlyLevel at zero, or with no root bones.
            if (!_haveBody || FlyLevel <= 0f || _rootBones == null || _rootBones.Length == 0) return;
            Vector3 flat = new Vector3(_clipBody.x, 0f, _clipBody.z);
            if (flat.sqrMagnitude < 0.0001f) return;
            // Rotates the clip's average body direction toward its level projection by FlyLevel;
            // e.g. a body 20 degrees nose up at 0.85 loses 17 degrees.
            Quaternion fix = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(_clipBody, flat.normalized), Mathf.Clamp01(FlyLevel));
            // The armature among the roots takes the turn, else the first root.
            Transform top = _rootBones[0];
            foreach (Transform r in _rootBones)
                if (r != null && r.name.ToLowerInvariant() == "armature") { top = r; break; }
            if (top == null) return;
            // If the bone still holds last frame's levelled rotation, the clip did not write it,
            // so the base is restored before turning again; otherwise its current pose becomes the
            // base.
            if (_levelTop == top && Quaternion.Angle(top.localRotation, _levelWrote) < 0.01f) {
                top.localRotation = _levelBase;
                top.localPosition = _levelBasePos;
            } else {
                _levelTop = top;
                _levelBase = top.localRotation;
                _levelBasePos = top.localPosition;
            }
            // The fix is in the raven's space; turned into world space, it rotates the bone about
            // the raven's own position.
            Quaternion world = transform.rotation * fix * Quaternion.Inverse(transform.rotation);
            Vector3 pivot = transform.position;
            top.position = pivot + world * (top.position - pivot);
            top.rotation = world * top.rotation;
            _levelWrote = top.localRotation;
        }

        private void Unlevel() {
            // Puts back the base pose the level turn started from.
            if (_levelTop != null) {
                _levelTop.localRotation = _levelBase;
                _levelTop.localPosition = _levelBasePos;
            }
            _levelTop = null;
        }

        private static float Diff(Quaternion[,] q, int i, int j, int bones) {
            // Summed angle in degrees between two samples' wing poses.
            float s = 0f;
            for (int b = 0; b < bones; b++) s += Quaternion.Angle(q[i, b], q[j, b]);
            return s;
        }
        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log(s); }

        private Transform _levelTop; private Quaternion _levelBase, _levelWrote; private Vector3 _levelBasePos;

        /// <summary>
        /// FlyAuto plays the measured loop; with it off, or nothing measured, the FlyFrom to FlyTo
        /// slice plays. FlyLevel is the share of the clip's nose-up taken out.
        /// </summary>
        internal static bool FlyAuto = true;
        internal static float FlyLevel = 0.85f;
        internal static float BeatHz = 2.1f;    // the beat in real time, measured from the loop

        internal static bool HoverVanilla = true;
        /// <summary>
        /// The clip's average body direction in the raven's space, and whether it was measured.
        /// </summary>
        private static Vector3 _clipBody;
        private static bool _haveBody;
        /// <summary>
        /// The measured loop in clip seconds, -1 until measured; _loopLooked marks that a measure
        /// was tried.
        /// </summary>
        private static float _loopA = -1f, _loopB = -1f;
        private static bool _loopLooked;

        // Glances while hovering in flight.
        private float _glanceNext;
        /// <summary>
        /// What the in-flight glance looks at: 0 a random direction, 1 the player's head, 2 the
        /// foe; _gYaw and _gPitch hold the random direction.
        /// </summary>
        private int _glanceAt;
        private float _gYaw, _gPitch;
        private Quaternion _gLook = Quaternion.identity;
        /// <summary>
        /// Head base and last written rotation for Nod, under the same keep-and-undo rule as the
        /// perched head.
        /// </summary>
        private bool _nodSet;
        private Quaternion _nodBase, _nodWrote;

        private void Nod() {
            // Runs only while hovering in flight, after the flight pose is sampled.
            if (_head == null) return;
            if (Time.time >= _nextSearch) { _nextSearch = Time.time + 0.4f; Search(); }
            // The body frame: the raven's rotation with the shoulder mounting turn taken off.
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = body * Vector3.forward;
            Vector3 up = body * Vector3.up;
            Vector3 right = body * Vector3.right;
            if (Time.time >= _glanceNext) {
                // A new pick every 1.5 to 3.5 s, 35% sooner for Munin: 40% the player's head, 25%
                // a live foe, otherwise a random direction; if the foe case comes up with no live
                // foe, the random direction is used.
                _glanceNext = Time.time + UnityEngine.Random.Range(1.5f, 3.5f) * (Munin ? 0.65f : 1f);
                float pick = UnityEngine.Random.value;
                _glanceAt = pick < 0.4f ? 1 : pick < 0.65f && _foe != null && !_foe.IsDead() ? 2 : 0;
                _gYaw = UnityEngine.Random.Range(-70f, 70f);
                _gPitch = UnityEngine.Random.Range(-10f, 30f);
            }
            float yaw = _gYaw, pitch = _gPitch;
            Vector3 at = Vector3.zero;
            bool target = false;
            if (_glanceAt == 1 && this.Player != null) { at = this.Player.GetHeadPoint(); target = true; }
            else if (_glanceAt == 2 && _foe != null && !_foe.IsDead()) { at = _foe.GetEyePoint(); target = true; }
            if (target) {
                Vector3 to = at - _head.position;
                if (to.sqrMagnitude > 0.0001f) {
                    Vector3 flat = Vector3.ProjectOnPlane(to, up);
                    yaw = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, up) : 0f;
                    pitch = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(to.normalized, up), -1f, 1f)) * Mathf.Rad2Deg;
                }
            }
            yaw = Mathf.Clamp(yaw, -MaxYaw, MaxYaw);
            pitch = Mathf.Clamp(pitch, -MaxPitch, MaxPitch);
            Quaternion look = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right);
            // Turns at most 380 degrees a second, 520 for Munin, so switching targets is quick but
            // never instant.
            _gLook = Quaternion.RotateTowards(_gLook, look, (Munin ? 520f : 380f) * Time.deltaTime);
            if (_nodSet && Quaternion.Angle(_head.localRotation, _nodWrote) < 0.01f) _head.localRotation = _nodBase;
            else _nodBase = _head.localRotation;
            _nodSet = true;
            // The glance goes on in world space over the head's base.
            _head.rotation = _gLook * _head.rotation;
            _nodWrote = _head.localRotation;
        }

        private void HoldRoots() {
            // Records the current local positions of bones named armature, hip, hips, root or
            // body; these are pinned back after each sample.
            List<Transform> found = new List<Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                string nm = t.name.ToLowerInvariant();
                if (nm == "armature" || nm == "hip" || nm == "hips" || nm == "root" || nm == "body") found.Add(t);
            }
            _rootBones = found.ToArray();
            _rootPos = new Vector3[_rootBones.Length];
            for (int i = 0; i < _rootBones.Length; i++) _rootPos[i] = _rootBones[i].localPosition;
        }

        // Flies the measured loop of the flight clip by hand, the animator off.
        private bool SampleFly() {
            // Returns false without a flight clip, and Apply then uses the perched path.
            AnimationClip clip = FlyClip(_anim);
            if (clip == null || _anim == null || clip.length <= 0f) return false;
            // The animator is turned off so it does not write over the sampled pose.
            if (_anim.enabled) _anim.enabled = false;
            if (_rootBones == null) HoldRoots();
            // The loop is measured on first use.
            if (!_loopLooked) { long t0 = Slow.Start(); FindLoop(clip); Slow.End(t0, "raven flight loop analysis"); }

            float from, to;
            // The measured loop as clip fractions; otherwise the ordered slice, widened to the
            // whole clip if under 2%.
            if (_loopA >= 0f && FlyAuto) {
                from = _loopA / clip.length;
                to = _loopB / clip.length;
            } else {
                from = Mathf.Clamp01(Mathf.Min(FlyFrom, FlyTo));
                to = Mathf.Clamp01(Mathf.Max(FlyFrom, FlyTo));
                if (to - from < 0.02f) { from = 0f; to = 1f; }
            }
            float span = (to - from) * clip.length;
            // Loop fraction per frame: e.g. a 1.43 s span at 60 fps gains about 0.0117.
            float step = Time.deltaTime * TimeScale * FlyClipSpeed / Mathf.Max(0.05f, span);
            // Where the loop stood before this step, to catch the top of a wing beat below.
            float was = _flyT;
            // Flapping, or no glide point known: advance at FlapRate.
            if (FlapRate >= 0.05f || _glidePhase < 0f || _loopA < 0f || !FlyAuto) {
                _flyT += step * Mathf.Max(0.05f, FlapRate);
            } else {
                // Gliding: run on to where the wings are widest and hold there.
                float beats = Mathf.Max(1, _loopBeats);
                // Distance forward to the glide point within the current beat; e.g. 3 beats, _flyT
                // 0.5 and glide 0.3: half through the second beat, so 0.8 of a beat to go, run at
                // most one step a frame. Within 2% of the point it holds.
                float inBeat = (_flyT - Mathf.Floor(_flyT)) * beats;
                float toGlide = Mathf.Repeat(_glidePhase - (inBeat - Mathf.Floor(inBeat)), 1f);
                if (toGlide > 0.02f && toGlide < 0.98f) _flyT += Mathf.Min(step, toGlide / beats);
            }
            // A template switch waiting for its beat goes in as a new beat begins, so the pose
            // changes where the wings are at the top.
            int strokes = Mathf.Max(1, _loopBeats);
            // A waiting switch goes in when _flyT crosses a beat boundary this frame.
            if (Mix.Waiting && Mathf.FloorToInt(was * strokes) != Mathf.FloorToInt(_flyT * strokes)) Mix.Commit();

            Transform top = _anim.transform;
            Vector3 pos = top.localPosition;
            Quaternion rot = top.localRotation;
            Vector3 scale = top.localScale;
            // _flyT grows without bound; its fraction picks the time in the slice.
            float time = (from + _flyT % 1f * (to - from)) * clip.length;
            float start = from * clip.length;
            float seam = Mathf.Min(0.18f, span * 0.25f);
            // In the last seam seconds, up to 0.18 s or a quarter of the span, rotations blend
            // toward the pose one span earlier, which at the wrap is the loop's start pose; this
            // runs only when there are clip seconds before the start.
            if (time > start + span - seam && start - seam >= 0f) {
                if (_bones == null) {
                    _bones = _anim.GetComponentsInChildren<Transform>(true);
                    _held = new Quaternion[_bones.Length];
                }
                clip.SampleAnimation(_anim.gameObject, time - span);
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null) _held[i] = _bones[i].localRotation;
                clip.SampleAnimation(_anim.gameObject, time);
                float w = (time - (start + span - seam)) / seam;
                w = w * w * (3f - 2f * w);
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null) _bones[i].localRotation = Quaternion.Slerp(_bones[i].localRotation, _held[i], w);
            } else {
                clip.SampleAnimation(_anim.gameObject, time);
            }
            // The animator's own transform is put back and the root bones pinned, so the clip
            // cannot move the bird.
            top.localPosition = pos;
            top.localRotation = rot;
            top.localScale = scale;
            for (int i = 0; i < _rootBones.Length; i++)
                if (_rootBones[i] != null) _rootBones[i].localPosition = _rootPos[i];
            // Level, then key offsets, then the crossfade, each over the sampled pose.
            LevelBody();
            if (WingKeys.Active || WingMods.On) KeyWings();
            Blend();
            return true;
        }

        private Transform[] _kl, _kr;
        /// <summary>
        /// Flight describes the current flight for the wing runner and is reset on every VanillaFly
        /// change; Still freezes the perched animator; Soaring and Hovering pick wing poses, and
        /// Hovering also brings glances in flight.
        /// </summary>
        internal WingMods.State Flight;
        internal bool Still;
        internal bool Soaring;
        internal bool Hovering;

        private void KeyWings() {
            // Needs the measured loop and FlyAuto.
            if (_loopA < 0f || !FlyAuto) return;
            if (_kl == null) WingKeys.Find(transform, out _kl, out _kr);
            // The fraction of the loop, as SampleFly plays it, drives the key and the runner.
            float phase = _flyT - Mathf.Floor(_flyT);
            float key = WingKeys.KeyX(phase);
            _mods.Step(phase, key, Flight, Munin, Time.deltaTime * TimeScale, _addL, _addR);
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            WingKeys.Apply(_kl, _kr, body, key, _addL, _addR);
        }

        internal static bool BeatKnown {
            // True once a loop has been measured.
            get { return _loopA >= 0f && _loopB > _loopA; }
        }
        internal static float BeatStart { get { return _loopA; } }
        internal static float LoopLength { get { return _loopB - _loopA; } }
        internal static AnimationClip FlyClipOf(Animator a) { return FlyClip(a); }
        /// <summary>
        /// The same level turn LevelBody uses; identity when unmeasured or FlyLevel is zero.
        /// </summary>
        internal static Quaternion LevelFix {
            get {
                if (!_haveBody || FlyLevel <= 0f) return Quaternion.identity;
                Vector3 flat = new Vector3(_clipBody.x, 0f, _clipBody.z);
                if (flat.sqrMagnitude < 0.0001f) return Quaternion.identity;
                return Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(_clipBody, flat.normalized), Mathf.Clamp01(FlyLevel));
            }
        }

        // Measures the loop without leaving the skeleton changed.
        internal void EnsureLoop() {
            // Runs once, and only with a flight clip; positions, rotations and scales are saved
            // and put back around the measuring, which samples the clip over the skeleton.
            if (_anim == null || _loopLooked) return;
            AnimationClip c = FlyClip(_anim);
            if (c == null) return;
            Transform[] bs = _anim.GetComponentsInChildren<Transform>(true);
            Vector3[] startP = new Vector3[bs.Length]; Quaternion[] startR = new Quaternion[bs.Length]; Vector3[] startS = new Vector3[bs.Length];
            for (int i = 0; i < bs.Length; i++) { startP[i] = bs[i].localPosition; startR[i] = bs[i].localRotation; startS[i] = bs[i].localScale; }
            FindLoop(c);
            for (int i = 0; i < bs.Length; i++) if (bs[i] != null) { bs[i].localPosition = startP[i]; bs[i].localRotation = startR[i]; bs[i].localScale = startS[i]; }
        }

        /// <summary>
        /// Keeps the bird awake for 60 s, even at Level zero.
        /// </summary>
        internal void TakeOff() { _takingOff = true; _awakeUntil = Time.time + 60f; }

        /// <summary>
        /// kind is 0 to 2.
        /// </summary>
        internal float IdleLast(int kind) { return _idleLast[kind]; }
        internal void IdleMark(int kind) { _idleLast[kind] = Time.time; }

        internal bool Sleepy {
            get { return Droopy; }
        }

        /// <summary>
        /// Level 0 or below sleeps unless kept awake.
        /// </summary>
        private bool Asleep { get { return Level <= 0 && Time.time >= _awakeUntil; } }
        private bool Gloomy {
            get {
                // The starving flag is read at most once a second and cached; it makes the bird
                // gloomy only at Level above 0 and while not kept awake.
                if (Time.time >= _gloomyAt) {
                    _gloomyAt = Time.time + 1f;
                    _gloomy = this.Player != null && NetFlag.Get(this.Player, Munin ? "RavenWatch_StarveM" : "RavenWatch_StarveH");
                }
                return _gloomy && Level > 0 && Time.time >= _awakeUntil;
            }
        }
        private bool _gloomy; private float _gloomyAt;

        private bool Droopy { get { return Asleep || Gloomy; } }
        internal static float GloomyDegrees = 30f, GloomyHunch = 12f;
        internal static float DuckDegrees = 58f, DuckHunch = 12f;
        internal static float HunchEase = 30f;

        /// <summary>
        /// Hugin only, with the wings effect on and not asleep: head ducked, spine hunched and
        /// wings left at rest.
        /// </summary>
        private bool Ducked { get { return !Munin && !Asleep && _wingsOn; } }
        private float _hunchExtra;
        private float _softUntil;    // while the wings come up into this pose, they move a little slower
        private bool _wingsWas, _wingsOn;
        private bool _furyOn;
        internal float IdleBusyUntil;

        // Legs drawn up in flight, reaching forward while flaring.
        internal static float LegHip = 70f, LegKnee = -50f, LegAnkle = 20f, LegToes = 60f;
        /// <summary>
        /// Reach angles replace the tuck angles as the flare grows.
        /// </summary>
        internal static float ReachHip = -35f, ReachKnee = 25f, ReachAnkle = -15f, ReachToes = -25f;
        internal static bool LegsOff = false;
        private float _reach;
        private List<LegBone> _legs;
        private float _tuck;
        // A perch's own stance for one leg.
        internal static float PerchHip = -25f, PerchKnee = 40f, PerchAnkle = -18f;
        /// <summary>
        /// Flips which leg takes the perch stance.
        /// </summary>
        internal static bool PerchSwap;
        private void FindLegs() {
            // Kinds: 0 leg1, 1 leg2, 2 leg3, 3 the front toe bones, 4 the back talons; only names
            // ending in .l or .r count.
            _legs = new List<LegBone>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                string nm = t.name.ToLowerInvariant();
                if (!nm.EndsWith(".l") && !nm.EndsWith(".r")) continue;
                string s = nm.Substring(0, nm.Length - 2);
                int kind = s == "leg1" ? 0 : s == "leg2" ? 1 : s == "leg3" ? 2
                         : (s == "index1" || s == "mid1" || s == "ring1" || s == "index2" || s == "mid2" || s == "ring2") ? 3
                         : (s == "backtalon1" || s == "backtalon2") ? 4 : -1;
                if (kind < 0) continue;
                _legs.Add(new LegBone { B = new BoneTurn(t), Kind = kind, Left = nm.EndsWith(".l") });
            }
        }

        private void Tuck() {
            if (_legs == null) FindLegs();
            // Tuck eases to 1 over 0.4 s, or back to 0 with LegsOff; reach eases to 1 over a third
            // of a second once Flare passes 0.25.
            _tuck = Mathf.MoveTowards(_tuck, LegsOff ? 0f : 1f, Time.deltaTime * 2.5f);
            _reach = Mathf.MoveTowards(_reach, Flare > 0.25f ? 1f : 0f, Time.deltaTime * 3f);
            if (_legs.Count == 0) return;
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 right = body * Vector3.right;
            // Smoothstep weight, e.g. a tuck of 0.5 turns the hip 35 of its 70 degrees.
            float w = _tuck * _tuck * (3f - 2f * _tuck);
            foreach (LegBone leg in _legs) leg.B.Begin();
            foreach (LegBone leg in _legs) {
                // Back talons take the toe angle reversed.
                float deg = leg.Kind == 0 ? LegHip : leg.Kind == 1 ? LegKnee : leg.Kind == 2 ? LegAnkle : leg.Kind == 3 ? LegToes : -LegToes;
                float reach = leg.Kind == 0 ? ReachHip : leg.Kind == 1 ? ReachKnee : leg.Kind == 2 ? ReachAnkle : leg.Kind == 3 ? ReachToes : -ReachToes;
                deg = Mathf.Lerp(deg, reach, _reach * _reach * (3f - 2f * _reach));
                if (w > 0.001f && Mathf.Abs(deg) > 0.01f) leg.B.Turn(Quaternion.AngleAxis(deg * w, right));
                leg.B.End();
            }
        }

        private void PerchLegs() {
            if (_legs == null) FindLegs();
            if (_legs.Count == 0) return;
            // A stance of all zeros is skipped.
            if (Mathf.Abs(PerchHip) + Mathf.Abs(PerchKnee) + Mathf.Abs(PerchAnkle) < 0.1f) return;
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 right = body * Vector3.right;
            // Hugin takes the stance on his left leg and Munin on his right; PerchSwap flips them.
            bool left = !Munin ^ PerchSwap;
            _perchW = Mathf.MoveTowards(_perchW, 1f, Time.deltaTime * 2.5f);
            float w = _perchW * _perchW * (3f - 2f * _perchW);
            foreach (LegBone leg in _legs)
                if (leg.Kind <= 2 && leg.Left == left) leg.B.Begin();
            foreach (LegBone leg in _legs) {
                if (leg.Kind > 2 || leg.Left != left) continue;
                // Only leg1 to leg3 of that side are turned.
                float deg = (leg.Kind == 0 ? PerchHip : leg.Kind == 1 ? PerchKnee : PerchAnkle) * w;
                if (Mathf.Abs(deg) > 0.01f) leg.B.Turn(Quaternion.AngleAxis(deg, right));
                leg.B.End();
            }
        }

        /// <summary>
        /// StabHold is the share of each body turn the head resists, scaled so 0.75 gives Hugin
        /// 0.85; StabBack how fast that hold fades each second; StabMax the largest held angle.
        /// </summary>
        internal static float StabHold = 0.75f, StabBack = 3f, StabMax = 60f;
        // How much of a bank the head takes out while flying.
        internal static float HeadLevel = 0.7f;

        /// <summary>
        /// The head's held counter-turn and the frame it was last updated; after a gap of more than
        /// two frames it starts from zero.
        /// </summary>
        private Quaternion _stab = Quaternion.identity;
        private int _stabFrame = -10;

        private Quaternion _lastBody;

        private sealed class Wing {
            /// <summary>
            /// A wing's three bones; B and C are null where the model lacks wing2 or wing3.
            /// </summary>
            public BoneTurn A, B, C;
        }

        private sealed class BoneTurn {
            public Transform T;
            private Quaternion _base, _written;
            private bool _wrote;

            public BoneTurn(Transform t) { T = t; }

            /// <summary>
            /// Each frame: Begin, any number of world-space Turns, then End. Begin puts the bone
            /// back to its base when it still holds what End recorded, so turns never pile up on
            /// frames nothing else writes it; if something else wrote it, that pose becomes the new
            /// base.
            /// </summary>
            public void Begin() {
                if (T == null) return;
                Quaternion now = T.localRotation;
                if (_wrote && Quaternion.Angle(now, _written) < 0.01f) now = _base;
                _base = now;
                T.localRotation = now;
            }
            public void Turn(Quaternion world) {
                if (T != null) T.rotation = world * T.rotation;
            }
            public void End() {
                if (T == null) return;
                _written = T.localRotation;
                _wrote = true;
            }
        }

        private sealed class LegBone { public BoneTurn B; public int Kind; public bool Left; }

        /// <summary>
        /// Hop dip and rise in metres; StepEvery scales the gap between side steps and StepSize
        /// their largest sideways reach.
        /// </summary>
        internal static float HopDip = 0.025f, HopUp = 0.04f, StepEvery = 35f, StepSize = 0.025f;
        private float _lean;
        private float _airFor, _hopAt = -10f;
        /// <summary>
        /// Speeds in m/s where balancing starts and where it is full, and the full balance angles.
        /// </summary>
        internal static float BalanceFrom = 4f, BalanceFull = 9f;
        internal static float BalanceOut = 30f, BalanceUp = 8f, BalanceElbow = 18f, BalanceLean = 12f;

        /// <summary>
        /// The hop and step offset from SmallMotion, in world directions: up plus the player's
        /// right.
        /// </summary>
        internal Vector3 PinNudge;
        /// <summary>
        /// _stepNext -1 means not yet scheduled; _stepFrom and _stepTo are the sideways offsets a
        /// step runs between, _stepNow where it is now.
        /// </summary>
        private float _stepNext = -1f, _stepAt = -10f;
        private float _stepFrom, _stepTo, _stepNow;
        /// <summary>
        /// Whether the player was on the ground last frame.
        /// </summary>
        private bool _onGround = true;
        /// <summary>
        /// Munin's twitch timing and its angle.
        /// </summary>
        private float _twitchNext, _twitchAt = -10f;
        private float _twitchDeg;

        private Quaternion Turn(Vector3 fwd, Vector3 right) {
            Vector3 at = Vector3.zero;
            bool target = false;

            // A live foe is looked at by its eyes, a hovered thing a little above its position.
            if (_foe != null && !_foe.IsDead()) { at = _foe.GetEyePoint(); target = true; }
            else if (_thing != null) { at = _thing.position + Vector3.up * 0.3f; target = true; }

            float yaw, pitch;
            if (target) {
                Vector3 to = at - _head.position;
                // Closer than 0.1 m, no turn.
                if (to.sqrMagnitude < 0.01f) return Quaternion.identity;
                Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
                yaw = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f;
                // Pitch is minus the angle above horizontal, so a target above gives a negative
                // pitch.
                pitch = -Mathf.Asin(Mathf.Clamp(to.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            } else {
                // Idle glance. Hugin holds a glance 2.5 to 5 s, Munin 0.25 to 0.8 s; the next
                // starts after the glance ends plus 3 to 8 s times 2 for Hugin or 0.35 for Munin,
                // over Nerves; e.g. Hugin at Nerves 1 waits 6 to 16 s.
                if (Time.time >= _nextGlance) {
                    _glanceYaw = UnityEngine.Random.Range(-75f, MaxYaw);
                    _glancePitch = UnityEngine.Random.Range(-15f, 30f);
                    _glanceUntil = Time.time + (Munin ? UnityEngine.Random.Range(0.25f, 0.8f) : UnityEngine.Random.Range(2.5f, 5f));
                    _nextGlance = _glanceUntil + UnityEngine.Random.Range(3f, 8f) * (Munin ? 0.35f : 2f) / Nerves;
                }
                // Between glances the head faces forward.
                if (Time.time >= _glanceUntil) return Quaternion.identity;
                yaw = _glanceYaw; pitch = _glancePitch;
            }

            yaw = Mathf.Clamp(yaw, -MaxYaw, MaxYaw);
            pitch = Mathf.Clamp(pitch, -MaxPitch, MaxPitch);
            return Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right);
        }

        private void Search() {
            // Both targets are cleared first, so one that has left range or died is dropped.
            _foe = null;
            _thing = null;

            Vector3 at = this.Player.transform.position;
            Character boss = null, near = null;
            // The local player's ravens take the boss and foe from Senses, dropping dead ones.
            if (object.ReferenceEquals(this.Player, global::Player.m_localPlayer)) {
                boss = Senses.Boss;
                near = Senses.Foe;
                if (boss != null && boss.IsDead()) boss = null;
                if (near != null && near.IsDead()) near = null;
            } else {
                // Other players' ravens scan every character: the first boss within BossRange, and
                // the nearest non-player enemy inside LookRange, the range shrinking to each
                // closer one.
                float reach = LookRange;
                foreach (Character c in Character.GetAllCharacters()) {
                    if (c == null || c == this.Player || c.IsDead()) continue;
                    float d = Vector3.Distance(c.transform.position, at);
                    if (c.IsBoss()) { if (d <= BossRange && boss == null) boss = c; }
                    else if (d < reach && !c.IsPlayer() && BaseAI.IsEnemy(this.Player, c)) { near = c; reach = d; }
                }
            }
            // Order of choice: boss, enemy, a hovered object within 8 m for the local player, then
            // the nearest other player within PlayerRange, who also goes into _foe.
            if (boss != null) { _foe = boss; SawBoss(boss); }
            else if (near != null) _foe = near;
            else {
                // What the local player is pointing at comes first.
                if (object.ReferenceEquals(this.Player, global::Player.m_localPlayer)) {
                    GameObject hover = this.Player.GetHoverObject();
                    if (hover != null && Vector3.Distance(hover.transform.position, at) < 8f) { _thing = hover.transform; return; }
                }
                Player them = null; float dist = PlayerRange;
                foreach (Player pl in global::Player.GetAllPlayers()) {
                    if (pl == null || pl == this.Player) continue;
                    float d = Vector3.Distance(pl.transform.position, at);
                    if (d < dist) { dist = d; them = pl; }
                }
                if (them != null) _foe = them;
            }
        }

        // Only on the local player's ravens, once per boss.
        private void SawBoss(Character boss) {
            if (!object.ReferenceEquals(this.Player, global::Player.m_localPlayer)) return;
            if (boss.GetZDOID() == _bossSeen) return;
            _bossSeen = boss.GetZDOID();
            // Munin caws lower, Hugin higher.
            Caw(Munin ? 0.8f : 1.15f, 0.9f);
        }

        internal void Hurt(float lost, float maxHealth) {
            // Birds at Level zero or below ignore damage.
            if (Level <= 0) return;
            // A blow is a hit of at least BlowShare of max health, e.g. 6 of 200. Blows allow a
            // startle flap every 3 s and a caw every 12 s; smaller hits allow a flap only every 15
            // s.
            bool blow = lost >= maxHealth * BlowShare;
            if (Time.time >= _nextStartle) {
                _nextStartle = Time.time + (blow ? BlowFlapEvery : TrickleFlapEvery);
                Flap(1f);
            }
            if (!blow || Time.time < _nextCaw) return;
            _nextCaw = Time.time + BlowCawEvery;
            Caw(Munin ? 0.85f : 1.35f, Munin ? 0.55f : 0.4f);
        }
        internal static float BlowShare = 0.03f;    // of max health in one go counts as a blow
        internal static float BlowFlapEvery = 3f, BlowCawEvery = 12f, TrickleFlapEvery = 15f;

        private void Caw(float pitch, float volume) {
            // Triggers the animator's talk state and plays the caw sound through ScreamFx.
            if (_anim != null) _anim.SetTrigger("talk");
            if (this.Player != null) ScreamFx.Caw(this.Player, pitch, volume);
        }

        internal void Init(Player p, bool munin, int level) {
            // Must come first: Apply does nothing while Player is null.
            this.Player = p;
            Munin = munin;
            Level = level;
            _anim = GetComponentInChildren<Animator>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                if (_head == null && (t.name == "Neck" || t.name.ToLowerInvariant() == "head")) _head = t;
                if (_spine == null && t.name == "Spine1") _spine = t;
            }
            // The first idle glance comes 3 to 7 s after Init.
            _nextGlance = Time.time + UnityEngine.Random.Range(3f, 7f);
            _left = FindWing(".l");
            _right = FindWing(".r");
            LogBones();
            RavenAura.Attach(gameObject, munin, level);
        }

        internal void Wake(float seconds) {
            // Only extends; a shorter call never cuts the time awake.
            _awakeUntil = Mathf.Max(_awakeUntil, Time.time + seconds);
        }

        private void LogBones() {
            if (_bonesLogged || Plugin.Instance == null) return;
            _bonesLogged = true;
            StringBuilder seen = new StringBuilder("Shoulder raven bones (head: " + (_head != null ? _head.name : "not found") + "):");
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) seen.Append(' ').Append(t.name);
            Plugin.Instance.Log(seen.ToString());
        }

        internal void Apply() {
            if (this.Player == null) return;
            // The template blend runs on the bird's own clock. A switch that found no beat top in
            // time goes in anyway once it is due.
            if (Mix.Due) Mix.Commit();
            // Ticks by scaled time, so the blend slows with the flight stage's slow motion.
            Mix.Tick(Time.deltaTime * TimeScale);
            _wingsOn = WingsFx.On(this.Player);
            _furyOn = Munin && Fury.Shown(this.Player);
            // Fury ended: its timers reset, so the next fury starts with a fresh delay.
            if (!_furyOn) { _furyNext = 0f; _furyFlareFrom = -1f; }
            if (_lgBob > 0f && !Leap.Gliding(this.Player)) _lgBob = 0f;
            // Eye glow is applied again only when its version changes.
            if (_eyes != EyeGlow.Version) { _eyes = EyeGlow.Version; long t = Slow.Start(); EyeGlow.Apply(gameObject, Level); Slow.End(t, "raven eye glow"); }

            // In flight, the sampled clip replaces every perched layer below.
            if (_vanillaFly && SampleFly()) {
                // The flight clip handles the body; legs, flare and head go on top.
                Tuck();
                FlareWings();
                FlightSmall();
                if (Hovering) Nod();
                return;
            }

            // Still freezes the animation, and a sleeping or gloomy bird plays at half speed, all
            // scaled by TimeScale.
            if (_anim != null) _anim.speed = (Still ? 0f : Droopy ? 0.5f : 1f) * TimeScale;

            // Idle choice and crossfade come first, so the layers after them add onto the blended
            // pose.
            IdleVariety();
            Blend();
            if (!Hovering) PerchLegs();

            // Far from the local player: the head is left to the animation.
            Player lp = global::Player.m_localPlayer;
            // Beyond 50 m of the local player, another player's raven gets no head, spine, wing or
            // small-motion work.
            if (!ReferenceEquals(this.Player, lp) && lp != null &&
                (this.Player.transform.position - lp.transform.position).sqrMagnitude > 50f * 50f) return;
            if (_head == null) return;

            // The player's flat forward and right make the frame for head, spine and wings.
            Vector3 fwd = Vector3.ProjectOnPlane(this.Player.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) return;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Quaternion look;
            // Ducking wins over drooping; only an alert bird searches and looks.
            if (Ducked) look = Quaternion.AngleAxis(DuckDegrees, right);
            else if (Droopy) look = Quaternion.AngleAxis(Asleep ? SleepyDegrees : GloomyDegrees, right);
            else {
                if (Time.time >= _nextSearch) { _nextSearch = Time.time + 0.4f; Search(); }
                look = Turn(fwd, right);
            }

            // Eases toward its goal through a middle step, so the head never lurches.
            float ease = (Munin ? HeadEaseMunin : HeadEaseHugin) / Nerves;
            // k from the ease time, e.g. Hugin at Nerves 1.35 has 0.207 s, giving about 0.077 at
            // 60 fps.
            float k = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.01f, ease));
            _lookMid = Quaternion.Slerp(_lookMid, look, k);
            _look = Quaternion.Slerp(_look, _lookMid, k);

            // Start from the animation's pose, not from what we wrote last frame.
            Quaternion goal = _head.localRotation;
            if (_wrote && Quaternion.Angle(goal, _written) < 0.01f) goal = _base;
            _base = goal;
            _head.localRotation = goal;

            // The stabilizer's counter-turn and the look go on top of the base, both in world
            // space.
            _head.rotation = Stabilize() * _look * _head.rotation;
            _written = _head.localRotation;
            _wrote = true;

            if (_spine != null) {
                Quaternion s = _spine.localRotation;
                // Same keep-and-undo rule as the head.
                if (_spineWrote && Quaternion.Angle(s, _spineWritten) < 0.01f) s = _spineBase;
                _spineBase = s;
                _spine.localRotation = s;
                if (Droopy) _spine.rotation = Quaternion.AngleAxis(Asleep ? HunchDegrees : GloomyHunch, right) * _spine.rotation;
                else {
                    // Alert: Hugin stands 4 degrees back, and ducking adds 16 for a net 12
                    // forward; Munin hunches 8, or 18 in fury. The extra eases at HunchEase
                    // degrees a second.
                    float target = Munin ? (_furyOn ? FuryHunch : 0f) : (Ducked ? DuckHunch + HuginUpright : 0f);
                    _hunchExtra = Mathf.MoveTowards(_hunchExtra, target, Time.deltaTime * HunchEase);
                    _spine.rotation = Quaternion.AngleAxis((Munin ? MuninHunch : -HuginUpright) + _hunchExtra, right) * _spine.rotation;
                }
                _spineWritten = _spine.localRotation;
                _spineWrote = true;
            }
            Wings(fwd, right);
            SmallMotion(fwd, right);
        }

        private Wing FindWing(string side) {
            Wing w = new Wing();
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                string nm = t.name.ToLowerInvariant();
                if (!nm.EndsWith(side)) continue;
                if (nm == "wing1" + side) w.A = new BoneTurn(t);
                else if (nm == "wing2" + side) w.B = new BoneTurn(t);
                else if (nm == "wing3" + side) w.C = new BoneTurn(t);
            }
            // No wing1 bone means no wing on that side.
            return w.A == null ? null : w;
        }

        private void Wings(Vector3 fwd, Vector3 right) {
            if (_left == null && _right == null) return;
            Vector3 pos = this.Player.transform.position;
            // Speed from the horizontal distance moved this frame, smoothed at about 6 a second
            // and capped at 30 m/s.
            if (Time.deltaTime > 0f && _lastPos != Vector3.zero) {
                Vector3 moved = Vector3.ProjectOnPlane(pos - _lastPos, Vector3.up);
                _speed = Mathf.Lerp(_speed, Mathf.Min(moved.magnitude / Time.deltaTime, 30f), Mathf.Clamp01(Time.deltaTime * 6f));
            }
            _lastPos = pos;

            float o = 0f, u = 0f, e = 0f, io = 0f, iu = 0f, ie = 0f;
            bool local = object.ReferenceEquals(this.Player, global::Player.m_localPlayer);
            GiftPose gift = null;
            // An ended moment is dropped here.
            if (_moment != null && Time.time >= _momentUntil) _moment = null;
            if (_moment != null) Poses.TryGetValue(_moment, out gift);

            // Poses in order of priority: test sliders, leap glide, soaring once a flap ends,
            // hover, take-off, gift, then, unless ducked, balance, Munin's run, fury and the
            // shoulder flap; with none of these the wings ease to zero.
            if (TestWings && local) {
                o = TestOut; u = TestUp; e = TestElbow;
            } else if (!Asleep && local && Leap.Gliding(this.Player)) {
                LeapWings(out o, out u, out e);
            } else if (Soaring && Time.time >= _flapUntil) {
                o = GlideOut; u = GlideUp + Mathf.Sin(Time.time * 1.7f) * 5f; e = GlideElbow;
            } else if (Hovering) {
                o = FlapOut; u = FlapUp + Mathf.Sin(Time.time * HoverHz * Mathf.PI * 2f) * FlapBeat; e = FlapOut * 0.6f;
            } else if (_takingOff) {
                float beat = Mathf.Sin(Time.time * TakeOffHz * Mathf.PI * 2f);
                o = FlapOut + 10f; u = TakeOffUp + beat * TakeOffBeat; e = FlapOut * 0.7f - beat * 10f;
            } else if (gift != null && !Asleep) {
                Gift(gift, out o, out u, out e, out io, out iu, out ie);
            } else if (!Ducked) {
                // Balancing needs speed above BalanceFrom, no flap running, no leap glide, and for
                // Munin the wings effect off.
                if (!Asleep && _speed > BalanceFrom && Time.time >= _flapUntil && (!Munin || !_wingsOn) && !Leap.Gliding(this.Player)) {
                    // Balancing on a moving shoulder.
                    float w = Mathf.Clamp01((_speed - BalanceFrom) / (BalanceFull - BalanceFrom)) * (Munin ? 1.2f : 1f);
                    float sway = Mathf.Sin(Time.time * (Munin ? 3.1f : 2.3f) * Mathf.PI * 2f) * 3f * w;
                    o = BalanceOut * w; u = BalanceUp * w + sway; e = BalanceElbow * w;
                } else if (Munin && !Asleep && _speed > RunSpeed && _wingsOn) {
                    float beat = Mathf.Sin(Time.time * RunBeatHz * Mathf.PI * 2f);
                    o = RunOut + beat * RunBeat * 0.3f;
                    u = RunUp + beat * RunBeat;
                    e = RunElbow + Mathf.Max(0f, beat) * RunBeat * 0.4f;
                } else if (_furyOn && !Asleep) {
                    FuryPose(out o, out u, out e);
                } else if (Time.time < _flapUntil) {
                    // The flap wave starts from its random _flapFrom offset and runs at FlapHz
                    // times the flap's own rate.
                    float wave = Mathf.Sin((Time.time - _flapFrom) * FlapHz * _flapRate * Mathf.PI * 2f);
                    if (Munin) { o = FlapOut * 0.4f; u = FlapUp * 0.6f + wave * FlapBeat * 0.8f; e = FlapOut * 0.2f; }
                    else { o = FlapOut; u = FlapUp + wave * FlapBeat; e = FlapOut * 0.6f; }
                }
            }

            bool on = _wingsOn;
            // A switch of the wings effect slows the easing for 0.9 s.
            if (on != _wingsWas) { _wingsWas = on; _softUntil = Time.time + 0.9f; }
            // Easing per frame: 40 a second while taking off, 4.5 just after the switch, else 14;
            // e.g. 14 at 60 fps gives 0.23.
            float k = Mathf.Clamp01(Time.deltaTime * (_takingOff ? 40f : Time.time < _softUntil ? 4.5f : 14f));
            _out = Mathf.Lerp(_out, o, k);
            _up = Mathf.Lerp(_up, u, k);
            _elbow = Mathf.Lerp(_elbow, e, k);
            _inOut = Mathf.Lerp(_inOut, io, k);
            _inUp = Mathf.Lerp(_inUp, iu, k);
            _inElbow = Mathf.Lerp(_inElbow, ie, k);

            // The inner wing is the one nearer the player's head.
            bool leftInner = true;
            // Which wing is inner is worked out only while an inner pose is showing.
            bool inner = Mathf.Abs(_inOut) + Mathf.Abs(_inUp) + Mathf.Abs(_inElbow) > 0.01f;
            if (inner && _left != null && _right != null && _left.A.T != null && _right.A.T != null) {
                Vector3 head = this.Player.GetHeadPoint();
                leftInner = (_left.A.T.position - head).sqrMagnitude <= (_right.A.T.position - head).sqrMagnitude;
            }
            // The side sign mirrors the left wing's turns onto the right.
            PoseWing(_left, 1f, fwd, leftInner);
            PoseWing(_right, -1f, fwd, !leftInner);
        }

        private static void Gift(GiftPose g, out float o, out float u, out float e, out float io, out float iu, out float ie) {
            // The shake runs at 7 Hz with g.Shake degrees.
            float shake = g.Shake > 0f ? Mathf.Sin(Time.time * 7f * Mathf.PI * 2f) * g.Shake : 0f;
            o = g.Out;
            u = g.Up + shake;
            e = g.Elbow;
            io = g.InOut;
            iu = g.InUp;
            ie = g.InElbow;
        }

        private void PoseWing(Wing w, float side, Vector3 fwd, bool inner) {
            if (w == null) return;
            float o = _out + (inner ? _inOut : 0f);
            float u = _up + (inner ? _inUp : 0f);
            float e = _elbow + (inner ? _inElbow : 0f);
            // Near-zero angles skip the turns, but Begin and End still run, so last frame's turn
            // is undone.
            bool rest = Mathf.Abs(o) < 0.2f && Mathf.Abs(u) < 0.2f && Mathf.Abs(e) < 0.2f;
            w.A.Begin();
            if (w.B != null) w.B.Begin();
            if (w.C != null) w.C.Begin();
            if (!rest) {
                // Up rolls wing1 about the player's forward and out swings it about world up;
                // elbow swings wing2, and 0.6 of it wing3.
                w.A.Turn(Quaternion.AngleAxis(-side * u, fwd) * Quaternion.AngleAxis(side * o, Vector3.up));
                if (w.B != null) w.B.Turn(Quaternion.AngleAxis(side * e, Vector3.up));
                if (w.C != null) w.C.Turn(Quaternion.AngleAxis(side * e * 0.6f, Vector3.up));
            }
            w.A.End();
            if (w.B != null) w.B.End();
            if (w.C != null) w.C.End();
        }

        // Holds the head against the body turning: it hangs on a moment, then eases back.
        private Quaternion Stabilize() {
            Quaternion now = transform.rotation;
            // After a gap of more than two frames, the held turn starts from zero instead of
            // catching one large jump.
            if (Time.frameCount - _stabFrame > 2) { _stab = Quaternion.identity; _lastBody = now; }
            _stabFrame = Time.frameCount;
            // The body's turn since last frame.
            Quaternion delta = now * Quaternion.Inverse(_lastBody);
            _lastBody = now;
            // Hugin resists 0.85 of each turn at default settings and Nerves 1, Munin 0.4; the
            // held turn then fades at 1.95 a second for Hugin, 6 for Munin.
            float hold = (Munin ? 0.4f : 0.85f) * StabHold / 0.75f / Nerves;
            float back = Munin ? StabBack * 2f : StabBack * 0.65f;
            _stab = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(delta), hold) * _stab;
            _stab = Quaternion.Slerp(_stab, Quaternion.identity, Mathf.Clamp01(Time.deltaTime * back));
            // The held angle is capped at StabMax either way.
            float a; Vector3 ax;
            _stab.ToAngleAxis(out a, out ax);
            if (a > 180f) a -= 360f;
            if (Mathf.Abs(a) > StabMax) _stab = Quaternion.AngleAxis(Mathf.Sign(a) * StabMax, ax);
            return _stab;
        }

        // Tail, breathing and the occasional shake - small rotations layered on one bone each.
        private BoneTurn _tailB, _breathB, _hipB;
        private bool _smallFound;
        private float _tailYaw, _tailPitch;
        private void FindSmall() {
            // Tail, Spine and Hip by exact name; any that is missing is skipped.
            _smallFound = true;
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                if (_tailB == null && t.name == "Tail") _tailB = new BoneTurn(t);
                else if (_breathB == null && t.name == "Spine") _breathB = new BoneTurn(t);
                else if (_hipB == null && t.name == "Hip") _hipB = new BoneTurn(t);
            }
        }

        internal static float BreathDeg = 1.2f, BreathHz = 0.32f;
        internal static float TailTurn = 0.08f, TailPace = 2f, TailMax = 22f;
        internal static float ShakeEvery = 45f, ShakeSeconds = 0.45f, ShakeHz = 5f, ShakeDeg = 7f;
        private float _shakeNext = -1f, _shakeAt = -10f;
        private void SmallMotion(Vector3 fwd, Vector3 right) {
            if (!_smallFound) FindSmall();
            float dt = Time.deltaTime;
            if (dt <= 0f || this.Player == null) return;

            // A gap of more than two frames resets the turn and speed history, so the tail does
            // not jump.
            bool again = Time.frameCount - _smallFrame > 2;
            _smallFrame = Time.frameCount;

            // The tail follows how fast the body turns and speeds up.
            float yaw = this.Player.transform.eulerAngles.y;
            Vector3 vel = this.Player.GetVelocity();
            if (again) { _lastYaw = yaw; _lastVel = vel; }
            // Turn rate in degrees a second and forward acceleration; e.g. a 90 degree a second
            // turn swings the tail 7.2 degrees the other way, capped at TailMax.
            float turnRate = Mathf.DeltaAngle(_lastYaw, yaw) / dt; _lastYaw = yaw;
            float accel = Vector3.Dot((vel - _lastVel) / dt, fwd); _lastVel = vel;
            _tailYaw = Mathf.Lerp(_tailYaw, Mathf.Clamp(-turnRate * TailTurn, -TailMax, TailMax), Mathf.Clamp01(dt * 6f));
            _tailPitch = Mathf.Lerp(_tailPitch, Mathf.Clamp(-accel * TailPace, -TailMax, TailMax), Mathf.Clamp01(dt * 5f));

            if (_breathB != null) {
                _breathB.Begin();
                // Breath: 1.2 degrees at 0.32 Hz, Munin out of phase with Hugin, 60% when droopy.
                _breathB.Turn(Quaternion.AngleAxis(Mathf.Sin(Time.time * BreathHz * Mathf.PI * 2f + (Munin ? 1.7f : 0f)) * BreathDeg * (Droopy ? 0.6f : 1f), right));
                _breathB.End();
            }
            if (_tailB != null) {
                _tailB.Begin();
                _tailB.Turn(Quaternion.AngleAxis(_tailYaw, Vector3.up) * Quaternion.AngleAxis(_tailPitch, right));
                _tailB.End();
            }

            // A shake every so often, strongest at its middle.
            if (_shakeNext < 0f) _shakeNext = Time.time + UnityEngine.Random.Range(0.5f, 1.5f) * ShakeEvery * (Munin ? 0.7f : 1.5f) / Nerves;
            // Hugin shakes every 34 to 101 s at Nerves 1, Munin every 16 to 47 s; if AnimDirector
            // refuses, it tries again in 4 to 9 s.
            if (Time.time >= _shakeNext && !Droopy) {
                if (AnimDirector.MayIdle(this, AnimDirector.Idle.Shake)) {
                    _shakeAt = Time.time;
                    AnimDirector.DidIdle(this, AnimDirector.Idle.Shake, ShakeSeconds);
                    _shakeNext = Time.time + UnityEngine.Random.Range(0.5f, 1.5f) * ShakeEvery * (Munin ? 0.7f : 1.5f) / Nerves;
                } else {
                    _shakeNext = Time.time + UnityEngine.Random.Range(4f, 9f);   // something else is playing: try again soon
                }
            }
            float since = Time.time - _shakeAt;

            // Leaning into the motion at speed.
            float lean = Asleep ? 0f : Mathf.Clamp01((_speed - BalanceFrom * 0.7f) / (BalanceFull - BalanceFrom * 0.7f)) * BalanceLean * (Munin ? 1.25f : 1f);
            // Lean starts at 70% of BalanceFrom, 2.8 m/s, and is full at 9; e.g. 5.9 m/s gives
            // half, 6 degrees for Hugin.
            _lean = Mathf.Lerp(_lean, lean, Mathf.Clamp01(dt * 4f));
            if (_hipB != null) {
                _hipB.Begin();
                // The shake rolls the hip about forward at ShakeHz, its size a half-sine over the
                // shake.
                if (since < ShakeSeconds) {
                    float u = Mathf.Sin(since / ShakeSeconds * Mathf.PI);
                    _hipB.Turn(Quaternion.AngleAxis(Mathf.Sin(since * ShakeHz * Mathf.PI * 2f) * ShakeDeg * u, fwd));
                }
                if (_lean > 0.1f) _hipB.Turn(Quaternion.AngleAxis(_lean, right));

                // A quick twitch for Munin only, while awake and not busy with something else.
                if (Munin && !Droopy && !AnimDirector.Busy(this)) {
                    // Every 2 to 5 s over Nerves, a twitch of 3 to 5 degrees either way, lasting
                    // 0.25 s.
                    if (Time.time >= _twitchNext) {
                        _twitchNext = Time.time + UnityEngine.Random.Range(2f, 5f) / Nerves;
                        _twitchAt = Time.time;
                        _twitchDeg = UnityEngine.Random.Range(3f, 5f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                    }
                    float t = Time.time - _twitchAt;
                    if (t < 0.25f) _hipB.Turn(Quaternion.AngleAxis(_twitchDeg * Mathf.Sin(t / 0.25f * Mathf.PI), Vector3.up));
                }

                _hipB.End();
            }

            bool ground = this.Player.IsOnGround();
            if (again) { _onGround = ground; _airFor = 0f; }
            if (!ground) _airFor += dt;
            // Wings for the take-off, and for landing after a drop.
            if (_onGround && !ground && vel.y > 2f) JumpWings(true);
            // A landing after more than 0.25 s in the air starts a hop up to 0.06 s later, 0.12
            // for Munin.
            if (!_onGround && (ground && _airFor > 0.25f)) { _hopAt = Time.time + UnityEngine.Random.Range(0f, Munin ? 0.12f : 0.06f); JumpWings(false); }
            // The queued flap starts once its delay is up.
            if (_jumpFlapAt > 0f && Time.time >= _jumpFlapAt) { Flap(_jumpFlapLen); _jumpFlapAt = 0f; }
            if (ground) _airFor = 0f;
            _onGround = ground;
            float sinceHop = Time.time - _hopAt;
            // The hop dips by HopDip over the first 0.08 s and then rises in a half-sine of height
            // HopUp until 0.4 s. A negative sinceHop means the randomly delayed hop has not started
            // yet.
            float hop = sinceHop < 0f ? 0f : sinceHop < 0.08f ? -HopDip * (sinceHop / 0.08f) : sinceHop < 0.4f ? HopUp * Mathf.Sin((sinceHop - 0.08f) / 0.32f * Mathf.PI) : 0f;

            // A small step from side to side now and then, with a little lift.
            float fidget = (Munin ? 0.4f : 2f) / Nerves;
            // Steps come every StepEvery times 0.5 to 1.5 times fidget seconds, fidget being 2 for
            // Hugin or 0.4 for Munin over Nerves; only below 1 m/s, not droopy, and with
            // AnimDirector's leave.
            if (_stepNext < 0f) _stepNext = Time.time + UnityEngine.Random.Range(0.5f, 1.5f) * StepEvery * fidget;
            if (Time.time >= _stepNext && !Droopy && _speed < 1f) {
                if (AnimDirector.MayIdle(this, AnimDirector.Idle.Step)) {
                    _stepNext = Time.time + UnityEngine.Random.Range(0.5f, 1.5f) * StepEvery * fidget;
                    _stepFrom = _stepNow;
                    _stepTo = UnityEngine.Random.Range(-StepSize, StepSize);
                    _stepAt = Time.time;
                    AnimDirector.DidIdle(this, AnimDirector.Idle.Step, 0.4f);
                } else {
                    _stepNext = Time.time + UnityEngine.Random.Range(3f, 7f);   // busy: try again soon
                }
            }
            // A step slides over 0.3 s with a smoothstep and lifts 1.5 cm at its middle.
            float stepU = Mathf.Clamp01((Time.time - _stepAt) / 0.3f);
            _stepNow = Mathf.Lerp(_stepFrom, _stepTo, stepU * stepU * (3f - 2f * stepU));
            float arc = stepU < 1f ? Mathf.Sin(stepU * Mathf.PI) * 0.015f : 0f;
            PinNudge = Vector3.up * (hop + arc) + right * _stepNow;

            Clack(right);
        }
        private float _lastYaw;
        private Vector3 _lastVel;
        private int _smallFrame = -10;

        // How often an alternative idle (such as a preen) is let through.
        internal static float IdleKeepHugin = 0.4f, IdleKeepMunin = 0.6f;
        /// <summary>
        /// _idleState is the state seen last, so each state is judged once on entry; _baseIdle the
        /// plain idle to fall back to.
        /// </summary>
        private int _idleState, _baseIdle;

        /// <summary>
        /// Head ease times in seconds, divided by Nerves; HuginUpright and MuninHunch are the alert
        /// spine angles.
        /// </summary>
        internal static float HeadEaseHugin = 0.28f, HeadEaseMunin = 0.05f;
        internal static float HuginUpright = 4f, MuninHunch = 8f;

        private void IdleVariety() {
            // Only with a running animator outside a transition.
            if (_anim == null || !_anim.enabled || !_anim.isInitialized || _anim.IsInTransition(0)) return;
            AnimatorStateInfo s = _anim.GetCurrentAnimatorStateInfo(0);
            if (s.fullPathHash == _idleState) return;
            _idleState = s.fullPathHash;
            AnimatorClipInfo[] cs = _anim.GetCurrentAnimatorClipInfo(0);
            if (cs == null || cs.Length == 0 || cs[0].clip == null) return;
            string nm = cs[0].clip.name.ToLowerInvariant();
            // A clip named idle2 to idle4 is an alternative; any other idle clip is the plain one,
            // recorded for this bird and in KnownIdle.
            bool alt = nm.Contains("idle2") || nm.Contains("idle3") || nm.Contains("idle4");
            if (!alt) { if (nm.Contains("idle")) { _baseIdle = s.fullPathHash; KnownIdle[Munin ? 1 : 0] = _baseIdle; } return; }
            // Until a plain idle has been seen, alternatives play unchecked.
            if (_baseIdle == 0) return;
            // Hugin keeps an alternative 40% of the time, Munin 60%, and only if AnimDirector
            // allows a preen; otherwise a 0.3 s crossfade takes the bird back.
            if (UnityEngine.Random.value > (Munin ? IdleKeepMunin : IdleKeepHugin) || !AnimDirector.MayIdle(this, AnimDirector.Idle.Preen)) {
                _anim.CrossFade(_baseIdle, 0.3f);    // back to the plain idle
                return;
            }
            AnimDirector.DidIdle(this, AnimDirector.Idle.Preen, Mathf.Max(1f, s.length));
        }

        // Munin's beak clacks while he watches a foe.
        internal static float ClackOpen = 22f, ClackEvery = 3.5f;
        private BoneTurn _jawB;
        private bool _jawLooked;
        private float _clackNext, _clackAt = -10f;
        private int _clackN;

        private void Clack(Vector3 right) {
            if (!Munin) return;
            // The Jaw bone is looked up once; a model without it never clacks.
            if (!_jawLooked) {
                _jawLooked = true;
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    if (t.name == "Jaw") { _jawB = new BoneTurn(t); break; }
            }
            if (_jawB == null) return;
            // Clacks only at a live non-player foe, while awake and not busy.
            bool food = _foe != null && !_foe.IsDead() && !_foe.IsPlayer() && !Droopy && !AnimDirector.Busy(this);
            if (food && Time.time >= _clackNext) {
                _clackAt = Time.time;
                // Bursts of 2 to 4 taps of 0.11 s each, e.g. 3 taps take 0.33 s; the next burst
                // comes after 0.7 to 1.4 times ClackEvery over Nerves.
                _clackN = UnityEngine.Random.Range(2, 5);
                _clackNext = Time.time + UnityEngine.Random.Range(0.7f, 1.4f) * ClackEvery / Nerves;
            }
            float since = Time.time - _clackAt;
            const float tap = 0.11f;
            // Begin and End run every frame, so the jaw returns to its base between taps.
            _jawB.Begin();
            if (since < _clackN * tap) {
                float u = (since % tap) / tap;
                _jawB.Turn(Quaternion.AngleAxis(Mathf.Sin(u * Mathf.PI) * ClackOpen, right));
            }
            _jawB.End();
        }

        // A few wing beats for a hop: up for the take-off, down after a drop.
        private void JumpWings(bool up) {
            // Beats start 0 to 0.15 s later, 0.05 to 0.3 s for Munin; half of Munin's run longer.
            _jumpFlapAt = Time.time + (Munin ? UnityEngine.Random.Range(0.05f, 0.3f) : UnityEngine.Random.Range(0f, 0.15f));
            if (up) _jumpFlapLen = Munin && UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0.7f, 1.1f) : UnityEngine.Random.Range(0.3f, 0.45f);
            else _jumpFlapLen = Munin && UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0.4f, 0.7f) : UnityEngine.Random.Range(0.15f, 0.3f);
        }
        private float _jumpFlapAt, _jumpFlapLen;

        // In flight the head is held level against the bank, and the tail turns with it.
        private void FlightSmall() {
            // The bank is the roll between world up and the body's up, both seen along the body's
            // forward.
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = body * Vector3.forward;
            Vector3 up = body * Vector3.up;
            Vector3 level = Vector3.ProjectOnPlane(Vector3.up, fwd);
            Vector3 tilt = Vector3.ProjectOnPlane(up, fwd);
            if (level.sqrMagnitude < 0.0001f || tilt.sqrMagnitude < 0.0001f) return;
            float bank = Vector3.SignedAngle(level, tilt, fwd);
            // e.g. a 30 degree bank turns the head 21 degrees against it and the tail 15 about the
            // body's up.
            if (_head != null) _head.rotation = Quaternion.AngleAxis(-bank * HeadLevel, fwd) * _head.rotation;
            if (!_smallFound) FindSmall();
            if (_tailB != null && _tailB.T != null)
                _tailB.T.rotation = Quaternion.AngleAxis(Mathf.Clamp(bank * 0.5f, -TailMax, TailMax), up) * _tailB.T.rotation;
        }

        // Wings held out over the flight clip while flaring.
        private void FlareWings() {
            // Flare 1 spreads each wing1 30 degrees out and 15 up, mirrored per side, over the
            // clip's pose.
            if (Flare <= 0.01f) return;
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = body * Vector3.forward;
            Vector3 up = body * Vector3.up;
            float o = FlareOut * Flare;
            float u = FlareUp * Flare;
            if (_left != null && _left.A.T != null)
                _left.A.T.rotation = Quaternion.AngleAxis(-u, fwd) * Quaternion.AngleAxis(o, up) * _left.A.T.rotation;
            if (_right != null && _right.A.T != null)
                _right.A.T.rotation = Quaternion.AngleAxis(u, fwd) * Quaternion.AngleAxis(-o, up) * _right.A.T.rotation;
        }
    }
}

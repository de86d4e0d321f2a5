/*
 * Records a raven's flight and landing frame by frame into a text buffer and writes it to a file
 * when the recording ends. The static Start creates a hidden GameObject carrying this component.
 * For a fly-in it first waits for a freshly spawned raven model. After that, LateUpdate calls
 * Record once per frame, which appends one row: position and angles in the owner's horizontal
 * frame, movement, speed, per-bone turn and a JUMP mark on abrupt changes. Finish writes the file,
 * logs a summary and destroys the recorder. One open-ended recording is tracked in _now and is
 * replaced by the next; fixed-length ones run alongside it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Покадровий запис посадки ворона: позиція від сідла, поворот відносно ходу гравця,
    // швидкість і повороти кісток за кадр. Різкі ривки позначаються JUMP, а кістка,
    // що смикнулась туди й назад, — знаком «!». Файл лягає в config/RavenWatch/rec.
    [DefaultExecutionOrder(32000)]
    internal class FlightRec : MonoBehaviour {
        /// <summary>
        /// These are the thresholds for marking a frame JUMP: body movement in metres, body turn in
        /// degrees and a single bone's turn in degrees per frame, each tested with a strict
        /// greater-than.
        /// </summary>
        internal static float JumpMove = 0.15f, JumpTurn = 15f, JumpBone = 25f;
        /// <summary>
        /// This holds a short summary of the last recording and is set by Finish only after the
        /// file write succeeds.
        /// </summary>
        internal static string Last = "";

        // Кістки моделі ворона, за якими стежимо (шукаються за іменем).
        internal static readonly string[] BoneNames = {
            "Armature", "Hip", "Spine", "Spine1", "Neck",
            "Wing1.l", "Wing1.r", "wing2.l", "wing2.r", "Leg1.l", "Leg1.r", "Tail" };

        private static FlightRec _now;
        private Player _owner;
        private bool _munin;
        private string _label;
        private GameObject _model, _old;
        private bool _waitNew, _fixed;
        private float _t0, _endAt;
        /// <summary>
        /// This is the time the raven was first seen sitting in the current unbroken run, or -1
        /// while it is not sitting.
        /// </summary>
        private float _sitSince = -1f;
        private Transform[] _bones;
        /// <summary>
        /// These hold each bone's rotation relative to the model root one frame and two frames
        /// back, for the per-frame turn and the there-and-back check.
        /// </summary>
        private Quaternion[] _prev, _prev2;
        private Vector3 _prevPos;
        private Quaternion _prevRot;
        private bool _havePrev, _havePrev2;
        private int _frames, _jumps, _flicks;
        private readonly StringBuilder _sb = new StringBuilder();
        private readonly List<string> _jumpNotes = new List<string>();

        /// <summary>
        /// This is true only while an open-ended recording runs; fixed-length ones never set _now.
        /// </summary>
        internal static bool Busy { get { return _now != null; } }

        internal static void Start(Player owner, bool munin, string label, bool flyIn) {
            Start(owner, munin, label, flyIn, 0f);
        }

        // seconds > 0 — запис фіксованої тривалості, що не витісняє поточний.
        internal static void Start(Player owner, bool munin, string label, bool flyIn, float seconds) {
            // Destroying the previous recorder drops its buffered rows unwritten, because only
            // Finish writes the file.
            if (seconds <= 0f && _now != null) Destroy(_now.gameObject);
            FlightRec rec = new GameObject("RavenWatch_FlightRec").AddComponent<FlightRec>();
            rec._owner = owner;
            rec._munin = munin;
            rec._label = label;
            rec._waitNew = flyIn;
            // For a fly-in, the model present now is remembered so LateUpdate can skip it and wait
            // for a new one.
            rec._old = flyIn ? Shoulder.ModelOf(owner, munin) : null;
            rec._t0 = Time.time;
            // Open-ended recordings are capped at 25 seconds, and LateUpdate then finishes them
            // with "timeout".
            rec._endAt = Time.time + (seconds > 0f ? seconds : 25f);
            rec._fixed = seconds > 0f;
            // Without a fly-in the current model is attached at once; if there is none, the first
            // LateUpdate finishes with "the raven is gone".
            if (!flyIn) rec.Attach(Shoulder.ModelOf(owner, munin));
            if (seconds <= 0f) _now = rec;
            rec._sb.AppendLine("# RavenWatch landing record: " + label + " (" + (munin ? "Munin" : "Hugin") + ") "
                               + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            rec._sb.AppendLine("# t s | dt | phase | pos from seat cm (right,up,fwd) | moved cm | yaw,pitch,roll from owner's way | turned ° | speed m/s | bones turned ° this frame | JUMP");
        }

        private void Attach(GameObject model) {
            _model = model;
            if (model == null) return;
            // Inactive children are included so that bones on hidden parts are still found.
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            _bones = new Transform[BoneNames.Length];
            // For each name the first transform with exactly that name wins, and a name with no
            // match leaves a null slot that Record skips.
            for (int i = 0; i < BoneNames.Length; i++) {
                foreach (Transform t in all) {
                    if (t.name == BoneNames[i]) { _bones[i] = t; break; }
                }
            }
            _prev = new Quaternion[_bones.Length];
            _prev2 = new Quaternion[_bones.Length];
        }

        /// <summary>
        /// The high execution order makes this run after components with a lower order, so the
        /// logged pose is the frame's final one.
        /// </summary>
        private void LateUpdate() {
            if (_owner == null || Time.time > _endAt) {
                Finish(_fixed ? "done" : "timeout");
                return;
            }
            if (_waitNew) {
                // чекаємо, поки з'явиться нова модель ворона, що підлітає
                GameObject model = Shoulder.ModelOf(_owner, _munin);
                // No row is written until a model other than the remembered one appears, but the
                // time limit still applies while waiting.
                if (model == null || model == _old) return;
                _waitNew = false;
                Attach(model);
            }
            if (_model == null) {
                Finish("the raven is gone");
                return;
            }
            Record();
        }

        private void Record() {
            Transform tr = _model.transform;
            ShoulderPin pin = _model.GetComponent<ShoulderPin>();
            ShoulderLife life = _model.GetComponent<ShoulderLife>();

            // The owner's forward, flattened onto the horizontal plane, gives a yaw-only frame, so
            // the owner looking up or down does not tilt the logged axes.
            Quaternion way = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(_owner.transform.forward, Vector3.up).normalized, Vector3.up);
            // The seat comes from the pin when it reports a non-zero point; otherwise the owner's
            // head point is used.
            Vector3 seat = pin != null && pin.SeatNow != Vector3.zero ? pin.SeatNow : _owner.GetHeadPoint();
            // Rotating by the inverse heading gives x right, y up and z forward of the owner; for
            // example, 0.2 m straight ahead logs as 0,0,20 cm.
            Vector3 pos = Quaternion.Inverse(way) * (tr.position - seat);
            Vector3 eul = (Quaternion.Inverse(way) * tr.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation))).eulerAngles;
            // DeltaAngle folds 0..360 into -180..180, so 350 becomes -10; pitch and roll are then
            // negated.
            float yaw = Mathf.DeltaAngle(0f, eul.y);
            float pitch = -Mathf.DeltaAngle(0f, eul.x);
            float roll = -Mathf.DeltaAngle(0f, eul.z);

            string phase;
            // The first matching case wins: a StrikeFlight component, then landing with progress
            // in percent, then air, else sit. NowFinal is indexed 1 for Munin and 0 for Hugin.
            if (_model.GetComponent<StrikeFlight>() != null)
                phase = RavenFlight.NowFinal[_munin ? 1 : 0] ? "final" : "fly";
            else if (life != null && life.Landing)
                phase = "land " + Mathf.RoundToInt(life.LandU * 100f) + "%";
            else if (pin != null && pin.InAir)
                phase = "air";
            else
                phase = "sit";
            // A negative BlendW adds no suffix.
            if (life != null && life.BlendW >= 0f)
                phase += " blend " + Mathf.RoundToInt(life.BlendW * 100f) + "%";

            float moved = _havePrev ? (tr.position - _prevPos).magnitude : 0f;
            float turned = _havePrev ? Quaternion.Angle(_prevRot, tr.rotation) : 0f;
            bool jump = _havePrev && (moved > JumpMove || turned > JumpTurn);

            StringBuilder bones = new StringBuilder();
            // Bones are listed only when they turn at least 1.5° (fixed recordings) or 3°
            // (otherwise), but every found bone still counts toward JUMP and flicks.
            float show = _fixed ? 1.5f : 3f;
            for (int i = 0; i < _bones.Length; i++) {
                if (_bones[i] == null) continue;
                // Rotation is taken relative to the model root, so turning the whole bird does not
                // count as bone motion.
                Quaternion local = Quaternion.Inverse(tr.rotation) * _bones[i].rotation;
                float d = _havePrev ? Quaternion.Angle(_prev[i], local) : 0f;
                // кістка повернулась туди й майже назад за два кадри
                bool flick = _havePrev2 && d >= 4f && Quaternion.Angle(_prev2[i], local) < d * 0.35f;
                _prev2[i] = _prev[i];
                _prev[i] = local;
                if (d >= show)
                    bones.Append(' ').Append(BoneNames[i]).Append('=').Append(d.ToString("0.#")).Append(flick ? "!" : "");
                if (d > JumpBone) jump = true;
                if (flick) { jump = true; _flicks++; }
            }
            // A zero frame time yields speed 0 instead of dividing by zero.
            float speed = Time.deltaTime > 0f ? moved / Time.deltaTime : 0f;

            CultureInfo ci = CultureInfo.InvariantCulture;
            _sb.Append((Time.time - _t0).ToString("0.000", ci)).Append(" | ")
               .Append(Time.deltaTime.ToString("0.000", ci)).Append(" | ")
               .Append(phase).Append(" | ")
               .Append((pos.x * 100f).ToString("0", ci)).Append(',')
               .Append((pos.y * 100f).ToString("0", ci)).Append(',')
               .Append((pos.z * 100f).ToString("0", ci)).Append(" | ")
               .Append((moved * 100f).ToString("0.0", ci)).Append(" | ")
               .Append(yaw.ToString("0", ci)).Append(',')
               .Append(pitch.ToString("0", ci)).Append(',')
               .Append(roll.ToString("0", ci)).Append(" | ")
               .Append(turned.ToString("0.0", ci)).Append(" | ")
               .Append(speed.ToString("0.0", ci)).Append(" |")
               .Append(bones.ToString())
               .Append(jump ? " | JUMP" : "")
               .AppendLine();

            if (jump) {
                _jumps++;
                // Only the first 12 notes are kept for the log line, while _jumps keeps counting
                // past that.
                if (_jumpNotes.Count < 12) {
                    _jumpNotes.Add((Time.time - _t0).ToString("0.00", ci) + "s " + phase
                                   + (moved > JumpMove ? " moved " + (moved * 100f).ToString("0") + "cm" : "")
                                   + (turned > JumpTurn ? " turned " + turned.ToString("0") + "°" : "")
                                   + bones);
                }
            }

            // History is updated after the row is built, so the comparisons above always use the
            // previous frame.
            _havePrev2 = _havePrev;
            _prevPos = tr.position;
            _prevRot = tr.rotation;
            _havePrev = true;
            _frames++;
            // Fixed recordings skip the sitting check and run until their end time.
            if (_fixed) return;

            // ворон сидить уже півтори секунди — посадка закінчена
            if (phase.StartsWith("sit")) {
                // StartsWith also matches "sit blend …", and any other phase resets the timer, so
                // 1.5 s of unbroken sitting is required.
                if (_sitSince < 0f) _sitSince = Time.time;
                if (Time.time - _sitSince > 1.5f) Finish("sitting");
                return;
            }
            _sitSince = -1f;
        }

        /// <summary>
        /// An open-ended recorder that is no longer current is only destroyed; otherwise the buffer
        /// is written once, logged and the recorder destroyed.
        /// </summary>
        private void Finish(string why) {
            if (!_fixed && _now != this) {
                Destroy(gameObject);
                return;
            }
            if (_now == this) _now = null;
            try {
                // The file goes into RavenWatch/rec under the BepInEx config folder, which is
                // created if absent, and is named by label, raven and time of day.
                string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "rec");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "landing_" + _label + "_" + (_munin ? "munin" : "hugin") + "_"
                                                + System.DateTime.Now.ToString("HHmmss") + ".txt");
                _sb.AppendLine("# end: " + why + ", " + _frames + " frames, " + _jumps + " jumps, "
                               + _flicks + " flicks (a bone there and back: marked !)");
                File.WriteAllText(file, _sb.ToString(), new UTF8Encoding(false));
                Last = _label + ": " + _frames + " кадрів, стрибків " + _jumps;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Landing record " + _label + " (" + (_munin ? "Munin" : "Hugin") + "): "
                                        + _frames + " frames, " + _jumps + " jumps (" + why + ") -> " + file
                                        + (_jumpNotes.Count > 0 ? "; first jumps: " + string.Join(" / ", _jumpNotes.ToArray()) : ""));
            } catch (System.Exception e) {
                // Any failure while creating the folder or writing the file is logged, and the
                // recorder is destroyed either way.
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Landing record failed: " + e.Message);
            }
            Destroy(gameObject);
        }
    }
}

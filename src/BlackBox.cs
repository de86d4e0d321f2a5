using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The black box: a rolling record of both ravens' flight, every frame of the last
    /// <see cref="Seconds"/>. <see cref="Key"/> in game, or the flight workshop's button, keeps it:
    /// a file beside the landing records for analysis, and <see cref="Last"/> for the replay on the
    /// workshop's picture.
    /// </summary>
    internal static class BlackBox
    {
        internal static KeyCode Key = KeyCode.F9;
        internal static float Seconds = 20f;
        /// <summary>The last saved stretch, or null before the first save.</summary>
        internal static Recording Last;

        internal sealed class Recording
        {
            internal string When = "";
            /// <summary>The file it was written to; empty when the write failed.</summary>
            internal string File = "";
            /// <summary>0 Hugin, 1 Munin; null for a raven that was not there.</summary>
            internal readonly Track[] Tracks = new Track[2];
        }

        /// <summary>One raven model's frames, oldest first.</summary>
        internal sealed class Track
        {
            internal string[] Bones;
            internal readonly List<Frame> Frames = new List<Frame>();

            internal float Length { get { return Frames.Count > 1 ? Frames[Frames.Count - 1].T - Frames[0].T : 0f; } }

            /// <summary>
            /// The frame shown at replay time t, counted from the first frame: the last one whose
            /// stamp is not past t. -1 for an empty track.
            /// </summary>
            internal int IndexAt(float t)
            {
                if (Frames.Count == 0) return -1;
                float at = Frames[0].T + t;
                int lo = 0, hi = Frames.Count - 1;
                // Binary search for the last stamp <= at; a time before the start gives frame 0.
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Frames[mid].T <= at) lo = mid; else hi = mid - 1;
                }
                return lo;
            }
        }

        internal sealed class Frame
        {
            internal float T;
            /// <summary>From the shoulder seat, in the owner's way: right, up, forward.</summary>
            internal Vector3 Pos;
            /// <summary>The model's turn in the owner's way.</summary>
            internal Quaternion Rot;
            /// <summary>Local pose of each bone in <see cref="Track.Bones"/>.</summary>
            internal Quaternion[] BoneRot;
            internal Vector3[] BonePos;
            internal string Phase;
            internal float Speed, Flap, Flare;
        }

        /// <summary>What is being recorded for one raven: its model, the bones found on it and the frames so far.</summary>
        private sealed class Side
        {
            internal GameObject Model;
            internal Transform[] Bones;
            internal string[] Names;
            internal readonly List<Frame> Frames = new List<Frame>();
            internal Vector3 PrevPos;
            internal bool HavePrev;
        }

        private static readonly Side[] Sides = { new Side(), new Side() };
        private static Player _owner;
        private static BlackBoxRun _run;
        private static bool _failed;

        /// <summary>Starts the recorder once the local player is in the world.</summary>
        internal static void Wake()
        {
            if (_run != null) return;
            GameObject go = new GameObject("RavenWatch_BlackBox");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _run = go.AddComponent<BlackBoxRun>();
        }

        /// <summary>Every frame, after the ravens are placed: one frame for each raven, then the key.</summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Another character (or none) starts the record afresh.
            if (!ReferenceEquals(p, _owner))
            {
                _owner = p;
                foreach (Side s in Sides) { s.Model = null; s.Frames.Clear(); s.HavePrev = false; }
            }
            if (p == null) return;
            try
            {
                Sample(p, Sides[0], false);
                Sample(p, Sides[1], true);
            }
            catch (Exception e)
            {
                // Logged once: a failing sample would otherwise repeat every frame.
                if (!_failed && Plugin.Instance != null) Plugin.Instance.Log("Black box failed: " + e.Message);
                _failed = true;
            }
            if (Input.GetKeyDown(Key)) RavenMsg.Center(p, Save(p));
        }

        private static void Sample(Player p, Side s, bool munin)
        {
            GameObject go = Shoulder.ModelOf(p, munin);
            // A raven away on a strike is not on the shoulder; its flyer is the one in the air.
            if (go == null) go = StrikeFlight.FlyerOf(p, munin);
            // A raven gone keeps what was recorded until it ages out.
            if (go == null) { s.Model = null; s.HavePrev = false; Trim(s); return; }
            if (go != s.Model) Attach(s, go);

            Transform tr = go.transform;
            ShoulderPin pin = go.GetComponent<ShoulderPin>();
            ShoulderLife life = go.GetComponent<ShoulderLife>();
            RavenMotor motor = life != null ? life.Motor : null;
            Quaternion way = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized, Vector3.up);
            // As in the landing record: a zero seat is unset, and the head point stands in.
            Vector3 seat = pin != null && pin.SeatNow != Vector3.zero ? pin.SeatNow : p.GetHeadPoint();

            Frame f = new Frame();
            f.T = Time.time;
            f.Pos = Quaternion.Inverse(way) * (tr.position - seat);
            f.Rot = Quaternion.Inverse(way) * tr.rotation;
            f.BoneRot = new Quaternion[s.Bones.Length];
            f.BonePos = new Vector3[s.Bones.Length];
            for (int i = 0; i < s.Bones.Length; i++)
            {
                f.BoneRot[i] = s.Bones[i].localRotation;
                f.BonePos[i] = s.Bones[i].localPosition;
            }
            bool flying = motor != null && motor.Airborne;
            if (go.GetComponent<StrikeFlight>() != null)
                f.Phase = RavenFlight.NowFinal[munin ? 1 : 0] ? "удар · фінальний захід" : "удар";
            else if (flying)
                f.Phase = "«" + motor.Plan + "»" + (motor.Body.Final ? " · фінальний захід" : "");
            else if (life != null && life.Landing)
                f.Phase = "посадка " + Mathf.RoundToInt(life.LandU * 100f) + "%";
            else if (pin != null && pin.InAir)
                f.Phase = "у повітрі";
            else
                f.Phase = "сидить";
            // The motor's own speed while it flies her; otherwise the speed seen from frame to frame.
            float moved = s.HavePrev && Time.deltaTime > 0f ? (tr.position - s.PrevPos).magnitude / Time.deltaTime : 0f;
            f.Speed = flying ? motor.Body.Speed : moved;
            f.Flap = life != null ? life.FlapRate : 0f;
            f.Flare = life != null ? life.Flare : 0f;
            s.PrevPos = tr.position;
            s.HavePrev = true;
            s.Frames.Add(f);
            Trim(s);
        }

        /// <summary>A new model (a fly-in, a stand-in for a strike) starts a new track.</summary>
        private static void Attach(Side s, GameObject model)
        {
            s.Model = model;
            s.Frames.Clear();
            s.HavePrev = false;
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            List<Transform> found = new List<Transform>();
            List<string> names = new List<string>();
            // Only the bones this model has are kept, so a replay never writes a pose onto a bone
            // that was not recorded.
            foreach (string name in FlightRec.BoneNames)
                foreach (Transform t in all)
                    if (t.name == name) { found.Add(t); names.Add(name); break; }
            s.Bones = found.ToArray();
            s.Names = names.ToArray();
        }

        private static void Trim(Side s)
        {
            float from = Time.time - Seconds;
            int old = 0;
            while (old < s.Frames.Count && s.Frames[old].T < from) old++;
            if (old > 0) s.Frames.RemoveRange(0, old);
        }

        /// <summary>
        /// Keeps the last <see cref="Seconds"/> of both ravens: writes the file and makes it
        /// <see cref="Last"/>. Returns what happened, for the player.
        /// </summary>
        internal static string Save(Player me)
        {
            if (me == null || !ReferenceEquals(me, _owner)) return "Чорна скринька: нема запису для цього гравця.";
            Recording rec = new Recording();
            rec.When = DateTime.Now.ToString("HH:mm:ss");
            for (int i = 0; i < 2; i++)
            {
                Side s = Sides[i];
                if (s.Frames.Count == 0) continue;
                Track tk = new Track();
                tk.Bones = s.Names;
                tk.Frames.AddRange(s.Frames);
                rec.Tracks[i] = tk;
            }
            if (rec.Tracks[0] == null && rec.Tracks[1] == null)
                return "Чорна скринька: за останні " + Seconds.ToString("0") + " с воронів не було.";
            string shown = Count(rec.Tracks[0], "Хугін") + ", " + Count(rec.Tracks[1], "Мунін");
            try
            {
                string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "rec");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "blackbox_" + DateTime.Now.ToString("HHmmss") + ".txt");
                File.WriteAllText(file, Text(me, rec), new UTF8Encoding(false));
                rec.File = file;
                if (Plugin.Instance != null) Plugin.Instance.Log("Black box saved: " + shown + " -> " + file);
            }
            catch (Exception e)
            {
                // The stretch is still kept for the replay; only the file is missing.
                if (Plugin.Instance != null) Plugin.Instance.Log("Black box file failed: " + e.Message);
            }
            Last = rec;
            return "Чорна скринька: " + shown + (rec.File.Length > 0 ? " → " + Path.GetFileName(rec.File) : " (файл не записано)");
        }

        private static string Count(Track tk, string name)
        {
            return tk == null ? name + " — нема" : name + " " + tk.Frames.Count + " кадрів, " + tk.Length.ToString("0.0") + " с";
        }

        private static string Text(Player me, Recording rec)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# RavenWatch black box: " + me.GetPlayerName() + ", the last " + Seconds.ToString("0", ci) + " s of both ravens' flight, "
                          + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("# t s | phase | pos from seat cm (right,up,fwd) | yaw,pitch,roll from owner's way | speed m/s | flap x | flare | bone local turn x,y,z ° @ place x,y,z cm");
            for (int i = 0; i < 2; i++)
            {
                Track tk = rec.Tracks[i];
                string who = i == 0 ? "Hugin" : "Munin";
                if (tk == null) { sb.AppendLine("## " + who + ": not recorded"); continue; }
                sb.AppendLine("## " + who + ": " + tk.Frames.Count + " frames, " + tk.Length.ToString("0.00", ci) + " s, bones: " + string.Join(" ", tk.Bones));
                float t0 = tk.Frames[0].T;
                foreach (Frame f in tk.Frames)
                {
                    // The model's rest turn is taken off, so a raven facing the owner's way reads 0,0,0.
                    Vector3 eul = (f.Rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation))).eulerAngles;
                    sb.Append((f.T - t0).ToString("0.000", ci)).Append(" | ")
                      .Append(f.Phase).Append(" | ")
                      .Append((f.Pos.x * 100f).ToString("0", ci)).Append(',')
                      .Append((f.Pos.y * 100f).ToString("0", ci)).Append(',')
                      .Append((f.Pos.z * 100f).ToString("0", ci)).Append(" | ")
                      .Append(Mathf.DeltaAngle(0f, eul.y).ToString("0", ci)).Append(',')
                      .Append((-Mathf.DeltaAngle(0f, eul.x)).ToString("0", ci)).Append(',')
                      .Append((-Mathf.DeltaAngle(0f, eul.z)).ToString("0", ci)).Append(" | ")
                      .Append(f.Speed.ToString("0.00", ci)).Append(" | ")
                      .Append(f.Flap.ToString("0.00", ci)).Append(" | ")
                      .Append(f.Flare.ToString("0.00", ci)).Append(" |");
                    for (int b = 0; b < f.BoneRot.Length; b++)
                    {
                        Vector3 r = f.BoneRot[b].eulerAngles;
                        Vector3 q = f.BonePos[b] * 100f;
                        sb.Append(' ').Append(tk.Bones[b]).Append('=')
                          .Append(Mathf.DeltaAngle(0f, r.x).ToString("0.#", ci)).Append(',')
                          .Append(Mathf.DeltaAngle(0f, r.y).ToString("0.#", ci)).Append(',')
                          .Append(Mathf.DeltaAngle(0f, r.z).ToString("0.#", ci)).Append('@')
                          .Append(q.x.ToString("0.#", ci)).Append(',')
                          .Append(q.y.ToString("0.#", ci)).Append(',')
                          .Append(q.z.ToString("0.#", ci));
                    }
                    sb.AppendLine();
                }
            }
            sb.AppendLine("# notes (written from the flight workshop):");
            return sb.ToString();
        }

        /// <summary>Appends a note to the file of <see cref="Last"/>; false when there is no file.</summary>
        internal static bool Note(string text)
        {
            if (Last == null || Last.File.Length == 0) return false;
            try
            {
                File.AppendAllText(Last.File, "# " + DateTime.Now.ToString("HH:mm:ss") + " " + text + Environment.NewLine, new UTF8Encoding(false));
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Black box note failed: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>Samples the black box late in the frame, after the shoulder pins and flights have placed the ravens.</summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class BlackBoxRun : MonoBehaviour
    {
        private void LateUpdate()
        {
            BlackBox.Tick();
        }
    }

    /// <summary>The black box starts with the local player and records from then on.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BlackBoxWakePatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) BlackBox.Wake();
        }
    }
}

/*
 * Holds the editable wing and body beat corrections and applies them to bone transforms each time
 * it is called. Pose and BodyPose start from the built-in tables. ToBase, Reset and Load overwrite
 * them in place, and Save writes them to a text file. KeyX, LoopU, StrokeAt and StrokeShare map
 * between the loop phase and a key position x in 0..10, using the stroke tops and bottoms from
 * ShoulderLife, or an even split when those are absent. At and BodyAt ease between neighbouring
 * keys at x. Apply and ApplyBody add the result onto bones that Find and FindBody look up by name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // The wing animation, editable. 10 keyframes around the measured stroke, 5 from the top down to the
    // bottom and 5 from the bottom up. Each keyframe holds one correction per bone — shoulder, elbow,
    // hand — as sweep, lift, twist in degrees, added to the game's own animation at that point in the
    // beat.
    internal static class WingKeys
    {
        /// <summary>
        /// Half is the number of keys per half-stroke: keys 0..4 span top to bottom and keys 5..9
        /// span bottom to top. BodyBones counts the slots Spine, Neck, Tail and Spine1.
        /// </summary>
        internal const int Keys = 10, Bones = 3, Half = 5, BodyBones = 4;
        /// <summary>
        /// One row per key, nine columns: three bones, each as sweep, lift, twist. BasePose reads
        /// column j*3 onward for bone j.
        /// </summary>
        private static readonly float[,] Base =
        {
            { 0, 2, -8,   -3,-16,-2,  -2, 47,90 },  //  1
            { 7,-15,-11,   7, -5,-3,  -7, 67,90 },  //  2
            { 1,-17, 12,   7, -5,-3, -18, 53,90 },  //  3
            { 1,-17, 12,   7, -5,-3, -18, 53,90 },  //  4
            {-2,-17, 3,    7, -5,-3, -36, 33,17 },  //  5
            {12,-25,-21,   7, -5,-3, -36, 33,17 },  //  6
            {-13,0,-30,   10,-16,14, -36, -1, 5 },  //  7
            {-13,0,-30,   24,-14,22, -36, -1, 5 },  //  8
            {-13,0,-30,   24,-14,27,  -3, -7,28 },  //  9
            {-13,-3,-16,  12,-14,15,   3, 19,40 },  // 10
        };
        // The body's corrections per key, degrees, as sweep, lift, twist for Spine, Neck, Tail and Spine1.
        private static readonly float[,] BodyBase =
        {
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 1
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 2
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 3
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 4
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 5
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 6
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 7
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 8
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 9
            {   -3,0,0,    15,0,0,  8,0,0,    1,0,0 },  // 10
        };

        // order: shoulder, elbow, hand
        internal static readonly Vector3[,] Pose = BasePose();

        /// <summary>
        /// Builds a fresh array on every call, so ToBase can copy values into the readonly Pose
        /// without replacing the array reference.
        /// </summary>
        private static Vector3[,] BasePose()
        {
            var p = new Vector3[Keys, Bones];
            for (int i = 0; i < Keys; i++)
                for (int j = 0; j < Bones; j++)
                    p[i, j] = new Vector3(Base[i, j * 3], Base[i, j * 3 + 1], Base[i, j * 3 + 2]);
            return p;
        }
        /// <summary>
        /// Restores the built-in wing and body tables into the existing arrays. Active and the
        /// WingMods settings are left as they are.
        /// </summary>
        internal static void ToBase()
        {
            var b = BasePose();
            for (int i = 0; i < Keys; i++)
                for (int j = 0; j < Bones; j++) Pose[i, j] = b[i, j];
            for (int i = 0; i < Keys; i++)
                for (int j = 0; j < BodyBones; j++) BodyPose[i, j] = BodyBaseAt(i, j);
        }

        /// <summary>
        /// It is read by Wing and written by Save and Load. ApplyBody does not check it.
        /// </summary>
        internal static bool Active = true; // the corrections are applied; off, the game is untouched

        static Vector3 BodyBaseAt(int k, int b)
        {
            return new Vector3(BodyBase[k, b * 3], BodyBase[k, b * 3 + 1], BodyBase[k, b * 3 + 2]);
        }
        static Vector3[,] BodyBasePose()
        {
            var p = new Vector3[Keys, BodyBones];
            for (int i = 0; i < Keys; i++)
                for (int b = 0; b < BodyBones; b++) p[i, b] = BodyBaseAt(i, b);
            return p;
        }

        internal static readonly string[] BodyNames = { "Тулуб", "Голова", "Хвіст", "Шия" };
        // which body bones are applied, in this order
        internal static readonly int[] BodyShown = { 0, 3, 1, 2 };
        /// <summary>
        /// Editable body corrections indexed [key, slot]. The array reference never changes;
        /// ToBase, Reset and Load write into it.
        /// </summary>
        internal static readonly Vector3[,] BodyPose = BodyBasePose();

        // its value eased between neighbouring keyframes, wrapping around the loop
        internal static Vector3 BodyAt(float x, int bone)
        {
            // This is the same smoothstep interpolation as At, but over BodyPose. For example, x =
            // 9.5 blends key 10 and key 1 equally.
            x = Mathf.Repeat(x, Keys);
            int i = Mathf.Clamp((int)x, 0, Keys - 1);
            int j = (i + 1) % Keys;
            float t = Mathf.Clamp01(x - i);
            t = t * t * (3f - 2f * t);
            return Vector3.Lerp(BodyPose[i, bone], BodyPose[j, bone], t);
        }
        internal static Transform[] FindBody(Transform root)
        {
            string[] names = { "Spine", "Neck", "Tail", "Spine1" };
            var t = new Transform[BodyBones];
            // Inactive children are included. Each slot keeps the first exact, case-sensitive name
            // match, and slots with no match stay null.
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
                for (int i = 0; i < BodyBones; i++)
                    if (t[i] == null && tr.name == names[i]) { t[i] = tr; break; }
            return t;
        }
        /// <summary>
        /// The corrections come only from add; this method does not read BodyPose itself.
        /// </summary>
        internal static void ApplyBody(Transform[] body, Quaternion facing, Vector3[] add)
        {
            if (body == null || add == null) return;
            // The body axes differ from Wing's. Sweep turns about facing's right axis, and twist
            // about facing's forward axis.
            var fwd = facing * Vector3.right;
            var up = facing * Vector3.up;
            var side = facing * Vector3.forward;
            foreach (int bone in BodyShown)
            {
                // These checks let a shorter add array or a partly found skeleton pass without
                // throwing.
                if (bone >= body.Length || bone >= add.Length || body[bone] == null) continue;
                var a = add[bone];
                if (a.sqrMagnitude < 1e-6f) continue;
                // sweep, lift, twist — the wings' own order, so a keyframe reads the same for both
                body[bone].rotation = Quaternion.AngleAxis(a.x, fwd)
                                    * Quaternion.AngleAxis(a.y, up)
                                    * Quaternion.AngleAxis(-a.z, side)
                                    * body[bone].rotation;
            }
        }

        internal static string FilePath
        {
            // The path sits under the BepInEx config folder. Save creates the subfolder if it is
            // missing.
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "wingkeys.txt"); }
        }

        // The keyframe's x for a phase inside the loop: the first five fill the down-stroke, the next
        // five the up-stroke, each half split in proportion to its share of the measured stroke.
        // Without a measurement the loop is split evenly.
        internal static float KeyX(float u)
        {
            // With no measured strokes, the phase maps linearly: u = 0.35 gives x = 3.5.
            if (ShoulderLife.StrokeTops == null || ShoulderLife.StrokeTops.Length == 0)
                return Mathf.Repeat(u, 1f) * Keys;
            u = Mathf.Repeat(u, 1f);
            int s = StrokeAt(u);
            float t0, bt, t1;
            Stroke(s, out t0, out bt, out t1);
            // The last stroke closes past 1 on the wraparound, so a phase before its top is moved
            // one loop on. Example: tops {0.1, 0.6} and bottoms {0.3, 0.8} with u = 0.05 give
            // stroke 1, t0 = 0.6, bt = 0.8, t1 = 1.1. u becomes 1.05, which gives x = 5 + 0.25 /
            // 0.3 × 5 ≈ 9.17.
            if (u < t0) u += 1f;
            // The Max guards against a zero-length half producing a division by zero.
            if (u < bt) return (u - t0) / Mathf.Max(0.0001f, bt - t0) * Half;
            return Half + (u - bt) / Mathf.Max(0.0001f, t1 - bt) * Half;
        }
        // the loop phase for a key x within stroke s, the reverse of KeyX
        internal static float LoopU(int s, float x)
        {
            if (ShoulderLife.StrokeTops == null || ShoulderLife.StrokeTops.Length == 0)
                return Mathf.Repeat(x / Keys, 1f);
            float t0, bt, t1;
            Stroke(Mathf.Clamp(s, 0, ShoulderLife.StrokeTops.Length - 1), out t0, out bt, out t1);
            x = Mathf.Repeat(x, Keys);
            // The first half of x maps onto top..bottom and the second half onto bottom..top. The
            // result is wrapped back into 0..1.
            return Mathf.Repeat(x < Half ? t0 + x / Half * (bt - t0) : bt + (x - Half) / Half * (t1 - bt), 1f);
        }
        // which stroke a phase belongs to
        internal static int StrokeAt(float u)
        {
            var tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return 0;
            u = Mathf.Repeat(u, 1f);
            // The result is the last stroke whose top is at or before u, which assumes the tops
            // are ascending. A phase before the first top falls to the last stroke, since that
            // stroke wraps around.
            int s = tops.Length - 1;
            for (int i = 0; i < tops.Length; i++) if (tops[i] <= u) s = i;
            return s;
        }
        static void Stroke(int i, out float t0, out float bt, out float t1)
        {
            var tops = ShoulderLife.StrokeTops;
            var bottoms = ShoulderLife.StrokeBottoms;
            t0 = tops[i];
            t1 = i + 1 < tops.Length ? tops[i + 1] : tops[0] + 1f; // the last one closes on the wraparound
            bt = bottoms[i];
            // Keeps the bottom after the top, so t0 ≤ bt is expected for the halves in KeyX and
            // LoopU.
            if (bt < t0) bt += 1f;
        }
        // what fraction of the loop a stroke takes
        internal static float StrokeShare(int s)
        {
            var tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return 1f;
            float t0, bt, t1;
            Stroke(Mathf.Clamp(s, 0, tops.Length - 1), out t0, out bt, out t1);
            // t1 - t0 is the stroke's length in loop phase; the shares of all strokes sum to 1.
            return t1 - t0;
        }

        // x 0..10 runs once around the loop and wraps
        internal static Vector3 At(float x, int bone)
        {
            x = Mathf.Repeat(x, Keys);
            int i = Mathf.Clamp((int)x, 0, Keys - 1);
            int j = (i + 1) % Keys;
            float t = Mathf.Clamp01(x - i);
            // Smoothstep. For x = 2.25, t = 0.25 eases to 0.0625 × 2.5 = 0.156, so the result
            // stays close to key 3.
            t = t * t * (3f - 2f * t); // ease through the keyframes
            return Vector3.Lerp(Pose[i, bone], Pose[j, bone], t);
        }

        internal static void Apply(Transform[] l, Transform[] r, Quaternion facing, float phase,
                                   Vector3[] addL, Vector3[] addR)
        {
            // Both wings share the same axes. Only the side sign, +1 for left and -1 for right,
            // mirrors sweep, lift and twist.
            var fwd = facing * Vector3.forward;
            var up = facing * Vector3.up;
            Wing(l, +1, fwd, up, phase, addL);
            Wing(r, -1, fwd, up, phase, addR);
        }

        static void Wing(Transform[] t, float side, Vector3 fwd, Vector3 up, float phase, Vector3[] add)
        {
            if (t == null) return;
            for (int i = 0; i < Bones; i++)
            {
                if (t[i] == null) continue;
                // The keyed correction (only while Active) is summed with the caller's extra
                // correction. A non-null add needs at least three entries.
                var e = (Active ? At(phase, i) : Vector3.zero) + (add != null ? add[i] : Vector3.zero);
                if (e.sqrMagnitude < 1e-6f) continue;
                // The twist axis runs from this bone toward the next wing bone. For the last bone,
                // or when the next bone is missing, it runs from the parent toward this bone.
                var childDir = i + 1 < Bones && t[i + 1] != null ? t[i + 1].position - t[i].position
                                                                 : t[i].position - t[i].parent.position;
                // sweep about up and lift about fwd, mirrored by the wing's side, then a twist of
                // the bone along its own direction
                var flap = Quaternion.AngleAxis(-side * e.y, fwd) * Quaternion.AngleAxis(side * e.x, up);
                // The twist axis is rotated by flap, because the bone has just been swung and the
                // twist must follow its new direction.
                t[i].rotation = flap * t[i].rotation;
                if (childDir.sqrMagnitude > 1e-8f)
                    t[i].rotation = Quaternion.AngleAxis(side * e.z, (flap * childDir).normalized) * t[i].rotation;
            }
        }

        internal static void Find(Transform root, out Transform[] l, out Transform[] r)
        {
            l = new Transform[Bones];
            r = new Transform[Bones];
            string[] names = { "wing1", "wing2", "wing3" };
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // Matching is case-insensitive, and a later match replaces an earlier one, unlike
                // FindBody, which keeps the first.
                var n = t.name.ToLowerInvariant();
                for (int i = 0; i < Bones; i++)
                {
                    if (n == names[i] + ".l") l[i] = t;
                    else if (n == names[i] + ".r") r[i] = t;
                }
            }
        }

        /// <summary>
        /// Zeroes every wing and body correction, leaving Active and the WingMods settings as they
        /// are.
        /// </summary>
        internal static void Reset()
        {
            for (int i = 0; i < Keys; i++) for (int j = 0; j < Bones; j++) Pose[i, j] = Vector3.zero;
            for (int i = 0; i < Keys; i++) for (int b = 0; b < BodyBones; b++) BodyPose[i, b] = Vector3.zero;
        }

        internal static void Save()
        {
            var inv = CultureInfo.InvariantCulture;
            var b = new StringBuilder();
            // The text file has this header, the on/off line, ten wing rows of nine numbers each,
            // optional body rows, a body 0 marker and a mods line. Values are written with one
            // decimal, so finer values are rounded on save.
            b.Append("# RavenWatch wing beat corrections: 10 keys (1–5 down from the top, 6–10 up from the bottom) × (shoulder, elbow, hand) × (sweep, lift, twist) in degrees, on top of the game's beat; first line: on 1|0\n");
            b.Append(Active ? "1" : "0").Append('\n');
            for (int i = 0; i < Keys; i++)
            {
                for (int j = 0; j < Bones; j++)
                    b.Append(Pose[i, j].x.ToString("0.#", inv)).Append(' ')
                     .Append(Pose[i, j].y.ToString("0.#", inv)).Append(' ')
                     .Append(Pose[i, j].z.ToString("0.#", inv)).Append(j < Bones - 1 ? "  " : "");
                b.Append('\n');
            }
            // the body keys that hold anything
            for (int i = 0; i < Keys; i++)
            {
                bool any = false;
                // Rows that are entirely zero are skipped. Load rebuilds them as zero because of
                // the marker written below.
                for (int j = 0; j < BodyBones; j++) if (BodyPose[i, j] != Vector3.zero) any = true;
                if (!any) continue;
                b.Append("body ").Append(i + 1);
                for (int j = 0; j < BodyBones; j++)
                    b.Append("  ").Append(BodyPose[i, j].x.ToString("0.#", inv)).Append(' ')
                     .Append(BodyPose[i, j].y.ToString("0.#", inv)).Append(' ')
                     .Append(BodyPose[i, j].z.ToString("0.#", inv));
                b.Append('\n');
            }
            // This line carries no data, since Load rejects key 0. Its presence still tells Load
            // the file has body keys, so all body defaults are cleared even when every body key
            // was zero.
            b.Append("body 0\n");
            b.Append("mods ").Append(WingMods.On ? "1" : "0").Append(' ').Append(WingMods.Depth.ToString("0.##", inv))
                .Append(' ').Append(WingMods.Turn.ToString("0.##", inv)).Append(' ').Append(WingMods.Variety.ToString("0.##", inv))
                .Append(' ').Append(WingMods.Nature.ToString("0.##", inv)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The file is written as UTF-8 without a byte order mark, replacing any existing file.
            File.WriteAllText(FilePath, b.ToString(), new UTF8Encoding(false));
            if (Plugin.Instance != null) Plugin.Instance.Log("Wing keys saved: " + FilePath + "\n" + b);
        }

        internal static void Load()
        {
            // Any exception is logged and ends the load early. Values already written in place by
            // that point remain.
            try
            {
                if (!File.Exists(FilePath)) return;
                var inv = CultureInfo.InvariantCulture;
                var wing = new List<string>();
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.TrimStart().StartsWith("#")) continue;
                    wing.Add(line);
                }
                var lines = new List<string>();
                // Only wing rows remain in this list, with the on/off line first, so the count of
                // keyframe rows is lines.Count - 1.
                foreach (var l in wing) if (!l.StartsWith("mods ") && !l.StartsWith("body "))
                        lines.Add(l);
                // when the file holds body keys, the ones it lacks are zero rather than the defaults
                bool bodyInFile = false;
                foreach (var l in wing) if (l.StartsWith("body ")) { bodyInFile = true; break; }
                // The body defaults are cleared here, and only in this case, before the body rows
                // below fill in the keys the file contains.
                if (bodyInFile)
                    for (int i = 0; i < Keys; i++)
                        for (int b = 0; b < BodyBones; b++)
                            BodyPose[i, b] = Vector3.zero;
                foreach (var l in wing)
                {
                    if (!l.StartsWith("body ")) continue;
                    var p = l.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2) continue;
                    int k;
                    // Keys are 1-based in the file. The body 0 marker and any out-of-range key are
                    // skipped.
                    if (!int.TryParse(p[1], out k) || k < 1 || k > Keys) continue;
                    for (int b = 0; b < BodyBones && 2 + b * 3 + 2 < p.Length; b++)
                    {
                        float x, y, z;
                        // A failed parse leaves the value at 0. A row with too few numbers sets
                        // only the slots it fully covers.
                        float.TryParse(p[2 + b * 3], System.Globalization.NumberStyles.Float, inv, out x);
                        float.TryParse(p[3 + b * 3], System.Globalization.NumberStyles.Float, inv, out y);
                        float.TryParse(p[4 + b * 3], System.Globalization.NumberStyles.Float, inv, out z);
                        BodyPose[k - 1, b] = new Vector3(x, y, z);
                    }
                }
                // the wing keyframes: ten, or five on every other key — the first line is always on/off
                int n = lines.Count - 1 >= Keys ? Keys : lines.Count - 1 >= Half ? Half : 0;
                // Body keys have already been applied at this point. Active and the mods line are
                // only read when five or more wing rows exist.
                if (n == 0) return; // first line alone, or an unreadable file — defaults stay
                var first = lines[0].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Only the first token counts. Anything other than "1" turns the corrections off.
                Active = first.Length > 0 && first[0] == "1";
                // A five-key file fills keys 1, 3, 5, 7 and 9 (indices 0, 2, 4, 6, 8). The keys in
                // between are then set to the average of their neighbours, with key 10 averaging
                // key 9 and key 1 across the wrap.
                int step = Keys / n; // 2 for a five-key file, 1 for a ten-key one
                for (int i = 0; i < n; i++)
                {
                    var p = lines[i + 1].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // For a short row, the bones it does not fully cover keep their current
                    // values.
                    for (int j = 0; j < Bones && j * 3 + 2 < p.Length; j++)
                    {
                        float x, y, z;
                        float.TryParse(p[j * 3], System.Globalization.NumberStyles.Float, inv, out x);
                        float.TryParse(p[j * 3 + 1], System.Globalization.NumberStyles.Float, inv, out y);
                        float.TryParse(p[j * 3 + 2], System.Globalization.NumberStyles.Float, inv, out z);
                        Pose[i * step, j] = new Vector3(x, y, z);
                    }
                }
                // Each mods value is set only when its field parses. If several mods lines exist,
                // the last one wins.
                foreach (var l in wing)
                {
                    if (!l.StartsWith("mods ")) continue;
                    var p = l.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length > 1) WingMods.On = p[1] == "1";
                    float v;
                    if (p.Length > 2 && float.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out v)) WingMods.Depth = v;
                    if (p.Length > 3 && float.TryParse(p[3], System.Globalization.NumberStyles.Float, inv, out v)) WingMods.Turn = v;
                    if (p.Length > 4 && float.TryParse(p[4], System.Globalization.NumberStyles.Float, inv, out v)) WingMods.Variety = v;
                    if (p.Length > 5 && float.TryParse(p[5], System.Globalization.NumberStyles.Float, inv, out v)) WingMods.Nature = v;
                }
                // a five-key file: each key in between is midway between its two neighbours
                if (step == 2)
                    for (int i = 1; i < Keys; i += 2)
                        for (int j = 0; j < Bones; j++)
                            Pose[i, j] = (Pose[i - 1, j] + Pose[(i + 1) % Keys, j]) * 0.5f;
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Wing keys unreadable: " + e.Message); }
        }
    }
}

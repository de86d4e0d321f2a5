/*
 * Keeps a ten-key table of angle corrections for the raven's three wing bones and lays the keys
 * onto the flight loop using the stroke tops and bottoms that ShoulderLife measured. KeyX and
 * LoopU convert between a loop share and a key position in opposite directions, At eases between
 * neighbouring keys, and Apply rotates the bones that Find located after the game has posed them.
 * Pose is one shared table, overwritten in place by ToBase, Reset and Load. Save writes it, the
 * Active flag and the WingMods settings to a text file that Load reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    /// <summary>
    /// The wing beat, corrected key by key on the raven's own strokes.  Keys 1-5 are spaced evenly
    /// down from the top of a stroke, keys 6-10 up from the bottom.  Each key holds a sweep, lift and
    /// twist in degrees for the shoulder, elbow and hand, added on top of the game's own beat.
    /// </summary>
    internal static class WingKeys
    {
        internal const int Keys = 10;
        internal const int Bones = 3;
        /// <summary>
        /// Position 5 is the stroke bottom: 0–5 covers top to bottom, 5–10 covers bottom to the
        /// next top, and 10 wraps to 0.
        /// </summary>
        internal const int Half = 5;

        // Default corrections, degrees: per key, (sweep, lift, twist) for shoulder, elbow and hand.
        private static readonly float[,] Base = {
            {-23f, -1f, 6f, -12f, 3f, 12f, 3f, 40f, 84f},
            {3f, 2f, 8f, -2f, 0f, 0f, 0f, 20f, 89f},
            {-3f, 0f, 5f, 0f, -2f, 14f, -3f, 38f, 65f},
            {0f, 0f, 0f, 0f, 0f, 0f, 2f, 18f, 0f},
            {-1f, 0f, 0f, 0f, 0f, 0f, 3f, 35f, 0f},
            {0f, 0f, 0f, 5f, 0f, 3f, -60f, -5f, 0f},
            {0f, 0f, 0f, 0f, 0f, 0f, 0f, -11f, 49f},
            {0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f},
            {0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f},
            {0f, 0f, 0f, -2f, 0f, 0f, 0f, 20f, 22.5f},
        };
        /// <summary>
        /// Each nine-value row is read in triples: columns 0–2 for bone 0, 3–5 for bone 1 and 6–8
        /// for bone 2. Every call builds a fresh array.
        /// </summary>
        private static Vector3[,] BasePose()
        {
            var pose = new Vector3[Keys, Bones];
            for (int k = 0; k < Keys; k++)
                for (int b = 0; b < Bones; b++)
                    pose[k, b] = new Vector3(Base[k, b * 3], Base[k, b * 3 + 1], Base[k, b * 3 + 2]);
            return pose;
        }
        /// <summary>The current corrections, per key and bone.</summary>
        internal static readonly Vector3[,] Pose = BasePose();
        /// <summary>
        /// When false, Wing drops the key corrections but still adds any extra offsets it is given.
        /// </summary>
        internal static bool Active = true;

        /// <summary>
        /// Pose is a readonly field, so its contents are replaced element by element.
        /// </summary>
        internal static void ToBase()
        {
            Vector3[,] b = BasePose();
            for (int k = 0; k < Keys; k++)
                for (int bi = 0; bi < Bones; bi++) Pose[k, bi] = b[k, bi];
        }

        internal static string FilePath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "wingkeys.txt");

        /// <summary>The key position (0..10) at a share of the loop.</summary>
        internal static float KeyX(float u)
        {
            // With no measured strokes the loop splits evenly. Example with tops {0.1, 0.6} and
            // bottoms {0.3, 0.8}: u = 0.2 is in stroke 0 before its bottom, so
            // (0.2−0.1)/(0.3−0.1)·5 = 2.5. u = 0.05 precedes every top, so the last stroke is
            // used, u becomes 1.05 and the result is 5 + 0.25/0.3·5 ≈ 9.17. The 1e-4 floors stop a
            // zero-length half from dividing by zero.
            float[] tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return Mathf.Repeat(u, 1f) * Keys;
            u = Mathf.Repeat(u, 1f);
            int s = StrokeAt(u);
            Stroke(s, out float start, out float bottom, out float next);
            if (u < start) u += 1f;
            if (u >= bottom) return Half + (u - bottom) / Mathf.Max(1e-4f, (next - bottom)) * Half;
            return (u - start) / Mathf.Max(1e-4f, (bottom - start)) * Half;
        }

        /// <summary>The key's beat, as a share of this loop's length.</summary>
        internal static float LoopU(int s, float x)
        {
            // Inverse of KeyX for a chosen stroke: with the example strokes, LoopU(1, 9.17) = 0.8
            // + (4.17/5)·0.3 ≈ 1.05, which wraps to 0.05.
            float[] tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return Mathf.Repeat(x / Keys, 1f);
            Stroke(Mathf.Clamp(s, 0, tops.Length - 1), out float start, out float bottom, out float next);
            x = Mathf.Repeat(x, Keys);
            return Mathf.Repeat(x < Half
                ? start + x / Half * (bottom - start)
                : bottom + (x - Half) / Half * (next - bottom), 1f);
        }

        // The stroke whose top is the last one at or before u.
        internal static int StrokeAt(float u)
        {
            // Assumes tops are in ascending order. Before the first top the last stroke is kept,
            // since it wraps past 1 and still covers u.
            float[] tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return 0;
            u = Mathf.Repeat(u, 1f);
            int s = tops.Length - 1;
            for (int i = 0; i < tops.Length; i++) if (tops[i] <= u) s = i;
            return s;
        }

        /// <summary>
        /// Expects a bottom for each top. The last stroke ends at the first top plus 1, and a
        /// bottom below its own top is raised by 1, so both still follow t0 across the loop's end.
        /// </summary>
        private static void Stroke(int i, out float t0, out float bt, out float t1)
        {
            float[] tops = ShoulderLife.StrokeTops, bottoms = ShoulderLife.StrokeBottoms;
            t0 = tops[i]; t1 = i + 1 < tops.Length ? tops[i + 1] : tops[0] + 1f;
            bt = bottoms[i]; if (bt < t0) bt += 1f;
        }

        /// <summary>
        /// Both example strokes give 0.5 (0.6−0.1 and 1.1−0.6); when no strokes are known the
        /// result is the whole loop.
        /// </summary>
        internal static float StrokeShare(int s)
        {
            float[] tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return 1f;
            Stroke(Mathf.Clamp(s, 0, tops.Length - 1), out float t0, out _, out float t1);
            return t1 - t0;
        }

        /// <summary>The key adjustment (sweep, lift, twist) in degrees, eased smoothly between
        /// neighbouring keys.</summary>
        internal static Vector3 At(float x, int bone)
        {
            // Key 9 eases into key 0. The smoothstep f²(3−2f) flattens the blend at each key: x =
            // 2.25 gives f = 0.25 → 0.156, which sits nearer key 2 than a straight blend would.
            x = Mathf.Repeat(x, Keys);
            int k = Mathf.Clamp((int)x, 0, Keys - 1), j = (k + 1) % Keys;
            float f = Mathf.Clamp01(x - k);
            f = f * f * (3f - 2f * f);
            return Vector3.Lerp(Pose[k, bone], Pose[j, bone], f);
        }

        /// <summary>Adds the corrections for this phase to both wings' bones, after the game's own pose.</summary>
        internal static void Apply(Transform[] l, Transform[] r, Quaternion facing, float phase, Vector3[] addL, Vector3[] addR)
        {
            // The right wing gets side −1, so the same key numbers mirror across the body.
            Vector3 fwd = facing * Vector3.forward, up = facing * Vector3.up;
            Wing(l, 1f, fwd, up, phase, addL);
            Wing(r, -1f, fwd, up, phase, addR);
        }

        /// <summary>
        /// Missing arrays or bones are skipped, as is any combined offset shorter than 0.001°.
        /// </summary>
        private static void Wing(Transform[] t, float side, Vector3 fwd, Vector3 up, float phase, Vector3[] add)
        {
            if (t == null) return;
            for (int i = 0; i < Bones; i++)
            {
                if (t[i] == null) continue;
                var beat = (Active ? At(phase, i) : Vector3.zero) + (add != null ? add[i] : Vector3.zero);
                if (beat.sqrMagnitude < 1e-6f) continue;
                // The twist axis points toward the next wing bone; for the last bone it runs from
                // its parent to itself.
                Vector3 d = i + 1 < Bones && t[i + 1] != null ? t[i + 1].position - t[i].position
                    : t[i].position - t[i].parent.position;
                // Sweep turns about the facing's up axis, then lift turns about its forward axis,
                // with lift taking the opposite sign to sweep.
                var g = Quaternion.AngleAxis(-side * beat.y, fwd) * Quaternion.AngleAxis(side * beat.x, up);
                t[i].rotation = g * t[i].rotation; // after the game's beat: adjusts, never replaces
                // Twist spins about the bone direction as g has already turned it; a zero-length
                // direction skips the twist.
                if (d.sqrMagnitude > 1e-8f) t[i].rotation = Quaternion.AngleAxis(side * beat.z, (g * d).normalized) * t[i].rotation;
            }
        }

        /// <summary>
        /// Names match wing1–wing3 plus .l or .r case-insensitively, including inactive children. A
        /// later duplicate wins, and any unmatched bone stays null.
        /// </summary>
        internal static void Find(Transform root, out Transform[] l, out Transform[] r)
        {
            l = new Transform[Bones]; r = new Transform[Bones];
            string[] segment = { "wing1", "wing2", "wing3" };
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                for (int i = 0; i < Bones; i++)
                {
                    if (n == segment[i] + ".l") l[i] = t;
                    else if (n == segment[i] + ".r") r[i] = t;
                }
            }
        }

        internal static void Reset()
        {
            for (int k = 0; k < Keys; k++)
                for (int b = 0; b < Bones; b++) Pose[k, b] = Vector3.zero;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark for Load. The "0.#" format keeps one
        /// decimal, so 12.34 saves as 12.3. The double spaces between bones vanish in Load's split.
        /// </summary>
        internal static void Save()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("# RavenWatch wing beat corrections: 10 keys (1–5 down from the top, 6–10 up from the bottom) × (shoulder, elbow, hand) × (sweep, lift, twist) in degrees, on top of the game's beat; first line: on 1|0\n");
            sb.Append(Active ? "1" : "0").Append('\n');
            for (int k = 0; k < Keys; k++)
            {
                for (int b = 0; b < Bones; b++)
                    sb.Append(Pose[k, b].x.ToString("0.#", inv)).Append(' ')
                      .Append(Pose[k, b].y.ToString("0.#", inv)).Append(' ')
                      .Append(Pose[k, b].z.ToString("0.#", inv)).Append(b < Bones - 1 ? "  " : "");
                sb.Append('\n');
            }
            sb.Append("mods ").Append(WingMods.On ? "1" : "0").Append(' ')
              .Append(WingMods.Depth.ToString("0.##", inv)).Append(' ')
              .Append(WingMods.Turn.ToString("0.##", inv)).Append(' ')
              .Append(WingMods.Variety.ToString("0.##", inv)).Append(' ')
              .Append(WingMods.Nature.ToString("0.##", inv)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            if (Plugin.Instance != null) Plugin.Instance.Log("Wing keys saved: " + FilePath + "\n" + sb);
        }

        /// <summary>
        /// A missing file changes nothing. An exception is logged, and any rows already parsed stay
        /// in Pose.
        /// </summary>
        internal static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                CultureInfo inv = CultureInfo.InvariantCulture;
                var lines = new List<string>();
                foreach (var ln in File.ReadAllLines(FilePath))
                {
                    string s = ln.Trim();
                    if (s.Length == 0 || s[0] == '#') continue;
                    lines.Add(s);
                }
                var keyLines = new List<string>();
                foreach (string s in lines)
                    if (!s.StartsWith("mods ")) keyLines.Add(s);
                // keyLines[0] is the on/off line. Ten or more key rows load ten keys and five to
                // nine load five; fewer rows abort before Active changes. Extra rows are ignored.
                int n = keyLines.Count - 1 >= Keys ? Keys : keyLines.Count - 1 >= Half ? Half : 0;
                if (n == 0) return;
                string[] tok0 = keyLines[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Active = tok0.Length > 0 && tok0[0] == "1";
                // A five-key save fills every other key; the keys between are interpolated below.
                int stride = Keys / n;
                for (int k = 0; k < n; k++)
                {
                    string[] tk = keyLines[k + 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Values are read in triples per bone: a short row leaves its later bones
                    // unchanged, and an unparsable number becomes 0.
                    for (int b = 0; b + 2 < tk.Length && b / 3 < Bones; b += 3)
                    {
                        float.TryParse(tk[b], NumberStyles.Float, inv, out float ax);
                        float.TryParse(tk[b + 1], NumberStyles.Float, inv, out float ay);
                        float.TryParse(tk[b + 2], NumberStyles.Float, inv, out float az);
                        Pose[k * stride, b / 3] = new Vector3(ax, ay, az);
                    }
                }
                // Each mods line applies in turn, with later ones overriding earlier ones. On is
                // true only for "1", and unparsable numbers keep their current values.
                foreach (string line in lines)
                {
                    if (!line.StartsWith("mods ")) continue;
                    string[] t = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    float q;
                    if (t.Length > 1) WingMods.On = t[1] == "1";
                    if (t.Length > 2 && float.TryParse(t[2], NumberStyles.Float, inv, out q)) WingMods.Depth = q;
                    if (t.Length > 3 && float.TryParse(t[3], NumberStyles.Float, inv, out q)) WingMods.Turn = q;
                    if (t.Length > 4 && float.TryParse(t[4], NumberStyles.Float, inv, out q)) WingMods.Variety = q;
                    if (t.Length > 5 && float.TryParse(t[5], NumberStyles.Float, inv, out q)) WingMods.Nature = q;
                }
                // Key 9 averages key 8 with key 0, through the wrap.
                if (stride == 2)
                    for (int k = 1; k < Keys; k += 2)
                        for (int b = 0; b < Bones; b++)
                            Pose[k, b] = (Pose[k - 1, b] + Pose[(k + 1) % Keys, b]) * 0.5f;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Wing keys unreadable: " + e.Message);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Templates of how a raven flies, each kept as a .txt file in
    /// BepInEx/config/RavenWatch/templates. A template carries a pose (ten knots of
    /// seven bone offsets) with its own on-flag, a speed/turn/bank/glide/beat/wave set
    /// with its own on-flag, and one bit per sit it may be used in. A flag left off
    /// falls back to the plain values. The plain pose is a choice of its own, with
    /// NoneWeight as its weight.
    /// </summary>
    internal static class FlightTemplates
    {
        internal const int SitCount = 9;
        internal static readonly string[] SitNames =
            { "Атака", "Повернення додому", "Слідом", "Кружляння", "Розвідка", "Купол",
              "Зависання / танець", "Зліт", "Приліт" };

        internal static float SwitchMin = 3f, SwitchMax = 8f, KeepChance = 0.35f;
        internal static float NoneWeight = 1f, BlendSeconds = 0.8f;
        internal static bool On = true;

        internal static string ForceName = "";
        internal static FlightSit PreviewSit = FlightSit.Circle;
        internal static FlightTemplate PreviewForce;

        /// <summary>
        /// Bundled templates, read on each load before any saved file. A saved file of
        /// the same name wins.
        /// </summary>
        static readonly string[] Builtin = new string[0];

        internal static readonly List<FlightTemplate> All = new List<FlightTemplate>();

        internal static string Dir
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "templates"); }
        }

        internal static FlightTemplate Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (FlightTemplate t in All)
            {
                if (t.Name == name) return t;
            }
            return null;
        }

        internal static void Load()
        {
            // The list is rebuilt from scratch each time, so edits made in memory but not saved
            // are lost.
            All.Clear();
            foreach (string text in Builtin)
            {
                FlightTemplate t = FromText(text);
                if (t == null) continue;
                t.Builtin = true;
                All.Add(t);
            }
            try
            {
                if (Directory.Exists(Dir))
                {
                    // Files are read in the order the file system gives; when two files carry the
                    // same name, the later one read wins.
                    foreach (string file in Directory.GetFiles(Dir, "*.txt"))
                    {
                        FlightTemplate t = FromText(File.ReadAllText(file, Encoding.UTF8));
                        if (t == null) continue;
                        FlightTemplate same = Find(t.Name);
                        // A saved file replaces a template of the same name in its place in the
                        // list, keeping the built-in mark so Delete can later restore the bundled
                        // copy.
                        if (same != null) { t.Builtin = same.Builtin; All[All.IndexOf(same)] = t; }
                        else All.Add(t);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Flight templates unreadable: " + ex.Message);
            }
            if (Plugin.Instance != null && All.Count > 0)
                Plugin.Instance.Log("Flight templates: " + All.Count);
        }

        /// <summary>
        /// The file a template name lives in — characters not allowed in file names
        /// are turned into underscores.
        /// </summary>
        static string FileOf(string name)
        {
            StringBuilder b = new StringBuilder();
            // Only the file name is cleaned; the template keeps its name as typed, so two names
            // that differ only in invalid characters share one file.
            foreach (char c in name) b.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return Path.Combine(Dir, b.ToString().Trim() + ".txt");
        }

        internal static bool Save(FlightTemplate t)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FileOf(t.Name), ToText(t), new UTF8Encoding(false));
                if (Plugin.Instance != null) Plugin.Instance.Log("Flight template saved: " + t.Name + " -> " + FileOf(t.Name));
                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Flight template not saved: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Renaming drops the file under the old name.
        /// </summary>
        internal static void Rename(FlightTemplate t, string name)
        {
            string was = FileOf(t.Name);
            t.Name = name;
            // The old file is kept when the new name maps to the same file, since Save will write
            // it again; a failed delete is ignored.
            try { if (File.Exists(was) && was != FileOf(name)) File.Delete(was); }
            catch { }
        }

        /// <summary>
        /// Deleting a built-in template puts the bundled copy back in its place.
        /// </summary>
        internal static void Delete(FlightTemplate t)
        {
            try { string path = FileOf(t.Name); if (File.Exists(path)) File.Delete(path); }
            catch { }
            // The position is taken before removal so a restored built-in copy goes back to the
            // same slot.
            int at = All.IndexOf(t);
            All.Remove(t);
            if (!t.Builtin) return;
            foreach (string text in Builtin)
            {
                FlightTemplate b = FromText(text);
                if (b == null || b.Name != t.Name) continue;
                b.Builtin = true;
                // The clamp keeps the insert in range when the template was not in the list and
                // the index came back as -1.
                All.Insert(Mathf.Clamp(at, 0, All.Count), b);
                break;
            }
        }

        // --- text format: key=value lines, culture-invariant numbers ---

        internal static string ToText(FlightTemplate t)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder s = new StringBuilder();
            s.Append("name=").Append(t.Name).Append('\n');
            s.Append("only=").Append(t.Only).Append('\n');
            // Numbers use the invariant culture so a file written under a decimal-comma locale
            // still parses everywhere.
            s.Append("weight=").Append(t.Weight.ToString("0.###", inv)).Append('\n');
            s.Append("sit=");
            for (int i = 0; i < SitCount; i++) s.Append(i > 0 ? "," : "").Append(t.Allowed[i] ? '1' : '0');
            s.Append('\n');
            s.Append("motion=").Append(t.UseMotion ? 1 : 0).Append('\n');
            s.Append("speed=").Append(t.Speed.ToString("0.###", inv))
             .Append("\nturn=").Append(t.Turn.ToString("0.###", inv))
             .Append("\nbank=").Append(t.Bank.ToString("0.###", inv))
             .Append("\nglide=").Append(t.Glide.ToString("0.###", inv))
             .Append("\nbeat=").Append(t.Beat.ToString("0.###", inv))
             .Append("\nwave=").Append(t.Wave.ToString("0.###", inv))
             .Append("\nwavehz=").Append(t.WaveHz.ToString("0.###", inv)).Append('\n');
            s.Append("pose=").Append(t.UsePose ? 1 : 0).Append('\n');
            for (int k = 0; k < 10; k++)
            {
                s.Append('k').Append(k + 1).Append('=');
                for (int b = 0; b < FlightTemplate.PoseBones; b++)
                {
                    Vector3 p = t.Pose[k, b];
                    // Pose offsets are written with one decimal, so a value such as 12.34 reads
                    // back as 12.3; saving and loading again loses that precision.
                    s.Append(b > 0 ? ";" : "").Append(p.x.ToString("0.#", inv)).Append(',')
                        .Append(p.y.ToString("0.#", inv)).Append(',').Append(p.z.ToString("0.#", inv));
                }
                s.Append('\n');
            }
            return s.ToString();
        }

        /// <summary>
        /// Unknown keys are skipped, so a file from a newer build still reads; a
        /// missing key keeps the value it had, so an old file still loads. A file
        /// without a usable name is thrown away rather than given one.
        /// </summary>
        internal static FlightTemplate FromText(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            FlightTemplate t = new FlightTemplate();
            bool named = false;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                int e = raw.IndexOf('=');
                // Lines without a key before the first '=' are skipped, and so are comment lines
                // starting with '#'.
                if (e <= 0 || raw.TrimStart().StartsWith("#")) continue;
                string key = raw.Substring(0, e).Trim().ToLowerInvariant();
                string value = raw.Substring(e + 1).Trim();
                // Parsed once up front; keys that need a number ignore the line when this fails,
                // keeping the earlier value.
                float f; bool numeric = float.TryParse(value, NumberStyles.Float, inv, out f);
                switch (key)
                {
                    case "name": t.Name = value; named = value.Length > 0; break;
                    // Only is limited to 0..2; a value like 1.9 truncates to 1 before the clamp.
                    case "only": if (numeric) t.Only = Mathf.Clamp((int)f, 0, 2); break;
                    case "weight": if (numeric) t.Weight = f; break;
                    case "sit":
                        string[] bits = value.Split(',');
                        // Missing entries keep their earlier value and extra entries are ignored;
                        // anything other than "1" counts as not allowed.
                        for (int i = 0; i < SitCount && i < bits.Length; i++) t.Allowed[i] = bits[i].Trim() == "1";
                        break;
                    case "motion": t.UseMotion = value == "1"; break;
                    case "speed": if (numeric) t.Speed = f; break;
                    case "turn": if (numeric) t.Turn = f; break;
                    case "bank": if (numeric) t.Bank = f; break;
                    case "glide": if (numeric) t.Glide = f; break;
                    case "beat": if (numeric) t.Beat = f; break;
                    case "wave": if (numeric) t.Wave = f; break;
                    case "wavehz": if (numeric) t.WaveHz = f; break;
                    case "pose": t.UsePose = value == "1"; break;
                    default:
                        int k;
                        // Knot keys run k1 to k10 and land in slots 0 to 9; keys outside that
                        // range fall through and are skipped.
                        if (key.Length >= 2 && key[0] == 'k' && int.TryParse(key.Substring(1), out k) && k >= 1 && k <= 10)
                        {
                            string[] nums = value.Split(';');
                            for (int b = 0; b < FlightTemplate.PoseBones && b < nums.Length; b++)
                            {
                                string[] p = nums[b].Split(',');
                                float x, y, z;
                                // A bone with a malformed triple keeps its earlier offset, while
                                // the other bones on the line are still read.
                                if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, inv, out x)
                                    && float.TryParse(p[1], NumberStyles.Float, inv, out y)
                                    && float.TryParse(p[2], NumberStyles.Float, inv, out z))
                                    t.Pose[k - 1, b] = new Vector3(x, y, z);
                            }
                        }
                        break;
                }
            }
            return named ? t : null;
        }

        /// <summary>
        /// Which sit the raven's current plan counts as — the take-off sit while a
        /// flight is still young — or -1 when none.
        /// </summary>
        internal static int SitOf(RavenMotor m)
        {
            // A body already marked Final has no sit, so no template is chosen for it.
            if (m == null || m.Body == null || m.Body.Final) return -1;
            switch (m.Plan)
            {
                case "удар": return 0;
                // Every plan that starts with a launch counts as the take-off sit (7) until the
                // body reaches LaunchSeconds.
                case "додому": return m.Body.Age < FlightBody.LaunchSeconds ? 7 : 1;
                case "слідом": case "за тобою": return m.Body.Age < FlightBody.LaunchSeconds ? 7 : 2;
                case "коло": case "розвідка": return m.Body.Age < FlightBody.LaunchSeconds ? 7 : (m.Plan == "коло" ? 3 : 4);
                case "купол": return m.Body.Age < FlightBody.LaunchSeconds ? 7 : 5;
                case "танець": return 6;
                case "відлітає": return 7;
                case "приліт": return 8;
                case "на жердину": return m.Body.Age < FlightBody.LaunchSeconds ? 7 : 1;
                // Preview plans use the sit picked in the editor, so a template can be tried in
                // any sit.
                case "перегляд": return (int)PreviewSit;
                default: return -1;
            }
        }

        /// <summary>
        /// Which template flies this sit for this raven, drawn by weight among those
        /// allowed in the sit, leaving out the one given; the plain pose counts as a
        /// choice with NoneWeight.
        /// </summary>
        internal static FlightTemplate Pick(int sit, bool munin, FlightTemplate except)
        {
            if (!On || sit < 0) return null;
            // The plain pose takes the first NoneWeight of the range. With NoneWeight 1 and two
            // templates weighing 1 and 2, the plain pose comes up in one draw of four.
            float total = NoneWeight;
            foreach (FlightTemplate t in All)
            {
                // Negative weights count as zero, so such a template is never drawn but cannot
                // lower the total.
                if (t != except && t.Allowed[sit] && t.For(munin)) total += Mathf.Max(0f, t.Weight);
            }
            float r = UnityEngine.Random.value * total;
            if (r < NoneWeight) return null;
            r -= NoneWeight;
            foreach (FlightTemplate t in All)
            {
                if (t != except && t.Allowed[sit] && t.For(munin)) { r -= Mathf.Max(0f, t.Weight); if (r <= 0f) return t; }
            }
            // Reached only through float rounding at the top of the range, which then gives the
            // plain pose.
            return null;
        }
    }

    /// <summary>
    /// A raven's current template blend: the template it leaves, the one it goes to
    /// and how far the blend is, eased over BlendSeconds.
    /// </summary>
    internal sealed class TemplateMix
    {
        internal FlightTemplate From, To;
        internal float W = 1f;

        /// <summary>
        /// A switch requested but not yet committed.
        /// </summary>
        FlightTemplate _pending;
        bool _hasPending;
        float _pendingAt;

        /// <summary>
        /// Seconds a requested switch waits before it counts as due.
        /// </summary>
        const float PendingLimit = 1f;

        internal bool Active { get { return From != null || To != null || _hasPending; } }
        internal bool Waiting { get { return _hasPending; } }
        internal bool Due { get { return _hasPending && Time.time - _pendingAt > PendingLimit; } }
        internal FlightTemplate Wanted { get { return _hasPending ? _pending : To; } }

        internal void Request(FlightTemplate t)
        {
            // A request matching what is already wanted does not restart the wait timer.
            if (_hasPending ? t == _pending : t == To) return;
            _pending = t;
            _hasPending = true;
            _pendingAt = Time.time;
        }

        internal void Commit()
        {
            if (!_hasPending) return;
            // The blend is cut over to whichever side it is nearer. At W 0.7 the blend leaves To,
            // at 0.3 it leaves From, so a switch mid-blend never jumps back a long way.
            From = W >= 0.5f ? To : From;
            To = _pending;
            W = 0f;
            _hasPending = false;
            // Switching to the template already in place needs no blend.
            if (From == To) W = 1f;
        }

        internal void Clear()
        {
            From = To = _pending = null;
            _hasPending = false;
            W = 1f;
        }

        internal void Tick(float dt)
        {
            // The floor of 0.05 s prevents division by zero and an instant jump when BlendSeconds
            // is set to 0 or less.
            if (W < 1f) W = Mathf.Min(1f, W + dt / Mathf.Max(0.05f, FlightTemplates.BlendSeconds));
        }

        /// <summary>
        /// Smoothstep easing: the blend starts and ends at zero speed; W 0.5 gives 0.5 and W 0.25
        /// gives about 0.16.
        /// </summary>
        float E { get { return W * W * (3f - 2f * W); } }

        /// <summary>
        /// One bone of the pose: nothing where there is no template, its own pose
        /// where there is one, and the two blended while one is changing into
        /// another.
        /// </summary>
        internal Vector3 PoseAt(float x, int bone)
        {
            Vector3 a = From != null && From.UsePose ? From.At(x, bone) : Vector3.zero;
            Vector3 b = To != null && To.UsePose ? To.At(x, bone) : Vector3.zero;
            return Vector3.Lerp(a, b, E);
        }

        float Mix(float from, float to, bool fromOn, bool toOn, float plain)
        {
            // A side with no template, or with its motion flag off, uses the plain value, so one
            // side fades against the plain value rather than against zero.
            return Mathf.Lerp(From != null && fromOn ? from : plain, To != null && toOn ? to : plain, E);
        }

        internal float Speed { get { return Mix(From != null ? From.Speed : 1, To != null ? To.Speed : 1, From != null && From.UseMotion, To != null && To.UseMotion, 1); } }
        internal float Turn { get { return Mix(From != null ? From.Turn : 1, To != null ? To.Turn : 1, From != null && From.UseMotion, To != null && To.UseMotion, 1); } }
        internal float Bank { get { return Mix(From != null ? From.Bank : 1, To != null ? To.Bank : 1, From != null && From.UseMotion, To != null && To.UseMotion, 1); } }
        internal float Glide { get { return Mix(From != null ? From.Glide : 1, To != null ? To.Glide : 1, From != null && From.UseMotion, To != null && To.UseMotion, 1); } }
        internal float Beat { get { return Mix(From != null ? From.Beat : 1, To != null ? To.Beat : 1, From != null && From.UseMotion, To != null && To.UseMotion, 1); } }
        /// <summary>
        /// Wave falls back to 0 and WaveHz to 0.5, while the other motion factors fall back to 1, a
        /// neutral multiplier.
        /// </summary>
        internal float Wave { get { return Mix(From != null ? From.Wave : 0, To != null ? To.Wave : 0, From != null && From.UseMotion, To != null && To.UseMotion, 0); } }
        internal float WaveHz { get { return Mix(From != null ? From.WaveHz : 0.5f, To != null ? To.WaveHz : 0.5f, From != null && From.UseMotion, To != null && To.UseMotion, 0.5f); } }

        internal string Describe()
        {
            return (To != null ? To.Name : "без шаблону") + (W < 1f ? " (перехід " + Mathf.RoundToInt(W * 100) + "%)" : "")
                + (_hasPending ? " → " + (_pending != null ? _pending.Name : "без шаблону") : "");
        }
    }
}

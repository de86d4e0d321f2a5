/*
 * Holds a five-key animation of a bird turning round on a perch, saves it to a text file, and
 * provides an editor tab with a live offscreen preview. PerchTurn keeps the shared static state
 * (Keys, Seconds, Hold, Speed). Its Fix pins the end keys and keeps the key times increasing, and
 * its Sample blends a pose at any fraction of the hop with a Catmull-Rom curve. PerchTurnPanel
 * runs on every IMGUI event: it edits the keys, calls Fix after each pass, and steers
 * PerchTurnStage through that class's static flags. PerchTurnStage builds a hidden scene on a free
 * layer the first time it is asked, spawns a bird carrying a PerchLife, and renders it into a
 * RenderTexture. Again rebuilds the bird, Restart replays the turn, and Close tears the scene
 * down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The «Розворот» test tab. Set the hop-turn's SHAPE by hand: five key
    /// poses of the bird while it faces round — 1 — sits as before (yaw 180),
    /// 5 — faces the other way (yaw 0). A smooth curve runs between them, so
    /// the saved numbers are the animation itself.
    ///
    /// Until a file is loaded the built-in numbers are used.
    /// <see cref="Reset"/> puts them back.
    /// </summary>
    internal static class PerchTurn
    {
        /// <summary>
        /// Number of keys in a hop. Load rejects any file whose key count differs, and Fix, Sample
        /// and the panel all index up to this count.
        /// </summary>
        internal const int Count = 5;

        /// <summary>Length of the built-in hop in seconds.</summary>
        internal const float BuiltinSeconds = 0.85f;

        /// <summary>
        /// One pose of the hop. Sample also reuses a single shared Key as its output.
        /// </summary>
        internal sealed class Key
        {
            /// <summary>
            /// Fraction of the hop's duration, from 0 to 1, at which this pose is reached. After
            /// Fix, each key's T is at least 0.01 above the previous one.
            /// </summary>
            internal float T;
            /// <summary>Bearing away from the tree: 180 faces out, 0 faces in.</summary>
            internal float Yaw;
            /// <summary>cm above the seat (negative sinks).</summary>
            internal float Lift;
            /// <summary>Knee bend, % of the sit.</summary>
            internal float Crouch;
            /// <summary>Wing spread above the perch, degrees.</summary>
            internal float Wings;
            /// <summary>Leaning into the hop, degrees (forward +, back −).</summary>
            internal float Lean;
            /// <summary>Head pointing where it turns, degrees.</summary>
            internal float Head;

            /// <summary>
            /// Copies every field, so the copy can be edited or kept without touching the original.
            /// </summary>
            internal Key Clone()
            {
                return new Key {
                    T = T, Yaw = Yaw, Lift = Lift, Crouch = Crouch,
                    Wings = Wings, Lean = Lean, Head = Head };
            }
        }

        /// <summary>The built-in hop: crouch, step, lift, crouch again, settle.</summary>
        internal static Key[] Builtin()
        {
            // The times rise 0, 0.22, 0.48, 0.72, 1 while yaw falls from 180 to 0, which matches
            // what Fix pins. A fresh array is built on each call, so Reset never shares Key
            // objects with a set that was edited.
            return new[] {
                new Key { T = 0.00f, Yaw = 180, Lift = 0.0f, Crouch =  0, Wings =  0, Lean =   0, Head =  0 },
                new Key { T = 0.22f, Yaw = 172, Lift = 0.0f, Crouch = 60, Wings = 12, Lean =  10, Head = 55 },
                new Key { T = 0.48f, Yaw =  95, Lift = 4.5f, Crouch =  5, Wings = 55, Lean =  -6, Head = 35 },
                new Key { T = 0.72f, Yaw =  22, Lift = 0.8f, Crouch = 45, Wings = 20, Lean =   8, Head = 10 },
                new Key { T = 1.00f, Yaw =   0, Lift = 0.0f, Crouch =  0, Wings =  0, Lean =   0, Head =  0 },
            };
        }

        /// <summary>Seconds the whole hop takes.</summary>
        internal static float Seconds = BuiltinSeconds;
        /// <summary>Where the hop holds when it stops. −1 = let it run.</summary>
        internal static float Hold = -1f;
        /// <summary>Speed on top of <see cref="Seconds"/>; the panel's «Темп».</summary>
        internal static float Speed = 1f;

        /// <summary>
        /// Read by the panel, the stage and ToText. Load and Reset replace the whole array, while
        /// the panel edits its Key objects in place.
        /// </summary>
        internal static Key[] Keys = Builtin();

        /// <summary>The file the panel's numbers are saved to.</summary>
        internal static string FilePath
        {
            // Paths.ConfigPath is BepInEx's config folder, and the file sits in its own subfolder
            // under it.
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "perch_turn.txt"); }
        }

        /// <summary>
        /// Builds the text that Load reads back: a header line, a "seconds" line, then one "key"
        /// line per key. Each key line holds seven space-separated numbers in the order T, Yaw,
        /// Lift, Crouch, Wings, Lean, Head. The formats round the values, so Yaw 172.34 is written
        /// as "172.3" and T 0.2256 as "0.226".
        /// </summary>
        internal static string ToText()
        {
            StringBuilder s = new StringBuilder();
            // The header starts with '#' and begins with neither "seconds " nor "key ", so Load
            // skips it.
            s.Append("# RavenWatch — розворот ворона на жердині (вкладка «Розворот» тестового вікна). " +
                     "key: частка часу, поворот °, підйом см, присід %, крила °, нахил °, голова °\n");
            // The invariant culture always writes '.' as the decimal point, which Load's invariant
            // parsing expects.
            s.Append("seconds ").Append(Seconds.ToString("0.###", C)).Append('\n');
            foreach (Key key in Keys)
            {
                s.Append("key")
                    .Append(' ').Append(key.T.ToString("0.###", C))
                    .Append(' ').Append(key.Yaw.ToString("0.#", C))
                    .Append(' ').Append(key.Lift.ToString("0.##", C))
                    .Append(' ').Append(key.Crouch.ToString("0.#", C))
                    .Append(' ').Append(key.Wings.ToString("0.#", C))
                    .Append(' ').Append(key.Lean.ToString("0.#", C))
                    .Append(' ').Append(key.Head.ToString("0.#", C))
                    .Append('\n');
            }
            return s.ToString();
        }

        /// <summary>
        /// Logs and returns false instead of throwing; the panel turns the result into its status
        /// note.
        /// </summary>
        internal static bool Save()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists. UTF8Encoding(false)
                // writes no byte-order mark.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, ToText(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                // Logs only when the plugin instance exists, so a failure before it is set stays
                // silent.
                if (Plugin.Instance != null) { Plugin.Instance.Log("Perch turn save: " + ex.Message); }
                return false;
            }
        }

        /// <summary>
        /// Shared by ToText and Load, so numbers round-trip the same way on every system locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Replaces Keys and Seconds only when the file yields exactly Count key lines; otherwise
        /// the current values stay. A missing file returns at once, and any exception is logged and
        /// swallowed.
        /// </summary>
        internal static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) { return; }
                List<Key> keys = new List<Key>();
                // Starts from the current Seconds, so a file without a valid "seconds" line keeps
                // the current duration.
                float seconds = Seconds;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    // Lines are trimmed and matched case-sensitively. Substring(8) skips the
                    // "seconds " prefix. Values that fail to parse or are not positive are
                    // ignored, and a later valid line overrides an earlier one.
                    if (line.StartsWith("seconds "))
                    {
                        float v;
                        if (float.TryParse(line.Substring(8), NumberStyles.Float, C, out v) && v > 0f) { seconds = v; }
                        continue;
                    }
                    // Everything else, including the '#' header and blank lines, is skipped.
                    if (!line.StartsWith("key ")) { continue; }
                    string[] parts = line.Substring(4).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Lines with fewer than seven numbers are dropped; numbers after the seventh
                    // are ignored.
                    if (parts.Length < 7) { continue; }
                    float[] values = new float[7];
                    // A number that fails to parse becomes 0, because TryParse writes 0 on
                    // failure, and the key is still kept.
                    for (int i = 0; i < 7; i++) { float.TryParse(parts[i], NumberStyles.Float, C, out values[i]); }
                    keys.Add(new Key { T = values[0], Yaw = values[1], Lift = values[2], Crouch = values[3],
                                       Wings = values[4], Lean = values[5], Head = values[6] });
                }
                // With four or six key lines, for example, the whole file is ignored, including
                // its seconds value.
                if (keys.Count != Count) { return; }
                Keys = keys.ToArray();
                // Clamps to the same 0.1–5 s range the panel's −/+ buttons keep.
                Seconds = Mathf.Clamp(seconds, 0.1f, 5f);
                // Fix overwrites the end keys' time and yaw, whatever the file says.
                Fix();
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("Perch turn load: " + ex.Message); }
            }
        }

        /// <summary>Endpoints fixed, times increasing — the rest is free.</summary>
        internal static void Fix()
        {
            Keys[0].T = 0f;            Keys[0].Yaw = 180f;
            Keys[Count - 1].T = 1f;    Keys[Count - 1].Yaw = 0f;
            // Each middle key's T is clamped to at least 0.01 above the previous key, and to leave
            // 0.01 for each later key before 1. For i=1 the range is [0.01, 0.97]; for i=3 it is
            // [T2+0.01, 0.99]. The bounds never cross, because each earlier key's cap is 0.01
            // below the next key's cap. Working forward, a key placed behind its neighbour is
            // pushed later: with T1=0.6 and T2=0.5, T2 becomes 0.61.
            for (int i = 1; i < Count - 1; i++)
            {
                Keys[i].T = Mathf.Clamp(Keys[i].T,
                    Keys[i - 1].T + 0.01f,
                    Keys[Count - 1].T - 0.01f * (Count - 1 - i));
            }
        }

        /// <summary>
        /// Restores only the in-memory keys and duration. Hold and Speed are untouched, and the
        /// file is not rewritten until Save.
        /// </summary>
        internal static void Reset()
        {
            Keys = Builtin();
            Seconds = BuiltinSeconds;
        }

        /// <summary>
        /// Sample returns this one instance and overwrites it on every call; call Clone to keep a
        /// pose.
        /// </summary>
        private static readonly Key _sample = new Key();

        /// <summary>One moment of the hop, for the test stage and the panels.
        /// CatmullRom between the five keys, so it passes through them.</summary>
        internal static Key Sample(float u)
        {
            // Finds the segment that contains u, then blends every channel with the segment's two
            // keys and their outer neighbours. With the built-in keys and u=0.6, i stops at 2 (0.6
            // > 0.48 but not > 0.72). The span is 0.24 and t=0.5, and Yaw = Cr(172, 95, 22, 0,
            // 0.5) ≈ 55.1.
            Key[] k = Keys;
            u = Mathf.Clamp01(u);
            int i = 0;
            // The loop stops at i=Count−2, so b is at most the last key, and any u beyond the last
            // inner key falls into the final segment.
            while (i < Count - 2 && u > k[i + 1].T) { i++; }
            Key a = k[i];
            Key b = k[i + 1];
            // At either end the neighbour repeats the segment's own key; in the first segment,
            // before is k[0].
            Key before = k[Mathf.Max(0, i - 1)];
            Key after = k[Mathf.Min(Count - 1, i + 2)];
            // The minimum span avoids dividing by zero when two keys share a T, which can happen
            // before Fix runs.
            float span = Mathf.Max(0.0001f, b.T - a.T);
            float t = Mathf.Clamp01((u - a.T) / span);

            Key o = _sample;
            o.T = u;
            o.Yaw = Cr(before.Yaw, a.Yaw, b.Yaw, after.Yaw, t);
            o.Lift = Cr(before.Lift, a.Lift, b.Lift, after.Lift, t);
            // The curve can overshoot between keys. Crouch and Wings are floored at 0; the other
            // channels may overshoot freely.
            o.Crouch = Mathf.Max(0f, Cr(before.Crouch, a.Crouch, b.Crouch, after.Crouch, t));
            o.Wings = Mathf.Max(0f, Cr(before.Wings, a.Wings, b.Wings, after.Wings, t));
            o.Lean = Cr(before.Lean, a.Lean, b.Lean, after.Lean, t);
            o.Head = Cr(before.Head, a.Head, b.Head, after.Head, t);
            return o;
        }

        /// <summary>
        /// Uniform Catmull-Rom: t=0 gives p1 and t=1 gives p2, so the curve passes through every
        /// key, while p0 and p3 only shape the slopes.
        /// </summary>
        private static float Cr(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }
    }

    /// <summary>The «Розворот» tab of the test window: the five key poses of
    /// the hop, and the hop itself on a bird before your eyes.</summary>
    internal class PerchTurnPanel
    {
        /// <summary>Turning through the left shoulder.</summary>
        private bool _left;
        /// <summary>
        /// Index of the selected key; the tab opens on the second key.
        /// </summary>
        private int _key = 1;

        /// <summary>
        /// Row labels, indexed the same way as the field numbers 0–6 used by Get, Set and Steps.
        /// </summary>
        private static readonly string[] Names = new[] {
            "Коли (частка часу)", "Ще повернути (°)", "Підйом (см)", "Присід (%)",
            "Крила (°)", "Нахил тіла (°)", "Голова наперед (°)" };

        /// <summary>One ◀▶ press, per row.</summary>
        private static readonly float[] Steps = new[] { 0.05f, 5f, 0.5f, 5f, 5f, 2f, 5f };

        private Vector2 _scroll;
        private Vector2 _down;
        /// <summary>
        /// Status line shown under the scroll view, set by save, load, reset and the real-perch
        /// preview.
        /// </summary>
        private string _note = "";

        /// <summary>
        /// Lays out a 500 px column of controls on the left and the preview on the right; it is
        /// called for every IMGUI event.
        /// </summary>
        internal void Body(float height)
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(500));
            Controls(height);
            GUILayout.EndVertical();
            GUILayout.Space(8);
            GUILayout.BeginVertical();
            Picture();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Copies the shoulder choice to the stage each pass, but renders only on Repaint, so the
        /// camera draws once per frame rather than once per GUI event.
        /// </summary>
        private void Picture()
        {
            PerchTurnStage.Left = _left;
            if (Event.current.type == EventType.Repaint) { PerchTurnStage.Render(); }

            float size = 480f;
            // Reserves a 480 px square, the same size as the stage's RenderTexture.
            Rect r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            if (PerchTurnStage.Texture != null)
            {
                GUI.DrawTexture(r, PerchTurnStage.Texture, ScaleMode.ScaleToFit, false);
            }
            else
            {
                // When the stage could not be set up, its Problem text is shown in place of the
                // picture.
                GUI.Label(r, PerchTurnStage.Problem);
            }

            Event e = Event.current;
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) { _down = e.mousePosition; }
            // Dragging orbits the camera by 0.6° per pixel sideways and 0.4° per pixel vertically,
            // with pitch held between −60° and 85°. Use() consumes the event so other controls do
            // not react to it.
            if (e.type == EventType.MouseDrag && r.Contains(e.mousePosition))
            {
                PerchTurnStage.Yaw += e.delta.x * 0.6f;
                PerchTurnStage.Pitch = Mathf.Clamp(PerchTurnStage.Pitch + e.delta.y * 0.4f, -60f, 85f);
                e.Use();
            }
            if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
            {
                // Each wheel step changes zoom by 0.05 per unit of delta, within 0.4–4. The stage
                // sets camera distance to 1.5/Zoom, so a zoom of 2 puts the camera 0.75 units
                // away.
                PerchTurnStage.Zoom = Mathf.Clamp(PerchTurnStage.Zoom - e.delta.y * 0.05f, 0.4f, 4f);
                e.Use();
            }

            GUILayout.Label("<color=#9A9A9A>Тягни — крутити, коліщатко — ближче. Ворон розвертається " +
                            "по колу з паузою; темп, плече й «Тримати» — ліворуч.</color>");

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Спереду")) { PerchTurnStage.Yaw = 180f; PerchTurnStage.Pitch = 8f; }
            if (GUILayout.Button("Збоку")) { PerchTurnStage.Yaw = 90f; PerchTurnStage.Pitch = 8f; }
            if (GUILayout.Button("Згори")) { PerchTurnStage.Pitch = 80f; }
            // Switches which bird model is shown; Again discards the current bird so the next
            // Render builds the other one.
            if (GUILayout.Button(PerchTurnStage.MuninShown ? "Мунін" : "Хугін"))
            {
                PerchTurnStage.MuninShown = !PerchTurnStage.MuninShown;
                PerchTurnStage.Again();
            }
            GUILayout.EndHorizontal();

            // Which perch row's paw poses the stage bird uses while it turns.
            GUILayout.BeginHorizontal();
            // A PoseFrom of −1 and an out-of-range index show the same no-pose label, and Bird
            // treats both as no pose.
            string poseLabel = PerchTurnStage.PoseFrom < 0 ? "без пози (як у грі)"
                : (PerchTurnStage.PoseFrom >= Perches.Defs.Count ? "без пози (як у грі)" : Perches.Defs[PerchTurnStage.PoseFrom].Name);
            if (GUILayout.Button("Поза лап: " + poseLabel))
            {
                // Cycles −1, 0, 1, … up to the last row, then back to −1; Again forces a rebuild
                // with the new paw pose.
                PerchTurnStage.PoseFrom++;
                if (PerchTurnStage.PoseFrom >= Perches.Defs.Count) { PerchTurnStage.PoseFrom = -1; }
                PerchTurnStage.Again();
            }
            GUILayout.EndHorizontal();
        }

        private void Controls(float height)
        {
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(height));

            GUILayout.Label("Розворот ворона на жердині: 5 ключових поз. 1 — як сидить зараз " +
                            "(спиною до тебе, 180°), 5 — лицем до тебе (0°). 2–4 між ними: підбери сам. " +
                            "Між ключами — плавна крива.");
            GUILayout.Label("Праворуч — картинка. ▶ — розворот по колу; клік по ключу або зміна числа — " +
                            "пауза на цій позі (як на «Змаху крил»). На паузі повзунок проводить між позами.");
            GUILayout.Space(4);

            // When paused with no hold point, the stage holds on the selected key's time so it has
            // a moment to show.
            if (!PerchTurnStage.Playing && PerchTurn.Hold < 0f) { PerchTurn.Hold = PerchTurn.Keys[_key].T; }
            GUILayout.BeginHorizontal();
            bool playing = GUILayout.Toggle(PerchTurnStage.Playing,
                PerchTurnStage.Playing ? " ⏸ Пауза" : " ▶ Програти", "Button", GUILayout.Width(120));
            // Starting play clears Hold to −1 and replays from the start; pausing holds on the
            // selected key's time.
            if (playing != PerchTurnStage.Playing)
            {
                PerchTurnStage.Playing = playing;
                PerchTurn.Hold = playing ? -1f : PerchTurn.Keys[_key].T;
                if (playing) { PerchTurnStage.Restart(); }
            }
            // Flipping the shoulder restarts the turn so the new side shows at once.
            if (GUILayout.Button(_left ? "Через ліве плече" : "Через праве плече", GUILayout.Width(150)))
            {
                _left = !_left;
                PerchTurnStage.Left = _left;
                PerchTurnStage.Restart();
            }
            GUILayout.Label("Темп", GUILayout.Width(40));
            PerchTurn.Speed = GUILayout.HorizontalSlider(PerchTurn.Speed, 0.1f, 1.5f, GUILayout.Width(110));
            GUILayout.Label("×" + PerchTurn.Speed.ToString("0.0"), GUILayout.Width(40));
            GUILayout.EndHorizontal();

            // The position slider appears only while paused. Hold is written only when the slider
            // moved by more than 0.0001, so float noise from the slider does not rewrite it.
            if (!PerchTurnStage.Playing)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Позиція", GUILayout.Width(60));
                float u = GUILayout.HorizontalSlider(PerchTurn.Hold, 0f, 1f, GUILayout.Width(330));
                if (Mathf.Abs(u - PerchTurn.Hold) > 0.0001f) { PerchTurn.Hold = u; }
                GUILayout.Label(Mathf.RoundToInt(PerchTurn.Hold * 100f) + "%");
                GUILayout.EndHorizontal();
            }

            if (GUILayout.Button("Програти ще й на справжній жердині поруч"))
            {
                // PerchLife.Preview returns the message shown as the status note.
                _note = PerchLife.Preview(_left);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Тривалість (с)", GUILayout.Width(150));
            // Steps the duration by 0.05 s within the same 0.1–5 s range that Load clamps to.
            if (GUILayout.Button("−", GUILayout.Width(30))) { PerchTurn.Seconds = Mathf.Max(0.1f, PerchTurn.Seconds - 0.05f); }
            GUILayout.Label(PerchTurn.Seconds.ToString("0.00"), GUILayout.Width(50));
            if (GUILayout.Button("+", GUILayout.Width(30))) { PerchTurn.Seconds = Mathf.Min(5f, PerchTurn.Seconds + 0.05f); }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Ключ", GUILayout.Width(50));
            for (int i = 0; i < PerchTurn.Count; i++)
            {
                // A key button shows as selected only while paused. Clicking a different key, or
                // any key during play, pauses and holds at that key's time; clicking the already
                // selected key while paused changes nothing.
                if (GUILayout.Toggle(i == _key && !PerchTurnStage.Playing, (i + 1).ToString(), "Button", GUILayout.Width(44)))
                {
                    if (i != _key || PerchTurnStage.Playing) { _key = i; PerchTurnStage.Playing = false; PerchTurn.Hold = PerchTurn.Keys[i].T; }
                }
            }
            GUILayout.EndHorizontal();

            PerchTurn.Key k = PerchTurn.Keys[_key];
            // The first and last keys show their time and yaw read-only, since Fix would overwrite
            // any edit to them.
            bool fixedPose = _key == 0 || _key == PerchTurn.Count - 1;
            for (int f = 0; f < Names.Length; f++)
            {
                if (fixedPose && f <= 1)
                {
                    GUILayout.Label(Names[f] + ": " + (f == 0 ? k.T.ToString("0.##") : k.Yaw.ToString("0"))
                        + "  <color=#9A9A9A>(для першого й останнього ключа не змінюється)</color>");
                    continue;
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(Names[f], GUILayout.Width(150));
                float v = Get(k, f);
                // The double buttons move four steps at once; on the yaw row one step is 5°, so −−
                // subtracts 20°.
                if (GUILayout.Button("−−", GUILayout.Width(34))) { v -= Steps[f] * 4f; }
                if (GUILayout.Button("−", GUILayout.Width(30))) { v -= Steps[f]; }
                GUILayout.Label(v.ToString(f == 0 ? "0.00" : "0.#"), GUILayout.Width(50));
                if (GUILayout.Button("+", GUILayout.Width(30))) { v += Steps[f]; }
                if (GUILayout.Button("++", GUILayout.Width(34))) { v += Steps[f] * 4f; }
                // Compared before Set clamps the value, so pressing a button at a limit still
                // counts as a move and pauses, even though the stored value stays the same.
                bool moved = Mathf.Abs(v - Get(k, f)) > 0.0001f;
                Set(k, f, v);
                // An edit pauses playback and holds at the edited key's time, so the changed pose
                // is the one on screen.
                if (moved) { PerchTurnStage.Playing = false; PerchTurn.Hold = k.T; }
                GUILayout.EndHorizontal();
            }
            // Runs every pass so the panel never leaves keys out of order. Setting key 2's T to
            // 0.5 while key 3 sits at 0.48, for example, pushes key 3 to 0.51.
            PerchTurn.Fix();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти", GUILayout.Width(110)))
            {
                _note = PerchTurn.Save() ? "Збережено: " + PerchTurn.FilePath : "Не вдалося зберегти.";
            }
            if (GUILayout.Button("Відкрити збережене", GUILayout.Width(160)))
            {
                // The note is set whatever Load did; it does not report whether any values were
                // replaced.
                PerchTurn.Load();
                _note = "Прочитано з файлу.";
            }
            if (GUILayout.Button("Скинути до вбудованого", GUILayout.Width(180)))
            {
                // Restores the built-in hop in memory only; the saved file keeps its numbers until
                // the next save.
                PerchTurn.Reset();
                _note = "Вбудований розворот (ще не збережено).";
            }
            GUILayout.EndHorizontal();

            GUILayout.EndScrollView();
            // Drawn after the scroll view ends, so it stays visible however far the controls are
            // scrolled.
            if (_note.Length > 0) { GUILayout.Label(_note); }
        }

        /// <summary>
        /// Maps a row number to a key field: 0 T, 1 Yaw, 2 Lift, 3 Crouch, 4 Wings, 5 Lean, any
        /// other number Head.
        /// </summary>
        private static float Get(PerchTurn.Key k, int f)
        {
            switch (f)
            {
                case 0: return k.T;
                case 1: return k.Yaw;
                case 2: return k.Lift;
                case 3: return k.Crouch;
                case 4: return k.Wings;
                case 5: return k.Lean;
                default: return k.Head;
            }
        }

        /// <summary>
        /// Clamps each field to its editing range before storing it; Fix then adjusts T further
        /// against the neighbouring keys.
        /// </summary>
        private static void Set(PerchTurn.Key k, int f, float v)
        {
            switch (f)
            {
                case 0: k.T = Mathf.Clamp01(v); break;
                case 1: k.Yaw = Mathf.Clamp(v, -90f, 270f); break;
                case 2: k.Lift = Mathf.Clamp(v, -5f, 30f); break;
                case 3: k.Crouch = Mathf.Clamp(v, 0f, 100f); break;
                case 4: k.Wings = Mathf.Clamp(v, 0f, 120f); break;
                case 5: k.Lean = Mathf.Clamp(v, -45f, 45f); break;
                default: k.Head = Mathf.Clamp(v, -120f, 120f); break;
            }
        }

        private static GUIStyle _bold;

        /// <summary>
        /// Created on first access from the skin's button style, because GUI.skin is only readable
        /// during OnGUI.
        /// </summary>
        private static GUIStyle Bold
        {
            get
            {
                if (_bold == null)
                {
                    _bold = new GUIStyle(GUI.skin.button);
                    _bold.fontStyle = FontStyle.Bold;
                    _bold.normal.textColor = new Color(1.0f, 0.83f, 0.30f);
                }
                return _bold;
            }
        }
    }

    /// <summary>The test stage for the hop-turn: one bird on a perch, its
    /// pose built straight from the five keys, over and over.</summary>
    internal static class PerchTurnStage
    {
        /// <summary>
        /// Side of the square RenderTexture in pixels.
        /// </summary>
        private const int Size = 480;

        internal static bool Left;
        internal static bool MuninShown;
        internal static bool Playing;
        /// <summary>
        /// Starting orbit angles and zoom for the preview camera; the panel's drag, wheel and view
        /// buttons change them.
        /// </summary>
        internal static float Yaw = 140f;
        internal static float Pitch = 12f;
        internal static float Zoom = 1f;
        /// <summary>Which perch row's poses hold the feet. −1 = none (the
        /// bird's own paws).</summary>
        internal static int PoseFrom = -1;

        /// <summary>
        /// Message shown by the panel when the stage could not be built or no bird could be
        /// spawned.
        /// </summary>
        internal static string Problem = "";
        internal static RenderTexture Texture { get { return _rt; } }

        /// <summary>
        /// Builds the scene once and returns true on later calls. It needs a free layer from
        /// RavenFx, and the camera and lamps cull to that layer alone, so the preview sees only the
        /// stage and the stage lamps light only the stage. Any leftover texture is released first.
        /// </summary>
        private static bool Open()
        {
            if (_stage != null) { return true; }
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); _rt = null; }
            _layer = RavenFx.FreeLayer();
            if (_layer < 0) { Problem = "Немає вільного шару для картинки."; return false; }

            _stage = new GameObject("RavenWatch_TurnStage");
            // Placed high above the origin, away from the playable world.
            _stage.transform.position = new Vector3(0f, 9500f, 0f);

            GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the post takes no part in physics.
            UnityEngine.Object.DestroyImmediate(post.GetComponent<Collider>());
            post.transform.SetParent(_stage.transform, false);
            post.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // Unity's cylinder is 2 units tall and 1 unit across. Turned 90° about z it lies flat,
            // and this scale makes it 0.9 units long and 0.035 units thick.
            post.transform.localScale = new Vector3(0.035f, 0.45f, 0.035f);
            post.GetComponent<MeshRenderer>().sharedMaterial = WsCatalog.Mark;
            MaterialPropertyBlock pb = new MaterialPropertyBlock();
            pb.SetColor("_Color", new Color(0.36f, 0.26f, 0.18f, 1f));
            // The colour goes through a property block, so the shared material itself is left
            // unchanged.
            post.GetComponent<MeshRenderer>().SetPropertyBlock(pb);
            post.layer = _layer;

            _seat = new GameObject("Seat");
            _seat.transform.SetParent(_stage.transform, false);
            _seat.transform.localPosition = new Vector3(0f, 0.035f, 0f);

            GameObject co = new GameObject("Cam");
            _cam = co.AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.cullingMask = 1 << _layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.17f, 0.19f, 0.22f, 1f);
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.01f;
            _cam.farClipPlane = 50f;
            // The camera stays disabled and draws only when Render calls it explicitly.
            _cam.enabled = false;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            _key = Lamp(1.15f, Quaternion.Euler(45f, 150f, 0f));
            _fill = Lamp(0.55f, Quaternion.Euler(25f, -40f, 0f));

            // Has a 24-bit depth buffer and 2× antialiasing; Close and the next Open release it.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.antiAliasing = 2;
            _rt.Create();
            _cam.targetTexture = _rt;

            Problem = "";
            return true;
        }

        /// <summary>
        /// Creates a disabled directional light on the stage that casts no shadow and lights only
        /// the stage layer.
        /// </summary>
        private static Light Lamp(float power, Quaternion turn)
        {
            GameObject go = new GameObject("Lamp");
            Light light = go.AddComponent<Light>();
            light.transform.SetParent(_stage.transform, false);
            light.type = LightType.Directional;
            light.intensity = power;
            light.cullingMask = 1 << _layer;
            light.shadows = LightShadows.None;
            light.transform.rotation = turn;
            light.enabled = false;
            return light;
        }

        /// <summary>The panel's controls changed: start the hop again from the
        /// beginning, through the other shoulder or at the new speed.</summary>
        internal static void Restart()
        {
            // Zeroing _again cancels any pending pause at the end of a turn.
            if (_life != null) { _life.StartPreview(Left); }
            _again = 0f;
        }

        /// <summary>The panel tells the stage the bird needs rebuilding — its
        /// model or its paw pose changed.</summary>
        internal static void Again()
        {
            // DestroyImmediate removes the bird at once rather than at the end of the frame, so
            // the next Bird call starts clean.
            if (_bird != null) { UnityEngine.Object.DestroyImmediate(_bird); }
            _bird = null;
            _life = null;
        }

        /// <summary>
        /// Spawns the bird once and keeps it until Again or Close. The paw pose comes from the
        /// selected perch row only when PoseFrom is in range.
        /// </summary>
        private static void Bird()
        {
            if (_bird != null) { return; }
            // The paws' pose data, when a row is picked.
            float[] pose = null, landPose = null;
            if (PoseFrom >= 0 && PoseFrom < Perches.Defs.Count)
            {
                pose = Perches.Defs[PoseFrom].Pose;
                landPose = Perches.Defs[PoseFrom].Stand;
            }

            // Scaled with the level-7 size, matching the Level given to PerchLife below.
            _bird = Perches.Sitter(_seat.transform, MuninShown, Shoulder.Scale * Shoulder.SizeFor(7), _layer, pose, landPose);
            if (_bird == null)
            {
                // A null result leaves _bird null, so every Render retries until a bird can be
                // made.
                Problem = "Ворона ще нема: увійди у світ.";
                return;
            }
            _life = _bird.AddComponent<PerchLife>();
            _life.Munin = MuninShown;
            _life.Level = 7;
            _life.Stage = true;
            PerchPose stand = _bird.GetComponent<PerchPose>();
            // Links the paw pose and the life component to each other only when the pose component
            // exists.
            if (stand != null) { stand.Life = _life; _life.Pose = stand; }
            _again = 0f;
        }

        /// <summary>
        /// Builds the scene and bird on demand, decides when the turn runs, then draws one frame.
        /// While paused, a new preview starts whenever the bird is not turning. While playing, the
        /// end of a turn sets _again to now + 0.8 s, and the first pass at or after that time
        /// starts the next turn and clears _again. For example, a turn ending at 10 s repeats at
        /// 10.8 s.
        /// </summary>
        internal static void Render()
        {
            if (!Open()) { return; }
            Bird();
            if (_life != null)
            {
                if (!Playing)
                {
                    if (!_life.Turning) { _life.StartPreview(Left); }
                }
                else if (!_life.Turning && Time.time >= _again)
                {
                    // At the end: a short pause, then from the start again.
                    if (_again <= 0f)
                    {
                        _again = Time.time + 0.8f;
                    }
                    else
                    {
                        _life.StartPreview(Left);
                        _again = 0f;
                    }
                }
            }

            Quaternion view = Quaternion.Euler(Pitch, Yaw, 0f);
            Vector3 at = _stage.transform.position + Vector3.up * 0.18f;
            // The camera sits 1.5/Zoom units back along its view direction from a point 0.18 above
            // the stage origin, so positive pitch raises it and makes it look down.
            _cam.transform.position = at - view * Vector3.forward * (1.5f / Zoom);
            _cam.transform.rotation = view;
            _key.enabled = true;
            _fill.enabled = true;
            // The lamps stay off outside this call even if rendering throws.
            try { _cam.Render(); }
            finally { _key.enabled = false; _fill.enabled = false; }
        }

        /// <summary>
        /// Destroying the stage root also removes its children: post, seat, bird, camera and lamps.
        /// The texture is not a child, so it is released separately. _layer keeps its value, and
        /// the next Open fetches a fresh one.
        /// </summary>
        internal static void Close()
        {
            if (_stage != null) { UnityEngine.Object.Destroy(_stage); }
            _stage = null;
            _seat = null;
            _bird = null;
            _life = null;
            _cam = null;
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); _rt = null; }
        }

        private static GameObject _stage;
        private static GameObject _seat;
        private static GameObject _bird;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static Light _key;
        private static Light _fill;
        private static PerchLife _life;
        /// <summary>
        /// −1 until Open gets a free layer.
        /// </summary>
        private static int _layer = -1;
        /// <summary>
        /// 0 means no pause is pending; otherwise it is the Time.time at which the next turn
        /// starts.
        /// </summary>
        private static float _again;
    }
}

/*
 * Runs a draggable IMGUI window for editing and previewing a keyframed wing stroke. The window
 * lives on one object that survives scene loads and is created on the first Toggle. Update tracks
 * the mouse, switches the scene's EventSystem off while the pointer is over the window, and
 * advances the playback phase. LateUpdate poses the WingStage preview from that phase or from the
 * selected key, while OnGUI and Draw read and write WingKeys, WingMods and WingStage directly.
 * Closing disables the component, restores the EventSystem and closes WingStage, and it happens on
 * its own when no local player exists.
 */
namespace WeldaVex
{
    internal class WingPanel : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Fixed window ID, so IMGUI treats the window as the same one on every frame.
        /// </summary>
        const int WindowId = 1464421959;

        /// <summary>
        /// The single panel instance; once created it is only enabled or disabled, never replaced.
        /// </summary>
        static WingPanel _inst;

        UnityEngine.GUIStyle _win;
        UnityEngine.Texture2D _bg;
        /// <summary>
        /// EventSystem this panel switched off while the pointer was over it; it is kept so UiBack
        /// can switch that same object back on, and it is null when nothing is held.
        /// </summary>
        UnityEngine.EventSystems.EventSystem _uiOff;
        /// <summary>
        /// Window position and size in GUI coordinates, with the origin at the top left; Update
        /// hit-tests the mouse against it and OnGUI clamps it to the screen.
        /// </summary>
        UnityEngine.Rect _rect = new UnityEngine.Rect(20f, 40f, 900f, 640f);

        internal static bool IsOpen => _inst != null && _inst.enabled;

        /// <summary>
        /// True only while the panel is open and the mouse is given to it; LateUpdate uses this to
        /// free the cursor.
        /// </summary>
        internal static bool Wants => IsOpen && MouseHere;

        /// <summary>
        /// Closes the panel when it is open; otherwise it creates the instance on first use,
        /// enables it and hands the mouse to the panel.
        /// </summary>
        internal static void Toggle()
        {
            if (IsOpen)
            {
                Close();
                return;
            }

            if (_inst == null)
            {
                UnityEngine.GameObject go = new UnityEngine.GameObject("RavenWatch_WingPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<WingPanel>();
            }
            _inst.enabled = true;
            MouseHere = true;
        }

        /// <summary>
        /// Works with no instance too, in which case only WingStage.Close runs.
        /// </summary>
        static void Close()
        {
            if (_inst != null)
            {
                _inst.enabled = false;
                _inst.UiBack();
            }
            WingStage.Close();
        }

        /// <summary>
        /// Re-enables the EventSystem taken by Update and forgets it, so a second call does
        /// nothing.
        /// </summary>
        void UiBack()
        {
            if (_uiOff != null)
            {
                _uiOff.enabled = true;
                _uiOff = null;
            }
        }

        void Update()
        {
            if (Player.m_localPlayer == null)
            {
                Close();
                return;
            }

            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.F8))
            {
                MouseHere = !MouseHere;
            }

            // Input.mousePosition counts y from the bottom of the screen, while the GUI Rect
            // counts from the top, so y is flipped: at height 1080, a mouse at y 1000 becomes 80.
            UnityEngine.Vector2 mouseUi = new UnityEngine.Vector2(
                UnityEngine.Input.mousePosition.x,
                UnityEngine.Screen.height - UnityEngine.Input.mousePosition.y);

            bool overPanel = MouseHere && _rect.Contains(mouseUi);

            UnityEngine.EventSystems.EventSystem ev = UnityEngine.EventSystems.EventSystem.current;
            // Turning off the EventSystem while over the window keeps uGUI from also taking those
            // clicks. Only an enabled one is taken, and it is remembered so the same object is
            // restored later.
            if (overPanel && ev != null && ev.enabled)
            {
                ev.enabled = false;
                _uiOff = ev;
            }
            else if (!overPanel)
            {
                // Leaving the window, or handing the mouse to the game, gives the EventSystem
                // back; over the window with it already off, nothing changes.
                UiBack();
            }

            if (_play)
            {
                // Phase counts in loops: one unit is one full flight when _whole is set, otherwise
                // one pass of the chosen stroke. With LoopLength 4 s, a stroke share of 0.25 and
                // speed 0.5, a stroke lasts 1 s and the phase grows 0.5 per second. Unscaled time
                // keeps playback running at time scale 0, and the 0.05 s floor keeps the divisor
                // above zero.
                _phase += UnityEngine.Time.unscaledDeltaTime * _speed
                    / UnityEngine.Mathf.Max(0.05f, ShoulderLife.LoopLength * (_whole ? 1f : WingKeys.StrokeShare(_stroke)));
            }
        }

        /// <summary>
        /// Runs after Update in the same frame, so the pose uses the phase advanced this frame.
        /// </summary>
        void LateUpdate()
        {
            if (WingStage.Show(false))
            {
                WingStage.Still = !_play;
                if (_play && _whole)
                {
                    WingStage.PoseLoop(_phase);
                }
                else
                {
                    // The key position is fractional: while playing, the phase's fractional part
                    // is spread over all keys, so phase 2.35 with 10 keys gives 3.5, halfway
                    // between key buttons 4 and 5; when paused it is the selected key index.
                    WingStage.PoseKey(_stroke, _play ? (_phase - UnityEngine.Mathf.Floor(_phase)) * WingKeys.Keys : _key);
                }
            }

            if (!Wants)
            {
                return;
            }

            // Reapplied every frame after Update, so the cursor stays unlocked and visible while
            // the panel owns the mouse, overriding a lock set earlier in the frame.
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }

        void OnGUI()
        {
            // The style is built inside OnGUI, where GUI.skin is available, and it is rebuilt if
            // either piece reads as null, as a destroyed texture does in Unity.
            if (_win == null || _bg == null)
            {
                _bg = Plugin.Solid(new UnityEngine.Color(0.08f, 0.07f, 0.06f, 0.95f));
                _win = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.window);
                _win.normal.background = _bg;
                _win.onNormal.background = _bg;
                _win.focused.background = _bg;
                _win.onFocused.background = _bg;
                _win.normal.textColor = new UnityEngine.Color(0.95f, 0.82f, 0.55f);
                _win.onNormal.textColor = _win.normal.textColor;
                _win.fontSize = 15;
                _win.padding = new UnityEngine.RectOffset(12, 12, 28, 12);
            }

            // Resets the tint so colours left by earlier GUI code in this frame do not recolour
            // the window.
            UnityEngine.GUI.color = UnityEngine.Color.white;
            UnityEngine.GUI.backgroundColor = UnityEngine.Color.white;

            // The size shrinks to fit small screens, keeping 20 px of width and 40 px of height
            // free. x keeps the whole window on screen, while y only keeps the top 60 px visible
            // so the title bar stays reachable; on a 1280×720 screen the height is 640 and y may
            // go up to 660.
            _rect.width = UnityEngine.Mathf.Min(900f, UnityEngine.Screen.width - 20f);
            _rect.height = UnityEngine.Mathf.Min(640f, UnityEngine.Screen.height - 40f);
            _rect.x = UnityEngine.Mathf.Clamp(_rect.x, 0f, UnityEngine.Mathf.Max(0f, UnityEngine.Screen.width - _rect.width));
            _rect.y = UnityEngine.Mathf.Clamp(_rect.y, 0f, UnityEngine.Mathf.Max(0f, UnityEngine.Screen.height - 60f));

            // GUILayout.Window returns the rect after any drag, so storing it keeps the moved
            // position; the Width and Height options pin the layout to the clamped size.
            _rect = UnityEngine.GUILayout.Window(WindowId, _rect, Draw, "Змах крил — 10 кадрів",
                _win,
                UnityEngine.GUILayout.Width(_rect.width),
                UnityEngine.GUILayout.Height(_rect.height));
        }

        /// <summary>
        /// Window body, which IMGUI calls once per GUI event, both layout and repaint; every edit
        /// goes straight into the shared static WingKeys, WingMods and WingStage values.
        /// </summary>
        void Draw(int id)
        {
            UnityEngine.GUILayout.Label(MouseHere
                ? "Мишка: ПАНЕЛЬ. F8 — віддати мишку грі."
                : "Мишка: ГРА. F8 — повернути мишку на панель.");

            UnityEngine.GUILayout.BeginHorizontal();

            // Left: the picture and playback. Right: the sliders.
            UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.Width(430f));

            UnityEngine.Rect box = UnityEngine.GUILayoutUtility.GetRect(420f, 420f,
                UnityEngine.GUILayout.Width(420f), UnityEngine.GUILayout.Height(420f));

            if (WingStage.Texture != null)
            {
                UnityEngine.GUI.DrawTexture(box, WingStage.Texture,
                    UnityEngine.ScaleMode.ScaleToFit, false);
            }
            else
            {
                UnityEngine.GUI.Label(box, WingStage.Problem);
            }

            // Drag on the picture to spin the raven, the wheel to zoom.
            UnityEngine.Event ev = UnityEngine.Event.current;
            // A drag turns the model by 0.6° of yaw and 0.4° of pitch per pixel, with pitch held
            // within ±80°; Use marks the event as consumed so later controls in this window ignore
            // it.
            if (ev.type == UnityEngine.EventType.MouseDrag && box.Contains(ev.mousePosition))
            {
                WingStage.Yaw += ev.delta.x * 0.6f;
                WingStage.Pitch = UnityEngine.Mathf.Clamp(WingStage.Pitch + ev.delta.y * 0.4f, -80f, 80f);
                ev.Use();
            }
            if (ev.type == UnityEngine.EventType.ScrollWheel && box.Contains(ev.mousePosition))
            {
                // A positive wheel delta lowers Zoom by 0.05 per unit, kept between 0.5 and 4, so
                // a delta of 3 changes it by 0.15.
                WingStage.Zoom = UnityEngine.Mathf.Clamp(WingStage.Zoom - ev.delta.y * 0.05f, 0.5f, 4f);
                ev.Use();
            }

            UnityEngine.GUILayout.BeginHorizontal();
            if (UnityEngine.GUILayout.Button("Спереду"))
            {
                WingStage.Yaw = 0f;
                WingStage.Pitch = 5f;
            }
            if (UnityEngine.GUILayout.Button("Збоку"))
            {
                WingStage.Yaw = 90f;
                WingStage.Pitch = 5f;
            }
            if (UnityEngine.GUILayout.Button("Ззаду"))
            {
                WingStage.Yaw = 180f;
                WingStage.Pitch = 5f;
            }
            // This preset changes only pitch, so it looks down from the current yaw.
            if (UnityEngine.GUILayout.Button("Згори"))
            {
                WingStage.Pitch = 80f;
            }
            UnityEngine.GUILayout.EndHorizontal();
            UnityEngine.GUILayout.Label("Тягни картинку — крутити, коліщатко — ближче/далі.");

            UnityEngine.GUILayout.BeginHorizontal();
            // Two toggles drawn as buttons, each lit only while its own mode plays, so a click
            // shows up as a return value that differs from that state.
            bool loopPlay = UnityEngine.GUILayout.Toggle(_play && !_whole,
                (_play && !_whole ? " ⏸ Пауза" : " ▶ Один змах"), "Button");
            bool wholePlay = UnityEngine.GUILayout.Toggle(_play && _whole,
                (_play && _whole ? " ⏸ Пауза" : " ▶ Увесь політ (" + ShoulderLife.StrokeCount + " змахів)"), "Button");

            // Only one change is applied per event, and either branch restarts the phase at 0.
            // Clicking the stroke button during whole-flight play switches modes, and clicking a
            // lit button pauses.
            if (loopPlay != (_play && !_whole))
            {
                _play = loopPlay;
                _whole = false;
                _phase = 0f;
            }
            else if (wholePlay != (_play && _whole))
            {
                _play = wholePlay;
                _whole = wholePlay;
                _phase = 0f;
            }
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Темп", UnityEngine.GUILayout.Width(40f));
            _speed = UnityEngine.GUILayout.HorizontalSlider(_speed, 0.1f, 1.5f, UnityEngine.GUILayout.Width(200f));
            UnityEngine.GUILayout.Label("×" + _speed.ToString("0.0"), UnityEngine.GUILayout.Width(40f));
            if (_play && _whole)
            {
                // StrokeAt maps the running phase to a zero-based stroke index, shown here as
                // one-based.
                UnityEngine.GUILayout.Label("змах " + (WingKeys.StrokeAt(_phase) + 1) + " з " + ShoulderLife.StrokeCount);
            }
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.BeginHorizontal();
            int strokes = ShoulderLife.StrokeCount;
            UnityEngine.GUILayout.Label("Показувати на змаху:", UnityEngine.GUILayout.Width(150f));
            if (UnityEngine.GUILayout.Button("‹", UnityEngine.GUILayout.Width(28f)))
            {
                // Adding strokes before the modulo keeps the index non-negative: with 5 strokes,
                // stepping back from 0 gives (0+5-1)%5 = 4.
                _stroke = (_stroke + strokes - 1) % strokes;
            }
            // The shown number is clamped into range, and the time is this stroke's share of the
            // loop length in seconds.
            UnityEngine.GUILayout.Label((UnityEngine.Mathf.Clamp(_stroke, 0, strokes - 1) + 1)
                + " з " + strokes + " (" + (WingKeys.StrokeShare(_stroke) * ShoulderLife.LoopLength).ToString("0.00") + " с)",
                UnityEngine.GUILayout.Width(110f));
            if (UnityEngine.GUILayout.Button("›", UnityEngine.GUILayout.Width(28f)))
            {
                _stroke = (_stroke + 1) % strokes;
            }
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.EndVertical();

            UnityEngine.GUILayout.BeginVertical();

            WingKeys.Active = UnityEngine.GUILayout.Toggle(WingKeys.Active,
                WingKeys.Active ? " У польоті: ГРА + МОЇ ПРАВКИ (натисни — вимкнути)"
                    : " У польоті: тільки змах гри (натисни — увімкнути правки)", "Button");

            UnityEngine.GUILayout.BeginHorizontal();
            if (UnityEngine.GUILayout.Button("Зберегти"))
            {
                WingKeys.Save();
                // Each note stays on screen until another button replaces it.
                _note = WingKeys.Active ? "Збережено. Відправ ворона з плеча й подивись."
                    : "Збережено (правки кадрів у польоті вимкнені).";
            }
            if (UnityEngine.GUILayout.Button("До основи"))
            {
                WingKeys.ToBase();
                _note = "Повернуто основний змах ворона (не збережено, доки не натиснеш «Зберегти»).";
            }
            if (UnityEngine.GUILayout.Button("Змах гри (усе 0)"))
            {
                WingKeys.Reset();
                _note = "Усі правки 0: змах як у гри (не збережено).";
            }
            if (UnityEngine.GUILayout.Button("Закрити"))
            {
                Close();
            }
            UnityEngine.GUILayout.EndHorizontal();
            UnityEngine.GUILayout.Label(_note.Length > 0
                ? _note
                : "Основа = змах, який ти підібрав. 0 скрізь = змах самої гри.");

            UnityEngine.GUILayout.Label("Кадр:");

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Опускання (з верху донизу):");
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.BeginHorizontal();
            // Key buttons split into two rows at Half: keys before it form the downstroke row and
            // the rest form the upstroke row, with key 0 and key Half tagged as top and bottom.
            for (int i = 0; i < WingKeys.Keys; i++)
            {
                if (i == WingKeys.Half)
                {
                    UnityEngine.GUILayout.EndHorizontal();
                    UnityEngine.GUILayout.Label("Підйом (з низу догори):");
                    UnityEngine.GUILayout.BeginHorizontal();
                }

                string label = i == 0 ? "1 верх" : (i == WingKeys.Half ? (i + 1) + " низ" : (i + 1).ToString());

                // Only the selected key is lit, and only while paused. Clicking another key, or
                // the lit one during playback, selects it and stops playback; clicking the lit key
                // while paused returns false and changes nothing.
                if (UnityEngine.GUILayout.Toggle(_key == i && !_play, label, "Button"))
                {
                    if (_key != i || _play)
                    {
                        _key = i;
                        _play = false;
                    }
                }
            }
            UnityEngine.GUILayout.EndHorizontal();

            _scroll = UnityEngine.GUILayout.BeginScrollView(_scroll);

            // Each bone index p takes its heading from this array and gets three rows, one per
            // axis of its Vector3.
            string[] parts = { "Плече", "Лікоть", "Кисть" };
            for (int p = 0; p < WingKeys.Bones; p++)
            {
                UnityEngine.GUILayout.Label(parts[p] + ":");

                UnityEngine.Vector3 v = WingKeys.Pose[_key, p];

                v.x = Row("вперед-назад", v.x);
                v.y = Row("вгору-вниз", v.y);
                v.z = Row("поворот уздовж", v.z);

                // Any slider or button change pauses playback, so the preview shows the key being
                // edited.
                if (WingKeys.Pose[_key, p] != v)
                {
                    _play = false;
                }
                WingKeys.Pose[_key, p] = v;
            }

            UnityEngine.GUILayout.BeginHorizontal();
            if (UnityEngine.GUILayout.Button("Копія з попереднього"))
            {
                // Wraps around, so key 0 copies from the last key.
                int prev = (_key + WingKeys.Keys - 1) % WingKeys.Keys;

                for (int p = 0; p < WingKeys.Bones; p++)
                {
                    WingKeys.Pose[_key, p] = WingKeys.Pose[prev, p];
                }
            }
            if (UnityEngine.GUILayout.Button("Скинути кадр"))
            {
                for (int p = 0; p < WingKeys.Bones; p++)
                {
                    WingKeys.Pose[_key, p] = UnityEngine.Vector3.zero;
                }
            }
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.Space(8f);
            WingMods.On = UnityEngine.GUILayout.Toggle(WingMods.On,
                WingMods.On ? " Адаптивний змах: УВІМКНЕНО (натисни — вимкнути)" : " Адаптивний змах: вимкнено (натисни — увімкнути)", "Button");

            UnityEngine.GUILayout.Label("Кожен змах трохи інший — за тим, що робить ворон. Сила: 0 = вимкнено, 1 = звичайно, 2 = удвічі.");

            // Each strength comes back rounded to tenths, between 0 and 2.
            WingMods.Depth = Strength("Глибина (підйом / ковзання)", WingMods.Depth);
            WingMods.Turn = Strength("Віраж (внутрішнє крило менше)", WingMods.Turn);
            WingMods.Variety = Strength("Різнобій змахів", WingMods.Variety);
            WingMods.Nature = Strength("Характер (Хугін / Мунін)", WingMods.Nature);

            UnityEngine.GUILayout.Label("Показати на картинці, як змах виглядає:");
            // Preview holds the index of the chosen name in PreviewNames, laid out three per row.
            WingStage.Preview = UnityEngine.GUILayout.SelectionGrid(WingStage.Preview, WingStage.PreviewNames, 3);

            UnityEngine.GUILayout.EndScrollView();
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.EndHorizontal();

            // Only a 26 px strip at the top, above the 28 px top padding, drags the window; the
            // 10000 px width covers any window width.
            UnityEngine.GUI.DragWindow(new UnityEngine.Rect(0f, 0f, 10000f, 26f));
        }

        /// <summary>
        /// Playback tempo multiplier, from 0.1 to 1.5 through the slider.
        /// </summary>
        float _speed = 0.5f;
        /// <summary>
        /// Playback position in loops since the last start; it grows without wrapping, and in
        /// single-stroke play only its fractional part picks the key.
        /// </summary>
        float _phase;
        bool _play;
        /// <summary>
        /// Set when playback runs over the whole flight rather than one stroke.
        /// </summary>
        bool _whole;
        /// <summary>
        /// Key being edited, and shown when paused.
        /// </summary>
        int _key;
        /// <summary>
        /// Stroke whose timing sets single-stroke playback speed and whose pose the preview shows
        /// outside whole-flight play.
        /// </summary>
        int _stroke;
        string _note = "";
        UnityEngine.Vector2 _scroll;

        /// <summary>
        /// Slider from 0 to 2 snapped to tenths: 1.234 becomes round(12.34)/10 = 1.2.
        /// </summary>
        static float Strength(string name, float v)
        {
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label(name, UnityEngine.GUILayout.Width(210f));
            v = UnityEngine.GUILayout.HorizontalSlider(v, 0f, 2f, UnityEngine.GUILayout.Width(150f));
            v = UnityEngine.Mathf.Round(v * 10f) / 10f;
            UnityEngine.GUILayout.Label("×" + v.ToString("0.0"), UnityEngine.GUILayout.Width(40f));
            UnityEngine.GUILayout.EndHorizontal();

            return v;
        }

        /// <summary>
        /// Angle editor in whole degrees: the buttons step by 1 or 5 around the slider, then the
        /// result is rounded and clamped to ±90, so 88 plus 5 gives 90.
        /// </summary>
        static float Row(string name, float v)
        {
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label(name, UnityEngine.GUILayout.Width(120f));
            if (UnityEngine.GUILayout.Button("−5", UnityEngine.GUILayout.Width(30f))) { v -= 5f; }
            if (UnityEngine.GUILayout.Button("−", UnityEngine.GUILayout.Width(24f))) { v -= 1f; }
            v = UnityEngine.GUILayout.HorizontalSlider(v, -90f, 90f, UnityEngine.GUILayout.Width(130f));
            if (UnityEngine.GUILayout.Button("+", UnityEngine.GUILayout.Width(24f))) { v += 1f; }
            if (UnityEngine.GUILayout.Button("+5", UnityEngine.GUILayout.Width(30f))) { v += 5f; }
            v = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Round(v), -90f, 90f);
            UnityEngine.GUILayout.Label(v.ToString("0") + "°", UnityEngine.GUILayout.Width(40f));
            UnityEngine.GUILayout.EndHorizontal();

            return v;
        }

        /// <summary>
        /// Whether the mouse belongs to the panel rather than the game; F8 flips it, and opening
        /// the panel sets it.
        /// </summary>
        internal static bool MouseHere = true;
    }
}

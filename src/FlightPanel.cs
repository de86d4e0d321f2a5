/*
 * Draws the flight workshop as one immediate-mode GUI pass and must run while Unity is handling an
 * IMGUI event, since it reads Event.current. The left column picks Хугін or Мунін and shows the
 * FlightStage preview. The right column holds the flight recorder, live status and test-flight
 * buttons. Its sliders write straight into shared static tuning on RavenFlight, RavenMotor,
 * FlightBody and ShoulderPin. Sliders routed through Changed set _dirty, which makes Body raise
 * RavenMotor.Version once after all the sliders are drawn. The bottom row resets or saves that
 * tuning and reports the outcome through _note.
 */
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The flight workshop: test flights, the shape and balance of the two builds shared
    /// by every raven, and the save.
    /// </summary>
    internal sealed class FlightPanel
    {
        /// <summary>
        /// Scroll offset of the right column, kept between frames so the list does not jump back to
        /// the top.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Status line shown under the columns; it keeps its text until the next action replaces
        /// it.
        /// </summary>
        private string _note = "";
        /// <summary>
        /// Which raven every button, slider and preview works on: false for Хугін, true for Мунін.
        /// </summary>
        private bool _munin;
        /// <summary>
        /// Text typed for the recorder note; it is cleared only after a note is written
        /// successfully.
        /// </summary>
        private string _bbNote = "";
        /// <summary>
        /// Set only by Changed and cleared at the end of Body, where it raises RavenMotor.Version.
        /// </summary>
        private bool _dirty;            // a slider moved — fly it now

        /// <summary>
        /// Draws the whole tab once; h is the height of the right-hand scroll view in pixels.
        /// </summary>
        internal void Body(float h)
        {
            // Can be null when no local player exists; the helpers below check it before use.
            var me = Player.m_localPlayer;

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(380f));
            GUILayout.BeginHorizontal();
            // The two toggles act as a radio pair: clicking the raven that is already selected
            // returns true again, so the choice stays the same.
            if (GUILayout.Toggle(!_munin, " Хугін", "Button")) _munin = false;
            if (GUILayout.Toggle(_munin, " Мунін", "Button")) _munin = true;
            GUILayout.EndHorizontal();
            Picture();
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(h));

            // The recorder sits above everything else in the scroll view, so replay controls come
            // first.
            Box(me);
            GUILayout.Label("<b>Зараз у повітрі</b>");
            // Live status is drawn for both ravens whichever one is selected.
            Live(me, false);
            Live(me, true);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Тест у грі</b> (обраний ворон з твого плеча):");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Слідом"))
                _note = Outing.Start(me, _munin, Outing.Follow) ? "Летить слідом." : Cannot();
            if (GUILayout.Button("Коло"))
                _note = Outing.Start(me, _munin, UnityEngine.Random.value < 0.5f ? Outing.CircleRight : Outing.CircleLeft) ? "Кружляє." : Cannot();
            if (GUILayout.Button("Широке коло"))
                _note = Outing.Start(me, _munin, UnityEngine.Random.value < 0.5f ? Outing.WideRight : Outing.WideLeft) ? "Кружляє широко." : Cannot();
            if (GUILayout.Button("Розвідка"))
                _note = Outing.Start(me, _munin, Outing.Scout) ? "Полетів уперед." : Cannot();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Flies both ravens at once, so the selected raven is ignored; the failure text asks
            // for both on the shoulders and not under a roof.
            if (GUILayout.Button("Обидва кружляють"))
                _note = Outing.StartBoth(me) ? "Обидва кружляють у різні боки."
                                             : "Потрібні обидва на плечах, не під дахом.";
            if (GUILayout.Button("Перехопити → додому")) Takeover(me);
            if (GUILayout.Button("Повернути"))
            {
                Outing.Recall(me);
                _note = "Повертаються.";
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The perch tests return their own status text, which replaces the note.
            if (GUILayout.Button("На жердину")) _note = WeldaVex.Perches.TestSit(me, _munin);
            if (GUILayout.Button("З жердини")) _note = WeldaVex.Perches.TestBack(me, _munin);
            GUILayout.EndHorizontal();
            GUILayout.Label("«Перехопити» — як удар під час прогулянки: ворона в повітрі забирає інший політ і веде додому. " +
                "Має летіти далі на своїй швидкості, без ривка й нового зльоту.");

            GUILayout.Space(6f);
            // The style is the base shared by every raven of this kind; editing its fields changes
            // all of them at once.
            var style = RavenFlight.For(_munin);
            GUILayout.Label($"<b>Як літає {(_munin ? "Мунін" : "Хугін")}</b> " +
                $"(основа для всіх {(_munin ? "Мунінів" : "Хугінів")}):");
            // Each Row result passes through Changed, so a real move also marks the panel dirty;
            // the returned value is the new one.
            style.Cruise = Changed(Row($"Крейсерська, м/с", style.Cruise, 3f, 20f, 0.5f), style.Cruise);
            style.Top    = Changed(Row($"Найбільша, м/с", style.Top, 5f, 30f, 0.5f), style.Top);
            style.Accel  = Changed(Row($"Розгін, м/с²", style.Accel, 4f, 40f, 0.5f), style.Accel);
            style.Turn   = Changed(Row($"Поворот, °/с", style.Turn, 60f, 400f, 5f), style.Turn);
            style.Bank   = Changed(Row($"Крен у віражі, °", style.Bank, 10f, 80f, 1f), style.Bank);
            style.Glide  = Changed(Row("Планерує (частка)", style.Glide, 0f, 1f, 0.05f), style.Glide);
            style.Beat   = Changed(Row("Темп змахів ×", style.Beat, 0.3f, 2f, 0.05f), style.Beat);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Кожен ворон свій</b>:");
            // The slider works in percent while Spread is stored as a fraction: 0.12 shows as 12,
            // and moving to 15 stores 0.15.
            RavenMotor.Spread = Changed(Row("Розкид характеру, %",
                RavenMotor.Spread * 100f, 0f, 30f, 1f) / 100f, RavenMotor.Spread);
            RavenMotor.NervesWeight = Changed(Row("Вплив довіри",
                RavenMotor.NervesWeight, 0f, 1f, 0.05f), RavenMotor.NervesWeight);
            // The model and motor are looked up only for the raven on the shoulder, so this
            // readout disappears while it is away.
            var raven = me != null ? Shoulder.ModelOf(me, _munin) : null;
            var mind = raven != null ? RavenMotor.Of(raven, _munin, me) : null;
            if (mind != null)
            {
                // StyleNow is this raven's own values, which can differ from the shared sliders
                // above by the spread and trust settings.
                var it = mind.StyleNow;
                GUILayout.Label(
                    $"Твій {(_munin ? "Мунін" : "Хугін")} зараз: {it.Cruise:0.0} / {it.Top:0.0} м/с, розгін {it.Accel:0}, " +
                    $"поворот {it.Turn:0}°/с, крен {it.Bank:0}°, планерує {it.Glide:0.00}, змахи ×{it.Beat:0.00}");
            }

            GUILayout.Space(6f);
            GUILayout.Label("<b>Плавність</b>:");
            // These rows and those below them do not go through Changed, so moving them leaves
            // _dirty unset.
            RavenMotor.BlendSeconds = Row("Перехід до нової цілі, с", RavenMotor.BlendSeconds, 0f, 2f, 0.05f);
            FlightBody.LaunchSeconds = Row("М'який зліт, с", FlightBody.LaunchSeconds, 0.2f, 3f, 0.1f);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Приліт</b> (після входу у світ): з'являється ззаду, мить ванільного прильоту, " +
                "далі мотор — пірнання, плавне гальмування, зависання над плечем, ванільна посадка.");
            ShoulderPin.FlyInUp    = Row("Звідки: вгору, м", ShoulderPin.FlyInUp, 1f, 12f, 0.5f);
            ShoulderPin.FlyInBack  = Row("Звідки: назад, м", ShoulderPin.FlyInBack, -4f, 12f, 0.5f);
            ShoulderPin.FlyInSide  = Row("Звідки: вбік, м", ShoulderPin.FlyInSide, 0f, 10f, 0.5f);
            ShoulderPin.FlyInSpeed = Row("Швидкість до плеча, м/с", ShoulderPin.FlyInSpeed, 3f, 15f, 0.5f);
            ShoulderPin.ArriveWake = Row("Ванільний початок, с", ShoulderPin.ArriveWake, 0.1f, 1f, 0.05f);
            ShoulderPin.FlyInSeconds = Row("Темп ванільної дуги, с", ShoulderPin.FlyInSeconds, 0.6f, 3f, 0.1f);
            GUILayout.Label("Як гальмує над плечем і як сідає — у вкладці «Посадка» " +
                "(захід, зависання, кліп посадки).");
            if (GUILayout.Button($"▶ Прилетіти знову ({(_munin ? "Мунін" : "Хугін")})"))
                _note = Shoulder.Respawn(me, _munin) ? "Прилітає, як при вході у світ." : "Не вийшло (не на плечі).";

            GUILayout.Space(6f);
            GUILayout.Label($"<b>Перешкоди</b> (земля, вода, стіни, дерева; не ближче {RavenMotor.OwnerQuiet:0} м до тебе " +
                $"і не на посадці):");
            RavenMotor.AvoidOn = GUILayout.Toggle(RavenMotor.AvoidOn, RavenMotor.AvoidOn ? " Обходить ✓" : " Обходить", "Button");
            RavenMotor.LookAhead = Row("Дивиться наперед, с", RavenMotor.LookAhead, 0.2f, 2f, 0.05f);
            RavenMotor.PushStrength = Row("Відхиляється до, м", RavenMotor.PushStrength, 0.5f, 10f, 0.25f);
            RavenMotor.GroundClear = Row($"Над землею й водою, м", RavenMotor.GroundClear, 0.5f, 5f, 0.1f);

            // Checked after every Changed slider has been drawn, so several moves in one frame
            // raise Version only once.
            if (_dirty)
            {
                _dirty = false;
                RavenMotor.Version++;
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // The note is drawn outside the scroll view, so it stays visible wherever the list is
            // scrolled.
            if (_note.Length > 0)
            {
                GUILayout.Label(_note);
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Скинути все"))
            {
                // Resetting changes the live values only; the note says that nothing has been
                // saved yet.
                RavenMotor.ToBuilt();
                _note = "Повернуто вбудоване (ще не збережено).";
            }
            if (GUILayout.Button("Зберегти"))
            {
                // Any exception from saving is shown in the note instead of escaping the GUI pass.
                try { RavenMotor.Save(); _note = "Збережено в flight.txt (і в лог)."; }
                catch (System.Exception e) { _note = $"Не вдалося зберегти: {e.Message}"; }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The raven's flying as a picture beside its controls, so a wrong number is seen
        /// instead of guessed: pick a route and a view, drag to turn, wheel to zoom.
        /// </summary>
        private void Picture()
        {
            GUILayout.Label($"<b>Перегляд</b> — {(_munin ? "твій Мунін" : "твій Хугін")} летить тим самим мотором і крилами, що в грі:");
            GUILayout.BeginHorizontal();
            // Route values are taken as indices into RouteNames, so position i in the names
            // matches the enum value i.
            for (int i = 0; i < FlightStage.RouteNames.Length; i++)
                if (GUILayout.Toggle(FlightStage.Path == (FlightStage.Route)i, FlightStage.RouteNames[i], "Button"))
                    FlightStage.Path = (FlightStage.Route)i;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            for (int i = 0; i < FlightStage.ViewNames.Length; i++)
                if (GUILayout.Toggle(FlightStage.Camera_ == (FlightStage.View)i, FlightStage.ViewNames[i], "Button"))
                {
                    // Yaw is reset only when the view actually changes: view 0 faces 0°, the
                    // others 90°. Clicking the current view leaves the dragged angle alone.
                    if (FlightStage.Camera_ != (FlightStage.View)i)
                        FlightStage.Yaw = i == 0 ? 0f : 90f;
                    FlightStage.Camera_ = (FlightStage.View)i;
                }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // A fixed 360×360 area, centred by the flexible spaces on both sides; the mouse
            // handling below also hit-tests against this rect.
            var r = GUILayoutUtility.GetRect(360f, 360f, GUILayout.Width(360f), GUILayout.Height(360f));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // Show is asked to render every frame; on failure its Problem text is shown, or an
            // ellipsis when that is empty.
            if (FlightStage.Show(_munin) && FlightStage.Texture != null)
                GUI.DrawTexture(r, FlightStage.Texture, ScaleMode.ScaleToFit, false);
            else
                GUI.Label(r, FlightStage.Problem.Length > 0 ? FlightStage.Problem : "…");

            var ev = Event.current;
            // Horizontal drag turns 0.6° per pixel and vertical drag 0.4°, with pitch held in
            // −80°..85°. Use consumes the event so no other control also acts on it.
            if (ev.type == EventType.MouseDrag && r.Contains(ev.mousePosition))
            {
                FlightStage.Yaw += ev.delta.x * 0.6f;
                FlightStage.Pitch = Mathf.Clamp(FlightStage.Pitch + ev.delta.y * 0.4f, -80f, 85f);
                ev.Use();
            }
            if (ev.type == EventType.ScrollWheel && r.Contains(ev.mousePosition))
            {
                // Wheel down moves away: at Zoom 1 with delta 3, zoom becomes 0.85, held within
                // 0.3..5.
                FlightStage.Zoom = Mathf.Clamp(FlightStage.Zoom - ev.delta.y * 0.05f, 0.3f, 5f);
                ev.Use();
            }
            FlightStage.SpeedRow();
            GUILayout.Label(FlightStage.Status());
            FlightStage.RouteSize = Row("Розмір маршруту, м", FlightStage.RouteSize, 3f, 20f, 0.5f);
            GUILayout.Label("Тягни мишкою — повернути вид, колесо — ближче/далі. Змінюй повзунки нижче й дивись одразу.");
            GUILayout.Space(6f);
        }

        /// <summary>
        /// The flight recorder beside the shaping panel: save the last stretch, reel through
        /// it frame by frame on the picture, and write a note of what is wrong into the file
        /// it came from.
        /// </summary>
        private void Box(Player me)
        {
            GUILayout.Label($"<b>Чорна скринька</b> — {BlackBox.Key} у грі (або кнопка) зберігає останні " +
                $"{BlackBox.Seconds:0} с польоту обох воронів: файл для аналізу й відтворення тут.");
            // Read before the button so the label has a record to show, then read again after Save
            // so the new record appears in the same frame.
            var show = BlackBox.Last;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button($"Зберегти останні {BlackBox.Seconds:0} с"))
            {
                _note = BlackBox.Save(me);
                show = BlackBox.Last;
            }
            GUILayout.Label(show != null ? $"Запис {show.When}{(show.File.Length > 0 ? " · " + Path.GetFileName(show.File) : "")}"
                                         : "Ще нічого не записано.");
            GUILayout.EndHorizontal();
            // Track 0 is Хугін's and track 1 is Мунін's.
            var tk = show != null ? show.Tracks[_munin ? 1 : 0] : null;
            if (tk == null)
            {
                // With no track for this raven, any running replay is dropped so the preview
                // returns to live flight.
                if (FlightStage.Replay != null) { FlightStage.Replay = null; }
                GUILayout.Space(6f); return;
            }
            var replaying = FlightStage.Replay != null;
            var on = GUILayout.Toggle(replaying, replaying ? " ⏹ Відтворення на картинці (натисни — назад до польоту)"
                    : $" ▶ Відтворити на картинці ({(_munin ? "Мунін" : "Хугін")}, {tk.Length:0.0} с)", "Button");
            // Starting or stopping rewinds to 0 and sets play. Starting from the Wide view
            // switches to Orbit.
            if (on != replaying)
            {
                FlightStage.Replay = on ? tk : null;
                FlightStage.ReplayT = 0f; FlightStage.ReplayPlay = true;
                if (on && FlightStage.Camera_ == FlightStage.View.Wide) { FlightStage.Camera_ = FlightStage.View.Orbit; }
            }
            // Switching raven during a replay moves the replay onto the newly selected raven's
            // track.
            if (FlightStage.Replay != null && !ReferenceEquals(FlightStage.Replay, tk)) { FlightStage.Replay = tk; }
            if (FlightStage.Replay == null) { GUILayout.Space(6f); return; }
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{FlightStage.ReplayT:0.00} с", GUILayout.Width(52f));
            var sk = GUILayout.HorizontalSlider(FlightStage.ReplayT, 0f, tk.Length);
            // Dragging the scrubber pauses playback so the chosen moment stays put.
            if (Mathf.Abs(sk - FlightStage.ReplayT) > 0.0001f) { FlightStage.ReplayT = sk; FlightStage.ReplayPlay = false; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            var shownIx = tk.IndexAt(FlightStage.ReplayT);
            // Times are measured from the first frame: stepping back from frame 5 sets ReplayT to
            // frame 4's T minus frame 0's T.
            if (GUILayout.Button("◀ кадр")) { FlightStage.ReplayPlay = false; if (shownIx > 0) { FlightStage.ReplayT = tk.Frames[shownIx - 1].T - tk.Frames[0].T; } }
            if (GUILayout.Button(FlightStage.ReplayPlay ? "⏸ Пауза" : "▶ Грати")) { FlightStage.ReplayPlay = !FlightStage.ReplayPlay; }
            // Stepping forward does the same with the next frame, plus 0.0001 s.
            if (GUILayout.Button("кадр ▶")) { FlightStage.ReplayPlay = false; if (shownIx >= 0 && shownIx + 1 < tk.Frames.Count) { FlightStage.ReplayT = tk.Frames[shownIx + 1].T - tk.Frames[0].T + 0.0001f; } }
            // The two toggles split ReplaySpeed at 0.5: below it shows as ×0.25, otherwise ×1. A
            // click sets the exact value.
            if (GUILayout.Toggle(FlightStage.ReplaySpeed < 0.5f, "×0.25", "Button")) { FlightStage.ReplaySpeed = 0.25f; }
            if (GUILayout.Toggle(FlightStage.ReplaySpeed >= 0.5f, "×1", "Button")) { FlightStage.ReplaySpeed = 1f; }
            GUILayout.EndHorizontal();
            var at = FlightStage.ReplayFrame;
            if (at != null)
            {
                // Position is converted from metres to whole centimetres: 0.237 m shows as 24. The
                // axes read right, up, forward from the shoulder.
                GUILayout.Label($"Кадр {shownIx + 1} з {tk.Frames.Count}: {at.Phase} · від плеча " +
                    $"{Mathf.RoundToInt(at.Pos.x * 100f)}/{Mathf.RoundToInt(at.Pos.y * 100f)}/{Mathf.RoundToInt(at.Pos.z * 100f)} см (вправо/вгору/вперед) · " +
                    $"{at.Speed:0.0} м/с · змахи ×{at.Flap:0.00} · гальмо {at.Flare:0.00}");
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Що не так:", GUILayout.Width(80f));
            _bbNote = GUILayout.TextField(_bbNote ?? "");
            if (GUILayout.Button("Дописати", GUILayout.Width(80f)))
            {
                // The note is prefixed with the replay time and the raven, as in "1.25 с (Мунін):
                // ", so it can be matched to the frame.
                var when = FlightStage.ReplayT.ToString("0.00") + " с (" + (_munin ? "Мунін" : "Хугін") + "): ";
                _note = BlackBox.Note(when + _bbNote) ? "Дописано в файл запису." : "Нема файлу запису.";
                // Success is judged by the note's opening word, so the typed text is kept whenever
                // writing fails.
                if (_note.StartsWith("Дописано")) { _bbNote = ""; }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Знайди кривий момент повзунком і кадрами, напиши, що не так, і «Дописати» — я прочитаю файл разом з цією приміткою.");
            GUILayout.Space(6f);
        }

        /// <summary>
        /// Passes the new value through unchanged; the 0.00001 tolerance keeps float noise from a
        /// still slider from marking the panel dirty.
        /// </summary>
        private float Changed(float now, float was)
        {
            if (Mathf.Abs(now - was) > 0.00001f) _dirty = true;
            return now;
        }

        private static string Cannot() => "Не вийшло (не на плечі або під дахом).";

        /// <summary>
        /// Prints one status line for one raven, whether it is on the shoulder or in flight.
        /// </summary>
        private void Live(Player me, bool munin)
        {
            var name = munin ? "Мунін" : "Хугін";
            var go = me != null ? Shoulder.ModelOf(me, munin) : null;
            // A raven away on a strike is not found on the shoulder, so its strike flyer is tried
            // next.
            if (go == null) go = me != null ? StrikeFlight.FlyerOf(me, munin) : null;   // or the one mid-strike
            if (go == null) { GUILayout.Label($"{name}: не на плечі"); return; }
            var mind = RavenMotor.Of(go, munin, me);
            var act = AnimDirector.Of(go).ToString();
            // Without an airborne motor only the animation state is shown.
            if (mind == null || !mind.Airborne)
            {
                GUILayout.Label($"{name}: {act}, не в повітрі");
                return;
            }
            var b = mind.Body;
            // Distance is from the raven's position to the motor's aim point. The avoidance part
            // appears only above 0.05 m, so tiny nudges stay hidden.
            GUILayout.Label(
                $"{name}: {act} · «{mind.Plan}» · {b.Speed:0.0} м/с · до цілі {Vector3.Distance(go.transform.position, mind.Aim):0.0} м" +
                (b.Final ? " · фінальний захід" : "") + (mind.Avoiding > 0.05f ? $" · обходить {mind.Avoiding:0.0} м" : ""));
        }

        /// <summary>
        /// Hands an airborne raven from its current plan to the strike flight home, from the point
        /// where it is now.
        /// </summary>
        private void Takeover(Player me)
        {
            if (me == null) return;
            var go = Shoulder.ModelOf(me, _munin);
            var mind = go != null ? RavenMotor.Of(go, _munin, me) : null;
            // Only a raven already in the air can be taken over; otherwise the note says how to
            // launch it.
            if (mind == null || !mind.Airborne)
            {
                _note = "Спершу підніми його в повітря (Слідом / Коло / Розвідка).";
                return;
            }
            // The speed is read before the handover and again after it, so the note shows both and
            // a sudden jump is visible.
            var was = mind.Body.Speed;
            _note = StrikeFlight.TestHome(me, _munin, go.transform.position)
                ? $"Перехоплено на {was:0.0} м/с — далі {mind.Body.Speed:0.0} м/с, летить додому."
                : "Не вийшло (вже в ударі чи куполі).";
        }

        /// <summary>
        /// One labelled tuning row with minus, slider and plus controls; it returns the possibly
        /// changed value and never writes it anywhere itself.
        /// </summary>
        internal static float Row(string name, float v, float min, float max, float step)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(170f));
            // The buttons move by one step and clamp, so pressing minus at the minimum leaves the
            // value there.
            if (GUILayout.Button("−", GUILayout.Width(26f))) v = Mathf.Clamp(v - step, min, max);
            var s = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(120f));
            // A slider move snaps to the step grid: with step 0.5, dragging to 5.37 gives
            // Round(10.74) = 11, so 5.5. The tiny threshold skips snapping when the slider hands
            // back the value unchanged.
            if (Mathf.Abs(s - v) > 0.000001f) v = Mathf.Clamp(Mathf.Round(s / step) * step, min, max);
            if (GUILayout.Button("+", GUILayout.Width(26f))) v = Mathf.Clamp(v + step, min, max);
            // Fractional steps show two decimals and whole steps show none.
            GUILayout.Label(step < 1f ? v.ToString("0.00") : v.ToString("0"), GUILayout.Width(44f));
            GUILayout.EndHorizontal();
            return v;
        }
    }
}

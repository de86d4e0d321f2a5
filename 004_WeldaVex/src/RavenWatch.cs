/*
 * Edits and previews the raven's wing stroke, and shows a feather-burst and feet-trail effect for
 * players. WingPanel draws an IMGUI editor. Its Update advances a play phase, LateUpdate poses
 * WingStage from that phase or from the selected frame, and Body edits the shared WingKeys and
 * WingMods tables in place. WingsFx broadcasts a one-shot burst under a named RPC. Every half
 * second it polls a per-player network flag and creates or fades one trail object per player. Each
 * trail's WingsStreams keeps two feather emitters at the player's feet until Stop lets them fade
 * and destroys the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Splatform;

namespace WeldaVex
{
    /// <summary>
    /// Editor for the raven's wing stroke: a turnable preview on the left, and on the right the
    /// frames of one stroke with the angles of each joint and of the body.
    /// </summary>
    internal class WingPanel : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Disabling the component stops Unity from calling Update and LateUpdate, so the phase
        /// stops advancing and the stage is no longer posed before it is closed.
        /// </summary>
        internal void Closed()
        {
            enabled = false;
            WingStage.Close();
        }

        /// <summary>
        /// Index 0..9 into the first dimension of WingKeys.Pose and WingKeys.BodyPose; every edit
        /// on the right-hand side writes into this frame.
        /// </summary>
        private int _key;                  // выбранный кадр
        /// <summary>
        /// Stepped by the ‹ and › buttons, which wrap it modulo ShoulderLife.StrokeCount.
        /// </summary>
        private int _stroke;               // какой змах показывает картинка в режиме паузы
        private bool _play;                // идёт анимация (передаётся в стейдж)
        private bool _whole;               // анимируется весь полёт, а не один змах
        private float _speed = 0.5f;
        /// <summary>
        /// Reset to 0 whenever a play button changes mode. In one-stroke mode only its fractional
        /// part is used, as a position through the ten frames.
        /// </summary>
        private float _phase;              // во всём полёте: позиция по кольцу змахов
        private Vector2 _scroll;
        private string _note = "";

        private void Update()
        {
            // The phase grows by speed divided by the playback duration each second. For example,
            // with LoopLength 2 s, a stroke share of 0.25 and speed 0.5, the duration is 0.5 s and
            // the phase grows by 1 per second, so one stroke takes 1 s. The 0.05 floor keeps a
            // zero length from dividing by zero. Unscaled time keeps the preview moving while game
            // time is paused or slowed.
            if (_play)
                _phase += Time.unscaledDeltaTime * _speed
                          / Mathf.Max(0.05f, ShoulderLife.LoopLength * (_whole ? 1f : WingKeys.StrokeShare(_stroke)));
        }

        private void LateUpdate()
        {
            // When the stage reports it cannot show, nothing is posed this frame.
            if (!WingStage.Show(false)) return;
            WingStage.Still = !_play;
            // In one-stroke playback the fraction is scaled to a frame position. For example,
            // _phase 2.35 gives 0.35 × 10 = 3.5. When paused, the integer _key is passed instead.
            if (_play && _whole) WingStage.PoseLoop(_phase);              // весь полёт по кольцу: своя позиция
            else WingStage.PoseKey(_stroke, _play ? (_phase - Mathf.Floor(_phase)) * 10f : _key); // один змах
        }

        internal void Body()
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(430f));

            // --- modell mit zaghafter Maus-Drehung ---
            Rect box = GUILayoutUtility.GetRect(420f, 420f, GUILayout.Width(420f), GUILayout.Height(420f));
            if (WingStage.Texture != null)
            {
                GUI.DrawTexture(box, WingStage.Texture, ScaleMode.ScaleToFit, false);
            }
            else GUI.Label(box, WingStage.Problem);
            // Dragging turns the view by 0.6° of yaw and 0.4° of pitch per pixel, with pitch held
            // within ±80°. Use() consumes the event so no other control reacts to the same drag.
            Event ev = Event.current;
            if (ev.type == EventType.MouseDrag && box.Contains(ev.mousePosition))
            {
                WingStage.Yaw += ev.delta.x * 0.6f;
                WingStage.Pitch = Mathf.Clamp(WingStage.Pitch + ev.delta.y * 0.4f, -80f, 80f);
                ev.Use();
            }
            if (ev.type == EventType.ScrollWheel && box.Contains(ev.mousePosition))
            {
                // A scroll delta.y of 3 lowers zoom by 0.15. Zoom stays within 0.5 to 4.
                WingStage.Zoom = Mathf.Clamp(WingStage.Zoom - ev.delta.y * 0.05f, 0.5f, 4f);
                ev.Use();
            }
            // wichtige Blickrichtungen per Knopf — Ziehen allein ist zu fummelig
            GUILayout.BeginHorizontal();
            // The side presets reset pitch to 5°. The top view only sets pitch to the 80° limit
            // and keeps the current yaw.
            if (GUILayout.Button("Спереду")) { WingStage.Yaw = 0f; WingStage.Pitch = 5f; }
            if (GUILayout.Button("Збоку")) { WingStage.Yaw = 90f; WingStage.Pitch = 5f; }
            if (GUILayout.Button("Ззаду")) { WingStage.Yaw = 180f; WingStage.Pitch = 5f; }   // Raben-Blick von hinten
            if (GUILayout.Button("Згори")) { WingStage.Pitch = 80f; }
            GUILayout.EndHorizontal();
            GUILayout.Label("Тягни картинку — крутити, коліщатко — ближче/далі.");

            // один змах або весь політ
            GUILayout.BeginHorizontal();
            // Both toggles are drawn from the current state, so a click shows up as a returned
            // value that differs from that state; the comparisons below find which one was
            // clicked.
            bool one = GUILayout.Toggle(_play && !_whole, _play && !_whole ? " ⏸ Пауза" : " ▶ Один змах", "Button");
            bool all = GUILayout.Toggle(_play && _whole, _play && _whole
                ? " ⏸ Пауза" : " ▶ Увесь політ (" + ShoulderLife.StrokeCount + " змахів)", "Button");
            if (one != (_play && !_whole))
            {
                _play = one; _whole = false; _phase = 0f;                 // показать один змах
            }
            else if (all != (_play && _whole))
            {
                // Setting _whole together with _play means pausing the whole flight also clears
                // _whole, so LateUpdate goes back to single-stroke posing.
                _play = all; _whole = all; _phase = 0f;                   // den ganzen Flug zeigen
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Темп", GUILayout.Width(40f));
            _speed = GUILayout.HorizontalSlider(_speed, 0.1f, 1.5f, GUILayout.Width(200f));
            GUILayout.Label("×" + _speed.ToString("0.0"), GUILayout.Width(40f));
            // StrokeAt is zero-based, so 1 is added for display.
            if (_play && _whole)
                GUILayout.Label("змах " + (WingKeys.StrokeAt(_phase) + 1) + " з " + ShoulderLife.StrokeCount);
            GUILayout.EndHorizontal();
            // welcher Schlag dazu gehört und wie viele es überhaupt gibt
            GUILayout.BeginHorizontal();
            int nStr = ShoulderLife.StrokeCount;
            GUILayout.Label("Показувати на змаху:", GUILayout.Width(150f));
            // Adding nStr − 1 keeps the value non-negative before the modulo. With 4 strokes,
            // stroke 0 steps back to (0 + 3) % 4 = 3.
            if (GUILayout.Button("‹", GUILayout.Width(28f))) _stroke = (_stroke + nStr - 1) % nStr;
            // The clamp only affects the label; the stored _stroke keeps its value. The seconds
            // shown are this stroke's share times the loop length.
            GUILayout.Label((Mathf.Clamp(_stroke, 0, nStr - 1) + 1) + " з " + nStr + " ("
                + (WingKeys.StrokeShare(_stroke) * ShoulderLife.LoopLength).ToString("0.00") + " с)", GUILayout.Width(110f));
            if (GUILayout.Button("›", GUILayout.Width(28f))) _stroke = (_stroke + 1) % nStr;
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();                       // ende der Spalte links: Modell
            GUILayout.BeginVertical();                     // rechts: Feder-Steuerung

            // --- Spiel-Schlag an/aus & speichern ---
            WingKeys.Active = GUILayout.Toggle(WingKeys.Active,
                WingKeys.Active ? " У польоті: ГРА + МОЇ ПРАВКИ (натисни — вимкнути)"
                                : " У польоті: тільки змах гри (натисни — увімкнути правки)",
                "Button");
            GUILayout.BeginHorizontal();
            // The note text depends on whether frame edits are currently applied in flight.
            if (GUILayout.Button("Зберегти"))
            {
                WingKeys.Save();
                _note = WingKeys.Active
                    ? "Збережено. Відправ ворона з плеча й подивись."
                    : "Збережено (правки кадрів у польоті вимкнені).";
            }
            if (GUILayout.Button("До основи"))
            {
                // Neither ToBase nor Reset saves; only the Save button persists the tables.
                WingKeys.ToBase();
                _note = "Повернуто основний змах ворона (не збережено, доки не натиснеш «Зберегти»).";
            }
            if (GUILayout.Button("Змах гри (усе 0)"))
            {
                WingKeys.Reset();
                _note = "Усі правки 0: змах як у гри (не збережено).";
            }
            GUILayout.EndHorizontal();
            // A note stays until another button replaces it; while it is empty, a default hint is
            // shown.
            GUILayout.Label(_note.Length > 0 ? _note
                : "Основа = змах, який ти підібрав. 0 скрізь = змах самої гри.");

            // --- Frame waehlen ---
            GUILayout.Label("Кадр:");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Опускання (з верху донизу):");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Frames 0–4 are the downstroke and 5–9 the upstroke. At i == 5 the row is closed and
            // the upstroke label starts a new row. Labels are i + 1, except frame 0 and frame 5,
            // which carry position words.
            for (int i = 0; i < 10; ++i)
            {
                if (i == 5) { GUILayout.EndHorizontal(); GUILayout.Label("Підйом (з низу догори):"); GUILayout.BeginHorizontal(); }
                string lbl = i == 0 ? "1 верх" : (i == 5 ? "6 низ" : (i + 1).ToString());
                // The toggle returns true every frame while selected. The inner check only acts on
                // a real change, and choosing a frame stops playback so the preview shows the
                // frame being edited.
                if (GUILayout.Toggle(_key == i && !_play, lbl, "Button"))   // wählen stoppt das Fliegen-Zeigen
                {
                    if (_key != i || _play) { _key = i; _play = false; }
                }
            }
            GUILayout.EndHorizontal();

            _scroll = GUILayout.BeginScrollView(_scroll);

            // --- die drei Gelenke: eins nach dem anderen, das Gelenk zuerst (sitzt am Rumpf) ---
            string[] names = { "Плече", "Лікоть", "Кисть" };
            // Each of the three joints is edited axis by axis through Row. Vector3 is a struct, so
            // the edited copy must be written back to the table. Any change stops playback so the
            // preview follows the edit.
            for (int j = 0; j < 3; ++j)
            {
                GUILayout.Label(names[j] + ":");
                Vector3 e = WingKeys.Pose[_key, j];
                e.x = Row("вперед-назад", e.x);
                e.y = Row("вгору-вниз", e.y);
                e.z = Row("поворот уздовж", e.z);
                if (WingKeys.Pose[_key, j] != e) _play = false;      // тащишь — прервать фильм
                WingKeys.Pose[_key, j] = e;
            }

            // --- Вся птица: тулу поправляем как часть того же кадра, а не отдельной позой ---
            foreach (int j in WingKeys.BodyShown)
            {
                // BodyShown holds the BodyPose indices that get controls; BodyNames is indexed by
                // the same j.
                GUILayout.Label(WingKeys.BodyNames[j] + ":");
                Vector3 e = WingKeys.BodyPose[_key, j];
                e.x = Row("нахил (+ вниз)", e.x);
                e.y = Row("поворот (+ вправо)", e.y);
                e.z = Row("крен (+ вправо)", e.z);
                if (WingKeys.BodyPose[_key, j] != e) _play = false;
                WingKeys.BodyPose[_key, j] = e;
            }

            // --- Kopieren / Zuruecksetzen fuer den aktuellen Frame ---
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Копія з попереднього"))
            {
                // The previous frame wraps around: frame 0 copies from frame 9. All four body
                // entries are copied, including any not listed in BodyShown.
                int p = (_key + 9) % 10;
                for (int j = 0; j < 3; ++j) WingKeys.Pose[_key, j] = WingKeys.Pose[p, j];
                for (int j = 0; j < 4; ++j) WingKeys.BodyPose[_key, j] = WingKeys.BodyPose[p, j];
            }
            if (GUILayout.Button("Скинути кадр"))
            {
                // Only the selected frame is zeroed; other frames keep their values.
                for (int j = 0; j < 3; ++j) WingKeys.Pose[_key, j] = Vector3.zero;
                for (int j = 0; j < 4; ++j) WingKeys.BodyPose[_key, j] = Vector3.zero;
            }
            GUILayout.EndHorizontal();

            // --- Adaptiver Schlag: Staerke der einzelnen Einfluesse (WingMods) ---
            GUILayout.Space(8f);
            // These switches and strength values are written straight into WingMods each GUI pass.
            WingMods.On = GUILayout.Toggle(WingMods.On, WingMods.On
                ? " Адаптивний змах: УВІМКНЕНО (натисни — вимкнути)"
                : " Адаптивний змах: вимкнено (натисни — увімкнути)", "Button");
            GUILayout.Label("Кожен змах трохи інший — за тим, що робить ворон. Сила: 0 = вимкнено, 1 = звичайно, 2 = удвічі.");
            WingMods.Depth = Strength("Глибина (підйом / ковзання)", WingMods.Depth);
            WingMods.Turn = Strength("Віраж (внутрішнє крило менше)", WingMods.Turn);
            WingMods.Variety = Strength("Різнобій змахів", WingMods.Variety);
            WingMods.Nature = Strength("Характер (Хугін / Мунін)", WingMods.Nature);

            GUILayout.Label("Показати на картинці, як змах виглядає:");
            // SelectionGrid returns the chosen index into PreviewNames, laid out three per row.
            WingStage.Preview = GUILayout.SelectionGrid(WingStage.Preview, WingStage.PreviewNames, 3);

            // Each End call must match the Begin calls above in reverse order; a mismatch breaks
            // the IMGUI layout for the whole window.
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>Ползунок силы от 0 до 2 с шагом в десятую. Без «округления» до десятых ползунок стал бы
        /// писать дроби, которые человек не задавал.</summary>
        private static float Strength(string name, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(210f));
            v = GUILayout.HorizontalSlider(v, 0f, 2f, GUILayout.Width(150f));
            // Rounding keeps one decimal place. For example, a slider value of 1.234 becomes
            // 12.34, rounds to 12 and returns as 1.2.
            v = Mathf.Round(v * 10f) / 10f;
            GUILayout.Label("×" + v.ToString("0.0"), GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>Eine Achse: Knoepfe −5° und −1°, Regler von −90° bis +90° in ganzen Grad, Knoepfe +1° und +5° und Anzeige in Grad.</summary>
        private static float Row(string name, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(120f));
            if (GUILayout.Button("−5", GUILayout.Width(30f))) v -= 5f;
            if (GUILayout.Button("−", GUILayout.Width(24f))) v -= 1f;
            v = GUILayout.HorizontalSlider(v, -90f, 90f, GUILayout.Width(130f));
            if (GUILayout.Button("+", GUILayout.Width(24f))) v += 1f;
            if (GUILayout.Button("+5", GUILayout.Width(30f))) v += 5f;
            // The −5/−1 buttons act before the slider and the +1/+5 buttons after it; all results
            // are rounded and clamped here. For example, 88 plus 5 gives 93, which is clamped to
            // 90.
            v = Mathf.Clamp(Mathf.Round(v), -90f, 90f);
            GUILayout.Label(v.ToString("0") + "°", GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return v;
        }
    }

    /// <summary>Wings effect: a burst of feathers, sound and a caw for everyone, and feather trails at the
    /// feet of players who have the effect.</summary>
    internal static class WingsFx
    {
        /// <summary>
        /// The same name is used to register the handler and to broadcast, so both sides must agree
        /// on it.
        /// </summary>
        internal const string RpcBurst = "RavenWatch_WingsFx";  // broadcast: перья + звук + крик
        internal const string Sound = "sfx_weapons_nature_impact";  // the game's own clap/thump; pitched down and louder below
        /// <summary>
        /// Passed to PlayStretched as the stretch and loudness factors for the burst sound.
        /// </summary>
        internal static float SoundStretch = 2f;
        internal static float SoundLouder = 1.3f;

        // ---- the long trail -------------------------------------------------

        private const string Key = "RavenWatch_Wings";
        /// <summary>
        /// Destroyed Unity objects compare equal to null, so stored values and keys are checked
        /// against null before use.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> Drawn = new Dictionary<Player, GameObject>();
        /// <summary>
        /// Time of the next allowed Tick pass, based on scaled game time.
        /// </summary>
        private static float _next;

        internal static void Register()
        {
            // The handler must be registered before any burst arrives, otherwise receivers have
            // nothing to run for this RPC name.
            RavenFx.Register(RpcBurst, SpawnBurst);
        }

        /// <summary>Всем (и себе): перья, звук и крик — одно событие.</summary>
        internal static void Burst(Player p)
        {
            // SpawnBurst is also passed as the local action, which per the summary plays the
            // effect for the sender too.
            RavenFx.Broadcast(RpcBurst, p, SpawnBurst);
        }

        private static void SpawnBurst(Player p)
        {
            // An exception in one step skips the steps after it, for example the caw when Gust
            // throws, but it is logged instead of leaving the handler.
            try
            {
                Feathers.Gust(p);
                RavenFx.PlayStretched(Sound, p.transform.position + Vector3.up * 1.2f,
                    SoundStretch, SoundLouder);
                ScreamFx.Caw(p, 1.3f, 0.7f);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Wings effect failed: " + e.Message);
            }
        }

        internal static void Publish(Player p)
        {
            // Writes whether the player has the Wings status effect into a network flag; Tick
            // reads that flag through Wants when it decides who gets a trail.
            NetFlag.Set(p, Key, p.GetSEMan().HaveStatusEffect(Wings.Hash));
        }

        internal static void Reset()
        {
            // Unlike Tick, Reset destroys trails at once without fading them.
            foreach (GameObject g in Drawn.Values) if (g != null) UnityEngine.Object.Destroy(g);
            Drawn.Clear();
        }

        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            // Removals are gathered first, because removing from a Dictionary during its own
            // foreach throws InvalidOperationException.
            List<Player> gone = null;
            foreach (KeyValuePair<Player, GameObject> kv in Drawn)
            {
                // A null key also covers a destroyed Player, through Unity's null comparison.
                if (kv.Key == null || !Wants(kv.Key))
                {
                    Fade(kv.Value);
                    if (gone == null) gone = new List<Player>();
                    gone.Add(kv.Key);
                }
            }
            if (gone != null) foreach (Player p in gone) Drawn.Remove(p);

            // A player whose entry is missing or destroyed gets a new trail. If Make fails it
            // returns null, the null is stored, and the player is retried on the next pass.
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && Wants(pl))
                {
                    GameObject g;
                    if (!Drawn.TryGetValue(pl, out g) || g == null) Drawn[pl] = Make(pl);
                }
        }

        private static bool Wants(Player pl)
        {
            // Dead players lose their trail even while their flag is still set.
            return !pl.IsDead() && NetFlag.Get(pl, Key);
        }

        internal static bool On(Player pl)
        {
            return pl != null && Wants(pl);
        }

        /// <summary>Stops the trail's streams and lets them fade out; without streams the trail is
        /// destroyed at once.</summary>
        private static void Fade(GameObject g)
        {
            if (g == null) return;
            // Without a WingsStreams component there is nothing to fade, so the object is
            // destroyed immediately.
            WingsStreams s = g.GetComponent<WingsStreams>();
            if (s != null) s.Stop();
            else UnityEngine.Object.Destroy(g);
        }

        private static GameObject Make(Player pl)
        {
            try
            {
                // The new object is not parented to the player; WingsStreams moves its children
                // every frame instead.
                GameObject g = new GameObject("RavenWatch_WingsTrail");
                g.AddComponent<WingsStreams>().Init(pl);
                return g;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Wings trail failed: " + e.Message);
                return null;
            }
        }
    }

    /// <summary>Feather streams at both feet of a player; where the feet are unknown, they sit just beside
    /// the player's position.</summary>
    internal class WingsStreams : UnityEngine.MonoBehaviour
    {
        private Player _pl;
        private UnityEngine.Transform[] _feet;
        /// <summary>
        /// Two child anchors, index 0 left and 1 right, that the feather streams are attached to.
        /// </summary>
        private readonly UnityEngine.Transform[] _at = new UnityEngine.Transform[2];
        private bool _stopped;

        internal void Init(Player pl)
        {
            _pl = pl;
            FootStep fs = pl != null ? pl.GetComponent<FootStep>() : null;
            // Real foot transforms are used only when at least two exist; indices 0 and 1 are
            // matched to the left and right anchors.
            if (fs != null && fs.m_feet != null && fs.m_feet.Length >= 2) _feet = fs.m_feet;
            for (int i = 0; i < 2; i++)
            {
                GameObject child = new GameObject(i == 0 ? "LeftFoot" : "RightFoot");
                child.transform.SetParent(transform, false);
                _at[i] = child.transform;
                // Placing each anchor before creating its stream makes the stream start at the
                // foot rather than at the origin.
                Place(i);
                Feathers.FootStream(child.transform);
            }
        }

        private void Place(int i)
        {
            if (_pl == null || _at[i] == null) return;
            // Fallback position: 0.14 to either side of the player and 0.08 up.
            if (_feet != null && _feet[i] != null) _at[i].position = _feet[i].position;
            else _at[i].position = _pl.transform.position
                + _pl.transform.right * (i == 0 ? -0.14f : 0.14f) + Vector3.up * 0.08f;
        }

        private void LateUpdate()
        {
            if (_stopped) return;
            // Once the player is gone, the streams stop and fade out.
            if (_pl == null) { Stop(); return; }
            Place(0);
            Place(1);
        }

        internal void Stop()
        {
            // The flag makes Stop safe to call more than once, and it also halts LateUpdate so the
            // fading particles stay where they are.
            if (_stopped) return;
            _stopped = true;
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule em = ps.emission;
                // Emission is disabled on every child system, including inactive ones; particles
                // already emitted finish during the 3 s before the object is destroyed.
                em.enabled = false;
            }
            UnityEngine.Object.Destroy(gameObject, 3f);
        }
    }
}

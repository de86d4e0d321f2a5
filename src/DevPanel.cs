/*
 * Runs a single persistent IMGUI test window with five tabs and a button that opens the separate
 * wing-beat editor. Toggle creates the host object once, then only enables or disables the
 * component. Close tells the two component panels they were closed and re-enables any UI event
 * system the panel switched off. While the window is open, F8 hands the mouse between window and
 * game, Update suspends the game's EventSystem while the cursor is over the window, and LateUpdate
 * keeps the cursor free. The passives page calls each gift's test hook directly.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Майстерня: укладка деталі у світі, звучання мовлення і пасивні дари для перевірки.</summary>
    internal class DevPanel : MonoBehaviour
    {
        /// <summary>
        /// Tab indices match the order of Tabs; any index other than AnimTab, SoundsTab, FlightTab or TurnTab draws the
        /// passives page.
        /// </summary>
        internal const int AnimTab = 0, SoundsTab = 1, PassivesTab = 2, FlightTab = 3, TurnTab = 4;
        private static readonly string[] Tabs = { "Анімації", "Звуки", "Пасивки", "Політ", "Розворот" };
        private static DevPanel _inst;
        /// <summary>
        /// Starts true so a freshly opened window owns the mouse; F8 flips it, and every Toggle
        /// sets it back to true.
        /// </summary>
        internal static bool MouseHere = true;

        private LandPanel _land;
        private SoundPanel _sounds;
        /// <summary>
        /// Unlike the land and sound panels, which are components added in Toggle, these two are
        /// plain objects owned by this instance.
        /// </summary>
        private readonly FlightPanel _flight = new FlightPanel();
        private readonly PerchTurnPanel _turn = new PerchTurnPanel();
        /// <summary>
        /// Initial position and size; OnGUI overrides the height each frame and clamps the
        /// position, and GUILayout.Window writes drags back into it.
        /// </summary>
        private Rect _rect = new Rect(20, 60, 560, 760);
        private int _tab;
        /// <summary>
        /// Status line under the passives page; Row and the passive buttons overwrite it.
        /// </summary>
        private string _note = "";
        private GUIStyle _win, _tabOn;
        private Texture2D _bg;
        /// <summary>
        /// The EventSystem this panel disabled, kept so UiBack re-enables exactly that one.
        /// </summary>
        private UnityEngine.EventSystems.EventSystem _uiOff;
        private Vector2 _scroll;

        internal static bool IsOpen { get { return _inst != null && _inst.enabled; } }
        /// <summary>
        /// True only when the window is open and owns the mouse; LateUpdate uses it to decide
        /// whether to keep the cursor unlocked.
        /// </summary>
        internal static bool Wants { get { return IsOpen && MouseHere; } }

        internal static void Toggle(int tab)
        {
            // A negative tab closes an open window, and choosing the tab already shown closes it
            // too, so the same call acts as a toggle; any other tab just switches pages.
            if (IsOpen && (tab < 0 || tab == _inst._tab)) { Close(); return; }
            if (_inst == null)
            {
                // Built once and marked DontDestroyOnLoad, so the panel and its two component
                // panels survive scene loads and later calls only re-enable it.
                GameObject go = new GameObject("RavenWatch_DevPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<DevPanel>();
                _inst._land = go.AddComponent<LandPanel>();
                _inst._sounds = go.AddComponent<SoundPanel>();
            }
            if (tab >= 0) _inst._tab = tab;
            _inst.enabled = true;
            MouseHere = true;
        }

        internal static string Said()
        {
            if (!IsOpen) return "Тестове вікно закрито.";
            return "Тестове вікно: " + Tabs[_inst._tab] + ". F8 — мишка між вікном і грою.";
        }

        private static void Close()
        {
            if (_inst == null) return;
            // Both component panels are told before the component is disabled, and UiBack then
            // restores the game UI so it is not left switched off.
            _inst._land.Closed();
            _inst._sounds.Closed();
            _inst.enabled = false;
            _inst.UiBack();
        }

        private void UiBack()
        {
            if (_uiOff != null) { _uiOff.enabled = true; _uiOff = null; }
        }

        private void Update()
        {
            // Once there is no local player, the panel closes itself.
            if (Player.m_localPlayer == null) { Close(); return; }
            if (Input.GetKeyDown(KeyCode.F8)) MouseHere = !MouseHere;
            // Input.mousePosition has its origin at the bottom left while GUI rects start at the
            // top left, so y is flipped before testing the window rect.
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool over = MouseHere && _rect.Contains(mp);
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            // Over the window, the current EventSystem is disabled so clicks do not reach the game
            // UI; it is restored as soon as the cursor leaves or F8 gives the mouse back, because
            // over then becomes false.
            if (over && es != null && es.enabled) { es.enabled = false; _uiOff = es; return; }
            if (!over) UiBack();
        }

        private void LateUpdate()
        {
            if (!Wants) return;
            // LateUpdate runs after all Update calls, so this wins over any cursor lock set
            // earlier in the same frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnGUI()
        {
            // Styles are built lazily inside OnGUI because GUI.skin can only be read there;
            // checking _bg as well rebuilds them if the texture is gone.
            if (_win == null || _bg == null)
            {
                _bg = Plugin.Solid(new Color(0.08f, 0.07f, 0.06f, 0.94f));
                _win = new GUIStyle(GUI.skin.window);
                _win.normal.background = _bg;
                _win.onNormal.background = _bg;
                _win.focused.background = _bg;
                _win.onFocused.background = _bg;
                _win.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _win.onNormal.textColor = _win.normal.textColor;
                _win.fontSize = 15;
                _win.padding = new RectOffset(12, 12, 28, 12);
                _tabOn = new GUIStyle(GUI.skin.button);
                _tabOn.fontStyle = FontStyle.Bold;
                _tabOn.normal.textColor = new Color(1f, 0.83f, 0.3f);
            }
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // Height follows the screen: on a 1080 pixel screen it is min(780, 1000) = 780, and on
            // 720 pixels it shrinks to 640.
            _rect.height = Mathf.Min(780f, Screen.height - 80f);
            // The whole width stays on screen, and y is capped so at least 60 pixels from the top
            // edge stay visible and the title bar can be grabbed.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - 60f));
            _rect = GUILayout.Window(1381450838, _rect, Draw, "Ворони: тест", _win);
        }

        private void Draw(int id)
        {
            GUILayout.Label(MouseHere
                ? "Мишка: ВІКНО. F8 — віддати мишку грі (камера, персонаж)."
                : "Мишка: ГРА. F8 — повернути мишку на вікно.");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Button(Tabs[i], i == _tab ? _tabOn : GUI.skin.button)) _tab = i;
            // The wing-beat editor is a window of its own, opened beside this one.
            if (GUILayout.Button("Змах крил")) WingPanel.Toggle();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
            switch (_tab)
            {
                case AnimTab: _land.Body(); break;
                // Scrolling pages get the window height minus 40 pixels as their available height.
                case SoundsTab: _sounds.Body(_rect.height - 40); break;
                case FlightTab: _flight.Body(_rect.height - 40); break;
                case TurnTab: _turn.Body(_rect.height - 40); break;
                default: Passives(); break;
            }
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Закрити", GUILayout.Width(100))) Close();
            GUILayout.EndHorizontal();
            // Only the top 26 pixels, the title strip above the 28 pixel top padding, drag the
            // window; the wide rect simply covers any width.
            GUI.DragWindow(new Rect(0, 0, 10000, 26));
        }

        private void Passives()
        {
            Player p = Player.m_localPlayer;
            // Either worn raven item may be null, which disables that raven's rows and the
            // combined button.
            RavenItem.Worn(p, out ItemDrop.ItemData hug, out ItemDrop.ItemData mun);
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.Label("Клік запускає пасивний дар так, як він спрацьовує в грі: ефект, світіння, фраза, повідомлення. "
                + "Без умов (удару, бігу, малого здоров'я, смерті), без витрати сили й без перезарядки — справжня перезарядка дару не змінюється.");
            GUILayout.Space(6);
            GUILayout.Label("<b><color=#8EC9FF>Хугін</color></b>" + (hug == null ? "  <color=#FF7A7A>не на плечі</color>" : ""));
            Row(p, "lightstep", hug != null, () => WeakPassive.TestStep(p));
            Row(p, "lastchance", hug != null, () => LastChance.Test(p));
            Row(p, "hloyal", hug != null, () => { _note = Loyal.Test(p, true, false); });
            GUILayout.Space(8);
            GUILayout.Label("<b><color=#FF8A7A>Мунін</color></b>" + (mun == null ? "  <color=#FF7A7A>не на плечі</color>" : ""));
            Row(p, "anger", mun != null, () => WeakPassive.TestAnger(p));
            Row(p, "bloodfury", mun != null, () => BloodFury.Test(p));
            Row(p, "mloyal", mun != null, () => { _note = Loyal.Test(p, false, true); });
            GUILayout.Space(8);
            // The combined test needs both ravens; GUI.enabled is reset right after so the
            // cooldown reset button stays clickable.
            GUI.enabled = hug != null && mun != null;
            if (GUILayout.Button("Вірність і Впертість разом (обидва прилітають)"))
                _note = Loyal.Test(p, true, true);
            GUI.enabled = true;
            if (GUILayout.Button("Скинути перезарядки всіх дарів"))
            {
                RavenSkills.ResetCooldowns();
                _note = "Перезарядки й образи скинуто.";
            }
            GUILayout.EndScrollView();
            // Drawn outside the scroll view so the last result stays visible whatever the scroll
            // position.
            if (_note.Length > 0) GUILayout.Label(_note);
        }

        private void Row(Player p, string id, bool here, Action fire)
        {
            // An id with no registered ability skips the whole row rather than drawing an empty
            // one.
            RavenAbility a = RavenAbilities.Find(id);
            if (a == null) return;
            GUILayout.BeginHorizontal();
            // The play button works only while the raven is worn and the player exists and is
            // alive.
            GUI.enabled = here && p != null && !p.IsDead();
            if (GUILayout.Button("▶", GUILayout.Width(34), GUILayout.Height(24)))
            {
                // The note is written before fire runs, so hooks that return text, like the Loyal
                // tests, replace it with their own message.
                _note = a.Name.Replace(" (пасивний ефект)", "") + ": запущено.";
                fire();
            }
            GUI.enabled = true;
            GUILayout.Label(a.Name.Replace(" (пасивний ефект)", ""), GUILayout.Width(150));
            // Readiness text from PassiveReady is shown only while the raven is worn.
            GUILayout.Label(here ? RavenAbilities.PassiveReady(a) : "");
            GUILayout.EndHorizontal();
        }
    }
}

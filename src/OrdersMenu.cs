/*
 * Shows a radial order menu for two ravens and runs the chosen order. A single hidden object is
 * created on the first key press and kept across scene loads, and OpenByKey toggles it. While it
 * is open, Update closes it when other UI appears, on Esc, or on a long key hold and release.
 * OnGUI rebuilds the page items at most every 0.25 s, draws cached procedurally generated
 * textures, hit-tests the pointer and turns mouse releases into Pick calls. The static Shields
 * flag outlives the open state by a frame and while a mouse button stays held, and two Harmony
 * patches use it to report a visible window and to clear attack and block input.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Колесо наказів воронам: клавіша відкриває його, пункт обирають мишею або
    // відпусканням клавіші над сегментом.
    internal class OrdersMenu : MonoBehaviour
    {
        /// <summary>
        /// False until the first OpenByKey call has created the instance.
        /// </summary>
        internal static bool IsOpen => _inst != null && _inst._open;

        /// <summary>
        /// Toggles the menu: a second press of any key while it is open closes it, and otherwise
        /// every per-open field is reset.
        /// </summary>
        internal static void OpenByKey(KeyCode key)
        {
            if (_inst == null)
            {
                // The object is created once and reused for every later open.
                GameObject go = new GameObject("RavenWatch_OrdersMenu");
                // Kept across scene loads, so _inst never has to be recreated after a level
                // change.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<OrdersMenu>();
            }
            if (_inst._open)
            {
                _inst.Close();
            }
            else
            {
                // Close disables the component, which stops Update, LateUpdate and OnGUI;
                // reopening must enable it again.
                _inst.enabled = true;
                _inst._open = true;
                _inst._key = key;
                // Unscaled time keeps the 0.3 s hold test working even when the game's time scale
                // is zero.
                _inst._since = Time.unscaledTime;
                _inst._page = 0;
                // A negative build time makes Build's 0.25 s throttle pass on the very next OnGUI.
                _inst._built = -1f;
                _inst._hover = -1;
                // Cleared so that a mouse release whose press began before the menu opened is not
                // taken as a click.
                _inst._downIn = false;
            }
        }

        private bool _open;
        private KeyCode _key;
        private float _since;
        /// <summary>
        /// Unscaled time of the last Build; -1 forces a rebuild.
        /// </summary>
        private float _built = -1f;
        private int _page;          // 0 — головний, 1 — Хугін, 2 — Мунін
        /// <summary>
        /// Result of HitTest: 0–5 segment, 6 centre, 7–9 perch buttons, -1 outside, -2 inside a
        /// gap.
        /// </summary>
        private int _hover = -1;
        private bool _downIn;       // натиснуто, поки колесо відкрите
        /// <summary>
        /// Starts at -10 so the Shields frame test is false from the first frame of play.
        /// </summary>
        internal static int ClosedFrame = -10;
        /// <summary>
        /// Set on Close when a mouse button is still down; Shields clears it once the button is
        /// released.
        /// </summary>
        internal static bool ClickHeld;

        /// <summary>
        /// Checks RavenKeys first and falls back to the legacy Input API; any exception from that
        /// call counts as not held.
        /// </summary>
        private static bool MouseHeld()
        {
            if (RavenKeys.Held(KeyCode.Mouse0) || RavenKeys.Held(KeyCode.Mouse1))
            {
                return true;
            }
            try
            {
                return Input.GetMouseButton(0) || Input.GetMouseButton(1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// -1 guarantees the first Textures call builds everything.
        /// </summary>
        private static float _texScale = -1f;
        private sealed class Item
        {
            internal string Title = "";   // напис у сегменті
            internal string Sub = "";     // підпис у центрі
            internal string Desc = "";    // рядок під колесом
            /// <summary>
            /// Hidden items are neither drawn nor hit.
            /// </summary>
            internal bool Shown = true;
            /// <summary>
            /// Unusable items are drawn dimmed, and Pick ignores them.
            /// </summary>
            internal bool Usable;
            internal bool Stays;           // «Ще…» і «Назад» не зачиняють колесо
            /// <summary>
            /// Cache for Line, filled on first draw; a rebuilt item starts without it.
            /// </summary>
            internal string OneLine;
            internal string Line => Title.Replace("\n", " ");
            internal Action Act;
        }
        // Шість сегментів: верхні три — Хугін, нижні три — Мунін.
        private static readonly float[] A0 = { 42f, 90f, 138f, 180f, 222f, 270f };
        /// <summary>
        /// End angles paired by index with A0, in degrees clockwise from screen-up, as HitTest and
        /// Ring measure them. Indices 0–2 cover 42°–180° on the right, 3–5 cover 180°–318° on the
        /// left, and 318°–42° at the top has no segment.
        /// </summary>
        private static readonly float[] A1 = { 90f, 138f, 180f, 222f, 270f, 318f };
        /// <summary>
        /// Each slot is replaced on every Build, so no item survives a page change.
        /// </summary>
        private readonly Item[] _items = new Item[10]; // 6 сегментів + центр + три кнопки жердин

        /// <summary>
        /// Radii are in units at scale 1 and are multiplied by the GUI scale wherever they are
        /// drawn or tested.
        /// </summary>
        private const float R0 = 64f;   // центр
        private const float R1 = 72f;   // внутрішній край сегмента
        private const float R2 = 158f;  // зовнішній край сегмента
        private const float TopY = -200f; // ряд кнопок жердин над колесом

        private const float BtnW = 74f;  // ширина кнопки жердини
        private const float BtnH = 40f;
        /// <summary>
        /// Segment textures are generated at this fraction of the drawn size and stretched by
        /// DrawTexture; Ring scales its radii by the same factor.
        /// </summary>
        private const float TexK = 0.65f; // текстури колеса в 65% розміру

        private static OrdersMenu _inst;

        /// <summary>
        /// Index i*2 holds segment i in its normal colours and i*2+1 its hover colours.
        /// </summary>
        private static Texture2D[] _seg;       // 6 сегментів ×2
        private static Texture2D _centre;
        private static Texture2D _centreHot;
        private static Texture2D _btn;
        private static Texture2D _btnHot;
        private static Texture2D _panel;
        private static GUIStyle _title;
        private static GUIStyle _sub;
        private static GUIStyle _desc;

        /// <summary>
        /// H* colours paint segments 0–2, M* segments 3–5, C* the centre disc.
        /// </summary>
        private static readonly Color HFill = new Color(0.11f, 0.17f, 0.25f, 0.95f);
        private static readonly Color HHot = new Color(0.17f, 0.28f, 0.42f, 0.97f);
        private static readonly Color HLine = new Color(0.40f, 0.58f, 0.90f, 1f);
        private static readonly Color MFill = new Color(0.25f, 0.10f, 0.10f, 0.95f);
        private static readonly Color MHot = new Color(0.40f, 0.14f, 0.14f, 0.97f);
        private static readonly Color MLine = new Color(0.85f, 0.28f, 0.26f, 1f);
        private static readonly Color CFill = new Color(0.12f, 0.11f, 0.10f, 0.96f);
        private static readonly Color CHot = new Color(0.20f, 0.18f, 0.15f, 0.97f);
        private static readonly Color CLine = new Color(0.36f, 0.33f, 0.26f, 1f);
        private static readonly Color Gold = new Color(0.87f, 0.75f, 0.47f, 1f);
        private static readonly Color PanelFill = new Color(0.10f, 0.09f, 0.07f, 0.95f);
        private static readonly Color PanelLine = new Color(0.55f, 0.45f, 0.26f, 1f);

        /// <summary>
        /// Recording the frame and the mouse state lets Shields keep blocking attacks through the
        /// closing click.
        /// </summary>
        private void Close()
        {
            _open = false;
            _key = KeyCode.None;
            ClosedFrame = Time.frameCount;
            ClickHeld = MouseHeld();
            enabled = false;
        }

        private void Awake()
        {
            // Skips Unity's GUI layout pass; OnGUI uses only absolute rects and never sees Layout
            // events.
            useGUILayout = false;
        }

        // Атаки й блок глушаться, поки колесо відкрите, ще кадр після закриття
        // і доки тримають кнопку миші, натиснуту до закриття.
        internal static bool Shields
        {
            // True while open and on the closing frame and the next. Afterwards it stays true only
            // while ClickHeld; once no button is held the flag clears itself, so a later fresh
            // press is not blocked. Example: closing on frame 100 shields frames 100 and 101.
            get
            {
                if (IsOpen || Time.frameCount <= ClosedFrame + 1)
                {
                    return true;
                }
                if (ClickHeld && !MouseHeld())
                {
                    ClickHeld = false;
                }
                return ClickHeld;
            }
        }

        private void Update()
        {
            // A closed menu is disabled anyway, but this still guards the frame on which Close
            // ran.
            if (!_open)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            // Any competing screen, or a missing or dead player, closes the wheel instead of
            // drawing over it.
            if (p == null || p.IsDead() || RavenBook.IsOpen || Hud.InRadial() || InventoryGui.IsVisible() ||
                Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible())
            {
                Close();
                return;
            }
            // Esc завжди закриває.
            if (RavenKeys.Down(KeyCode.Escape) || OldEsc())
            {
                Close();
                return;
            }
            // Клавішу відкриття відпустили.
            if (_key != KeyCode.None && !RavenKeys.Held(_key))
            {
                // Holding the key at least 0.3 s counts as hold-and-release, which picks the
                // hovered segment or closes. A shorter press leaves the wheel open for mouse use.
                bool held = Time.unscaledTime - _since >= 0.3f;
                // Clearing the key makes the release be handled once; after a short tap the wheel
                // stays open for the mouse.
                _key = KeyCode.None;
                if (held)
                {
                    // Releasing over the centre (6) or over nothing (-1 or -2) closes without
                    // picking.
                    if (_hover >= 0 && _hover != 6)
                    {
                        Pick(_hover);
                    }
                    else
                    {
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// Legacy Esc check used alongside RavenKeys; an exception counts as not pressed.
        /// </summary>
        private static bool OldEsc() { try { return Input.GetKeyDown(KeyCode.Escape); } catch { return false; } }
        // ──────────────────────────────────────────────────────────────────────────────

        private void LateUpdate()
        {
            if (_open)
            {
                // Runs after the frame's Update calls, so the cursor is unlocked and visible even
                // if other code locked it earlier in the frame.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        // ── Пункти сторінки ───────────────────────────────────────────────────────

        private void Build(Player p)
        {
            // Throttles rebuilds to four per second; page-switch actions set _built to -1 to skip
            // the wait.
            if (Time.unscaledTime - _built < 0.25f)
            {
                return;
            }
            _built = Time.unscaledTime;
            // Fresh defaults (shown, not usable, no action) for every slot the page below leaves
            // unset.
            for (int i = 0; i < _items.Length; i++)
            {
                _items[i] = new Item();
            }
            bool hasHugin = RavenSeat.On(p, false) != null;
            bool hasMunin = RavenSeat.On(p, true) != null;

            if (_page == 0)
            {
                // Orders 1 and 2 face each other across the vertical axis: Hugin's go in 0 and 1,
                // Munin's in 5 and 4, and each raven's More entry sits in the bottom slots 2 and
                // 3.
                _items[0] = OrderItem(p, false, 1);
                _items[1] = OrderItem(p, false, 2);
                _items[2] = MoreItem(false);
                _items[5] = OrderItem(p, true, 1);
                _items[4] = OrderItem(p, true, 2);
                _items[3] = MoreItem(true);
                // Without a raven in its seat, that raven's half of the wheel is hidden and cannot
                // be hit.
                if (!hasHugin)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        _items[i].Shown = false;
                    }
                }
                if (!hasMunin)
                {
                    for (int i = 3; i < 6; i++)
                    {
                        _items[i].Shown = false;
                    }
                }
                // The centre item on the main page recalls both ravens.
                _items[6] = new Item
                {
                    Title = "Обидва — до мене", Sub = "накази й жердини",
                    Desc = "Обидва ворони кидають, що роблять, злітають із жердин і летять тобі на плечі.",
                    Usable = true, Act = () => Perches.AllHome(Player.m_localPlayer)
                };
            }
            else
            {
                // Page 1 shows Hugin's extra orders and page 2 Munin's.
                bool munin = _page == 2;
                // Orders 3–6 fill segments 0–3; segment 4 is a disabled placeholder and segment 5
                // is Return.
                int[] order = { 3, 4, 5, 6 };
                for (int k = 0; k < order.Length; k++)
                {
                    _items[k] = OrderItem(p, munin, order[k]);
                }
                _items[4] = new Item
                {
                    Title = "Погодувати\nз торби", Sub = "потрібна торба з кормом",
                    Desc = "Згодує корм із торби на вороні. Буде, коли з'явиться торба.",
                    Usable = false
                };
                // Any nonzero order id counts as having an order, and only then is Return usable.
                bool hasOrder = Orders.Of(p, munin) != 0;
                _items[5] = new Item
                {
                    Title = "Повернись",
                    Sub = hasOrder ? "кинути наказ і на плече" : "наказу немає",
                    Desc = "Кидає наказ і летить на плече. Безкоштовно.",
                    Usable = hasOrder,
                    Act = () => Orders.Return(Player.m_localPlayer, munin)
                };
                // Back replaces the centre action on sub-pages and keeps the menu open through
                // Stays.
                _items[6] = new Item
                {
                    Title = "Назад", Sub = "",
                    Desc = "До головних наказів.", Usable = true, Stays = true,
                    Act = () => { _page = 0; _built = -1f; }
                };
            }

            // Button row from left to right: slot 7 Munin, slot 8 both, slot 9 Hugin, each shown
            // only if its ravens are seated.
            _items[7] = PerchItem(p, true);
            _items[7].Shown = hasMunin;
            _items[9] = PerchItem(p, false);
            _items[9].Shown = hasHugin;
            ItemDrop.ItemData huginItem = RavenSeat.On(p, false);
            ItemDrop.ItemData muninItem = RavenSeat.On(p, true);
            // If either raven is perched, the middle button recalls from perches instead of
            // sending both.
            bool both = (huginItem != null && Perches.On(huginItem)) || (muninItem != null && Perches.On(muninItem));
            _items[8] = new Item
            {
                Title = both ? "Обидва\nз жердин" : "Обидва\nна жердину",
                Sub = both ? "покликати тих, що сидять" : "кожен на своє місце · безкоштовно",
                Desc = both
                    ? "Кличе з жердин тих воронів, що сидять."
                    : "Обидва шукають найближчі вільні місця на жердинах до "
                    + Mathf.RoundToInt(Perches.FindRadius) + " м, які видно, і сідають.",
                Usable = true,
                Shown = hasHugin && hasMunin,
                Act = () => Perches.OrderBoth(Player.m_localPlayer)
            };
        }

        /// <summary>
        /// Chooses the subtitle in priority order: a blocking reason from Orders.Why, then "already
        /// doing" when this is the current order, otherwise the cost. Example: a cost of 10 and a
        /// wait of 4.6 give "10 сили · чекати 5 с". Only a null reason makes it usable, so
        /// repeating the current order stays allowed.
        /// </summary>
        private static Item OrderItem(Player p, bool munin, int order)
        {
            string why = Orders.Why(p, munin, order);
            bool same = p != null && Orders.Of(p, munin) == order;
            string cost;
            if (why != null)
            {
                cost = why;
            }
            else if (same)
            {
                cost = "уже виконує";
            }
            else
            {
                cost = Orders.Cost.ToString("0") + " сили"
                    + (Orders.WaitOf(order) > 0f ? " · чекати " + Mathf.RoundToInt(Orders.WaitOf(order)) + " с" : "");
            }
            // Shortens two long order names so they fit inside a segment.
            string title = Orders.Names[order].Replace("Кружляй наді мною", "Кружляй").Replace("Лети поруч", "Поруч");
            return new Item
            {
                Title = title,
                Sub = cost,
                Desc = OrdersRing.Desc[order],
                Usable = why == null,
                Act = () => { Player pl = Player.m_localPlayer; if (pl != null) { Orders.Give(pl, munin, order); } }
            };
        }

        /// <summary>
        /// An instance method because its action writes this menu's _page and _built.
        /// </summary>
        private Item MoreItem(bool munin)
        {
            return new Item
            {
                Title = "Ще…", Sub = "розвідка, трюки", Desc = "Решта наказів " + (munin ? "Муніна" : "Хугіна") + ".",
                Usable = true, Stays = true, Act = () => { _page = munin ? 2 : 1; _built = -1f; }
            };
        }

        /// <summary>
        /// The title and description switch between sending the raven to a perch and calling it
        /// back, depending on whether it is perched now.
        /// </summary>
        private static Item PerchItem(Player p, bool munin)
        {
            ItemDrop.ItemData pf = RavenSeat.On(p, munin);
            bool here = pf != null && Perches.On(pf);
            return new Item
            {
                Title = (here ? "З жердини" : "На жердину") + "\n" + (munin ? "Мунін" : "Хугін"),
                Sub = Perches.OrderSub(p, munin),
                Desc = here
                    ? "Кличе його з жердини. Ближче " + Mathf.RoundToInt(Perches.FarFly) + " м він прилетить від неї; далі — з'явиться біля тебе."
                    : "Шукає найближчу жердину з вільним місцем до " + Mathf.RoundToInt(Perches.FindRadius)
                      + " м, яку видно (не за стіною), і сідає на неї відпочити й набратися сили.",
                Usable = true, Act = () => { Player pl = Player.m_localPlayer; if (pl != null) { Perches.Order(pl, munin); } }
            };
        }

        /// <summary>
        /// Out-of-range, hidden or unusable indices and items without an action do nothing.
        /// </summary>
        private void Pick(int i)
        {
            Item it = i >= 0 && i < _items.Length ? _items[i] : null;
            if (it == null || !it.Shown)
            {
                return;
            }
            if (!it.Usable || it.Act == null)
            {
                return;
            }
            // Closing first means the action runs with IsOpen already false, while Shields still
            // covers this frame and the next.
            Action act = it.Act;
            if (!it.Stays)
            {
                Close();
            }
            act();
        }

        // ── Малювання ─────────────────────────────────────────────────────────────

        private void OnGUI()
        {
            if (!_open)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // Scale from screen height, clamped to 0.6–2 and rounded to 0.05 steps so textures are
            // not rebuilt for tiny changes. Example: 1440 px gives 1.333, times 20 is 26.7,
            // rounded to 27, so s = 1.35.
            float s = Mathf.Round(Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f) * 20f) / 20f;
            Textures(s);
            Build(p);
            // The wheel centre is pushed down by one button height to leave room for the perch row
            // above.
            Vector2 c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f + BtnH * s);
            Vector2 mouse = Event.current.mousePosition;
            // Hover is refreshed only on events that carry a meaningful pointer position.
            if (Event.current.type == EventType.MouseMove || Event.current.type == EventType.Repaint || Event.current.type == EventType.MouseDown)
            {
                _hover = HitTest(mouse - c, s);
            }

            // Кнопки жердин.
            float bw = BtnW * s;
            float bh = BtnH * s;
            float gap = 8f * s;
            // The panel is centred like the buttons but is two gaps wider, leaving one gap of
            // margin on each side and 8 units above and below.
            Rect bar = new Rect(c.x - (bw * 1.5f + gap * 2f), c.y + TopY * s - bh * 0.5f - 8f * s, bw * 3f + gap * 4f, bh + 16f * s);
            GUI.DrawTexture(bar, _panel);
            for (int i = 0; i < 3; i++)
            {
                Item it = _items[7 + i];
                if (it == null || !it.Shown)
                {
                    continue;
                }
                Rect r = BtnRect(i, c, s);
                // Unusable buttons are drawn at half alpha; the colour is reset before the label.
                GUI.color = it.Usable ? Color.white : new Color(1f, 1f, 1f, 0.5f);
                GUI.DrawTexture(r, _hover == 7 + i ? _btnHot : _btn);
                GUI.color = Color.white;
                Label(r, it.Title, _title, Gold, 12f * s);
            }

            // Сегменти колеса.
            float size = 324f * s;
            // Each segment texture spans the whole wheel square with only its own sector opaque,
            // so all six are drawn over the same rect.
            Rect wheel = new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size);
            for (int i = 0; i < 6; i++)
            {
                Item it = _items[i];
                if (it != null && it.Shown)
                {
                    GUI.color = it.Usable ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.6f);
                    GUI.DrawTexture(wheel, _seg[i * 2 + (_hover == i ? 1 : 0)]);
                }
            }
            GUI.color = Color.white;
            // Написи в сегментах.
            for (int i = 0; i < 6; i++)
            {
                Item it = _items[i];
                if (it != null && it.Shown)
                {
                    // Labels sit at the sector's middle angle, at radius 115, halfway between R1
                    // and R2. Example: segment 0 has its middle at 66°, to the upper right.
                    float mid = (A0[i] + A1[i]) * 0.5f * Mathf.Deg2Rad;
                    float r = 115f * s;
                    Vector2 pos = c + new Vector2(Mathf.Sin(mid), -Mathf.Cos(mid)) * r;
                    Rect lr = new Rect(pos.x - 50f * s, pos.y - 22f * s, 100f * s, 44f * s);
                    Label(lr, it.Title, _title, it.Usable ? Color.white : new Color(0.65f, 0.65f, 0.65f), 14f * s);
                }
            }
            // The rect is 2×R0 square around the centre.
            Rect cr = new Rect(c.x - R0 * s, c.y - R0 * s, 128f * s, 128f * s);
            GUI.DrawTexture(cr, _hover == 6 ? _centreHot : _centre);
            // Falls back to the centre item whenever the pointer is over nothing shown, so the
            // middle always describes something.
            Item focus = _hover >= 0 && _hover < _items.Length && _items[_hover] != null && _items[_hover].Shown ? _items[_hover] : _items[6];
            if (focus != null)
            {
                Label(new Rect(cr.x + 6f * s, cr.y + cr.height * 0.22f, cr.width - 12f * s, cr.height * 0.36f),
                    focus.OneLine ?? (focus.OneLine = focus.Line), _title, Gold, 13f * s);
                Label(new Rect(cr.x + 8f * s, cr.y + cr.height * 0.56f, cr.width - 16f * s, cr.height * 0.30f),
                    focus.Sub, _sub, new Color(0.7f, 0.68f, 0.62f), 11f * s);
                // The description goes below the outer segment edge.
                Label(new Rect(c.x - 260f * s, c.y + R2 * s + 14f * s, 520f * s, 60f * s), focus.Desc, _desc, new Color(0.85f, 0.82f, 0.75f), 14f * s);
            }

            // Кліки мишею.
            Event e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                // Consuming the press keeps other GUI from reacting and lets only a release that
                // follows a press inside the open menu act.
                if (e.button == 0 || e.button == 1)
                {
                    _downIn = true;
                    e.Use();
                }
            }
            else if (e.type == EventType.MouseUp && _downIn)
            {
                _downIn = false;
                // Right release closes; left release picks a hit item, closes when outside (-1),
                // and keeps the menu open in a gap (-2).
                if (e.button == 1)
                {
                    Close();
                    e.Use();
                }
                else if (e.button == 0)
                {
                    int i = HitTest(e.mousePosition - c, s);
                    if (i >= 0)
                    {
                        Pick(i);
                    }
                    else if (i == -1)
                    {
                        Close();
                    }
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Buttons 0–2 from left to right, relative to c; with c at zero HitTest gets offsets from
        /// the centre. Example at s = 1: x0 = -119, and button 1 spans -37 to 37.
        /// </summary>
        private static Rect BtnRect(int b, Vector2 c, float s)
        {
            float bw = BtnW * s;
            float bh = BtnH * s;
            float gap = 8f * s;
            float x0 = c.x - (bw * 1.5f + gap);
            return new Rect(x0 + b * (bw + gap), c.y + TopY * s - bh * 0.5f, bw, bh);
        }

        // Точка в координатах від центру. -1 — поза колесом, -2 — у колесі мимо сегмента.
        private int HitTest(Vector2 d, float s)
        {
            // Buttons are tested before the wheel, and only those shown.
            for (int i = 0; i < 3; i++)
            {
                Item it = _items[7 + i];
                if (it != null && it.Shown)
                {
                    if (BtnRect(i, Vector2.zero, s).Contains(d))
                    {
                        return 7 + i;
                    }
                }
            }
            // Dividing by s lets the distance be compared with the unscaled radii.
            float dist = d.magnitude / s;
            if (dist <= R0)
            {
                return 6;
            }
            // Six units of slack past R2 still count as inside the wheel, so near misses return -2
            // and do not close.
            if (dist > 164f)
            {
                return -1;
            }
            if (dist < R1)
            {
                return -2;
            }
            // Clockwise from screen-up, matching A0/A1: straight up is 0° and straight right is
            // 90°.
            float ang = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
            if (ang < 0f)
            {
                ang += 360f;
            }
            for (int i = 0; i < 6; i++)
            {
                // Half-open ranges leave no overlap; angles between 318° and 42° fall through to
                // -2.
                if (ang >= A0[i] && ang < A1[i])
                {
                    Item it = _items[i];
                    if (it == null || !it.Shown)
                    {
                        return -2;
                    }
                    return i;
                }
            }
            return -2;
        }

        /// <summary>
        /// Writes the font size (at least 8) and colour into the shared style before every draw, so
        /// each call sets its own look.
        /// </summary>
        private static void Label(Rect r, string text, GUIStyle st, Color col, float size)
        {
            st.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
            st.normal.textColor = col;
            GUI.Label(r, text, st);
        }

        // ── Текстури ──────────────────────────────────────────────────────────────

        private static void Textures(float s)
        {
            // The styles copy GUI.skin, which is read here inside OnGUI; they are made once.
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true, richText = true };
                _sub = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
                _desc = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
            }
            // Перемальовуються лише при зміні масштабу.
            if (Mathf.Abs(_texScale - s) < 0.01f && _seg != null)
            {
                return;
            }
            // Old textures are destroyed before new ones are assigned, so a scale change does not
            // leak them.
            Free();
            _texScale = s;
            float k = s * TexK;
            // Example at s = 1: k = 0.65, and the texture is ceil(210.6) = 211 pixels square,
            // stretched to 324 on screen.
            int sz = Mathf.CeilToInt(324f * k);
            _seg = new Texture2D[12];
            for (int i = 0; i < 6; i++)
            {
                bool hugin = i < 3;
                _seg[i * 2] = Ring(sz, k, A0[i], A1[i], hugin ? HFill : MFill, hugin ? HLine : MLine);
                _seg[i * 2 + 1] = Ring(sz, k, A0[i], A1[i], hugin ? HHot : MHot, hugin ? HLine : MLine);
            }
            // The centre and button textures are built at the full scale, not reduced by TexK.
            int cs = Mathf.CeilToInt(128f * s);
            _centre = Disc(cs, CFill, CLine);
            _centreHot = Disc(cs, CHot, Gold);
            _btn = Box(Mathf.CeilToInt(BtnW * s), Mathf.CeilToInt(BtnH * s), new Color(0.20f, 0.18f, 0.14f, 0.97f), Gold, 2f * s);
            _btnHot = Box(Mathf.CeilToInt(BtnW * s), Mathf.CeilToInt(BtnH * s), new Color(0.32f, 0.27f, 0.18f, 0.98f), Gold, 3f * s);
            // The panel is a fixed 64×32 texture stretched over the bar.
            _panel = Box(64, 32, PanelFill, PanelLine, 1.5f);
        }

        private static void Free()
        {
            if (_seg != null)
            {
                for (int i = 0; i < _seg.Length; i++)
                {
                    if (_seg[i] != null)
                    {
                        Destroy(_seg[i]);
                    }
                }
            }
            foreach (Texture2D t in new[] { _centre, _centreHot, _btn, _btnHot, _panel })
            {
                if (t != null)
                {
                    Destroy(t);
                }
            }
        }

        private static Texture2D Ring(int size, float s, float a0, float a1, Color fill, Color line)
        {
            // Hidden and not saved, so the textures live only until Free destroys them.
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[size * size];
            float center = size * 0.5f;
            float r0 = R1 * s;
            float r1 = R2 * s;
            float halfGap = 2.5f * s;          // проміжок між сусідніми сегментами
            float outline = 2f * s;           // товщина обводки

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - center;
                    // Texture rows count up from the bottom, so y is flipped to make dy grow
                    // downward like GUI coordinates and keep the angles equal to HitTest's.
                    float dy = size - 1 - y + 0.5f - center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float ang = Mathf.Atan2(dx, -dy) * Mathf.Rad2Deg;
                    if (ang < 0f)
                    {
                        ang += 360f;
                    }
                    // Positive inside the ring: the pixel distance to the nearer of the inner and
                    // outer edges.
                    float dr = Mathf.Min(r - r0, r1 - r);
                    // The angular distance is turned into pixels at radius r, then the half-gap
                    // is subtracted. This leaves an even-width gap between neighbouring segments
                    // at every radius.
                    float da = Mathf.Min(ang - a0, a1 - ang) * Mathf.Deg2Rad * r - halfGap;
                    // Signed distance to the nearest segment border; the outline band is where it
                    // is below the outline width.
                    float edge = Mathf.Min(dr, da);
                    if (edge < -1f)
                    {
                        px[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    // Alpha rises from 0 at one pixel outside to 1 on the border, which softens
                    // the edges.
                    float a = Mathf.Clamp01(edge + 1f);
                    Color col = edge < outline ? line : fill;
                    col.a *= a;
                    px[y * size + x] = col;
                }
            }
            t.SetPixels32(px);
            // No mipmaps, and the CPU-side copy is released after upload.
            t.Apply(false, true);
            return t;
        }

        private static Texture2D Disc(int size, Color fill, Color line)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[size * size];
            float center = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - center;
                    float dy = y + 0.5f - center;
                    // Distance inside a circle of radius center-1; the 2.5-pixel outline width
                    // does not scale.
                    float e = (center - 1f) - Mathf.Sqrt(dx * dx + dy * dy);
                    if (e < -1f)
                    {
                        px[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    Color col = e < 2.5f ? line : fill;
                    col.a *= Mathf.Clamp01(e + 1f);
                    px[y * size + x] = col;
                }
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        private static Texture2D Box(int w, int h, Color fill, Color line, float edge)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[w * h];
            // The corner radius is 18% of the shorter side.
            float inner = Mathf.Min(w, h) * 0.18f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Distance beyond the straight part of the box on each axis; it is nonzero
                    // only in the corners, which rounds them.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - w * 0.5f) - (w * 0.5f - inner), 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - h * 0.5f) - (h * 0.5f - inner), 0f);
                    float e = inner - Mathf.Sqrt(dx * dx + dy * dy);
                    // Also limited by the distance to the texture border, so the edge stays crisp
                    // along the straight sides.
                    float s = Mathf.Min(e, Mathf.Min(Mathf.Min(x + 0.5f, w - x - 0.5f), Mathf.Min(y + 0.5f, h - y - 0.5f)));
                    if (s < 0f)
                    {
                        px[y * w + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    Color col = s < edge ? line : fill;
                    col.a *= Mathf.Clamp01(s + 0.5f);
                    px[y * w + x] = col;
                }
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }
    }

    // Поки колесо відкрите, гра вважає, що відкрите вікно.
    [HarmonyPatch(typeof(StoreGui), "IsVisible")]
    internal static class OrdersMenuAsWindowPatch
    {
        /// <summary>
        /// Runs after the original and only ever raises the result to true; otherwise the game's
        /// value is kept.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (OrdersMenu.Shields)
            {
                __result = true;
            }
        }
    }

    // Клік по колесу не б'є зброєю й не ставить блок.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class OrdersMenuNoSwingPatch
    {
        /// <summary>
        /// Runs before SetControls and clears every attack and block flag for the local player
        /// while Shields is true; other players' input passes through.
        /// </summary>
        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            if (!OrdersMenu.Shields || __instance != Player.m_localPlayer)
            {
                return;
            }
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        }
    }
}

/*
 * Builds a tabbed overlay window on its own screen-space canvas and runs it, borrowing the
 * inventory GUI's font, parchment sprite, buttons and scrollbar so the window looks like the
 * game's own. Open builds the window once, then Show destroys every row under the scroll content
 * and writes the chosen page back through a few helpers (Para, Header, ActionRow, KeyRow, the
 * grids). Those helpers append to _content, or to the outfit side column while _into is set.
 * Update closes the book when the inventory or menu opens, hands the keyboard to Capture while a
 * binding is recorded, and at most once a second re-reads the Live lines and fits the panel again.
 * Button actions mostly redraw with Show(tab, true), which keeps the scroll position, and the
 * static page state (_tab, _capturing, _editing, _dressMunin) carries over between openings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // The book of ravens: a tabbed window for the ravens' gifts, trust, outfits
    // and key bindings.
    internal static class RavenBook
    {
        /// <summary>
        /// Indexes into TabNames and _tabs. Show's switch handles 0 and 1 by literal and these
        /// three by name, and any index it does not list falls through to the keys page.
        /// </summary>
        private const int TrustTab = 2;
        private const int OutfitTab = 3;
        private const int KeysTab = 4;
        /// <summary>
        /// Hex colours used two ways: inside TMP rich-text colour tags, and parsed by ColorUtility
        /// in Para and OutfitSide.
        /// </summary>
        private const string Gold = "#E6C77C";
        /// <summary>
        /// The grey for secondary text. Para turns any colour string it cannot parse into white.
        /// </summary>
        private const string Grey = "#B8B8B8";

        /// <summary>
        /// The tab captions in index order. Its length sets how many tab buttons Build makes, so
        /// the order must match the indexes that Show dispatches on.
        /// </summary>
        private static readonly string[] TabNames = { "Дари", "Мої ворони", "Довіра", "Вбрання", "Клавіші" };

        /// <summary>
        /// The canvas root. It is null until Build succeeds and is set back to null when Build
        /// throws, so a later Open tries to build again. IsOpen is read from its active state.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The scroll content that holds every row of the current page. Show destroys its children
        /// and fills it again.
        /// </summary>
        private static RectTransform _content;
        /// <summary>
        /// The scroll rect over the viewport. Show sets its normalized position to 1 to jump to the
        /// top of a freshly opened page.
        /// </summary>
        private static ScrollRect _scroll;
        /// <summary>
        /// One button per TabNames entry. The button of the current tab is made non-interactable,
        /// which marks it as the selected one.
        /// </summary>
        private static Button[] _tabs;
        /// <summary>
        /// The button that clears all bindings. Show makes it visible only on the keys page.
        /// </summary>
        private static Button _resetKeys;
        /// <summary>
        /// The font and material taken from an inventory label. While they are null, new labels
        /// keep the TMP defaults.
        /// </summary>
        private static TMP_FontAsset _font;
        private static Material _fontMat;
        /// <summary>
        /// The current page index. It is not reset by Close, so the book reopens on the last page
        /// it showed, unless OpenTrust sets it first.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Id of the binding being recorded, or null. While it is non-null, Update sends every
        /// frame to Capture. It is cleared on open, on close, on a tab click and after every
        /// capture outcome.
        /// </summary>
        private static string _capturing;
        /// <summary>
        /// Unscaled time of the next Renew and Fit pass, moved one second ahead each time the pass
        /// runs.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// The list of bindable keys, built on the first capture and reused afterwards, because
        /// building it scans the whole KeyCode enum.
        /// </summary>
        private static KeyCode[] _captureKeys;
        // The outfit stage on the page is dressed as whichever raven it is here for.
        private static bool _dressMunin;
        // The entry being fitted right now, remembered across redraws.
        private static string _editing;
        // Where new pieces are added on the page while it is being written.
        private static Transform _into;
        /// <summary>
        /// Labels paired with functions that produce their text. Renew rewrites these labels in
        /// place. Show clears the list on every draw, because the labels it points at are destroyed
        /// with the old page.
        /// </summary>
        private static readonly List<KeyValuePair<TMP_Text, Func<string>>> Live =
            new List<KeyValuePair<TMP_Text, Func<string>>>();
        /// <summary>
        /// The label showing the current fit numbers. OutfitSide sets it, and the nudge buttons
        /// rewrite it directly so a nudge does not redraw the page.
        /// </summary>
        private static TMP_Text _fitLabel;

        /// <summary>
        /// The panel and the screen it sits on, kept so the window can be sized again after it is
        /// built.
        /// </summary>
        private static RectTransform _panel;
        /// <summary>
        /// The full-screen dim layer. Its rect is the room that Fit measures the panel against.
        /// </summary>
        private static RectTransform _screen;
        /// <summary>
        /// The default size, used until the config sets SizePct.
        /// </summary>
        private static float _sizePct = 90f;
        /// <summary>
        /// The frame on which the last key was bound, so that key runs nothing on that same frame.
        /// </summary>
        private static int _boundFrame = -1;
        /// <summary>
        /// The icon under the pointer and the box that shows its text beside the pointer.
        /// </summary>
        private static RavenBookHover _hover;
        /// <summary>
        /// The last pointer position. Update passes it back to HoverMove so the hovered text is
        /// read again even while the pointer is still.
        /// </summary>
        private static Vector2 _hoverAt;
        /// <summary>
        /// The hover box and its label. Both are null before Build, and HoverMove returns early in
        /// that case.
        /// </summary>
        private static RectTransform _tip;
        private static TMP_Text _tipText;
        /// <summary>
        /// Box width in canvas units. The text wraps 20 units narrower, which matches the 10-unit
        /// side insets set on the label in Build.
        /// </summary>
        private const float TipWidth = 340f;

        /// <summary>
        /// Uses activeInHierarchy, so the book counts as closed both before Build and while the
        /// root is inactive.
        /// </summary>
        internal static bool IsOpen { get { return _root != null && _root.activeInHierarchy; } }

        /// <summary>
        /// Window size in percent of the game's own interface scale. Set from the config, and a
        /// change applies at once to an open book.
        /// </summary>
        internal static float SizePct
        {
            // Returns the stored percent, not the scale Fit actually applied after shrinking the
            // panel to fit the screen.
            get { return _sizePct; }
            // Fit returns at once while the panel is unbuilt, so a value set before the first Open
            // is just stored and applied when Open calls Fit.
            set { _sizePct = value; Fit(); }
        }

        /// <summary>
        /// True on the frame a shortcut was just recorded, so the key pressed to bind it does not
        /// also fire what it was bound to.
        /// </summary>
        internal static bool JustBound { get { return Time.frameCount == _boundFrame; } }

        /// <summary>
        /// The pointer came onto an icon: its text shows beside the pointer.
        /// </summary>
        internal static void HoverOn(RavenBookHover hover, Vector2 at)
        {
            // The icon is made current before the move, because HoverMove ignores every icon other
            // than the current one.
            _hover = hover;
            HoverMove(hover, at);
        }

        /// <summary>
        /// The text follows the pointer and is read again, so it can change while shown.
        /// </summary>
        internal static void HoverMove(RavenBookHover hover, Vector2 at)
        {
            // Moves from an icon that is no longer current are dropped, as is everything that
            // arrives before Build has made the box.
            if (hover == null || hover != _hover || _tip == null) return;
            _hoverAt = at;
            // Text is a delegate that is called on every move, so the box can show a value that
            // changes while the pointer rests on the icon.
            string text = hover.Text != null ? hover.Text() : null;
            // An icon with nothing to say shows no box.
            if (string.IsNullOrEmpty(text)) { _tip.gameObject.SetActive(false); return; }
            // Assigned only when the text changes, so an unchanged text is not laid out again on
            // every frame.
            if (_tipText.text != text) _tipText.text = text;
            // The height is measured at the wrap width of 320, and 14 is added for the 7-unit top
            // and bottom insets. Example: text that measures 60 high gives a 340×74 box.
            float h = _tipText.GetPreferredValues(text, TipWidth - 20f, 0f).y;
            _tip.sizeDelta = new Vector2(TipWidth, h + 14f);
            // Right of the pointer and below it, or left of it on the right side of the screen, so
            // the box stays in view.
            bool left = at.x > Screen.width * 0.6f;
            // On an overlay canvas, world position equals screen pixels, so the pointer position
            // is used directly. Example: on a 1920-wide screen the switch comes at x 1152; a
            // pointer at x 1300 gets pivot (1, 1), with the box's right edge 14 pixels left of the
            // pointer and its top 14 below it.
            _tip.pivot = new Vector2(left ? 1f : 0f, 1f);
            _tip.position = new Vector3(at.x + (left ? -14f : 18f), at.y - 14f, 0f);
            _tip.gameObject.SetActive(true);
            // Moves the box to the end of the Screen children, so it draws over the panel, which
            // comes before it.
            _tip.SetAsLastSibling();
        }

        /// <summary>
        /// The pointer left the icon, or the icon went away: the box hides. A late exit from an
        /// icon no longer hovered changes nothing.
        /// </summary>
        internal static void HoverOff(RavenBookHover hover)
        {
            // Only the current icon can hide the box, so a late exit from an earlier icon leaves
            // the newer hover alone.
            if (hover != _hover) return;
            _hover = null;
            if (_tip != null) _tip.gameObject.SetActive(false);
        }

        // The panel at the configured size, made smaller when its 900×640 would not fit the
        // screen it sits on.
        private static void Fit()
        {
            // Nothing to size before Build has set _panel.
            if (_panel == null) return;
            // Example: SizePct 90 gives k 0.9.
            float k = _sizePct / 100f;
            Rect room = _screen != null ? _screen.rect : new Rect(0f, 0f, 0f, 0f);
            // Before the first layout the screen has no size yet; the configured size stands.
            if (room.width > 0f && room.height > 0f) k = Mathf.Min(k, Mathf.Min(room.width / 900f, room.height / 640f));
            // Scales the panel rather than resizing it, so every offset and row width inside stays
            // in the 900×640 design units.
            _panel.localScale = new Vector3(k, k, 1f);
        }
        /// <summary>
        /// True only while the book is open and a binding is being recorded.
        /// </summary>
        internal static bool Capturing { get { return IsOpen && _capturing != null; } }

        internal static void Toggle()
        {
            // Switches between the two states: closes the book if it is open, otherwise opens it.
            if (IsOpen) Close(); else Open();
        }

        // Opens the page where birds are set up, for the first-talk prompt.
        internal static void OpenTrust()
        {
            // Sets the page before Open, so that Open's own Show lands on the trust tab.
            _tab = TrustTab;
            Open();
        }

        internal static void Open()
        {
            // Build borrows from the inventory GUI and the pages read the local player's ravens,
            // so without either of them the book is not opened.
            if (InventoryGui.instance == null || Player.m_localPlayer == null) return;
            // Builds only once. If building failed it left _root null, so the second check stops
            // here and the next Open tries again.
            if (_root == null) Build();
            if (_root == null) return;
            // A capture left from an earlier opening is dropped, so the book opens listening to no
            // key.
            _capturing = null;
            _root.SetActive(true);
            _root.transform.SetAsLastSibling();
            // Fit runs before the page is drawn, so the scale matches the screen as it is at this
            // moment.
            Fit();
            // Drawn without refresh, so the page opens scrolled to the top.
            Show(_tab);
        }

        internal static void Close()
        {
            _capturing = null;
            // Stops the outfit preview and hides the hover box. Passing _hover always matches the
            // current icon, so the box is cleared.
            OutfitStage.Close();
            HoverOff(_hover);
            if (_root != null) _root.SetActive(false);
        }

        internal static void Update()
        {
            // Nothing is done while the book is closed.
            if (!IsOpen) return;
            // The book gives way when the player is gone or the inventory or the menu shows, so
            // two windows never share the screen.
            if (Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                Close();
                return;
            }
            // While recording, every key goes to Capture, including Escape, which there cancels
            // the recording instead of closing the book.
            if (_capturing != null)
            {
                Capture();
                return;
            }
            // Escape closes the book only when no binding is being recorded.
            if (RavenKeys.Down(KeyCode.Escape))
            {
                Close();
                return;
            }
            // The outfit preview is kept running only while its page is the current one.
            if (_tab == OutfitTab) TickOutfit();
            // The hovered icon's text is read every frame, where the pointer last was.
            if (_hover != null) HoverMove(_hover, _hoverAt);
            // Unscaled time keeps this once-a-second pass running while game time is paused or
            // slowed.
            if (Time.unscaledTime >= _nextRefresh)
            {
                // The next pass is due one second from now.
                _nextRefresh = Time.unscaledTime + 1f;
                Renew();
                // A changed screen size is caught here too.
                Fit();
            }
        }

        private static void Build()
        {
            // Any exception while building is caught below, and the half-made root is destroyed,
            // so Open never shows a partial window.
            try
            {
                // Fonts and widgets are borrowed from the inventory.
                InventoryGui gui = InventoryGui.instance;
                // The font source is the recipe name label, or the player name label when there is
                // no recipe label.
                TMP_Text shared = gui.m_recipeName != null ? gui.m_recipeName : gui.m_playerName;
                if (shared != null)
                {
                    _font = shared.font;
                    _fontMat = shared.fontSharedMaterial;
                }

                // The root carries its own Canvas, scaler and raycaster, so the book does not
                // depend on the inventory's canvas being active.
                _root = new GameObject("RavenWatch_Book", typeof(RectTransform));
                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // An overlay canvas with a higher sorting order draws above those with lower ones,
                // so the book sits over most other interface.
                canvas.sortingOrder = 30000;
                CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
                // Copies the scaler settings of the inventory's canvas, so the 900×640 panel comes
                // out at the same interface scale as the game's own windows.
                CanvasScaler parent = gui.GetComponentInParent<CanvasScaler>();
                if (parent != null)
                {
                    scaler.uiScaleMode = parent.uiScaleMode;
                    scaler.referenceResolution = parent.referenceResolution;
                    scaler.screenMatchMode = parent.screenMatchMode;
                    scaler.matchWidthOrHeight = parent.matchWidthOrHeight;
                    scaler.scaleFactor = parent.scaleFactor;
                    scaler.referencePixelsPerUnit = parent.referencePixelsPerUnit;
                }
                else
                {
                    // Without a parent scaler, falls back to a 1920×1080 reference with width and
                    // height weighted equally.
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    scaler.referenceResolution = new Vector2(1920, 1080);
                    scaler.matchWidthOrHeight = 0.5f;
                }
                _root.AddComponent<GraphicRaycaster>();
                // The root outlives scene loads, which matches keeping it in static fields across
                // loads.
                UnityEngine.Object.DontDestroyOnLoad(_root);

                // The Screen layer stretches over the whole canvas and holds the dim image, the
                // panel and the hover box.
                RectTransform screen = Rect("Screen", _root.transform);
                Stretch(screen, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                Image dim = screen.gameObject.AddComponent<Image>();
                // A 45% black veil behind the panel. As an Image it is also a raycast target
                // across the whole screen.
                dim.color = new Color(0f, 0f, 0f, 0.45f);

                // The panel is centred at a fixed 900×640. Only its scale changes, through Fit.
                RectTransform panel = Rect("Panel", screen);
                _screen = screen;
                _panel = panel;
                panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
                panel.sizeDelta = new Vector2(900, 640);
                Image back = panel.gameObject.AddComponent<Image>();
                // Takes the crafting panel's parchment sprite and its slicing settings. If there
                // is none, a plain dark brown is used.
                Image parchment = gui.m_crafting != null ? gui.m_crafting.GetComponent<Image>() : null;
                if (parchment != null && parchment.sprite != null)
                {
                    back.sprite = parchment.sprite;
                    back.type = parchment.type;
                    back.color = parchment.color;
                    back.pixelsPerUnitMultiplier = parchment.pixelsPerUnitMultiplier;
                }
                else
                {
                    back.color = new Color(0.12f, 0.09f, 0.07f, 0.96f);
                }

                TMP_Text title = Text(panel, "КНИГА ВОРОНІВ", 30f, TextAlignmentOptions.Center, Color.white);
                // The title stretches across the top, 20 units in from each side and between 14
                // and 58 below the top edge.
                Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                    new Vector2(20f, -58f), new Vector2(-20f, -14f));
                title.fontStyle = FontStyles.Bold;

                _tabs = new Button[TabNames.Length];
                for (int i = 0; i < TabNames.Length; i++)
                {
                    // A per-iteration copy. A for loop shares one variable across iterations, so
                    // without the copy every tab would open the index the loop ended on.
                    int tab = i;
                    Button button = CloneButton(gui.m_tabCraft, panel, TabNames[i],
                        delegate { _capturing = null; Show(tab); });
                    RectTransform r = (RectTransform)button.transform;
                    r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                    r.pivot = new Vector2(0f, 1f);
                    r.sizeDelta = new Vector2(160, 40);
                    // Each tab is 160 wide and 168 apart, which leaves an 8-unit gap. The fifth
                    // tab starts at 24 + 4·168 = 696 and ends at 856, inside the 900-wide panel.
                    r.anchoredPosition = new Vector2(24f + i * 168f, -64f);
                    _tabs[i] = button;
                }

                RectTransform viewport = Rect("Viewport", panel);
                // The viewport leaves 72 at the bottom for the buttons (18 up, 44 high), 114 at
                // the top for the title and the tabs (the tabs end 104 down), and 44 at the right
                // for the scrollbar.
                Place(viewport, Vector2.zero, Vector2.one, new Vector2(24f, 72f), new Vector2(-44f, -114f));
                // Clips rows to the viewport while they scroll past its edges.
                viewport.gameObject.AddComponent<RectMask2D>();
                Image viewportBg = viewport.gameObject.AddComponent<Image>();
                viewportBg.color = new Color(0f, 0f, 0f, 0.25f);

                // Content is anchored to the top and stretches across the full viewport width. Its
                // height comes from the size fitter below.
                _content = Rect("Content", viewport);
                _content.anchorMin = new Vector2(0f, 1f);
                _content.anchorMax = new Vector2(1f, 1f);
                _content.pivot = new Vector2(0.5f, 1f);
                _content.sizeDelta = Vector2.zero;
                // The layout group sets each row's width and preferred height, and stacks the rows
                // with 6 units between them inside 14/12 padding.
                VerticalLayoutGroup layout = _content.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(14, 14, 12, 12);
                layout.spacing = 6f;
                layout.childControlHeight = true;
                layout.childControlWidth = true;
                layout.childForceExpandHeight = false;
                layout.childForceExpandWidth = true;
                ContentSizeFitter size = _content.gameObject.AddComponent<ContentSizeFitter>();
                // Makes the content exactly as tall as its rows, so the scroll range matches the
                // page.
                size.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                _scroll = viewport.gameObject.AddComponent<ScrollRect>();
                _scroll.viewport = viewport;
                _scroll.content = _content;
                _scroll.horizontal = false;
                _scroll.vertical = true;
                _scroll.movementType = ScrollRect.MovementType.Clamped;
                // Scroll distance per wheel step.
                _scroll.scrollSensitivity = 120f;

                // The recipe list's own scrollbar, cloned and pointed at our viewport.
                if (gui.m_recipeListScroll != null)
                {
                    // A copy of the recipe list scrollbar, with gamepad hints removed and placed
                    // in the 16-unit strip beside the viewport.
                    GameObject bar = UnityEngine.Object.Instantiate(gui.m_recipeListScroll.gameObject, panel, false);
                    bar.name = "Scrollbar";
                    StripGamepad(bar);
                    RectTransform r = (RectTransform)bar.transform;
                    Place(r, new Vector2(1f, 0f), new Vector2(1f, 1f),
                        new Vector2(-40f, 72f), new Vector2(-24f, -114f));
                    Scrollbar scrollbar = bar.GetComponent<Scrollbar>();
                    // Bottom-to-top matches the scroll rect's vertical value, where 1 is the top
                    // of the page.
                    scrollbar.direction = Scrollbar.Direction.BottomToTop;
                    _scroll.verticalScrollbar = scrollbar;
                    _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
                }

                // Close is passed directly as the click action.
                Button close = CloneButton(gui.m_craftButton, panel, "Закрити", Close);
                Bottom(close, -24f, 170f);
                // Clears every binding and redraws the keys page from the top.
                _resetKeys = CloneButton(gui.m_craftButton, panel, "Прибрати всі клавіші", delegate
                {
                    RavenKeys.ClearAll();
                    Show(KeysTab);
                });
                // Close spans 24 to 194 from the right edge and the reset button spans 204 to 464,
                // leaving a 10-unit gap between them.
                Bottom(_resetKeys, -204f, 260f);

                // The hover box, last on the screen so it draws over the panel. It never takes
                // the pointer, or it would end the hover it shows.
                _tip = Rect("Tip", screen);
                // Anchored at the bottom-left corner, so that setting position in HoverMove is all
                // that places it.
                _tip.anchorMin = _tip.anchorMax = Vector2.zero;
                Image tipBack = _tip.gameObject.AddComponent<Image>();
                tipBack.color = new Color(0.05f, 0.04f, 0.03f, 0.94f);
                tipBack.raycastTarget = false;
                // The box label, inset 10 units at the sides and 7 at the top and bottom, matching
                // the width and height sums in HoverMove.
                _tipText = Text(_tip, "", 16f, TextAlignmentOptions.TopLeft, Color.white);
                Stretch(_tipText.rectTransform, Vector2.zero, Vector2.one, new Vector2(10f, 7f), new Vector2(-10f, -7f));
                _tip.gameObject.SetActive(false);

                // The window stays hidden until Open activates it.
                _root.SetActive(false);
            }
            catch (Exception e)
            {
                // The error is logged through the plugin when it exists, and the root is removed,
                // so the next Open builds from scratch.
                if (Plugin.Instance != null) Plugin.Instance.Log("Book of ravens could not be built: " + e);
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        // A button pinned to the panel's bottom corner.
        private static void Bottom(Button b, float right, float width)
        {
            // Anchor and pivot sit at the bottom-right corner. A negative right value moves the
            // button left from the edge, and it is lifted 18 units above the panel bottom.
            // Example: Bottom(close, -24, 170) covers 194 to 24 units from the right edge.
            RectTransform r = (RectTransform)b.transform;
            r.anchorMin = r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(1f, 0f);
            r.sizeDelta = new Vector2(width, 44f);
            r.anchoredPosition = new Vector2(right, 18f);
        }

        /// <summary>
        /// A page opened by choice is drawn fresh and starts at the top.
        /// </summary>
        private static void Show(int tab)
        {
            Show(tab, false);
        }

        // Tearing the page down snapped its scroll back to the top on every action,
        // so actions redraw in place and hold the reader where they were.
        private static void Show(int tab, bool refresh)
        {
            if (_content == null) return;
            // The scroll offset is taken before the rows are destroyed, because a refresh puts it
            // back afterwards.
            float held = _content.anchoredPosition.y;
            _tab = tab;
            for (int i = 0; i < _tabs.Length; i++)
                if (_tabs[i] != null) _tabs[i].interactable = i != tab;
            if (_resetKeys != null) _resetKeys.gameObject.SetActive(tab == KeysTab);
            // Clears Live because its labels die with the old rows, and the new page adds its own.
            Live.Clear();
            // The preview runs only for the outfit page.
            if (tab != OutfitTab) OutfitStage.Close();
            // Goes from the last child to the first, so the indexes still to be visited are not
            // shifted by the destroy calls.
            for (int i = _content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            switch (tab)
            {
                case 0: PageAbilities(); break;
                case 1: PageRavens(); break;
                case TrustTab: PageTrust(); break;
                case OutfitTab: PageOutfits(); break;
                default: PageKeys(); break;
            }
            // Forces the layout now, so the content height is right before the scroll position is
            // set in this same call.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            // A refresh puts the earlier offset back, so an action leaves the reader where they
            // were.
            if (refresh) _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, held);
            else if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// The gifts page: a description of each gift per raven, plus a live status line for the
        /// ravens currently worn.
        /// </summary>
        private static void PageAbilities()
        {
            ItemDrop.ItemData munin, hugin;
            // The out parameters come in order Hugin, then Munin.
            RavenItem.Worn(Player.m_localPlayer, out hugin, out munin);
            Para("Дари воронів викликаються з кругового меню (<color=" + Gold + ">G</color> → Ворони) або клавішами з вкладки «Клавіші». Кожен коштує сили ворона й має перезарядку.", 17f, Grey);
            // Hugin's section comes first, then Munin's.
            bool[] sections = { false, true };
            foreach (bool isMunin in sections)
            {
                Header(isMunin, isMunin ? "Мунін — ворон пам'яті, бойовий" : "Хугін — ворон думки, мандрівний");
                // Status lines are added only for a raven that is worn, since there is nothing
                // live to report otherwise.
                bool live = (isMunin ? munin : hugin) != null;
                foreach (RavenAbility ability in RavenAbilities.All)
                {
                    // Each section lists only its own raven's gifts from the shared list.
                    if (ability.Munin != isMunin) continue;
                    // The name and what it costs, at the start of the line — the rest is read.
                    string line = "<b>" + ability.Name + "</b>"
                        + "   <color=" + Gold + ">−" + RavenAbilities.R(ability.Cost())
                        + " сили · перезарядка " + RavenAbilities.Span(ability.Cooldown())
                        + (ability.Lasts() > 0f ? " · діє " + RavenAbilities.Span(ability.Lasts()) : "") + "</color>";
                    // The power's own picture leads every line about it.
                    IconPara(AbilityIcons.For(ability.Id, ability.Munin), line, 20f);
                    // The long description, in grey under the name line.
                    Para(ability.Long(), 17f, Grey);
                    if (live)
                    {
                        // The delegate keeps this ability, and Renew calls it again once a second
                        // while the page stays open.
                        RavenAbility row = ability;
                        LivePara(delegate { return "Зараз: " + RavenSkills.Status(row); }, 15f, "#9FD49F");
                    }
                }
            }
        }

        /// <summary>
        /// The ravens page: the worn ravens with their perks, the lost ravens that can be brought
        /// back, and a note about bonuses and flaws.
        /// </summary>
        private static void PageRavens()
        {
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(Player.m_localPlayer, out hugin, out munin);

            // This line appears only when neither raven is worn. Each worn raven still gets its
            // own section below.
            if (hugin == null && munin == null)
                Para("Зараз на тобі нема жодного ворона. Хугіна й Муніна продає Хальдор; носять їх у слоті пояса.", 18f, Grey);

            if (hugin != null)
            {
                // The rank and level in the header are read once per draw. Only the perk text
                // under it is refreshed by Renew.
                Header(false, "Хугін на твоєму плечі — " + Trust.Rank(false, Trust.Level(hugin)) + " (" + Trust.Level(hugin) + ")");
                LivePara(delegate { return Perks.Describe(hugin); }, 17f, "#FFFFFF");
            }
            if (munin != null)
            {
                Header(true, "Мунін на твоєму плечі — " + Trust.Rank(true, Trust.Level(munin)) + " (" + Trust.Level(munin) + ")");
                LivePara(delegate { return Perks.Describe(munin); }, 17f, "#FFFFFF");
            }

            // Copies kept in the profile of ravens not with you, brought back at the stones for trophies.
            List<Backup.Lost> gone = Backup.Ravens(Player.m_localPlayer).FindAll(l => !l.WithYou);
            // The heading appears only when there is something under it.
            if (gone.Count > 0) Header(false, "Втрачені ворони — повертаються біля Жертовних каменів", false);
            foreach (Backup.Lost lost in gone)
            {
                // The id is copied for the closure, so the button restores the right copy after
                // the loop has moved on.
                string id = lost.Id;
                // The gold part has three cases. DaysLeft above 0 shows the rest time; otherwise a
                // set Price shows its name and count; otherwise the cost is the boss trophies.
                // Example: DaysLeft 2 shows the two-day rest, whatever the price.
                ActionRow(Plugin.RavenName(lost.Munin) + " — " + Trust.Rank(lost.Munin, lost.Level) + " (" + lost.Level + ")   <color=" + Gold + ">"
                    + (lost.DaysLeft > 0 ? "відпочиває ще " + lost.DaysLeft + " дн." : lost.Price != null ? lost.Price.Name + " ×" + lost.Price.Count : "трофеї боса") + "</color>",
                    "Повернути", delegate { Act(delegate { return Backup.Restore(Player.m_localPlayer, id); }); Show(1, true); });
            }

            // Drawn without the raven icon, because it applies to both ravens.
            Header(false, "Бонуси й мінуси", false);
            Para("Кожен ворон при покупці отримує один випадковий бонус і один мінус, і бувають вони дуже різні. Не подобається, що випало? Камінь долі ворона (у Хальдора) перекине їх наново.", 17f, Grey);
        }

        // The raven's outfit: a live picture of the raven, what it wears, and the
        // grid of everything it can wear.
        private static void PageOutfits()
        {
            // The outfit page: a raven chooser, the preview next to the worn list and fitting
            // controls, then a grid of items per slot.
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(player, out hugin, out munin);
            // With no raven worn, there is nothing to dress and nothing for the preview to show.
            if (hugin == null && munin == null)
            {
                // The preview is stopped first, then the page shows only the note below.
                OutfitStage.Close();
                Para("Зараз на тобі нема жодного ворона. Посади ворона на плече (у слот пояса), щоб його вбрати.", 18f, Grey);
                return;
            }
            // Keeps the choice on a raven that is present. Example: only Munin worn and
            // _dressMunin false makes it true, and the case where neither is worn has already
            // returned.
            if (_dressMunin && munin == null) _dressMunin = false;
            if (!_dressMunin && hugin == null) _dressMunin = true;
            // A local copy, so the delegates and drawing below use the choice as it stood when the
            // page was drawn.
            bool dressMunin = _dressMunin;
            ItemDrop.ItemData item = dressMunin ? munin : hugin;

            // Having both, choosing which to dress.
            if (hugin != null && munin != null)
            {
                // A centred row holding one button per raven.
                RectTransform pick = Rect("Pick", _content);
                HorizontalLayoutGroup row = pick.gameObject.AddComponent<HorizontalLayoutGroup>();
                row.spacing = 10f;
                row.childAlignment = TextAnchor.MiddleCenter;
                row.childControlWidth = true;
                row.childControlHeight = true;
                row.childForceExpandWidth = false;
                row.childForceExpandHeight = false;
                foreach (bool m in new[] { false, true })
                {
                    // Choosing a raven also drops the piece being fitted, since that piece
                    // belonged to the other raven's outfit.
                    bool who = m;
                    Button b = CloneButton(InventoryGui.instance.m_tabCraft, pick,
                        Plugin.RavenName(who), delegate { _dressMunin = who; _editing = null; Show(OutfitTab, true); });
                    // The raven already being dressed has its button disabled.
                    b.interactable = who != dressMunin;
                    LayoutElement le = b.gameObject.AddComponent<LayoutElement>();
                    le.preferredWidth = 200f;
                    le.minHeight = 38f;
                    le.preferredHeight = 38f;
                }
            }

            Header(dressMunin, Plugin.RavenName(dressMunin) + " — вбрання");
            // Tuning mode skips the trust gate. Otherwise the settled trust level has to reach
            // WardrobeLevel.
            bool writable = Outfits.Tuning || Trust.SettledLevel(item) >= Outfits.WardrobeLevel;
            if (!writable)
            {
                // Not trusted enough yet: the stage is closed and a locked note shown instead.
                OutfitStage.Close();
                // The locked note fills the same height as the preview would, so the page keeps
                // its shape.
                RectTransform v = Rect("Locked", _content);
                v.gameObject.AddComponent<LayoutElement>().preferredHeight = PreviewSize;
                Image vBack = v.gameObject.AddComponent<Image>();
                vBack.color = new Color(0.08f, 0.065f, 0.05f, 1f);
                TMP_Text note = Text(v, (dressMunin
                    ? "«Тільки спробуй щось на мене натягнути. Без пальців лишишся.»"
                    : "«Ще рано мене вбирати. Спершу доведи, що з тобою не соромно показатися на людях.»") +
                    "\n\n<size=70%><color=" + Grey + ">" + Plugin.RavenName(dressMunin) + " ще не довіряє тобі настільки, " +
                    "щоб дати себе вдягнути. Вбрання відкриється на " + Outfits.WardrobeLevel +
                    "-му рівні довіри.</color></size>",
                    22f, TextAlignmentOptions.Center, new Color(0.9f, 0.78f, 0.49f));
                // The note is inset 40 units at the sides and 20 at the top and bottom.
                Stretch(note.rectTransform, Vector2.zero, Vector2.one, new Vector2(40, 20), new Vector2(-40, -20));
                // A locked raven shows no worn list and no grid.
                return;
            }

            // Two columns: the picture on the left, what is worn and the fitting
            // controls on the right.
            RectTransform top = Rect("Top", _content);
            // A row whose children take their own preferred widths, so the preview keeps its fixed
            // square and the side column takes the rest.
            HorizontalLayoutGroup topLayout = top.gameObject.AddComponent<HorizontalLayoutGroup>();
            topLayout.spacing = 16f;
            topLayout.childAlignment = TextAnchor.UpperLeft;
            topLayout.childControlWidth = true;
            topLayout.childControlHeight = true;
            topLayout.childForceExpandWidth = false;
            topLayout.childForceExpandHeight = false;

            RectTransform preview = Rect("Preview", top);
            LayoutElement previewSize = preview.gameObject.AddComponent<LayoutElement>();
            // The preview is held at a 340-unit square at both minimum and preferred size, so the
            // layout cannot shrink it.
            previewSize.minWidth = previewSize.preferredWidth = PreviewSize;
            previewSize.minHeight = previewSize.preferredHeight = PreviewSize;
            Image previewBack = preview.gameObject.AddComponent<Image>();
            previewBack.color = new Color(0.08f, 0.065f, 0.05f, 1f);

            // Only when the stage reports success does the preview get a picture of the stage's
            // texture. Otherwise the dark square stays empty.
            if (OutfitStage.Show(dressMunin, item == null ? 1 : Trust.ShownLevel(dressMunin, item)))
            {
                RawImage shot = Rect("Picture", preview).gameObject.AddComponent<RawImage>();
                Stretch(shot.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                shot.texture = OutfitStage.Texture;
                // The picture takes no pointer events.
                shot.raycastTarget = false;
            }

            RectTransform side = Rect("Side", top);
            VerticalLayoutGroup sideLayout = side.gameObject.AddComponent<VerticalLayoutGroup>();
            sideLayout.spacing = 6f;
            sideLayout.childControlHeight = true;
            sideLayout.childControlWidth = true;
            sideLayout.childForceExpandHeight = false;
            sideLayout.childForceExpandWidth = true;
            // The side column takes all width the preview leaves.
            side.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // While _into is set, Para, ActionRow, FitButtons and Text(Into...) add to the side
            // column. The finally block resets it, so rows drawn later go to _content even if
            // OutfitSide throws.
            _into = side;
            try { OutfitSide(dressMunin, item); } finally { _into = null; }

            // Per slot, everything listed and how much of it is open to this raven.
            List<Outfits.Entry> catalog = Outfits.Catalog();
            // Covers every slot value from Head to Neck inclusive. The grids go to _content, below
            // the two-column row.
            for (int slot = Outfits.Head; slot <= Outfits.Neck; slot++)
            {
                // A per-iteration copy of the loop variable for the delegates below, since the for
                // variable is shared.
                int Slot = slot;
                // Everything listed for this slot, and of that, what is open to the worn raven.
                // Example: 12 listed and 5 open gives the header count 5 of 12 and a note that 7
                // more will open.
                List<Outfits.Entry> all = catalog.FindAll(delegate (Outfits.Entry e) { return e.Slot == Slot && Outfits.Listed(e); });
                List<Outfits.Entry> entries = all.FindAll(delegate (Outfits.Entry e) { return Outfits.IsOpen(item, e); });
                // A slot with nothing listed gets no heading at all.
                if (all.Count == 0) continue;
                Header(dressMunin, (Slot == Outfits.Head ? "На голову" : "На шию") + " (" + entries.Count + " із " + all.Count + ")", false);
                if (entries.Count < all.Count)
                    Para(entries.Count == 0
                        ? "Поки нічого: відкриється з довірою."
                        : "Ще " + (all.Count - entries.Count) + " відкриються з довірою, частину ворон принесе від Одіна.", 14f, Grey);
                // The grid is drawn only when at least one piece is open.
                if (entries.Count > 0) OutfitGrid(entries, item, dressMunin);
            }
        }

        /// <summary>
        /// The parent for new rows: the side column while _into is set, otherwise the page content.
        /// </summary>
        private static Transform Into { get { return _into != null ? _into : _content; } }

        /// <summary>
        /// Side of the square preview, and also the height of the locked note.
        /// </summary>
        private const float PreviewSize = 340f;

        // What is worn in each slot, with buttons to take it off and, while tuning,
        // to fit the chosen piece.
        private static void OutfitSide(bool munin, ItemDrop.ItemData item)
        {
            // One line per slot: either nothing worn, or the worn piece with a button that sets
            // that slot to null and redraws.
            for (int i = Outfits.Head; i <= Outfits.Neck; i++)
            {
                int slot = i;
                // WornOpen gives the id worn in the slot and Find turns it into an entry. A null
                // result counts as nothing worn.
                Outfits.Entry worn = Outfits.Find(Outfits.WornOpen(item, slot));
                string name = slot == Outfits.Head ? "На голові" : "На шиї";
                if (worn == null) Para(name + ": нічого", 16f, Grey);
                else ActionRow(name + ": <color=" + Gold + ">" + worn.Name + "</color>", "Зняти",
                    delegate { Outfits.Choose(munin, slot, null); Show(OutfitTab, true); });
            }

            // _editing holds the piece last put on from the grid and survives redraws.
            Outfits.Entry editing = Outfits.Find(_editing);
            // Without tuning there are no fitting controls, only the usage hint.
            if (!Outfits.Tuning)
            {
                Para("Клікни річ нижче, щоб надіти її на ворона, ще раз — щоб зняти. " +
                     "Нові речі відкриваються з довірою.", 15f, Grey);
            }
            else if (editing != null && Outfits.WornOpen(item, editing.Slot) == editing.Prefab)
            {
                // The label is kept so that nudges can update it in place.
                Color gold;
                // The label colour comes from the Gold hex, the same one the rich-text tags use.
                ColorUtility.TryParseHtmlString(Gold, out gold);
                // Stored so that nudges can rewrite this label without a redraw.
                _fitLabel = Text(Into, FitText(editing), 15f, TextAlignmentOptions.TopLeft, gold);

                // Up/down and forward/back; size; lean, turn and roll.
                Outfits.Entry ed = editing;
                // Steps are 0.05 per move, ×1.10 or ÷1.10 for size, and 10° per tilt. Turn and
                // roll wrap at 360: RY 350 plus 15 gives 365 % 360 = 5.
                FitButtons(ed, new[] { "Вгору", "Вниз", "Вперед" }, new Action<Outfits.Fit>[] {
                    delegate (Outfits.Fit f) { f.Y += 0.05f; },
                    delegate (Outfits.Fit f) { f.Y -= 0.05f; },
                    delegate (Outfits.Fit f) { f.Z += 0.05f; } });
                FitButtons(ed, new[] { "Назад", "Більше", "Менше" }, new Action<Outfits.Fit>[] {
                    delegate (Outfits.Fit f) { f.Z -= 0.05f; },
                    delegate (Outfits.Fit f) { f.S *= 1.10f; },
                    delegate (Outfits.Fit f) { f.S /= 1.10f; } });
                FitButtons(ed, new[] { "Нахил вперед", "Нахил назад", "Поворот" }, new Action<Outfits.Fit>[] {
                    delegate (Outfits.Fit f) { f.RX += 10f; },
                    delegate (Outfits.Fit f) { f.RX -= 10f; },
                    delegate (Outfits.Fit f) { f.RY = (f.RY + 15f) % 360f; } });
                // The two null actions mark Reset and Done. FitButtons tells them apart by their
                // captions.
                FitButtons(ed, new[] { "Крен", "Скинути", "Готово" }, new Action<Outfits.Fit>[] {
                    delegate (Outfits.Fit f) { f.RZ = (f.RZ + 10f) % 360f; }, null, null });
                Para("Сіло як слід — тисни «Готово»: річ позначиться в сітці, а я заберу її посадку в мод. " +
                     "Посунеш знову — треба буде підтвердити ще раз.", 14f, Grey);
            }
            else Para("Клікни річ нижче, щоб надіти її на ворона, ще раз — щоб зняти. " +
                      "Після кліку тут з'являться кнопки підгонки.", 15f, Grey);
        }

        /// <summary>
        /// The fit label text: the piece's name, its status, and its current fit as described by
        /// Outfits.
        /// </summary>
        private static string FitText(Outfits.Entry ed)
        {
            // Rebuilt after every nudge, so the status and the numbers always describe the fit as
            // it is now.
            return "Підгонка «" + ed.Name + "» (" + Outfits.Status(ed) + "): " + Outfits.Describe(Outfits.FitFor(ed));
        }

        /// <summary>
        /// Draws one row of buttons, pairing names[i] with changes[i]. A null change marks a button
        /// that redraws the page instead of nudging the fit.
        /// </summary>
        private static void FitButtons(Outfits.Entry ed, string[] names, Action<Outfits.Fit>[] changes)
        {
            RectTransform row = Rect("Fit", Into);
            HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            for (int i = 0; i < names.Length; i++)
            {
                // Per-iteration copies for the click delegate, because the for variable i is
                // shared across iterations.
                Action<Outfits.Fit> change = changes[i];
                string name = names[i];
                Button b = CloneButton(InventoryGui.instance.m_craftButton, row, name, delegate
                {
                    // A nudge changes the fit and rewrites only the label, so the buttons under
                    // the pointer stay in place.
                    if (change != null)
                    {
                        Outfits.Nudge(ed, change);
                        if (_fitLabel != null) _fitLabel.text = FitText(ed);
                    }
                    else
                    {
                        // The caption decides between approving and resetting. The page is then
                        // redrawn so the grid's ready marks and the fit text match.
                        if (name == "Готово") Outfits.Approve(ed);
                        else Outfits.ResetFit(ed);
                        Show(OutfitTab, true);
                    }
                });
                LayoutElement le = b.gameObject.AddComponent<LayoutElement>();
                le.minHeight = 34f;
                le.preferredHeight = 34f;
                le.preferredWidth = 120f;
                // Auto sizing between 10 and 18 points lets longer captions fit the 120-unit
                // buttons.
                TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
                if (t != null)
                {
                    t.enableAutoSizing = true;
                    t.fontSizeMin = 10f;
                    t.fontSizeMax = 18f;
                }
            }
        }

        // A grid of outfits, each a picture and a name; clicking one puts it on
        // or takes it off.
        private static void OutfitGrid(List<Outfits.Entry> list, ItemDrop.ItemData item, bool munin)
        {
            // Nine 80-unit columns with 6-unit gaps need 9·80 + 8·6 = 768 units. The content is
            // 832 − 28 = 804 units wide inside its padding.
            RectTransform grid = Rect("Grid", _content);
            GridLayoutGroup layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(80f, 100f);
            layout.spacing = new Vector2(6f, 6f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 9;
            layout.childAlignment = TextAnchor.UpperLeft;

            foreach (Outfits.Entry entry in list)
            {
                Outfits.Entry en = entry;
                // Whether this piece is worn is fixed at draw time. Every click redraws the page,
                // so the value the delegate keeps is never stale when it runs.
                bool worn = Outfits.WornOpen(item, en.Slot) == en.Prefab;
                RectTransform cell = Rect("Outfit_" + en.Prefab, grid);
                // Worn cells are tinted gold, all others dark.
                Image back = cell.gameObject.AddComponent<Image>();
                back.color = worn
                    ? new Color(0.9f, 0.78f, 0.49f, 0.55f)
                    : new Color(0f, 0f, 0f, 0.45f);
                // The whole cell is the button, so a click anywhere on it counts. The icon and
                // labels take no raycasts.
                Button button = cell.gameObject.AddComponent<Button>();
                button.targetGraphic = back;
                button.onClick.AddListener(delegate
                {
                    // Toggles the piece: a worn piece is replaced with null in its slot, any other
                    // piece is put on.
                    Outfits.Choose(munin, en.Slot, worn ? null : en.Prefab);
                    // Putting something on selects it for fitting; taking it off clears that.
                    _editing = worn ? null : en.Prefab;
                    Show(OutfitTab, true);
                });

                RectTransform icon = Rect("Icon", cell);
                icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 1f);
                icon.pivot = new Vector2(0.5f, 1f);
                icon.sizeDelta = new Vector2(60f, 60f);
                icon.anchoredPosition = new Vector2(0f, -6f);
                Image image = icon.gameObject.AddComponent<Image>();
                image.sprite = en.Icon;
                image.preserveAspect = true;
                image.raycastTarget = false;

                // The ready badge appears only in tuning mode, for pieces that Outfits.Ready
                // accepts.
                if (Outfits.Tuning && Outfits.Ready(en))
                {
                    TMP_Text done = Text(cell, "<b>готово</b>", 10f, TextAlignmentOptions.TopRight,
                        new Color(0.62f, 0.83f, 0.62f));
                    Place(done.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                        new Vector2(2f, -16f), new Vector2(-3f, -1f));
                }

                TMP_Text label = Text(cell, en.Name, 11f, TextAlignmentOptions.Top, Color.white);
                // The name sits in a 32-unit band at the bottom of the cell, and names that are
                // too long end in an ellipsis.
                Place(label.rectTransform, Vector2.zero, new Vector2(1f, 0f),
                    new Vector2(3f, 2f), new Vector2(-3f, 34f));
                label.overflowMode = TextOverflowModes.Ellipsis;
            }
        }

        // Keeps the outfit stage going while that page is open.
        private static void TickOutfit()
        {
            // Gets the item of whichever raven the page is dressing and passes its outfit code to
            // the stage on each call.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(player, out hugin, out munin);
            // When the dressed raven is not worn, the item is null and its code is passed to the
            // stage as it is.
            OutfitStage.Tick(Outfits.Code(_dressMunin ? munin : hugin));
        }

        // Each raven's trust: its level, its meter, the ritual and the feeding.
        private static void PageTrust()
        {
            // The trust page: per raven, its level and power, the ladder of unlocks, the meter,
            // the next ritual and feeding.
            Player p = Player.m_localPlayer;
            Para("Ворон звикає до того, з ким мандрує. Довіра росте, коли годуєш його (раз на день " +
                 "і лише тим, що він любить) і коли ви разом живете — і в мирі, і в бою. Коли шкала " +
                 "повна, принеси трофеї наступного боса до Жертовних каменів — туди, де ти лишаєш " +
                 "трофеї переможених босів. Ворон з'їсть їх і перейде на новий рівень: більше сили, " +
                 "сильніші дари. Довіра тане, коли ти гинеш, знімаєш ворона з плеча чи забуваєш його годувати.", 17f, Grey);

            foreach (bool munin in new[] { false, true })
            {
                // Holds the ritual action once a ritual is available. It is declared per raven, so
                // one raven's action never carries over to the other.
                Action gesture = null;
                Header(munin, Plugin.RavenName(munin));
                ItemDrop.ItemData item = Trust.Worn(munin);
                // A raven not worn gets only a note, and the loop moves on to the other raven.
                if (item == null)
                {
                    Para("Зараз не на твоєму плечі. Посади його на плече (у слот пояса), щоб годувати й проводити ритуал.", 17f, Grey);
                    continue;
                }
                int level = Trust.Level(item);
                // The percent gain from trust. Example: if Mul returns 1.25, pct is 25. It is
                // shown only from level 2.
                int pct = Mathf.RoundToInt((Trust.Mul(munin, 0.05f) - 1f) * 100f);
                // Level 0 is the asleep state that the waking ritual ends.
                if (level == 0)
                {
                    Para(munin
                        ? "<b>Чужий.</b> Мунін спить і клав на тебе — розбуди його ритуалом."
                        : "<b>Чужий.</b> Хугін спить і ще тебе не знає — розбуди його ритуалом.", 18f, "#FF6B6B");
                }
                else
                {
                    Para("<b>" + Trust.Rank(munin, level) + "</b> <color=#9a9a9a>— довіра " + level + " із " + Trust.MaxLevel + "</color>" +
                         "   <color=" + Gold + ">запас сили " + Mathf.FloorToInt(Power.Get(item)) + " / " + Mathf.RoundToInt(Trust.Strength(item)) +
                         (level > 1 ? " · дари сильніші й довші на " + pct + "% · перезарядки коротші" : "") + "</color>", 19f, "#FFFFFF");
                }

                // While the raven is away, a warning is shown and the feeding and ritual actions
                // below are held back.
                if (Trust.Away(item))
                    Para(Trust.AwayAction(munin, item, "поки його нема, не нагодуєш і ритуал не проведеш"),
                        16f, "#FF5A5A");
                Para(Ladder(munin, level), 15f, Grey);

                // need above 0 means there is a meter to fill. Example: points 37.6 of need 50
                // gives a bar at 0.752 and the text 37 / 50.
                float need = Trust.Need(item);
                float points = Trust.Points(item);
                if (need > 0f)
                {
                    if (Trust.Full(item))
                        Para("Шкала повна й заморожена: до ритуалу довіра не тане.", 15f, "#9FD49F");
                    Bar(points / need, munin);
                    Para("Довіра " + Mathf.FloorToInt(points) + " / " + Mathf.RoundToInt(need), 16f, Grey);
                }
                else if (level > 0)
                {
                    Para("Найвищий рівень: ворон довіряє тобі цілком.", 17f, "#9FD49F");
                }

                if (!Trust.Away(item))
                {
                    // A null step means there is no further ritual, and then no cost line is
                    // shown.
                    Trust.Step step = Trust.NextStep(item);
                    if (step != null)
                    {
                        int have = Trust.Have(p, step.Prefab);
                        // The ritual button appears only once the meter is full. Before that, the
                        // cost line is grey and says to wait.
                        bool ready = Trust.Full(item);
                        string cost = (level == 0 ? "Ритуал пробудження: " : "Ритуал на рівень " + (level + 1) + ": ") +
                                      step.Name + " ×" + step.Count + " (є " + have + "), біля Жертовних каменів" +
                                      (ready ? "." : " — коли шкала заповниться.");
                        Para(cost, 16f, ready ? Gold : Grey);
                        if (ready)
                        {
                            // The button is offered whether or not the player is at the stones.
                            // The text only says where the player stands.
                            string where = Trust.AtStones(p)
                                ? "Ти біля каменів."
                                : "Підійди до Жертовних каменів.";
                            gesture = delegate { Act(delegate { return Trust.Ritual(p, munin); }); };
                            ActionRow(where, level == 0 ? "Розбудити" : "Провести ритуал", gesture);
                        }
                    }

                    // Feeding applies only to an awake raven whose meter is not yet full.
                    if (level != 0 && !Trust.Full(item))
                    {
                        if (Trust.FedToday(item))
                        {
                            Para("Сьогодні вже нагодований. Наступного разу — завтра.", 16f, "#9FD49F");
                        }
                        else
                        {
                            // Foods with none in the bag are gathered here and listed together at
                            // the end.
                            List<string> short_ = new List<string>();
                            bool any = false;
                            foreach (Trust.Food food in Trust.Foods(munin))
                            {
                                int have = Trust.Have(p, food.Prefab);
                                if (have <= 0) { short_.Add(food.Name); continue; }
                                // The heading is added once, before the first food the player has.
                                if (!any) { Para("Нагодувати (раз на день):", 16f, Grey); any = true; }
                                ActionRow(food.Name + "   <color=" + Gold + ">+" + food.Points + " довіри</color>   (є " + have + ")",
                                    "Нагодувати", delegate { Act(delegate { return Trust.Feed(p, munin, food); }); });
                            }
                            if (!any) Para("У сумці нема нічого, що " + Plugin.RavenName(munin) + " їсть.", 16f, Grey);
                            if (short_.Count > 0)
                                Para("Ще любить: " + string.Join(", ", short_.ToArray()) + ".", 15f, Grey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the four-line unlock ladder, with the gift names picked per raven.
        /// </summary>
        private static string Ladder(bool munin, int level)
        {
            string weak = munin ? "Злість" : "Легкий крок";
            string strong = munin ? "Кривава лють" : "Останній шанс";
            string[] notes =
            {
                "1–2 — ще дичиться: іноді відлітає на кілька хвилин (на 2-му рідше)",
                RavenAbilities.WeakUnlock + " — малий дар: " + weak,
                RavenAbilities.StrongUnlock + " — великий дар: " + strong,
                "кожен рівень — більший запас сили й сам ворон, дари +5%, перезарядки коротші"
            };
            // Flags in the same order as the notes. The first is lit only at levels 1 and 2 and
            // the last from level 2 up. Example: at level 1, the first note is gold and the last
            // is plain.
            bool[] reached = { level == 1 || level == 2, level >= RavenAbilities.WeakUnlock, level >= RavenAbilities.StrongUnlock, level >= 2 };
            string text = "";
            for (int i = 0; i < notes.Length; i++)
                text += (text.Length > 0 ? "\n" : "") + (reached[i]
                    ? "<color=" + Gold + ">• " + notes[i] + "</color>"
                    : "• " + notes[i]);
            return text;
        }

        // Runs a gesture, says what it said where it is said, and redraws the page.
        private static void Act(Func<string> action)
        {
            // The state before the gesture, compared afterwards to decide whether to redraw.
            string held = Snapshot();
            string said = action();
            Player player = Player.m_localPlayer;
            if (player != null && !string.IsNullOrEmpty(said))
                RavenMsg.Center(player, said, 1);
            // Redraws the trust page, keeping the scroll, only when the snapshot changed. A
            // refused gesture leaves the page as it is.
            if (Snapshot() != held) Show(TrustTab, true);
        }

        // Everything here turns on trust, so a gesture that changed nothing costs nothing.
        private static string Snapshot()
        {
            // Per raven: level, whole trust points, fed today, away and shown level, separated by
            // colons. A raven not worn gives "-;". Example: "3:41:True:False:3;-;".
            string held = "";
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                held += item != null
                    ? Trust.Level(item) + ":" + Mathf.FloorToInt(Trust.Points(item)) + ":" +
                      Trust.FedToday(item) + ":" + Trust.Away(item) + ":" + Trust.ShownLevel(munin, item) + ";"
                    : "-;";
            }
            return held;
        }

        // How much of a meter is filled: a dark frame with its fill inside.
        private static void Bar(float fraction, bool munin)
        {
            // The frame is one 14-unit row. The fill's right anchor is the fraction clamped to
            // 0..1, so a meter below zero or overfull still stays inside the frame.
            RectTransform outer = Rect("Bar", _content);
            outer.gameObject.AddComponent<LayoutElement>().preferredHeight = 14f;
            Image frame = outer.gameObject.AddComponent<Image>();
            frame.color = new Color(0f, 0f, 0f, 0.5f);
            RectTransform inner = Rect("Fill", outer);
            inner.anchorMin = Vector2.zero;
            inner.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
            inner.offsetMin = Vector2.zero;
            inner.offsetMax = Vector2.zero;
            // The fill is red for Munin and blue for Hugin.
            inner.gameObject.AddComponent<Image>().color = munin
                ? new Color(0.75f, 0.2f, 0.18f)
                : new Color(0.35f, 0.55f, 0.85f);
        }

        // A line of text and a button for it, on one row.
        private static void ActionRow(string label, string button, Action onClick)
        {
            // Goes to Into, so inside the outfit side column these rows sit there and not in the
            // page content.
            RectTransform row = Rect("Action", Into);
            HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            row.gameObject.AddComponent<LayoutElement>().minHeight = 40f;

            TMP_Text text = Text(row, label, 18f, TextAlignmentOptions.MidlineLeft, Color.white);
            // The label takes the width left over and pushes the 200-unit button to the right end.
            LayoutElement fill = text.gameObject.AddComponent<LayoutElement>();
            fill.flexibleWidth = 1f;
            fill.minHeight = 36f;

            Button b = CloneButton(InventoryGui.instance.m_craftButton, row, button, onClick);
            LayoutElement size = b.gameObject.AddComponent<LayoutElement>();
            size.preferredWidth = 200f;
            size.minHeight = 38f;
            size.preferredHeight = 38f;
        }

        // Every active gift as a row of name, key button and clash mark, plus the
        // book's and the ring's own keys.
        private static void PageKeys()
        {
            // The keys page: one row per active gift for each raven, then the rows for the book
            // key and the ring key.
            Para("Клавіші — за бажанням, за замовчуванням їх нема. Вони <b>нічого не забирають</b> у гри й інших модів: якщо клавіша вже зайнята, спрацює і те, і дар. <color=" + Gold + ">!</color> показує, хто ще її використовує. Можна з Shift, Ctrl чи Alt.", 17f, Grey);
            foreach (bool munin in new[] { false, true })
            {
                Header(munin, munin ? "Мунін" : "Хугін");
                foreach (RavenAbility ability in RavenAbilities.All)
                    if (ability.Munin == munin && !ability.Passive && !RavenAbilities.Stub(ability)) KeyRow(ability.Id, ability.Name);
            }
            Header(false, "Книга");
            // The book's own key is stored under the id "book", next to the ring key.
            KeyRow("book", "Відкрити книгу воронів");
            KeyRow(RavenKeys.RingId, "Кільце ворона");
        }

        /// <summary>
        /// Draws one binding row: a label, a button showing the current key, and a mark that lights
        /// up when other bindings share the key.
        /// </summary>
        private static void KeyRow(string id, string label)
        {
            RectTransform row = Rect("Row_" + id, _content);
            HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            row.gameObject.AddComponent<LayoutElement>().minHeight = 40f;

            TMP_Text name = Text(row, label, 19f, TextAlignmentOptions.MidlineLeft, Color.white);
            LayoutElement nameSize = name.gameObject.AddComponent<LayoutElement>();
            nameSize.flexibleWidth = 1f;
            nameSize.minHeight = 36f;

            // The row being recorded shows a prompt in place of its key.
            bool editing = _capturing == id;
            string text = editing ? "Натисни клавішу…" : RavenKeys.Label(RavenKeys.Get(id));
            Button key = CloneButton(InventoryGui.instance.m_craftButton, row, text, delegate
            {
                // Clicking starts recording for this id and redraws, so the prompt appears in
                // place. Update then sends keys to Capture.
                _capturing = id;
                Show(KeysTab, true);
            });
            LayoutElement keySize = key.gameObject.AddComponent<LayoutElement>();
            keySize.preferredWidth = 220f;
            keySize.minHeight = 38f;
            keySize.preferredHeight = 38f;

            // What else uses the same key, unless this one is being recorded.
            List<string> who = editing ? new List<string>() : RavenKeys.Clashes(id);
            // Created empty or with a plain "!", then given a bold gold "!" whenever there is a
            // clash.
            TMP_Text mark = Text(row, who.Count > 0 ? "!" : "", 26f, TextAlignmentOptions.Center, Color.white);
            mark.text = who.Count > 0 ? "<color=" + Gold + "><b>!</b></color>" : "";
            LayoutElement markSize = mark.gameObject.AddComponent<LayoutElement>();
            markSize.preferredWidth = 24f;
            markSize.minHeight = 36f;

            // These lines go under the row, in the page content.
            if (editing)
                Para("Натисни клавішу (можна з Shift, Ctrl чи Alt). Esc — скасувати, Backspace — прибрати клавішу.", 15f, Gold);
            else if (who.Count > 0)
                Para("<color=" + Gold + ">!</color> Також на цій клавіші: " + string.Join(", ", who.ToArray()) +
                     ". Спрацює і те, і дар.", 15f, Gold);
        }

        // Watches the keyboard for the binding being recorded.
        private static void Capture()
        {
            // Escape cancels the recording, and the old binding stays.
            if (RavenKeys.Down(KeyCode.Escape))
            {
                _capturing = null;
                Show(KeysTab, true);
                return;
            }
            // Backspace or Delete stores an empty shortcut, which removes the binding.
            if (RavenKeys.Down(KeyCode.Backspace) || RavenKeys.Down(KeyCode.Delete))
            {
                RavenKeys.Set(_capturing, KeyboardShortcut.Empty);
                _capturing = null;
                Show(KeysTab, true);
                return;
            }
            // The candidate list is built once and then reused.
            if (_captureKeys == null) _captureKeys = CaptureKeys();
            foreach (KeyCode key in _captureKeys)
            {
                if (!RavenKeys.Down(key)) continue;
                // The first pressed key in enum order wins, together with the modifiers held with
                // it.
                RavenKeys.Set(_capturing, new KeyboardShortcut(key, RavenKeys.HeldModifiers(key)));
                // Marks this frame, so that JustBound stops the new key from also firing its
                // action right away.
                _boundFrame = Time.frameCount;
                _capturing = null;
                Show(KeysTab, true);
                // One key is bound per capture.
                break;
            }
        }

        // Every key that can be bound, bar the left and right mouse buttons, joystick
        // buttons, modifiers and the keys used while recording.
        private static KeyCode[] CaptureKeys()
        {
            // Builds the list of bindable keys from every value of the KeyCode enum.
            List<KeyCode> all = new List<KeyCode>();
            foreach (KeyCode code in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
            {
                // None and the left mouse button are never bound.
                if (code == KeyCode.None || code == KeyCode.Mouse0) continue;
                if (code == KeyCode.Mouse1 || code == KeyCode.Escape || code == KeyCode.Backspace
                    || code == KeyCode.Delete || (int)code >= 330) continue;
                // Modifiers are read separately, keys RavenKeys does not know are dropped, and
                // Contains keeps each value only once.
                if (RavenKeys.IsModifier(code) || !RavenKeys.Known(code) || all.Contains(code)) continue;
                all.Add(code);
            }
            return all.ToArray();
        }

        // A line with a picture beside it.
        private static void IconPara(Sprite sprite, string text, float size)
        {
            // The icon row. It always adds to _content, unlike Para.
            RectTransform row = Rect("IconRow", _content);
            HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            Image image = Rect("Icon", row).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The icon is held at 34 units, and the text takes the rest of the row.
            LayoutElement iconSize = image.gameObject.AddComponent<LayoutElement>();
            iconSize.preferredWidth = 34f;
            iconSize.preferredHeight = 34f;
            iconSize.minWidth = 34f;

            TMP_Text label = Text(row, text, size, TextAlignmentOptions.MidlineLeft, Color.white);
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        /// <summary>
        /// A section heading in gold bold. The raven icon can be left out for headings that are not
        /// about one raven.
        /// </summary>
        private static void Header(bool munin, string text, bool icon = true)
        {
            RectTransform row = Rect("Header", _content);
            HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            // At least 46 units high, so the 40-unit icon fits inside with room to spare.
            row.gameObject.AddComponent<LayoutElement>().minHeight = 46f;

            if (icon)
            {
                Image image = Rect("Icon", row).gameObject.AddComponent<Image>();
                // Shows the icon of the raven passed in.
                image.sprite = RavenItem.Icon(munin);
                image.preserveAspect = true;
                LayoutElement size = image.gameObject.AddComponent<LayoutElement>();
                size.preferredWidth = 40f;
                size.preferredHeight = 40f;
            }

            TMP_Text label = Text(row, "<b>" + text + "</b>", 23f, TextAlignmentOptions.MidlineLeft,
                new Color(0.9f, 0.78f, 0.49f));
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        /// <summary>
        /// Draws the text once, then records the label so Renew can update it in place.
        /// </summary>
        private static void LivePara(Func<string> text, float size, string color)
        {
            Para(text(), size, color);
            // Para has just appended to Into, which is _content on the pages that call this, so
            // the last child is the label it made.
            TMP_Text label = _content.GetChild(_content.childCount - 1).GetComponent<TMP_Text>();
            if (label != null) Live.Add(new KeyValuePair<TMP_Text, Func<string>>(label, text));
        }

        /// <summary>
        /// Rewrites every live label from its function. Update calls this once a second.
        /// </summary>
        private static void Renew()
        {
            foreach (KeyValuePair<TMP_Text, Func<string>> line in Live)
            {
                // Skips labels that Unity has already destroyed, since they compare equal to null.
                if (line.Key == null) continue;
                string text = line.Value();
                // A label is written only when its text changed.
                if (line.Key.text != text) line.Key.text = text;
            }
        }

        private static void Para(string text, float size, string color)
        {
            Color c;
            // A colour string that cannot be parsed gives white text.
            if (!ColorUtility.TryParseHtmlString(color, out c)) c = Color.white;
            Text(Into, text, size, TextAlignmentOptions.TopLeft, c);
        }

        /// <summary>
        /// The shared label maker: rich text, normal wrapping and the borrowed font when there is
        /// one.
        /// </summary>
        private static TMP_Text Text(Transform parent, string text, float size, TextAlignmentOptions align, Color color)
        {
            RectTransform rect = Rect("Text", parent);
            TextMeshProUGUI tmp = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (_font != null) tmp.font = _font;
            if (_fontMat != null) tmp.fontSharedMaterial = _fontMat;
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.color = color;
            tmp.richText = true;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            // Labels take no raycasts, so clicks and hovers reach the buttons and icons under
            // them.
            tmp.raycastTarget = false;
            tmp.text = text;
            return tmp;
        }

        /// <summary>
        /// A new, empty RectTransform object with the given name, placed under the given parent.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local values, so it starts at the parent's
            // origin and is not moved to keep a world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Sets the anchors, then the offsets measured from the anchor corners. Example: anchors
        /// 0..1 with offsets (10, 7) and (−10, −7) inset the rect 10 at the sides and 7 at the top
        /// and bottom.
        /// </summary>
        private static void Stretch(RectTransform r, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
        {
            r.anchorMin = min;
            r.anchorMax = max;
            r.offsetMin = offMin;
            r.offsetMax = offMax;
        }

        /// <summary>
        /// Uses the same anchor and offset setting as Stretch.
        /// </summary>
        private static void Place(RectTransform r, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
        {
            Stretch(r, min, max, offMin, offMax);
        }

        // The inventory's own tab and dialogue buttons, script-free and re-captioned,
        // so ours read as part of the game.
        private static Button CloneButton(Button source, Transform parent, string caption, Action onClick)
        {
            // The copy is made under the new parent, keeping its local layout.
            GameObject go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            go.name = "Button";
            // Activated, so a copy of a source that is hidden at this moment still shows.
            go.SetActive(true);
            StripGamepad(go);
            Button b = go.GetComponent<Button>();
            // A new click event drops whatever listeners the copy carried, so a click runs only
            // onClick.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(delegate { onClick(); });
            // Enabled here, because the source button may be disabled.
            b.interactable = true;
            TMP_Text label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = caption;
                // Captions stay on one line, and the row layouts size the button around them.
                label.textWrappingMode = TextWrappingModes.NoWrap;
            }
            return b;
        }

        /// <summary>
        /// Removes gamepad hint, Localize and UITooltip components from the object and all its
        /// children, inactive ones included.
        /// </summary>
        private static void StripGamepad(GameObject g)
        {
            // Matched by type name.
            foreach (MonoBehaviour one in g.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Entries can be null, so they are skipped.
                if (one == null) continue;
                string type = one.GetType().Name;
                if (type == "UIGamePad")
                {
                    // Harmony's Traverse reads the component's m_hint field. The hint object is
                    // destroyed together with the component.
                    GameObject hint = Traverse.Create(one).Field("m_hint").GetValue<GameObject>();
                    if (hint != null) UnityEngine.Object.Destroy(hint);
                    UnityEngine.Object.Destroy(one);
                }
                else if (type == "Localize" || type == "UITooltip")
                {
                    // Localize and UITooltip are removed, so the copy keeps only the Button and
                    // its visuals.
                    UnityEngine.Object.Destroy(one);
                }
            }
        }
    }
}

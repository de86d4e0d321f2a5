using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// The ravens' own speech display: a screen overlay that hosts the speech cards (blue frame
    /// Hugin, red Munin) and the two ravens' talk bubbles, with the sprites, colours, font and
    /// reading time they share. A card sits over its raven, or under the hotbar with an arrow while
    /// your raven is out of view. Off, the lines go to the game's small speech bubble instead.
    /// </summary>
    internal sealed class RavenSpeech : MonoBehaviour
    {
        /// <summary>
        /// Set from the config. The talk bubbles use the host whether this is on or not.
        /// </summary>
        internal static bool Enabled = true;

        // The same hues as the raven names in the cards' text.
        internal static readonly Color HuginFrame = new Color(0.431f, 0.757f, 1f, 1f);
        internal static readonly Color MuninFrame = new Color(1f, 0.416f, 0.333f, 1f);
        /// <summary>
        /// The neutral frame; a card flashes from it to its raven's hue when it first docks.
        /// </summary>
        internal static readonly Color Edge = new Color(0.36f, 0.39f, 0.44f, 0.9f);

        private const string HuginHex = "#6EC1FF";
        private const string MuninHex = "#FF6A55";

        private static RavenSpeech _host;
        // Live cards, oldest first.
        private static readonly List<SpeechCard> Cards = new List<SpeechCard>();
        // The over-raven cards already placed this frame, newest first; reused every frame.
        private static readonly List<SpeechCard> Placed = new List<SpeechCard>();
        private static Sprite _fill, _glow, _ring, _arrow;
        private static TMP_FontAsset _font, _bold;

        private static readonly Regex Tags = new Regex("<[^>]*>");
        // Every form of the two names: Хугін, Хугіне, Хугіна, Муніном …
        private static readonly Regex Hugin = new Regex(@"(?<!\p{L})Хугін\p{L}*");
        private static readonly Regex Munin = new Regex(@"(?<!\p{L})Мунін\p{L}*");

        private CanvasScaler _scaler;

        /// <summary>
        /// Screen pixels per canvas unit: screen height against 1080, held to 0.6–2.
        /// </summary>
        internal float Scale { get; private set; } = 1f;

        /// <summary>
        /// The overlay canvas, made on first use and kept across scene loads.
        /// </summary>
        internal static RavenSpeech Host
        {
            get
            {
                if (_host == null)
                {
                    var go = new GameObject("RavenWatch_Speech", typeof(RectTransform));
                    var canvas = go.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Over the game's screens, under the raven book (30000).
                    canvas.sortingOrder = 20000;
                    var scaler = go.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                    DontDestroyOnLoad(go);
                    _host = go.AddComponent<RavenSpeech>();
                    _host._scaler = scaler;
                    _host.Rescale();
                }
                return _host;
            }
        }

        // ---------------------------------------------------------- showing

        /// <summary>
        /// A card for a talker that the game would give a speech bubble: it lives ttl seconds and
        /// is seen up to cullDistance. Dockable cards (the visiting ravens) go under the hotbar
        /// while their raven is out of view; the others (perch birds) only fade.
        /// </summary>
        internal static void Show(GameObject talker, Vector3 offset, float cullDistance, float ttl, bool munin,
                                  string topic, string text, bool dockable)
        {
            if (talker == null) return;
            SpeechCard c = Add(talker, munin, topic, text);
            c.Offset = offset;
            c.Range = cullDistance;
            c.Dockable = dockable;
            c.Extend(ttl);
        }

        /// <summary>
        /// A card for a raven on a player's shoulder. It follows the bird while it flies off or
        /// strikes, else the shoulder model, else the player's head; only the local player's own
        /// ravens dock.
        /// </summary>
        internal static void ShowShoulder(Player who, bool munin, float seconds, string line)
        {
            if (who == null) return;
            bool mine = who == Player.m_localPlayer;
            // Other players' ravens carry their owner's name.
            string name = Plugin.RavenName(munin) + (mine ? "" : " · " + who.GetPlayerName());
            SpeechCard c = Add(who.gameObject, munin, name, line);
            c.Offset = Vector3.up * 2.3f;
            c.Range = 40f;
            c.Dockable = mine;
            c.Follow = () =>
            {
                Transform t = Shoulder.SpeakerOf(who, munin);
                if (t != null) return t;
                GameObject model = Shoulder.ModelOf(who, munin);
                return model != null ? model.transform : null;
            };
            c.Extend(seconds);
        }

        // A new card for the speaker, or the live one when it already shows the same words.
        private static SpeechCard Add(GameObject talker, bool munin, string name, string text)
        {
            text = text ?? "";
            foreach (SpeechCard c in Cards)
                if (c != null && c.Talker == talker && c.IsMunin == munin && !c.Ending && !c.Older && c.Text == text)
                    return c;
            foreach (SpeechCard c in Cards)
            {
                if (c == null || c.Talker != talker || c.IsMunin != munin || c.Ending) continue;
                // One older card stays under the new one; anything older than that goes.
                if (c.Older) c.End();
                else c.Older = true;
            }
            SpeechCard card = SpeechCard.Make(Host.transform, munin, name, text);
            card.Talker = talker;
            Cards.Add(card);
            return card;
        }

        /// <summary>
        /// Whether a card for the talker is up and not fading out.
        /// </summary>
        internal static bool Has(GameObject talker)
        {
            if (talker == null) return false;
            foreach (SpeechCard c in Cards)
                if (c != null && c.Talker == talker && !c.Ending) return true;
            return false;
        }

        /// <summary>
        /// Fades out every card of the talker.
        /// </summary>
        internal static void Clear(GameObject talker)
        {
            if (talker == null) return;
            foreach (SpeechCard c in Cards)
                if (c != null && c.Talker == talker) c.End();
        }

        // ---------------------------------------------------------- text

        /// <summary>
        /// How long a line takes to read: two seconds plus one for every 15 letters shown, never
        /// under four. Markup doesn't count.
        /// </summary>
        internal static float ReadSeconds(string text)
        {
            int n = string.IsNullOrEmpty(text) ? 0 : Tags.Replace(text, "").Length;
            return Mathf.Max(4f, 2f + n / 15f);
        }

        /// <summary>
        /// Colours the ravens' names in their own hues and sets the players' names in bold.
        /// </summary>
        internal static string MarkNames(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            text = Hugin.Replace(text, m => "<color=" + HuginHex + ">" + m.Value + "</color>");
            text = Munin.Replace(text, m => "<color=" + MuninHex + ">" + m.Value + "</color>");
            var done = new HashSet<string>();
            foreach (Player p in Player.GetAllPlayers())
            {
                string name = p != null ? p.GetPlayerName() : null;
                if (string.IsNullOrEmpty(name) || !done.Add(name)) continue;
                text = Regex.Replace(text, @"(?<!\p{L})" + Regex.Escape(name) + @"(?!\p{L})", "<b>$0</b>");
            }
            return text;
        }

        /// <summary>
        /// The game's own text font, taken from its HUD or inventory texts and kept. Null while
        /// none is found, and TMP's default is used.
        /// </summary>
        internal static TMP_FontAsset Font(bool bold)
        {
            TMP_FontAsset have = bold ? _bold : _font;
            if (have != null) return have;
            var texts = new List<TMP_Text>();
            if (Hud.instance != null) texts.AddRange(Hud.instance.GetComponentsInChildren<TMP_Text>(true));
            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
            {
                if (gui.m_playerName != null) texts.Add(gui.m_playerName);
                if (gui.m_recipeName != null) texts.Add(gui.m_recipeName);
            }
            TMP_FontAsset any = null;
            foreach (TMP_Text t in texts)
            {
                if (t == null || t.font == null) continue;
                if (any == null) any = t.font;
                bool isBold = t.font.name != null && t.font.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isBold == bold) { any = t.font; break; }
            }
            if (bold) _bold = any;
            else _font = any;
            return any;
        }

        // ---------------------------------------------------------- sprites

        /// <summary>
        /// A rounded panel, nine-sliced.
        /// </summary>
        internal static Sprite Fill()
        {
            if (_fill == null) _fill = Sliced(32, 12, d => Mathf.Clamp01(0.5f - d));
            return _fill;
        }

        /// <summary>
        /// A soft shadow that fades out toward its edges, nine-sliced.
        /// </summary>
        internal static Sprite Glow()
        {
            if (_glow == null)
                _glow = Sliced(64, 28, d => { float k = Mathf.Clamp01(-d / 22f); return k * k * (3f - 2f * k); });
            return _glow;
        }

        /// <summary>
        /// The frame: a two-pixel line round the panel's shape, nine-sliced.
        /// </summary>
        internal static Sprite Ring()
        {
            if (_ring == null) _ring = Sliced(32, 12, d => Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(2.5f + d));
            return _ring;
        }

        /// <summary>
        /// A small triangle pointing right; the card turns it toward the talker.
        /// </summary>
        internal static Sprite Arrow()
        {
            if (_arrow == null)
            {
                const int w = 14, h = 10;
                var px = new Color[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // Four samples per pixel smooth the slanted edges.
                        float a = 0f;
                        for (int s = 0; s < 4; s++)
                        {
                            float fx = x + 0.25f + 0.5f * (s & 1), fy = y + 0.25f + 0.5f * (s >> 1);
                            // Inside when the distance from the middle row is under the half-height
                            // left at this x.
                            if (Mathf.Abs(fy - h * 0.5f) <= h * 0.5f * (1f - fx / w)) a += 0.25f;
                        }
                        px[y * w + x] = new Color(1f, 1f, 1f, a);
                    }
                _arrow = Sprite.Create(Texture(w, h, px), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            }
            return _arrow;
        }

        // A white square of the given size whose alpha follows the signed distance to a rounded
        // square inset one pixel (negative inside), sliced at the given border.
        private static Sprite Sliced(int size, int border, Func<float, float> alpha)
        {
            var px = new Color[size * size];
            float half = size * 0.5f;
            float radius = border - 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float qx = Mathf.Abs(x + 0.5f - half) - (half - 1f - radius);
                    float qy = Mathf.Abs(y + 0.5f - half) - (half - 1f - radius);
                    float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
                    float d = outside + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
                    px[y * size + x] = new Color(1f, 1f, 1f, alpha(d));
                }
            return Sprite.Create(Texture(size, size, px), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        private static Texture2D Texture(int w, int h, Color[] px)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        // ---------------------------------------------------------- layout

        private void Rescale()
        {
            // Rounded to steps of 0.05 so small window changes don't shift every card.
            Scale = Mathf.Round(Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f) * 20f) / 20f;
            if (_scaler != null) _scaler.scaleFactor = Scale;
        }

        // After the camera has moved: every card is placed, docked cards stack under the hotbar,
        // cards of one raven stack over it, and faded cards go.
        private void LateUpdate()
        {
            Rescale();
            float s = Scale;
            Camera cam = Utils.GetMainCamera();
            bool hidden = InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible()
                          || Game.IsPaused();
            Vector2 dock = Dock(s);
            float down = 0f;
            Placed.Clear();
            // Newest first: the newest card docks at the top and over the raven it sits lowest.
            for (int i = Cards.Count - 1; i >= 0; i--)
            {
                SpeechCard c = Cards[i];
                if (c == null) { Cards.RemoveAt(i); continue; }
                c.Place(cam, hidden, new Vector2(dock.x, dock.y - down), s);
                if (c.Dead)
                {
                    Cards.RemoveAt(i);
                    Destroy(c.gameObject);
                    continue;
                }
                if (c.Docked) { down += c.H + 6f * s; continue; }
                if (!c.Over) continue;
                float lift = 0f;
                foreach (SpeechCard o in Placed)
                    if (o.Talker == c.Talker && o.IsMunin == c.IsMunin) lift += o.H + 6f * s;
                if (lift > 0f) c.Target = new Vector2(c.Target.x, c.Target.y + lift);
                Placed.Add(c);
            }
            foreach (SpeechCard c in Cards) c.Move(hidden, s);
        }

        // The top-left corner of the first docked card: under the hotbar, or where the hotbar
        // would be while the HUD is hidden.
        private static Vector2 Dock(float s)
        {
            RectTransform bar = Hud.instance != null ? Hud.instance.m_hotKeyBar : null;
            if (bar != null && bar.gameObject.activeInHierarchy && !Hud.IsUserHidden())
            {
                Rect r = bar.rect;
                Vector3 at = bar.position;
                Vector3 k = bar.lossyScale;
                return new Vector2(at.x + r.xMin * k.x, at.y + r.yMin * k.y - 10f * s);
            }
            return new Vector2(24f * s, Screen.height - 130f * s);
        }

        private void OnDestroy()
        {
            if (_host == this) _host = null;
            Cards.Clear();
        }
    }
}

/*
 * Draws one raven speech card on the overlay canvas and moves it each frame. Make builds the whole
 * card once and sizes it to its text. Each frame RavenSpeech's LateUpdate calls Place on every
 * card, newest first, and then Move on all of them. Place decides whether the card ends, fades,
 * sits over its talker or docks, and sets Target, W, H, Over and Docked; the host reads these to
 * stack cards and may raise Target. Move eases the card toward Target, plays the docking flash and
 * turns the arrow, using the screen point Place saved.
 */
using System;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal sealed class SpeechCard : MonoBehaviour
    {
        /// <summary>
        /// World units above a followed transform where the card points, used instead of Offset.
        /// </summary>
        internal const float OverRaven = 0.45f;

        internal GameObject Talker;
        /// <summary>
        /// Screen position of the card's top-left corner, set by Place; the host may raise its y to
        /// stack cards.
        /// </summary>
        internal Vector2 Target;
        internal bool Over;
        /// <summary>
        /// Scaled size in screen pixels from the last Place, read by the host to stack cards.
        /// </summary>
        internal float W, H;

        /// <summary>
        /// Talker's last screen point, left at zero when there is no talker or camera, which keeps
        /// the arrow hidden.
        /// </summary>
        private Vector3 _sp;
        /// <summary>
        /// Docked as it was before this frame's Place, so Move can spot the frame on which docking
        /// begins.
        /// </summary>
        private bool _wasDocked;

        internal Vector3 Offset;
        internal Func<Transform> Follow;
        internal float Range;
        internal bool Dockable;
        internal bool Docked;
        internal bool Older;
        internal bool Ending;
        internal bool Dead;
        internal string Text;
        /// <summary>
        /// Unscaled card height in canvas units, never under 70.
        /// </summary>
        internal float Height;

        private float _width;
        private bool _munin;
        /// <summary>
        /// Time.time at which the card starts to end.
        /// </summary>
        private float _until;
        private RectTransform _rt;
        private RectTransform _arrowRt;
        private CanvasGroup _cg;
        private Image _frame;
        private Image _arrow;
        private Image _side;
        private Vector2 _pos;
        private Vector2 _goal;
        /// <summary>
        /// False until the first Move, which snaps the card into place instead of sliding it.
        /// </summary>
        private bool _placed;
        private Raven _raven;
        /// <summary>
        /// Set once the Raven lookup has run, so GetComponent runs only once per card.
        /// </summary>
        private bool _ravenLooked;
        /// <summary>
        /// Alpha factor from the distance to the talker, set by Place.
        /// </summary>
        private float _far = 1f;
        /// <summary>
        /// Stays -1 until the first docking flash starts; once set, the card never flashes again.
        /// </summary>
        private float _flashAt = -1f;

        internal bool IsMunin { get { return _munin; } }
        internal static SpeechCard Make(Transform parent, bool munin, string name, string text)
        {
            var go = new GameObject(munin ? "Munin" : "Hugin", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<SpeechCard>();
            c._munin = munin; c.Text = text;
            c._rt = (RectTransform)go.transform;
            // Anchored at the canvas corner with a top-left pivot, so the position set in Move is
            // the card's top-left corner in screen pixels, like Target and the dock point.
            c._rt.anchorMin = c._rt.anchorMax = Vector2.zero;
            c._rt.pivot = new Vector2(0f, 1f);
            c._cg = go.AddComponent<CanvasGroup>();
            // Starts transparent for Place to fade it in, and lets clicks pass through.
            c._cg.blocksRaycasts = false; c._cg.interactable = false; c._cg.alpha = 0f;

            Color clan = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            // shadow spills outward so the edges read against bright snow without a box

            RectTransform sh = Child(go.transform, "shadow");
            sh.anchorMin = Vector2.zero; sh.anchorMax = Vector2.one;
            // The shadow reaches 14 units past each side, 18 below and 8 above.
            sh.offsetMin = new Vector2(-14f, -18f); sh.offsetMax = new Vector2(14f, 8f);
            var shi = sh.gameObject.AddComponent<Image>();
            shi.sprite = RavenSpeech.Glow(); shi.color = new Color(0f, 0f, 0f, 0.55f);
            shi.raycastTarget = false;

            RectTransform bg = Child(go.transform, "bg");
            bg.anchorMin = Vector2.zero; bg.anchorMax = Vector2.one;
            bg.offsetMin = bg.offsetMax = Vector2.zero;
            var bgi = bg.gameObject.AddComponent<Image>();
            bgi.sprite = RavenSpeech.Fill(); bgi.type = Image.Type.Sliced;
            bgi.color = new Color(0.035f, 0.045f, 0.06f, 0.94f);
            bgi.raycastTarget = false;

            // A tint in the raven's hue drawn over the background.
            RectTransform side = Child(bg, "side");
            side.anchorMin = Vector2.zero; side.anchorMax = Vector2.one;
            side.offsetMin = side.offsetMax = Vector2.zero;
            c._side = side.gameObject.AddComponent<Image>();
            c._side.sprite = RavenSpeech.Fill(); c._side.type = Image.Type.Sliced;
            c._side.color = new Color(clan.r, clan.g, clan.b, 0.4f);
            c._side.raycastTarget = false;
            BandFill fill = side.gameObject.AddComponent<BandFill>();
            RectTransform ring = Child(go.transform, "frame");
            ring.anchorMin = Vector2.zero; ring.anchorMax = Vector2.one;
            ring.offsetMin = ring.offsetMax = Vector2.zero;
            c._frame = ring.gameObject.AddComponent<Image>();
            c._frame.sprite = RavenSpeech.Ring(); c._frame.type = Image.Type.Sliced;
            c._frame.color = RavenSpeech.Edge;
            c._frame.raycastTarget = false;
            RectTransform pic = Child(go.transform, "pic");
            pic.anchorMin = pic.anchorMax = new Vector2(0f, 0.5f);
            pic.pivot = new Vector2(0f, 0.5f);
            pic.anchoredPosition = new Vector2(13f, 0f);
            pic.sizeDelta = new Vector2(46f, 46f);
            var ri = pic.gameObject.AddComponent<Image>();
            ri.sprite = TalmeVikShoulders.Disc(); ri.color = clan; ri.raycastTarget = false;
            // Inset 2 units inside the coloured disc, leaving a ring of the raven's hue; its Mask
            // clips the face to the disc sprite.
            RectTransform m = Child(pic, "cut");
            m.anchorMin = Vector2.zero; m.anchorMax = Vector2.one;
            m.offsetMin = new Vector2(2f, 2f); m.offsetMax = new Vector2(-2f, -2f);
            var mi = m.gameObject.AddComponent<Image>();
            mi.sprite = TalmeVikShoulders.Disc(); mi.color = new Color(0.03f, 0.035f, 0.045f, 1f);
            mi.raycastTarget = false;
            m.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            RectTransform fc = Child(m, "face");
            fc.anchorMin = Vector2.zero; fc.anchorMax = Vector2.one;
            fc.offsetMin = new Vector2(3f, 3f); fc.offsetMax = new Vector2(-3f, -3f);
            // Munin's face is mirrored left to right.
            fc.localScale = new Vector3(munin ? -1f : 1f, 1f, 1f);
            var fi = fc.gameObject.AddComponent<Image>();
            fi.sprite = AbilityIcons.Get(munin ? "munin" : "hugin");
            fi.preserveAspect = true; fi.raycastTarget = false;
            string shown = StripTags(name);
            // The name with its tags removed; an empty result falls back to the raven's own name.
            if (shown.Length == 0) shown = Plugin.RavenName(munin);
            string hi = RavenSpeech.MarkNames(text);
            // The line opens with the speaker's name in bold and in the raven's hue, followed by a
            // colon.
            string line = "<b><color=" + (munin ? "#FF6A55" : "#6EC1FF") + ">" + shown
                        + ":</color></b> " + hi;
            var label = Label(go.transform, "text", RavenSpeech.Font(false), 19f, FontStyles.Normal);
            label.text = line; label.color = new Color(0.90f, 0.91f, 0.93f, 1f);
            label.lineSpacing = 4f;
            // Width is the text's natural width plus 2, held to 120–470 (longer text wraps at
            // 470), and height is measured at that width. Example: tw 300 gives a card 73 + 300 +
            // 26 = 399 wide, and a text height of 30 gives max(70, 58) = 70.
            Vector2 nat = label.GetPreferredValues(line, 470f, 0f);
            float tw = Mathf.Clamp(nat.x + 2f, 120f, 470f);
            float th = label.GetPreferredValues(line, tw, 0f).y;
            c.Height = Mathf.Max(70f, th + 28f);
            c._width = 73f + tw + 26f;
            RectTransform lr = label.rectTransform;
            lr.anchorMin = lr.anchorMax = new Vector2(0f, 0.5f);
            lr.pivot = new Vector2(0f, 0.5f);
            lr.anchoredPosition = new Vector2(73f, 0f);
            lr.sizeDelta = new Vector2(tw, th);
            label.alignment = TextAlignmentOptions.Left;

            // One rect for layout and painting. Unity's layout sizes are one frame behind,
            // which showed the card off-centre and under the arrow for a beat.
            c._rt.sizeDelta = new Vector2(c._width, c.Height);
            fill.Set(0f, c.Height + 10f, Mathf.Min(c._width * 0.5f, 260f));

            // direction pointer toward the talker while docked. Fixed size, never edge-to-edge.
            c._arrowRt = Child(go.transform, "arrow");
            // Sits 14 units past the card's right edge, at its middle.
            c._arrowRt.anchorMin = c._arrowRt.anchorMax = new Vector2(1f, 0.5f);
            c._arrowRt.sizeDelta = new Vector2(14f, 9f);
            c._arrowRt.anchoredPosition = new Vector2(14f, 0f);
            c._arrow = c._arrowRt.gameObject.AddComponent<Image>();
            c._arrow.sprite = RavenSpeech.Arrow(); c._arrow.color = clan;
            c._arrow.raycastTarget = false;
            // Hidden until Move finds a docked card that should point.
            c._arrowRt.gameObject.SetActive(false);
            return c;
        }
        private static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Rich text stays on so the colour and bold tags in the line render; a null font leaves
        /// TMP's default.
        /// </summary>
        private static TextMeshProUGUI Label(Transform parent, string name, TMP_FontAsset font,
                                             float size, FontStyles style)
        {
            RectTransform rt = Child(parent, name);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size; t.fontStyle = style; t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false; t.alignment = TextAlignmentOptions.TopLeft;
            t.outlineWidth = 0f;
            return t;
        }
        private static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");
        }

        /// <summary>
        /// True when the talker's Raven is away or its visual is inactive; a talker with no Raven
        /// is never gone.
        /// </summary>
        private bool Gone()
        {
            if (!_ravenLooked)
            {
                _ravenLooked = true;
                _raven = Talker != null ? Talker.GetComponent<Raven>() : null;
            }
            if (_raven == null) return false; // pre-prefab caller: keep showing

            return _raven.IsAway()
                || (_raven.m_visual != null && !_raven.m_visual.activeInHierarchy);
        }

        /// <summary>
        /// Only pushes the end later. Example: with 3 s left, Extend(2) changes nothing, while
        /// Extend(5) leaves 5 s.
        /// </summary>
        internal void Extend(float seconds) { _until = Mathf.Max(_until, Time.time + seconds); }

        // Begin the dying. Place ramps the alpha to zero, then marks the card dead.
        internal void End() { Ending = true; }

        internal void Place(Camera cam, bool hidden, Vector2 dock, float s)
        {
            // A card ends once its talker is destroyed, its time runs out or its raven is gone;
            // Ending never turns back off.
            if (!Ending && (Talker == null || Time.time >= _until || Gone())) End();

            Vector2 goal = Vector2.zero;
            bool onScreen = false;
            Vector3 sp = Vector3.zero;
            if (Talker != null && cam != null)
            {
                Transform anchor = null;
                if (Follow != null)
                {
                    // A throwing Follow falls back to the talker plus Offset.
                    try { anchor = Follow(); }
                    catch { anchor = null; }
                }
                Vector3 world = anchor != null ? anchor.position + Vector3.up * OverRaven
                                               : Talker.transform.position + Offset;
                sp = cam.WorldToScreenPoint(world);
                Player me = Player.m_localPlayer;
                // Distance is measured from the local player's head height, or from the camera
                // when there is no local player.
                float dist = Vector3.Distance(me != null ? me.transform.position + Vector3.up * 1.6f
                                                         : cam.transform.position, world);
                float margin = 40f * s;
                // On screen means in front of the camera, at least 40·s pixels from every edge and
                // within Range.
                onScreen = sp.z > 0f && sp.x > margin && sp.x < Screen.width - margin
                        && sp.y > margin && sp.y < Screen.height - margin && dist <= Range;
                // Example with Range 40: near is 25, so at 32.5 m t is 0.5; a dockable card keeps
                // 0.91 alpha, any other card 0.5. Off screen, a dockable card goes from 0.82 at 20
                // m to 0.5 at 40 m.
                float near = Mathf.Min(25f, Range * 0.7f);
                float t = Mathf.InverseLerp(near, Range, dist);
                _far = Dockable ? Mathf.Lerp(1f, 0.82f, t) : 1f - t;
                if (!onScreen && Dockable)
                    _far = Mathf.Lerp(0.82f, 0.5f, Mathf.InverseLerp(20f, 40f, dist));
                if (onScreen)
                    goal = new Vector2(sp.x - _width * 0.5f * s, sp.y + (Height + 6f) * s);
            }
            _wasDocked = Docked;
            _sp = sp;
            Over = onScreen;
            // Ending cards never dock, so they fade where they are.
            Docked = !onScreen && Dockable && !Ending;
            // A card that is neither on screen nor docked keeps its last position while it fades.
            if (Docked) goal = dock;
            else if (!onScreen && _placed) goal = _pos;

            // Ending cards count as visible so that their fade to zero keeps running.
            bool visible = !hidden && (onScreen || Docked || Ending);
            float want = (Ending || !visible) ? 0f : (Older ? 0.6f : 1f) * _far;
            float rate = Ending ? 6f : 10f;
            // A frame-rate-independent ease on unscaled time, so fades keep going while the game
            // is paused; at 60 fps an ending card closes about 9.5% of the gap per frame.
            _cg.alpha = Mathf.Lerp(_cg.alpha, want, 1f - Mathf.Exp(-rate * Time.unscaledDeltaTime));
            // Returns before sizing; the host destroys a dead card.
            if (Ending && _cg.alpha < 0.02f)
            {
                Dead = true;
                return;
            }

            // Non-dockable cards are drawn at 0.85 size, and W and H include that so stacking
            // matches what is drawn.
            float scale = Dockable ? 1f : 0.85f;
            float w = _width * s * scale;
            float h = Height * s * scale;
            W = w; H = h;
            // Target is the top edge, so y stays at least h + 4·s so the bottom keeps 4·s clear,
            // and x leaves 24·s on the right for the arrow.
            goal.x = Mathf.Clamp(goal.x, 4f * s, Screen.width - w - 24f * s);
            goal.y = Mathf.Clamp(goal.y, h + 4f * s, Screen.height - 4f * s);
            Target = goal;
        }

        internal void Move(bool hidden, float s)
        {
            // Capped again because the host's stacking lift can push Target past the top.
            Vector2 target = new Vector2(Target.x, Mathf.Min(Target.y, Screen.height - 4f * s));
            float scale = Dockable ? 1f : 0.85f;
            // Snaps on the first frame, while the game's screens hide cards, or while the card is
            // nearly invisible and not ending, so it never slides in from a stale place.
            if (!_placed || hidden || (_cg.alpha < 0.05f && !Ending))
            {
                _pos = target; _goal = target; _placed = true;
            }
            else
            {
                // The goal only moves when Target shifts by more than 6·s pixels, so small jitter
                // doesn't make the card drift.
                if ((target - _goal).sqrMagnitude > 36f * s * s) _goal = target;
                _pos = Vector2.Lerp(_pos, _goal, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
            }
            // Snaps to whole pixels.
            _rt.position = new Vector3(Mathf.Round(_pos.x), Mathf.Round(_pos.y), 0f);

            // The flash starts on the frame docking begins, only while not hidden.
            if (Docked && !_wasDocked && _flashAt < 0f && !hidden) _flashAt = Time.unscaledTime;

            Color clan = _munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            Color edge = RavenSpeech.Edge;
            float sideAlpha = 0.4f;
            float pulse = 1f;
            if (_flashAt >= 0f)
            {
                float age = Time.unscaledTime - _flashAt;
                if (age < 1.2f)
                {
                    // Over 1.2 s, |sin(age·π/0.6)| gives two pulses peaking at 0.3 s and 0.9 s:
                    // the frame turns to the raven's hue, the tint goes from 0.4 to 0.68 and the
                    // card grows 3%.
                    float k = Mathf.Abs(Mathf.Sin(age * Mathf.PI / 0.6f));
                    edge = Color.Lerp(edge, clan, k);
                    sideAlpha = Mathf.Lerp(0.4f, 0.68f, k);
                    pulse = 1f + k * 0.03f;
                }
            }
            _frame.color = edge;
            _side.color = new Color(clan.r, clan.g, clan.b, sideAlpha);
            _rt.localScale = new Vector3(pulse * scale, pulse * scale, 1f);

            GameObject me = Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null;
            // Only a docked card with a known screen point points, and never one whose talker is
            // the local player.
            bool point = Docked && Talker != null && _sp != Vector3.zero && Talker != me;
            if (_arrowRt.gameObject.activeSelf != point) _arrowRt.gameObject.SetActive(point);
            if (point)
            {
                // Starts from the middle of the card's right edge, where the arrow sits.
                Vector2 from = new Vector2(_pos.x + W, _pos.y - H * 0.5f);
                // A point behind the camera projects mirrored, so it is reflected through the
                // screen centre to point toward the talker's side.
                Vector2 to = _sp.z < 0f ? new Vector2(Screen.width - _sp.x, Screen.height - _sp.y)
                                        : new Vector2(_sp.x, _sp.y);
                Vector2 dir = to - from;
                // Points right when the talker is within a pixel of the start.
                float angle = dir.sqrMagnitude > 1f ? Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg : 0f;
                _arrowRt.localRotation = Quaternion.Euler(0f, 0f, angle);
            }
        }
    }
}

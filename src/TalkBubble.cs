/*
 * Shows a timed exchange between the two ravens as a screen-space bubble, either over a player's
 * head or over a perch. Play and PlayAt make a new bubble under RavenSpeech.Host, replace any
 * bubble already running for the same player or perch, and record it in Shown or ShownAt. Build
 * lays out the frame and then starts the first thinking indicator. From then on, Update alternates
 * a typing row with a spoken line by comparing the clock to _at, stacks and eases the rows, and
 * calls Place to pin the bubble on screen and fade it. Once the talk has ended and faded out, the
 * bubble removes its own entry and destroys itself, and OnDestroy clears out stale entries.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

internal sealed class TalkBubble : MonoBehaviour
{
    /// <summary>
    /// Text column width is Width - Pic - PadL - Gap - PadR = 450 - 34 - 11 - 11 - 18 = 376 px, and
    /// text starts at x = 34 + 11 + 11 = 56.
    /// </summary>
    private const float Width = 450f;
    private const float Pic = 34f;
    private const float PicSmall = 22f;
    private const float PadL = 11f;
    private const float Gap = 11f;
    private const float PadR = 18f;
    private const float PadV = 9f;
    private const float OldScale = 0.86f;
    private const float OlderScale = 0.8f;
    private const float GlowWidth = 270f;

    /// <summary>
    /// One scripted utterance: Munin true selects Munin's colour, avatar and name, false selects
    /// Hugin's.
    /// </summary>
    internal struct Line
    {
        public bool Munin;
        public string Text;
    }

    /// <summary>
    /// Per-band state. H is the unscaled height, while Scale, Alpha and GlowA are the eased current
    /// values that Update moves toward their targets each frame.
    /// </summary>
    private sealed class Row
    {
        public RectTransform Rt;
        public RectTransform Content;
        public CanvasGroup Cg;
        public Image Glow;
        public BandFill Band;
        public float H;
        public float Alpha;
        public float GlowA;
        public float Scale = 1f;
        public bool Munin;
        public bool Typing;
        public Image Dot0, Dot1, Dot2;
        public Row() { }
    }

    private Player _owner;
    /// <summary>
    /// Set instead of the owner for a talk between two ravens on a perch: the bubble stands over
    /// the perch and the perch's birds speak it.
    /// </summary>
    private PerchView _perch;
    /// <summary>
    /// True for the local player's talk: the bubble stays on screen even when its anchor is off
    /// screen, and the talk ends if a raven disappears.
    /// </summary>
    private bool _local;
    /// <summary>
    /// Once set, no further lines are scheduled, and Place fades the bubble out and then destroys
    /// it.
    /// </summary>
    private bool _ending;
    private List<Line> _lines;
    /// <summary>
    /// The current thinking row. It is kept out of _rows and laid out below them.
    /// </summary>
    private Row _typing;
    private RectTransform _rt;
    private RectTransform _body;
    private RectTransform _glows;
    private RectTransform _rowsRt;
    private RectTransform _frameRt;
    private CanvasGroup _cg;
    /// <summary>
    /// Index of the next line to think or say. Setting it to _lines.Count stops any further lines.
    /// </summary>
    private int _next;
    /// <summary>
    /// Time.time at which the next schedule step fires.
    /// </summary>
    private float _at;
    /// <summary>
    /// True while the typing row waits for its line, so the next step calls Say rather than
    /// StartThinking.
    /// </summary>
    private bool _thinking;
    /// <summary>
    /// Next time the local raven-presence check runs. The check runs at most every 0.25 s.
    /// </summary>
    private float _lookAt;

    // --- static bloom ---------------------------------------------------

    private static readonly Dictionary<Player, TalkBubble> Shown = new();
    private static readonly Dictionary<PerchView, TalkBubble> ShownAt = new();

    /// <summary>
    /// Seconds a spoken line stays as the newest before the next step. The value is 55% of
    /// RavenSpeech.ReadSeconds, held within 2.5–8 s: a read time of 10 s gives 5.5 s, and 2 s is
    /// raised to 2.5 s.
    /// </summary>
    internal static float Pace(string text) =>
        Mathf.Clamp(RavenSpeech.ReadSeconds(text) * 0.55f, 2.5f, 8f);

    // Think indicator before a raven speaks. Its length follows the line: short enough not to drag, long enough to read.
    private static float Think(string text) => Mathf.Clamp(0.6f + (text != null ? text.Length : 0) / 90f, 0.8f, 1.8f);

    /// <summary>
    /// Destroyed bubbles compare equal to null under Unity's overload, so a stale entry reports
    /// false, as does a bubble that is fading out.
    /// </summary>
    internal static bool Playing(Player p) =>
        p != null && Shown.TryGetValue(p, out var b) && b != null && !b._ending;

    /// <summary>
    /// Empty or null input starts nothing and leaves any running talk in place.
    /// </summary>
    internal static void Play(Player owner, List<Line> lines, bool local)
    {
        if (owner == null || lines == null || lines.Count == 0)
            return;
        // The old bubble's OnDestroy runs later in the frame. Because its _owner is set, it does
        // not sweep Shown, so the new entry written below survives.
        if (Shown.TryGetValue(owner, out var old) && old != null)
            Destroy(old.gameObject);

        var obj = new GameObject("RavenWatch_Talk", typeof(RectTransform));
        // Parenting under the host puts the bubble on its canvas. Place scales positions by
        // Host.Scale.
        obj.transform.SetParent(RavenSpeech.Host.transform, false);
        var b = obj.AddComponent<TalkBubble>();
        b.Build(owner, lines, local);
        Shown[owner] = b;
    }

    /// <summary>
    /// As Playing, for the talk over one perch.
    /// </summary>
    internal static bool PlayingAt(PerchView perch) =>
        perch != null && ShownAt.TryGetValue(perch, out var b) && b != null && !b._ending;

    /// <summary>
    /// A talk between the two ravens of a perch, in a bubble over the perch. local is true when
    /// the ravens are the local player's, which keeps the bubble on screen like the shoulder talk.
    /// </summary>
    internal static void PlayAt(PerchView perch, List<Line> lines, bool local)
    {
        if (perch == null || lines == null || lines.Count == 0)
            return;
        // As with Play, a second talk over the same perch replaces the running one.
        if (ShownAt.TryGetValue(perch, out var old) && old != null)
            Destroy(old.gameObject);

        var obj = new GameObject("RavenWatch_Talk", typeof(RectTransform));
        obj.transform.SetParent(RavenSpeech.Host.transform, false);
        var b = obj.AddComponent<TalkBubble>();
        // _perch is set before Build, because Build receives a null owner and Update would destroy
        // a bubble that has neither owner nor perch.
        b._perch = perch;
        b.Build(null, lines, local);
        ShownAt[perch] = b;
    }

    // Where the bubble stands: over the perch's ravens, or over the owner's head.
    private Vector3 Anchor() =>
        _perch != null ? _perch.TalkPoint() : _owner.transform.position + Vector3.up * 2.55f;

    private void Build(Player owner, List<Line> lines, bool local)
    {
        // Build runs after the field initialisers, so _height is 40 and _rows is empty here.
        _owner = owner;
        _local = local;
        _lines = lines;
        _rt = (RectTransform)transform;
        // Anchored at the host's bottom-left with a bottom-centre pivot, so Place can set the
        // pixel position directly and the bubble grows upward.
        _rt.anchorMin = _rt.anchorMax = Vector2.zero;
        _rt.pivot = new Vector2(0.5f, 0f);
        _rt.sizeDelta = new Vector2(Width, _height);

        _cg = gameObject.AddComponent<CanvasGroup>();
        _cg.blocksRaycasts = false;
        _cg.interactable = false;
        // Starts invisible. Place lerps the group alpha up toward 1.
        _cg.alpha = 0f;

        // Shadow holds bottom depth without a chat-box panel or outline.
        var shadowRt = Child(transform, "shadow");
        // The shadow extends 14 px past each side, 16 below and 8 above the body.
        Stretch(shadowRt, -14f, -16f, 14f, 8f);
        var shadow = shadowRt.gameObject.AddComponent<Image>();
        shadow.sprite = RavenSpeech.Glow();
        shadow.color = new Color(0f, 0f, 0f, 0.55f);
        shadow.raycastTarget = false;

        _body = Child(transform, "body");
        Stretch(_body, 0f, 0f, 0f, 0f);
        var bodyImg = _body.gameObject.AddComponent<Image>();
        bodyImg.sprite = RavenSpeech.Fill();
        bodyImg.type = Image.Type.Sliced;
        bodyImg.color = new Color(0.035f, 0.045f, 0.06f, 0.94f);
        bodyImg.raycastTarget = false;

        // Glow bands and rows are sibling containers, so every glow sits under every row's
        // content. Drop therefore has to destroy both objects.
        _glows = Child(_body, "glows");
        Stretch(_glows, 0f, 0f, 0f, 0f);
        _rowsRt = Child(_body, "rows");
        Stretch(_rowsRt, 0f, 0f, 0f, 0f);

        // Added last, so the ring draws over the body and rows.
        _frameRt = Child(transform, "frame");
        Stretch(_frameRt, 0f, 0f, 0f, 0f);
        var frame = _frameRt.gameObject.AddComponent<Image>();
        frame.sprite = RavenSpeech.Ring();
        frame.type = Image.Type.Sliced;
        frame.color = RavenSpeech.Edge;
        frame.raycastTarget = false;

        _next = 0;
        StartThinking();
    }

    // --- pieces ---------------------------------------------------------

    private static RectTransform Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static void Stretch(RectTransform r, float l, float b, float rr, float t)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(l, b);
        r.offsetMax = new Vector2(rr, t);
    }

    // Raven identity small masked portrait: bust clipped at the ring.
    private static void Avatar(Transform parent, bool munin, float size, float x)
    {
        // The frame colour tints the outer disc, which shows as a ring around the masked portrait.
        var frame = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
        var pic = Child(parent, "pic");
        pic.anchorMin = pic.anchorMax = new Vector2(0f, 0.5f);
        pic.pivot = new Vector2(0f, 0.5f);
        pic.anchoredPosition = new Vector2(x, 0f);
        pic.sizeDelta = new Vector2(size, size);
        var disc = pic.gameObject.AddComponent<Image>();
        disc.sprite = TalmeVikShoulders.Disc();
        disc.color = frame;
        disc.raycastTarget = false;

        var cut = Child(pic, "cut");
        // The inner disc, inset 1.5 px, both draws the dark backing and clips the face to a circle
        // through the Mask.
        Stretch(cut, 1.5f, 1.5f, -1.5f, -1.5f);
        var stencil = cut.gameObject.AddComponent<Image>();
        stencil.sprite = TalmeVikShoulders.Disc();
        stencil.color = new Color(0.03f, 0.035f, 0.045f, 1f);
        stencil.raycastTarget = false;
        cut.gameObject.AddComponent<Mask>().showMaskGraphic = true;

        var face = Child(cut, "face");
        Stretch(face, 2f, 2f, -2f, -2f);
        // A negative x scale mirrors Munin's portrait horizontally.
        face.localScale = new Vector3(munin ? -1f : 1f, 1f, 1f);
        var img = face.gameObject.AddComponent<Image>();
        img.sprite = AbilityIcons.Get(munin ? "munin" : "hugin");
        img.preserveAspect = true;
        img.raycastTarget = false;
    }

    private Image Glow(Row r, bool munin, float alpha)
    {
        var c = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
        var g = Child(_glows, "glow");
        Stretch(g, 0f, 0f, 0f, 0f);
        var img = g.gameObject.AddComponent<Image>();
        img.sprite = RavenSpeech.Fill();
        img.type = Image.Type.Sliced;
        img.color = new Color(c.r, c.g, c.b, alpha);
        img.raycastTarget = false;
        // Update calls Band.Set each frame with the row's vertical span measured from the top.
        r.Band = g.gameObject.AddComponent<BandFill>();
        return img;
    }

    // Removes a row together with its glow band.
    private static void Drop(Row r)
    {
        if (r == null)
            return;
        if (r.Glow != null) Destroy(r.Glow.gameObject);
        if (r.Rt != null) Destroy(r.Rt.gameObject);
    }

    private Row Band(bool munin, string name, float glow)
    {
        // Row's field initialiser sets Scale to 1, and Alpha starts at 0, so a new row eases in
        // from invisible at full size.
        var r = new Row { Munin = munin, GlowA = glow };
        r.Rt = Child(_rowsRt, name);
        r.Rt.anchorMin = r.Rt.anchorMax = new Vector2(0f, 1f);
        r.Rt.pivot = new Vector2(0f, 1f);
        r.Glow = Glow(r, munin, glow);
        r.Content = Child(r.Rt, "content");
        r.Content.anchorMin = r.Content.anchorMax = new Vector2(0f, 0.5f);
        r.Content.pivot = new Vector2(0f, 0.5f);
        r.Content.anchoredPosition = Vector2.zero;
        r.Cg = r.Content.gameObject.AddComponent<CanvasGroup>();
        // Content starts transparent. Update fades it in through r.Alpha.
        r.Cg.alpha = 0f;
        return r;
    }

    private Row AddRow(bool munin, string text)
    {
        // A new row starts with glow alpha 0.34, the newest-row target.
        var r = Band(munin, "row", 0.34f);
        float textW = Width - Pic - PadL - Gap - PadR;
        var txtRt = Child(r.Content, "text");
        var txt = txtRt.gameObject.AddComponent<TextMeshProUGUI>();
        var spFont = RavenSpeech.Font(false);
        if (spFont != null)
            txt.font = spFont;
        txt.fontSize = 18f;
        txt.richText = true;
        txt.textWrappingMode = TMPro.TextWrappingModes.Normal;
        txt.raycastTarget = false;
        txt.alignment = TextAlignmentOptions.Left;
        txt.color = new Color(0.9f, 0.91f, 0.93f, 1f);
        string content = "<b><color=" + (munin ? "#FF6A55" : "#6EC1FF") + ">" + Plugin.RavenName(munin) +
                         ":</color></b> " + RavenSpeech.MarkNames(text);
        txt.text = content;

        // Height comes from TextMeshPro's layout at the 376 px width. Adding 18 px padding with a
        // 52 px minimum means a measured 30 px text height yields 52, and a 70 px height yields
        // 88.
        float h = txt.GetPreferredValues(content, textW, 0f).y;
        r.H = Mathf.Max(52f, h + 18f);
        r.Rt.sizeDelta = new Vector2(Width, r.H);
        r.Content.sizeDelta = new Vector2(Width, r.H);

        txtRt.anchorMin = txtRt.anchorMax = new Vector2(0f, 0.5f);
        txtRt.pivot = new Vector2(0f, 0.5f);
        txtRt.anchoredPosition = new Vector2(Pic + PadL + Gap, 0f);
        txtRt.sizeDelta = new Vector2(textW, h);

        Avatar(r.Content, munin, Pic, PadL);
        // Only text rows go into _rows, which Update stacks from oldest at the top to newest at
        // the bottom.
        _rows.Add(r);
        return r;
    }

    // Three small dots pulsing in the raven's hue on a narrow glowing band.
    private Row AddTyping(bool munin)
    {
        var r = Band(munin, "typing", 0.22f);
        r.Typing = true;
        // With no rows yet the band is 22 + 18 = 40 px, otherwise 22 + 12 = 34 px.
        r.H = PicSmall + (_rows.Count == 0 ? PadR : 12f);
        r.Rt.sizeDelta = new Vector2(Width, r.H);
        r.Content.sizeDelta = new Vector2(Width, r.H);
        Avatar(r.Content, munin, PicSmall, PadL + 6f);

        var hue = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
        var dots = new Image[3];
        for (int i = 0; i < 3; i++)
        {
            var dot = Child(r.Content, "dot" + i);
            dot.anchorMin = dot.anchorMax = new Vector2(0f, 0.5f);
            dot.pivot = new Vector2(0.5f, 0.5f);
            // Dots sit at x = 60, 71 and 82, to the right of the small avatar placed at x = 17.
            dot.anchoredPosition = new Vector2(60f + i * 11f, 0f);
            dot.sizeDelta = new Vector2(6f, 6f);
            dots[i] = dot.gameObject.AddComponent<Image>();
            dots[i].sprite = TalmeVikShoulders.Disc();
            dots[i].color = hue;
            dots[i].raycastTarget = false;
        }
        r.Dot0 = dots[0]; r.Dot1 = dots[1]; r.Dot2 = dots[2];
        return r;
    }

    private void StartThinking()
    {
        if (_next >= _lines.Count)
            return;
        // Drop ignores null, so this is also safe on the first call.
        Drop(_typing);
        _typing = AddTyping(_lines[_next].Munin);
        _thinking = true;
        // The wait is 0.6 + length/90 seconds, clamped to 0.8–1.8: a 45-character line waits 1.1
        // s, a null or empty line waits 0.8 s, and a 180-character line waits 1.8 s.
        _at = Time.time + Think(_lines[_next].Text);
    }

    private void Say()
    {
        var l = _lines[_next];
        // The typing row is replaced by the real line in the same frame, so the bubble height
        // changes only by the difference between the two bands.
        Drop(_typing);
        _typing = null;
        AddRow(l.Munin, l.Text);
        // Chat lines reach the owner and players nearby.
        ToChat(l);
        _thinking = false;
        _next++;
        // After the last line the hold is Pace plus 2 s. Update then sets _ending because no lines
        // remain.
        _at = Time.time + Pace(l.Text) + (_next >= _lines.Count ? 2f : 0f);

        // On a perch the speaking bird takes its talking pose and the other one listens.
        if (_perch != null)
        {
            // The perch branch returns here, so shoulder models are never looked up for a talk
            // without an owner.
            _perch.Speaking(l.Munin, Pace(l.Text));
            return;
        }

        // The speaking raven plays its talk animation.
        var go = Shoulder.ModelOf(_owner, l.Munin);
        var anim = go != null ? go.GetComponentInChildren<Animator>() : null;
        if (anim != null)
            anim.SetTrigger("talk");
        var life = Shoulder.LifeOf(_owner, l.Munin);
        if (life != null)
            life.Wake(4f);
    }

    private void ToChat(Line l)
    {
        var chat = Chat.instance;
        var me = Player.m_localPlayer;
        // Chat needs both the chat UI and a local player. A bubble with neither owner nor perch
        // has no source position.
        if (chat == null || me == null || (_owner == null && _perch == null))
            return;
        Vector3 from = _perch != null ? _perch.transform.position : _owner.transform.position;
        // Another player's talk reaches chat only within 30 m of its source. The local talk always
        // does.
        if (!_local && Vector3.Distance(me.transform.position, from) > 30f)
            return;
        // Another player's ravens are named with their owner; a perch's with nobody's name.
        string title = "<color=" + (l.Munin ? "#FF6A55" : "#6EC1FF") + ">" + Plugin.RavenName(l.Munin) +
                       "</color><color=#8A93A0> → " + Plugin.RavenName(!l.Munin) + (_local || _owner == null ? "" : " · " + _owner.GetPlayerName()) + "</color>";
        try
        {
            // The private hide timer is set to 0 by reflection after adding the line. Any
            // exception from either call is swallowed, so the talk continues without the chat
            // line.
            chat.AddString(title, l.Text, Talker.Type.Normal, false);
            Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
        }
        catch
        {
            // Talk bubble gameplay must not depend on vanilla chat API shape.
        }
    }

    /// <summary>
    /// Rows in speaking order: index 0 is the oldest.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Current eased bubble height in unscaled pixels. It starts at 40 and never targets less than
    /// 20.
    /// </summary>
    private float _height = 40f;

    // --- live -------------------------------------------------------

    private void Update()
    {
        // The bubble goes with its owner, or with its perch.
        if (_owner == null && _perch == null)
        {
            // Destroying triggers OnDestroy. With _owner now null, that sweep also drops this
            // bubble's Shown entry.
            Destroy(gameObject);
            return;
        }

        // If either raven is gone mid-chat, the local player's talk ends.
        if (_local && !_ending && Time.time >= _lookAt)
        {
            _lookAt = Time.time + 0.25f;
            // A perch checks both of its birds, an owner both shoulder ravens. Either one missing
            // ends the talk.
            if (_perch != null ? _perch.Bird(false) == null || _perch.Bird(true) == null
                    : !Shoulder.Present(_owner, false) || !Shoulder.Present(_owner, true))
            {
                _ending = true;
                _next = _lines.Count; // shut the door on newer lines
            }
        }

        // Schedule: a line is born, a new raven thinks, then the last line fades.
        if (!_ending && Time.time >= _at)
        {
            // Each time _at passes, the schedule moves one step: a thinking row becomes a spoken
            // line, a spoken line leads into the next thinking row, and after the last line the
            // talk ends. One line therefore costs Think plus Pace seconds.
            if (_thinking) Say();
            else if (_next < _lines.Count) StartThinking();
            else _ending = true;              // end of debate
        }

        // Frame-rate independent easing factor on unscaled time: at 60 fps, dt ≈ 0.0167 gives k ≈
        // 0.14, and at 30 fps k ≈ 0.26.
        float k = 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime);

        // Older lines shrink and fade, the newest stays full size.
        int n = _rows.Count;
        // y walks downward from the top edge. It ends as minus the total stacked height.
        float y = 0f;
        for (int i = 0; i < n; i++)
        {
            var r = _rows[i];
            int order = n - 1 - i; // 0 = newest
            // With three rows, index 0 has order 2 (scale 0.8, alpha 0.45), index 1 has order 1
            // (0.86, 0.62), and index 2 is newest at full size and alpha. The glow targets are
            // 0.34 for the newest row and 0.24 for the rest.
            float sTarget = order == 0 ? 1f : order == 1 ? OldScale : OlderScale;
            float aTarget = order == 0 ? 1f : order == 1 ? 0.62f : 0.45f;
            float gTarget = order == 0 ? 0.34f : 0.24f;
            r.Scale = Mathf.Lerp(r.Scale, sTarget, k);
            r.Alpha = Mathf.Lerp(r.Alpha, aTarget, k);
            r.GlowA = Mathf.Lerp(r.GlowA, gTarget, k);

            // The band shrinks with the scale, so older rows take less vertical space as well as
            // drawing smaller.
            float bandH = r.H * r.Scale;
            r.Rt.sizeDelta = new Vector2(Width, bandH);
            r.Rt.anchoredPosition = new Vector2(0f, y);
            r.Content.localScale = new Vector3(r.Scale, r.Scale, 1f);
            r.Cg.alpha = r.Alpha;
            var c = r.Glow.color;
            c.a = r.GlowA;
            r.Glow.color = c;
            // Negating y hands BandFill positive distances from the top, for example 0 to 52 for a
            // first 52 px row.
            r.Band.Set(-y, -y + bandH, GlowWidth);
            y -= bandH;
        }

        if (_typing != null)
        {
            _typing.Alpha = Mathf.Lerp(_typing.Alpha, 1f, k);
            _typing.Cg.alpha = _typing.Alpha;
            _typing.Rt.anchoredPosition = new Vector2(0f, y);
            // The typing band is placed below the newest row and is not scaled.
            _typing.Band.Set(-y, -y + _typing.H, GlowWidth);
            float t = Time.unscaledTime * 6f;
            Pulse(_typing.Dot0, t);
            // Phase offsets of 0.9 rad make the dots pulse in sequence. Pulse maps the sine into
            // alpha 0.35–1.0, with a period of about 1.05 s at 6 rad/s.
            Pulse(_typing.Dot1, t - 0.9f);
            Pulse(_typing.Dot2, t - 1.8f);
            y -= _typing.H;
        }

        // The bubble height eases toward the stacked content height, with 20 px as the floor.
        _height = Mathf.Lerp(_height, Mathf.Max(20f, -y), k);
        _rt.sizeDelta = new Vector2(Width, _height);

        Place(k);
    }

    private static void Pulse(Image dot, float t)
    {
        if (dot == null)
            return;
        var c = dot.color;
        c.a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t) * 0.5f + 0.5f);
        dot.color = c;
    }

    // Top center above owner. Menu is visible, too far away, or max line finished: speech clears.
    private void Place(float k)
    {
        // Host.Scale converts layout pixels to screen pixels for the margins and clamps below.
        var cam = Utils.GetMainCamera();
        float s = RavenSpeech.Host.Scale;
        float aim = _ending ? 0f : 1f;
        // Any open menu, map, store or pause hides the bubble by aiming alpha at 0. Its position
        // is not updated while hidden.
        bool blocked = InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible()
                       || Game.IsPaused();
        if (cam == null || blocked)
            aim = 0f;
        else
        {
            var world = Anchor();
            var sp = cam.WorldToScreenPoint(world);
            bool onScreen = sp.z > 0f && sp.x >= 0f && sp.x <= Screen.width &&
                            sp.y >= 0f && sp.y <= Screen.height;
            // A point behind the camera always hides the bubble. Other players' bubbles also hide
            // when off screen, while the local one stays clamped to the screen edge.
            if (sp.z <= 0f || (!_local && !onScreen))
                aim = 0f;
            else
            {
                float pop = _local ? 1f : 0.85f;
                transform.localScale = new Vector3(pop, pop, 1f);
                // Half the on-screen width, so the horizontal clamp keeps both edges 4 px inside
                // the screen. The vertical clamp keeps the bottom at least 4 px up and the grown
                // top below the screen edge.
                float half = Width * 0.5f * s * pop;
                var pos = new Vector3(
                    Mathf.Round(Mathf.Clamp(sp.x, half + 4f * s, Screen.width - half - 4f * s)),
                    Mathf.Round(Mathf.Clamp(sp.y, 4f * s, Screen.height - _height * s * pop - 4f * s)),
                    0f);
                _rt.position = pos;

                if (!_local)
                {
                    var lp = Player.m_localPlayer;
                    float d = Vector3.Distance(lp != null ? lp.transform.position : cam.transform.position, Anchor());
                    // Other players' bubbles fade with distance between 19.5 and 30 m: at 25 m,
                    // InverseLerp gives about 0.52, so aim becomes about 0.48.
                    aim *= 1f - Mathf.InverseLerp(19.5f, 30f, d);
                }
            }
        }

        // Once the talk has ended, fade out at a slower fixed rate.
        _cg.alpha = Mathf.Lerp(_cg.alpha, aim, _ending ? 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime) : k);
        // Below 0.02 alpha the bubble counts as gone. The entry is removed only if the dictionary
        // still maps to this bubble, because a newer talk may have replaced it.
        if (_ending && _cg.alpha < 0.02f)
        {
            if (_perch != null)
            {
                if (ShownAt.TryGetValue(_perch, out var at) && at == this)
                    ShownAt.Remove(_perch);
            }
            else if (Shown.TryGetValue(_owner, out var b) && b == this)
                Shown.Remove(_owner);
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // This branch runs for perch bubbles and for bubbles whose owner was destroyed, since
        // Unity's overloaded null also matches destroyed players. The loop collects keys first,
        // because removing during enumeration would throw.
        if (_owner == null)
        {
            var dead = new List<Player>();
            foreach (var kv in Shown)
                if (kv.Value == this || kv.Key == null)
                    dead.Add(kv.Key);
            foreach (var d in dead)
                Shown.Remove(d);
        }
        // The same sweep for talks over a perch, which may outlive the perch.
        var gone = new List<PerchView>();
        // This sweep runs for every bubble. It drops this bubble's perch entry and any entry whose
        // perch has been destroyed.
        foreach (var kv in ShownAt)
            if (kv.Value == this || kv.Key == null)
                gone.Add(kv.Key);
        foreach (var g in gone)
            ShownAt.Remove(g);
    }
}

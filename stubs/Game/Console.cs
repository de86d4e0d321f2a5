// Stand-in for the host game's text windows and map: the console with its commands, the chat with
// its speech bubbles, the message and damage-number displays, text input and viewer, and the
// minimap's pins and explored area. Everything shown is kept in lists that can be read back.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A text window that keeps its lines and runs console commands.
public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    // A command typed in a terminal: its words, the whole line and the terminal it was typed in.
    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    // A console command; making one registers it under its name.
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        private ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            if (m_action != null) m_action(args);
        }
    }

    // Every command, by lower-case name.
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // Read-back: every line added to this terminal, oldest first.
    public List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    // Built again on the first frame, so a plug-in loaded after the window was made still sees it.
    protected virtual void Start()
    {
        InitTerminal();
    }

    // Sets up the command list; the game's own commands are not stood in.
    public static void InitTerminal()
    {
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    // Runs the command named by the line's first word.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (text == null) return;
        text = text.Trim();
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        ConsoleCommand command;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }
}

// The console window.
public partial class Console : Terminal
{
    private static Console m_instance;

    public bool m_visible;

    public static Console instance { get { return m_instance; } }

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    public static bool IsVisible() { return m_instance != null && m_instance.m_visible; }

    public void Print(string text) { AddString(text); }
}

// Someone who speaks in chat.
public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

// The chat window, and the speech bubbles over the heads of talkers.
public partial class Chat : Terminal
{
    // One bubble over a talker's head.
    public class NpcText
    {
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public float m_timeout;
        public string m_topic;
        public string m_text;
        public bool m_large;
        // The bubble's display object.
        public GameObject m_gui;
    }

    private static Chat m_instance;

    public bool m_hasFocus;
    private float m_hideTimer = 10f;

    // The bubbles now shown.
    public List<NpcText> m_npcTexts = new List<NpcText>();
    // Read-back: every bubble ever set, oldest first.
    public List<NpcText> m_npcTextHistory = new List<NpcText>();

    public static Chat instance { get { return m_instance; } }

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
        for (int i = m_npcTexts.Count - 1; i >= 0; i--)
        {
            NpcText t = m_npcTexts[i];
            if (t.m_go == null || Time.time >= t.m_timeout) ClearNpcText(t);
        }
    }

    public bool HasFocus() { return m_hasFocus; }

    // A chat line: "user: text".
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        AddString(user + ": " + text);
        m_hideTimer = 0f;
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        NpcText old = FindNpcText(talker);
        if (old != null) ClearNpcText(old);
        NpcText t = new NpcText
        {
            m_go = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_timeout = Time.time + ttl,
            m_topic = topic,
            m_text = text,
            m_large = large,
            m_gui = new GameObject("npc_text")
        };
        t.m_gui.transform.SetParent(transform, false);
        t.m_gui.AddComponent<Image>();
        m_npcTexts.Add(t);
        m_npcTextHistory.Add(t);
    }

    private NpcText FindNpcText(GameObject go)
    {
        foreach (NpcText t in m_npcTexts) if (t.m_go == go) return t;
        return null;
    }

    public bool IsDialogVisible(GameObject talker) { return FindNpcText(talker) != null; }

    public void ClearNpcText(GameObject talker)
    {
        NpcText t = FindNpcText(talker);
        if (t != null) ClearNpcText(t);
    }

    private void ClearNpcText(NpcText t)
    {
        if (t.m_gui != null) Destroy(t.m_gui);
        m_npcTexts.Remove(t);
    }
}

// The messages at the top left and in the centre of the screen.
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    // One message as shown.
    public class ShownMessage
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    private static MessageHud m_instance;

    // Read-back: every message shown, oldest first (localised text).
    public static List<ShownMessage> Shown = new List<ShownMessage>();

    private TMP_Text m_messageCenterText;

    public static MessageHud instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
        GameObject center = new GameObject("CenterText");
        center.transform.SetParent(transform, false);
        m_messageCenterText = center.AddComponent<TextMeshProUGUI>();
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        Shown.Add(new ShownMessage { m_type = type, m_text = shown, m_amount = amount, m_icon = icon });
        if (type == MessageType.Center && m_messageCenterText != null) m_messageCenterText.text = shown;
    }
}

// The numbers that float up from hits.
public partial class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    private static DamageText m_instance;

    // Read-back: every text shown, oldest first.
    public List<string> m_shown = new List<string>();

    public static DamageText instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_shown.Add(text);
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        m_shown.Add(Mathf.RoundToInt(dmg).ToString());
    }
}

// The game's text entry dialog.
public partial class TextInput : MonoBehaviour
{
    private static TextInput m_instance;

    public bool m_visible;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible() { return m_instance != null && m_instance.m_visible; }
}

// The game's text reading window.
public partial class TextViewer : MonoBehaviour
{
    private static TextViewer m_instance;

    public bool m_visible;

    public static TextViewer instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
    }

    public bool IsVisible() { return m_visible; }
}

// The map: pins and the explored area.
public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public bool m_animate;
        // The pin's map element; none while the map is not drawn.
        public Image m_iconElement;
    }

    private static Minimap m_instance;

    public List<PinData> m_pins = new List<PinData>();
    public bool m_open;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;

    private readonly HashSet<int> m_explored = new HashSet<int>();

    public static Minimap instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsOpen() { return m_instance != null && m_instance.m_open; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save = true, bool isChecked = false,
        long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        PinData pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    // Reveals the map around a point.
    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx, cy;
        WorldToPixel(p, out cx, out cy);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                Explore(x, y);
            }
    }

    // Marks one map pixel explored; true if it was not before.
    private bool Explore(int x, int y)
    {
        return m_explored.Add(y * m_textureSize + x);
    }

    public bool IsExplored(Vector3 worldPos)
    {
        int x, y;
        WorldToPixel(worldPos, out x, out y);
        return m_explored.Contains(y * m_textureSize + x);
    }

    private void WorldToPixel(Vector3 p, out int x, out int y)
    {
        int half = m_textureSize / 2;
        x = Mathf.RoundToInt(p.x / m_pixelSize + half);
        y = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }
}

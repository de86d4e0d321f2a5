// Stand-in for the host game's raven helper (Raven, with its texts) and the hover/interact interfaces:
// a raven lands by the local player when a text for it waits, says its topic now and then, tells the
// text when talked to and flies away. Nothing is drawn; its visual is only switched on and off.
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial class Raven : MonoBehaviour, Hoverable, Interactable
{
    // One thing a raven has to say.
    [System.Serializable]
    public partial class RavenText
    {
        public string m_key = "";
        public string m_topic = "";
        public string m_text = "";
        public string m_label = "";
        public bool m_static;
        public bool m_munin;
        public Raven m_raven;
    }

    public static List<Raven> m_instances = new List<Raven>();
    private static List<RavenText> m_tempTexts = new List<RavenText>();
    private static List<RavenText> m_staticTexts = new List<RavenText>();

    public string m_name = "Raven";
    public bool m_isMunin;
    public GameObject m_visual;
    public GameObject m_exclamation;
    public List<string> m_randomTexts = new List<string>();
    public List<string> m_randomTextsImportant = new List<string>();
    public float m_randomTextInterval = 30f;
    public float m_spawnDistance = 4f;
    public float m_despawnDistance = 20f;
    public float m_talkedLeaveTime = 10f;
    public float m_flyTime = 1.5f;
    public float m_textOffset = 1.5f;
    public float m_textCullDistance = 20f;
    public EffectList m_idleEffect = new EffectList();
    public EffectList m_despawnEffect = new EffectList();

    private Animator m_animator;
    private RavenText m_currentText;
    private bool m_hasTalked;
    private float m_talkedTime;
    private float m_randomTextTimer;
    private float m_flyingUntil;
    private bool m_flyingAway;

    // Adds a text for Hugin or Munin; the raven lands with it when the player has not seen it yet.
    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        if (string.IsNullOrEmpty(key)) return;
        foreach (RavenText t in m_tempTexts)
            if (t.m_key == key) return;
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic ?? "", m_text = text ?? "", m_label = label ?? "", m_munin = munin });
    }

    private void Awake()
    {
        m_instances.Add(this);
        m_animator = GetComponentInChildren<Animator>();
        if (m_visual != null) m_visual.SetActive(false);
        if (m_exclamation != null) m_exclamation.SetActive(false);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float dt = Time.deltaTime;
        if (!IsSpawned())
        {
            if (IsFlying()) return;     // still flying off
            RavenText best = GetBestText(player);
            if (best != null) Spawn(best, true);
            return;
        }
        if (m_currentText == null || !IsStillAvailable(m_currentText, player))
        {
            FlyAway(false);
            return;
        }
        float dist = Vector3.Distance(player.transform.position, transform.position);
        if (dist > m_despawnDistance)
        {
            FlyAway(false);
            return;
        }
        if (m_hasTalked)
        {
            if (Time.time - m_talkedTime > m_talkedLeaveTime) FlyAway(false);
            return;
        }
        if (m_exclamation != null) m_exclamation.SetActive(!m_hasTalked);
        if (!IsFlying())
        {
            m_randomTextTimer += dt;
            if (m_randomTextTimer >= m_randomTextInterval)
            {
                m_randomTextTimer = 0f;
                List<string> texts = m_currentText.m_static ? m_randomTextsImportant : m_randomTexts;
                if (texts != null && texts.Count > 0) Say(texts[Random.Range(0, texts.Count)], m_currentText.m_topic);
            }
        }
    }

    private bool IsStillAvailable(RavenText text, Player player)
    {
        if (m_hasTalked) return true;
        return (m_tempTexts.Contains(text) || m_staticTexts.Contains(text)) && !player.HaveSeenTutorial(text.m_key);
    }

    // The first waiting text for this bird, temporary texts before fixed ones.
    private RavenText GetBestText(Player player)
    {
        foreach (RavenText t in m_tempTexts)
            if (t.m_munin == m_isMunin && !player.HaveSeenTutorial(t.m_key)) return t;
        foreach (RavenText t in m_staticTexts)
            if (t.m_munin == m_isMunin && (t.m_raven == null || t.m_raven == this) && !player.HaveSeenTutorial(t.m_key)) return t;
        return null;
    }

    private void Say(string text, string topic)
    {
        if (Chat.instance == null || string.IsNullOrEmpty(text)) return;
        Chat.instance.SetNpcText(gameObject, Vector3.up * m_textOffset, m_textCullDistance, 15f, topic, text, false);
    }

    // Lands by the local player with a text.
    private void Spawn(RavenText text, bool forceTeleport)
    {
        m_currentText = text;
        m_hasTalked = false;
        m_randomTextTimer = m_randomTextInterval;
        m_flyingAway = false;
        m_flyingUntil = Time.time + m_flyTime;
        Player player = Player.m_localPlayer;
        if (player != null && (forceTeleport || Vector3.Distance(transform.position, player.transform.position) > m_despawnDistance))
        {
            Vector3 ahead = player.transform.forward;
            ahead.y = 0f;
            if (ahead.sqrMagnitude < 0.0001f) ahead = Vector3.forward;
            transform.position = player.transform.position + ahead.normalized * m_spawnDistance;
            transform.rotation = Quaternion.LookRotation(-ahead.normalized);
        }
        if (m_visual != null) m_visual.SetActive(true);
        if (m_exclamation != null) m_exclamation.SetActive(true);
    }

    // Tells the current text: the player has seen it, and a labelled text is kept by the player.
    private void Talk()
    {
        Player player = Player.m_localPlayer;
        if (m_currentText == null || player == null) return;
        if (!string.IsNullOrEmpty(m_currentText.m_label)) player.AddKnownText(m_currentText.m_label, m_currentText.m_text);
        player.SetSeenTutorial(m_currentText.m_key);
        Say(string.IsNullOrEmpty(m_currentText.m_text) ? m_currentText.m_topic : m_currentText.m_text, m_currentText.m_topic);
        if (m_exclamation != null) m_exclamation.SetActive(false);
        m_hasTalked = true;
        m_talkedTime = Time.time;
    }

    private void FlyAway(bool forceTeleport = false)
    {
        if (Chat.instance != null) Chat.instance.ClearNpcText(gameObject);
        m_currentText = null;
        m_hasTalked = false;
        m_flyingAway = true;
        m_flyingUntil = Time.time + (forceTeleport ? 0f : m_flyTime);
        if (m_visual != null) m_visual.SetActive(false);
        if (m_exclamation != null) m_exclamation.SetActive(false);
    }

    private bool IsSpawned() { return m_currentText != null && (m_visual == null || m_visual.activeSelf); }

    private bool IsFlying() { return Time.time < m_flyingUntil; }

    public bool IsAway() { return !IsSpawned() || m_flyingAway; }

    public string GetHoverText()
    {
        if (!IsSpawned() || m_currentText == null) return "";
        // This hover text is fixed English in this stub. The game's raven builds it from localized
        // strings and shows the bound use key.
        return m_currentText.m_topic + "\n[E] Talk";
    }

    public string GetHoverName() { return m_name; }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !IsSpawned() || character != Player.m_localPlayer) return false;
        Talk();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

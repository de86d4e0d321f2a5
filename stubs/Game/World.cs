// Stand-in for the host game's world: the game session and profile, zones and global keys, time of
// day and weather, biomes, locations, random events, text localisation and small helpers. Values
// are kept as set; the world is flat and fully loaded.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

// The running game session.
public partial class Game : MonoBehaviour
{
    private static Game m_instance;
    // Set to pause the game.
    public static bool m_pause;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    public static Game instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
    }

    // The world is loaded (Unity's Start message; the plug-in patches it).
    private void Start()
    {
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public static bool IsPaused() { return m_pause; }
}

// The player's character file: name and lifetime counters.
public partial class PlayerProfile
{
    private string m_playerName = "Tester";
    // One stats record per character; the first is this one's.
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public string GetName() { return m_playerName; }

    public float GetStat(PlayerStatType type) { return m_playerStats[0][type]; }
}

// Lifetime counters by type, and kills per enemy name ("$token").
public partial class PlayerStats
{
    private readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };

    public float this[PlayerStatType type]
    {
        get { float v; return m_stats.TryGetValue(type, out v) ? v : 0f; }
        set { m_stats[type] = value; }
    }
}

// World-wide keys.
public enum GlobalKeys
{
    DeathKeepEquip
}

// The world's zones: flat ground and the world's global keys.
public partial class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem m_instance;

    public float m_waterLevel = -1f;
    // The flat ground's height.
    public float m_groundHeight = 0f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public static ZoneSystem instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
    }

    public float GetGroundHeight(Vector3 p) { return m_groundHeight; }

    // Keys are kept lower-case.
    public void SetGlobalKey(string name) { if (!string.IsNullOrEmpty(name)) m_globalKeys.Add(name.ToLowerInvariant()); }
    public void SetGlobalKey(GlobalKeys key) { SetGlobalKey(key.ToString()); }
    public void RemoveGlobalKey(string name) { if (name != null) m_globalKeys.Remove(name.ToLowerInvariant()); }
    public bool GetGlobalKey(string name) { return name != null && m_globalKeys.Contains(name.ToLowerInvariant()); }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }
}

// A weather environment.
public partial class EnvSetup
{
    public string m_name = "";

    public EnvSetup() { }
    public EnvSetup(string name) { m_name = name; }
}

// Time of day and weather. The day follows network time (Time plus the world's start).
public partial class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public long m_dayLengthSec = 1200L;
    // When set, the time of day is fixed at m_debugTime (0..1, 0.5 is noon).
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private EnvSetup m_currentEnv = new EnvSetup("Clear");

    public static EnvMan instance { get { return s_instance; } }

    private void Awake()
    {
        s_instance = this;
    }

    private double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble; }

    public int GetDay() { return m_dayLengthSec > 0L ? (int)(Now() / m_dayLengthSec) : 0; }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        if (m_dayLengthSec <= 0L) return 0.5f;
        double days = Now() / m_dayLengthSec;
        return (float)(days - Math.Floor(days));
    }

    // Night is the quarter day on either side of midnight.
    public static bool IsNight()
    {
        if (s_instance == null) return false;
        float f = s_instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }

    public bool IsEnvironment(string name) { return m_currentEnv != null && m_currentEnv.m_name == name; }
}

// Terrain; only its biome names are used.
public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// A dungeon's interior generator; only its presence is asked for.
public partial class DungeonGenerator : MonoBehaviour
{
}

// A placed location (dungeon entrance, camp ...).
public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_hasInterior;
    public DungeonGenerator m_generator;
    public float m_exteriorRadius = 20f;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    // The location whose exterior radius holds the point, if any.
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location loc in s_allLocations)
        {
            if (loc == null) continue;
            if (!checkDungeons && loc.m_hasInterior) continue;
            if (Utils.DistanceXZ(loc.transform.position, point) < loc.m_exteriorRadius) return loc;
        }
        return null;
    }
}

// A raid, running around a point.
public partial class RandomEvent
{
    public string m_name = "";
    public Vector3 m_pos;
}

// Keeps the running raid, if any. Tests start and end one with SetRandomEvent.
public partial class RandEventSystem : MonoBehaviour
{
    private static RandEventSystem s_instance;

    public float m_eventRange = 96f;

    private RandomEvent m_activeEvent;

    public static RandEventSystem instance { get { return s_instance; } }

    private void Awake()
    {
        s_instance = this;
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_pos = pos;
        m_activeEvent = ev;
    }

    private bool IsInsideRandomEventArea(RandomEvent re, Vector3 position)
    {
        return re != null && Utils.DistanceXZ(re.m_pos, position) < m_eventRange;
    }
}

// Small helpers.
public static partial class Utils
{
    public static Camera GetMainCamera() { return Camera.main; }

    // The name an instance was made from: without "(Clone)".
    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    // A child at any depth, by name.
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

// A hash of a string that is the same in every run (string.GetHashCode is not).
public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

// Replaces $tokens with their words; tokens without a word stay as they are.
public partial class Localization
{
    private static Localization m_instance;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m =>
        {
            string word;
            return m_translations.TryGetValue(m.Value.Substring(1), out word) ? word : m.Value;
        });
    }
}

// The player's camera.
public partial class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;

    public float m_distance = 4f;
    public bool m_freeFly;

    public Vector3 m_lastShakePoint;
    public float m_lastShakeIntensity;

    public static GameCamera instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
    }

    public static bool InFreeFly() { return m_instance != null && m_instance.m_freeFly; }

    // Follows the local player: m_distance behind the eyes, looking where the player looks.
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_freeFly) return;
        transform.forward = p.GetLookDir();
        transform.position = p.GetEyePoint() - transform.forward * m_distance;
    }

    // Kept, not shaken.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        m_lastShakePoint = point;
        m_lastShakeIntensity = strength;
    }
}

// The game menu.
public partial class Menu : MonoBehaviour
{
    private static Menu m_instance;

    public bool m_visible;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible() { return m_instance != null && m_instance.m_visible; }
}

// A grid coordinate.
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i && Equals((Vector2i)obj); }
    public override int GetHashCode() { return x * 31 + y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

// Shelter at a point: a roof is looked for with a cast upwards, which finds one only where physics does.
public partial class Cover
{
    public static bool IsUnderRoof(Vector3 startPos)
    {
        RaycastHit hit;
        return Physics.Raycast(startPos + Vector3.up * 0.1f, Vector3.up, out hit, 100f);
    }
}

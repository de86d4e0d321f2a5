// Stand-in for the host game's network layer. One process and the local game is the server (a test may make it a client):
// packages really write and read their values, ZDOs keep their data, and RPCs (routed and per
// view) are delivered at once to the handlers registered in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

// A byte buffer that values are written to and read back from in the same order.
public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public Vector3 ReadVector3() { float x = ReadSingle(); float y = ReadSingle(); float z = ReadSingle(); return new Vector3(x, y, z); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(); float y = ReadSingle(); float z = ReadSingle(); float w = ReadSingle(); return new Quaternion(x, y, z, w); }
    public ZDOID ReadZDOID() { long user = ReadLong(); uint id = m_reader.ReadUInt32(); return new ZDOID(user, id); }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() { return Convert.ToBase64String(GetArray()); }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() { return (int)m_stream.Position; }
}

// The id of a networked object: the session that made it and a running number.
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID { get { return m_userID; } }
    public uint ID { get { return m_id; } }

    public bool IsNone() { return m_userID == 0L && m_id == 0U; }

    public bool Equals(ZDOID other) { return m_userID == other.m_userID && m_id == other.m_id; }
    public override bool Equals(object obj) { return obj is ZDOID && Equals((ZDOID)obj); }
    public override int GetHashCode() { return m_userID.GetHashCode() ^ (int)m_id * 397; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return m_userID + ":" + m_id; }
}

// The synchronised data of one networked object: values keyed by the hash of their name.
public partial class ZDO
{
    public ZDOID m_uid = ZDOID.None;

    private long m_owner;
    // The view that made this ZDO in this process (for ZNetScene.FindInstance).
    internal ZNetView m_view;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();

    public bool IsValid() { return true; }

    public void SetPrefab(int prefab) { }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    private static int Key(string name) { return name.GetStableHashCode(); }

    public void Set(string name, int value) { m_ints[Key(name)] = value; }
    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(string name, long value) { m_longs[Key(name)] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(string name, float value) { m_floats[Key(name)] = value; }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(string name, bool value) { m_ints[Key(name)] = value ? 1 : 0; }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }
    public void Set(string name, string value) { m_strings[Key(name)] = value; }
    public void Set(int hash, string value) { m_strings[hash] = value; }
    public void Set(string name, Vector3 value) { m_vec3[Key(name)] = value; }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; }
    public void Set(string name, Quaternion value) { m_quats[Key(name)] = value; }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(Key(name), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { int v; return m_ints.TryGetValue(hash, out v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { long v; return m_longs.TryGetValue(hash, out v) ? v : defaultValue; }
    public float GetFloat(int hash, float defaultValue = 0f) { float v; return m_floats.TryGetValue(hash, out v) ? v : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(Key(name), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { int v; return m_ints.TryGetValue(hash, out v) ? v != 0 : defaultValue; }
    public string GetString(string name, string defaultValue = "") { return GetString(Key(name), defaultValue); }
    public string GetString(int hash, string defaultValue = "") { string v; return m_strings.TryGetValue(hash, out v) ? v : defaultValue; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { Vector3 v; return m_vec3.TryGetValue(hash, out v) ? v : defaultValue; }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { Quaternion v; return m_quats.TryGetValue(hash, out v) ? v : defaultValue; }

    public override string ToString() { return "ZDO " + m_uid; }
}

// Names of ZDO values, as hashes.
public static partial class ZDOVars
{
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
}

// Keeps every ZDO of this process and hands out their ids.
public partial class ZDOMan
{
    // This process's session (peer) id; fixed so runs are repeatable.
    private static long m_sessionID = 100001L;
    private static ZDOMan s_instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1U;

    public static ZDOMan instance
    {
        get
        {
            if (s_instance == null) s_instance = new ZDOMan();
            return s_instance;
        }
    }

    public static long GetSessionID() { return m_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO();
        zdo.m_uid = new ZDOID(m_sessionID, m_nextUid++);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return id != ZDOID.None && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }
}

// The network component of an object: its ZDO and its per-object RPCs.
public partial class ZNetView : MonoBehaviour
{
    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private ZNetView m_functionsOf;
    [NonSerialized] private Dictionary<int, ZRpcHandler> m_functions;

    private void Awake()
    {
        MakeZDO();
    }

    private void MakeZDO()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.m_view = this;
    }

    // A copy made by Instantiate gets its own ZDO, never the original's.
    private ZDO OwnZDO()
    {
        if (m_zdo == null || !ReferenceEquals(m_zdo.m_view, this)) MakeZDO();
        return m_zdo;
    }

    private Dictionary<int, ZRpcHandler> Functions()
    {
        if (m_functions == null || !ReferenceEquals(m_functionsOf, this))
        {
            m_functions = new Dictionary<int, ZRpcHandler>();
            m_functionsOf = this;
        }
        return m_functions;
    }

    public ZDO GetZDO() { return OwnZDO(); }

    public bool IsValid()
    {
        ZDO zdo = OwnZDO();
        return zdo != null && zdo.IsValid();
    }

    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }

    public void Register<T, U>(string name, Action<long, T, U> f) { Functions()[name.GetStableHashCode()] = new ZRpcHandler(name, f); }

    // Sent to the owner; every copy of the object lives here, so this view runs it.
    public void InvokeRPC(string method, params object[] parameters)
    {
        ZRpcHandler h;
        if (Functions().TryGetValue(method.GetStableHashCode(), out h)) h.Invoke(ZDOMan.GetSessionID(), parameters);
    }
}

// One registered RPC handler; calls it with the arguments as a receiver would read them.
public class ZRpcHandler
{
    private readonly string m_name;
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public ZRpcHandler(string name, Delegate action)
    {
        m_name = name;
        m_action = action;
        ParameterInfo[] ps = action.GetType().GetMethod("Invoke").GetParameters();
        m_types = new Type[ps.Length];
        for (int i = 0; i < ps.Length; i++) m_types[i] = ps[i].ParameterType;
    }

    public void Invoke(long sender, object[] parameters)
    {
        if (parameters == null) parameters = new object[0];
        if (parameters.Length != m_types.Length - 1)
        {
            Debug.LogError("RPC " + m_name + ": " + parameters.Length + " arguments given, " + (m_types.Length - 1) + " expected");
            return;
        }
        object[] args = new object[m_types.Length];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++) args[i + 1] = Convert(parameters[i], m_types[i + 1]);
        try
        {
            m_action.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
        }
    }

    // A package arrives as a fresh copy read from its start, as it would off the wire.
    private static object Convert(object value, Type type)
    {
        ZPackage pkg = value as ZPackage;
        if (pkg != null) return new ZPackage(pkg.GetArray());
        if (value == null || type.IsInstanceOfType(value)) return value;
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type)) return System.Convert.ChangeType(value, type);
        return value;
    }
}

// Calls addressed by peer id; this process is the only peer, so calls to everybody or to it run here, and calls
// from peers a test plays arrive through Receive.
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    private static ZRoutedRpc s_instance;
    private readonly Dictionary<int, ZRpcHandler> m_functions = new Dictionary<int, ZRpcHandler>();

    // A call addressed to a peer other than this process: kept, since there is nobody to get it.
    public class Outgoing
    {
        public long m_target;
        public string m_method;
        public object[] m_parameters;
    }

    // Read-back for tests: calls sent to other peers.
    public readonly List<Outgoing> m_outbox = new List<Outgoing>();

    public static ZRoutedRpc instance { get { return s_instance; } }

    public ZRoutedRpc(bool server)
    {
        s_instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = new ZRpcHandler(name, f); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        // A call to everybody also goes out to the connected peers, kept with target Everybody.
        bool others = targetPeerID != me && (targetPeerID != Everybody || (ZNet.instance != null && ZNet.instance.m_peers.Count > 0));
        if (others) m_outbox.Add(new Outgoing { m_target = targetPeerID, m_method = methodName, m_parameters = parameters });
        if (targetPeerID != Everybody && targetPeerID != me) return;
        Receive(me, methodName, parameters);
    }

    // A call arriving for this process, sent by the given peer (this process, or another peer a test plays).
    public void Receive(long senderPeerID, string methodName, params object[] parameters)
    {
        ZRpcHandler h;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out h)) h.Invoke(senderPeerID, parameters);
    }
}

// A connection's far end; only its host name is asked for.
public partial interface ISocket
{
    string GetHostName();
}

// A socket that only knows the host name it was given.
public partial class ZSocket : ISocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) { m_hostName = hostName ?? ""; }

    public string GetHostName() { return m_hostName; }
}

// Another player's connection (or the server's, for a client); there are none unless a test adds one to ZNet.m_peers.
public partial class ZNetPeer
{
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
    }
}

// The session: this process is the (non-dedicated) server.
public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private static ZNet m_instance;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Host names of the admins.
    public List<string> m_adminList = new List<string>();
    // The local player's host name, as admins are listed.
    public string m_localHostName = "localhost";

    private ZDOID m_characterID = ZDOID.None;
    // The world starts in the morning of day 1 of a 1200 s day.
    private double m_netTimeOffset = 1560.0;

    public static ZNet instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
        new ZRoutedRpc(true);
        ZDOMan unused = ZDOMan.instance;
    }

    // This process is the server unless a test makes it a client of a server peer in m_peers.
    public bool m_isServer = true;

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return false; }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p != null && p.m_uid == uid) return p;
        return null;
    }

    public ZNetPeer GetPeerByPlayerName(string name)
    {
        foreach (ZNetPeer p in m_peers) if (p != null && p.m_playerName == name) return p;
        return null;
    }

    // A server has no server peer; a client's is the peer marked as the server.
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer p in m_peers) if (p != null && p.m_server) return p;
        return null;
    }

    public ZDOID LocalPlayerCharacterID
    {
        get
        {
            if (!m_characterID.IsNone()) return m_characterID;
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        }
    }

    // The local player first, then one entry per peer.
    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        Player me = Player.m_localPlayer;
        ZDOID myId = LocalPlayerCharacterID;
        if (me != null || !myId.IsNone())
        {
            string name = me != null ? me.GetPlayerName()
                : (Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "");
            list.Add(new PlayerInfo
            {
                m_name = name,
                m_host = m_localHostName,
                m_characterID = myId,
                m_publicPosition = true,
                m_position = me != null ? me.transform.position : Vector3.zero
            });
        }
        foreach (ZNetPeer p in m_peers)
        {
            if (p == null) continue;
            list.Add(new PlayerInfo
            {
                m_name = p.m_playerName,
                m_host = p.m_socket != null ? p.m_socket.GetHostName() : "",
                m_characterID = p.m_characterID,
                m_publicPosition = true,
                m_position = p.m_refPos
            });
        }
        return list;
    }

    // Network time follows Time; SetNetTime moves it.
    public double GetTimeSeconds() { return Time.timeAsDouble + m_netTimeOffset; }
    public void SetNetTime(double time) { m_netTimeOffset = time - Time.timeAsDouble; }

    public bool IsAdmin(string hostName) { return hostName != null && m_adminList.Contains(hostName); }
    public bool LocalPlayerIsAdminOrHost() { return IsServer() || IsAdmin(m_localHostName); }
}

// The networked prefabs and the instances made from them.
public partial class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get { return s_instance; } }

    private void Awake()
    {
        s_instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject p in m_prefabs) if (p != null && p.name.GetStableHashCode() == hash) return p;
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null || zdo.m_view == null) return null;
        return zdo.m_view;
    }

    // The whole world is loaded.
    public bool IsAreaReady(Vector3 point) { return true; }
}

// Animation sync: passes triggers on to the object's animator.
public partial class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name)
    {
        Animator animator = GetComponentInChildren<Animator>();
        if (animator != null) animator.SetTrigger(name);
    }
}

// The game's input layer over UnityEngine.Input, with named buttons bound to keyboard paths.
public partial class ZInput
{
    // A named game button and the key path it is bound to.
    public class ButtonDef
    {
        public string m_name;
        public string m_path;

        public ButtonDef(string name, string path)
        {
            m_name = name;
            m_path = path;
        }

        public string GetActionPath(bool prioritizeCustom) { return m_path; }
    }

    private static ZInput s_instance;

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static ZInput instance
    {
        get
        {
            if (s_instance == null) s_instance = new ZInput();
            return s_instance;
        }
    }

    public ZInput()
    {
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Jump", KeyCode.Space);
        AddButton("Use", KeyCode.E);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("Map", KeyCode.M);
    }

    public void AddButton(string name, KeyCode key)
    {
        m_buttons[name] = new ButtonDef(name, KeyCodeToPath(key, false));
    }

    private static string KeyCodeToPath(KeyCode keyCode, bool logError)
    {
        if (keyCode == KeyCode.None)
        {
            if (logError) Debug.LogError("No path for key " + keyCode);
            return null;
        }
        return "<Keyboard>/" + keyCode.ToString().ToLowerInvariant();
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
}

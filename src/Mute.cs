/*
 * Keeps a server-side set of muted player keys, stored in a text file under the config folder,
 * along with the routed RPCs clients use to change and query it. Clients send hello, list and set
 * requests to the server peer. The server checks admin rights, updates the set keyed by the peer
 * socket's host name (or the fixed host key for its own session), saves the file, and answers with
 * state and list replies. Clients keep those answers in MutedOnline, SelfMuted and AdminByServer,
 * which ResetClient clears.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WeldaVex;

// Server-side list of players whose ravens are muted, with the RPCs that set, list and report it.
internal static class Mute
{
    /// <summary>
    /// These names must be the same on client and server, because one Register call wires every
    /// handler on both sides.
    /// </summary>
    internal const string RpcSet = "WeldaVex_MuteSet";
    internal const string RpcList = "WeldaVex_MuteList";
    internal const string RpcListReply = "WeldaVex_MuteListReply";
    internal const string RpcHello = "WeldaVex_Hello";
    internal const string RpcState = "WeldaVex_MuteState";

    /// <summary>
    /// Load and Save both use this path, so the file they read and write is always the same.
    /// </summary>
    private static string FilePath { get { return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "muted_players.txt"); } }

    // Keyed by the host name of the peer's socket; the local host uses a fixed key.
    private const string HostKey = "host";
    /// <summary>
    /// Stays null until the first Load. Nothing shown sets it back to null, so the file is read
    /// once per process and later edits on disk are not picked up.
    /// </summary>
    private static HashSet<string> _ids;
    /// <summary>
    /// Maps each key to the reminder name written after '#'. An empty string means no name.
    /// </summary>
    private static Dictionary<string, string> _names;

    // Peer ids of muted players that are online, as last reported by the server.
    internal static readonly HashSet<long> MutedOnline = new HashSet<long>();
    /// <summary>
    /// Filled by OnState: whether the server says this client is muted, and whether it counts this
    /// client as an admin.
    /// </summary>
    internal static bool SelfMuted;
    internal static bool AdminByServer;
    /// <summary>
    /// Set when SendHello goes out and cleared by ResetClient.
    /// </summary>
    internal static bool HelloSent;

    /// <summary>
    /// Clears only the client-side cache; the server's _ids and _names are left alone.
    /// </summary>
    internal static void ResetClient()
    {
        SelfMuted = false;
        AdminByServer = false;
        HelloSent = false;
        MutedOnline.Clear();
    }

    /// <summary>
    /// Server handlers return early unless this instance is the server, and client handlers accept
    /// only the server or this session, so registering all five everywhere is harmless.
    /// </summary>
    internal static void Register()
    {
        ZRoutedRpc.instance.Register<ZPackage>(RpcSet, OnSet);
        ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
        ZRoutedRpc.instance.Register<ZPackage>(RpcListReply, OnListReply);
        ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
        ZRoutedRpc.instance.Register<ZPackage>(RpcState, OnState);
    }

    /// <summary>
    /// The server answers with RpcState, carrying the muted flag first and the admin flag second.
    /// </summary>
    internal static void SendHello()
    {
        HelloSent = true;
        ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcHello, new ZPackage());
    }

    internal static void RequestList()
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcList, new ZPackage());
    }

    /// <summary>
    /// Updates MutedOnline right away instead of waiting. OnSet on the server then sends a full
    /// list reply, which overwrites this guess.
    /// </summary>
    internal static void Set(long target, bool muted)
    {
        if (muted) MutedOnline.Add(target); else MutedOnline.Remove(target);
        ZPackage w = new ZPackage();
        w.Write(target);
        w.Write(muted);
        ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcSet, w);
    }

    /// <summary>
    /// Lines are parsed as key, then optionally '#' and a name. For example "abc  # Bob" gives key
    /// "abc" and name "Bob". Blank lines and lines starting with '#' are skipped. A duplicate key
    /// is kept once, and the last name seen for it wins.
    /// </summary>
    private static void Load()
    {
        if (_ids != null) return;
        _ids = new HashSet<string>();
        _names = new Dictionary<string, string>();
        if (!File.Exists(FilePath)) return;
        string[] raw = File.ReadAllLines(FilePath, Encoding.UTF8);
        foreach (string line in raw)
        {
            string t = line.Trim();
            if (t.Length == 0 || t.StartsWith("#")) continue;
            string name = "";
            int hash = t.IndexOf('#');
            if (hash > 0)
            {
                name = t.Substring(hash + 1).Trim();
                t = t.Substring(0, hash).Trim();
            }
            _ids.Add(t); _names[t] = name;
        }
    }

    /// <summary>
    /// Rewrites the whole file from memory. It writes a header comment, then one key per line,
    /// followed by two spaces and "# name" when a name is known.
    /// </summary>
    private static void Save()
    {
        List<string> lines = new List<string>
        {
            "# RavenWatch: players who never get a raven. One id per line; the name after # is only a reminder.",
        };
        foreach (string id in _ids)
        {
            string n;
            _names.TryGetValue(id, out n);
            lines.Add(string.IsNullOrEmpty(n) ? id : id + "  # " + n);
        }
        // Creates the folder first, because on a fresh install it may not exist yet.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, lines.ToArray(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns the key to store for a player, or null when that peer or its socket is unknown. The
    /// player name comes back through name.
    /// </summary>
    private static string KeyOf(long uid, out string name)
    {
        name = "";
        // Our own session id means the host itself, which has no peer entry here.
        if (uid == ZDOMan.GetSessionID())
        {
            if (Player.m_localPlayer != null) name = Player.m_localPlayer.GetPlayerName();
            return HostKey; // the host is in no connections list
        }
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        if (peer == null || peer.m_socket == null) return null;
        name = peer.m_playerName;
        return peer.m_socket.GetHostName();
    }

    /// <summary>
    /// A null key, such as for a player who is not connected, counts as not muted.
    /// </summary>
    internal static bool IsMutedUid(long uid)
    {
        Load();
        string name;
        string key = KeyOf(uid, out name);
        return key != null && _ids.Contains(key);
    }

    // -------- server side ----------------------------------------------

    private static void OnSet(long sender, ZPackage pkg)
    {
        // Only the server owns the list; a client that receives this RPC ignores it.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        long target = pkg.ReadLong();
        bool muted = pkg.ReadBool();
        // A non-admin sender gets a refusal reply and nothing changes.
        if (!Plugin.IsAdminSender(sender)) { Plugin.ReplyTo(sender, "Сервер відмовив: тебе немає в adminlist.txt."); return; }
        Load();
        string name;
        string key = KeyOf(target, out name);
        if (key == null) { Plugin.ReplyTo(sender, "Гравця не знайдено на сервері."); return; }
        // Muting an already muted key only refreshes its name. Unmuting an unknown key does
        // nothing, but the file is still saved.
        if (muted) { _ids.Add(key); _names[key] = name; }
        else { _ids.Remove(key); _names.Remove(key); }
        Save();

        ZPackage pushTo = new ZPackage();
        pushTo.Write(muted);
        // Pushes the new state to the target so its SelfMuted updates. The package holds one bool,
        // so OnState leaves the target's AdminByServer unchanged.
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcState, pushTo);

        Plugin.ReplyTo(sender, muted ? name + ": ворони вимкнені." : name + ": ворони знову прилітають.");
        // Sends the sender a fresh list, replacing the optimistic change that Set made on that
        // client.
        SendList(sender);
    }

    private static void OnList(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (!Plugin.IsAdminSender(sender)) return;
        SendList(sender);
    }

    /// <summary>
    /// Lists only players who are online and muted; a user id of 0 is skipped. The wire format is
    /// an int count followed by that many longs.
    /// </summary>
    private static void SendList(long to)
    {
        Load();
        List<long> online = new List<long>();
        foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
        {
            long uid = p.m_characterID.UserID;
            if (uid != 0 && IsMutedUid(uid)) online.Add(uid);
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(online.Count);
        foreach (long uid in online) pkg.Write(uid);
        ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcListReply, pkg);
    }

    /// <summary>
    /// Any connected client may ask. There is no admin check, since the reply is only about the
    /// sender itself.
    /// </summary>
    private static void OnHello(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        ZPackage reply = new ZPackage();
        reply.Write(IsMutedUid(sender));
        reply.Write(Plugin.IsAdminSender(sender));
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, reply);
    }

    // -------- client side ----------------------------------------------

    private static void OnListReply(long sender, ZPackage pkg)
    {
        // Only the server, or our own session when we are the host, may replace the cached list.
        if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return; // the reply is host-originated only
        MutedOnline.Clear();
        // Reads the count-then-ids format that SendList writes.
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) MutedOnline.Add(pkg.ReadLong());
    }

    private static void OnState(long sender, ZPackage pkg)
    {
        if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return; // the reply is host-originated only
        SelfMuted = pkg.ReadBool();
        // The admin flag is optional: it is read only when bytes remain, and a failed read is
        // ignored.
        try { if (pkg.GetPos() < pkg.Size()) AdminByServer = pkg.ReadBool(); } catch { }
        // Once muted, the plugin's own texts are removed on this client.
        if (SelfMuted && Plugin.Instance != null) Plugin.Instance.RemoveOurTexts();
    }
}

/*
 * Holds the server's muted-player ids, read lazily from a text file, and gives each client a view
 * of its own mute and admin state and of which online players are muted. Clients register the
 * handlers, then send a hello to learn their state, or ask for the list or change a mute. The
 * server checks the sender against the admin list, edits and saves the file, pushes the new state
 * to the target player, and replies to the admin with a fresh list.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace WeldaVex;

// Players who should get no ravens, kept in muted_players.txt on the server
// and changed by players listed in adminlist.txt.
internal static class Mute
{
    internal const string RpcSet = "WeldaVex_MuteSet";
    internal const string RpcList = "WeldaVex_MuteList";
    internal const string RpcListReply = "WeldaVex_MuteListReply";
    internal const string RpcHello = "WeldaVex_Hello";
    internal const string RpcState = "WeldaVex_MuteState";
    private const string HostKey = "host";

    /// <summary>
    /// Null means the file has not been read yet; Load reads it only once, so hand edits made later
    /// to the file are not seen until restart.
    /// </summary>
    private static HashSet<string> _ids;     // peer host name, or  host  for the host
    private static Dictionary<string, string> _names;
    /// <summary>
    /// Holds session uids, not file keys; Set changes it at once and OnListReply later replaces it
    /// wholesale with the server's view.
    /// </summary>
    internal static readonly HashSet<long> MutedOnline = new();   // client view: who is muted right now
    internal static bool SelfMuted;                               // ours, from the server
    internal static bool AdminByServer;                           // in adminlist.txt (server's word)
    internal static bool HelloSent;

    private static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "muted_players.txt");

    internal static void ResetClient()
    {
        SelfMuted = false;
        AdminByServer = false;
        HelloSent = false;
        MutedOnline.Clear();
    }

    internal static void Register()
    {
        ZRoutedRpc.instance.Register<ZPackage>(RpcSet, OnSet);
        ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
        ZRoutedRpc.instance.Register<ZPackage>(RpcListReply, OnListReply);
        ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
        ZRoutedRpc.instance.Register<ZPackage>(RpcState, OnState);
    }

    internal static void SendHello()
    {
        HelloSent = true;
        ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcHello, new ZPackage());
    }

    internal static void RequestList()
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcList, new ZPackage());
    }

    internal static void Set(long target, bool muted)
    {
        // The local set is updated before the server answers so the client sees the change at
        // once; a refusal is corrected only when a new list arrives.
        if (muted) MutedOnline.Add(target); else MutedOnline.Remove(target);
        var pkg = new ZPackage();
        pkg.Write(target);
        pkg.Write(muted);
        ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcSet, pkg);
    }

    private static void Load()
    {
        if (_ids != null) return;
        _ids = new HashSet<string>();
        _names = new Dictionary<string, string>();
        if (!File.Exists(FilePath)) return;
        foreach (var raw in File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
        {
            var l = raw.Trim();
            if (l.Length == 0 || l.StartsWith("#")) continue;
            var name = "";
            // the id is everything before "#"; a reminder name may follow it
            var hash = l.IndexOf('#');
            // Lines starting with # were skipped above, so hash is never 0 here; for "abc  # x"
            // the id is "abc" and the reminder name is "x".
            if (hash > 0) { name = l.Substring(hash + 1).Trim(); l = l.Substring(0, hash).Trim(); }
            _ids.Add(l);
            // A repeated id keeps one entry, with the name from its last line.
            _names[l] = name;
        }
    }

    private static void Save()
    {
        // The header starts with #, so Load skips it when the file is read back; the order of ids
        // follows the HashSet, not the old file.
        var lines = new List<string> { "# RavenWatch: players who never get a raven. One id per line; the name after # is only a reminder." };
        foreach (var id in _ids)
        {
            _names.TryGetValue(id, out var name);
            lines.Add(string.IsNullOrEmpty(name) ? id : id + "  # " + name);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, lines.ToArray(), new System.Text.UTF8Encoding(false));
    }

    // Server side: a player's id in the form the file holds it.
    private static string KeyOf(long uid, out string name)
    {
        name = "";
        // The host has no peer socket, so it is matched by its own session id and stored under the
        // fixed host key.
        if (uid == ZDOMan.GetSessionID())
        {
            if (Player.m_localPlayer != null) name = Player.m_localPlayer.GetPlayerName();
            return HostKey;
        }
        var peer = ZNet.instance.GetPeer(uid);
        // Null means the uid is not a connected peer; IsMutedUid then answers false and OnSet
        // reports that the player was not found.
        if (peer == null || peer.m_socket == null) return null;
        name = peer.m_playerName;
        return peer.m_socket.GetHostName();
    }

    internal static bool IsMutedUid(long uid)
    {
        Load();
        var key = KeyOf(uid, out _);
        return key != null && _ids.Contains(key);
    }

    // Server: a mute change, from admins only.
    private static void OnSet(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var uid = pkg.ReadLong();
        var muted = pkg.ReadBool();
        // The admin check comes before Load, so a refused request never reads or writes the file.
        if (!Plugin.IsAdminSender(sender))
        {
            Plugin.ReplyTo(sender, "Сервер відмовив: тебе немає в adminlist.txt.");
            return;
        }
        Load();
        var key = KeyOf(uid, out var name);
        if (key == null) { Plugin.ReplyTo(sender, "Гравця не знайдено на сервері."); return; }
        if (muted) { _ids.Add(key); _names[key] = name; }
        else { _ids.Remove(key); _names.Remove(key); }
        Save();

        var push = new ZPackage();
        push.Write(muted);
        // The target gets a one-bool state package, which sets its SelfMuted without touching its
        // admin flag.
        ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcState, push);

        Plugin.ReplyTo(sender, muted ? name + ": ворони вимкнені." : name + ": ворони знову прилітають.");
        SendList(sender);
    }

    // Server: the muted list, for admins only.
    private static void OnList(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (!Plugin.IsAdminSender(sender)) return;
        SendList(sender);
    }

    private static void SendList(long to)
    {
        Load();
        var uids = new List<long>();
        foreach (var p in ZNet.instance.GetPlayerList())
        {
            var u = p.m_characterID.UserID;
            // Entries with a zero user id are skipped; IsMutedUid calls Load again, which returns
            // at once.
            if (u != 0 && IsMutedUid(u)) uids.Add(u);
        }
        var pkg = new ZPackage();
        pkg.Write(uids.Count);
        foreach (var u in uids) pkg.Write(u);
        ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcListReply, pkg);
    }

    private static void OnHello(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var pkg2 = new ZPackage();
        pkg2.Write(IsMutedUid(sender));
        pkg2.Write(Plugin.IsAdminSender(sender));
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, pkg2);
    }

    // Client: the muted players who are online.
    private static void OnListReply(long sender, ZPackage pkg)
    {
        // Replies are accepted from the server peer or from the local session, which covers a host
        // acting as its own server.
        if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
        MutedOnline.Clear();
        var n = pkg.ReadInt();
        for (var i = 0; i < n; i++) MutedOnline.Add(pkg.ReadLong());
    }

    // own state from the server
    private static void OnState(long sender, ZPackage pkg)
    {
        if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
        SelfMuted = pkg.ReadBool();
        // OnHello sends two bools and OnSet sends one, so the admin flag is read only when bytes
        // remain and otherwise keeps its earlier value.
        try { if (pkg.GetPos() < pkg.Size()) AdminByServer = pkg.ReadBool(); }
        catch { }
        // A muted client drops its pending raven texts right away.
        if (SelfMuted && Plugin.Instance != null) Plugin.Instance.RemoveOurTexts();
    }
}

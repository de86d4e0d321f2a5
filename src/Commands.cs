using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Consolidated admin commands:  raven <cmd> [args]  [@player]
//   raven help                       show help
//   raven quick [hugin|munin]        a quick raven right now
//   raven visit [hugin|munin]        a regular raven right now
//   raven diary                      what Huginn/Muninn has seen lately
//   raven ready | shoulder | tilt | test | eyes | perks   the settings' in-game helpers
//
// Console text for another player goes through routed RPCs: the client asks
// the server (which checks its own adminlist), the server passes the command
// on to the target player, and the result is printed back to the asking
// client's console.  Attach  @Name  to run it on a different player.
namespace WeldaVex
{
    internal static class Commands
    {
        private const string RpcAsk = "RavenWatch_AdminCmd"; // client -> server
        private const string RpcRun = "RavenWatch_AdminRun"; // server -> owning client
        private const string RpcOut = "RavenWatch_AdminOut"; // any -> client (console text)
        private static readonly string[] Words = { "help", "quick", "visit", "diary", "ready", "shoulder", "tilt", "test", "eyes", "perks" };

        internal static void Register()
        {
            // Both client and server must register these handlers before any of these RPCs can be
            // handled.
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcRun, OnRun);
            ZRoutedRpc.instance.Register<ZPackage>(RpcOut, OnOut);
        }

        internal static void AddToTerminal()
        {
            new Terminal.ConsoleCommand("raven",
                "[RavenWatch] admin commands for the ravens, see: raven help",
                OnConsole, false, false, false, false, false, false,
                () => new List<string>(Words));
        }

        // ----------------------------------------------------- client + server

        // raven <cmd> [args]  [@name]
        private static void OnConsole(Terminal.ConsoleEventArgs args)
        {
            Terminal console = args.Context;
            // This check is local only; requests for other players are checked again on the
            // server.
            if (!Plugin.IsLocalAdmin())
            {
                console.AddString("raven: лише для адміна сервера");
                return;
            }

            List<string> parts = new List<string>();
            for (int i = 1; i < args.Length; i++) parts.Add(args[i]);
            string target = null;
            // Only the last word can name a target. A bare "@" leaves an empty name, which runs
            // the command here.
            if (parts.Count > 0 && parts[parts.Count - 1].StartsWith("@"))
            {
                target = parts[parts.Count - 1].Substring(1);
                parts.RemoveAt(parts.Count - 1);
            }
            string line = string.Join(" ", parts.ToArray());

            // Naming yourself runs the command locally with no server round trip.
            bool self = string.IsNullOrEmpty(target) ||
                        (Player.m_localPlayer != null && target == Player.m_localPlayer.GetPlayerName());
            if (self)
            {
                console.AddString(Run(line));
                return;
            }
            if (ZRoutedRpc.instance == null) { console.AddString("raven: немає з'єднання з сервером"); return; }

            ZPackage pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, pkg);
            console.AddString("raven: надіслано гравцю " + target + "…");
        }

        // ------------------------------------------------------------- server

        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string target = pkg.ReadString();
            // These are read in the same order OnConsole writes them: target, then line.
            string line = pkg.ReadString();

            // The server checks its own adminlist and does not rely on the client-side check in
            // OnConsole.
            if (!Plugin.IsAdminSender(sender))
            {
                Reply(sender, "raven: сервер відмовив — тебе немає в adminlist.txt");
                return;
            }

            long targetUid = 0;
            // The host's own player has no peer entry, so the host is addressed by its own session
            // id.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == target)
                targetUid = ZDOMan.GetSessionID();
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeerByPlayerName(target);
                if (peer != null) targetUid = peer.m_uid;
            }
            // A uid of 0 means no player with that name was found.
            if (targetUid == 0) { Reply(sender, "raven: гравця " + target + " немає на сервері"); return; }

            ZPackage out_ = new ZPackage();
            // The asker's uid travels with the request so the result goes straight back to the
            // asker, not to the server.
            out_.Write(sender);
            out_.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(targetUid, RpcRun, out_);
        }

        private static void OnRun(long sender, ZPackage pkg)
        {
            // Only runs sent by the server, or by this same process when the host is the target,
            // are accepted, so another client cannot start a command here directly.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            long to = pkg.ReadLong();
            string line = pkg.ReadString();
            string who = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?";
            Reply(to, "[" + who + "] " + Run(line));
        }

        private static void Reply(long to, string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcOut, pkg);
        }

        private static void OnOut(long sender, ZPackage pkg)
        {
            string text = pkg.ReadString();
            if (Console.instance != null) Console.instance.AddString(text);
            if (Chat.instance != null) Chat.instance.AddString(text);
        }

        // ------------------------------------------------------- the commands

        internal static string Run(string line)
        {
            string[] a = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty line shows help. Command words are case-insensitive.
            string cmd = a.Length > 0 ? a[0].ToLowerInvariant() : "help";
            Player me = Player.m_localPlayer;
            // Help still works before a character exists; every other command needs one.
            if (me == null && cmd != "help") return "raven: персонаж ще не в світі";

            // Errors come back as text, so a remote asker always gets a reply.
            try
            {
                switch (cmd)
                {
                    case "quick": return Plugin.Instance.AdminQuick(Raven(a, 1));
                    case "visit": return Plugin.Instance.AdminVisit(Raven(a, 1));
                    case "diary": return Plugin.Instance.AdminDiary();
                    case "ready": RavenSeat.Reset(me); return "raven: образа минула, ворони знову сядуть на плечі";
                    case "shoulder": return Shoulder(a);
                    case "tilt":
                        Plugin.Instance.SaveTilt(Num(a, 2, WeldaVex.Shoulder.HuginTilt), Num(a, 1, WeldaVex.Shoulder.MuninTilt));
                        return "raven: " + WeldaVex.Shoulder.Describe();
                    case "test": DevPanel.Toggle(DevPanel.AnimTab); return "raven: " + DevPanel.Said();
                    case "eyes":
                        // Live only: one value for every level; the saved list comes back on restart.
                        EyeGlow.SetList(Num(a, 1, 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        return "raven: очі світяться на " + Num(a, 1, 100f) + "% від гри";
                    case "perks": return Perks.ListIds();
                    default: return Help();
                }
            }
            catch (Exception e) { return "raven: помилка — " + e.Message; }
        }

        private static string Help()
        {
            return
                "RavenWatch, команди адміна (в кінці можна дописати @Нік — виконати в іншого гравця):\n" +
                "  raven quick [hugin|munin]  — швидкий ворон прямо зараз\n" +
                "  raven visit [hugin|munin]  — звичайний ворон прямо зараз\n" +
                "  raven diary                — що Хугін зараз знає про останні хвилини\n" +
                "  raven ready                — ворони більше не ображаються, сядуть знову\n" +
                "  raven shoulder <розмір> [x y z [rx ry rz]] — розмір і місце воронів на плечах\n" +
                "  raven tilt <мунін> [хугін] — нахил воронів, градуси\n" +
                "  raven test                 — тестове вікно\n" +
                "  raven eyes <відсоток>      — як світяться очі (до перезапуску)\n" +
                "  raven perks                — id бонусів і мінусів\n";
        }

        // raven shoulder <size> [x y z [rx ry rz]]: what is not given stays as it is; no size only shows.
        private static string Shoulder(string[] a)
        {
            if (a.Length > 1)
            {
                Vector3 off = WeldaVex.Shoulder.Offset, rot = WeldaVex.Shoulder.Rotation;
                if (a.Length > 4) off = new Vector3(Num(a, 2, off.x), Num(a, 3, off.y), Num(a, 4, off.z));
                if (a.Length > 7) rot = new Vector3(Num(a, 5, rot.x), Num(a, 6, rot.y), Num(a, 7, rot.z));
                Plugin.Instance.SaveShoulder(Num(a, 1, WeldaVex.Shoulder.Scale), off, rot);
                // The size is set when a raven is drawn: the ones already sitting are drawn again.
                WeldaVex.Shoulder.Redraw();
            }
            return "raven: " + WeldaVex.Shoulder.Describe();
        }

        // The word at i as a number (either decimal mark), or the fallback.
        private static float Num(string[] a, int i, float fallback)
        {
            float v;
            return a.Length > i && float.TryParse(a[i].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        // hugin | munin : the second word picks a raven, anything else = the one that's due
        private static bool Raven(string[] a, int i)
        {
            // True only for a second word starting with "m", such as "munin" or "M"; false when
            // there is no second word.
            return a.Length > i && a[i].ToLowerInvariant().StartsWith("m");
        }
    }

    // register the console command every time the terminal is built
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class CommandsTerminalPatch
    {
        static void Postfix() { Commands.AddToTerminal(); }
    }
}

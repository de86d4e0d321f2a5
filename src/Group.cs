/*
 * A client that made a kill asks the server by routed RPC whether it may react, and the server
 * answers only that sender. The server counts grants to other players within Radius of the
 * position over the last WindowSeconds and allows the request while that count is below
 * MaxPerGroup, taking at least 1. Ask, OnAnswer and Decided share the static Waiting, AskedAt,
 * HasAnswer and Answer fields, and Register must run before either RPC is sent or received. The
 * caller polls Decided after Ask until it returns true.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Групові реакції: клієнт, що вбив, питає сервер дозволу; сервер обмежує
    // кількість дозволів у кругу за вікно часу і відповідає тому, хто питав.
    internal static class Group
    {
        internal const string RpcAsk = "RavenWatch_ReactAsk";
        internal const string RpcAnswer = "RavenWatch_ReactAnswer";

        internal static float Radius = 50f;
        internal static float WindowSeconds = 600f;
        internal static int MaxPerGroup = 2;

        // якщо сервер не відповів за 5 с, вважаємо, що дозволено
        private const float TimeoutSeconds = 5f;

        internal static bool Waiting;
        internal static float AskedAt;
        internal static bool HasAnswer;
        internal static bool Answer;

        private struct Grant { public long Uid; public Vector3 Pos; public float Time; }
        private static readonly List<Grant> Grants = new List<Grant>();

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAnswer, OnAnswer);
        }

        internal static void ResetClient()
        {
            Waiting = false;
            HasAnswer = false;
        }

        // клієнт, що вбив: "можна?" — звертання серверу
        internal static void Ask(Vector3 pos)
        {
            Waiting = true;
            // Clears any answer left from an earlier request so Decided cannot report it.
            HasAnswer = false;
            AskedAt = Time.time;
            var p = new ZPackage();
            p.Write(pos);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, p);
        }

        internal static bool Decided(out bool allowed)
        {
            // With no pending request the result is false and allowed stays true.
            allowed = true;
            if (!Waiting) return false;
            if (HasAnswer)
            {
                allowed = Answer;
                Waiting = false;
                return true;
            }
            if (Time.time - AskedAt > TimeoutSeconds)
            {
                allowed = true;
                Waiting = false;
                return true;
            }
            return false;
        }

        // Відповідь приймаємо лише від сервера або від власної сесії.
        private static void OnAnswer(long sender, ZPackage p)
        {
            bool a = p.ReadBool();
            bool fromServer = sender == Plugin.ServerPeerId() ||
                ZDOMan.GetSessionID() == sender;
            if (!fromServer) return;
            // An answer that arrives after a timeout or a ResetClient is dropped.
            if (!Waiting) return;
            Answer = a;
            HasAnswer = true;
        }

        // сервер: дозволи інших гравців у кругу за вікно часу складають групу;
        // коли їх уже MaxPerGroup — відмова
        private static void OnAsk(long sender, ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var pos = p.ReadVector3();
            float now = Time.time;
            // Expired grants are pruned first, so the window slides with each request.
            Grants.RemoveAll(g => now - g.Time > WindowSeconds);
            int n = 0;
            foreach (var g in Grants)
                if (g.Uid != sender && Vector3.Distance(g.Pos, pos) <= Radius) n++;
            // A MaxPerGroup of 0 or below still lets one player react.
            bool ok = n < System.Math.Max(1, MaxPerGroup);
            if (ok)
            {
                var g = new Grant();
                g.Uid = sender; g.Pos = pos; g.Time = now;
                Grants.Add(g);
                // Add appends, so index 0 holds the oldest grant, and it is dropped once the list
                // passes 200.
                if (Grants.Count > 200) Grants.RemoveAt(0);
            }
            var a = new ZPackage();
            a.Write(ok);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, a);
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Co-op rule: if two (or more) other players already got a phrase within 50 m
    // within the last 10 min, a new one would be noise. The question goes to the
    // server as a routed RPC. If no answer comes, the client stops waiting after 5 s
    // and lets the phrase through.
    internal static class Group
    {
        /// <summary>
        /// Both names have to be identical on server and clients. A mismatch leaves asks
        /// unanswered, and the client then allows after the timeout.
        /// </summary>
        internal const string RpcAsk = "RavenWatch_ReactAsk";
        internal const string RpcAnswer = "RavenWatch_ReactAnswer";
        private const float TimeoutSeconds = 5f;

        internal static float Radius = 50f;
        internal static float WindowSeconds = 600f;
        /// <summary>
        /// Values below 1 act as 1, because the check uses Math.Max.
        /// </summary>
        internal static int MaxPerGroup = 2;

        // client state — main thread only
        internal static bool Waiting;
        internal static float AskedAt;
        internal static bool HasAnswer;
        internal static bool Answer;

        private struct Grant
        {
            public long Uid;
            public Vector3 Pos;
            public float Time;
        }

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

        /// <summary>
        /// The answer flag is cleared before sending, so Decided can't return a result from an
        /// earlier ask.
        /// </summary>
        internal static void Ask(Vector3 pos)
        {
            Waiting = true;
            HasAnswer = false;
            AskedAt = Time.time;
            var p = new ZPackage();
            p.Write(pos);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, p);
        }

        // Is the answer ready to be used. Main thread only.
        internal static bool Decided(out bool allowed)
        {
            allowed = true;
            // When no ask is pending, this returns false and allowed stays true.
            if (!Waiting) return false;
            if (HasAnswer)
            {
                allowed = Answer;
                Waiting = false;
                return true;
            }
            // A missing or late answer allows the phrase after 5 s of Time.time.
            if (Time.time - AskedAt > TimeoutSeconds)
            {
                allowed = true;
                Waiting = false;
                return true;
            }
            return false;
        }

        private static void OnAnswer(long sender, ZPackage p)
        {
            bool a = p.ReadBool();
            // Only the server, or this peer itself when it hosts, is accepted. The bool is read
            // before this check.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            // Answers arriving after the timeout are dropped.
            if (!Waiting) return;
            Answer = a;
            HasAnswer = true;
        }

        private static void OnAsk(long sender, ZPackage p)
        {
            // Only the server answers. Other peers ignore the ask, and the asker falls back to the
            // timeout.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Vector3 pos = p.ReadVector3();
            float now = Time.time;
            // Expired grants are pruned first, so the count covers only the window.
            Grants.RemoveAll(g => now - g.Time > WindowSeconds);
            int near = 0;
            foreach (var g in Grants)
                if (g.Uid != sender && Vector3.Distance(g.Pos, pos) <= Radius) near++;
            // Example: with MaxPerGroup 2 and two other grants within Radius, the ask is denied.
            bool allow = near < Math.Max(1, MaxPerGroup);
            if (allow)
            {
                Grants.Add(new Grant { Uid = sender, Pos = pos, Time = now });
                // Grants are appended in time order, so index 0 is the oldest and is dropped
                // first.
                if (Grants.Count > 200) Grants.RemoveAt(0);
            }
            var ans = new ZPackage();
            ans.Write(allow);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, ans);
        }
    }
}

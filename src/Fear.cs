using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex {
  // Monsters a call takes are left scared: for a while they run from the point the call came
  // from instead of hunting.
  //
  // The fleeing is the vanilla system's own, so nothing here needs to know how any creature
  // moves. BaseAI keeps a private Flee(dt, from) routine; a prefix in front of
  // MonsterAI.UpdateAI runs Flee itself for a scared monster and claims the update outright,
  // rather than letting the hunting code overwrite it. Once the fear runs out the original
  // update runs again.
  internal static class Fear {
    private sealed class Scare {
      public float Until;
      public Vector3 From;
    }

    private const string Rpc = "RavenWatch_Fear";
    private static readonly Dictionary<ZDOID, Scare> Scared = new Dictionary<ZDOID, Scare>();
    private static readonly MethodInfo FleeMethod =
      AccessTools.Method(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) });
    // How long, in seconds, a scared monster keeps fleeing; zero fears nothing.
    internal static float Seconds = 3f;
    private static float _nextPrune;
    private static readonly List<ZDOID> Over = new List<ZDOID>();

    internal static bool Any {
      get {
        if (Scared.Count == 0) return false;
        // The registry is swept once a second rather than on every update. A monster that
        // leaves without Reset() running lapses exactly like a fear that simply ran out: the
        // stamp is the guarantee, the sweep only keeps the registry small.
        if (Time.time >= _nextPrune) {
          _nextPrune = Time.time + 1f;
          Over.Clear();
          foreach (KeyValuePair<ZDOID, Scare> kv in Scared) if (Time.time >= kv.Value.Until) Over.Add(kv.Key);
          foreach (ZDOID id in Over) Scared.Remove(id);
        }
        return Scared.Count > 0;
      }
    }

    internal static void Register() {
      ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnScare);
    }

    // Mark the monsters one call hit and tell every client to flee. One RPC per call.
    internal static void Frighten(Vector3 from, List<Character> who) {
      if (who.Count == 0 || Seconds <= 0f) return;
      ZPackage pkg = new ZPackage();
      pkg.Write(from);
      pkg.Write(Seconds);
      pkg.Write(who.Count);
      foreach (Character c in who) {
        ZDOID id = c.GetZDOID();
        Mark(id, from, Seconds);
        pkg.Write(id);
      }
      // 0L targets every peer, so each client applies the same marks.
      if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, new object[] { pkg });
    }

    // Each client applies the marks it receives. We already marked at the sender.
    private static void OnScare(long sender, ZPackage pkg) {
      // The sender marked its monsters in Frighten before invoking, so the echo of its own
      // broadcast is ignored.
      if (sender == ZDOMan.GetSessionID()) return;
      Vector3 from = pkg.ReadVector3();
      // A received duration is clamped to 0–10 seconds and the count capped at 64, so one package
      // can never hold a monster for long or mark an unbounded list; ids past 64 stay unread.
      float seconds = Mathf.Clamp(pkg.ReadSingle(), 0f, 10f);
      int count = Mathf.Min(pkg.ReadInt(), 64);
      for (int i = 0; i < count; i++) Mark(pkg.ReadZDOID(), from, seconds);
    }

    private static void Mark(ZDOID id, Vector3 from, float seconds) {
      if (id == ZDOID.None) return;
      // A second call on a monster already scared replaces both the end time and the point it
      // flees from.
      Scared[id] = new Scare { Until = Time.time + seconds, From = from };
    }

    // Called from the UpdateAI prefix while Any. Returns false to let the original run (no
    // fear on this one this frame); otherwise runs the flee and returns true to skip hunting.
    internal static bool Runs(MonsterAI ai, float dt) {
      Character ch = ai.GetComponent<Character>();
      if (ch == null) return false;
      ZDOID id = ch.GetZDOID();
      Scare scare;
      if (!Scared.TryGetValue(id, out scare)) return false;
      // A dead monster is released at once instead of waiting for its stamp to lapse.
      if (Time.time >= scare.Until || ch.IsDead()) { Scared.Remove(id); return false; }
      if (FleeMethod == null) return false;
      // Flee is private on BaseAI, so it is reached by reflection; a failed call drops the fear
      // and hands the monster back to its own update rather than retrying every frame.
      try { FleeMethod.Invoke(ai, new object[] { dt, scare.From }); }
      catch (Exception) { Scared.Remove(id); return false; }
      return true;
    }

    internal static void Reset() { Scared.Clear(); }
  }

  // Prefix on MonsterAI.UpdateAI. Claims the update (skips hunting) when the monster is scared;
  // otherwise lets the original run.
  [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
  internal static class FearPatch {
    private static bool Prefix(MonsterAI __instance, float dt, ref bool __result) {
      // Any is checked first so the per-monster lookup is skipped entirely while nobody is scared.
      if (!Fear.Any || !Fear.Runs(__instance, dt)) {
        return true;
      }
      // Reporting the update as handled means the scared monster is treated as having run its AI
      // this frame, while the prefix's false skips the original hunting body.
      __result = true;
      return false;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Hugin's dome «Під крилом»: a shell of runes over the player. Monsters that chased someone
    /// under it walk to its edge and circle there, waiting; nobody under it hurts anybody or is
    /// hurt, until a boss's blow breaks it. It is a roof against rain and wind, and a fire under it
    /// warms as in a house. Every peer keeps every dome it has heard of, so the same rules hold
    /// wherever a hit or a monster's mind is worked out.
    /// </summary>
    internal static class Dome
    {
        /// <summary>
        /// One dome: where it stands, how far it reaches, the level of the Hugin holding it, whose
        /// it is (the owner's session ID) and until when, with its look.
        /// </summary>
        internal sealed class State
        {
            internal Vector3 Pos;
            internal float Radius;
            internal int Level;
            internal long Owner;
            internal float Until;
            internal DomeLook Look;
        }

        private const string Rpc = "RavenWatch_Dome";

        internal static float Seconds = 60f;
        internal static float SecondsTop = 90f;
        internal static float Radius = 6f;
        internal static float BossRange = 60f;
        internal static int UnlockLevel = 3;

        // One dome per owner: a Hugin holds one at a time.
        private static readonly Dictionary<long, State> Domes = new Dictionary<long, State>();
        private static readonly List<long> Over = new List<long>();
        private static readonly MethodInfo MoveTowards =
            AccessTools.Method(typeof(BaseAI), "MoveTowards", new Type[] { typeof(Vector3), typeof(bool) });

        /// <summary>
        /// Seconds the dome stands, by the worn Hugin's trust, rounded half up to whole seconds.
        /// </summary>
        internal static float Duration()
        {
            return Mathf.Floor(Trust.Lerp(false, Seconds, SecondsTop) + 0.5f);
        }

        internal static float LeftOf(State s)
        {
            return s == null ? 0f : Mathf.Max(0f, s.Until - Time.time);
        }

        /// <summary>
        /// The local Hugin is holding a dome, so he is off the shoulder.
        /// </summary>
        internal static bool Mine()
        {
            return Domes.ContainsKey(ZDOMan.GetSessionID());
        }

        internal static bool Inside(Vector3 pos)
        {
            return At(pos) != null;
        }

        // The dome whose shell holds the point, if any.
        private static State At(Vector3 pos)
        {
            if (Domes.Count == 0) return null;
            foreach (State s in Domes.Values)
                if (Vector3.Distance(pos, s.Pos) <= s.Radius) return s;
            return null;
        }

        /// <summary>
        /// Why the dome will not open here, or null when it may: not underground, and not within
        /// BossRange of a living boss.
        /// </summary>
        internal static string Refused(Player p)
        {
            if (p.InInterior()) return "Під землею Хугін купол не розкриє";
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsBoss() || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) < BossRange)
                    return "Біля боса Хугін купол не розкриє";
            }
            return null;
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnDome);
        }

        /// <summary>
        /// Raises the local player's dome where they stand, for Duration, and tells every peer.
        /// </summary>
        internal static void Raise(Player p, int level)
        {
            long owner = ZDOMan.GetSessionID();
            Vector3 pos = p.transform.position;
            // At least one second, so a zero setting still shows the dome.
            float seconds = Mathf.Max(1f, Duration());
            Up(owner, pos, Radius, level, seconds);
            Send(owner, true, pos, Radius, level, seconds, false);
        }

        /// <summary>
        /// Takes the local player's dome down early: Hugin folds his wings and comes back.
        /// </summary>
        internal static void Lower()
        {
            long owner = ZDOMan.GetSessionID();
            if (!Down(owner, false)) return;
            Send(owner, false, Vector3.zero, 0f, 0, 0f, false);
        }

        /// <summary>
        /// Every frame: a dome whose time is up falls on every peer by its own clock; the owner's
        /// Hugin says so.
        /// </summary>
        internal static void Tick()
        {
            if (Domes.Count == 0) return;
            Over.Clear();
            foreach (KeyValuePair<long, State> kv in Domes)
                if (Time.time >= kv.Value.Until) Over.Add(kv.Key);
            foreach (long owner in Over)
                if (Down(owner, true) && owner == ZDOMan.GetSessionID())
                    RavenSkills.DomeSay("dome_end", "Купол спадає. Вони йдуть.");
        }

        /// <summary>
        /// Clears every dome on a world change; their looks close and a borrowed Hugin goes home.
        /// </summary>
        internal static void Reset()
        {
            foreach (State s in Domes.Values)
                if (s.Look != null) s.Look.Close(false);
            Domes.Clear();
        }

        private static void Up(long owner, Vector3 pos, float radius, int level, float seconds)
        {
            State old;
            // A dome raised again by the same owner replaces the old one.
            if (Domes.TryGetValue(owner, out old) && old.Look != null) old.Look.Close(false);
            State s = new State
            {
                Pos = pos,
                Radius = radius,
                Level = level,
                Owner = owner,
                Until = Time.time + seconds,
            };
            Domes[owner] = s;
            // Make logs and returns null on failure; the dome works without a look.
            s.Look = DomeLook.Make(s);
        }

        // False when that owner had no dome.
        private static bool Down(long owner, bool burst)
        {
            State s;
            if (!Domes.TryGetValue(owner, out s)) return false;
            Domes.Remove(owner);
            if (s.Look != null) s.Look.Close(burst);
            return true;
        }

        // A boss's blow on someone under a dome breaks every dome over them, on every peer.
        private static void Break(Vector3 at)
        {
            List<long> broken = new List<long>();
            foreach (KeyValuePair<long, State> kv in Domes)
                if (Vector3.Distance(at, kv.Value.Pos) <= kv.Value.Radius) broken.Add(kv.Key);
            foreach (long owner in broken)
            {
                if (!Down(owner, true)) continue;
                Send(owner, false, Vector3.zero, 0f, 0, 0f, true);
                if (owner == ZDOMan.GetSessionID())
                    RavenSkills.DomeSay("dome_end", "Купол спадає. Вони йдуть.");
            }
        }

        private static void Send(long owner, bool up, Vector3 pos, float radius, int level, float seconds, bool burst)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(owner);
            pkg.Write(up);
            if (up)
            {
                pkg.Write(pos);
                pkg.Write(radius);
                pkg.Write(level);
                // The time left, not a moment: each peer counts it on its own clock.
                pkg.Write(seconds);
            }
            else pkg.Write(burst);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, new object[] { pkg });
        }

        private static void OnDome(long sender, ZPackage pkg)
        {
            // The sender already raised or lowered its dome before sending.
            if (sender == ZDOMan.GetSessionID()) return;
            try
            {
                long owner = pkg.ReadLong();
                if (pkg.ReadBool())
                {
                    Vector3 pos = pkg.ReadVector3();
                    float radius = pkg.ReadSingle();
                    int level = pkg.ReadInt();
                    float seconds = pkg.ReadSingle();
                    Up(owner, pos, radius, level, seconds);
                    return;
                }
                bool burst = pkg.ReadBool();
                // Another peer's boss broke this player's own dome.
                if (Down(owner, burst) && owner == ZDOMan.GetSessionID())
                    RavenSkills.DomeSay("dome_end", "Купол спадає. Вони йдуть.");
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Dome message unreadable: " + e.Message); }
        }

        /// <summary>
        /// Whether a hit may land. Nobody under a dome is hurt by anybody, and nobody under it
        /// hurts anybody outside. A boss ignores the dome: its blow lands and breaks it. Hits from
        /// nobody (a fall, the weather) are left alone.
        /// </summary>
        internal static bool Lets(Character target, HitData hit)
        {
            if (Domes.Count == 0 || target == null || hit == null || hit.m_attacker == ZDOID.None) return true;
            Character by = hit.GetAttacker();
            if (by != null && by.IsBoss())
            {
                Break(target.transform.position);
                return true;
            }
            if (Inside(target.transform.position)) return false;
            return by == null || !Inside(by.transform.position);
        }

        /// <summary>
        /// Takes over a monster's update while a dome concerns it: one standing inside walks out,
        /// one whose target is inside goes to the edge and circles it, waiting. Bosses and tame
        /// creatures are left alone. Once the dome is gone the monster hunts again, its target
        /// still held.
        /// </summary>
        internal static bool Holds(MonsterAI ai)
        {
            if (Domes.Count == 0 || MoveTowards == null) return false;
            Character me = ai.GetComponent<Character>();
            if (me == null || me.IsDead() || me.IsBoss() || me.IsTamed()) return false;
            State s = At(me.transform.position);
            bool inside = s != null;
            if (s == null)
            {
                Character target = ai.GetTargetCreature();
                if (target != null) s = At(target.transform.position);
            }
            if (s == null) return false;
            Vector3 from = me.transform.position - s.Pos;
            from.y = 0f;
            if (from.sqrMagnitude < 0.01f) from = me.transform.forward;
            float off = from.magnitude - (s.Radius + me.GetRadius() + 1f);
            Vector3 outward = from.normalized;
            // Each monster goes its own way round, by its instance ID; off the ring it is drawn
            // back to it, so it walks the circle just outside the shell.
            Vector3 round = Vector3.Cross(Vector3.up, outward) * ((me.GetInstanceID() & 1) == 0 ? 1f : -1f);
            Vector3 dir = inside ? outward : round - outward * off;
            // It runs out and to the edge, and walks once it circles on it.
            bool run = inside || Mathf.Abs(off) > 3f;
            try { MoveTowards.Invoke(ai, new object[] { dir, run }); }
            catch (Exception) { return false; }
            return true;
        }
    }

    /// <summary>
    /// Under a dome nobody hurts anybody; a boss's blow lands and breaks it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DomeDamagePatch
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            return Dome.Lets(__instance, hit);
        }
    }

    /// <summary>
    /// Monsters the dome concerns keep to its edge instead of hunting.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class DomeMonsterPatch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!Dome.Holds(__instance)) return true;
            // Handled this frame; the hunting body is skipped.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// The dome is a shelter: rain and wind stay out, and a fire under it warms as in a house.
    /// </summary>
    [HarmonyPatch(typeof(Player), "InShelter")]
    internal static class DomeShelterPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (!__result && Dome.Inside(__instance.transform.position)) __result = true;
        }
    }

    /// <summary>
    /// A point under a dome is under a roof.
    /// </summary>
    [HarmonyPatch(typeof(Cover), "IsUnderRoof")]
    internal static class DomeRoofPatch
    {
        private static void Postfix(Vector3 startPos, ref bool __result)
        {
            if (!__result && Dome.Inside(startPos)) __result = true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// What a raven's strike leaves on its target. Hugin's peck blinds: the creature sees and hears
    /// nobody and lets go of whom it chased, until its time is up or the first blow lands on it.
    /// Munin's claws leave a torn wound: the creature limps Slow slower and bleeds BleedShare of the
    /// blow more over the wound's time. Every peer keeps the blindness it hears of; the creature's
    /// owner turns its mind and its legs; the striker's client deals the bleeding, as it deals the
    /// strike.
    /// </summary>
    internal static class Marks
    {
        private const string Rpc = "RavenWatch_Marks";
        internal const string WoundName = "RavenWatch_Wound";
        private const int Blinding = 0, Wounding = 1, Sighted = 2;
        // Seconds between two drops of the bleeding.
        private const float BleedTick = 1f;

        internal static float BlindSeconds = 6f;
        internal static float BlindBossSeconds = 1.5f;
        internal static float WoundSeconds = 8f;
        internal static float WoundBossSeconds = 4f;
        internal static float BleedShare = 0.3f;
        internal static float Slow = 0.3f;

        private sealed class Bleed
        {
            public Character Target;
            public Player By;
            public float Each;
            public int Left;
            public float Next;
            public Dictionary<Character, float> CapLeft;
            public Action<Character, float> Dealt;
        }

        // Blinded creatures and the moment each sees again.
        private static readonly Dictionary<Character, float> Blind = new Dictionary<Character, float>();
        private static readonly List<Character> Over = new List<Character>();
        private static readonly List<Bleed> Bleeds = new List<Bleed>();
        private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private static SE_Stats _wound;

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnMark);
        }

        /// <summary>
        /// Marks a creature struck: blind for Hugin, a torn wound for Munin, a boss for its shorter
        /// time. Marked here and on every peer.
        /// </summary>
        internal static void Put(Character c, bool munin)
        {
            if (c == null || c.IsDead()) return;
            float seconds = munin
                ? (c.IsBoss() ? WoundBossSeconds : WoundSeconds)
                : (c.IsBoss() ? BlindBossSeconds : BlindSeconds);
            if (seconds <= 0f) return;
            int kind = munin ? Wounding : Blinding;
            Apply(c, kind, seconds);
            Send(c.GetZDOID(), kind, seconds);
        }

        /// <summary>
        /// Bleeds the creature for blow × BleedShare in all, a drop each BleedTick over the wound's
        /// time, dealt as the striker's own blows. On a boss the drops come out of what is left of
        /// the flight's cap, capLeft[c], and stop once it is spent. dealt, when given, hears of each
        /// drop.
        /// </summary>
        internal static void StartBleed(Player p, Character c, float blow, Dictionary<Character, float> capLeft,
            Action<Character, float> dealt)
        {
            if (p == null || c == null || c.IsDead()) return;
            float total = blow * BleedShare;
            if (total <= 0f) return;
            float seconds = c.IsBoss() ? WoundBossSeconds : WoundSeconds;
            int drops = Mathf.Max(1, Mathf.RoundToInt(seconds / BleedTick));
            Bleeds.Add(new Bleed
            {
                Target = c,
                By = p,
                Each = total / drops,
                Left = drops,
                Next = Time.time + BleedTick,
                CapLeft = capLeft,
                Dealt = dealt,
            });
        }

        /// <summary>
        /// Every frame: the bleeding drips, and blindness that ran out, or whose creature is gone,
        /// is dropped.
        /// </summary>
        internal static void Tick()
        {
            if (Blind.Count > 0)
            {
                Over.Clear();
                foreach (KeyValuePair<Character, float> kv in Blind)
                    if (kv.Key == null || kv.Key.IsDead() || Time.time >= kv.Value) Over.Add(kv.Key);
                foreach (Character c in Over) Blind.Remove(c);
            }
            // Backwards, so a finished bleeding is removed without skipping the next.
            for (int i = Bleeds.Count - 1; i >= 0; i--)
            {
                Bleed b = Bleeds[i];
                if (b.Target == null || b.Target.IsDead() || b.By == null) { Bleeds.RemoveAt(i); continue; }
                if (Time.time < b.Next) continue;
                b.Next += BleedTick;
                b.Left--;
                if (!Drip(b) || b.Left <= 0) Bleeds.RemoveAt(i);
            }
        }

        internal static void Reset()
        {
            Blind.Clear();
            Bleeds.Clear();
        }

        // One drop of blood; false when a boss's cap is spent.
        private static bool Drip(Bleed b)
        {
            Character c = b.Target;
            float v = b.Each;
            if (c.IsBoss() && b.CapLeft != null)
            {
                float left;
                if (!b.CapLeft.TryGetValue(c, out left)) left = c.GetMaxHealth() * Strike.BossCapMunin;
                v = Mathf.Min(v, left);
                b.CapLeft[c] = left - v;
                if (v <= 0.5f) return false;
            }
            HitData hit = new HitData();
            hit.m_damage.m_damage = v;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_backstabBonus = 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skill = Skills.SkillType.None;
            // The strike's own mark, −(1 + damage): Strike.Cut keeps the drop as meant, and it
            // does not count as a blow that clears blindness.
            hit.m_skillRaiseAmount = Strike.Marker - v;
            hit.SetAttacker(b.By);
            c.Damage(hit);
            if (b.Dealt != null) b.Dealt(c, v);
            return true;
        }

        private static void Apply(Character c, int kind, float seconds)
        {
            switch (kind)
            {
                case Blinding:
                    Blind[c] = Time.time + seconds;
                    MonsterAI ai = c.GetBaseAI() as MonsterAI;
                    if (ai != null) Forget(ai);
                    break;
                case Wounding:
                    Limp(c, seconds);
                    break;
                case Sighted:
                    Blind.Remove(c);
                    break;
            }
        }

        // The limp is a status effect on the creature, kept by its owner.
        private static void Limp(Character c, float seconds)
        {
            if (!c.IsOwner() || c.GetSEMan() == null) return;
            SE_Stats se = RavenFx.Template(ref _wound, WoundName);
            se.m_name = "Рвана рана";
            se.m_tooltip = "Кульгає на " + Mathf.RoundToInt(Slow * 100f) + "% повільніше";
            se.m_ttl = seconds;
            se.m_speedModifier = -Mathf.Clamp01(Slow);
            c.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);
        }

        /// <summary>
        /// Whether the creature at this transform is blind now.
        /// </summary>
        internal static bool Blinded(Transform me)
        {
            if (Blind.Count == 0 || me == null) return false;
            Character c = me.GetComponent<Character>();
            float until;
            return c != null && Blind.TryGetValue(c, out until) && Time.time < until;
        }

        /// <summary>
        /// A blind creature lets go of its target and is no longer on guard. Only the creature's
        /// owner changes its mind.
        /// </summary>
        internal static void Forget(MonsterAI ai)
        {
            if (Target == null || ai == null) return;
            ZNetView net = ai.GetComponent<ZNetView>();
            if (net == null || !net.IsValid() || !net.IsOwner()) return;
            Target.SetValue(ai, null);
            if (SetAlerted != null) SetAlerted.Invoke(ai, new object[] { false });
        }

        /// <summary>
        /// The first blow that lands on a blind creature, anyone's but a raven's, gives it its
        /// sight back, here and on every peer.
        /// </summary>
        internal static void Struck(Character c, HitData hit)
        {
            if (Blind.Count == 0 || c == null || hit == null || hit.m_skillRaiseAmount <= Strike.Marker) return;
            if (!Blind.Remove(c)) return;
            Send(c.GetZDOID(), Sighted, 0f);
        }

        private static void Send(ZDOID id, int kind, float seconds)
        {
            if (ZRoutedRpc.instance == null || id == ZDOID.None) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(kind);
            pkg.Write(seconds);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, new object[] { pkg });
        }

        private static void OnMark(long sender, ZPackage pkg)
        {
            // The sender marked its creature before sending.
            if (sender == ZDOMan.GetSessionID()) return;
            try
            {
                ZDOID id = pkg.ReadZDOID();
                int kind = pkg.ReadInt();
                float seconds = pkg.ReadSingle();
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                // A creature this peer has not loaded is neither seen nor owned here.
                if (c != null) Apply(c, kind, seconds);
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Mark message unreadable: " + e.Message); }
        }
    }

    /// <summary>
    /// A blind creature sees nobody.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget",
        new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
    internal static class MarksSeePatch
    {
        private static bool Prefix(Transform me, ref bool __result)
        {
            if (!Marks.Blinded(me)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// A blind creature hears nobody.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Transform), typeof(float), typeof(Character) })]
    internal static class MarksHearPatch
    {
        private static bool Prefix(Transform me, ref bool __result)
        {
            if (!Marks.Blinded(me)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// A blind creature loses whom it chased.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class MarksTargetPatch
    {
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            if (!Marks.Blinded(__instance.transform)) return;
            canHearTarget = false;
            canSeeTarget = false;
            Marks.Forget(__instance);
        }
    }

    /// <summary>
    /// A blow that landed clears blindness; one the dome stopped did not land.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class MarksBlowPatch
    {
        private static void Postfix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (__runOriginal) Marks.Struck(__instance, hit);
        }
    }
}

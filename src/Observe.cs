/*
 * Keeps a time-stamped, in-memory log of the local player's recent events and folds it into
 * summaries. Harmony patches on deaths and damage push in kills, deaths, falls, friendly hits and
 * wounds. A periodic Sample call adds movement, idling, swimming, sailing, biome, dungeon, night,
 * hunger, level and delayed near-death events. Wounded animals and attacking creatures are watched
 * in two bounded lists until they die, go stale or end up far away, which yields escape and flee
 * events. Every Add forwards the event to RavenTalk and prunes old entries; Summarize counts what
 * falls inside a time window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Короткий журнал подій гравця: що щойно відбулося довкола.</summary>
    internal static class Diary
    {
        /// <summary>
        /// Hard cap on stored entries; Prune drops the oldest beyond it even if they are still
        /// within KeepSeconds.
        /// </summary>
        private const int MaxEntries = 4000;
        /// <summary>
        /// Cap for each of the Prey and Foes lists; when a list is full, its oldest watched
        /// creature is evicted to make room.
        /// </summary>
        private const int MaxTracked = 32;
        /// <summary>
        /// customData key holding visited biome names as a pipe-delimited string such as
        /// |BlackForest|Swamp|.
        /// </summary>
        private const string LandsKey = "RavenWatch_lands";
        private const string PlacesKey = "RavenWatch_places";
        internal static float WindowSeconds = 600f;      // "що щойно відбулось"
        internal static float KeepSeconds = 1260f;       // довше можна не тримати
        private const float AfkAfterSeconds = 60f;
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// -1 means no level has been read yet, so the first positive reading only sets a baseline
        /// and produces no Level event.
        /// </summary>
        private static int _lastLevel = -1;
        /// <summary>
        /// Set far in the past so the first low-health hit is never blocked by the 30 second
        /// throttle.
        /// </summary>
        private static float _nearDeathAt = -999f;
        private static Vector3 _lastPos;
        private static Quaternion _lastLook;
        private static bool _havePos;
        private static Heightmap.Biome _lastBiome = Heightmap.Biome.None;
        private static bool _wasInterior;
        /// <summary>
        /// Token is copied when tracking starts so events can still name a creature after its
        /// object is gone.
        /// </summary>
        private sealed class Watch { public Character Who; public string Token; public float Since, LastHit; }
        private static readonly List<Watch> Prey = new List<Watch>();
        private static readonly List<Watch> Foes = new List<Watch>();
        private static string _nearDeathBy;
        private static bool _nearDeathPending;
        /// <summary>
        /// Time of the last sign of player activity; Sample compares it against AfkAfterSeconds.
        /// </summary>
        internal static float LastActive;
        private static System.Reflection.PropertyInfo _povCurrent;
        private static System.Reflection.FieldInfo _povLevel;
        /// <summary>
        /// Set after the first reflection lookup, so a missing progress type is searched for only
        /// once.
        /// </summary>
        private static bool _povLooked;

        /// <summary>Уперше ступив на біом. Пам'ять відкриттів живе в customData персонажа.</summary>
        private static bool FirstTimeIn(Player p, Heightmap.Biome biome)
        {
            if (p == null || p.m_customData == null) return false;
            string seen;
            // A missing key means no list has been saved yet; it is seeded from PlacesKey entries
            // prefixed biome:, so biomes recorded there do not count as new.
            if (!p.m_customData.TryGetValue(LandsKey, out seen))
            {
                // Старі світи: що вже знав, не дивуватиме вдруге.
                seen = "|";
                string places;
                if (p.m_customData.TryGetValue(PlacesKey, out places) && places != null)
                    foreach (string t in places.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        if (t.StartsWith("biome:", StringComparison.Ordinal)) seen += t.Substring(6) + "|";
            }
            string now = biome.ToString();
            // The surrounding pipes make Contains match whole names only. Example: seen
            // |BlackForest| and biome Swamp gives |BlackForest|Swamp| and returns true; the next
            // call with Swamp returns false.
            bool was = seen.Contains("|" + now + "|");
            if (!was) seen += now + "|";
            p.m_customData[LandsKey] = seen;
            // Meadows and Ocean are remembered but never reported as new.
            return !was && biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.Ocean;
        }

        internal static void MarkActive() { LastActive = Time.time; }

        /// <summary>Новий персонаж: чужі події з пам'яті стерти (statics живуть між сторінками меню).</summary>
        internal static void Reset()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            // Besides the events, Reset forgets the position, biome, interior and level baselines
            // so the next Sample starts fresh without spurious travel, biome or level events.
            _havePos = false;
            LastActive = Time.time;
            _lastBiome = Heightmap.Biome.None;
            _wasInterior = false;
            _lastLevel = -1;
            _nearDeathPending = false;
        }

        /// <summary>
        /// Unlike Reset, this keeps the position, biome, interior and level baselines, so clearing
        /// does not make the next Sample report them again.
        /// </summary>
        internal static void ClearEvents()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            _nearDeathPending = false;
        }

        internal static void Add(Ev type, string arg, int value)
        {
            Entry e;
            e.Time = Time.time;
            e.Type = type;
            e.Arg = arg ?? "";
            e.Value = value;
            Entries.Add(e);
            // Only activity-type events refresh LastActive; passive states such as travel, night
            // or Afk itself do not, so repeated Afk events cannot keep the player counted as
            // active.
            if (IsAction(type)) LastActive = Time.time;
            RavenTalk.OnEvent(type, e.Arg, value);
            Prune();
        }

        private static bool IsAction(Ev t)
        {
            switch (t)
            {
                case Ev.Swim: case Ev.Travel: case Ev.Biome: case Ev.Dungeon: case Ev.Hungry:
                case Ev.Night: case Ev.Level: case Ev.Afk: case Ev.Escaped: case Ev.Flee:
                case Ev.Sail: case Ev.Encumbered:
                    return false;
                default:
                    return true;
            }
        }

        private static void Prune()
        {
            // Entries are appended in Time.time order, so stale ones sit at the front. The window
            // never goes below 120 seconds: with KeepSeconds 1260 at time 2000, the cutoff is 740.
            float cutoff = Time.time - Math.Max(KeepSeconds, 120f);
            int drop = 0;
            while (drop < Entries.Count && Entries[drop].Time < cutoff) drop++;
            // The count cap applies after the age pass: with 4005 entries and 2 stale, 4003 would
            // remain, so drop becomes 5 and exactly 4000 stay.
            if (Entries.Count - drop > MaxEntries) drop = Entries.Count - MaxEntries;
            if (drop > 0) Entries.RemoveRange(0, drop);
        }

        internal static void WoundedAnimal(Character c)
        {
            if (c == null) return;
            // A creature that is already tracked only has its last-hit time refreshed, so each
            // creature appears once.
            for (int i = 0; i < Prey.Count; i++)
                if (Prey[i].Who == c) { Prey[i].LastHit = Time.time; return; }
            if (Prey.Count >= MaxTracked) Prey.RemoveAt(0);
            Watch w = new Watch();
            w.Who = c;
            w.Token = HitInfo.Token(c);
            w.Since = Time.time;
            w.LastHit = Time.time;
            Prey.Add(w);
        }

        internal static void HurtBy(Character c)
        {
            if (c == null) return;
            for (int i = 0; i < Foes.Count; i++)
                if (Foes[i].Who == c) { Foes[i].LastHit = Time.time; return; }
            if (Foes.Count >= MaxTracked) Foes.RemoveAt(0);
            Watch w = new Watch();
            w.Who = c;
            w.Token = HitInfo.Token(c);
            w.Since = Time.time;
            w.LastHit = Time.time;
            Foes.Add(w);
        }

        internal static void Killed(Character c, string token)
        {
            // With a live character, every matching record is removed. With only a token, each
            // list loses just its most recent match, so only one of several same-named creatures
            // is dropped.
            for (int i = Prey.Count - 1; i >= 0; i--)
                if ((c != null && Prey[i].Who == c) || (c == null && Prey[i].Token == token))
                {
                    Prey.RemoveAt(i);
                    if (c == null) break;
                }
            for (int i = Foes.Count - 1; i >= 0; i--)
                if ((c != null && Foes[i].Who == c) || (c == null && Foes[i].Token == token))
                {
                    Foes.RemoveAt(i);
                    if (c == null) return;
                }
        }

        private static void CheckWatched(Vector3 pos)
        {
            // Iterates backwards so RemoveAt does not skip elements.
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                Watch w = Prey[i];
                float idle = Time.time - w.LastHit;
                // A destroyed creature compares equal to null under Unity; it is dropped without
                // an event three seconds after the last hit.
                if (w.Who == null) { if (idle > 3f) Prey.RemoveAt(i); continue; }
                if (w.Who.IsDead()) { Prey.RemoveAt(i); continue; }
                // Fifteen seconds after the last hit, a living animal more than 25 metres away
                // counts as escaped; a nearer one is just forgotten.
                if (idle > 15f)
                {
                    if (Vector3.Distance(pos, w.Who.transform.position) > 25f)
                    {
                        Add(Ev.Escaped, w.Token, 0);
                        Memory.Recent(Player.m_localPlayer, "escaped", w.Token, 0, 2);
                    }
                    Prey.RemoveAt(i);
                }
            }
            for (int i = Foes.Count - 1; i >= 0; i--)
            {
                Watch w = Foes[i];
                float idle = Time.time - w.LastHit;
                // Foes are dropped when gone, dead or unhit for 40 seconds; one farther than 45
                // metres before that produces a Flee event.
                if (w.Who == null || w.Who.IsDead() || idle > 40f) { Foes.RemoveAt(i); continue; }
                if (Vector3.Distance(pos, w.Who.transform.position) > 45f)
                {
                    Add(Ev.Flee, w.Token, 0);
                    Memory.Recent(Player.m_localPlayer, "fled", w.Token, 0, 2);
                    Foes.RemoveAt(i);
                }
            }
        }

        internal static void Sample(Player p)
        {
            // Clearing _havePos makes the next live sample only set a new baseline, so the
            // distance to a respawn point is never logged as travel.
            if (p == null || p.IsDead()) { _havePos = false; return; }
            Vector3 pos = p.transform.position;
            Quaternion look = p.GetLookYaw();
            if (_havePos)
            {
                float moved = Vector3.Distance(pos, _lastPos);
                // Moving over half a metre, turning the view by two degrees or using build
                // placement all count as activity.
                if (moved > 0.5f || Quaternion.Angle(look, _lastLook) >= 2f || p.InPlaceMode())
                    LastActive = Time.time;
                // Jumps of 100 metres or more, such as teleports, are ignored for both travel and
                // idle checks.
                if (moved < 100f)
                {
                    // Travel logs rounded metres. Otherwise Afk is added on every sample while the
                    // player stays still past 60 seconds and is awake.
                    if (moved > 0.5f) Add(Ev.Travel, "", Mathf.RoundToInt(moved));
                    else if (Time.time - LastActive >= AfkAfterSeconds && !p.IsSleeping()) Add(Ev.Afk, "", 0);
                }
            }
            _lastPos = pos;
            _lastLook = look;
            _havePos = true;
            // When Senses is ready, its values replace the direct Player queries for each state
            // below.
            bool sensed = Senses.Ready;
            if (sensed ? Senses.Swimming : p.IsSwimming()) Add(Ev.Swim, "", 0);
            if (sensed ? Senses.AtHelm : p.GetControlledShip() != null) Add(Ev.Sail, "", 0);
            if (sensed ? Senses.Encumbered : p.IsEncumbered()) Add(Ev.Encumbered, "", 0);
            Heightmap.Biome biome = sensed ? Senses.Biome : p.GetCurrentBiome();
            if (biome != _lastBiome && biome != Heightmap.Biome.None)
            {
                // The first biome after a reset is only recorded, not announced, because it is
                // where the player already was.
                if (_lastBiome == Heightmap.Biome.None) { FirstTimeIn(p, biome); }
                else
                {
                    // A new biome is logged, while a known one only goes to RavenTalk without a
                    // log entry; Memory hears about both.
                    if (FirstTimeIn(p, biome))
                        Add(Ev.Biome, biome.ToString(), 0);
                    else
                        RavenTalk.OnEvent(Ev.Biome, biome.ToString(), 0);
                    Memory.OnBiome(p, biome.ToString());
                }
                _lastBiome = biome;
            }
            bool indoors = sensed ? Senses.Underground : p.InInterior();
            // Dungeon fires only on the transition into an interior, not on every sample inside.
            if (indoors && !_wasInterior)
            {
                Add(Ev.Dungeon, "", 0);
                Memory.OnDungeon(p);
                Power.OnPlace(p, "dungeon:" + Power.Spot(p.transform.position), "нове підземелля");
            }
            _wasInterior = indoors;
            bool night = sensed ? Senses.Night && !Senses.Indoors && !Senses.Sleeping : EnvMan.IsNight() && !p.InShelter() && !p.IsSleeping();
            // Night and Hungry are added on every qualifying sample, so their counts grow with
            // time spent in that state.
            if (night && !indoors)
                Add(Ev.Night, "", 0);
            if (p.GetFoods().Count == 0)
                Add(Ev.Hungry, "", 0);
            int lvl = PovLevel();
            if (lvl > 0)
            {
                // A Level event needs a known earlier level and a rise; a first or equal reading
                // only updates the baseline.
                if (_lastLevel > 0 && lvl > _lastLevel)
                    Add(Ev.Level, "", lvl);
                _lastLevel = lvl;
                Power.OnPovLevel(p, lvl);
            }
            // Near death is confirmed eight seconds after the low-health hit, and only if the
            // player is still alive then.
            if (_nearDeathPending && Time.time - _nearDeathAt > 8f)
            {
                _nearDeathPending = false;
                if (!p.IsDead()) { Add(Ev.NearDeath, _nearDeathBy, 0); Memory.OnNearDeath(p, _nearDeathBy); Power.OnNearDeath(); }
            }
            CheckWatched(pos);
            Memory.Sample(p);
        }

        internal static void OnLowHealth(string attackerToken)
        {
            // Throttled to one call per 30 seconds: after an accepted call at 100, a call at 120
            // is ignored and the next accepted one comes at 130 or later.
            if (Time.time - _nearDeathAt < 30f) return;
            _nearDeathAt = Time.time;
            _nearDeathBy = attackerToken;
            _nearDeathPending = true;
        }

        internal static void OnOwnDeath()
        {
            // Cancels a pending near-death so dying inside the eight second delay is not reported
            // as surviving, and forgets foes so the killer is not reported as fled.
            _nearDeathPending = false;
            Foes.Clear();
        }

        private static int PovLevel()
        {
            // Any reflection or cast failure is treated as level 0.
            try
            {
                if (!_povLooked)
                {
                    _povLooked = true;
                    // If no type named PassiveTree.Progress exists, both members stay null and
                    // PovLevel returns 0, which leaves level tracking idle.
                    Type t = HarmonyLib.AccessTools.TypeByName("PassiveTree.Progress");
                    if (t != null)
                    {
                        _povCurrent = HarmonyLib.AccessTools.Property(t, "Current");
                        _povLevel = HarmonyLib.AccessTools.Field(t, "Level");
                    }
                }
                if (_povCurrent == null || _povLevel == null) return 0;
                object p = _povCurrent.GetValue(null, null);
                return p != null ? (int)_povLevel.GetValue(p) : 0;
            }
            catch { return 0; }
        }

        internal sealed class Summary
        {
            public readonly Dictionary<Ev, int> Count = new Dictionary<Ev, int>();
            public readonly Dictionary<Ev, float> Last = new Dictionary<Ev, float>();
            public string LastDeathCause = "", LastKiller = "", TopKill = "", LastKill = "";
            public string Boss = "", NearDeathBy = "", Escaped = "", Fled = "", NewBiome = "";
            public float BossAt;
            public int Meters, Level, Ticks;
            /// <summary>
            /// An event type missing from the window counts as 0.
            /// </summary>
            public int N(Ev e) { int c; return Count.TryGetValue(e, out c) ? c : 0; }
            /// <summary>
            /// Age is 9999 seconds for an event that never appeared in the window.
            /// </summary>
            public float Age(Ev e) { float t; return Last.TryGetValue(e, out t) ? Time.time - t : 9999f; }
        }

        internal static Summary Summarize()
        {
            return Summarize(WindowSeconds);
        }

        internal static Summary Summarize(float windowSeconds)
        {
            Summary s = new Summary();
            float cutoff = Time.time - windowSeconds;
            Dictionary<string, int> kills = new Dictionary<string, int>();
            foreach (Entry e in Entries)
            {
                if (e.Time < cutoff) continue;
                int c;
                s.Count.TryGetValue(e.Type, out c);
                s.Count[e.Type] = c + 1;
                s.Last[e.Type] = e.Time;
                switch (e.Type)
                {
                    case Ev.Death:
                        // Death entries use Value 1 for a creature kill, with Arg holding the
                        // creature token; otherwise Arg is the hit type.
                        s.LastDeathCause = e.Value == 1 ? "creature" : e.Arg;
                        s.LastKiller = e.Value == 1 ? e.Arg : "";
                        break;
                    case Ev.Kill:
                        // Value 1 marks a boss kill.
                        if (e.Value == 1) { s.Boss = e.Arg; s.BossAt = e.Time; }
                        s.LastKill = e.Arg;
                        int kc; kills.TryGetValue(e.Arg, out kc); kills[e.Arg] = kc + 1;
                        break;
                    case Ev.NearDeath: s.NearDeathBy = e.Arg; break;
                    // Ticks counts travel and Afk samples alike, so it measures sampled time in
                    // the window rather than movement.
                    case Ev.Travel: s.Meters += e.Value; s.Ticks++; break;
                    case Ev.Afk: s.Ticks++; break;
                    case Ev.Biome: s.NewBiome = e.Arg; break;
                    case Ev.Level: s.Level = Math.Max(s.Level, e.Value); break;
                    case Ev.Escaped: s.Escaped = e.Arg; break;
                    case Ev.Flee: s.Fled = e.Arg; break;
                }
            }

            // The highest kill count wins, and on a tie the most recent kill wins whatever the
            // dictionary order. Example: Boar 2 and Neck 2 with Neck killed last gives TopKill
            // Neck.
            int top = 0;
            foreach (KeyValuePair<string, int> kv in kills)
                if (kv.Value > top || (kv.Value == top && kv.Key == s.LastKill))
                { top = kv.Value; s.TopKill = kv.Key; }
            return s;
        }
    }

    internal static class HitInfo
    {
        /// <summary>
        /// Reads the non-public Character.m_lastHit through reflection; if the field is not found,
        /// LastHit returns null.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LastHitField =
            HarmonyLib.AccessTools.Field(typeof(Character), "m_lastHit");
        internal static HitData LastHit(Character c)
        {
            return LastHitField != null ? LastHitField.GetValue(c) as HitData : null;
        }
        internal static string Token(Character c)
        {
            if (c == null || string.IsNullOrEmpty(c.m_name)) return "";
            // Strips a leading $, so $enemy_boar becomes enemy_boar.
            return c.m_name.StartsWith("$") ? c.m_name.Substring(1) : c.m_name;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        /// <summary>
        /// Runs before the game's death handling, and only for the local player.
        /// </summary>
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Diary.OnOwnDeath();
            Power.OnDeath();
            HitData hit = HitInfo.LastHit(__instance);
            Character attacker = hit != null ? hit.GetAttacker() : null;
            // Deaths caused by the player or by another player are not credited to a creature.
            bool byCreature = attacker != null && attacker != __instance && !(attacker is Player);
            // The cause is the creature token, else the hit type name, else Undefined when no hit
            // is recorded.
            string cause = byCreature ? HitInfo.Token(attacker) : hit != null ? hit.m_hitType.ToString() : "Undefined";
            Diary.Add(Ev.Death, cause, byCreature ? 1 : 0);
            Memory.OnDeath(__instance, cause, byCreature, byCreature && attacker.IsBoss());
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CreatureDeathPatch
    {
        /// <summary>
        /// Credits only kills whose last hit came from a player.
        /// </summary>
        static void Prefix(Character __instance)
        {
            if (__instance is Player) return;
            HitData hit = HitInfo.LastHit(__instance);
            if (hit == null) return;
            Player player = hit.GetAttacker() as Player;
            if (player == null) return;
            string token = HitInfo.Token(__instance);
            int boss = __instance.IsBoss() ? 1 : 0;
            // Rank is level minus one, clamped at 0: level 1 gives 0 and level 3 gives 2.
            int rank = Math.Max(0, __instance.GetLevel() - 1);
            // Killed runs before the Kill entry, so the creature stops being watched and never
            // later counts as escaped or fled. Kills by other players are sent to them with their
            // user id instead.
            if (player == Player.m_localPlayer) { Diary.Killed(__instance, token); Diary.Add(Ev.Kill, token, boss); Memory.OnKill(token, rank); Power.OnKill(boss, rank); }
            else Plugin.SendKill(player.GetZDOID().UserID, token, boss, rank);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
    internal static class OutgoingHitPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            Player me = Player.m_localPlayer;
            // Only hits the local player makes on something other than themselves count; both the
            // attacker id and the attacker object must match.
            if (me == null || hit == null || __instance == me
                || hit.m_attacker != me.GetZDOID() || hit.GetAttacker() != me) return;
            if (__instance is Player) { Diary.Add(Ev.Friendly, "", 0); return; }
            // Only untamed animals become watched prey.
            if (__instance.m_faction == Character.Faction.AnimalsVeg && !__instance.IsTamed())
                Diary.WoundedAnimal(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class PlayerHurtPatch
    {
        /// <summary>
        /// As a postfix this runs after the damage is applied, so IsDead skips a hit that kills.
        /// </summary>
        static void Postfix(Character __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || hit == null || __instance.IsDead()) return;
            if (hit.m_hitType == HitData.HitType.Fall) Diary.Add(Ev.Fall, "", 0);
            Memory.Hurt(hit.GetTotalDamage());
            Character attacker = hit.GetAttacker();
            bool byCreature = attacker != null && !(attacker is Player);
            // Animals that hit back are not added as foes.
            if (byCreature && attacker.m_faction != Character.Faction.AnimalsVeg) Diary.HurtBy(attacker);
            if (byCreature) HuginChores.OnHurt(hit.GetTotalDamage());
            // Below 15 percent health a near-death check starts, and Diary throttles it.
            if (__instance.GetHealthPercentage() < 0.15f)
            {
                Diary.OnLowHealth(byCreature ? HitInfo.Token(attacker) : "");
                Memory.Low(__instance.GetHealth());
            }
        }
    }
}

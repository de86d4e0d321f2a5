/*
 * Keeps a timestamped log of what the local player does, plus two short lists of creatures he
 * wounded or that hurt him, and folds the recent part of that log into a Summary for whatever
 * reads it back. Entries come from the Harmony patches through Add and from Sample, which must be
 * called repeatedly because it compares each player state with the one from the previous call.
 * OnLowHealth only arms a pending near death, and a later Sample resolves it. All state is static
 * and shared, Prune trims the log on every Add, and Summarize only reads it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Log of what the player did, written by the patches and summed up over a time window.
    internal static class Diary
    {
        /// <summary>
        /// Appended in call order, so times never decrease; Prune relies on that to cut old entries
        /// from the front only.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Hard cap that applies even when every entry is younger than KeepSeconds.
        /// </summary>
        private const int MaxEntries = 4000;

        /// <summary>
        /// Default window for the parameterless Summarize; older entries are skipped there, not
        /// removed.
        /// </summary>
        internal static float WindowSeconds  = 600f;   // the first narrator: ten minutes
        /// <summary>
        /// Prune never uses less than 120 seconds, so setting this to 60 still keeps two minutes of
        /// entries.
        /// </summary>
        internal static float KeepSeconds    = 1260f;  // how long entries are held before pruning

        private static Vector3 _lastPos;
        private static Quaternion _lastLook;
        /// <summary>
        /// False after Reset or while dead, so the next Sample only seeds position and look instead
        /// of counting the jump as travel.
        /// </summary>
        private static bool _havePos;
        /// <summary>
        /// None means not yet known, so the first real biome after Reset is stored without logging
        /// a Biome entry.
        /// </summary>
        private static Heightmap.Biome _lastBiome;
        private static bool _wasInterior;
        /// <summary>
        /// The -1 sentinel means Level entries appear only after a positive level has been seen
        /// once.
        /// </summary>
        private static int _lastLevel = -1;
        private static string _nearDeathBy;
        /// <summary>
        /// Starts far in the past so the first OnLowHealth passes its 30-second check.
        /// </summary>
        private static float _nearDeathAt = -999f;
        private static bool _nearDeathPending;
        /// <summary>
        /// Updated by Add for action types, by MarkActive and by movement in Sample; Sample
        /// measures Afk against it.
        /// </summary>
        internal static float LastActive;

        // -- what he is watching out of the corner of his eye --------------------------------

        private sealed class Watch
        {
            /// <summary>
            /// Unity's null comparison makes this read as null once the creature object is
            /// destroyed, which CheckWatched tests first.
            /// </summary>
            public Character Who;
            public string Token;     // kept so it can still be reported if the body is gone
            public float Since;
            public float LastHit;
        }
        /// <summary>
        /// Creatures he hit; Foes holds creatures that hit him. Both are capped at MaxTracked by
        /// evicting the oldest entry.
        /// </summary>
        private static readonly List<Watch> Prey = new List<Watch>();
        private static readonly List<Watch> Foes = new List<Watch>();
        private const int MaxTracked = 32;
        /// <summary>
        /// Seconds without activity after which every idle Sample adds an Afk entry, not just the
        /// first one.
        /// </summary>
        private const float AfkAfterSeconds = 60f;

        // Stamped wherever he actually did something.
        internal static void MarkActive()
        {
            LastActive = Time.time;
        }

        /// <summary>
        /// Unlike ClearEvents, also forgets position, biome, interior and level tracking so the
        /// next Sample starts fresh.
        /// </summary>
        internal static void Reset()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            _havePos = false;
            LastActive = Time.time;
            _lastBiome = Heightmap.Biome.None;
            _wasInterior = false;
            _lastLevel = -1;
            _nearDeathPending = false;
        }

        internal static void ClearEvents()  { Entries.Clear(); Prey.Clear(); Foes.Clear(); _nearDeathPending = false; }

        /// <summary>
        /// A null arg becomes empty so Summarize can use it as a kill dictionary key, which would
        /// throw on null.
        /// </summary>
        internal static void Add(Ev type, string arg, int value)
        {
            Entry e;
            e.Time = Time.time;
            e.Type = type;
            e.Arg = arg ?? "";
            e.Value = value;
            Entries.Add(e);
            if (IsAction(type)) { LastActive = Time.time; }
            Prune();
        }

        // Swimming, walking around and being eaten by fear are how the time passes, not how he
        // does.
        private static bool IsAction(Ev t)
        {
            // Any type not listed here, including ones added to the enum later, counts as the
            // player acting.
            switch (t)
            {
                case Ev.Swim: case Ev.Travel: case Ev.Biome: case Ev.Dungeon: case Ev.Hungry:
                case Ev.Night: case Ev.Level: case Ev.Afk: case Ev.Escaped: case Ev.Flee: case Ev.Sail:
                case Ev.Encumbered: return false;
                default: return true;
            }
        }

        private static void Prune()
        {
            // Example: 4100 entries with 50 older than the cutoff gives drop 50, leaving 4050,
            // which is above 4000, so drop becomes 100.
            float cutoff = Time.time - System.Math.Max(KeepSeconds, 120f);
            int drop = 0;
            while (drop < Entries.Count && Entries[drop].Time < cutoff) { drop++; }
            if (Entries.Count - drop > MaxEntries) { drop = Entries.Count - MaxEntries; }
            if (drop > 0) { Entries.RemoveRange(0, drop); }
        }

        internal static void WoundedAnimal(Character c)
        {
            if (c == null) { return; }
            // A creature already watched only gets its hit time refreshed, so Since keeps the
            // start of the chase.
            for (int i = 0; i < Prey.Count; i++)
            {
                if (Prey[i].Who == c) { Prey[i].LastHit = Time.time; return; }
            }
            if (Prey.Count >= MaxTracked) { Prey.RemoveAt(0); }
            Watch w = new Watch();
            w.Who = c;
            w.Token = HitInfo.Token(c);
            w.Since = Time.time;
            w.LastHit = Time.time;
            Prey.Add(w);
        }

        internal static void HurtBy(Character c)
        {
            if (c == null) { return; }
            // Same bookkeeping as WoundedAnimal, but for creatures that struck the player.
            for (int i = 0; i < Foes.Count; i++)
            {
                if (Foes[i].Who == c) { Foes[i].LastHit = Time.time; return; }
            }
            if (Foes.Count >= MaxTracked) { Foes.RemoveAt(0); }
            Watch w = new Watch();
            w.Who = c;
            w.Token = HitInfo.Token(c);
            w.Since = Time.time;
            w.LastHit = Time.time;
            Foes.Add(w);
        }

        /// <summary>Stops watching something he killed.</summary>
        internal static void Killed(Character c, string token)
        {
            // With a live reference every matching entry is removed from both lists; with only a
            // token, the loop breaks or returns after the newest match, so one entry per list
            // goes.
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                if ((c != null && Prey[i].Who == c) || (c == null && Prey[i].Token == token))
                {
                    Prey.RemoveAt(i);
                    if (c == null) { break; }
                }
            }
            for (int i = Foes.Count - 1; i >= 0; i--)
            {
                if ((c != null && Foes[i].Who == c) || (c == null && Foes[i].Token == token))
                {
                    Foes.RemoveAt(i);
                    if (c == null) { return; }
                }
            }
        }

        /// <summary>
        /// Both loops run backward so RemoveAt does not skip the element that shifts into the freed
        /// slot.
        /// </summary>
        private static void CheckWatched(Vector3 pos)
        {
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                Watch w = Prey[i];
                float quiet = Time.time - w.LastHit;
                // A destroyed creature is kept three quiet seconds before being dropped, and never
                // reported.
                if (w.Who == null) { if (quiet > 3f) { Prey.RemoveAt(i); } continue; }
                if (w.Who.IsDead()) { Prey.RemoveAt(i); continue; }
                if (quiet > 15f)  // hasn't been struck again, so the chase is over
                {
                    // Prey quiet for 15 seconds and more than 25 m away counts as escaped; closer,
                    // it is dropped silently.
                    if (Vector3.Distance(pos, w.Who.transform.position) > 25f)
                    {
                        Add(Ev.Escaped, w.Token, 0);
                    }
                    // Otherwise it is still close by; nothing to report.
                    Prey.RemoveAt(i);
                }
            }
            for (int i = Foes.Count - 1; i >= 0; i--)
            {
                Watch w = Foes[i];
                float quiet = Time.time - w.LastHit;
                // Foes are dropped after 40 quiet seconds; before that, getting 45 m away from a
                // live one logs a Flee.
                if (w.Who == null || w.Who.IsDead() || quiet > 40f) { Foes.RemoveAt(i); continue; }
                if (Vector3.Distance(pos, w.Who.transform.position) > 45f)
                {
                    Add(Ev.Flee, w.Token, 0);
                    Foes.RemoveAt(i);
                }
            }
        }

        // Picks up the ambient state: moving, swimming, sailing, biome, night.
        internal static void Sample(Player p)
        {
            // Clearing _havePos here means the respawn jump is never logged as travel.
            if (p == null || p.IsDead()) { _havePos = false; return; }

            Vector3 pos = p.transform.position;
            Quaternion look = p.GetLookYaw();
            if (_havePos)
            {
                float moved = Vector3.Distance(pos, _lastPos);
                float turned = Quaternion.Angle(look, _lastLook);
                // Being in placement mode counts as active even when standing still.
                if (moved > 0.5f || turned >= 2f || p.InPlaceMode())
                {
                    LastActive = Time.time;
                }
                // A jump of 100 m or more between samples logs neither Travel nor Afk.
                if (moved < 100f)  // ignore portals
                {
                    if (moved > 0.5f)
                    {
                        // Value is whole meters, e.g. 3.4 m becomes 3; Summarize adds these into
                        // Meters.
                        Add(Ev.Travel, "", Mathf.RoundToInt(moved));
                    }
                    else if (Time.time - LastActive >= AfkAfterSeconds && !p.IsSleeping())
                    {
                        Add(Ev.Afk, "", 0);
                    }
                }
            }
            _lastPos = pos;
            _lastLook = look;
            _havePos = true;

            // These add one entry for every sample while the state lasts, so their counts track
            // sampling frequency, not episodes.
            if (p.IsSwimming())       { Add(Ev.Swim, "", 0); }
            if (p.GetControlledShip() != null) { Add(Ev.Sail, "", 0); }
            if (p.IsEncumbered())     { Add(Ev.Encumbered, "", 0); }

            Heightmap.Biome biome = p.GetCurrentBiome();
            if (biome != _lastBiome && biome != Heightmap.Biome.None)
            {
                // Only a change between two known biomes is logged; the argument is the enum name.
                if (_lastBiome != Heightmap.Biome.None) { Add(Ev.Biome, biome.ToString(), 0); }
                _lastBiome = biome;
            }

            bool interior = p.InInterior();
            // Logged once on entering an interior, not on every sample inside.
            if (interior && !_wasInterior) { Add(Ev.Dungeon, "", 0); }
            _wasInterior = interior;

            // Logged per sample only while outdoors, unsheltered and awake at night.
            if (EnvMan.IsNight() && !interior && !p.InShelter() && !p.IsSleeping()) { Add(Ev.Night, "", 0); }

            // Logged on every sample while no food is active.
            if (p.GetFoods().Count == 0) { Add(Ev.Hungry, "", 0); }

            int level = PovLevel();
            if (level > 0)
            {
                // Logged only on a rise from a known positive level; the value is the new level.
                if (_lastLevel > 0 && level > _lastLevel) { Add(Ev.Level, "", level); }
                _lastLevel = level;
            }

            // Eight seconds after dropping low, if he is still alive it counts as a near death.
            if (_nearDeathPending && Time.time - _nearDeathAt > 8f)
            {
                // If he died in the meantime OnOwnDeath has already cleared the flag, so no
                // NearDeath is written.
                _nearDeathPending = false;
                if (!p.IsDead()) { Add(Ev.NearDeath, _nearDeathBy, 0); }
            }

            // Uses this sample's position, so escape and flee distances are measured where he
            // stands now.
            CheckWatched(pos);
        }

        internal static void OnLowHealth(string attackerToken)
        {
            // The timer is not restarted while ignored, so a long fight yields at most one near
            // death every 30 seconds.
            if (Time.time - _nearDeathAt < 30f) { return; }  // one fight, one entry
            _nearDeathAt = Time.time;
            _nearDeathBy = attackerToken;
            _nearDeathPending = true;
        }

        /// <summary>
        /// Forgetting foes stops the respawn distance from being reported as a Flee.
        /// </summary>
        internal static void OnOwnDeath() { _nearDeathPending = false; Foes.Clear(); }

        private static System.Reflection.PropertyInfo _povCurrent;
        private static System.Reflection.FieldInfo _povLevel;
        private static bool _povLooked;
        /// <summary>
        /// The reflection lookup runs only once; any missing type, member or current value, or any
        /// exception, returns 0, which Sample treats as no level.
        /// </summary>
        private static int PovLevel()
        {
            // Resolved by name so this still works when the passive tree mod is not installed.
            try
            {
                if (!_povLooked)
                {
                    _povLooked = true;
                    System.Type pov = AccessTools.TypeByName("PassiveTree.Progress");
                    if (pov != null)
                    {
                        _povCurrent = AccessTools.Property(pov, "Current");
                        _povLevel   = AccessTools.Field(pov, "Level");
                    }
                }
                if (_povCurrent == null || _povLevel == null) { return 0; }
                object current = _povCurrent.GetValue(null, null);
                return current == null ? 0 : (int)_povLevel.GetValue(current);
            }
            catch { return 0; }
        }

        // -- reading it back ------------------------------------------------------------------

        internal sealed class Summary
        {
            /// <summary>
            /// Count holds entries per type inside the window and Last the time of the newest one.
            /// </summary>
            public readonly Dictionary<Ev, int> Count = new Dictionary<Ev, int>();
            public readonly Dictionary<Ev, float> Last = new Dictionary<Ev, float>();
            /// <summary>
            /// This and the other strings end up holding the newest matching entry, since entries
            /// are read oldest first.
            /// </summary>
            public string LastDeathCause = "";
            public string LastKiller = "";
            public string TopKill = "";
            public string LastKill = "";
            public string Boss = "";
            public float BossAt;
            public string NearDeathBy = "";
            public string Escaped = "";
            public string Fled = "";
            public string NewBiome = "";
            public int Meters;
            public int Level;
            /// <summary>
            /// Counts Travel and Afk samples, i.e. samples with a usable position.
            /// </summary>
            public int Ticks;

            /// <summary>
            /// Returns 0 for a type with no entries in the window.
            /// </summary>
            public int N(Ev e) { int c; return Count.TryGetValue(e, out c) ? c : 0; }
            /// <summary>
            /// Returns 9999 seconds when the type never occurred in the window.
            /// </summary>
            public float Age(Ev e) { float t; return Last.TryGetValue(e, out t) ? Time.time - t : 9999f; }
        }

        internal static Summary Summarize()
        {
            return Summarize(WindowSeconds);
        }

        /// <summary>
        /// A window longer than what Prune keeps cannot reach older entries, since those are
        /// already gone.
        /// </summary>
        internal static Summary Summarize(float windowSeconds)
        {
            Summary s = new Summary();
            float cutoff = Time.time - windowSeconds;
            Dictionary<string, int> kills = new Dictionary<string, int>();
            foreach (Entry e in Entries)
            {
                if (e.Time < cutoff) { continue; }
                int c;
                s.Count.TryGetValue(e.Type, out c);
                s.Count[e.Type] = c + 1;
                s.Last[e.Type] = e.Time;
                switch (e.Type)
                {
                    case Ev.Fall:
                        break;
                    case Ev.Swim:
                        break;
                    case Ev.Death:
                        // Value 1 means a creature killed him and Arg names it; otherwise Arg is
                        // the cause itself.
                        s.LastDeathCause = e.Value == 1 ? "creature" : e.Arg;
                        s.LastKiller = e.Value == 1 ? e.Arg : "";
                        break;
                    case Ev.Kill:
                        // Value 1 marks a boss kill, so Boss and BossAt keep the newest one.
                        if (e.Value == 1) { s.Boss = e.Arg; s.BossAt = e.Time; }
                        s.LastKill = e.Arg;
                        int k; kills.TryGetValue(e.Arg, out k); kills[e.Arg] = k + 1;
                        break;
                    case Ev.NearDeath:
                        s.NearDeathBy = e.Arg;
                        break;
                    case Ev.Travel:
                        s.Meters += e.Value; s.Ticks++;
                        break;
                    case Ev.Afk:
                        s.Ticks++;
                        break;
                    case Ev.Biome:
                        s.NewBiome = e.Arg;
                        break;
                    case Ev.Level:
                        // Keeps the highest level reached in the window.
                        s.Level = System.Math.Max(s.Level, e.Value);
                        break;
                    case Ev.Escaped:
                        s.Escaped = e.Arg;
                        break;
                    case Ev.Flee:
                        s.Fled = e.Arg;
                        break;
                }
            }

            // Most kills wins and a tie goes to LastKill, e.g. wolf 2 and boar 2 with boar killed
            // last gives boar; other ties keep whichever the dictionary yields first, and no kills
            // leaves TopKill empty.
            int top = 0;
            foreach (KeyValuePair<string, int> kv in kills)
            {
                if (kv.Value > top || (kv.Value == top && kv.Key == s.LastKill))
                {
                    top = kv.Value;
                    s.TopKill = kv.Key;
                }
            }
            return s;
        }
    }
}

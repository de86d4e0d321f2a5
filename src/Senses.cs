using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// The situation of the player: underground, at sea, fighting, traveling, health. Senses only reports;
/// other code decides what to say about it.
/// </summary>
internal static class Senses
{
    internal static float FoeRange = 25;
    internal static float LookRange = 20;
    internal static float BossRange = 40;
    /// <summary>
    /// Traveling compares the sliding two-minute total Walked against this.
    /// </summary>
    internal static float TravelMeters = 150;              // in 2 minutes

    // Timings: the last hit; walking, 2 minutes; the health before. -1 is unknown.
    internal static float HurtAt = -100;
    internal static float Health01 = 1;
    /// <summary>
    /// -1 marks no earlier reading, so the first health sample never counts as a hit.
    /// </summary>
    private static float _hpWas = -1;
    private static readonly Queue<KeyValuePair<float, float>> Steps = new();

    /// <summary>
    /// Walking alone is not travel: fighting, being indoors, underground or on a ship all cancel
    /// it.
    /// </summary>
    internal static bool Traveling => Walked > TravelMeters && !Fight && !Indoors && !Underground && !OnShip;
    /// <summary>
    /// A hit keeps Fight true for 6 seconds after it.
    /// </summary>
    internal static bool Fight => FoeNear || Attacking || Time.time - HurtAt < 6;

    // The current scan.
    internal static bool Underground, Indoors, OnShip, AtHelm, Sailing, Swimming, Sleeping, Night, Afk;
    internal static bool Encumbered, Ready;                // Ready: Tick has run for a player
    internal static bool FoeNear, Attacking, Jumped;       // Attacking: InAttack
    internal static float Walked;
    internal static Character Foe, Boss;
    internal static Heightmap.Biome Biome;

    private static float _nextScan;
    private static Vector3 _at;
    private static bool _atSet;

    internal static void Tick()
    {
        var p = Player.m_localPlayer;
        // Losing the player clears the last position and health, so the next avatar does not count
        // a jump or false hit from the old values.
        if (p == null) { _atSet = false; _hpWas = -1; Ready = false; return; }     // on switching avatars the last coordinates are not coming with it
        float now = Time.time;
        Underground = p.InInterior();
        Indoors = p.InShelter();
        var board = p.GetControlledShip();
        AtHelm = board != null;
        var stand = p.GetStandingOnShip();
        // Steering a ship counts as being on it even when the standing check finds none.
        if (stand == null) stand = board;
        OnShip = stand != null;
        Sailing = OnShip && stand.GetSpeed() > 1f;
        Swimming = p.IsSwimming();
        Sleeping = p.InBed() || p.IsSleeping();
        Night = EnvMan.IsNight();
        Attacking = p.InAttack();
        Biome = p.GetCurrentBiome();
        Encumbered = p.IsEncumbered();
        Ready = true;

        Afk = now - Diary.LastActive > 60;

        // Health: a drop of more than 0.5 counts as a hit.
        float hp = p.GetHealth(), max = Mathf.Max(1, p.GetMaxHealth());
        if (_hpWas >= 0 && hp < _hpWas - 0.5f) HurtAt = now;
        _hpWas = hp; Health01 = hp / max;

        // Distance walked in the last 2 minutes: no ship rides, no jumps of more than 30 m.
        var pos = p.transform.position;
        // Only horizontal distance counts, so climbing and falling add nothing.
        float stepLen = _atSet ? Vector3.Distance(new Vector3(pos.x, 0, pos.z), new Vector3(_at.x, 0, _at.z)) : 0;
        // A move over 30 m in one frame is treated as a teleport and left out of the walked total.
        Jumped = _atSet && stepLen > 30;
        // Sub-5 cm steps are ignored so standing jitter does not add up.
        if (stepLen > 0.05f && !OnShip && !Jumped)
        {
            Steps.Enqueue(new KeyValuePair<float, float>(now, stepLen));
            Walked += stepLen;
        }
        while (Steps.Count > 0 && now - Steps.Peek().Key > 120) Walked -= Steps.Dequeue().Value;
        if (Walked < 0) Walked = 0;                         // per-frame drift from the subtractions
        _at = pos; _atSet = true;

        // The character scan runs at most once a second; the rest of Tick runs every frame.
        if (now >= _nextScan)
        {
            _nextScan = now + 1f;
            Scan(p);
        }
    }

    private static void Scan(Player p)
    {
        var pos = p.transform.position;
        Character best = null, boss = null;
        float bestSqr = LookRange * LookRange;
        bool aware = false;                                 // any enemy within FoeRange, even past LookRange
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || c.IsPlayer()) continue;
            float sqr = (c.transform.position - pos).sqrMagnitude;
            // The first boss found within BossRange is kept, whether hostile or not.
            if (c.IsBoss() && sqr <= BossRange * BossRange && boss == null) boss = c;
            if (sqr > FoeRange * FoeRange) continue;
            if (!BaseAI.IsEnemy(p, c)) continue;
            aware = true;
            // Bosses mark a fight but are never chosen as the nearest foe.
            if (c.IsBoss()) continue;
            if (sqr < bestSqr) { bestSqr = sqr; best = c; }
        }
        FoeNear = aware;
        Foe = best;
        Boss = boss;
    }

    /// An enemy that is ahead — for the in-fight comments, so Hugin does not name the troll on the other side of the island.
    internal static Character Ahead(Player p, float range)
    {
        Vector3 p0 = p.transform.position, fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
        Character best = null;
        float bestSqr = range * range;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || c.IsPlayer()) continue;
            var d = c.transform.position - p0;
            float sqr = d.sqrMagnitude;
            // A dot product of 0.4 is the cosine of about 66°; enemies behind or well to the side
            // are skipped.
            if (sqr > bestSqr || Vector3.Dot(d.normalized, fwd) < 0.4f) continue; // within ~66° of the ray
            if (!BaseAI.IsEnemy(p, c)) continue;
            bestSqr = sqr; best = c;
        }
        return best;
    }

    internal static string Describe() =>
        "Ситуація: "
        + (Underground ? "під землею" : Indoors ? "під дахом" : "надворі")
        + (Sailing ? ", пливе кораблем" : OnShip ? ", на кораблі" : "")
        + (Traveling ? $", в дорозі ({Mathf.RoundToInt(Walked)} м за 2 хв)" : $", пройшов {Mathf.RoundToInt(Walked)} м за 2 хв")
        + (Fight ? ", БІЙ" : "")
        + (Swimming ? ", пливе" : "")
        + (Sleeping ? ", спить" : "")
        + (Afk ? ", бездіяльний" : "")
        + $", здоров'я {Mathf.RoundToInt(Health01 * 100)}%";
}

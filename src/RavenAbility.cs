/*
 * Holds one raven ability's fixed identity and text, plus delegates that recompute its long
 * description, cost, cooldown and duration on each call instead of storing the values.
 */
namespace WeldaVex;

using System;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

internal sealed class RavenAbility
{
    public string Id;
    public string Name;
    public string Short;
    public bool Munin;
    public int N;
    public Func<string> Long;
    public Func<float> Cost;
    public Func<float> Cooldown;
    public Func<float> Lasts;

    /// <summary>
    /// The ability counts as passive exactly when N is zero; any nonzero N, negative included,
    /// makes it non-passive.
    /// </summary>
    public bool Passive => N == 0;

    public RavenAbility(string id, bool munin, int n, string name, string shortText,
                        Func<string> longText, Func<float> cost, Func<float> cooldown, Func<float> lasts)
    {
        Id = id;
        Munin = munin;
        N = n;
        Name = name;
        Short = shortText;
        Long = longText;
        Cost = cost;
        Cooldown = cooldown;
        Lasts = lasts;
    }
}

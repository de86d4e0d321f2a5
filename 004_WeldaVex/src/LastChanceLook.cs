/*
 * Holds one internal string constant, ShieldName, for other code to reference.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class LastChanceLook
    {
        internal const string ShieldName = "RavenWatch_HuginShield";
    }
}

/*
 * Holds one internal string constant, ShieldName, for other code to share.
 */
namespace WeldaVex
{
    internal static class LastChanceLook
    {
        internal const string ShieldName = "RavenWatch_HuginShield";
    }
}

/*
 * Holds one constant: the fixed name string for the shield.
 */
namespace WeldaVex
{
    internal static class LastChanceLook
    {
        internal const string ShieldName = "RavenWatch_HuginShield";
    }
}

/*
 * Registers this mod's commands once the game terminal finishes initializing.
 */
using HarmonyLib;

namespace WeldaVex;

[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class CommandsTerminalPatch
{
  /// <summary>
  /// Harmony runs this Postfix after InitTerminal returns.
  /// </summary>
  private static void Postfix()
  {
    Commands.AddToTerminal();
  }
}

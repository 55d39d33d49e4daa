/*
 * Gives the plugin the first chance at each console command; when HandleCommand returns true, the
 * game's TryRunCommand is skipped.
 */
using HarmonyLib;

namespace ValheimBattleRoyale;

[HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand), typeof(string), typeof(bool), typeof(bool))]
internal static class TerminalTryRunCommandPatch
{
    private static bool Prefix(Terminal __instance, string text)
    {
        return !ValheimBattleRoyalePlugin.HandleCommand(__instance, text);
    }
}

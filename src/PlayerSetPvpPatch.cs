/*
 * Before Player.SetPVP runs, lets the plugin rewrite the requested PvP flag unless the plugin's
 * _restoringPvp flag is set.
 */
using HarmonyLib;

namespace ValheimBattleRoyale;

[HarmonyPatch(typeof(Player), nameof(Player.SetPVP))]
internal static class PlayerSetPvpPatch
{
    private static void Prefix(Player __instance, ref bool __0)
    {
        var plugin = ValheimBattleRoyalePlugin.Instance;
        if (plugin != null && !plugin._restoringPvp)
            plugin.GuardPvp(__instance, ref __0);
    }
}

/*
 * Runs before each routed RPC the game receives and drops any the plugin's ingress check rejects;
 * without a plugin instance, every RPC passes.
 */
using HarmonyLib;

namespace ValheimBattleRoyale;

[HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC", typeof(ZRpc), typeof(ZPackage))]
internal static class BattleRoyaleIngressPatch
{
    private static bool Prefix(ZRpc __0, ZPackage __1)
    {
        var plugin = ValheimBattleRoyalePlugin.Instance;
        return plugin == null || plugin.ValidateIngress(__0, __1);
    }
}

/*
 * Prefix on the five-argument Player.Message overload: the plugin sees each message and can
 * suppress it by returning false; without a plugin, all messages show.
 */
using HarmonyLib;

namespace ValheimBattleRoyale;

[HarmonyPatch(typeof(Player), nameof(Player.Message), typeof(MessageHud.MessageType),
    typeof(string), typeof(int), typeof(UnityEngine.Sprite), typeof(bool))]
internal static class PvpNotificationPatch
{
    private static bool Prefix(Character __instance, string msg)
    {
        var plugin = ValheimBattleRoyalePlugin.Instance;
        return plugin == null || plugin.AllowPvpNotice(__instance, msg);
    }
}

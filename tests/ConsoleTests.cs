/*
 * Runs a GameSession through console commands and checks what it logs and leaves behind: the load
 * message, every config entry with its default and range notes, the Harmony patches and their
 * removal on quit, the help, usage and error replies, and the full br status line. Each fact
 * builds a fresh session and disposes of it with using.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ValheimBattleRoyale.Tests;

/// <summary>Jobs 1, 2 and 7: loading and unloading, console help and input errors, status.</summary>
public class ConsoleTests
{
    [Fact]
    public void LoadWritesEveryConfigEntryAndPatchesUntilQuit()
    {
        // Only the countdown is overridden, to 0, so the match can start within the half second
        // run below. The config check then finds StartCountdown = 0 rather than the default.
        using var game = new GameSession(new[] { "Match.StartCountdown = 0" });
        Assert.Contains("[Info   :Valheim Battle Royale] Valheim Battle Royale 1.1.1 loaded.", game.Shown());
        string config = File.ReadAllText(GameSession.ConfigFile);
        foreach (var entry in new[] { "StartHotkey = F7", "PlaceZoneHotkey = Mouse0 + LeftShift", "CancelZoneHotkey = Mouse0 + LeftControl",
                     "StartCountdown = 0", "InitialRadius = 3000", "NextRadiusMultiplier = 0.5", "MinimumRadius = 25", "WaitBeforeShrink = 300",
                     "ShrinkDuration = 180", "RequireNextZoneInsideCurrent = true", "OutsideDamage = 10", "DamageInterval = 2", "ExemptSteamIds = ",
                     "ShowHud = true", "OutsideWarningTopPercent = 20", "OutsideWarningFontSize = 25", "Enabled = true", "SummaryInterval = 30" })
            Assert.Contains(entry, config);
        // Each of the 18 entries listed above carries one "# Default value:" line, so the count
        // matches the entry list, and a new setting changes both.
        Assert.Equal(18, config.Split('\n').Count(l => l.StartsWith("# Default value:")));
        Assert.Contains("## Seconds between damage ticks.", config);
        Assert.Contains("# Acceptable value range: From 12 to 100", config);
        // Counts the methods whose Harmony patch info names the plugin's GUID as an owner. Five
        // are expected while the plugin is loaded.
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ValheimBattleRoyalePlugin.GUID)));

        game.Do("br zone 0 0 100", "br start");
        game.Host.Run(0.5);
        Assert.True(game.Player.IsPVPEnabled());
        Assert.NotEmpty(UnityEngine.Resources.FindObjectsOfTypeAll<TMPro.TextMeshProUGUI>());

        // After Quit the forced PVP is undone and the HUD text objects are destroyed. The plugin's
        // patches are gone and the br command is no longer registered, so the console treats it as
        // unknown.
        game.Host.Quit();
        Assert.False(game.Player.IsPVPEnabled());
        Assert.Empty(UnityEngine.Resources.FindObjectsOfTypeAll<TMPro.TextMeshProUGUI>());
        Assert.False(Harmony.HasAnyPatches(ValheimBattleRoyalePlugin.GUID));
        Assert.Contains("[Console] Unknown command: br status", game.Do("br status"));
    }

    [Fact]
    public void HelpUsageAndInputErrorsAnswerOnTheConsole()
    {
        using var game = new GameSession();
        const string help = "[Console] br start | stop | toggle | status | zone <x> <z> [r] | next <x> <z> [r] | here [r] | nexthere [r] | cancelnext";
        // Bare br and br help must give the identical help line. The filter keeps only console
        // replies because other log lines may appear too.
        Assert.Equal(new[] { help, help }, game.Do("br", "br help").Where(l => l.StartsWith("[Console]")));
        Assert.Contains("[Console] Usage: br zone <x> <z> [radius]", game.Do("br zone 1"));
        Assert.Contains("[Console] BR error: Invalid number: a", game.Do("br zone a b"));
        Assert.Contains("[Console] Unknown BR command. Type: br help", game.Do("br foo"));
        Assert.Contains("[Console] Unknown command: hello", game.Do("hello"));
        // None of the bad inputs may set a zone, which would log a Current zone line.
        Assert.DoesNotContain(game.Host.Output, l => l.Contains("Current zone"));
    }

    [Fact]
    public void StatusDescribesTheZoneState()
    {
        using var game = new GameSession();
        game.Do("br zone 100 -50 400");
        // Shrink 180 and damage 10 every 2 s come from the defaults, and rev=1 counts the single
        // zone command. stateAge is N/A because this session is the server.
        Assert.Contains("[Console] BR running=False, starting=False, phase=Idle, current=(100,-50) R=400, next=none, wait=0.0, shrink=180.0, damage=10.0/2.0s snapshot=True rev=1 stateAge=N/A(server)",
            game.Do("br status"));
    }
}

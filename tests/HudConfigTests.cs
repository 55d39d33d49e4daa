/*
 * Checks the HUD's text lines, their placement and language, and the ShowHud switch, plus the
 * watcher that reloads the config file. The HUD cases read the [HUD ...] lines the session logs.
 * The reload case edits the file on disk, sleeps so the change is seen, and lets the host run
 * frames before reading ZoneState.
 */
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;
using static ValheimBattleRoyale.Tests.MatchTests;

namespace ValheimBattleRoyale.Tests;

/// <summary>Jobs 16 and 19: the HUD, and the config file's hot reload.</summary>
public class HudConfigTests
{
    [Fact]
    public void HudShowsTitleAndTimerUnderTheMinimapAndTheOutsideBanner()
    {
        // Fast gives a 3 s countdown, a 4 s wait and a 4 s shrink, and the timer values below
        // follow from these.
        using var game = new GameSession(Fast);
        var shown = game.Do("br zone 0 0 100", "br next 20 0 40", "br start");
        Assert.Contains("[HUD Title] BATTLE ROYALE", shown);
        Assert.Contains("[HUD Timer] MATCH STARTS IN 00:03", shown);
        // Single fails if no object, or more than one, is named Title, so the HUD must build
        // exactly one.
        var title = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.name == "Title");
        Assert.Equal((1600f, 804f, 300f), (title.rectTransform.anchoredPosition.x, title.rectTransform.anchoredPosition.y, title.rectTransform.sizeDelta.x));
        game.Host.Run(3);
        // After the 3 s countdown the 4 s wait has begun. Walking to X=300 leaves the 100 m zone
        // around the origin, which brings up the danger banner.
        shown = game.Do("walk 300 0");
        Assert.Contains("[HUD Title] ZONE SHRINKS IN", shown);
        Assert.Contains("[HUD Timer] 00:04", shown);
        Assert.Contains("[HUD Danger] YOU ARE OUTSIDE THE SAFE ZONE!", shown);
        // Four more seconds use up the wait, so the title switches to the shrinking text.
        game.Host.Run(4);
        Assert.Contains("[HUD Title] ZONE IS SHRINKING", game.Shown());
    }

    [Fact]
    public void HudSpeaksRussianWhenTheGameDoesAndHidesWhenTurnedOff()
    {
        using (var game = new GameSession(Fast, "--server 24560 --id 76561198000000001 --language Russian"))
        {
            var shown = game.Do("br zone 0 0 100", "br start");
            Assert.Contains("[HUD Title] КОРОЛЕВСКАЯ БИТВА", shown);
            Assert.Contains("[HUD Timer] МАТЧ НАЧНЁТСЯ ЧЕРЕЗ 00:03", shown);
        }
        // Appending after Fast keeps the short timings while turning the HUD off. No [HUD line may
        // then appear, even outside the zone during the wait.
        using (var game = new GameSession(Fast.Append("UI.ShowHud = false").ToArray()))
        {
            game.Do("br zone 0 0 100", "br start", "walk 300 0");
            game.Host.Run(4);
            Assert.DoesNotContain(game.Host.Output, l => l.StartsWith("[HUD"));
        }
    }

    [Fact]
    public void ABurstOfConfigWritesReloadsOnceAndTheServerAppliesAndBroadcastsIt()
    {
        using var game = new GameSession(Fast);
        game.Do("br zone 0 0 100");
        int revision = Revision(game);
        for (int i = 0; i < 3; i++)
        {
            // Each pass replaces the value the previous pass wrote: 10 to 20, then 20 to 21, then
            // 21 to 22, so the burst ends at 22.
            File.WriteAllText(GameSession.ConfigFile, File.ReadAllText(GameSession.ConfigFile).Replace("OutsideDamage = " + (i == 0 ? "10" : "2" + (i - 1)), "OutsideDamage = 2" + i));
            Thread.Sleep(150);
            game.Host.Run(0.1);
        }
        // The value is still 10 right after the burst, because the writes have not been applied
        // yet.
        Assert.Equal(10f, ZoneState.DamageAmount);
        Thread.Sleep(150);
        game.Host.Run(0.5);
        // The three writes produce one reload, one revision step and the last value written.
        Assert.Single(game.Host.Output, l => l.EndsWith("Configuration reloaded."));
        Assert.Equal(22f, ZoneState.DamageAmount);
        Assert.Equal(revision + 1, Revision(game));

        // An editor that saves by writing a new file and renaming it over the old one.
        File.WriteAllText(GameSession.ConfigFile + ".tmp", File.ReadAllText(GameSession.ConfigFile).Replace("OutsideDamage = 22", "OutsideDamage = 30"));
        // The rename replaces the watched file rather than writing into it, and the new value must
        // still be loaded.
        File.Move(GameSession.ConfigFile + ".tmp", GameSession.ConfigFile, true);
        Thread.Sleep(150);
        game.Host.Run(0.5);
        Assert.Equal(30f, ZoneState.DamageAmount);
    }
}

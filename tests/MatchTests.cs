/*
 * Holds the shared settings and log-line helpers that the other test classes import. It also
 * checks zone commands, next-zone rules, cancelling, starting and stopping, and the Waiting and
 * Shrinking phases. Time only moves when the host runs, so each fact advances it in steps and
 * reads ZoneState or the plugin's effective circle between them.
 */
using System;
using System.Linq;
using Xunit;

namespace ValheimBattleRoyale.Tests;

/// <summary>Jobs 3–6 and 8: zones, cancelling, starting and stopping, and the zone phases on a listen server.</summary>
public class MatchTests
{
    /// <summary>
    /// These timings are shorter than the defaults, so phases pass within a few seconds of host
    /// time.
    /// </summary>
    internal static readonly string[] Fast = { "Match.StartCountdown = 3", "Zone.WaitBeforeShrink = 4", "Zone.ShrinkDuration = 4", "Damage.DamageInterval = 1" };
    /// <summary>
    /// The padding after Info matches the log prefix the session prints, so the width of the level
    /// field must stay as it is.
    /// </summary>
    internal static string Info(string text) => "[Info   :Valheim Battle Royale] " + text;
    internal static string Warning(string text) => "[Warning:Valheim Battle Royale] " + text;
    /// <summary>
    /// Reads the number after rev= in the console status reply: for "... rev=1 stateAge=..." it
    /// gives 1. Single fails if the reply has no console line or more than one.
    /// </summary>
    internal static int Revision(GameSession game) => int.Parse(game.Do("br status").Single(l => l.StartsWith("[Console]")).Split(" rev=")[1].Split(' ')[0]);

    [Fact]
    public void ZoneAndHereSetTheCurrentZoneWithANewRevision()
    {
        using var game = new GameSession();
        Assert.Contains(Info("Current zone: X=100 Z=-50 R=400"), game.Do("br zone 100 -50 400"));
        Assert.Equal(1, Revision(game));
        // br here takes the position set by walk and the 3000 default radius. Each zone change
        // raises the revision by one.
        Assert.Contains(Info("Current zone: X=30 Z=40 R=3000"), game.Do("walk 30 40", "br here"));
        Assert.Equal(2, Revision(game));
        Assert.Equal(3000f, ZoneState.CurrentRadius);
    }

    [Fact]
    public void NextZoneGetsAnAutomaticRadiusKeepsItWhenMovedAndMustFitInside()
    {
        using var game = new GameSession();
        Assert.Contains(Warning("Set current zone first."), game.Do("br next 0 0"));
        game.Do("br zone 0 0 100");
        // Without a radius, the next zone gets 100 × 0.5 = 50.
        Assert.Contains(Info("Next zone assigned: X=20 Z=0 R=50; wait=300s"), game.Do("br next 20 0"));
        Assert.Contains(Info("Next zone moved: X=10 Z=0 R=50; wait=300s"), game.Do("br next 10 0"));
        // The rule is that distance plus radius must be at most the current radius. 60 + 50 = 110
        // is rejected, while 50 + 50 = 100 below is accepted.
        Assert.Contains(Warning("Next zone rejected: distance 60 + radius 50 > current radius 100."), game.Do("br next 60 0"));
        Assert.Contains(Info("Next zone moved: X=50 Z=0 R=50; wait=300s"), game.Do("br next 50 0"));
        Assert.Contains(Warning("Next zone rejected: distance 50 + radius 51 > current radius 100."), game.Do("br next 50 0 51"));
        // With a current radius of 40, half is 20, which is below MinimumRadius 25, so the
        // automatic radius becomes 25. 5 + 25 fits inside 40.
        game.Do("br zone 0 0 40");
        Assert.Contains(Info("Next zone assigned: X=5 Z=0 R=25; wait=300s"), game.Do("br next 5 0"));
        // Walking to (3, 4) puts the next zone 5 m from the centre, and moving it keeps radius 25.
        Assert.Contains(Info("Next zone moved: X=3 Z=4 R=25; wait=300s"), game.Do("walk 3 4", "br nexthere"));
    }

    [Fact]
    public void CancelNextDropsTheNextZoneButNotWhileShrinking()
    {
        using var game = new GameSession(Fast);
        game.Do("br zone 0 0 100", "br next 20 0 40", "br cancelnext");
        Assert.False(ZoneState.HasNext);
        Assert.True(ZoneState.HasCurrent);
        game.Do("br next 20 0 40", "br start");
        // 7.5 s covers the 3 s countdown and the 4 s wait, and reaches into the shrink.
        game.Host.Run(7.5);
        Assert.Equal(ZonePhase.Shrinking, ZoneState.Phase);
        Assert.Contains(game.Do("br cancelnext"), l => l.EndsWith("Cannot cancel during shrinking."));
        Assert.True(ZoneState.HasNext);
    }

    [Fact]
    public void StartCountsDownThenRunsAndStopToggleAndF7EndIt()
    {
        using var game = new GameSession(Fast);
        // Starting without a current zone is refused, and no countdown begins.
        Assert.Contains(Warning("Cannot start: current safe zone is not set."), game.Do("br start"));
        Assert.False(ZoneState.Starting);
        game.Do("br zone 0 0 100");
        Assert.Contains(Info("Battle Royale countdown started; match=1"), game.Do("br start"));
        Assert.True(ZoneState.Starting);
        game.Host.Run(2.5);
        Assert.False(ZoneState.Running);
        game.Host.Run(0.3);
        Assert.Contains(Info("Battle Royale started; match=1"), game.Shown());
        Assert.True(ZoneState.Running);
        Assert.Contains(Info("Battle Royale stopped."), game.Do("br stop"));
        Assert.False(ZoneState.Running || ZoneState.Starting);
        // The match number goes 1, 3, 5 across the starts, so it steps by two for each stop and
        // start between them.
        Assert.Contains(Info("Battle Royale countdown started; match=3"), game.Do("br toggle"));
        Assert.Contains(Info("Battle Royale stopped."), game.Do("press F7"));
        Assert.Contains(Info("Battle Royale countdown started; match=5"), game.Do("press F7"));
        // A focused build search field keeps F7 from acting, so the countdown goes on.
        Hud.instance.m_buildUi.SearchFieldFocused = true;
        Assert.DoesNotContain(Info("Battle Royale stopped."), game.Do("press F7"));
        Assert.True(ZoneState.Starting);
    }

    [Fact]
    public void PhasesWaitThenShrinkAlongTheInterpolatedCircleAndStopFreezesIt()
    {
        using var game = new GameSession(Fast);
        game.Do("br zone 0 0 100", "br next 20 0 40", "br start");
        game.Host.Run(3);
        Assert.Equal(ZonePhase.Waiting, ZoneState.Phase);
        // This is the time the Waiting phase began. The shrink must begin 4 s later, with slack of
        // 0.05 s for one frame step.
        double started = ZoneState.PhaseStartedAt;
        game.Host.Run(3.5);
        Assert.Equal(ZonePhase.Waiting, ZoneState.Phase);
        game.Host.Run(1);
        Assert.Equal(ZonePhase.Shrinking, ZoneState.Phase);
        Assert.InRange(ZoneState.PhaseStartedAt - started, 4, 4.05);
        game.Host.Run(2);
        var plugin = ValheimBattleRoyalePlugin.Instance;
        // t is the elapsed fraction of the 4 s shrink. The radius moves from 100 toward 40 and the
        // centre from 0 toward 20, so t = 0.5 gives radius 70 and X=10.
        float t = (float)((game.Host.Now - ZoneState.PhaseStartedAt) / 4);
        Assert.Equal(100 - 60 * t, plugin.GetEffectiveCurrentRadius(), 2);
        Assert.Equal(20 * t, plugin.GetEffectiveCurrentCenter().x, 2);
        // Past the end of the shrink, the next zone becomes current (radius 40, X=20), the next
        // zone is cleared, and the phase returns to Idle.
        game.Host.Run(2.1);
        Assert.Equal((ZonePhase.Idle, false, 40f, 20f), (ZoneState.Phase, ZoneState.HasNext, ZoneState.CurrentRadius, ZoneState.CurrentCenter.x));

        game.Do("br next 20 0 20");
        // After the 4 s wait, a second shrink from 40 toward 20 is under way when the test stops
        // the match.
        game.Host.Run(5.7);
        Assert.Equal(ZonePhase.Shrinking, ZoneState.Phase);
        float frozen = plugin.GetEffectiveCurrentRadius();
        game.Do("br stop");
        // Stopping keeps the circle where it was: its effective radius becomes the current radius,
        // strictly between 20 and 40.
        Assert.Equal((ZonePhase.Idle, frozen), (ZoneState.Phase, ZoneState.CurrentRadius));
        Assert.InRange(frozen, 21f, 39f);
    }
}

/*
 * Tests three plain rules without a network: NormalizeSteamId, ZoneState.Read checking a snapshot
 * that ZoneState.Write produced, and the private FormatSeconds reached by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValheimBattleRoyale.Tests;

/// <summary>The rules the jobs rest on: SteamID64 form, the snapshot's checks, the timer text.</summary>
public class RuleTests
{
    [Fact]
    public void NormalizeSteamIdAcceptsSeventeenDigitsWithAnOptionalSteamPrefix()
    {
        // Spaces are trimmed and the prefix is matched case-insensitively; the rejected inputs
        // cover 16 and 18 digits, all zeros, a letter, another prefix and a sign.
        Assert.Equal("76561198000000001", ValheimBattleRoyalePlugin.NormalizeSteamId(" steam_76561198000000001 "));
        Assert.Equal("76561198000000001", ValheimBattleRoyalePlugin.NormalizeSteamId("76561198000000001"));
        foreach (var bad in new[] { null, "", "7656119800000000", "765611980000000011", "00000000000000000", "7656119800000000a", "Xbox_76561198000000001", "+7656119800000001" })
            Assert.Null(ValheimBattleRoyalePlugin.NormalizeSteamId(bad));
    }

    /// <summary>
    /// A running match shrinking from 100 to 40 over 4 seconds; each broken case changes one field
    /// of it.
    /// </summary>
    static void ValidState()
    {
        ZoneState.Reset();
        ZoneState.Running = ZoneState.HasCurrent = ZoneState.HasNext = true;
        ZoneState.CurrentRadius = 100; ZoneState.NextRadius = 40; ZoneState.ShrinkFromRadius = 100;
        ZoneState.Phase = ZonePhase.Shrinking; ZoneState.PhaseStartedAt = 5; ZoneState.ShrinkSeconds = 4;
    }

    /// <summary>
    /// State is reset after writing, so a Read in the test starts from defaults.
    /// </summary>
    static ZPackage Snapshot(Action change)
    {
        ValidState();
        change();
        var pkg = new ZPackage();
        ZoneState.Write(pkg);
        pkg.SetPos(0);
        ZoneState.Reset();
        return pkg;
    }

    [Fact]
    public void ZoneSnapshotsThatBreakARuleAreRejectedAndChangeNothing()
    {
        ZoneState.Read(Snapshot(() => { }));
        Assert.Equal((true, ZonePhase.Shrinking, 40f), (ZoneState.Running, ZoneState.Phase, ZoneState.NextRadius));
        foreach (Action broken in new Action[]
                 {
                     () => ZoneState.Starting = true,
                     () => ZoneState.HasCurrent = false,
                     () => ZoneState.HasNext = false,
                     () => ZoneState.CurrentRadius = 0.5f,
                     () => ZoneState.ShrinkFromRadius = 0.5f,
                     () => ZoneState.NextCenter = new Vector3(float.NaN, 0, 0),
                     () => ZoneState.Phase = (ZonePhase)3,
                     () => ZoneState.DamageTick = 0.05f,
                     () => ZoneState.ShrinkSeconds = 0f,
                     () => ZoneState.MatchStartAt = -1,
                 })
        {
            var pkg = Snapshot(broken);
            // 777 is a marker: still seeing it with Running false after the throw proves Read
            // applied nothing.
            ZoneState.CurrentRadius = 777;
            Assert.Throws<InvalidDataException>(() => ZoneState.Read(pkg));
            Assert.Equal((777f, false), (ZoneState.CurrentRadius, ZoneState.Running));
        }
        // ZoneState is static, so it is reset before the next test.
        ZoneState.Reset();
    }

    [Fact]
    public void TimerTextRoundsUpAndMinutesDoNotWrap()
    {
        var format = typeof(ValheimBattleRoyalePlugin).GetMethod("FormatSeconds", BindingFlags.NonPublic | BindingFlags.Static);
        // 61.2 seconds rounds up to 62, giving 01:02; 3600 shows as 60:00 rather than wrapping to
        // hours; 0.1 rounds up to 00:01.
        foreach (var (seconds, text) in new[] { (61.2f, "01:02"), (3600f, "60:00"), (0.1f, "00:01"), (0f, "00:00") })
            Assert.Equal(text, format.Invoke(null, new object[] { seconds }));
    }
}

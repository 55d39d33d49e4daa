/*
 * Tests the plug-in on a listen server from the host's own player: zone damage and death, forced
 * PvP and its restoration, exemption, the presence log and the burning effect. RunningMatch
 * appends extra settings lines to Fast, places a 100-radius zone at the origin, starts the match
 * and runs three seconds until ZoneState reports it running. Each test then moves the player with
 * walk and checks health, PvP state and the lines the session printed.
 */
using System.Linq;
using Xunit;
using static ValheimBattleRoyale.Tests.MatchTests;

namespace ValheimBattleRoyale.Tests;

/// <summary>Jobs 9, 14, 15, 20 and 21 for the host's own player: damage, forced PvP, exemption, presence log, fire effect.</summary>
public class PlayerTests
{
    static GameSession RunningMatch(params string[] settings)
    {
        var game = new GameSession(Fast.Concat(settings).ToArray());
        game.Do("br zone 0 0 100", "br start");
        game.Host.Run(3);
        Assert.True(ZoneState.Running);
        return game;
    }

    [Fact]
    public void OutsideTheZoneHealthDropsEveryIntervalAndALethalHitKills()
    {
        using (var game = RunningMatch())
        {
            // At the origin the player is inside the zone and takes nothing.
            game.Host.Run(2);
            Assert.Equal(100f, game.Player.GetHealth());
            game.Do("walk 300 0");
            game.Host.Run(1);
            float before = game.Player.GetHealth();
            // Depending on where the interval falls, one or two 10-point hits land in the first
            // second outside.
            Assert.InRange(before, 80f, 90f);
            game.Host.Run(1);
            // The next second takes exactly one more 10-point hit.
            Assert.Equal(before - 10f, game.Player.GetHealth());
            Assert.Contains(game.Host.Output, l => l == Info("[BR111 server] Listen-server damage=applied hp=100->90"));
        }
        // A single 1000-point hit kills outright, and two more seconds add no second death line.
        using (var game = RunningMatch("Damage.OutsideDamage = 1000"))
        {
            game.Do("walk 300 0");
            game.Host.Run(1);
            Assert.True(game.Player.IsDead());
            Assert.Equal(0f, game.Player.GetHealth());
            Assert.Contains("[Death] Player died (last hit: 1000 damage)", game.Host.Output);
            game.Host.Run(2);
            Assert.Single(game.Host.Output, l => l.StartsWith("[Death]"));
        }
    }

    [Fact]
    public void PvpIsForcedDuringTheMatchAndTheOwnChoiceComesBack()
    {
        using (var game = new GameSession(Fast))
        {
            game.Do("br zone 0 0 100", "br start");
            // PvP stays off right after start and only switches on once the match is running.
            Assert.False(game.Player.IsPVPEnabled());
            game.Host.Run(3);
            Assert.True(game.Player.IsPVPEnabled());
            Assert.Single(game.Shown(), "[Message] $msg_pvpon");
            // While forced on, the player's pvp off is ignored, and the game's own pvpon message
            // is not shown again.
            Assert.DoesNotContain("[Message] $msg_pvpoff", game.Do("pvp off"));
            Assert.True(game.Player.IsPVPEnabled());
            game.Player.Message(MessageHud.MessageType.Center, "$msg_pvpon");
            Assert.DoesNotContain("[Message] $msg_pvpon", game.Shown());
            Assert.Contains("[Message] $msg_pvpoff", game.Do("br stop"));
            Assert.False(game.Player.IsPVPEnabled());
        }
        using (var game = new GameSession(Fast))
        {
            // When the player had PvP on before the match, stopping keeps it on and shows no off
            // message.
            game.Do("pvp on", "br zone 0 0 100", "br start");
            game.Host.Run(3);
            Assert.DoesNotContain("[Message] $msg_pvpoff", game.Do("pvp off", "br stop"));
            Assert.True(game.Player.IsPVPEnabled());
        }
    }

    [Fact]
    public void AnExemptHostTakesNoDamageNoPvpAndNoFire()
    {
        // The exempt list mixes a bare id and a Steam_-prefixed one; the log line confirms the
        // host was recognised as exempt.
        using var game = RunningMatch("Administration.ExemptSteamIds = 76561198000000009, Steam_76561198000000001");
        game.Do("walk 300 0");
        game.Host.Run(3);
        Assert.Contains(Info("[BR111] Server-authorized local exemption=True"), game.Host.Output);
        Assert.Equal(100f, game.Player.GetHealth());
        Assert.False(game.Player.IsPVPEnabled());
        Assert.DoesNotContain(game.Host.Output, l => l.StartsWith("[Effect]") || l.StartsWith("[HUD Danger]"));
    }

    [Fact]
    public void PresenceIsLoggedOnEachChangeAndThrottledWhileUnchanged()
    {
        using var game = RunningMatch();
        game.Host.Run(1);
        Assert.Single(game.Shown(), l => l.Contains("Player in safe zone peer="));
        var shown = game.Do("walk 300 0");
        // Four seconds outside still give one outside line, so an unchanged state is not logged
        // again in that span; its distance is 300.0 against radius 100.0.
        game.Host.Run(4);
        Assert.Single(shown.Concat(game.Shown()), l => l.Contains("Player outside safe zone peer=") && l.EndsWith("distance=300.0 radius=100.0"));
        game.Host.Run(1.5);
        // The next 1.5 seconds add exactly one repeat line.
        Assert.Single(game.Shown(), l => l.Contains("Player outside safe zone peer="));
        // Walking back in is logged at once as an entry.
        game.Do("walk 10 0");
        game.Host.Run(0.5);
        Assert.Single(game.Host.Output, l => l.Contains("Player entered safe zone peer="));
    }

    [Fact]
    public void OutsideTheZoneTheBurningEffectsPlayAsACosmeticEffect()
    {
        using var game = RunningMatch();
        game.Do("walk 300 0");
        game.Host.Run(1);
        // The effect is only visual: the status effect is added outside and removed, with an end
        // effect, once the player is back inside.
        Assert.Contains(game.Shown(), l => l.StartsWith("[Effect] vfx_burning at"));
        Assert.True(game.Player.GetSEMan().HaveStatusEffect("BR_ZoneFireVisual".GetStableHashCode()));
        game.Do("walk 0 0");
        game.Host.Run(2);
        Assert.Contains(game.Shown(), l => l.StartsWith("[Effect] vfx_burning_end at"));
        Assert.False(game.Player.GetSEMan().HaveStatusEffect("BR_ZoneFireVisual".GetStableHashCode()));
    }
}

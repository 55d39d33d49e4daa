/*
 * Runs the plugin as a listen server inside the test process and connects a separate client
 * process, or a raw TCP peer, on loopback port 24570. Each fact waits with Until for log lines on
 * both sides. They cover state delivery and its acknowledgement, admin checks on control commands
 * from the client, server-side damage with its acknowledgement, exemption, and the dropping of
 * forged packages.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static ValheimBattleRoyale.Tests.MatchTests;

namespace ValheimBattleRoyale.Tests;

/// <summary>Jobs 10–13 and 15 between a listen server (in the test) and a client over loopback.</summary>
public class MultiplayerTests
{
    /// <summary>
    /// The client's Steam id, distinct from the server's own id passed in Server.
    /// </summary>
    const string ClientId = "76561198000000002";

    /// <summary>
    /// Uses Fast timings plus any extra settings, and listens on the port every client below
    /// connects to.
    /// </summary>
    static GameSession Server(params string[] settings) =>
        new GameSession(Fast.Concat(settings).ToArray(), "--server 24570 --id 76561198000000001", realTime: true);

    static bool Logged(GameSession game, string text) => game.Host.Output.Any(l => l.Contains(text));

    [Fact]
    public void AJoiningClientGetsTheStateAcknowledgesItAndShowsTheServersCountdown()
    {
        using var server = Server();
        using var client = new ClientProcess(24570, ClientId);
        // Both sides must report the state exchange: the server logs the acknowledgement and the
        // client logs receiving state from the server's UID.
        server.Until(() => Logged(server, "State ACK peer=") && client.Shows("[BR111 client] State RX sender=" + ZNet.GetUID()));
        server.Do("br zone 0 0 100", "br start");
        server.Until(() => client.Shows("[HUD Timer] MATCH STARTS IN 00:02"));
        server.Until(() => client.Shows("[Message] $msg_pvpon"));
    }

    [Fact]
    public void OnlyAdminsInTheAdminListControlTheMatchFromAClient()
    {
        using var server = Server();
        using var client = new ClientProcess(24570, ClientId);
        server.Until(() => Logged(server, "State ACK peer="));
        client.Type("br zone 0 0 100");
        // The client is not in adminlist.txt yet, so the server rejects its control RPC and sets
        // no zone.
        server.Until(() => Logged(server, "Rejected non-admin control RPC sender="));
        Assert.False(ZoneState.HasCurrent);
        // Adding the client's id to the server's adminlist.txt, on any line, lets the same command
        // through. The F7 hotkey then works from the client too.
        File.WriteAllText(Path.Combine(server.Folder, "adminlist.txt"), "76561198000000009\n" + ClientId + "\n");
        client.Type("br zone 0 0 100");
        server.Until(() => Logged(server, "Current zone: X=0 Z=0 R=100"));
        client.Type("press F7");
        server.Until(() => Logged(server, "Battle Royale countdown started; match=1"));
    }

    [Fact]
    public void TheServerDamagesAClientOutsideWhichAppliesAndAcknowledgesUntilItDies()
    {
        // With 60 damage per tick, a 100 hp player drops to 40 on the first tick and dies on the
        // next.
        using var server = Server("Damage.OutsideDamage = 60");
        using var client = new ClientProcess(24570, ClientId);
        server.Until(() => Logged(server, "State ACK peer="));
        server.Do("br zone 0 0 100", "br start");
        client.Type("walk 300 0");
        server.Until(() => Logged(server, "Damage ACK peer=") && client.Shows("[Death] Player died"));
        Assert.True(Logged(server, "Damage TX peer="));
        Assert.True(Logged(server, "result=applied hp=100->40"));
        // The client logs the same first packet, seq=1, with the result it applied.
        Assert.True(client.Shows("Damage RX sender=" + ZNet.GetUID() + " seq=1 rev=3 result=applied hp=100->40"));
    }

    [Fact]
    public void AnExemptClientTakesNoDamageAndNoForcedPvp()
    {
        // The exempt list names the client's id, and the server tells the client it is exempt
        // before the match starts.
        using var server = Server("Administration.ExemptSteamIds = " + ClientId);
        using var client = new ClientProcess(24570, ClientId);
        server.Until(() => client.Shows("[BR111] Server-authorized local exemption=True"));
        server.Do("br zone 0 0 100", "br start");
        client.Type("walk 300 0");
        server.Until(() => Logged(server, "Player in safe zone peer=" + ZNet.GetUID()));
        server.Host.Run(3);
        // Three more seconds with a 1 s damage interval produce no damage packet on either side
        // and no forced PVP message.
        Assert.False(client.Shows("Damage RX") || client.Shows("$msg_pvpon") || Logged(server, "Damage TX"));
    }

    [Fact]
    public void ForgedPackagesAreDroppedBeforeDispatchAndOtherTrafficPasses()
    {
        using var server = Server();
        // A hand-built peer with UID 4242 and a Steam host name, not a real client.
        using var peer = new RawPeer(new TcpClient("127.0.0.1", 24570), 4242, "Steam_" + ClientId, ZDOID.None);
        server.Until(() => server.Host.Output.Any(l => l.StartsWith("Peer connected: 4242")));
        long hello = 0;
        ZRoutedRpc.instance.Register("Hello", sender => hello = sender);
        // This package claims the server's UID as its sender though it arrives from peer 4242, so
        // it must be rejected and must set no zone.
        peer.Send("XBR111_Request", RawPeer.Package("zone", new UnityEngine.Vector3(0, 0, 0), 100f), ZNet.GetUID(), claimedSender: ZNet.GetUID());
        peer.Send("Hello", null, ZNet.GetUID());
        // An ordinary routed RPC from the same peer still reaches its handler, with the sender
        // taken as 4242.
        server.Until(() => hello == 4242);
        Assert.Contains(server.Host.Output, l => l.StartsWith(Warning("[BR111 server] Rejected BR RPC: transport identity, direction or target mismatch; claimed=" + ZNet.GetUID())));
        Assert.False(ZoneState.HasCurrent);
    }
}

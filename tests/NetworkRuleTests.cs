/*
 * Tests the plug-in's multiplayer rules at three depths: the static ingress predicate alone, the
 * instance's ValidateIngress on hand-built routed headers, and a live peer over loopback TCP
 * played through RawPeer. ClientOfTestServer makes the plug-in a client of a listener the test
 * accepts, so the test sends XBR111_State and XBR111_ZoneDamage itself and reads back the
 * acknowledgements. The last test swaps roles: the plug-in hosts and RawPeer acts as its client,
 * and reflection reads the per-peer LastDamageAck to see which acknowledgements the server
 * counted.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using Xunit;
using static ValheimBattleRoyale.Tests.MatchTests;
using static ValheimBattleRoyale.Tests.RawPeer;

namespace ValheimBattleRoyale.Tests;

/// <summary>The rules under multiplayer: the ingress filter, the client's state and damage checks, the server's ACK window.</summary>
public class NetworkRuleTests
{
    /// <summary>
    /// A 32-character session token; the tests send a 31-character one or one of another letter to
    /// break the session check.
    /// </summary>
    static readonly string Session = new string('a', 32);

    /// <summary>
    /// The defaults are the accepted case: claimed equals the fixed 5 and target equals the fixed
    /// 9, so overriding either makes the pair disagree. The method name becomes the same stable
    /// hash a routed header carries.
    /// </summary>
    static bool Accept(bool server, string method, bool ready = true, bool serverConnection = true, long claimed = 5, long target = 9, bool noZdo = true) =>
        ValheimBattleRoyalePlugin.AcceptIngress(server, ready, serverConnection, 5, claimed, target, 9, noZdo, method.GetStableHashCode());

    [Fact]
    public void IngressAcceptsOnlyReadyTruthfulSendersAddressedHereInTheirDirection()
    {
        // Client-to-server methods are accepted by the server and refused by a client.
        foreach (var method in new[] { "XBR111_Request", "XBR111_SnapshotRequest", "XBR111_StateAck", "XBR111_DamageAck" })
            Assert.Equal((true, false), (Accept(true, method), Accept(false, method)));
        // Server-to-client methods are refused by the server, and a client takes them only when
        // they arrive on its server connection.
        foreach (var method in new[] { "XBR111_State", "XBR111_ZoneDamage" })
            Assert.Equal((false, true, false), (Accept(true, method), Accept(false, method), Accept(false, method, serverConnection: false)));
        // Starting from an accepted request, each single broken condition is enough to refuse it:
        // peer not ready, claimed sender 6 instead of 5, target 8 instead of 9, or a ZDO attached.
        Assert.False(Accept(true, "XBR111_Request", ready: false) || Accept(true, "XBR111_Request", claimed: 6)
                     || Accept(true, "XBR111_Request", target: 8) || Accept(true, "XBR111_Request", noZdo: false));

        using var game = new GameSession();
        var plugin = ValheimBattleRoyalePlugin.Instance;
        // Two longs are too short for a routed header, so reading it runs off the end; the test
        // expects a refusal, the read position back at 0 and a log line naming
        // EndOfStreamException.
        var malformed = Package(1L, 2L);
        malformed.SetPos(0);
        Assert.False(plugin.ValidateIngress(null, malformed));
        Assert.Equal(0, malformed.GetPos());
        Assert.Contains(game.Shown(), l => l.EndsWith("Rejected malformed routed RPC header: EndOfStreamException"));
        // With a complete header addressed to this uid and a null peer, the unrelated method Hello
        // passes while the mod's own XBR111_Request is refused.
        foreach (var (method, passes) in new[] { ("Hello", true), ("XBR111_Request", false) })
        {
            var header = Package(1L, 2L, ZNet.GetUID(), ZDOID.None, method.GetStableHashCode());
            header.SetPos(0);
            Assert.Equal(passes, plugin.ValidateIngress(null, header));
        }
    }

    /// <summary>The plug-in as a client, joined to a server that the test plays itself.</summary>
    sealed class ClientOfTestServer : IDisposable
    {
        public readonly GameSession Game;
        public readonly RawPeer Server;

        /// <summary>
        /// The listener is started before the session so the client's connect finds it.
        /// AcceptTcpClient blocks until the plug-in connects on fixed port 24580, and the wait for
        /// a ready server peer must finish before State can be sent.
        /// </summary>
        public ClientOfTestServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 24580);
            listener.Start();
            Game = new GameSession(Fast, "--connect 127.0.0.1:24580 --id 76561198000000002", realTime: true);
            Server = new RawPeer(listener.AcceptTcpClient(), 999, "Steam_76561198000000001", ZDOID.None);
            listener.Stop();
            Game.Until(() => ZNet.instance.GetServerPeer()?.IsReady() == true);
        }

        /// <summary>
        /// Builds a minimal snapshot of radius 100 after resetting ZoneState, prefixes it with
        /// protocol, session, match, revision, serial, a double of 1000 and false, and routes it to
        /// the client's uid. Defaults form a valid state; each argument lets a test break one
        /// field.
        /// </summary>
        public void State(long serial, long revision, bool running = false, string session = null, long match = 1, int protocol = 111)
        {
            ZoneState.Reset();
            ZoneState.HasCurrent = true; ZoneState.CurrentRadius = 100; ZoneState.Running = running;
            var pkg = Package(protocol, session ?? Session, match, revision, serial, 1000d, false);
            ZoneState.Write(pkg);
            Server.Send("XBR111_State", pkg, ZNet.GetUID());
        }

        /// <summary>
        /// Each StateAck starts with a string; the long after it is the acknowledged revision.
        /// </summary>
        public long[] AckedRevisions() => Server.Of("XBR111_StateAck").Select(a => { a.ReadString(); return a.ReadLong(); }).ToArray();

        public void Dispose() { Game.Dispose(); Server.Dispose(); }
    }

    [Fact]
    public void AClientDropsStateWithABadHeaderAnotherSessionOrAnOldSerialRevisionOrMatch()
    {
        using var peers = new ClientOfTestServer();
        peers.State(serial: 1, revision: 1);
        peers.Game.Until(() => peers.AckedRevisions().Length == 1);
        // Between the two accepted states (serial 1 revision 1, serial 7 revision 2), each of
        // these breaks one rule: protocol 112, a 31-character session, another session, a reused
        // serial, revision 0 and match 0.
        peers.State(serial: 2, revision: 2, protocol: 112);
        peers.State(serial: 3, revision: 2, session: new string('a', 31));
        peers.State(serial: 4, revision: 2, session: new string('b', 32));
        peers.State(serial: 1, revision: 2);
        peers.State(serial: 5, revision: 0);
        peers.State(serial: 6, revision: 2, match: 0);
        peers.State(serial: 7, revision: 2);
        // All states travel on one connection, so the ack for serial 7 arriving means the six
        // states before it were handled.
        peers.Game.Until(() => peers.AckedRevisions().Length == 2);
        Assert.Equal(new long[] { 1, 2 }, peers.AckedRevisions());
        Assert.Contains(peers.Game.Host.Output, l => l.Contains("State rejected without modifying current snapshot: System.IO.InvalidDataException: state protocol/size"));
        Assert.Contains(peers.Game.Host.Output, l => l.EndsWith("Unexpected server session; reconnect required."));
    }

    [Fact]
    public void AClientAnswersEachDamageWithItsResult()
    {
        using var peers = new ClientOfTestServer();
        var me = Player.m_localPlayer.GetZDOID();
        // The damage payload is session, match 1, revision, sequence, target character, send time
        // and 10 damage; defaults hit the local player at time 1001.
        void Damage(long revision, long seq, string session = null, ZDOID? character = null, double sent = 1001) =>
            peers.Server.Send("XBR111_ZoneDamage", Package(session ?? Session, 1L, revision, seq, character ?? me, sent, 10f), ZNet.GetUID());

        peers.State(serial: 1, revision: 1);
        peers.Game.Until(() => peers.AckedRevisions().Length == 1);
        // Skips the string, two longs and the ZDOID to reach the result text.
        string[] Results() => peers.Server.Of("XBR111_DamageAck").Select(a => { a.ReadString(); a.ReadLong(); a.ReadLong(); a.ReadZDOID(); return a.ReadString(); }).ToArray();
        // Sent before the match runs, so it is answered match-inactive.
        Damage(1, 1);
        peers.Game.Until(() => Results().Length == 1);
        peers.State(serial: 2, revision: 2, running: true);
        peers.Game.Until(() => peers.AckedRevisions().Length == 2);
        // After revision 2 with the match running, each send breaks one rule in turn: other
        // session, old revision 1, unknown character, send time 900, then a valid sequence 3 sent
        // twice.
        Damage(2, 1, session: new string('b', 32));
        Damage(1, 1);
        Damage(2, 1, character: new ZDOID(5, 5));
        Damage(2, 2, sent: 900);
        Damage(2, 3);
        Damage(2, 3);
        peers.Game.Until(() => Results().Length == 7);
        Assert.Equal(new[] { "match-inactive", "state-mismatch", "old-revision", "character-not-ready", "expired", "applied", "duplicate" }, Results());
        // Only the one applied hit of 10 lands, taking 100 to 90.
        Assert.Equal(90f, Player.m_localPlayer.GetHealth());
    }

    [Fact]
    public void TheServerCountsOnlyAcksForTheLastSentDamageToTheTargetedCharacter()
    {
        using var game = new GameSession(Fast.Append("Damage.DamageInterval = 5").ToArray(), "--server 24570 --id 76561198000000001", realTime: true);
        var character = new ZDOID(4242, 1);
        // The peer's uid 4242 and character ZDOID(4242, 1) must agree for the ack checks below;
        // its ZDO sits at x=300 with 100 health, outside the 100-radius zone at the origin.
        using var peer = new RawPeer(new TcpClient("127.0.0.1", 24570), 4242, "Steam_76561198000000002", character);
        var zdo = new ZDO(character, 4242);
        zdo.SetPosition(new Vector3(300, 0, 0));
        zdo.Set(ZDOVars.s_health, 100f);
        peer.Rpc.SendZDO(zdo);
        game.Until(() => ZNet.instance.GetPeer(4242)?.IsReady() == true);
        peer.Send("XBR111_SnapshotRequest", null, ZNet.GetUID());
        game.Until(() => peer.Of("XBR111_State").Any());
        var state = peer.Of("XBR111_State").Last();
        // The state header is protocol, session, match and revision; the match is skipped and the
        // revision is acknowledged so the server treats this peer as caught up.
        state.ReadInt(); string session = state.ReadString(); state.ReadLong();
        peer.Send("XBR111_StateAck", Package(session, state.ReadLong(), "1.1.1"), ZNet.GetUID());
        game.Do("br zone 0 0 100", "br start");
        game.Until(() => peer.Of("XBR111_ZoneDamage").Any());
        var damage = peer.Of("XBR111_ZoneDamage").First();
        // Keeps the match and sequence of the first damage; the revision is skipped.
        damage.ReadString(); long match = damage.ReadLong(); damage.ReadLong(); long seq = damage.ReadLong();

        // Reflection reaches the private per-peer table, keyed by uid.
        var peers = (IDictionary)typeof(ValheimBattleRoyalePlugin).GetField("_peers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ValheimBattleRoyalePlugin.Instance);
        // Sends one applied ack, gives the server 0.2 seconds to handle it, and returns that
        // peer's LastDamageAck.
        long LastAck(long ackSeq, long ackMatch, ZDOID ackCharacter)
        {
            peer.Send("XBR111_DamageAck", Package(session, ackMatch, ackSeq, ackCharacter, "applied", 100f, 90f), ZNet.GetUID());
            game.Host.Run(0.2);
            var diagnostics = peers[4242L];
            return (long)diagnostics.GetType().GetField("LastDamageAck", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(diagnostics);
        }
        // A wrong sequence, wrong character or wrong match each leave it at 0; only the exact
        // triple records seq.
        Assert.Equal(0, LastAck(seq + 1, match, character));
        Assert.Equal(0, LastAck(seq, match, new ZDOID(4242, 2)));
        Assert.Equal(0, LastAck(seq, match + 1, character));
        Assert.Equal(seq, LastAck(seq, match, character));
    }
}

/*
 * Two ways for a test to bring in a second party on loopback. ClientProcess launches example.dll
 * as a separate dotnet process that connects to a port, collects its console output and types
 * commands into its standard input. RawPeer speaks the game's protocol itself through ZRpc: it
 * sends the handshake on construction, sends routed RPCs with a hand-built header and keeps every
 * routed RPC it receives. Of pumps the connection before filtering, so a test polling it sees new
 * arrivals.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace ValheimBattleRoyale.Tests;

/// <summary>A second player: the example host as its own process, joined to a server on loopback.</summary>
public sealed class ClientProcess : IDisposable
{
    readonly Process _process;
    /// <summary>
    /// Output events are raised on another thread, so lines go into a concurrent queue.
    /// </summary>
    readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
    /// <summary>
    /// A fresh temp folder per process serves as its working directory.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "br-client-" + Guid.NewGuid().ToString("N"));

    public ClientProcess(int port, string steamId)
    {
        Directory.CreateDirectory(_folder);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        // ArgumentList passes each argument separately, with no quoting to build.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--connect", "127.0.0.1:" + port, "--id", steamId })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start);
        // A null Data marks the end of the stream and is not queued; the handler is attached
        // before reading starts.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
    }

    public IEnumerable<string> Output => _lines;
    public bool Shows(string text) => _lines.Any(l => l.Contains(text));
    public void Type(string line) { _process.StandardInput.WriteLine(line); }

    public void Dispose()
    {
        // Standard input may already be closed if the process has ended, which throws IOException.
        try { Type("quit"); } catch (IOException) { }
        // After ten seconds without exiting the process is killed, then its folder is removed
        // recursively.
        if (!_process.WaitForExit(10000)) _process.Kill();
        Directory.Delete(_folder, true);
    }
}

/// <summary>The other side played by the test itself, through the game's connection class.</summary>
public sealed class RawPeer : IDisposable
{
    public RawPeer(TcpClient client, long uid, string hostName, ZDOID character)
    {
        Uid = uid;
        Rpc = new ZRpc(client);
        // The handshake goes out at once, so the other side sees this peer's uid, host name and
        // character.
        Rpc.SendHandshake(uid, hostName, character);
    }

    public long Uid { get; }
    public ZRpc Rpc { get; }

    /// <summary>Routed RPCs received, as (method hash, sender, parameters).</summary>
    public readonly List<(int method, long sender, ZPackage args)> Received = new List<(int, long, ZPackage)>();

    /// <summary>
    /// Header layout is 1, sender, target, an empty ZDOID and the method hash, with arguments
    /// nested as one package; claimedSender lets a test state a sender other than its own uid.
    /// </summary>
    public void Send(string method, ZPackage args, long target, long? claimedSender = null)
    {
        var pkg = new ZPackage();
        pkg.Write(1L); pkg.Write(claimedSender ?? Uid); pkg.Write(target); pkg.Write(ZDOID.None); pkg.Write(method.GetStableHashCode());
        if (args != null) pkg.Write(args);
        Rpc.SendRouted(pkg);
    }

    /// <summary>
    /// Drains whatever the connection holds, skips non-routed messages and reads the header in the
    /// order Send writes it; args is null when nothing follows the method hash.
    /// </summary>
    public void Pump()
    {
        while (Rpc.TryReceive(out var pkg))
        {
            if (pkg.ReadInt() != ZRpc.Routed) continue;
            var routed = pkg.ReadPackage();
            routed.ReadLong(); long sender = routed.ReadLong(); routed.ReadLong(); routed.ReadZDOID();
            int method = routed.ReadInt();
            Received.Add((method, sender, routed.GetPos() < routed.Size() ? routed.ReadPackage() : null));
        }
    }

    /// <summary>
    /// Pump runs at the call, while the filter is lazy; each argument package is rewound to 0 so
    /// repeated calls read it from the start.
    /// </summary>
    public IEnumerable<ZPackage> Of(string method)
    {
        Pump();
        return Received.Where(r => r.method == method.GetStableHashCode()).Select(r => { r.args.SetPos(0); return r.args; });
    }

    public static ZPackage Package(params object[] values)
    {
        var pkg = new ZPackage();
        // Values are written in order by their runtime type; a value of any other type writes
        // nothing.
        foreach (var value in values)
            switch (value)
            {
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case ZDOID id: pkg.Write(id); break;
                case UnityEngine.Vector3 v: pkg.Write(v); break;
            }
        return pkg;
    }

    public void Dispose() { Rpc.Dispose(); }
}

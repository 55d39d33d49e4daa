// Stand-in for the game's networking: peers over loopback TCP, a handshake, routed RPCs and ZDO sync.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>The connection's socket; its host name is the other side's platform ID from its handshake.</summary>
public sealed class ZSocket
{
    internal string m_hostName;
    public string GetHostName() => m_hostName;
}

/// <summary>One connection: length-prefixed packages over TCP, received on a background thread.</summary>
public sealed class ZRpc : IDisposable
{
    public const int Handshake = 0, Routed = 1, ZdoData = 2;
    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly ConcurrentQueue<ZPackage> _inbox = new ConcurrentQueue<ZPackage>();
    readonly ZSocket _socket = new ZSocket();
    volatile bool _closed;

    public ZRpc(TcpClient client)
    {
        _client = client;
        client.NoDelay = true;
        _stream = client.GetStream();
        new Thread(ReceiveLoop) { IsBackground = true }.Start();
    }

    public ZSocket GetSocket() => _socket;
    public bool IsConnected() => !_closed;
    public bool TryReceive(out ZPackage pkg) => _inbox.TryDequeue(out pkg);

    public void SendHandshake(long uid, string hostName, ZDOID character) => Send(Handshake, p => { p.Write(uid); p.Write(hostName); p.Write(character); });
    public void SendRouted(ZPackage routed) => Send(Routed, p => p.Write(routed));
    public void SendZDO(ZDO zdo) => Send(ZdoData, zdo.Write);

    void Send(int kind, Action<ZPackage> body)
    {
        var pkg = new ZPackage();
        pkg.Write(kind);
        body(pkg);
        byte[] data = pkg.GetArray();
        try
        {
            lock (_stream) { _stream.Write(BitConverter.GetBytes(data.Length)); _stream.Write(data); }
        }
        catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException) { _closed = true; }
    }

    void ReceiveLoop()
    {
        try
        {
            var header = new byte[4];
            while (true)
            {
                _stream.ReadExactly(header);
                int length = BitConverter.ToInt32(header);
                if (length < 0 || length > 1 << 20) break;
                var data = new byte[length];
                _stream.ReadExactly(data);
                _inbox.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException) { }
        _closed = true;
    }

    public void Dispose() { _closed = true; _client.Close(); }
}

public sealed class ZNetPeer
{
    internal bool m_ready;
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
    public ZRpc m_rpc { get; }
    public long m_uid;
    public ZDOID m_characterID;
    public bool IsReady() => m_ready;
}

/// <summary>The admin list: the platform IDs in a text file, one per line, read again when the file changes.</summary>
public sealed class SyncedList
{
    readonly string _path;
    readonly HashSet<string> _ids = new HashSet<string>(StringComparer.Ordinal);
    DateTime _stamp;

    public SyncedList(string path) { _path = path; }

    public bool Contains(string id)
    {
        DateTime stamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
        if (stamp != _stamp)
        {
            _stamp = stamp; _ids.Clear();
            if (File.Exists(_path))
                foreach (string line in File.ReadAllLines(_path))
                    if (line.Trim().Length > 0) _ids.Add(line.Trim());
        }
        return _ids.Contains(id);
    }
}

/// <summary>The network session: a listen server on loopback, or a client connected to one.</summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly long s_uid = Random.Shared.NextInt64(1, long.MaxValue);
    readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    TcpListener _listener;
    bool _server, _resendAll;
    string _hostName = "";
    SyncedList m_adminList;

    public static long GetUID() => s_uid;
    public bool IsServer() => _server;
    public List<ZNetPeer> GetPeers() => _peers;
    public ZNetPeer GetPeer(long uid) => _peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => _server ? null : _peers.Find(p => true);

    void Awake() { instance = this; }

    /// <summary>Hosts a world on the loopback address; the admin list is adminlist.txt in the game folder.</summary>
    public void StartServer(int port, string hostName)
    {
        _server = true; _hostName = hostName;
        m_adminList = new SyncedList(Path.Combine(Directory.GetCurrentDirectory(), "adminlist.txt"));
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Debug.Log("Server listening on port " + port);
    }

    public void Connect(string host, int port, string hostName)
    {
        _hostName = hostName;
        AddPeer(new TcpClient(host, port));
    }

    bool ListContainsId(SyncedList list, string id)
    {
        int platform = id.IndexOf('_');
        return list.Contains(id) || (platform > 0 && list.Contains(id.Substring(platform + 1)));
    }

    void AddPeer(TcpClient client)
    {
        var peer = new ZNetPeer(new ZRpc(client));
        _peers.Add(peer);
        peer.m_rpc.SendHandshake(s_uid, _hostName, Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
    }

    void Update()
    {
        while (_listener != null && _listener.Pending()) AddPeer(_listener.AcceptTcpClient());
        foreach (var peer in _peers.ToArray())
        {
            while (peer.m_rpc.TryReceive(out var pkg))
            {
                try { Receive(peer, pkg); }
                catch (EndOfStreamException) { Debug.Log("Dropped a malformed package from peer " + peer.m_uid); }
            }
            if (peer.m_rpc.IsConnected()) continue;
            _peers.Remove(peer);
            peer.m_rpc.Dispose();
            Debug.Log("Peer disconnected: " + peer.m_uid);
        }
        ZDOMan.instance.SendChanges(_peers, _resendAll);
        _resendAll = false;
    }

    void Receive(ZNetPeer peer, ZPackage pkg)
    {
        int kind = pkg.ReadInt();
        // A peer becomes ready on its first handshake package with no checks at all; the game's
        // own peer-info exchange checks the version and the server password before it accepts a
        // peer.
        if (kind == ZRpc.Handshake && !peer.m_ready)
        {
            peer.m_uid = pkg.ReadLong();
            peer.m_rpc.GetSocket().m_hostName = pkg.ReadString();
            peer.m_characterID = pkg.ReadZDOID();
            peer.m_ready = _resendAll = true;
            Debug.Log("Peer connected: " + peer.m_uid + " " + peer.m_rpc.GetSocket().GetHostName());
        }
        else if (kind == ZRpc.Routed && peer.m_ready) ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_rpc, pkg.ReadPackage());
        else if (kind == ZRpc.ZdoData && peer.m_ready) ZDOMan.instance.Receive(pkg);
    }

    internal void Send(long target, ZPackage routed)
    {
        var peer = _server ? GetPeer(target) : GetServerPeer();
        if (peer != null && peer.IsReady()) peer.m_rpc.SendRouted(routed);
    }

    void OnDestroy()
    {
        _listener?.Stop();
        foreach (var peer in _peers) peer.m_rpc.Dispose();
        _peers.Clear();
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; }
    }
}

/// <summary>
/// Routed RPCs by name hash. A routed package is: message id, sender uid, target uid, target ZDO,
/// method hash, then the parameters. A client sends everything through its server.
/// </summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<int, Action<long, ZPackage>> _handlers = new Dictionary<int, Action<long, ZPackage>>();
    long _nextMessageId;

    public void Register(string name, Action<long> f) { _handlers[name.GetStableHashCode()] = (sender, pkg) => f(sender); }
    /// <summary>
    /// Only ZPackage parameters are carried here, because each one is read back with ReadPackage
    /// and cast to T; the game's routed RPCs also carry other types such as int, string and bool.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) { _handlers[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)(object)pkg.ReadPackage()); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(++_nextMessageId); pkg.Write(ZNet.GetUID()); pkg.Write(targetPeerID); pkg.Write(ZDOID.None);
        pkg.Write(methodName.GetStableHashCode());
        foreach (object parameter in parameters) pkg.Write((ZPackage)parameter);
        if (targetPeerID != ZNet.GetUID()) { ZNet.instance.Send(targetPeerID, pkg); return; }
        pkg.SetPos(0);
        Dispatch(pkg);
    }

    /// <summary>Every routed package received from a connection comes here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) { Dispatch(pkg); }

    void Dispatch(ZPackage pkg)
    {
        pkg.ReadLong();
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        pkg.ReadZDOID();
        int method = pkg.ReadInt();
        // The game's server forwards a routed call aimed at another peer, and it sends a call
        // aimed at everybody (target 0) to all peers and also runs it itself; this stub runs only
        // packages addressed to its own uid and drops the rest, so client-to-client and broadcast
        // calls never arrive.
        if (target == ZNet.GetUID() && _handlers.TryGetValue(method, out var handler)) handler(sender, pkg);
    }
}

// Stand-in for the game: its binary package, object ids, synced objects (ZDOs) and the string hash.
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensions
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This FNV-1a hash gives other values than the game's own GetStableHashCode, so hashes
            // made here won't match the ones the game stores or sends.
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

/// <summary>A binary package; each Write has the matching Read, in the same order.</summary>
public sealed class ZPackage
{
    readonly MemoryStream _stream;
    readonly BinaryWriter _writer;
    readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public int Size() => (int)_stream.Length;
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) { _stream.Position = pos; }
    public byte[] GetArray() => _stream.ToArray();

    public void Write(bool data) { _writer.Write(data); }
    public void Write(int data) { _writer.Write(data); }
    public void Write(long data) { _writer.Write(data); }
    public void Write(float data) { _writer.Write(data); }
    public void Write(double data) { _writer.Write(data); }
    public void Write(string data) { _writer.Write(data); }
    public void Write(Vector3 v3) { _writer.Write(v3.x); _writer.Write(v3.y); _writer.Write(v3.z); }
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(ZPackage pkg) { var data = pkg.GetArray(); _writer.Write(data.Length); _writer.Write(data); }

    public bool ReadBool() => _reader.ReadBoolean();
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    public ZPackage ReadPackage()
    {
        int length = _reader.ReadInt32();
        if (length < 0 || length > _stream.Length - _stream.Position) throw new EndOfStreamException();
        return new ZPackage(_reader.ReadBytes(length));
    }
}

/// <summary>The id of a synced object: the uid of the process that made it and a number.</summary>
public readonly struct ZDOID
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
}

/// <summary>A synced object: its owner, position and values; changes are sent to the peers.</summary>
public sealed class ZDO
{
    readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
    long _owner;
    Vector3 _position;
    internal bool m_dirty = true;

    public ZDO(ZDOID id, long owner) { m_uid = id; _owner = owner; }

    public ZDOID m_uid { get; }
    public long GetOwner() => _owner;
    public Vector3 GetPosition() => _position;
    public bool GetFloat(int hash, out float value) => _floats.TryGetValue(hash, out value);
    public float GetFloat(int hash, float defaultValue) => _floats.TryGetValue(hash, out var value) ? value : defaultValue;
    public bool GetBool(int hash, bool defaultValue) => _bools.TryGetValue(hash, out var value) ? value : defaultValue;

    public void SetPosition(Vector3 position)
    {
        if (position.x == _position.x && position.y == _position.y && position.z == _position.z) return;
        _position = position; m_dirty = true;
    }

    public void Set(int hash, float value) { _floats[hash] = value; m_dirty = true; }
    public void Set(int hash, bool value) { _bools[hash] = value; m_dirty = true; }

    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(_owner); pkg.Write(_position);
        pkg.Write(_floats.Count);
        foreach (var pair in _floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(_bools.Count);
        foreach (var pair in _bools) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    internal void Read(ZPackage pkg)
    {
        _owner = pkg.ReadLong(); _position = pkg.ReadVector3();
        _floats.Clear(); _bools.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) _floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) _bools[pkg.ReadInt()] = pkg.ReadBool();
    }
}

/// <summary>The world's synced objects: those this process owns, and copies of the peers' ones.</summary>
public sealed class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    uint _nextId;

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++_nextId), ZNet.GetUID());
        zdo.SetPosition(position);
        return _zdos[zdo.m_uid] = zdo;
    }

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Sends each changed object that this process owns to the ready peers.</summary>
    internal void SendChanges(List<ZNetPeer> peers, bool all)
    {
        foreach (var zdo in _zdos.Values)
        {
            if (zdo.GetOwner() != ZNet.GetUID() || !(zdo.m_dirty || all)) continue;
            zdo.m_dirty = false;
            foreach (var peer in peers) if (peer.IsReady()) peer.m_rpc.SendZDO(zdo);
        }
    }

    internal void Receive(ZPackage pkg)
    {
        var id = pkg.ReadZDOID();
        // The game keeps revision numbers and skips data older than its own copy; this stub has
        // none, so every package overwrites the local copy, even of an object this process owns,
        // and the owner read from the package replaces the 0 given here.
        if (!_zdos.TryGetValue(id, out var zdo)) _zdos[id] = zdo = new ZDO(id, 0);
        zdo.Read(pkg);
    }
}

/*
 * Stand-in for the game server's network layer (not the real game): peers and their characters,
 * the byte packages, routed RPCs that reach the handler registered under their name, and the
 * server's save and shutdown steps. The methods that src/ patches with Harmony are kept out of
 * inlining. The host connects peers and feeds the RPCs that would come from clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Same number for the same text in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        uint h = 2166136261;
        foreach (char c in s) h = (h ^ c) * 16777619;
        return (int)h;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long m_userID;
    public uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public bool IsNone() => m_userID == 0 && m_id == 0;
    public bool Equals(ZDOID o) => m_userID == o.m_userID && m_id == o.m_id;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }
    public byte[] GetArray() => _stream.ToArray();
    public void Write(int v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(ZDOID v) { _writer.Write(v.m_userID); _writer.Write(v.m_id); }
    public int ReadInt() => _reader.ReadInt32();
    public float ReadSingle() => _reader.ReadSingle();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    /// <summary>Writes RPC arguments by their type.</summary>
    internal void WriteAll(object[] args)
    {
        foreach (var a in args)
            switch (a)
            {
                case int i: Write(i); break;
                case string s: Write(s); break;
                case Vector3 v: Write(v); break;
                case ZDOID z: Write(z); break;
                case HitData h: h.Serialize(this); break;
                default: throw new ArgumentException("RPC argument type " + a?.GetType());
            }
    }
    internal object Read(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(string)) return ReadString();
        throw new ArgumentException("RPC argument type " + t);
    }
}

public class ZRpc { }

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZRpc m_rpc = new ZRpc();
    public ZDOID m_characterID = ZDOID.None;
    public ZNetPeer(long uid, string playerName) { m_uid = uid; m_playerName = playerName; }
}

public class ZNet
{
    public static ZNet instance;
    private readonly bool _server;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    /// <summary>A dedicated server logs, as the real one does, the line of its opening to players.</summary>
    public ZNet(bool server)
    {
        instance = this;
        _server = server;
        if (server) Debug.Log("Opened Steam server");
    }
    public bool IsServer() => _server;
    public List<ZNetPeer> GetPeers() => _peers;
    public ZNetPeer GetPeer(long uid) => _peers.Find(p => p.m_uid == uid);
    public void AddPeer(ZNetPeer peer) => _peers.Add(peer);

    /// <summary>A client tells which character it now controls (at join and after each respawn).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        var peer = _peers.Find(p => p.m_rpc == rpc);
        if (peer != null) peer.m_characterID = characterID;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => _peers.Remove(peer);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync) => Debug.Log("World saved");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => SaveWorld(true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>Peer id of this process.</summary>
    public readonly long m_id;
    private readonly Dictionary<int, Action<long, ZPackage>> _handlers = new Dictionary<int, Action<long, ZPackage>>();

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
        public RoutedRPCData(long sender, ZDOID target, string method, params object[] args)
        {
            m_senderPeerID = sender; m_targetZDO = target; m_methodHash = method.GetStableHashCode();
            m_parameters.WriteAll(args);
        }
    }

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler)
        => _handlers[name.GetStableHashCode()] = (sender, p) => handler(sender, (T1)p.Read(typeof(T1)), (T2)p.Read(typeof(T2)), (T3)p.Read(typeof(T3)));

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => RouteRPC(new RoutedRPCData(m_id, ZDOID.None, methodName, parameters));

    /// <summary>Every routed call passes here, and this process then handles it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData rpcData) => HandleRoutedRPC(rpcData);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (_handlers.TryGetValue(data.m_methodHash, out var h)) h(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
    }
}

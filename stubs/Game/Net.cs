// Stand-in for the game (Valheim): object ids, binary packages and the network (ZNet, ZRoutedRpc)
// — a host and its clients in separate processes over loopback TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    // RPC parameters travel as values of known types, read back by the handler's parameter type.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case Vector3 v: Write(v); break;
            case ZDOID z: Write(z); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("ZPackage can't write " + o?.GetType());
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage can't read " + t);
    }
}

// One TCP connection. A reader thread queues whole packets for the main thread.
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    private readonly TcpClient m_client;
    private readonly BinaryReader m_in;
    private readonly BinaryWriter m_out;

    internal ZNetPeer(TcpClient client)
    {
        m_client = client;
        m_in = new BinaryReader(client.GetStream());
        m_out = new BinaryWriter(client.GetStream());
    }

    // Each packet goes with its length first.
    internal void Send(ZPackage pkg)
    {
        var data = pkg.GetArray();
        try { lock (m_out) { m_out.Write(data.Length); m_out.Write(data); m_out.Flush(); } }
        catch (Exception) { }  // a broken link is noticed by the reader
    }

    internal byte[] Receive()
    {
        int len = m_in.ReadInt32();
        var data = m_in.ReadBytes(len);
        return data.Length == len ? data : throw new EndOfStreamException();
    }

    internal void StartReading(ConcurrentQueue<(ZNetPeer, byte[])> queue)
    {
        new Thread(() =>
        {
            try { while (true) queue.Enqueue((this, Receive())); }
            catch (Exception) { queue.Enqueue((this, null)); }
        }) { IsBackground = true }.Start();
    }

    internal void Close() { try { m_client.Close(); } catch (Exception) { } }
}

public class ZNet : MonoBehaviour
{
    private const int Hello = 1, Welcome = 2, Rpc = 3;

    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<(ZNetPeer, byte[])> m_queue = new ConcurrentQueue<(ZNetPeer, byte[])>();
    private long m_uid, m_serverUid;
    private bool m_isServer = true;
    private double m_timeBase;
    private float m_startTime;
    private TcpListener m_listener;

    private void Awake()
    {
        instance = this;
        var rnd = new System.Random();
        m_uid = ((long)rnd.Next(1, int.MaxValue) << 20) + rnd.Next(1 << 20);
        m_serverUid = m_uid;
        m_startTime = Time.time;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public long GetServerUID() => m_serverUid;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public double GetTimeSeconds() => m_timeBase + (Time.time - m_startTime);

    internal void StartHost(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        System.Console.WriteLine("[Net] host listening on 127.0.0.1:" + port);
        var listener = m_listener;
        new Thread(() =>
        {
            try { while (true) new ZNetPeer(listener.AcceptTcpClient()).StartReading(m_queue); }
            catch (Exception) { }  // listener stopped
        }) { IsBackground = true }.Start();
    }

    // Connects and finishes the handshake before returning: the client takes the host's uid and time.
    internal void Connect(int port, string playerName)
    {
        m_isServer = false;
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        client.ReceiveTimeout = 10000;
        var host = new ZNetPeer(client);
        var hello = new ZPackage();
        hello.Write(Hello);
        hello.Write(m_uid);
        hello.Write(playerName);
        host.Send(hello);
        var reply = new ZPackage(host.Receive());
        if (reply.ReadInt() != Welcome) throw new IOException("bad handshake");
        host.m_uid = m_serverUid = reply.ReadLong();
        m_timeBase = reply.ReadDouble();
        m_startTime = Time.time;
        client.ReceiveTimeout = 0;
        m_peers.Add(host);
        host.StartReading(m_queue);
        System.Console.WriteLine("[Net] joined host " + host.m_uid + " on 127.0.0.1:" + port);
    }

    private void Update()
    {
        while (m_queue.TryDequeue(out var item))
        {
            var (peer, data) = item;
            if (data == null) { Drop(peer); continue; }
            var pkg = new ZPackage(data);
            var type = pkg.ReadInt();
            if (type == Hello && m_isServer)
            {
                peer.m_uid = pkg.ReadLong();
                peer.m_playerName = pkg.ReadString();
                var welcome = new ZPackage();
                welcome.Write(Welcome);
                welcome.Write(m_uid);
                welcome.Write(GetTimeSeconds());
                peer.Send(welcome);
                m_peers.Add(peer);
                System.Console.WriteLine("[Net] client " + peer.m_uid + " connected");
            }
            else if (type == Rpc && m_peers.Contains(peer))
            {
                ZRoutedRpc.instance?.Route(pkg.ReadLong(), pkg.ReadLong(), pkg.ReadString(), pkg.ReadPackage(), peer);
            }
        }
    }

    private void Drop(ZNetPeer peer)
    {
        peer.Close();
        if (!m_peers.Remove(peer)) return;
        System.Console.WriteLine(m_isServer ? "[Net] client " + peer.m_uid + " disconnected" : "[Net] host disconnected");
    }

    internal void Send(ZNetPeer peer, long sender, long target, string method, ZPackage args)
    {
        var pkg = new ZPackage();
        pkg.Write(Rpc);
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(args);
        peer.Send(pkg);
    }

    public void Shutdown()
    {
        m_listener?.Stop();
        m_listener = null;
        foreach (var peer in m_peers) peer.Close();
        m_peers.Clear();
    }

    private void OnDestroy()
    {
        Shutdown();
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> handler)
        => m_functions[name] = (sender, args) => handler(sender, (T)args.ReadObject(typeof(T)));

    // Without a target the call goes to the server.
    public void InvokeRoutedRPC(string method, params object[] parameters)
        => InvokeRoutedRPC(ZNet.instance.GetServerUID(), method, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var p in parameters) args.WriteObject(p);
        Route(ZNet.instance.GetUID(), targetPeerID, method, args, null);
    }

    // Everybody: handled here and passed on to every other peer (a client's peer is the host, which
    // delivers and forwards). A uid: that peer, through the host.
    internal void Route(long sender, long target, string method, ZPackage args, ZNetPeer from)
    {
        var net = ZNet.instance;
        if (target == Everybody || target == net.GetUID()) Handle(sender, method, args);
        if (target == net.GetUID()) return;
        foreach (var peer in net.m_peers.ToArray())
            if (peer != from && (target == Everybody || target == peer.m_uid || !net.IsServer()))
                net.Send(peer, sender, target, method, args);
    }

    private void Handle(long sender, string method, ZPackage args)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;  // unknown methods are ignored
        try { f(sender, new ZPackage(args.GetArray())); }
        catch (Exception e) { System.Console.WriteLine("[Net] RPC " + method + " failed: " + e); }
    }
}

public class ZNetView : MonoBehaviour
{
    private static readonly Dictionary<ZDOID, ZNetView> s_views = new Dictionary<ZDOID, ZNetView>();
    private static uint s_nextId;
    public ZDOID m_zdoid;

    private void Awake()
    {
        m_zdoid = new ZDOID(ZNet.instance ? ZNet.instance.GetUID() : 0, ++s_nextId);
        s_views[m_zdoid] = this;
    }

    private void OnDestroy() => s_views.Remove(m_zdoid);

    public ZDOID GetZDOID() => m_zdoid;
    internal static ZNetView Find(ZDOID id) => s_views.TryGetValue(id, out var v) && v ? v : null;
}

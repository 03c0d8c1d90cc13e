// Stand-in for the game (Valheim): ids, packages and the network, over loopback TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public record struct ZDOID(long UserID, uint ID);

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }

    public void Write(ZPackage v)
    {
        var data = v.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(ReadInt()));

    /// <summary>
    /// Only ZPackage and string arguments are handled; any other object is cast to string and
    /// throws InvalidCastException, whereas the game's RPC serializer also takes numbers, vectors,
    /// ZDOIDs and more. Register&lt;T&gt; decodes through ReadObject, so its T has the same limit.
    /// </summary>
    internal void WriteObject(object o)
    {
        if (o is ZPackage p) Write(p);
        else Write((string)o);
    }

    internal object ReadObject(Type t) => t == typeof(ZPackage) ? ReadPackage() : (object)ReadString();
}

public class ZNetPeer
{
    public long m_uid;
    private readonly TcpClient m_client;
    private readonly BinaryReader m_in;
    private readonly BinaryWriter m_out;

    internal ZNetPeer(TcpClient client)
    {
        m_client = client;
        m_in = new BinaryReader(client.GetStream());
        m_out = new BinaryWriter(client.GetStream());
    }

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

    internal void Close() => m_client.Close();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new();
    private readonly ConcurrentQueue<(ZNetPeer, byte[])> m_queue = new();
    private long m_uid, m_serverUid;
    private bool m_isServer = true;
    private double m_timeBase;
    private float m_startTime;
    private TcpListener m_listener;

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().Next(1, int.MaxValue);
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
        new Thread(() =>
        {
            try { while (true) new ZNetPeer(m_listener.AcceptTcpClient()).StartReading(m_queue); }
            catch (Exception) { }  // listener stopped
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Unlike the game, which connects through its own platform sockets, a client here joins a host
    /// on this machine only and blocks until the host's welcome reply arrives.
    /// </summary>
    internal void Connect(int port)
    {
        m_isServer = false;
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var host = new ZNetPeer(client);
        var hello = new ZPackage();
        hello.Write(m_uid);
        host.Send(hello);
        var reply = new ZPackage(host.Receive());
        host.m_uid = m_serverUid = reply.ReadLong();
        m_timeBase = reply.ReadDouble();
        m_startTime = Time.time;
        m_peers.Add(host);
        host.StartReading(m_queue);
        System.Console.WriteLine("[Net] joined host " + host.m_uid + " on 127.0.0.1:" + port);
    }

    // A new client's first packet is its uid.
    private void Update()
    {
        while (m_queue.TryDequeue(out var item))
        {
            var (peer, data) = item;
            if (data == null)
            {
                peer.Close();
                if (m_peers.Remove(peer))
                    System.Console.WriteLine(m_isServer ? "[Net] client " + peer.m_uid + " disconnected" : "[Net] host disconnected");
                continue;
            }
            var pkg = new ZPackage(data);
            if (m_peers.Contains(peer))
            {
                ZRoutedRpc.instance?.Route(pkg.ReadLong(), pkg.ReadLong(), pkg.ReadString(), pkg.ReadPackage(), peer);
                continue;
            }
            peer.m_uid = pkg.ReadLong();
            var welcome = new ZPackage();
            welcome.Write(m_uid);
            welcome.Write(GetTimeSeconds());
            peer.Send(welcome);
            m_peers.Add(peer);
            System.Console.WriteLine("[Net] client " + peer.m_uid + " connected");
        }
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers) peer.Close();
        m_peers.Clear();
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();

    public void Register<T>(string name, Action<long, T> handler)
        => m_functions[name] = (sender, args) => handler(sender, (T)args.ReadObject(typeof(T)));

    public void InvokeRoutedRPC(string method, params object[] parameters)
        => InvokeRoutedRPC(ZNet.instance.GetServerUID(), method, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var p in parameters) args.WriteObject(p);
        Route(ZNet.instance.GetUID(), targetPeerID, method, args, null);
    }

    // A client's one peer is the host.
    internal void Route(long sender, long target, string method, ZPackage args, ZNetPeer from)
    {
        var net = ZNet.instance;
        if ((target == Everybody || target == net.GetUID()) && m_functions.TryGetValue(method, out var f))
        {
            try { f(sender, new ZPackage(args.GetArray())); }
            catch (Exception e) { System.Console.WriteLine("[Net] RPC " + method + " failed: " + e); }
        }
        if (target == net.GetUID()) return;
        var pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(args);
        foreach (var peer in net.m_peers)
            if (peer != from && (target == Everybody || target == peer.m_uid || !net.IsServer()))
                peer.Send(pkg);
    }
}

public class ZNetView : MonoBehaviour
{
    internal static readonly Dictionary<ZDOID, ZNetView> s_views = new();
    private static uint s_nextId;
    public ZDOID m_zdoid;

    private void Awake()
    {
        // In the game, a view's id comes from its ZDO and is shared by all peers. Here each view
        // takes a new id from this process's uid and a local counter, so the same object has no
        // common id across peers.
        m_zdoid = new ZDOID(ZNet.instance ? ZNet.instance.GetUID() : 0, ++s_nextId);
        s_views[m_zdoid] = this;
    }

    private void OnDestroy() => s_views.Remove(m_zdoid);
}

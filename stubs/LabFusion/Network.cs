// Stand-in for LabFusion's network layer (not rebuilt): messages between the game processes of one
// machine over a loopback TCP connection. The host has small id 0, clients 1, 2, ... in the order
// they join. What arrives is queued by the socket threads and handled on the main thread in Pump.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;

namespace LabFusion.Network;

public enum NetworkChannel { Reliable }
public enum CommonMessageRoutes { ReliableToOtherClients }

public static class NetworkInfo
{
    public static bool HasServer => Loopback.Connected;
    public static bool IsHost => Loopback.Connected && Loopback.Hosting;
}

public static class Net
{
    /// <summary>Marks a handler whose messages are skipped while a level loads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SkipHandleWhileLoading : Attribute { }
}

public sealed class ReceivedMessage(byte? sender, byte[] bytes)
{
    public byte? Sender { get; } = sender;
    public byte[] Bytes { get; } = bytes;
}

public sealed class NetMessage : IDisposable
{
    internal string Handler = "";
    internal byte[] Bytes = [];
    internal byte Sender;
    public static NetMessage ModuleCreate<T>(byte[] bytes, CommonMessageRoutes route, byte sender) where T : ModuleMessageHandler =>
        new() { Handler = typeof(T).FullName!, Bytes = bytes, Sender = sender };
    public void Dispose() { }
}

public static class MessageSender
{
    /// <summary>From the host, to every client but the one named (and to the host's own handler when selfHandle is set).</summary>
    public static void BroadcastMessageExcept(byte except, NetworkChannel channel, NetMessage message, bool selfHandle)
    {
        if (!NetworkInfo.IsHost) { SendToServer(channel, message); return; }
        Loopback.Broadcast(message.Sender, message.Handler, message.Bytes, except);
        if (selfHandle) ModuleMessageManager.Deliver(message.Sender, message.Handler, message.Bytes);
    }

    /// <summary>From a client to the server, which handles it and passes it on to the other clients.</summary>
    public static void SendToServer(NetworkChannel channel, NetMessage message)
    {
        if (NetworkInfo.IsHost) ModuleMessageManager.Deliver(message.Sender, message.Handler, message.Bytes);
        else Loopback.SendMessage(Loopback.Server, message.Sender, message.Handler, message.Bytes);
    }
}

/// <summary>One end of a TCP connection; frames are a length, a kind byte and the kind's fields.</summary>
internal sealed class Peer(TcpClient client)
{
    public const byte Hello = 0, Welcome = 1, Joined = 2, Left = 3, Message = 4, Closed = 255;
    private readonly Stream stream = client.GetStream();
    public byte Id;
    public string Name = "";

    public void Send(byte kind, Action<BinaryWriter> fields)
    {
        using var buffer = new MemoryStream();
        using (var w = new BinaryWriter(buffer)) { w.Write(kind); fields(w); }
        var frame = buffer.ToArray();
        try { lock (stream) { stream.Write(BitConverter.GetBytes(frame.Length)); stream.Write(frame); } }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { Close(); }
    }

    /// <summary>Blocks for the next frame; null once the connection is closed.</summary>
    public BinaryReader? Read()
    {
        try
        {
            var length = new byte[4];
            stream.ReadExactly(length);
            var frame = new byte[BitConverter.ToInt32(length)];
            stream.ReadExactly(frame);
            return new(new MemoryStream(frame));
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException) { return null; }
    }

    public void Close() => client.Close();
}

public static class Loopback
{
    private static readonly ConcurrentQueue<(Peer From, byte Kind, BinaryReader? Fields)> inbox = new();
    private static readonly Dictionary<byte, Peer> clients = [];
    private static readonly Dictionary<byte, string> players = [];
    private static TcpListener? listener;
    private static byte nextId;
    internal static Peer? Server;
    public static bool Connected { get; private set; }
    public static bool Hosting { get; private set; }
    public static byte LocalId { get; private set; }
    public static int Port => (listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;

    internal static string? PlayerName(byte id) { lock (players) return Connected ? players.GetValueOrDefault(id) : null; }

    /// <summary>Starts a server on 127.0.0.1 (port 0 takes a free one) with this player as id 0.</summary>
    public static void Host(int port, string name)
    {
        Leave();
        listener = new(IPAddress.Loopback, port);
        listener.Start();
        lock (players) { players[0] = name; nextId = 1; }
        LocalId = 0; Hosting = Connected = true;
        new Thread(Accept) { IsBackground = true }.Start(listener);
        MultiplayerHooking.StartedServer();
    }

    /// <summary>Connects to a server on 127.0.0.1 and waits for its welcome.</summary>
    public static void Join(int port, string name)
    {
        Leave();
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var server = new Peer(client);
        server.Send(Peer.Hello, w => w.Write(name));
        if (server.Read() is not { } welcome || welcome.ReadByte() != Peer.Welcome) { server.Close(); throw new IOException("The server did not answer."); }
        LocalId = welcome.ReadByte();
        lock (players) for (int n = welcome.ReadByte(); n > 0; n--) players[welcome.ReadByte()] = welcome.ReadString();
        Server = server; Hosting = false; Connected = true;
        new Thread(() => Listen(server)) { IsBackground = true }.Start();
        MultiplayerHooking.JoinedServer();
    }

    public static void Leave()
    {
        if (!Connected) return;
        Connected = Hosting = false;
        listener?.Stop(); listener = null;
        Server?.Close(); Server = null;
        lock (players)
        {
            foreach (var client in clients.Values) client.Close();
            clients.Clear(); players.Clear();
        }
        MultiplayerHooking.Disconnected();
    }

    private static void Accept(object? state)
    {
        var server = (TcpListener)state!;
        while (true)
        {
            Peer peer;
            try { peer = new(server.AcceptTcpClient()); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            new Thread(() => Greet(peer)) { IsBackground = true }.Start();
        }
    }

    // The handshake runs on the connection's thread, so a client is welcomed while the host waits
    // for input; the host raises OnPlayerJoined in its next frame.
    private static void Greet(Peer peer)
    {
        if (peer.Read() is not { } hello || hello.ReadByte() != Peer.Hello) { peer.Close(); return; }
        peer.Name = hello.ReadString();
        lock (players)
        {
            if (!Hosting) { peer.Close(); return; }
            peer.Id = nextId++;
            foreach (var other in clients.Values) other.Send(Peer.Joined, w => { w.Write(peer.Id); w.Write(peer.Name); });
            peer.Send(Peer.Welcome, w =>
            {
                w.Write(peer.Id); w.Write((byte)(players.Count + 1));
                foreach (var (id, name) in players.Append(new(peer.Id, peer.Name))) { w.Write(id); w.Write(name); }
            });
            clients[peer.Id] = peer;
            players[peer.Id] = peer.Name;
        }
        inbox.Enqueue((peer, Peer.Joined, null));
        Listen(peer);
    }

    private static void Listen(Peer peer)
    {
        while (peer.Read() is { } frame) inbox.Enqueue((peer, frame.ReadByte(), frame));
        inbox.Enqueue((peer, Peer.Closed, null));
    }

    internal static void SendMessage(Peer? to, byte sender, string handler, byte[] bytes) =>
        to?.Send(Peer.Message, w => { w.Write(sender); w.Write(handler); w.Write(bytes.Length); w.Write(bytes); });
    internal static (byte Sender, string Handler, byte[] Bytes) ReadMessage(BinaryReader fields) =>
        (fields.ReadByte(), fields.ReadString(), fields.ReadBytes(fields.ReadInt32()));

    internal static void Broadcast(byte sender, string handler, byte[] bytes, byte except)
    {
        lock (players) foreach (var (id, client) in clients) if (id != except) SendMessage(client, sender, handler, bytes);
    }

    /// <summary>Handles on the main thread what the connections received since the last frame.</summary>
    public static void Pump()
    {
        while (inbox.TryDequeue(out var item))
        {
            var (from, kind, fields) = item;
            // What an earlier session's connection left behind is dropped.
            bool current; lock (players) current = Connected && (Hosting ? clients.ContainsValue(from) : from == Server);
            if (!current) continue;
            if (Hosting) HandleAtServer(from, kind, fields);
            else HandleAtClient(kind, fields);
        }
    }

    private static void HandleAtServer(Peer from, byte kind, BinaryReader? fields)
    {
        switch (kind)
        {
            case Peer.Joined: MultiplayerHooking.PlayerJoined(new(from.Id, from.Name)); break;
            case Peer.Message:
                // The sender is the connection's own id, whatever the frame claims.
                var (_, handler, bytes) = ReadMessage(fields!);
                ModuleMessageManager.Deliver(from.Id, handler, bytes);
                Broadcast(from.Id, handler, bytes, from.Id);
                break;
            case Peer.Closed:
                lock (players)
                {
                    clients.Remove(from.Id); players.Remove(from.Id);
                    foreach (var other in clients.Values) other.Send(Peer.Left, w => w.Write(from.Id));
                }
                MultiplayerHooking.PlayerLeft(new(from.Id, from.Name));
                break;
        }
    }

    private static void HandleAtClient(byte kind, BinaryReader? fields)
    {
        switch (kind)
        {
            case Peer.Joined:
                byte id = fields!.ReadByte(); string name = fields.ReadString();
                lock (players) players[id] = name;
                MultiplayerHooking.PlayerJoined(new(id, name));
                break;
            case Peer.Left:
                byte gone = fields!.ReadByte(); string? goneName;
                lock (players) { goneName = players.GetValueOrDefault(gone); players.Remove(gone); }
                if (goneName != null) MultiplayerHooking.PlayerLeft(new(gone, goneName));
                break;
            case Peer.Message:
                var message = ReadMessage(fields!);
                ModuleMessageManager.Deliver(message.Sender, message.Handler, message.Bytes);
                break;
            case Peer.Closed: Leave(); break;
        }
    }
}

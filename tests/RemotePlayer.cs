/*
 * Connects to the host's loopback port, sends a Hello with the player's name and takes its id from
 * the Welcome reply. A background thread then decodes each Message frame into Received until Read
 * returns null. Send wraps commands in packets under one epoch, with a sequence that rises by one
 * per packet and the scene "Test" that Game sets. SendBytes lets tests send raw or malformed data.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using LabFusion.Network;

namespace NeonTracers.Tests;

/// <summary>Another player's game on the loopback connection, speaking the LabFusion stand-in's frames.</summary>
internal sealed class RemotePlayer : IDisposable
{
    private readonly Peer peer;
    private readonly Guid epoch = Guid.NewGuid();
    private ulong sequence;
    public readonly byte Id;
    public readonly ConcurrentQueue<VisualPacket> Received = new();

    public RemotePlayer(string name, int port)
    {
        peer = new(new TcpClient("127.0.0.1", port));
        peer.Send(Peer.Hello, w => w.Write(name));
        var welcome = peer.Read()!;
        // Skips the frame's type byte; the next byte is this player's id.
        welcome.ReadByte();
        Id = welcome.ReadByte();
        new Thread(() =>
        {
            while (peer.Read() is { } frame)
                if (frame.ReadByte() == Peer.Message) Received.Enqueue(VisualProtocol.Decode(Loopback.ReadMessage(frame).Bytes));
        }) { IsBackground = true }.Start();
    }

    public IEnumerable<VisualCommand> Commands => Received.SelectMany(p => p.Commands);
    public bool Has(VisualOp op) => Commands.Any(c => c.Op == op);

    public void Send(params VisualCommand[] commands) => SendBytes(VisualProtocol.Encode(new(epoch, ++sequence, commands, "Test")));
    public void SendBytes(byte[] bytes) => Loopback.SendMessage(peer, Id, typeof(TracerFusionMessage).FullName!, bytes);

    public void Dispose() => peer.Close();
}

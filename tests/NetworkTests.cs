/*
 * Runs the mod's Fusion side over Loopback. HostWithBob makes this process the host as Alice and
 * connects a RemotePlayer as Bob. Bob's received packets show what the mod sends, and commands
 * sent through him are what the mod replays. Game.Until polls frames because Bob's packets arrive
 * on his own thread. The last two tests call FusionBridge directly to check its size, budget and
 * backlog limits.
 */
using System.Net;
using System.Net.Sockets;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using UnityEngine;

namespace NeonTracers.Tests;

/// <summary>Jobs 8 to 10: the mod hosts in this process and a RemotePlayer plays the other game.</summary>
public class NetworkTests
{
    /// <summary>
    /// Bob's settings. Job9 expects their 0.05 width and red colour, an outer glow end green of
    /// 0.025 as in Job2, on the replayed tracer.
    /// </summary>
    private static readonly VisualSettings Red = new(true, true, true, 1, 1, 12, .05f, 1, 25);

    private static RemotePlayer HostWithBob()
    {
        Loopback.Host(0, "Alice");
        Game.Frames(5);
        return new("Bob", Loopback.Port);
    }

    private static string[] PlayerPage()
    {
        // Presses refresh first so the page lists the players connected at that moment.
        Game.Menu<FunctionElement>("Refresh player settings").Press();
        return Game.Menu<Page>("Fusion player settings").Elements.Select(e => e.Name).ToArray();
    }

    [Fact]
    public void Job8_TheHostSendsItsSettingsAndEachTracedShot()
    {
        using var game = new Game(saved: "VisualRicochets = False\nColor = Red\n");
        using var bob = HostWithBob();
        // After Bob joins, the host asks for his settings and sends its own, with Red saved as
        // colour 1.
        Game.Until(() => bob.Has(VisualOp.RequestSettings) && bob.Has(VisualOp.Settings), 30);
        Assert.Equal(1, bob.Commands.First(c => c.Op == VisualOp.Settings).Settings.Color);

        // A gun held by another rig fires and draws nothing.
        Game.GunHeldBy(new GameObject("OtherRig").AddComponent<RigManager>()).Fire();
        Game.Frames(1);
        Assert.Empty(Game.Lines);

        game.Fire();
        Game.Until(() => bob.Has(VisualOp.Stop));
        // One traced shot arrives as a Spawn, then Points, then a Stop, all with one id.
        var shot = bob.Commands.Where(c => c.Op is VisualOp.Spawn or VisualOp.Point or VisualOp.Stop).ToArray();
        Assert.Equal(VisualOp.Spawn, shot[0].Op);
        Assert.Contains(shot, c => c.Op == VisualOp.Point);
        Assert.Equal(VisualOp.Stop, shot[^1].Op);
        Assert.Single(shot.Select(c => c.Id).Distinct());
        // Every packet carries the scene barcode that Game set and a single epoch. The sequence
        // numbers arrive in order.
        var packets = bob.Received.ToArray();
        Assert.All(packets, p => Assert.Equal(("Test", packets[0].Epoch), (p.Scene, p.Epoch)));
        Assert.Equal(packets.Select(p => p.Sequence).Order(), packets.Select(p => p.Sequence));
    }

    [Fact]
    public async Task Job8_AClientSendsToTheServer()
    {
        using var game = new Game(saved: "VisualRicochets = False\n");
        // A raw listener plays the host, so this process joins as a client instead.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var accepted = Task.Run(() =>
        {
            // Reads Bob's hello and answers with a welcome. RemotePlayer reads the welcome's first
            // payload byte as the joiner's id, which gives Bob 1, the sender that the check below
            // expects.
            var alice = new Peer(server.AcceptTcpClient());
            alice.Read();
            alice.Send(Peer.Welcome, w => { w.Write((byte)1); w.Write((byte)2); w.Write((byte)0); w.Write("Alice"); w.Write((byte)1); w.Write("Bob"); });
            return alice;
        });
        Loopback.Join(((IPEndPoint)server.LocalEndpoint).Port, "Bob");
        var host = await accepted;
        game.Fire();
        // Twenty frames leave the shot's frames waiting in the socket. The task then reads until a
        // Stop and must finish within 5 s.
        Game.Frames(20);
        var ops = new List<VisualOp>();
        var reading = Task.Run(() =>
        {
            while (!ops.Contains(VisualOp.Stop) && host.Read() is { } frame && frame.ReadByte() == Peer.Message)
            {
                var message = Loopback.ReadMessage(frame);
                Assert.Equal(1, message.Sender);
                ops.AddRange(VisualProtocol.Decode(message.Bytes).Commands.Select(c => c.Op));
            }
        });
        await reading.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains(VisualOp.Spawn, ops);
        Assert.Contains(VisualOp.Stop, ops);
        server.Stop();
    }

    [Fact]
    public void Job9_AnotherPlayersShotsAreReplayedWithTheirSettingsUntilRemoved()
    {
        using var game = new Game();
        using var bob = HostWithBob();
        // Sends Bob's settings and a shot that spawns at (0, 1, 0) and passes z 20 at 0.5 s and z
        // 40 at 1 s, then waits for its three lines.
        void Shot(uint id)
        {
            bob.Send(new(VisualOp.Settings, Settings: Red), new(VisualOp.Spawn, id, 0, new(0, 1, 0), Red),
                new(VisualOp.Point, id, .5f, new(0, 1, 20)), new(VisualOp.Point, id, 1, new(0, 1, 40)));
            Game.Until(() => Game.Lines.Length == 3);
        }
        Shot(1);
        Game.Frames(30);
        Assert.Equal(.05f, Game.Core.startWidth);
        Assert.Equal(.025f, Game.Lines[0].endColor.g, 3);
        // After 30 frames the head is still short of the z 20 point, so the replay has not jumped
        // to the last point.
        Assert.InRange(Game.Points(Game.Core)[^1].z, 4, 12);

        // Two malformed messages and a valid packet for another scene change nothing. Bob's
        // settings request is still answered, the tracer stays and the log holds one Ignored line.
        bob.SendBytes([3, 1, 2]);
        bob.SendBytes([9]);
        bob.SendBytes(VisualProtocol.Encode(new(Guid.NewGuid(), 1, [new(VisualOp.Spawn, 2, 0, default, Red)], "Elsewhere")));
        Game.Until(() => bob.Has(VisualOp.Settings));
        var answered = bob.Received.Count;
        bob.Send(new VisualCommand(VisualOp.RequestSettings));
        Game.Until(() => bob.Received.Skip(answered).Any(p => p.Commands.Any(c => c.Op == VisualOp.Settings)), 30);
        Assert.Equal(3, Game.Lines.Length);
        Assert.Single(game.Log.ToString().Split('\n'), l => l.Contains("Ignored tracer network data"));

        // A Clear, settings with tracing off, and Bob disconnecting each remove his tracer.
        bob.Send(new VisualCommand(VisualOp.Clear));
        Game.Until(() => Game.Lines.Length == 0, 30);
        Shot(3);
        bob.Send(new VisualCommand(VisualOp.Settings, Settings: Red with { Enabled = false }));
        Game.Until(() => Game.Lines.Length == 0, 30);
        Shot(4);
        bob.Dispose();
        Game.Until(() => Game.Lines.Length == 0, 30);
    }

    [Fact]
    public void Job10_ThePlayerPageShowsEachConnectedPlayersSettings()
    {
        using var game = new Game();
        Assert.Equal(["Refresh player settings", "Solo (Fusion installed)"], PlayerPage());
        using var bob = HostWithBob();
        bob.Send(new VisualCommand(VisualOp.Settings, Settings: new(true, false, true, 3, 2, 30, .05f, 4, 40, false, true, 2.5f)));
        // Colour 3 and style 2 read Cyan / Long, width prints with three decimals, and every N,
        // start distance and chance follow.
        Game.Until(() => PlayerPage().Length > 2);
        Assert.Equal(["Refresh player settings", "Fusion connected", "Bob: Tracers on", "Cyan / Long / brightness 30",
            "Width 0.050 / every 4", "Start distance: 2.5 m", "Ricochets: 40%"], PlayerPage());
    }

    [Fact]
    public void FusionBridgeDropsOversizePacketsAndPacketsOverTheSendersBudgetUnread()
    {
        using var game = new Game();
        Loopback.Host(0, "Alice");
        // A 12001-byte message is dropped before decoding, since no Ignored line appears.
        FusionBridge.Receive(5, new byte[12001]);
        Assert.DoesNotContain("Ignored", game.Log.ToString());
        // 64 settings commands make 1440 bytes, so 22 packets fit the 32768-byte budget and the 23rd does not.
        var epoch = Guid.NewGuid();
        for (int n = 1; n <= 23; n++)
            FusionBridge.Receive(5, VisualProtocol.Encode(new(epoch, (ulong)n, Enumerable.Repeat(new VisualCommand(VisualOp.Settings, Settings: Red with { Brightness = n }), 64).ToArray(), "Test")));
        // The last settings applied came from packet 22, so the 23rd was dropped.
        Assert.Contains("Red / Standard / brightness 22", PlayerPage());
    }

    [Fact]
    public void FusionBridgeReplacesABacklogOf512CommandsWithOneClear_AndSendsAtMost64APacket()
    {
        using var game = new Game();
        using var bob = HostWithBob();
        Game.Until(() => bob.Has(VisualOp.Settings));
        // 600 queued Points exceed the 512-command backlog. The wait ends once a Clear and a
        // packet under 64 commands have arrived.
        for (int i = 0; i < 600; i++) FusionBridge.Queue(new(VisualOp.Point, 1, .1f));
        Game.Until(() => bob.Has(VisualOp.Clear) && bob.Received.Last().Commands.Length < 64);
        var afterClear = bob.Commands.SkipWhile(c => c.Op != VisualOp.Clear).ToArray();
        Assert.InRange(afterClear.Length, 2, 100);
        Assert.All(bob.Received, p => Assert.InRange(p.Commands.Length, 1, 64));
    }
}

/*
 * Checks the mod's rules directly with System.Numerics vectors. Only the preference tests load the
 * mod through Game. The cases pin the thresholds the job tests rely on: which rounds trace,
 * ricochet chance and direction, the launch segment, the packet format, and how a remote player's
 * packets are ordered and replayed.
 */
using System.Numerics;

namespace NeonTracers.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// In row order: tracing off gives nothing, and every round traces index 1. Interval 3 traces
    /// index 3 but not 4, and interval 0 traces index 5. Last five traces reserve 4 but not reserve
    /// 5 or an unknown reserve, even with every round on.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, 1, null, 0u, false)]
    [InlineData(true, false, true, 3, null, 1u, true)]
    [InlineData(true, false, false, 3, null, 3u, true)]
    [InlineData(true, false, false, 3, null, 4u, false)]
    [InlineData(true, false, false, 0, null, 5u, true)]
    [InlineData(true, true, true, 1, 4, 0u, true)]
    [InlineData(true, true, true, 1, 5, 0u, false)]
    [InlineData(true, true, true, 1, null, 0u, false)]
    public void TracerSelectionModes(bool enabled, bool lastFive, bool everyRound, int interval, int? reserve, uint index, bool traced) =>
        Assert.Equal(traced, TracerSelection.ShouldTrace(enabled, lastFive, everyRound, interval, reserve, index));

    [Fact]
    public void RicochetChanceRoundsToFivesAndBounceNeverPointsIntoTheSurface()
    {
        // Rounds to the nearest multiple of 5 and clamps to 0–100, so 12 gives 10 and 13 gives 15.
        Assert.Equal([10, 15, 0, 100], new[] { 12, 13, -5, 120 }.Select(RicochetMath.NormalizeChance));
        // With a chance of 23, a roll of 0.24 bounces and 0.25 does not. A roll of 1 does not
        // bounce even at 100.
        Assert.True(RicochetMath.ShouldBounce(.24, 23));
        Assert.False(RicochetMath.ShouldBounce(.25, 23));
        Assert.False(RicochetMath.ShouldBounce(1, 100));
        // The fixed seed keeps the 2000 cases the same on every run. Normals shorter than 0.1 are
        // skipped, and every tenth incoming direction is zero.
        var random = new Random(7);
        Vector3 Any() => new(random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1);
        for (int i = 0; i < 2000; i++)
        {
            var normal = Any();
            if (normal.Length() < .1f) continue;
            var bounce = RicochetMath.LaunchDirection(i % 10 == 0 ? Vector3.Zero : Any(), normal, random.NextSingle() * 2, random.NextSingle() - .5f);
            Assert.True(Vector3.Dot(bounce, Vector3.Normalize(normal)) > 0, $"bounce {bounce} off {normal}");
            Assert.Equal(1, bounce.Length(), 4);
        }
    }

    [Fact]
    public void LaunchStreakSegmentAndRefusals()
    {
        // At 0.006 s, half of 12 ms, the segment has moved 0.24 × 0.5 = 0.12 m from the 1.5 m
        // start, so it runs from 1.62 m to 1.84 m. The (0, 0, 2) direction counts at unit length.
        Assert.True(LaunchStreak.TryGetSegment(Vector3.Zero, new(0, 0, 2), .006f, false, true, 1.5f, out var tail, out var head));
        Assert.Equal(1.62f, tail.Z, 4);
        Assert.Equal(1.84f, head.Z, 4);
        var muzzle = new Vector3(1, 2, 3);
        // Refused: a ricochet, custom start off, a distance of 10.5 or NaN, an age of 12 ms or
        // below 0, and a zero direction. Each refusal leaves both ends at the muzzle.
        foreach (var (direction, age, ricochet, custom, distance) in new (Vector3, float, bool, bool, float)[]
                 {
                     (Vector3.UnitZ, 0, true, true, 1), (Vector3.UnitZ, 0, false, false, 1), (Vector3.UnitZ, 0, false, true, 10.5f),
                     (Vector3.UnitZ, 0, false, true, float.NaN), (Vector3.UnitZ, .012f, false, true, 1), (Vector3.UnitZ, -1, false, true, 1),
                     (Vector3.Zero, 0, false, true, 1)
                 })
        {
            Assert.False(LaunchStreak.TryGetSegment(muzzle, direction, age, ricochet, custom, distance, out tail, out head));
            Assert.Equal(muzzle, tail);
            Assert.Equal(muzzle, head);
        }
    }

    [Fact]
    public void SavedPreferencesAreNormalisedOnLoad()
    {
        // Every saved value is out of range or unknown. The record shows what load makes of them;
        // for example, chance 13 becomes 15 and every 0 becomes every 1.
        using var game = new Game(saved: "Brightness = NaN\nWidth = 5\nColor = 9\nStyle = Huge\nStartDistanceMeters = 12\nEveryNProjectiles = 0\nRicochetChancePercent = 13\nVisualRevision = 1\n");
        Assert.Equal(new VisualSettings(true, true, true, 0, 1, 12, .1f, 1, 15, false, false, 10), TracerMod.Instance.OwnSettings);
    }

    [Theory]
    [InlineData("", 12, .03f)]
    [InlineData("VisualRevision = 1\n", 3, .01f)]
    public void TheRevisionUpgradeRunsOnce(string revision, float brightness, float width)
    {
        // Without a saved revision, load raises brightness 3 to 12 and width 0.01 to 0.03. With
        // revision 1 already saved, both stay as written.
        using var game = new Game(saved: "Brightness = 3\nWidth = 0.01\n" + revision);
        Assert.Equal(brightness, TracerMod.Instance.OwnSettings.Brightness);
        Assert.Equal(width, TracerMod.Instance.OwnSettings.Width);
        Assert.Equal("1", game.Saved("VisualRevision"));
    }

    private static readonly VisualSettings Green = new(true, true, true, 0, 1, 12, .03f, 1, 25);
    /// <summary>
    /// Each flight point lies at (0, t, 0), so a position on the path gives its time.
    /// </summary>
    private static FlightPoint[] Flight(params float[] times) => times.Select(t => new FlightPoint(t, new(0, t, 0))).ToArray();

    [Fact]
    public void VisualProtocolRoundTripsEveryOpAndRefusesWhatItCannotTrust()
    {
        VisualCommand[] all =
        [
            new(VisualOp.RequestSettings), new(VisualOp.Settings, Settings: Green with { LastFive = true, StartDistance = 2 }),
            new(VisualOp.Spawn, 7, 0, new(1, 2, 3), Green), new(VisualOp.Point, 7, .5f, new(1, 2, 9)),
            new(VisualOp.Stop, 7, 1, new(1, 2, 12)), new(VisualOp.Ricochet, 8, .2f, new(0, .2f, 0), Path: Flight(.2f, .3f, .4f)),
            new(VisualOp.Clear)
        ];
        var packet = new VisualPacket(Guid.NewGuid(), 9, all, "Level");
        var bytes = VisualProtocol.Encode(packet);
        Assert.Equivalent(packet, VisualProtocol.Decode(bytes), strict: true);

        byte[] Edit(Action<List<byte>> edit) { var copy = bytes.ToList(); edit(copy); return copy.ToArray(); }
        // A changed first byte, an extra or missing last byte, a 10-byte prefix, 12001 zero bytes,
        // a Spawn with id 0 and a path whose times go backwards must all fail.
        foreach (var bad in new[]
                 {
                     Edit(b => b[0] = 2), Edit(b => b.Add(0)), Edit(b => b.RemoveAt(b.Count - 1)), bytes[..10], new byte[12001],
                     VisualProtocol.Encode(packet with { Commands = [all[2] with { Id = 0 }] }),
                     VisualProtocol.Encode(packet with { Commands = [all[5] with { Path = Flight(.2f, .4f, .3f) }] }),
                 })
            Assert.True(Record.Exception(() => VisualProtocol.Decode(bad)) is InvalidDataException or EndOfStreamException);
        // Encode itself refuses 65 commands, colour 4 and a chance of 12.
        Assert.Throws<InvalidDataException>(() => VisualProtocol.Encode(packet with { Commands = Enumerable.Repeat(all[0], 65).ToArray() }));
        Assert.Throws<InvalidDataException>(() => VisualProtocol.Encode(packet with { Commands = [all[2] with { Settings = Green with { Color = 4 } }] }));
        Assert.Throws<InvalidDataException>(() => VisualProtocol.Encode(packet with { Commands = [all[1] with { Settings = Green with { Chance = 12 } }] }));
    }

    [Fact]
    public void PeerStateOrdersPacketsByEpochAndSequenceAndBoundsItsTracks()
    {
        var peer = new PeerState();
        VisualPacket Packet(Guid epoch, ulong sequence) => new(epoch, sequence, []);
        var first = Guid.NewGuid();
        // Sequences within an epoch must rise but may skip numbers. A repeated Spawn id is
        // refused, and a new epoch starts over at 1 with no tracks.
        Assert.True(peer.Accept(Packet(first, 1)));
        Assert.True(peer.Apply(new(VisualOp.Spawn, 1, 0, default, Green)));
        Assert.False(peer.Apply(new(VisualOp.Spawn, 1, 0, default, Green)));
        Assert.False(peer.Accept(Packet(first, 1)));
        Assert.True(peer.Accept(Packet(first, 5)));
        Assert.False(peer.Accept(Packet(first, 4)));
        Assert.True(peer.Accept(Packet(Guid.NewGuid(), 1)));
        Assert.Empty(peer.Tracks);
        // Tracks stop at 64, so later spawns are refused. Settings with tracing off clear all
        // tracks.
        for (uint id = 1; id <= 70; id++) peer.Apply(new(VisualOp.Spawn, id, 0, default, Green));
        Assert.Equal(64, peer.Tracks.Count);
        Assert.False(peer.Apply(new(VisualOp.Spawn, 99, 0, default, Green)));
        peer.Apply(new(VisualOp.Settings, Settings: Green with { Enabled = false }));
        Assert.Empty(peer.Tracks);
    }

    [Fact]
    public void RemotePlaybackInterpolatesHidesAtAStopAndFadesAfterARicochet()
    {
        var stopped = new RemotePlayback();
        stopped.Add(new(0, new(0, 0, 0)));
        stopped.Add(new(.5f, new(0, 0, 10)));
        stopped.Stop(new(1, new(0, 0, 20)));
        // Position follows time linearly: 0.25 s is halfway to the 0.5 s point, so z is 5. At the
        // Stop time the first flag is set.
        Assert.Equal(new(new(0, 0, 5), false, false, false), stopped.Evaluate(.25f));
        Assert.Equal(new(new(0, 0, 20), true, false, false), stopped.Evaluate(1));

        var bounced = new RemotePlayback();
        bounced.Add(new(0, default));
        bounced.Ricochet(Flight(.2f, .3f, .4f));
        // Before the path, the position heads from the origin to the path's first point, giving
        // (0, 0.1, 0) at 0.1 s. From 0.3 s the last flag is set. Past the path's end the position
        // holds at (0, 0.4, 0) and the third flag is set as well.
        Assert.Equal(new(new(0, .1f, 0), false, false, false), bounced.Evaluate(.1f));
        Assert.Equal(new(new(0, .3f, 0), false, false, true), bounced.Evaluate(.3f));
        Assert.Equal(new(new(0, .4f, 0), false, true, true), bounced.Evaluate(.5f));
    }
}

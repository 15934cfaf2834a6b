using System.Numerics;

namespace NeonTracers.Tests;

/// <summary>The rules that jobs 1 to 7 rest on.</summary>
public class RuleTests
{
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
        Assert.Equal([10, 15, 0, 100], new[] { 12, 13, -5, 120 }.Select(RicochetMath.NormalizeChance));
        Assert.True(RicochetMath.ShouldBounce(.24, 23));
        Assert.False(RicochetMath.ShouldBounce(.25, 23));
        Assert.False(RicochetMath.ShouldBounce(1, 100));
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
        Assert.True(LaunchStreak.TryGetSegment(Vector3.Zero, new(0, 0, 2), .006f, false, true, 1.5f, out var tail, out var head));
        Assert.Equal(1.62f, tail.Z, 4);
        Assert.Equal(1.84f, head.Z, 4);
        var muzzle = new Vector3(1, 2, 3);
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
        using var game = new Game(saved: "Brightness = NaN\nWidth = 5\nColor = 9\nStyle = Huge\nStartDistanceMeters = 12\nEveryNProjectiles = 0\nRicochetChancePercent = 13\nVisualRevision = 1\n");
        Assert.Equal(new VisualSettings(true, true, true, 0, 1, 12, .1f, 1, 15, false, false, 10), TracerMod.Instance.OwnSettings);
    }

    [Theory]
    [InlineData("", 12, .03f)]
    [InlineData("VisualRevision = 1\n", 3, .01f)]
    public void TheRevisionUpgradeRunsOnce(string revision, float brightness, float width)
    {
        using var game = new Game(saved: "Brightness = 3\nWidth = 0.01\n" + revision);
        Assert.Equal(brightness, TracerMod.Instance.OwnSettings.Brightness);
        Assert.Equal(width, TracerMod.Instance.OwnSettings.Width);
        Assert.Equal("1", game.Saved("VisualRevision"));
    }
}

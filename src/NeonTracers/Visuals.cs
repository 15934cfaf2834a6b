/*
 * Holds the tracer settings and the command records, which may carry flight paths of timed
 * positions. The packet groups commands under an epoch, a sequence number and a scene name.
 */
using System.Numerics;

namespace NeonTracers;

internal readonly record struct VisualSettings(bool Enabled, bool EveryRound, bool Ricochets,
    byte Color, byte Style, float Brightness, float Width, byte EveryN, byte Chance,
    bool LastFive = false, bool CustomStart = false, float StartDistance = 1.5f) {
    /// <summary>
    /// Chance must be a multiple of 5 up to 100, which is what RicochetMath.NormalizeChance
    /// produces. StartDistance uses the 0–10 range that LaunchStreak accepts.
    /// </summary>
    public bool Valid => Color <= 3 && Style <= 2 && float.IsFinite(Brightness) &&
                         Brightness is >= 1 and <= 50 && float.IsFinite(Width) &&
                         Width is >= .004f and <= .1f && EveryN is >= 1 and <= 10 &&
                         Chance is <= 100 and 0 or 5 or 10 or 15 or 20 or 25 or 30 or 35 or 40 or 45 or 50 or 55
                         or 60 or 65 or 70 or 75 or 80 or 85 or 90 or 95 or 100 &&
                         float.IsFinite(StartDistance) && StartDistance is >= 0 and <= 10;
    /// <summary>
    /// Style 0 gives .7, style 2 gives 5, and any other style, including 1, gives 2.
    /// </summary>
    public float Length => Style == 0 ? .7f : Style == 2 ? 5f : 2f;
}

internal readonly record struct FlightPoint(float Time, Vector3 Position);

internal sealed record VisualCommand(VisualOp Op, uint Id = 0, float Time = 0, Vector3 Position = default,
                                        VisualSettings Settings = default, FlightPoint[]? Path = null);

internal sealed record VisualPacket(Guid Epoch, ulong Sequence, VisualCommand[] Commands, string Scene = "");

/*
 * In last-five mode, a round gets a tracer only when 0–4 rounds remain in reserve. Otherwise every
 * round or every interval-th index gets one, with intervals below 1 treated as 1.
 */
namespace NeonTracers;

internal static class TracerSelection {
    public static bool ShouldTrace(bool enabled, bool lastFive, bool everyRound, int interval,
                                   int? magazineReserve, uint projectileIndex) =>
        enabled && (lastFive ? magazineReserve is >= 0 and < 5 :
                    everyRound ||
                    (projectileIndex % (uint)Math.Max(1, interval) == 0));
}

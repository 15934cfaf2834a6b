/*
 * Computes the short streak drawn just ahead of the muzzle during a shot's first moments. It
 * applies only to non-ricochet shots with a custom start, and the segment has a fixed length and
 * slides forward from the start distance.
 */
using System.Numerics;

namespace NeonTracers;

internal static class LaunchStreak {
    public const float Duration = .012f, Length = .22f, SeedTime = .0005f;
    /// <summary>
    /// Non-finite input falls back to 1.5; finite values are clamped to the 0–10 range
    /// TryGetSegment accepts.
    /// </summary>
    public static float NormalizeDistance(float value) => float.IsFinite(value) ? Math.Clamp(value, 0f, 10f) : 1.5f;
    public static bool TryGetSegment(Vector3 muzzle, Vector3 direction, float age, bool ricochet, bool customStart, float startDistance, out Vector3 tail, out Vector3 head) {
        tail = head = muzzle;
        if (!customStart || ricochet || !float.IsFinite(startDistance) || startDistance is < 0f or > 10f ||
            !float.IsFinite(age) || age < 0f || age >= Duration || !float.IsFinite(direction.LengthSquared()) ||
            direction.LengthSquared() < 1e-6f) return false;
        direction = Vector3.Normalize(direction);
        // The tail advances .24 over Duration. For example, start 1.5 at age .006 puts the tail at
        // 1.62 and the head at 1.84.
        tail = muzzle + direction * (startDistance + .24f * age / Duration);
        head = tail + direction * Length;
        return true;
    }
}

/*
 * Decides whether a projectile bounces, builds the lifted and scattered launch direction off the
 * surface, then moves it along a ballistic path with gravity and drag.
 */
using System.Numerics;

namespace NeonTracers;

internal static class RicochetMath {
    /// <summary>
    /// Clamps to 0–100 and rounds to the nearest multiple of 5: 12 becomes 10, 13 becomes 15.
    /// </summary>
    public static int NormalizeChance(int percent) => (Math.Clamp(percent, 0, 100) + 2) / 5 * 5;

    public static bool ShouldBounce(double roll, int percent = 25) =>
        roll is >= 0 and < 1 && roll < NormalizeChance(percent) / 100.0;

    public static Vector3 LaunchDirection(Vector3 incoming, Vector3 normal, float lift, float scatter) {
        normal = Vector3.Normalize(normal);
        // A near-zero incoming vector becomes -normal, so the reflection points straight out along
        // the normal.
        incoming = incoming.LengthSquared() > 1e-6f ? Vector3.Normalize(incoming) : -normal;
        var launch = Vector3.Reflect(incoming, normal);
        var tangent = Vector3.Cross(normal, launch);
        if (tangent.LengthSquared() > 1e-6f) tangent = Vector3.Normalize(tangent);
        var dir = launch + Vector3.UnitY * lift + tangent * scatter;
        if (normal.Y >= 0f) dir.Y = Math.Max(dir.Y, .25f);
        var along = Vector3.Dot(dir, normal);
        // Tops up the component along the normal to at least .2 before normalizing, so the bounce
        // leaves the surface.
        if (along < .2f) dir += normal * (.2f - along);
        return Vector3.Normalize(dir);
    }

    public static void Step(ref Vector3 position, ref Vector3 velocity, float dt) {
        const float Gravity = -9.81f, Drag = .3f;
        var acceleration = new Vector3(0f, Gravity, 0f);
        position += velocity * dt + acceleration * (.5f * dt * dt);
        velocity = (velocity + acceleration * dt) * MathF.Exp(-Drag * dt);
    }
}

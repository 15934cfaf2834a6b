// Stand-in for Unity's maths, time and physics (not rebuilt): vectors, colours, box colliders
// with a real ray test, and Physics.Raycast over the scene's active colliders.
namespace UnityEngine;

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => new(0, 0, 0);
    public readonly float sqrMagnitude => x * x + y * y + z * z;
    public readonly float magnitude => MathF.Sqrt(sqrMagnitude);
    public readonly Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0, 1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    /// <summary>
    /// An axis other than 0 or 1 gives z here, where Unity throws for an index outside 0 to 2.
    /// </summary>
    public readonly float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
    public override readonly string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
}

public struct Color(float r, float g, float b, float a = 1)
{
    public float r = r, g = g, b = b, a = a;
    public static Color white => new(1, 1, 1);
    public static Color green => new(0, 1, 0);
    public static Color cyan => new(0, 1, 1);
    public static Color Lerp(Color x, Color y, float t)
    {
        t = Math.Clamp(t, 0, 1);
        return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
    public override readonly string ToString() => FormattableString.Invariant($"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})");
}

public struct Ray(Vector3 origin, Vector3 direction)
{
    public Vector3 origin = origin, direction = direction.normalized;
}

// The hit is held by reference, as an interop struct's data is, so the compiler sees no unassigned
// fields when a caller reads a hit that only a true Raycast filled.
public struct RaycastHit
{
    private readonly Hit? hit;
    private sealed record Hit(Vector3 Point, Vector3 Normal, float Distance, Collider Collider);
    internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider) => hit = new(point, normal, distance, collider);
    public readonly Vector3 point => hit?.Point ?? default;
    public readonly Vector3 normal => hit?.Normal ?? default;
    public readonly float distance => hit?.Distance ?? 0;
    public readonly Collider? collider => hit?.Collider;
}

public struct LayerMask
{
    public int value;
}

public enum QueryTriggerInteraction { Ignore }

public static class Time
{
    public static float time { get; set; }
    public static float unscaledTime { get; set; }
    /// <summary>
    /// Fixed at 1/90 s unless a caller sets it. Unity measures each frame and exposes these values
    /// read-only.
    /// </summary>
    public static float deltaTime { get; set; } = 1 / 90f;
}

public abstract class Collider : Component
{
    public abstract bool Raycast(Ray ray, out RaycastHit hit, float maxDistance);
}

/// <summary>An axis-aligned box around the transform's position.</summary>
public class BoxCollider : Collider
{
    public Vector3 size { get; set; } = new(1, 1, 1);
    /// <summary>
    /// Tests only a box aligned to the axes at the transform's position, so it ignores the
    /// rotation, scale and centre that Unity's box collider applies.
    /// </summary>
    public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
    {
        hit = default;
        float near = 0, far = maxDistance;
        int axisHit = -1;
        for (int axis = 0; axis < 3; axis++)
        {
            float min = transform.position[axis] - size[axis] / 2, max = transform.position[axis] + size[axis] / 2;
            float o = ray.origin[axis], d = ray.direction[axis];
            if (MathF.Abs(d) < 1e-8f)
            {
                if (o < min || o > max) return false;
                continue;
            }
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; axisHit = axis; }
            far = Math.Min(far, t2);
            if (near > far) return false;
        }
        // A ray that starts inside the box reports no surface to reflect from.
        if (axisHit < 0) return false;
        var normal = new float[3];
        normal[axisHit] = ray.direction[axisHit] > 0 ? -1 : 1;
        hit = new(ray.origin + ray.direction * near, new(normal[0], normal[1], normal[2]), near, this);
        return true;
    }
}

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
                               QueryTriggerInteraction query)
    {
        hit = default;
        bool found = false;
        foreach (var collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.gameObject.activeInHierarchy || (layerMask & 1 << collider.gameObject.layer) == 0 ||
                !collider.Raycast(new(origin, direction), out var candidate, maxDistance)) continue;
            if (!found || candidate.distance < hit.distance) hit = candidate;
            found = true;
        }
        return found;
    }
}

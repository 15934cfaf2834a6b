// Stand-in for the game's Marrow classes (not rebuilt): a gun that fires from its magazine and a
// projectile that flies straight, raycasts each step and reports its impact.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppSLZ.Marrow;

public class RigManager : Component { }
public class Hand : Component { public RigManager? manager; }
public class Grip : Component { public List<Hand> attachedHands = []; }
public class MagazineState { public int AmmoCount; }

public class UnityEventCollision
{
    private readonly List<UnityAction<Collider, Vector3, Vector3>> listeners = [];
    public void AddListener(UnityAction<Collider, Vector3, Vector3> listener) => listeners.Add(listener);
    public void RemoveListener(UnityAction<Collider, Vector3, Vector3> listener) => listeners.Remove(listener);
    public void Invoke(Collider collider, Vector3 point, Vector3 normal)
    {
        foreach (var listener in listeners.ToArray()) listener.Invoke(collider, point, normal);
    }
}

public class Gun : Component
{
    public Grip? triggerGrip;
    public MagazineState? _magState;
    public Transform? firePointTransform;
    public AI.TriggerRefProxy? proxy;
    public float muzzleVelocity = 400;
    public LayerMask hitLayers = new() { value = ~0 };

    /// <summary>Pulls the trigger: no round, no shot; else the round leaves the magazine, the pre-fire hook runs and the projectile spawns.</summary>
    public Projectile? Fire()
    {
        if (_magState is not { AmmoCount: > 0 }) return null;
        // The round being fired is already out of the magazine's count when the hook sees it, as
        // a chambered round is.
        _magState.AmmoCount--;
        BoneLib.Hooking.RaisePreFireGun(this);
        var projectile = new GameObject("Projectile").AddComponent<Projectile>();
        projectile.SetBulletObject(muzzleVelocity, firePointTransform ?? transform, hitLayers, 3, gameObject.GetComponent<Rigidbody>(), proxy);
        return projectile;
    }
}

public class Projectile : Component
{
    internal static readonly List<Projectile> live = [];
    public Vector3 _direction;
    public float currentSpeed;
    public bool isFinished;
    public LayerMask collisionLayers;
    public UnityEventCollision onCollision = new();
    private float lifeLeft;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBulletObject(float speed, Transform firePoint, LayerMask layers, float lifetime, Rigidbody? body, AI.TriggerRefProxy? proxy)
    {
        transform.position = firePoint.position;
        transform.forward = _direction = firePoint.forward.normalized;
        currentSpeed = speed;
        collisionLayers = layers;
        lifeLeft = lifetime;
        isFinished = false;
        live.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (isFinished) return;
        float step = currentSpeed * Time.deltaTime;
        if (Physics.Raycast(transform.position, _direction, out var hit, step, collisionLayers.value, QueryTriggerInteraction.Ignore))
        {
            transform.position = hit.point;
            onCollision.Invoke(hit.collider!, hit.point, hit.normal);
            isFinished = true;
            return;
        }
        transform.position += _direction * step;
        lifeLeft -= Time.deltaTime;
        isFinished = lifeLeft <= 0;
    }

    /// <summary>One frame of every live projectile; a finished one is deactivated after its update.</summary>
    internal static void UpdateAll()
    {
        foreach (var projectile in live.ToArray())
        {
            if (projectile) projectile.Update();
            if (projectile && !projectile.isFinished) continue;
            if (projectile) projectile.gameObject.SetActive(false);
            live.Remove(projectile);
        }
    }
}

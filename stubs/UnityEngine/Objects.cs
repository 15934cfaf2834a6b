// Stand-in for the Unity engine's object model (not rebuilt): objects with an instance id, game
// objects with components, parents and an active state, and one scene that lists them all.
namespace UnityEngine;

public class Object
{
    private static int nextId;
    private readonly int id = ++nextId;
    internal bool destroyed;
    public string name { get; set; } = "";
    public int GetInstanceID() => id;
    /// <summary>
    /// Does nothing here; in Unity this keeps the object alive when a new scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    /// <summary>
    /// Destroys at once, taking the object and its children out of the scene list. Unity waits
    /// until the end of the current frame to destroy an object.
    /// </summary>
    public static void Destroy(Object target)
    {
        target.destroyed = true;
        if (target is GameObject go)
        {
            GameObject.scene.Remove(go);
            foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
        }
    }
    /// <summary>Every live game object's components of type T, for the game side (physics, the example's views).</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.scene.SelectMany(go => go.components).OfType<T>().ToArray();
    public static implicit operator bool(Object? target) => target is { destroyed: false };
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public T? GetComponentInParent<T>() where T : Component
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return null;
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = [];
    public Transform? parent { get; private set; }
    public Vector3 position { get; set; }
    public Vector3 forward { get; set; } = new(0, 0, 1);
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }
}

public class GameObject : Object
{
    internal static readonly List<GameObject> scene = [];
    internal readonly List<Component> components = [];
    private bool active = true;
    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        scene.Add(this);
    }
    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => active = value;
    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this, name = name };
        components.Add(component);
        return component;
    }
    public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
}

public class Rigidbody : Component { }

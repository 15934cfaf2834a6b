// Stand-in for BoneLib's BoneMenu (not rebuilt): pages of elements that keep their name, colour,
// value, bounds and callback, so a player can list them, set a value or press a button.
using UnityEngine;

namespace BoneLib.BoneMenu;

public class Element(string name, Color color)
{
    public string Name { get; } = name;
    public Color Color { get; } = color;
    public override string ToString() => Name;
}

public sealed class FunctionElement(string name, Color color, Action? callback) : Element(name, color)
{
    public void Press() => callback?.Invoke();
}

/// <summary>A value element: setting stores the value within its bounds, then calls the callback.</summary>
public sealed class ValueElement<T>(string name, Color color, T value, T min, T max, Action<T> callback)
    : Element(name, color) where T : IComparable<T>
{
    public T Value { get; private set; } = value;
    public T Min { get; } = min;
    public T Max { get; } = max;
    public void Set(T value)
    {
        Value = value.CompareTo(Min) < 0 ? Min : value.CompareTo(Max) > 0 ? Max : value;
        callback(Value);
    }
    public override string ToString() => $"{Name}: {Value}";
}

public sealed class BoolElement(string name, Color color, bool value, Action<bool> callback) : Element(name, color)
{
    public bool Value { get; private set; } = value;
    public void Set(bool value) { Value = value; callback(value); }
    public override string ToString() => $"{Name}: {Value}";
}

public sealed class EnumElement(string name, Color color, Enum value, Action<Enum> callback) : Element(name, color)
{
    public Enum Value { get; private set; } = value;
    public void Set(Enum value) { Value = value; callback(value); }
    public override string ToString() => $"{Name}: {Value}";
}

public sealed class Page(string name, Color color, int maxElements = 0) : Element(name, color)
{
    public static Page Root { get; } = new("Root", Color.white);
    public List<Element> Elements { get; } = [];
    /// <summary>Pages that hold the elements past maxElements.</summary>
    public List<Page> IndexPages { get; } = [];

    public void RemoveAll() { Elements.Clear(); IndexPages.Clear(); }

    private T Add<T>(T element) where T : Element
    {
        if (maxElements <= 0 || Elements.Count < maxElements) Elements.Add(element);
        else
        {
            if (IndexPages.Count == 0 || IndexPages[^1].Elements.Count >= maxElements) IndexPages.Add(new($"{Name} ({IndexPages.Count + 2})", Color, maxElements));
            IndexPages[^1].Elements.Add(element);
        }
        return element;
    }

    public Page CreatePage(string name, Color color, int maxElements = 0) => Add(new Page(name, color, maxElements));
    public FunctionElement CreateFunction(string name, Color color, Action? callback) => Add(new FunctionElement(name, color, callback));
    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
    /// <summary>
    /// The increment argument is ignored in this stub, here and in CreateFloat. In BoneLib it sets
    /// how much the element's plus and minus buttons change the value.
    /// </summary>
    public ValueElement<int> CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) =>
        Add(new ValueElement<int>(name, color, value, min, max, callback));
    public ValueElement<float> CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
        Add(new ValueElement<float>(name, color, value, min, max, callback));
    public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
}

// Stand-in for MelonLoader's preferences (not rebuilt): categories of entries read from and saved
// to a plain text file, "[Category]" then "Name = value" lines.
using System.Globalization;

namespace MelonLoader;

public static class MelonPreferences
{
    /// <summary>The folder of the preferences file; UserData/ in the working folder unless the game side sets it.</summary>
    public static string Folder { get; set; } = "UserData";
    public static string FilePath => Path.Combine(Folder, "MelonPreferences.cfg");
    internal static readonly Dictionary<string, MelonPreferences_Category> categories = [];

    public static MelonPreferences_Category CreateCategory(string name)
    {
        var category = new MelonPreferences_Category(name);
        categories[name] = category;
        if (!File.Exists(FilePath)) return category;
        string? section = null;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            var text = line.Trim();
            if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1];
            else if (section == name && text.IndexOf('=') is > 0 and var at) category.saved[text[..at].Trim()] = text[(at + 1)..].Trim();
        }
        return category;
    }

    internal static void Save()
    {
        Directory.CreateDirectory(Folder);
        using var writer = new StreamWriter(FilePath);
        foreach (var category in categories.Values)
        {
            writer.WriteLine($"[{category.Name}]");
            foreach (var (name, value) in category.saved) writer.WriteLine($"{name} = {value}");
        }
    }
}

public sealed class MelonPreferences_Category(string name)
{
    internal readonly Dictionary<string, string> saved = [];
    private readonly List<Action> writers = [];
    public string Name { get; } = name;

    public MelonPreferences_Entry<T> CreateEntry<T>(string name, T defaultValue)
    {
        var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
        if (saved.TryGetValue(name, out var text) && Parse<T>(text) is T value) entry.Value = value;
        writers.Add(() => saved[name] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture)!);
        return entry;
    }

    public void SaveToFile(bool printMessage)
    {
        // The printMessage argument is ignored in this stub, whereas MelonLoader logs a message
        // when it is set.
        foreach (var write in writers) write();
        MelonPreferences.Save();
    }

    // A value that does not parse gives null, and the entry keeps its default.
    private static object? Parse<T>(string text)
    {
        if (typeof(T).IsEnum) return Enum.TryParse(typeof(T), text, true, out var e) ? e : null;
        if (typeof(T) == typeof(bool)) return bool.TryParse(text, out var b) ? b : null;
        if (typeof(T) == typeof(int)) return int.TryParse(text, CultureInfo.InvariantCulture, out var i) ? i : null;
        if (typeof(T) == typeof(float)) return float.TryParse(text, CultureInfo.InvariantCulture, out var f) ? f : null;
        // In this stub, types other than enums, bools, ints and floats never load from the file
        // and keep their default, whereas MelonLoader also reads strings and other TOML values.
        return null;
    }
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value { get; set; } = default!;
}

// Stand-in for the MelonLoader mod loader (not rebuilt): finds a mod through its assembly's
// MelonInfo, creates and initializes it, runs the game's frames, and unloads it.
using System.Reflection;
using HarmonyLib;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type Type { get; } = type;
    public string Name { get; } = name;
    public string Version { get; } = version;
    public string Author { get; } = author;
}

public sealed class MelonLogger
{
    internal string name = "";
    public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
    public void Warning(string text) => Console.WriteLine($"[{name}] Warning: {text}");
}

public abstract class MelonMod
{
    public MelonLogger LoggerInstance { get; } = new();
    public Harmony HarmonyInstance { get; private set; } = null!;
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnDeinitializeMelon() { }

    private static readonly List<MelonMod> loaded = [];

    /// <summary>Loads the mod that the assembly's MelonInfo names, as the loader does at start.</summary>
    public static MelonMod Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo.");
        var mod = (MelonMod)Activator.CreateInstance(info.Type)!;
        mod.LoggerInstance.name = info.Name;
        mod.HarmonyInstance = new(info.Author + "." + info.Name);
        mod.LoggerInstance.Msg($"{info.Name} v{info.Version} by {info.Author}");
        loaded.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }

    public static void Unload(MelonMod mod)
    {
        loaded.Remove(mod);
        mod.OnDeinitializeMelon();
    }

    /// <summary>One game frame: network delivery, projectile updates, each mod's late update, then 1/90 s passes.</summary>
    public static void RunFrame()
    {
        LabFusion.Network.Loopback.Pump();
        Il2CppSLZ.Marrow.Projectile.UpdateAll();
        foreach (var mod in loaded.ToArray()) mod.OnLateUpdate();
        UnityEngine.Time.deltaTime = 1 / 90f;
        UnityEngine.Time.time += UnityEngine.Time.deltaTime;
        UnityEngine.Time.unscaledTime += UnityEngine.Time.deltaTime;
    }
}

public static class HarmonyExtensions
{
    /// <summary>HarmonyX's UnpatchSelf, which Lib.Harmony lacks: removes every patch of this instance.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}

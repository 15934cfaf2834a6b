// Stand-in for BoneLib's player and hooks (not rebuilt): the game side sets the rig and raises
// the level and gun events.
using Il2CppSLZ.Marrow;

namespace BoneLib;

public sealed record LevelInfo(string barcode);

public static class Player
{
    public static RigManager? RigManager { get; set; }
}

public static class Hooking
{
    public static event Action<LevelInfo>? OnLevelLoading;
    public static event Action<LevelInfo>? OnLevelLoaded;
    public static event Action<Gun>? OnPreFireGun;

    /// <summary>The game loads a level: loading, then loaded.</summary>
    public static void LoadLevel(LevelInfo level)
    {
        OnLevelLoading?.Invoke(level);
        OnLevelLoaded?.Invoke(level);
    }

    internal static void RaisePreFireGun(Gun gun) => OnPreFireGun?.Invoke(gun);
}

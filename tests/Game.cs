using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

// The mod's statics, the Harmony patches and the stand-ins' scene are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeonTracers.Tests;

/// <summary>
/// A fresh scene with the player holding a gun whose muzzle is at the origin, facing a wall 29.5 m
/// ahead, and the mod loaded by the loader stand-in; disposing unloads it.
/// </summary>
internal sealed class Game : IDisposable
{
    public readonly string Folder;
    public readonly Gun Gun;
    public readonly RigManager Rig;
    public readonly MelonMod Mod;
    /// <summary>What the mod and the hosts print while the game runs.</summary>
    public readonly StringWriter Log = new();
    private static readonly TextWriter console = Console.Out;

    public Game(string? folder = null, string? saved = null)
    {
        Console.SetOut(Log);
        Loopback.Leave();
        foreach (var t in Object.FindObjectsOfType<Transform>()) Object.Destroy(t.gameObject);
        Page.Root.RemoveAll();
        Folder = MelonPreferences.Folder = folder ?? Directory.CreateTempSubdirectory("tracers").FullName;
        if (saved != null) File.WriteAllText(MelonPreferences.FilePath, "[NeonTracers]\n" + saved);
        FusionSceneManager.Barcode = "Test";
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new(0, 0, 30);
        wall.size = new(20, 20, 1);
        Player.RigManager = Rig = new GameObject("Rig").AddComponent<RigManager>();
        Gun = GunHeldBy(Rig);
        Mod = MelonMod.Load(typeof(TracerMod).Assembly);
    }

    public static Gun GunHeldBy(RigManager rig)
    {
        var gun = new GameObject("Gun").AddComponent<Gun>();
        gun.triggerGrip = gun.gameObject.AddComponent<Grip>();
        gun.triggerGrip.attachedHands.Add(new GameObject("Hand").AddComponent<Hand>());
        gun.triggerGrip.attachedHands[0].manager = rig;
        gun._magState = new() { AmmoCount = 30 };
        gun.firePointTransform = gun.transform;
        return gun;
    }

    public static void Frames(int count) { for (int i = 0; i < count; i++) MelonMod.RunFrame(); }

    /// <summary>Fires one round and runs its frame, as a player's trigger pull does.</summary>
    public void Fire() { Gun.Fire(); Frames(1); }

    public static LineRenderer[] Lines => Object.FindObjectsOfType<LineRenderer>().Where(l => l.gameObject.activeInHierarchy && l.positionCount > 0).ToArray();
    public static LineRenderer Core => Lines.Single(l => l.name == "Core");
    public static Vector3[] Points(LineRenderer line) => Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();

    public static T Menu<T>(string name) where T : Element => Walk(Page.Root).OfType<T>().Single(e => e.Name == name);
    private static IEnumerable<Element> Walk(Page page) => page.Elements.Concat(page.IndexPages).SelectMany(e => e is Page p ? Walk(p).Prepend(e) : [e]);

    /// <summary>Runs frames until the condition holds, by default at most 400 (4.4 s of game time).</summary>
    public static void Until(Func<bool> done, int frames = 400)
    {
        for (int i = 0; i < frames && !done(); i++) { Frames(1); Thread.Sleep(5); }
        Assert.True(done());
    }

    public string Saved(string name) => File.ReadAllLines(MelonPreferences.FilePath).Single(l => l.StartsWith(name + " =")).Split(" = ")[1];

    public void Dispose()
    {
        Loopback.Leave();
        MelonMod.Unload(Mod);
        Console.SetOut(console);
    }
}

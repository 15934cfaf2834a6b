// The host's part: loads the mod as the loader does, builds a small scene with the player holding a
// gun, and lets a person drive it with typed commands (see README.md).
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using LabFusion.Network;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;

// The scene is built first and the rig is handed to BoneLib's Player before the mod assembly is
// loaded and initialized. Each input line is then split into words and dispatched on its first
// word. Format, argument, IO and socket errors print their message and the loop goes on, while any
// other exception ends the program. Game time only advances inside Frames, which calls
// MelonMod.RunFrame, so shots, network delivery and the mod's late updates all wait for a fire or
// frames command.
FusionSceneManager.Barcode = "Sandbox";
Box("Floor", new(0, -.5f, 0), new(200, 1, 200));
Box("Wall", new(0, 5, 30), new(20, 10, 1));
var rig = new GameObject("PlayerRig").AddComponent<RigManager>();
Player.RigManager = rig;
var hand = new GameObject("RightHand").AddComponent<Hand>();
hand.transform.SetParent(rig.transform, false);
hand.manager = rig;
var gunObject = new GameObject("Gun");
gunObject.AddComponent<Rigidbody>();
var gun = gunObject.AddComponent<Gun>();
gun.triggerGrip = gunObject.AddComponent<Grip>();
// The gun's chain is trigger grip, then the hand on it, then that hand's manager, which is the
// rig.
gun.triggerGrip.attachedHands.Add(hand);
// Each Gun.Fire takes one round, so 30 shots can be fired before reload is needed.
gun._magState = new() { AmmoCount = 30 };
gun.proxy = rig.gameObject.AddComponent<TriggerRefProxy>();
gun.proxy.root = rig.gameObject;
gun.firePointTransform = new GameObject("FirePoint").transform;
gun.firePointTransform.SetParent(gunObject.transform, false);
// The fire point sits 1.5 above the gun, inside the Wall's height range of 0 to 10.
gun.firePointTransform.position = new(0, 1.5f, 0);

// This call is outside the try, so a missing or invalid assembly ends the program before any
// command is read.
var mod = MelonMod.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NeonTracers.dll")));
while (Console.ReadLine() is { } line)
{
    // Group 1 holds a quoted word without its quotes: set "Tracer colour" Red gives set, Tracer
    // colour, Red, and "" gives an empty word.
    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "menu": List(Page.Root, ""); break;
            case "set" when words.Length == 3: Set(Find(words[1]), words[2]); break;
            // A name that exists but is not a button falls through to the default message, and an
            // unknown name throws from Find.
            case "press" when words.Length == 2 && Find(words[1]) is FunctionElement button: button.Press(); break;
            case "fire":
                // One frame follows each shot, so earlier projectiles move before the next is
                // fired; fire 0 fires nothing.
                for (int i = Count(words); i > 0; i--)
                {
                    if (gun.Fire() == null) Console.WriteLine("Click: the magazine is empty.");
                    Frames(1);
                }
                break;
            // This sets the count rather than adding to it, so reload 0 empties the magazine.
            case "reload" when words.Length == 2: gun._magState.AmmoCount = Count(words); Console.WriteLine($"{gun._magState.AmmoCount} rounds"); break;
            case "frames" when words.Length == 2: Frames(Count(words)); break;
            case "show": Show(); break;
            case "level" when words.Length == 2:
                // The barcode is set before LoadLevel, so handlers of the loading and loaded
                // events already see the new level.
                FusionSceneManager.Barcode = words[1];
                Hooking.LoadLevel(new(words[1]));
                Console.WriteLine($"Level {words[1]} loaded");
                break;
            // Port 0 lets the listener pick a free port, which Loopback.Port then reports.
            case "host" when words.Length == 3: Loopback.Host(Count(words), words[2]); Console.WriteLine($"Hosting on 127.0.0.1:{Loopback.Port} as {words[2]} (id 0)"); break;
            case "join" when words.Length == 3: Loopback.Join(Count(words), words[2]); Console.WriteLine($"Joined 127.0.0.1:{words[1]} as {words[2]} (id {Loopback.LocalId})"); break;
            case "leave": Loopback.Leave(); Console.WriteLine("Left the server"); break;
            // Returning here keeps the unload after the loop from running a second time.
            case "quit": MelonMod.Unload(mod); return;
            default: Console.WriteLine($"Unknown command or wrong arguments: {line.Trim()}"); break;
        }
    }
    catch (Exception e) when (e is FormatException or ArgumentException or IOException or System.Net.Sockets.SocketException)
    {
        Console.WriteLine(e.Message);
    }
}
// Reached when input ends and ReadLine returns null.
MelonMod.Unload(mod);

void Box(string name, UnityEngine.Vector3 position, UnityEngine.Vector3 size)
{
    var box = new GameObject(name).AddComponent<BoxCollider>();
    box.transform.position = position;
    box.size = size;
}

// The number after the command (the port for host and join); 1 when there is none.
int Count(string[] words) =>
    words.Length <= 1 ? 1 : int.TryParse(words[1], out var n) && n >= 0 ? n : throw new FormatException($"Not a count: {words[1]}");

// Frames at 90 a second of real time, so that two processes keep step.
void Frames(int count)
{
    var clock = Stopwatch.StartNew();
    for (int i = 0; i < count; i++)
    {
        MelonMod.RunFrame();
        // Frame i should end (i + 1)/90 s after the start: after the third frame the target is
        // 33.3 ms, so at 20 ms elapsed it sleeps 13.3 ms. A late frame gets no sleep, and the
        // following frames run back to back until they catch up.
        var ahead = TimeSpan.FromSeconds((i + 1) / 90.0) - clock.Elapsed;
        if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
    }
}

void List(Page page, string indent)
{
    foreach (var element in page.Elements.Concat(page.IndexPages))
    {
        Console.WriteLine($"{indent}{element}");
        if (element is Page child) List(child, indent + "  ");
    }
}

// The search is depth-first with a page before its contents, so with duplicate names the first one
// met wins.
Element Find(string name) => Walk(Page.Root).FirstOrDefault(e => e.Name == name) ?? throw new ArgumentException($"No menu element named {name}");
IEnumerable<Element> Walk(Page page) => page.Elements.Concat(page.IndexPages).SelectMany(e => e is Page p ? Walk(p).Prepend(e) : [e]);

void Set(Element element, string value)
{
    var invariant = CultureInfo.InvariantCulture;
    switch (element)
    {
        case BoolElement b: b.Set(bool.Parse(value)); break;
        // The invariant culture makes 0.5 parse the same under any locale, and the element clamps
        // the value to its bounds.
        case ValueElement<int> i: i.Set(int.Parse(value, invariant)); break;
        case ValueElement<float> f: f.Set(float.Parse(value, invariant)); break;
        // Enum.TryParse also accepts numbers that name no member, such as 7, so IsDefined rejects
        // those. Case is ignored.
        case EnumElement e when Enum.TryParse(e.Value.GetType(), value, true, out var v) && Enum.IsDefined(e.Value.GetType(), v):
            e.Set((Enum)v); break;
        default: throw new ArgumentException($"{element.Name} does not take {value}");
    }
    // Printing after Set shows the stored value, which may be the clamped one.
    Console.WriteLine(element);
}

void Show()
{
    var lines = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.gameObject.activeInHierarchy && l.positionCount > 0).ToArray();
    if (lines.Length == 0) Console.WriteLine("No tracers visible");
    foreach (var l in lines)
    {
        var points = string.Join(" ", Enumerable.Range(0, l.positionCount).Select(l.GetPosition));
        // The parent's instance id tells apart tracers whose objects share a name. A missing
        // parent prints as empty.
        Console.WriteLine($"{l.transform.parent?.gameObject.name}#{l.transform.parent?.gameObject.GetInstanceID()}/{l.name}: colour {l.endColor} width {l.startWidth.ToString("0.###", CultureInfo.InvariantCulture)} points {points}");
    }
}

/*
 * Each test builds a fresh Game and sets up the mod, either through BoneMenu elements or through
 * preference text written before load. It then fires the gun, runs frames and checks the line
 * renderers left active, the log and the saved preference file. Game.Lines counts only active
 * renderers that have points, so an empty result means nothing is drawn. The position checks below
 * assume a round that moves 400 m each second, at which the wall face at z 29.5 is about 6.6
 * frames of 1/90 s away.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using LabFusion.SDK.Modules;

namespace NeonTracers.Tests;

/// <summary>Jobs 1 to 7 of the plan, through the mod as the loader loads it and the game drives it.</summary>
public class JobTests
{
    /// <summary>
    /// Disposes by hand rather than with using, so it can check what unloading leaves behind.
    /// GetPatchInfo gives null for a method that was never patched, so the ?? [] lets that case
    /// pass as well.
    /// </summary>
    [Fact]
    public void Job1_LoadRegistersAndPatches_UnloadUnpatchesAndClears()
    {
        var game = new Game();
        Assert.Same(game.Mod, TracerMod.Instance);
        Assert.Equal("1", game.Saved("VisualRevision"));
        Assert.Contains("Ready: BoneMenu > Neon Tracers", game.Log.ToString());
        Assert.Contains(Page.Root.Elements, e => e.Name == "Neon Tracers");
        Assert.NotNull(ModuleMessageManager.GetHandlerByType(typeof(TracerFusionMessage)));
        game.Fire();
        // One traced round draws three renderers, the three layers Job3 names.
        Assert.Equal(3, Game.Lines.Length);

        game.Dispose();
        Assert.Empty(Game.Lines);
        Assert.Null(TracerMod.Instance);
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Projectile), nameof(Projectile.Update)))?.Postfixes ?? []);
    }

    [Fact]
    public void Job2_EveryControlIsSavedAndReadBackOnRestart()
    {
        string folder;
        // The first game sets each control and is disposed. The second loads the same folder, so
        // its values can only come from the saved file.
        using (var game = new Game())
        {
            folder = game.Folder;
            Game.Menu<BoolElement>("No tracers").Set(true);
            Game.Menu<BoolElement>("Every round is a tracer").Set(false);
            Game.Menu<BoolElement>("Last 5 rounds in magazine").Set(true);
            Game.Menu<BoolElement>("Visual ricochets").Set(false);
            Game.Menu<ValueElement<int>>("Ricochet chance (%)").Set(42);
            Game.Menu<EnumElement>("Color").Set(TracerColor.Cyan);
            Game.Menu<EnumElement>("Style").Set(TracerStyle.Long);
            Game.Menu<ValueElement<float>>("Brightness").Set(30);
            Game.Menu<ValueElement<float>>("Width (meters)").Set(.05f);
            Game.Menu<BoolElement>("Custom start distance").Set(true);
            Game.Menu<ValueElement<float>>("Tracer start distance (m)").Set(2.5f);
            Game.Menu<ValueElement<int>>("Every N projectiles").Set(4);
            // 42 is stored as 40 because the chance is rounded to a multiple of 5.
            Assert.Equal("40", game.Saved("RicochetChancePercent"));
        }
        using (new Game(folder))
        {
            // Comparing the whole settings record means any control that is not saved or not read
            // back fails here.
            Assert.Equal(new VisualSettings(false, false, false, 3, 2, 30, .05f, 4, 40, true, true, 2.5f), TracerMod.Instance.OwnSettings);
            Assert.True(Game.Menu<BoolElement>("No tracers").Value);
            Assert.Equal(TracerColor.Cyan, Game.Menu<EnumElement>("Color").Value);
        }
    }

    [Fact]
    public void Job2_ChangesReachLiveTracers_NoTracersClears_RicochetsOffStopsBranches()
    {
        // A saved chance of 100 makes every impact bounce.
        using var game = new Game(saved: "RicochetChancePercent = 100\n");
        game.Fire();
        Game.Menu<EnumElement>("Color").Set(TracerColor.Red);
        Game.Menu<ValueElement<float>>("Width (meters)").Set(.01f);
        // One frame after the change, the tracer already in flight shows red and the new core
        // width. No tracers then removes it without waiting for a frame.
        Game.Frames(1);
        Assert.Equal(.025f, Game.Lines[0].endColor.g, 3);
        Assert.Equal(.01f, Game.Core.startWidth);
        Game.Menu<BoolElement>("No tracers").Set(true);
        Assert.Empty(Game.Lines);

        Game.Menu<BoolElement>("No tracers").Set(false);
        game.Fire();
        Game.Frames(10);
        // After ten frames the round is past the wall face at z 29.5, so a core ending short of
        // 29.4 has turned back.
        Assert.True(Game.Points(Game.Core)[^1].z < 29.4f, "the streak turned back from the wall");
        Game.Menu<BoolElement>("Visual ricochets").Set(false);
        Assert.Empty(Game.Lines);
    }

    [Fact]
    public void Job3_StreakFollowsTheProjectileInThreeLayersAndStopsAtTheHit()
    {
        // VisualRevision = 1 keeps the saved brightness and width as written. Without it, the
        // revision upgrade would raise them.
        using var game = new Game(saved: "VisualRicochets = False\nColor = Amber\nStyle = Short\nWidth = 0.02\nBrightness = 20\nVisualRevision = 1\n");
        game.Fire();
        Game.Frames(2);
        var lines = Game.Lines;
        Assert.Equal(["OuterGlow", "Halo", "Core"], lines.Select(l => l.name));
        // The outer glow and the halo are 7 and 3.2 times the 0.02 m core width.
        Assert.Equal([.14f, .064f, .02f], lines.Select(l => l.startWidth), (a, b) => Math.Abs(a - b) < 1e-5f);
        Assert.All(lines, l => Assert.Equal("Sprites/Default", l.sharedMaterial!.shader.name));
        Assert.All(lines, l => Assert.NotNull(l.sharedMaterial!.mainTexture));
        Assert.All(lines, l => Assert.Equal(20, l.properties["_Color"].r));
        Assert.Equal(.35f, lines[0].endColor.g, 3);
        Assert.Equal(.3f, lines[0].endColor.a, 3);
        // Fire's frame plus two more makes three frames of 1/90 s, so the head is at 3 × 400 / 90
        // ≈ 13.33 m. The Short style keeps the tail 0.7 m behind the head.
        var points = Game.Points(Game.Core);
        Assert.Equal(3 * 400 / 90f, points[^1].z, 2);
        Assert.Equal(.7f, points[^1].z - points[0].z, 3);

        // Nine frames in all take the round past the wall, and with ricochets off nothing stays
        // drawn.
        Game.Frames(6);
        Assert.Empty(Game.Lines);
    }

    [Fact]
    public void Job4_WhichRoundsTrace()
    {
        using var game = new Game(saved: "VisualRicochets = False\n");
        // Marks a shot T when its fire frame leaves a line. It then runs ten frames so that tracer
        // is gone before the next shot.
        string Pattern(int shots)
        {
            var traced = "";
            for (int i = 0; i < shots; i++)
            {
                game.Fire();
                traced += Game.Lines.Length > 0 ? "T" : "-";
                Game.Frames(10);
            }
            return traced;
        }
        Game.Menu<BoolElement>("Every round is a tracer").Set(false);
        // With an interval of 3, the first and fourth shots trace.
        Game.Menu<ValueElement<int>>("Every N projectiles").Set(3);
        Assert.Equal("T--T--", Pattern(6));
        Game.Menu<BoolElement>("Last 5 rounds in magazine").Set(true);
        // With seven rounds loaded, only the third to seventh shots trace, and the eighth does
        // not.
        game.Gun._magState!.AmmoCount = 7;
        Assert.Equal("--TTTTT-", Pattern(8));
        game.Gun._magState.AmmoCount = 30;
        Game.Menu<BoolElement>("Last 5 rounds in magazine").Set(false);
        Game.Menu<BoolElement>("Every round is a tracer").Set(true);
        Assert.Equal("TT", Pattern(2));

        // A round fired inside the level-loading callback draws nothing once the load is over.
        Action<LevelInfo> fireWhileLoading = _ => game.Gun.Fire();
        Hooking.OnLevelLoading += fireWhileLoading;
        Hooking.LoadLevel(new("Next"));
        Hooking.OnLevelLoading -= fireWhileLoading;
        Game.Frames(1);
        Assert.Empty(Game.Lines);
        Game.Menu<BoolElement>("No tracers").Set(true);
        Assert.Equal("--", Pattern(2));
    }

    [Fact]
    public void Job5_CustomStartDrawsALaunchSegmentAheadOfTheMuzzleFor12Ms()
    {
        using var game = new Game(saved: "CustomStartDistance = True\nStartDistanceMeters = 3\n");
        game.Fire();
        // With a 3 m custom start, the fire frame draws the launch segment from 3 m to 3.22 m.
        Assert.Equal([3f, 3.22f], Game.Points(Game.Core).Select(p => p.z), (a, b) => Math.Abs(a - b) < 1e-4f);
        Game.Frames(1);
        // The segment moves 0.24 m per 12 ms, so one frame takes its tail to 3 + 0.24 × (1/90) /
        // 0.012 ≈ 3.222 m.
        Assert.Equal(3 + .24f / 90 / .012f, Game.Points(Game.Core)[0].z, 3);
        Game.Frames(1);
        // Two frames, about 22 ms, after firing, the launch segment is over and the core ends at
        // the round, as in Job3.
        Assert.Equal(3 * 400 / 90f, Game.Points(Game.Core)[^1].z, 2);
    }

    [Fact]
    public void Job6_AnImpactBranchesIntoABouncingPathThatFadesOut()
    {
        using var game = new Game(saved: "RicochetChancePercent = 100\n");
        game.Fire();
        Game.Frames(10);
        // The bounce leaves the wall rising, so its end is short of the face and above y 0.
        var branch = Game.Points(Game.Core);
        Assert.True(branch[^1].z < 29.4f && branch[^1].y > 0, "the branch leaves the wall, upward");
        // Waits up to 200 frames for the core's end alpha to drop below 1, then checks that the
        // fade is only partway through.
        int frames = 0;
        while (Game.Core.endColor.a == 1 && frames++ < 200) Game.Frames(1);
        Assert.InRange(Game.Core.endColor.a, .01f, .99f);
        Game.Frames(18);
        Assert.Empty(Game.Lines);
    }

    [Fact]
    public void Job7_LoadingALevelClearsEveryTracer()
    {
        using var game = new Game();
        game.Fire();
        Assert.NotEmpty(Game.Lines);
        // LoadLevel removes the lines without running a frame, and the next shot draws again.
        Hooking.LoadLevel(new("Next"));
        Assert.Empty(Game.Lines);
        game.Fire();
        Assert.NotEmpty(Game.Lines);
    }
}

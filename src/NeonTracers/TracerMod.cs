/*
 * Draws glowing line trails behind projectiles fired by the local player, can add visual-only
 * ricochet branches, and mirrors both to other players through FusionBridge. A Harmony postfix on
 * Projectile.SetBulletObject calls Begin, which asks TracerSelection whether the shot gets a
 * trace, takes a Trace from a pool capped at MaxTraces, and queues a network Spawn. Update prefix
 * and postfix patches record incoming motion and append sampled positions, sending Point commands
 * at a limited rate. Collision events on the projectile reach OnImpact, which may swap the rest of
 * the flight for a simulated ricochet path. Incoming packets start remote traces from the same
 * pool, tracked per sender in peers and remoteVisuals, and OnLateUpdate advances, retires and
 * redraws every busy trace once a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;
using Vector3 = UnityEngine.Vector3;

[assembly: MelonInfo(typeof(NeonTracers.TracerMod), "Neon Tracers", "0.3.3", "NeonTracers")]

namespace NeonTracers;

/// <summary>
/// Mod entry point that holds the preferences, the shared Trace pool and the network bookkeeping;
/// static Harmony patches and collision listeners reach it through Instance.
/// </summary>
public sealed class TracerMod : MelonMod
{
    // Networked visuals are capped to the same bounded trace pool on every client.
    private const int MaxTraces = 256;
    /// <summary>
    /// Set in OnInitializeMelon and cleared in OnDeinitializeMelon; every static callback checks it
    /// for null, so callbacks that arrive after unload do nothing.
    /// </summary>
    internal static TracerMod Instance;

    private MelonPreferences_Category prefs;
    private MelonPreferences_Entry<bool> enabled;
    private MelonPreferences_Entry<bool> everyRound;
    private MelonPreferences_Entry<bool> ricochets;
    /// <summary>
    /// The menu limits this to 0–100 in steps of 5, and the value passes through
    /// RicochetMath.NormalizeChance on load and on each edit.
    /// </summary>
    private MelonPreferences_Entry<int> ricochetChance;
    private MelonPreferences_Entry<TracerColor> color;
    private MelonPreferences_Entry<TracerStyle> style;
    private MelonPreferences_Entry<float> brightness;
    private MelonPreferences_Entry<float> width;
    private MelonPreferences_Entry<bool> customStart;
    private MelonPreferences_Entry<float> startDistance;
    /// <summary>
    /// Clamped to 1–10 on load and limited to the same range by the menu, so the byte cast in
    /// OwnSettings cannot overflow.
    /// </summary>
    private MelonPreferences_Entry<int> every;
    private Material material;
    private Texture2D glowTexture;
    /// <summary>
    /// Per-session counter for network ids; 0 means the trace is not networked, and
    /// ResetNetworkSession restarts the count.
    /// </summary>
    private uint nextVisualId;
    /// <summary>
    /// Shot counter for the every-N pattern; it is reset whenever a pattern setting changes and on
    /// Clear.
    /// </summary>
    private uint projectileCount;
    /// <summary>
    /// Shared one-shot flag for NetworkWarning, Report and EnsureMaterial, so only the first of any
    /// of these messages is ever logged.
    /// </summary>
    private bool warned;
    /// <summary>
    /// True from level loading until level loaded; while set, Begin starts no local traces and
    /// ReceiveVisuals drops every packet.
    /// </summary>
    private bool loadingScene;
    /// <summary>
    /// Unscaled time before which further settings requests get no reply, which holds Announce to
    /// at most one call per half second.
    /// </summary>
    private float nextSettingsReply;
    private MelonPreferences_Entry<bool> lastFive;
    /// <summary>
    /// Builds a new VisualSettings from the current preference values on each read; enums and the
    /// every/chance integers are narrowed to byte.
    /// </summary>
    internal VisualSettings OwnSettings =>
        new(enabled.Value, everyRound.Value, ricochets.Value, (byte)color.Value, (byte)style.Value,
            brightness.Value, width.Value, (byte)every.Value, (byte)ricochetChance.Value,
            lastFive.Value, customStart.Value, startDistance.Value);
    /// <summary>
    /// Per-sender state keyed by the sender byte; it is created on the first packet from that
    /// sender and holds the epoch, playback tracks and last announced settings.
    /// </summary>
    private readonly Dictionary<byte, PeerState> peers = [];
    /// <summary>
    /// Maps (sender, streak id) to the pooled Trace replaying it; CleanRemoteVisuals drops entries
    /// whose trace has gone idle.
    /// </summary>
    private readonly Dictionary<(byte, uint), Trace> remoteVisuals = [];
    /// <summary>
    /// Keyed by gun instance id; holds the ammo count and Time.time taken just before firing, with
    /// at most MaxTraces entries.
    /// </summary>
    private readonly Dictionary<int, (int Rounds, float Seen)> magazineSnapshots = [];
    private readonly Random visualRandom = new();
    /// <summary>
    /// The pool grows one Trace at a time up to MaxTraces and only shrinks in Clear, which destroys
    /// every Trace.
    /// </summary>
    private readonly List<Trace> traces = [];
    /// <summary>
    /// Projectile instance id to the local trace following that projectile; Sample and UpdatePrefix
    /// only act on projectiles listed here.
    /// </summary>
    private readonly Dictionary<int, Trace> live = [];

    // Chooses a local or recyclable remote visual within the same global trace budget.
    private Trace AllocateTrace()
    {
        // Unlinks remote traces that went idle before their Trace object can be handed out again
        // for a new visual.
        CleanRemoteVisuals();
        // Returns null when the shader is missing; every caller then skips the visual.
        if (!EnsureMaterial())
            return null;
        var trace = traces.Find(t => !t.Busy);
        // When the pool is full and all traces are busy the result stays null, so the shot or
        // remote spawn simply gets no trace.
        if (trace == null && traces.Count < MaxTraces)
        {
            trace = new Trace(material);
            traces.Add(trace);
        }

        return trace;
    }

    /// <summary>
    /// Pushes changed settings onto running local traces so menu edits show at once; remote traces
    /// keep their sender's settings.
    /// </summary>
    private void ApplyLocalSettings()
    {
        foreach (var trace in traces)
            if (trace.Busy && !trace.IsRemote)
                trace.Configure(OwnSettings);
    }

    /// <summary>
    /// With ricochetsOnly set, only ricochet branches are ended, through StopTrace so each sends
    /// Stop. A full clear hides traces without per-trace Stops and sends one Clear instead. Both
    /// paths reset projectileCount.
    /// </summary>
    private void ClearLocal(bool ricochetsOnly = false)
    {
        foreach (var trace in traces)
        {
            if (!trace.Busy || trace.IsRemote || (ricochetsOnly && !trace.IsRicochet)) continue;
            live.Remove(trace.Id);
            if (ricochetsOnly) StopTrace(trace);
            else trace.Hide();
        }

        // Clear carries id 0 and default settings; receivers handle it by removing all of this
        // sender's visuals.
        if (!ricochetsOnly) FusionBridge.Queue(new(VisualOp.Clear, 0, 0, default, default));
        projectileCount = 0;
    }

    private void SpawnNetworkVisual(Trace t)
    {
        if (!FusionBridge.Connected)
            return;
        // Pre-increment that skips 0 on wraparound: from uint.MaxValue, ++ gives 0, so it
        // increments again to 1. Id 0 therefore stays reserved for traces that are not networked,
        // which SendPoint and StopTrace test.
        t.NetworkId = ++nextVisualId == 0 ? ++nextVisualId : nextVisualId;
        // With a custom start the muzzle position is sent; otherwise the projectile position
        // sampled when the trace started.
        var origin = customStart.Value ? t.LaunchOrigin : t.IncomingPoint;
        FusionBridge.Queue(new(VisualOp.Spawn, t.NetworkId, 0, ToNumerics(origin), OwnSettings));
        if (customStart.Value)
        {
            // A second point LaunchStreak.Length ahead, stamped at LaunchStreak.SeedTime, gives
            // receivers a launch direction; Trace.Draw derives a remote launchDirection from
            // playback.Points[1] minus the origin.
            var anchor = origin + t.IncomingDirection * LaunchStreak.Length;
            FusionBridge.Queue(new(VisualOp.Point, t.NetworkId, LaunchStreak.SeedTime, ToNumerics(anchor), default));
        }
    }
    private void SendPoint(Trace t)
    {
        // Sends at most one Point per 1/30 s of trace age. Example: LastSentAge 0.10 and Age 0.12
        // is skipped, Age 0.14 is sent. Because Age is clamped at 14, nothing more is sent after
        // that age.
        if (t.NetworkId == 0 || t.IsRemote || !FusionBridge.Connected || t.Age - t.LastSentAge < .033333335f)
            return;
        t.LastSentAge = t.Age;
        FusionBridge.Queue(new(VisualOp.Point, t.NetworkId, t.Age, ToNumerics(t.Head), default));
    }

    /// <summary>
    /// Sends peers the final head position and age before hiding; remote traces and traces without
    /// a network id are only hidden.
    /// </summary>
    private void StopTrace(Trace t)
    {
        if (t.NetworkId != 0 && !t.IsRemote)
            FusionBridge.Queue(new(VisualOp.Stop, t.NetworkId, t.Age, ToNumerics(t.Head), default));
        t.Hide();
    }

    // Starts a local ricochet bounded by the same point, speed and layer budget used by networked replay.
    private void LaunchVisualRicochet(Trace trace, Vector3 point, System.Numerics.Vector3 velocity, float lifetime,
                                      int mask)
    {
        // Simulates the branch in steps of at most 0.02 s, starting at the trace's current age so
        // samples share the time base of the Point commands.
        var position = ToNumerics(point);
        float consumed = 0, age = trace.Age;
        List<FlightPoint> path = [new(age, position)];
        // Stops when the lifetime is used up, when the path reaches VisualProtocol.MaxPath
        // samples, or at the first hit.
        while (consumed < lifetime && path.Count < VisualProtocol.MaxPath)
        {
            // The final step is shortened to fit: with lifetime 1.13, after 56 steps 1.12 s are
            // consumed and the last dt is 0.01.
            float dt = Math.Min(.02f, lifetime - consumed);
            var before = ToUnity(position);
            RicochetMath.Step(ref position, ref velocity, dt);
            var delta = ToUnity(position) - before;
            consumed += dt;
            // Raycasts along each step's displacement against the projectile's collision layers,
            // ignoring triggers; steps under 1 mm (squared length 1e-6) skip the raycast.
            bool struck = delta.sqrMagnitude > 1e-6f && Physics.Raycast(before, delta.normalized,
                out var hit, delta.magnitude, mask, QueryTriggerInteraction.Ignore);
            // A hit clamps the sample to the surface and ends the branch there.
            if (struck) position = ToNumerics(hit.point);
            path.Add(new(age + consumed, position));
            if (struck) break;
        }

        var samples = path.ToArray();
        // The whole path is fixed up front; the trace then replays it through its playback, and a
        // networked trace sends the full path in one Ricochet command.
        trace.StartRicochet(samples);
        if (trace.NetworkId != 0)
            FusionBridge.Queue(new(VisualOp.Ricochet, trace.NetworkId, samples[0].Time,
                samples[0].Position, default, samples));
    }

    internal void NetworkWarning(string message)
    {
        // Uses the same warned flag as Report and EnsureMaterial.
        if (warned) return;
        warned = true;
        LoggerInstance.Warning($"Ignored tracer network data: {message}");
    }

    internal void ResetNetworkSession()
    {
        // Clear destroys the whole pool and the material, so a new session starts with no traces
        // from either side and ids restart at 1.
        Clear();
        peers.Clear();
        remoteVisuals.Clear();
        nextVisualId = 0;
    }

    internal void ResetNetworkPeers()
    {
        // Hides remote visuals only; local traces, the pool and the id counter stay as they are.
        foreach (var visual in remoteVisuals.Values) visual.Hide();
        remoteVisuals.Clear();
        peers.Clear();
    }

    internal void RemovePeer(byte owner)
    {
        RemovePeerVisuals(owner);
        peers.Remove(owner);
    }

    private void RemovePeerVisuals(byte owner)
    {
        // Keys are copied to an array first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var key in remoteVisuals.Keys.Where(k => k.Item1 == owner).ToArray())
        {
            remoteVisuals[key].Hide();
            remoteVisuals.Remove(key);
        }

        // The peer's playback tracks go too, while its entry, epoch and settings remain.
        if (peers.TryGetValue(owner, out var peer)) peer.Tracks.Clear();
    }

    internal void ReceiveVisuals(byte sender, VisualPacket packet)
    {
        // Packets sent from another scene, or any packet that arrives during a load, are dropped
        // before any state is touched.
        if (loadingScene || packet.Scene != FusionBridge.Scene)
            return;
        if (!peers.TryGetValue(sender, out var peer))
        {
            peer = new();
            peers.Add(sender, peer);
        }

        // Each sender restart resets packet sequence numbers and streak ids from zero.
        if (peer.Epoch != packet.Epoch)
            RemovePeerVisuals(sender);
        // peer.Accept gates the whole packet; if it refuses, none of its commands run.
        if (!peer.Accept(packet))
            return;
        foreach (var command in packet.Commands)
        {
            var key = (sender, command.Id);
            // Apply runs for every command before the switch; Point, Stop and Ricochet have no
            // case below, so for them peer.Apply is the only handling here.
            bool accepted = peer.Apply(command);
            // Refreshing LastReceived resets the 5 s silence timeout that AdvancePlayback applies
            // to open-ended remote tracks.
            if (remoteVisuals.TryGetValue(key, out var existing))
                existing.LastReceived = Time.unscaledTime;
            switch (command.Op)
            {
                case VisualOp.RequestSettings:
                    if (Time.unscaledTime >= nextSettingsReply)
                    {
                        // Requests within half a second of the last reply are ignored, so several
                        // peers asking at once cause one Announce.
                        nextSettingsReply = Time.unscaledTime + .5f;
                        FusionBridge.Announce();
                    }

                    break;
                case VisualOp.Settings:
                    // A sender that turned tracers off loses all of its visuals; otherwise each of
                    // its live remote traces takes the new settings.
                    if (!command.Settings.Enabled) RemovePeerVisuals(sender);
                    else foreach (var pair in remoteVisuals)
                            if (pair.Key.Item1 == sender) pair.Value.Configure(command.Settings);
                    break;
                case VisualOp.Clear: RemovePeerVisuals(sender); break;
                case VisualOp.Spawn:
                    // continue moves straight to the next command in the packet, skipping this
                    // spawn when Apply rejected it.
                    if (!accepted) continue;
                    var trace = AllocateTrace();
                    // With the pool exhausted the track is removed, so no track is kept for an id
                    // that has no visual.
                    if (trace == null) peer.Tracks.Remove(command.Id);
                    else
                    {
                        trace.StartRemote(sender, command.Id, command.Settings,
                            peer.Tracks[command.Id]);
                        remoteVisuals[key] = trace;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Drops entries whose Trace went idle through Hide or a finished fade, along with that
    /// sender's track for the id; keys are materialized before removal.
    /// </summary>
    private void CleanRemoteVisuals()
    {
        foreach (var key in remoteVisuals
                     .Where(p => !p.Value.Busy)
                     .Select(p => p.Key)
                     .ToArray())
        {
            remoteVisuals.Remove(key);
            if (peers.TryGetValue(key.Item1, out var state)) state.Tracks.Remove(key.Item2);
        }
    }

    /// <summary>
    /// Rebuilds the page from scratch; it runs at startup and whenever the refresh button is
    /// pressed, not on its own when settings arrive. Peers are listed by sender byte, and those
    /// that never sent settings are skipped.
    /// </summary>
    private void RefreshPlayerSettings(Page page)
    {
        foreach (var child in page.IndexPages) child.RemoveAll();

        page.RemoveAll();
        page.CreateFunction("Refresh player settings", Color.cyan, () => RefreshPlayerSettings(page));
        page.CreateFunction(FusionBridge.Connected ? "Fusion connected" : "Solo (Fusion installed)",
            Color.white, null);
        foreach (var pair in peers.OrderBy(p => p.Key))
        {
            if (pair.Value.Settings is not { } remote) continue;
            page.CreateFunction($"{FusionBridge.PlayerName(pair.Key)}: "
                                + (remote.Enabled ? "Tracers on" : "No tracers"), Color.green, null);
            // Color and style bytes are cast back to the local enums for display; brightness is
            // shown without decimals.
            page.CreateFunction($"{(TracerColor)remote.Color} / {(TracerStyle)remote.Style} / brightness {remote.Brightness:0}",
                Color.white, null);
            // Precedence for display is last five rounds, then every round, then every N.
            string rounds = remote.LastFive ? "last 5 rounds" : remote.EveryRound ? "every round" : $"every {remote.EveryN}";
            page.CreateFunction($"Width {remote.Width:0.000} / {rounds}", Color.white, null);
            page.CreateFunction(remote.CustomStart ? $"Start distance: {remote.StartDistance:0.##} m"
                                    : "Start distance: Original", Color.white, null);
            page.CreateFunction($"Ricochets: {(remote.Ricochets ? $"{remote.Chance}%" : "Off")}",
                Color.white, null);
        }
    }

    private void CaptureMagazine(Gun gun)
    {
        // Called from the pre-fire hook, so the count is taken before the shot; it records nothing
        // unless last-five mode and tracers are both on.
        if (!lastFive.Value || !enabled.Value || !gun || gun._magState == null) return;
        int id = gun.GetInstanceID();
        // When MaxTraces guns are tracked and a new gun fires, the entry seen longest ago is
        // evicted.
        if (!magazineSnapshots.ContainsKey(id) && magazineSnapshots.Count >= MaxTraces)
            magazineSnapshots.Remove(magazineSnapshots.MinBy(p => p.Value.Seen).Key);
        magazineSnapshots[id] = (gun._magState.AmmoCount, Time.time);
    }

    private int? ReadMagazineSnapshot(Gun gun)
    {
        // gun == null catches a C# null and !gun a destroyed Unity object; a snapshot older than 2
        // s counts as missing and gives null.
        if (gun == null || !gun || !magazineSnapshots.TryGetValue(gun.GetInstanceID(), out var snapshot) ||
            Time.time - snapshot.Seen > 2f) return null;
        return snapshot.Rounds;
    }

    /// <summary>
    /// Preferences are loaded and normalized first, then the menu is built from the normalized
    /// values, then FusionBridge is initialized and the hooks and patches installed.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Instance = this;
        prefs = MelonPreferences.CreateCategory("NeonTracers");
        enabled = prefs.CreateEntry("Enabled", true);
        color = prefs.CreateEntry("Color", TracerColor.Green);
        style = prefs.CreateEntry("Style", TracerStyle.Standard);
        brightness = prefs.CreateEntry("Brightness", 12f);
        width = prefs.CreateEntry("Width", .03f);
        customStart = prefs.CreateEntry("CustomStartDistance", false);
        startDistance = prefs.CreateEntry("StartDistanceMeters", 1.5f);
        startDistance.Value = LaunchStreak.NormalizeDistance(startDistance.Value);
        every = prefs.CreateEntry("EveryNProjectiles", 1);
        // Out-of-range enum values, as from a hand-edited file, fall back to the defaults.
        if (!Enum.IsDefined(typeof(TracerColor), color.Value)) color.Value = TracerColor.Green;
        if (!Enum.IsDefined(typeof(TracerStyle), style.Value)) style.Value = TracerStyle.Standard;
        // Non-finite values take the fallback, others are clamped: brightness 80 becomes 50, width
        // 0.001 becomes 0.004.
        brightness.Value = ValidFloat(brightness.Value, 12, 1, 50);
        width.Value = ValidFloat(width.Value, .03f, .004f, .1f);
        // One-time upgrade for existing configs without overwriting a later saved editor adjustment.
        var revision = prefs.CreateEntry("VisualRevision", 0);
        // Configs below revision 1 get brightness and width raised to at least 12 and 0.03 once;
        // revision then becomes 1, so lower values chosen later persist.
        bool upgraded = revision.Value < 1;
        if (upgraded)
        {
            brightness.Value = Math.Max(brightness.Value, 12);
            width.Value = Math.Max(width.Value, .03f);
            revision.Value = 1;
        }

        every.Value = Math.Clamp(every.Value, 1, 10);
        // The default is only used when the file lacks the entry, so an older config with every ==
        // 1 starts in every-round mode.
        everyRound = prefs.CreateEntry("EveryRoundIsTracer", every.Value == 1);
        lastFive = prefs.CreateEntry("LastFiveRoundsOnly", false);
        ricochets = prefs.CreateEntry("VisualRicochets", true);
        ricochetChance = prefs.CreateEntry("RicochetChancePercent", 25);
        ricochetChance.Value = RicochetMath.NormalizeChance(ricochetChance.Value);
        // Writes the upgraded values and revision back; Save also refreshes local traces and
        // announces to peers.
        if (upgraded) Save();

        var menu = Page.Root.CreatePage("Neon Tracers", Color.green);
        // The toggle is inverted: checked means disabled, and checking it ends all local traces
        // and sends Clear.
        menu.CreateBool("No tracers", Color.white, !enabled.Value, v =>
        {
            enabled.Value = !v;
            if (v) ClearLocal();
            Save();
        });
        menu.CreateBool("Every round is a tracer", Color.green, everyRound.Value, v =>
        {
            everyRound.Value = v;
            // Pattern changes reset the shot counter so the new pattern counts from the next shot.
            projectileCount = 0;
            Save();
        });
        menu.CreateBool("Last 5 rounds in magazine", Color.green, lastFive.Value, v =>
        {
            // Snapshots are also dropped, since they are only captured while this mode is on.
            lastFive.Value = v; projectileCount = 0; magazineSnapshots.Clear(); Save();
        });
        menu.CreateBool("Visual ricochets", Color.green, ricochets.Value, v =>
        {
            ricochets.Value = v;
            // Turning ricochets off ends only branches already in flight; normal traces continue.
            if (!v) ClearLocal(true);
            Save();
        });
        menu.CreateInt("Ricochet chance (%)", Color.green, ricochetChance.Value, 5, 0, 100, v =>
        {
            ricochetChance.Value = RicochetMath.NormalizeChance(v);
            Save();
        });
        menu.CreateEnum("Color", Color.white, color.Value, v =>
        {
            color.Value = (TracerColor)v;
            Save();
        });
        menu.CreateEnum("Style", Color.white, style.Value, v =>
        {
            style.Value = (TracerStyle)v;
            Save();
        });
        menu.CreateFloat("Brightness", Color.white, brightness.Value, 1, 1, 50, v =>
        {
            brightness.Value = v;
            Save();
        });
        menu.CreateFloat("Width (meters)", Color.white, width.Value, .002f, .004f, .1f, v =>
        {
            width.Value = v;
            Save();
        });
        menu.CreateBool("Custom start distance", Color.white, customStart.Value, v =>
        {
            customStart.Value = v;
            Save();
        });
        // Slider covers 0–10 m in 0.25 steps, and the value is normalized before storing.
        menu.CreateFloat("Tracer start distance (m)", Color.white, startDistance.Value, .25f, 0,
            10, v =>
        {
            startDistance.Value = LaunchStreak.NormalizeDistance(v);
            Save();
        });
        menu.CreateInt("Every N projectiles", Color.white, every.Value, 1, 1, 10, v =>
        {
            every.Value = v;
            projectileCount = 0;
            Save();
        });
        var playerPage = menu.CreatePage("Fusion player settings", Color.cyan, 12);
        RefreshPlayerSettings(playerPage);
        FusionBridge.Initialize(this);

        Hooking.OnLevelLoading += OnLevelLoading;
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnPreFireGun += CaptureMagazine;
        // The SetBulletObject postfix starts traces; the Update prefix records motion before
        // Projectile.Update runs and the postfix samples the position after it.
        HarmonyInstance.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.SetBulletObject)),
            postfix: new HarmonyMethod(typeof(TracerMod), nameof(SpawnPostfix)));
        HarmonyInstance.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Update)),
            new HarmonyMethod(typeof(TracerMod), nameof(UpdatePrefix)),
            new HarmonyMethod(typeof(TracerMod), nameof(UpdatePostfix)));
        LoggerInstance.Msg("Ready: BoneMenu > Neon Tracers. Fusion per-player sync registered.");
    }

    /// <summary>
    /// Example: NaN gives the fallback, 0.2 with range 0.004–0.1 gives 0.1.
    /// </summary>
    private static float ValidFloat(float v, float fallback, float min, float max) =>
        !float.IsFinite(v) ? fallback : Math.Clamp(v, min, max);

    /// <summary>
    /// Order: write the file, reconfigure running local traces, then announce the new settings to
    /// peers.
    /// </summary>
    private void Save()
    {
        prefs.SaveToFile(false);
        ApplyLocalSettings();
        FusionBridge.Announce();
    }

    private void OnLevelLoading(LevelInfo _)
    {
        loadingScene = true;
        // Clear destroys the pool, material and texture; EnsureMaterial and AllocateTrace rebuild
        // them on the next trace.
        Clear();
        FusionBridge.SceneChanged();
    }
    private void OnLevelLoaded(LevelInfo _) { loadingScene = false; FusionBridge.SceneChanged(); }

    /// <summary>
    /// Harmony's __N names bind the patched method's arguments by position (second, fifth and
    /// sixth), which decide ownership and the source gun. Exceptions go to Report so they do not
    /// leave the patch.
    /// </summary>
    private static void SpawnPostfix(Projectile __instance, Transform __1,
        Rigidbody __4, TriggerRefProxy __5)
    {
        if (Instance == null) return;
        try
        {
            Instance.Begin(__instance,
                FusionBridge.IsLocalShot(__1, __4, __5), FusionBridge.FindSourceGun(__1, __4));
        }
        catch (Exception e)
        {
            Instance.Report(e);
        }
    }
    private static void UpdatePostfix(Projectile __instance)
    {
        if (Instance == null) return;
        try { Instance.Sample(__instance); }
        catch (Exception e) { Instance.Report(e); }
    }
    private static void UpdatePrefix(Projectile __instance)
    {
        if (Instance == null) return;
        try
        {
            // Only projectiles with a live trace are recorded; this keeps IncomingPoint and
            // IncomingDirection at the pre-update state that OnImpact raycasts from.
            if (Instance.live.TryGetValue(__instance.GetInstanceID(), out var trace))
                trace.CaptureIncoming(__instance);
        }
        catch (Exception e) { Instance.Report(e); }
    }

    // Converts an existing collision into a short visual-only ricochet branch.
    private void OnImpact(Trace trace, Collider collider)
    {
        // Each trace is checked at most once; remote traces start with ImpactChecked set, and
        // ricochet branches and traces whose projectile was released are skipped.
        if (!enabled.Value || !trace.Busy || trace.IsRicochet || trace.ImpactChecked ||
            trace.Projectile == null) return;
        trace.ImpactChecked = true;
        try
        {
            // The chance roll comes after ImpactChecked is set, so a failed roll is final for this
            // trace.
            if (!ricochets.Value || !collider ||
                !RicochetMath.ShouldBounce(visualRandom.NextDouble(), ricochetChance.Value)) return;

            // Raycasts the struck collider from the last pre-update point to get the hit point and
            // normal. The distance is at least 5 m, else twice one frame's travel plus 1 m: speed
            // 400 at dt 0.011 gives 400 × 0.011 × 2 + 1 = 9.8 m.
            var ray = new Ray(trace.IncomingPoint, trace.IncomingDirection);
            float distance = Math.Max(5, trace.IncomingSpeed *
                Math.Max(Time.deltaTime, .001f) * 2 + 1);
            if (!collider.Raycast(ray, out var hit, distance)) return;
            // Bounce direction comes from RicochetMath.LaunchDirection with random factors from
            // 0.6–1.3 and −0.3–0.3; speed is 55–110 and lifetime 1.1–1.8 s.
            var reflected = RicochetMath.LaunchDirection(ToNumerics(trace.IncomingDirection),
                ToNumerics(hit.normal), Range(.6f, 1.3f), Range(-.3f, .3f));
            // The layer mask is read while Projectile is still set, before StartRicochet clears
            // it.
            int mask = trace.Projectile.collisionLayers.value;
            // Leaving live stops Sample and UpdatePrefix from feeding the real projectile's
            // positions into the branch.
            live.Remove(trace.Id);
            // Extends the trail to the surface before the branch starts.
            trace.Add(hit.point);
            // Starts 2.5 cm off the surface along the normal so the first step's raycast begins
            // clear of the struck face.
            LaunchVisualRicochet(trace, hit.point + hit.normal * .025f,
                reflected * Range(55, 110), Range(1.1f, 1.8f), mask);
        }
        finally
        {
            // Every path that did not start a branch ends the trace here: ricochets off, failed
            // roll, missed raycast or an exception.
            if (!trace.IsRicochet)
            {
                live.Remove(trace.Id);
                StopTrace(trace);
            }
        }
    }

    /// <summary>
    /// Uniform value in [min, max) from the shared visual Random.
    /// </summary>
    private float Range(float min, float max) => min + (max - min) * (float)visualRandom.NextDouble();
    private static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.x, v.y, v.z);
    private static Vector3 ToUnity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    private void Report(Exception e)
    {
        // Only the first error is logged; later ones are swallowed so a repeating fault does not
        // flood the log.
        if (warned)
            return;
        warned = true;
        LoggerInstance.Warning($"Tracer effect error (further errors suppressed): {e}");
    }

    private void Begin(Projectile p, bool ownedLocally, Gun sourceGun)
    {
        int id = p.GetInstanceID();
        // If this projectile instance already has a trace it is stopped first, so one projectile
        // never drives two traces.
        if (live.Remove(id, out var old)) StopTrace(old);

        if (loadingScene || !ownedLocally || !enabled.Value) return;
        // Preserve or advance pattern counter before the shared ShouldTrace decision.
        uint shot = projectileCount;
        // The counter advances only in every-N mode, and ShouldTrace gets the value from before
        // the increment: with count 0 the first shot is checked as shot 0.
        if (!lastFive.Value && !everyRound.Value) projectileCount++;
        // In last-five mode rounds is null when no snapshot from the past 2 s exists for the
        // source gun.
        int? rounds = lastFive.Value ? ReadMagazineSnapshot(sourceGun) : null;
        if (!TracerSelection.ShouldTrace(true, lastFive.Value, everyRound.Value, every.Value, rounds, shot))
            return;
        var trace = AllocateTrace();
        if (trace == null)
            return;
        // Uses the gun's fire point when the gun is alive and has one, otherwise the projectile's
        // own position.
        var origin = sourceGun != null && sourceGun && sourceGun.firePointTransform
            ? sourceGun.firePointTransform.position
            : p.transform.position;
        trace.Start(p, OwnSettings, origin);
        // Registered in live before sending, so later Update samples find it.
        live[id] = trace;
        SpawnNetworkVisual(trace);
    }

    /// <summary>
    /// Creates the shared material and a 2×64 linear glow texture on first use; the texture is then
    /// made non-readable.
    /// </summary>
    private bool EnsureMaterial()
    {
        if (material != null)
            return true;
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            if (!warned) LoggerInstance.Warning("Sprites/Default shader unavailable; tracers cannot render.");
            warned = true;
            return false;
        }

        material = new(shader) { name = "NeonTracers_Unlit" };
        glowTexture = new(2, 64, TextureFormat.RGBA32, false, true)
        {
            name = "NeonTracers_SoftGlow",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var pixels = new Color[128];
        for (int y = 0; y < 64; y++)
        {
            // Maps rows 0–63 to −1…1 and takes the distance from the centre.
            float offset = Math.Abs(y / 63f * 2 - 1);
            // Alpha is (1 − offset²)³: about 1 at the centre, 0 at rows 0 and 63, and (0.75)³ ≈
            // 0.42 at offset 0.5; both columns get the same value.
            float alpha = MathF.Pow(1 - offset * offset, 3);
            pixels[y * 2] = pixels[y * 2 + 1] = new(1, 1, 1, alpha);
        }

        glowTexture.SetPixels(pixels);
        glowTexture.Apply(false, true);
        material.mainTexture = glowTexture;
        return true;
    }

    private void Sample(Projectile p)
    {
        // Only projectiles with a live trace are sampled.
        if (!live.TryGetValue(p.GetInstanceID(), out var trace))
            return;
        trace.Add(p.transform.position);
        // A finished or inactive projectile ends the trace after its final position has been
        // added.
        if (p.isFinished || !p.gameObject.activeInHierarchy)
        {
            live.Remove(p.GetInstanceID());
            StopTrace(trace);
            return;
        }
        SendPoint(trace);
    }

    public override void OnLateUpdate()
    {
        // Tick runs first so network work for this frame happens before traces advance and draw.
        FusionBridge.Tick();
        foreach (var t in traces)
        {
            if (!t.Busy)
                continue;
            t.AdvancePlayback();
            // !t.Projectile also catches a destroyed Unity object whose reference is still
            // non-null; traces older than 10 s are stopped too.
            if (t.Projectile != null && (!t.Projectile || !t.Projectile.gameObject.activeInHierarchy ||
                                         Time.time - t.Started > 10f))
            {
                live.Remove(t.Id);
                StopTrace(t);
            }

            // Draw returns early for traces just stopped above, since Hide cleared Busy.
            t.Draw();
        }

        // Also forget remote visuals that are no longer shown.
        CleanRemoteVisuals();
    }

    /// <summary>
    /// Destroys every pooled Trace and the material and texture; peers and the id counter are left
    /// as they are.
    /// </summary>
    private void Clear()
    {
        magazineSnapshots.Clear();
        live.Clear();
        remoteVisuals.Clear();
        foreach (var t in traces)
            t.Dispose();
        traces.Clear();
        if (material != null) Object.Destroy(material);
        material = null;
        if (glowTexture != null) Object.Destroy(glowTexture);
        glowTexture = null;
        projectileCount = 0;
    }

    /// <summary>
    /// Unhooks events, shuts down the bridge and removes the patches before destroying visuals, so
    /// no callback reaches a half-torn-down mod.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        Hooking.OnLevelLoading -= OnLevelLoading;
        Hooking.OnLevelLoaded -= OnLevelLoaded;
        Hooking.OnPreFireGun -= CaptureMagazine;
        FusionBridge.Dispose();
        HarmonyInstance.UnpatchSelf();
        Clear();
        Instance = null;
    }

    /// <summary>
    /// One pooled visual: a root object with outer glow, halo and core LineRenderers sharing one
    /// material, drawn from a point list kept within the trail length and 96 points.
    /// </summary>
    private sealed class Trace
    {
        private readonly GameObject root;
        private readonly LineRenderer core;
        private readonly LineRenderer halo;
        private readonly LineRenderer outerGlow;
        private readonly List<Vector3> points = new(96);
        private readonly MaterialPropertyBlock properties = new();
        private Color tint;
        /// <summary>
        /// Trail length budget in world units taken from settings.Length; Add trims the oldest part
        /// of the path to fit it.
        /// </summary>
        private float length;
        /// <summary>
        /// −1 while the trace is active; otherwise the Time.time when Finish began the fade.
        /// </summary>
        private float ended;
        private const float FadeSeconds = .2f;
        /// <summary>
        /// Built once per Trace and reused, so RemoveListener can detach the same delegate it
        /// added.
        /// </summary>
        private readonly UnityAction<Collider, Vector3, Vector3> collisionListener;
        private UnityEventCollision collisionEvent;
        internal bool IsRemote { get; private set; }
        internal uint NetworkId { get; set; }
        internal float LastSentAge { get; set; }
        internal float LastReceived { get; set; }
        /// <summary>
        /// Clamped to 0–14 s; a remote trace's Started is set 0.1 s ahead, so its Age stays 0 for
        /// that first 0.1 s.
        /// </summary>
        internal float Age => Math.Clamp(Time.time - Started, 0f, 14f);
        internal Vector3 Head => points.Count > 0 ? points[^1] : IncomingPoint;
        internal Vector3 LaunchOrigin { get; private set; }
        internal bool IsRicochet { get; private set; }
        internal bool ImpactChecked { get; set; }
        internal Vector3 IncomingPoint { get; private set; }
        internal Vector3 IncomingDirection { get; private set; }
        internal float IncomingSpeed { get; private set; }

        private RemotePlayback playback;
        private int replayed;
        private Vector3 launchDirection;
        private bool customLaunch;
        private float launchDistance;

        public Trace(Material mat)
        {
            // The listener reads Instance on each call, so collisions arriving after unload do
            // nothing.
            collisionListener = new Action<Collider, Vector3, Vector3>((collider, _, _) =>
            {
                var owner = Instance;
                if (owner == null) return;
                try { owner.OnImpact(this, collider); }
                catch (Exception e) { owner.Report(e); }
            });
            root = new("NeonTracers_Visual");
            // The root survives scene loads; only Dispose destroys it.
            Object.DontDestroyOnLoad(root);
            outerGlow = MakeLine("OuterGlow", mat);
            halo = MakeLine("Halo", mat);
            core = MakeLine("Core", mat);
            // Stays inactive until Start or StartRemote.
            root.SetActive(false);
        }

        /// <summary>
        /// World-space, camera-facing line with no shadows and two cap vertices, parented to the
        /// trace root.
        /// </summary>
        private LineRenderer MakeLine(string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = mat;
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2;
            line.positionCount = 0;
            return line;
        }

        public void Start(Projectile p, VisualSettings settings, Vector3 muzzle)
        {
            // The Trace is reused, so the previous listener is detached and every per-shot field
            // reset before subscribing again.
            DetachCollision();
            Projectile = p;
            Id = p.GetInstanceID();
            Started = Time.time;
            IsRemote = false;
            NetworkId = 0;
            LastSentAge = 0;
            IsRicochet = false;
            ImpactChecked = false;
            playback = null;
            // Called before launchDirection is copied, since that copy reads IncomingDirection.
            CaptureIncoming(p);
            LaunchOrigin = muzzle;
            launchDirection = IncomingDirection;
            Busy = true;
            ended = -1;
            points.Clear();
            // Seeds one point, which Add needs because it compares with the last point.
            points.Add(p.transform.position);
            Configure(settings);
            // Zeroing the position counts keeps the previous shot's line from showing before the
            // first Draw.
            core.positionCount = halo.positionCount = outerGlow.positionCount = 0;
            root.SetActive(true);
            // Subscribes to the projectile's collision event; each collision calls OnImpact
            // through collisionListener.
            collisionEvent = p.onCollision;
            if (collisionEvent != null) collisionEvent.AddListener(collisionListener);
        }

        public void Configure(VisualSettings settings)
        {
            customLaunch = settings.CustomStart;
            launchDistance = settings.StartDistance;
            // Color byte picks the tint; unknown values fall back to the green-dominant default.
            tint = settings.Color switch
            {
                1 => new(1f, .025f, .005f),
                2 => new(1f, .35f, .005f),
                3 => new(.005f, .8f, 1f),
                _ => new(.025f, 1f, .005f)
            };
            length = settings.Length;
            // Widths keep the ratio 1 : 3.2 : 7; width 0.03 gives 0.03, 0.096 and 0.21.
            core.startWidth = core.endWidth = settings.Width;
            halo.startWidth = halo.endWidth = settings.Width * 3.2f;
            outerGlow.startWidth = outerGlow.endWidth = settings.Width * 7f;
            // Brightness scales the material's RGB through _Color, with alpha 1.
            properties.SetColor("_Color", new(settings.Brightness, settings.Brightness,
                settings.Brightness, 1f));
            core.SetPropertyBlock(properties);
            halo.SetPropertyBlock(properties);
            outerGlow.SetPropertyBlock(properties);
        }

        public void StartRemote(byte owner, uint id, VisualSettings settings, RemotePlayback track)
        {
            // A remote trace has no projectile, and ImpactChecked is set so OnImpact never acts on
            // it.
            DetachCollision();
            Projectile = null;
            IsRemote = true;
            NetworkId = id;
            IsRicochet = false;
            ImpactChecked = true;
            Busy = true;
            ended = -1;
            // Starting 0.1 s in the future delays replay, since AdvancePlayback returns until
            // Time.time reaches Started.
            Started = Time.time + .1f;
            LastReceived = Time.unscaledTime;
            playback = track;
            // −1 makes the first AdvancePlayback replay committed points from index 0.
            replayed = -1;
            points.Clear();
            // Reads the track's first point, so the track must already hold at least one point.
            points.Add(ToUnity(track.Points[0].Position));
            LaunchOrigin = points[0];
            launchDirection = Vector3.zero;
            Configure(settings);
            core.positionCount = halo.positionCount = outerGlow.positionCount = 0;
            root.SetActive(true);
        }

        internal void CaptureIncoming(Projectile p)
        {
            IncomingPoint = p.transform.position;
            // Falls back to transform.forward when the stored direction is near zero (squared
            // length under 1e-6).
            IncomingDirection = p._direction.sqrMagnitude > 1e-6f
                ? p._direction.normalized
                : p.transform.forward;
            IncomingSpeed = Math.Abs(p.currentSpeed);
        }

        private void DetachCollision()
        {
            if (collisionEvent != null) collisionEvent.RemoveListener(collisionListener);
            collisionEvent = null;
        }

        // Handles the pre-existing impact event and starts the visual redirect branch.
        internal void StartRicochet(FlightPoint[] path)
        {
            // Clearing Projectile makes OnLateUpdate's projectile checks skip this trace; a new
            // RemotePlayback built from the path then drives the branch the same way remote traces
            // are driven.
            DetachCollision();
            Projectile = null;
            IsRicochet = true;
            playback = new();
            playback.Ricochet(path);
            replayed = -1;
            Add(ToUnity(path[0].Position));
        }

        internal void AdvancePlayback()
        {
            // Skipped when there is no playback, while fading, or before Started.
            if (playback == null || ended >= 0 || Time.time < Started)
                return;
            // Open-ended remote tracks (EndTime infinite) are hidden after 5 s of unscaled time
            // without packets.
            if (IsRemote && float.IsPositiveInfinity(playback.EndTime) &&
                Time.unscaledTime - LastReceived > 5f)
            {
                Hide();
                return;
            }
            // Any played-back trace is hidden 15 s after Started regardless of data.
            if (Time.time - Started > 15f)
            {
                Hide();
                return;
            }

            var frame = playback.Evaluate(Age);
            if (frame.Hide)
            {
                Hide();
                return;
            }

            // A late visual may need several committed points in one display frame.
            for (int i = replayed + 1; i <= playback.Cursor; i++) Add(ToUnity(playback.Points[i].Position));
            // Remembers the last committed index so each point is added only once.
            replayed = playback.Cursor;
            // Then adds the interpolated position for the current age, which may sit between
            // committed points.
            Add(ToUnity(frame.Position));
            IsRicochet = frame.Ricochet;
            // A fade frame starts the 0.2 s fade handled by Draw.
            if (frame.Fade)
                Finish();
        }

        public void Add(Vector3 p)
        {
            // Moves under 1 mm are ignored; points[^1] relies on the list never being empty, which
            // Start and StartRemote ensure.
            if ((p - points[^1]).sqrMagnitude < 1e-6f)
                return;
            points.Add(p);
            float allowed = length;
            // Preserve queued path information: a large catch-up step may remove
            // several intermediate points, not merely the oldest retained point.
            for (int i = points.Count - 1; i > 0; i--)
            {
                float segment = Vector3.Distance(points[i], points[i - 1]);
                if (segment > allowed)
                {
                    points[i - 1] = Vector3.Lerp(points[i], points[i - 1], allowed / segment);
                    if (i > 1) points.RemoveRange(0, i - 1);
                    break;
                }

                allowed -= segment;
            }

            // Hard cap of 96 points regardless of length.
            if (points.Count > 96) points.RemoveRange(0, points.Count - 96);
        }

        public void Finish()
        {
            // Only the first call starts the fade; later calls keep the original end time.
            if (ended >= 0) return;
            DetachCollision();
            IsRicochet = false;
            Projectile = null;
            ended = Time.time;
        }

        public void Hide()
        {
            // Ends the trace at once without a fade and frees it for reuse.
            DetachCollision();
            Projectile = null;
            IsRicochet = false;
            Busy = false;
            root.SetActive(false);
        }

        public void Draw()
        {
            if (!Busy) return;
            // Alpha falls linearly over FadeSeconds: 0.1 s after the end it is 0.5; at 0 or below
            // the trace is freed.
            float alpha = ended < 0 ? 1 : 1 - (Time.time - ended) / FadeSeconds;
            if (alpha <= 0)
            {
                Busy = false;
                root.SetActive(false);
                return;
            }

            // The core is blended 30% toward white; each line's start color belongs to the oldest
            // point, so the tail is fainter and halo and outer glow fade to zero there.
            var brightCore = Color.Lerp(tint, Color.white, .3f);
            brightCore.a = alpha;
            var mid = tint; mid.a = alpha * .65f;
            var outer = tint; outer.a = alpha * .3f;
            core.startColor = new(brightCore.r, brightCore.g, brightCore.b, alpha * .35f);
            core.endColor = brightCore;
            halo.startColor = new(mid.r, mid.g, mid.b, 0); halo.endColor = mid;
            outerGlow.startColor = new(outer.r, outer.g, outer.b, 0); outerGlow.endColor = outer;
            core.positionCount = halo.positionCount = outerGlow.positionCount = points.Count;
            // Remote traces take their launch direction from the first replayed step.
            if (IsRemote && playback != null && playback.Points.Count > 1)
                launchDirection = ToUnity(playback.Points[1].Position) - LaunchOrigin;
            // While not fading, LaunchStreak may replace the trail with a two-point streak from
            // the launch origin; when it returns false the stored points are drawn.
            if (ended < 0 && LaunchStreak.TryGetSegment(ToNumerics(LaunchOrigin), ToNumerics(launchDirection),
                    Time.time - Started, IsRicochet, customLaunch, launchDistance, out var start,
                    out var head))
            {
                core.positionCount = halo.positionCount = outerGlow.positionCount = 2;
                var launchStart = ToUnity(start);
                var launchHead = ToUnity(head);
                core.SetPosition(0, launchStart); halo.SetPosition(0, launchStart);
                outerGlow.SetPosition(0, launchStart);
                core.SetPosition(1, launchHead); halo.SetPosition(1, launchHead);
                outerGlow.SetPosition(1, launchHead);
                return;
            }
            for (int i = 0; i < points.Count; i++)
            {
                core.SetPosition(i, points[i]); halo.SetPosition(i, points[i]);
                outerGlow.SetPosition(i, points[i]);
            }
        }

        public int Id { get; private set; }
        public float Started { get; private set; }
        public bool Busy { get; private set; }

        public void Dispose()
        {
            DetachCollision();
            Object.Destroy(root);
        }

        public Projectile Projectile { get; private set; }
    }
}

/*
 * Carries tracer visuals across a LabFusion multiplayer session. Local code queues VisualCommands,
 * Tick packs them into encoded packets that are sent reliably, and incoming packets must pass a
 * byte budget for their sender before they are decoded and handed to the TracerMod instance. The
 * module and message handler registered in Initialize route received bytes to Receive, skipping
 * the local player and unknown IDs. The epoch, sequence, queue and budgets are reset when a server
 * is started or joined, on disconnect, on a scene change, or when Tick sees the connection state
 * change. Nothing is queued or received until Initialize has stored the mod.
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Scene;
using LabFusion.Utilities;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using System;
using System.Collections.Generic;

namespace NeonTracers;
/// <summary>
/// The handler is registered only when none exists yet for this message type, so registering the
/// module again does not add a second one.
/// </summary>
public sealed class TracerFusionModule : Module { public override string Name => "Neon Tracers"; public override string Author => "NeonTracers"; public override System.Version Version => new(0, 3, 3); protected override void OnModuleRegistered() { if (ModuleMessageManager.GetHandlerByType(typeof(TracerFusionMessage)) == null) ModuleMessageManager.RegisterHandler<TracerFusionMessage>(); } }
[Net.SkipHandleWhileLoading]
public sealed class TracerFusionMessage : ModuleMessageHandler { protected override void OnHandleMessage(ReceivedMessage received) { if (received.Sender is { } sender && sender != PlayerIDManager.LocalSmallID && PlayerIDManager.HasPlayerID(sender)) FusionBridge.Receive(sender, received.Bytes); } }
internal static class FusionBridge
{
    private static TracerMod? mod;
    private static ulong sequence;
    private static bool wasConnected;
    private static float nextFlush, nextSettings;
    /// <summary>
    /// A new epoch is made on every reset and scene change and goes out with every packet, next to
    /// a sequence number that restarts at zero.
    /// </summary>
    private static Guid epoch = Guid.NewGuid();
    private static readonly List<VisualCommand> pending = new();
    /// <summary>
    /// Per-sender token bucket, keyed by small player ID: bytes still allowed and the time of the
    /// last update.
    /// </summary>
    private static readonly Dictionary<byte, (double Tokens, float Time)> budgets = new();
    public static bool Connected => NetworkInfo.HasServer && PlayerIDManager.LocalID != null;
    public static byte LocalId => PlayerIDManager.LocalSmallID;
    public static string Scene => FusionSceneManager.Barcode ?? string.Empty;
    public static void Initialize(TracerMod instance)
    {
        mod = instance; ModuleManager.RegisterModule<TracerFusionModule>();
        MultiplayerHooking.OnStartedServer += Reset; MultiplayerHooking.OnJoinedServer += Reset; MultiplayerHooking.OnDisconnected += Reset;
        MultiplayerHooking.OnPlayerJoined += Joined; MultiplayerHooking.OnPlayerLeft += Left;
    }
    public static void Dispose()
    {
        MultiplayerHooking.OnStartedServer -= Reset; MultiplayerHooking.OnJoinedServer -= Reset; MultiplayerHooking.OnDisconnected -= Reset;
        MultiplayerHooking.OnPlayerJoined -= Joined; MultiplayerHooking.OnPlayerLeft -= Left; pending.Clear(); budgets.Clear(); mod = null;
    }
    /// <summary>
    /// A new player gets our settings, and a request for the settings of others.
    /// </summary>
    private static void Joined(PlayerID id) { Announce(); Queue(new(VisualOp.RequestSettings, 0, 0, default, default, null)); }
    private static void Left(PlayerID id) { budgets.Remove(id.SmallID); mod?.RemovePeer(id.SmallID); }
    private static void Reset()
    {
        // wasConnected is updated here so that Tick does not fire another Reset on the next frame.
        pending.Clear(); budgets.Clear(); epoch = Guid.NewGuid(); sequence = 0; wasConnected = Connected;
        mod?.ResetNetworkSession(); Announce(); Queue(new(VisualOp.RequestSettings, 0, 0, default, default, null));
    }
    public static void SceneChanged()
    {
        // Unlike Reset, this keeps the receive budgets and resets peers rather than the whole
        // network session.
        pending.Clear(); epoch = Guid.NewGuid(); sequence = 0; mod?.ResetNetworkPeers();
        Announce(); Queue(new(VisualOp.RequestSettings, 0, 0, default, default, null));
    }
    public static void Announce() { if (mod != null) Queue(new(VisualOp.Settings, 0, 0, default, mod.OwnSettings, null)); }
    public static void Queue(VisualCommand command)
    {
        if (!Connected || mod == null) return;
        // Past 512 queued commands the backlog is dropped and replaced by Clear, so peers wipe
        // visuals they can no longer be kept in sync with.
        if (pending.Count >= 512) { pending.Clear(); pending.Add(new(VisualOp.Clear, 0, 0, default, default, null)); }
        pending.Add(command);
    }
    public static void Tick()
    {
        // Catches connection changes that none of the hooks reported.
        if (Connected != wasConnected) Reset();
        if (!Connected) return;
        // Settings and RequestSettings are re-sent every 5 seconds so peers that missed a packet
        // still catch up.
        if (UnityEngine.Time.unscaledTime >= nextSettings) { nextSettings = UnityEngine.Time.unscaledTime + 5; Announce(); Queue(new(VisualOp.RequestSettings, 0, 0, default, default, null)); }
        if (UnityEngine.Time.unscaledTime < nextFlush || pending.Count == 0) return;
        // Flushes at most about 30 times a second, with up to four packets per flush.
        nextFlush = UnityEngine.Time.unscaledTime + .033333335f;
        for (int burst = 0; burst < 4 && pending.Count > 0; burst++)
        {
            // A packet takes at most 64 commands and about 8000 estimated bytes: 32 of header,
            // then 80 per command plus 16 per path point. A 20-point path counts 400, so 19 of
            // them fit. A single command above the limit goes out alone, so the queue moves on.
            int count = 0, estimate = 32;
            while (count < pending.Count && count < VisualProtocol.MaxCommands)
            {
                var p = pending[count]; int size = 80 + (p.Path?.Length ?? 0) * 16;
                if (count > 0 && estimate + size > 8000) break;
                estimate += size; count++;
            }
            var commands = pending.GetRange(0, count).ToArray(); pending.RemoveRange(0, count);
            var bytes = VisualProtocol.Encode(new(epoch, ++sequence, commands, Scene));
            using var message = NetMessage.ModuleCreate<TracerFusionMessage>(bytes, CommonMessageRoutes.ReliableToOtherClients, LocalId);
            // The host broadcasts to every other player, and a client sends to the server.
            if (NetworkInfo.IsHost) MessageSender.BroadcastMessageExcept(LocalId, NetworkChannel.Reliable, message, false);
            else MessageSender.SendToServer(NetworkChannel.Reliable, message);
        }
    }
    /// <summary>
    /// Token bucket: a sender holds at most 32768 bytes and regains 96000 per second. A sender with
    /// 1000 left gains 9600 after 0.1 s, for 10600. A 12000-byte packet is then dropped, and the
    /// refilled count is still saved.
    /// </summary>
    public static void Receive(byte sender, byte[] bytes)
    {
        if (mod == null || !Connected || bytes.Length > VisualProtocol.MaxBytes) return;
        // A sender with no entry starts with a full bucket.
        float now = UnityEngine.Time.unscaledTime; var budget = budgets.TryGetValue(sender, out var existing) ? existing : (Tokens: 32768d, Time: now);
        double tokens = Math.Min(32768, budget.Tokens + Math.Max(0, now - budget.Time) * 96000);
        if (bytes.Length > tokens) { budgets[sender] = (tokens, now); return; }
        budgets[sender] = (tokens - bytes.Length, now);
        // A packet that fails to decode becomes a warning, so a bad packet does not throw out of
        // the handler.
        try { mod.ReceiveVisuals(sender, VisualProtocol.Decode(bytes)); } catch (Exception exception) { mod.NetworkWarning(exception.Message); }
    }
    /// <summary>
    /// Offline, every shot counts as local. When a gun with a trigger grip is found, the shot is
    /// local only if a hand on that grip belongs to the local rig. Otherwise the RigManager is
    /// looked up from the proxy's parents, then the proxy root, then the source's parents.
    /// </summary>
    public static bool IsLocalShot(UnityEngine.Transform source, UnityEngine.Rigidbody body, TriggerRefProxy proxy)
    {
        if (!Connected) return true;
        var rig = BoneLib.Player.RigManager; if (!rig) return false;
        var gun = FindSourceGun(source, body);
        if (gun != null && gun && gun.triggerGrip)
        {
            var hands = gun.triggerGrip.attachedHands;
            for (int i = 0; hands != null && i < hands.Count; i++) if (hands[i] && hands[i].manager == rig) return true;
            return false;
        }
        var actor = proxy ? proxy.GetComponentInParent<RigManager>() : null;
        if (!actor && proxy && proxy.root) actor = proxy.root.GetComponent<RigManager>();
        if (!actor && source) actor = source.GetComponentInParent<RigManager>();
        return actor && actor == rig;
    }
    /// <summary>
    /// Falls back to "Player N" when the ID has no username or the name is empty.
    /// </summary>
    public static string PlayerName(byte id) => PlayerIDManager.GetPlayerID(id)?.Metadata.Username.GetValueOrEmpty() is { Length: > 0 } name ? name : $"Player {id}";
    /// <summary>
    /// The source's parents are searched first, then the rigidbody's.
    /// </summary>
    public static Gun? FindSourceGun(UnityEngine.Transform source, UnityEngine.Rigidbody? body) { var gun = source ? source.GetComponentInParent<Gun>() : null; if (!gun && body) gun = body.GetComponentInParent<Gun>(); return gun; }
}

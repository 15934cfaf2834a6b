// Stand-in for LabFusion's multiplayer events (not rebuilt).
using LabFusion.Player;

namespace LabFusion.Utilities;

public static class MultiplayerHooking
{
    public static event Action? OnStartedServer, OnJoinedServer, OnDisconnected;
    public static event Action<PlayerID>? OnPlayerJoined, OnPlayerLeft;
    internal static void StartedServer() => OnStartedServer?.Invoke();
    internal static void JoinedServer() => OnJoinedServer?.Invoke();
    internal static void Disconnected() => OnDisconnected?.Invoke();
    internal static void PlayerJoined(PlayerID id) => OnPlayerJoined?.Invoke(id);
    internal static void PlayerLeft(PlayerID id) => OnPlayerLeft?.Invoke(id);
}

// Stand-in for LabFusion's player ids (not rebuilt): the players of the loopback session.
namespace LabFusion.Player;

public sealed class MetadataVariable(string value) { public string GetValueOrEmpty() => value; }
public sealed class PlayerMetadata(string username) { public MetadataVariable Username { get; } = new(username); }

public sealed class PlayerID(byte smallId, string username)
{
    public byte SmallID { get; } = smallId;
    public PlayerMetadata Metadata { get; } = new(username);
}

public static class PlayerIDManager
{
    public static PlayerID? LocalID => Network.NetworkInfo.HasServer ? GetPlayerID(LocalSmallID) : null;
    public static byte LocalSmallID => Network.Loopback.LocalId;
    public static bool HasPlayerID(byte smallId) => GetPlayerID(smallId) != null;
    public static PlayerID? GetPlayerID(byte smallId) => Network.Loopback.PlayerName(smallId) is { } name ? new(smallId, name) : null;
}

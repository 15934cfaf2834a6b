/*
 * Serializes tracer visual packets to a fixed binary layout and back, validating every field in
 * both directions, then replays received commands for each remote peer. A packet holds an epoch, a
 * sequence number, a scene string and up to 64 commands. PeerState.Accept filters packets by epoch
 * and sequence before PeerState.Apply routes each command to a RemotePlayback keyed by visual ID.
 * RemotePlayback keeps time-ordered flight points, and Evaluate turns an age into an interpolated
 * position plus hide, fade and ricochet flags. The reader has no field tags, so Encode and Decode
 * must stay in step field for field.
 */
using System.Numerics;
using System.Text;

namespace NeonTracers;

/// <summary>
/// Decode rejects any byte above Clear, so a value added after it is refused unless that check
/// changes too.
/// </summary>
internal enum VisualOp : byte
{
    RequestSettings = 0,
    Settings = 1,
    Spawn = 2,
    Point = 3,
    Stop = 4,
    Ricochet = 5,
    Clear = 6
}

internal static class VisualProtocol
{
    /// <summary>
    /// MaxCommands and MaxPath both fit the one-byte counts written before commands and path
    /// points.
    /// </summary>
    public const int MaxBytes = 12000;
    public const int MaxCommands = 64;
    public const int MaxPath = 96;

    /// <summary>
    /// Writes a protocol byte, 16 epoch bytes, the sequence, a length-prefixed UTF-8 scene and then
    /// the commands. The size limit is checked only after the whole packet is built, so an
    /// oversized packet is fully encoded before it throws.
    /// </summary>
    public static byte[] Encode(VisualPacket packet)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write((byte)3);
        w.Write(packet.Epoch.ToByteArray());
        w.Write(packet.Sequence);

        var scene = Encoding.UTF8.GetBytes(packet.Scene);
        if (scene.Length > 512) throw new InvalidDataException("Scene identifier too long.");
        w.Write((ushort)scene.Length);
        w.Write(scene);

        if (packet.Commands.Length > MaxCommands) throw new InvalidDataException("Too many commands.");
        w.Write((byte)packet.Commands.Length);
        foreach (var command in packet.Commands)
        {
            w.Write((byte)command.Op);
            // Spawn carries settings as well as an ID and point, so it passes through both of
            // these blocks.
            if (command.Op is VisualOp.Settings or VisualOp.Spawn) WriteSettings(w, command.Settings);
            if (command.Op is VisualOp.Spawn or VisualOp.Point or VisualOp.Stop or VisualOp.Ricochet)
            {
                w.Write(command.Id);
                WritePoint(w, new(command.Time, command.Position));
            }
            if (command.Op == VisualOp.Ricochet)
            {
                var path = command.Path ?? throw new InvalidDataException("Missing flight.");
                // A ricochet path needs between 2 and MaxPath points, the same range Decode
                // accepts.
                if (path.Length < 2 || path.Length > MaxPath) throw new InvalidDataException("Invalid flight length.");
                w.Write((byte)path.Length);
                foreach (var point in path) WritePoint(w, point);
            }
        }
        if (stream.Length > MaxBytes) throw new InvalidDataException("Packet too large.");
        return stream.ToArray();
    }

    /// <summary>
    /// Mirrors Encode read for read. It throws InvalidDataException on a field out of range and
    /// EndOfStreamException on truncated input, so callers get only a fully checked packet.
    /// </summary>
    public static VisualPacket Decode(byte[] bytes)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Packet too large.");
        using var stream = new MemoryStream(bytes, false);
        using var r = new BinaryReader(stream);
        if (r.ReadByte() != 3) throw new InvalidDataException("Unsupported protocol; all players need Neon Tracers 0.3.3.");
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length has to
        // be checked explicitly.
        var epoch = new Guid(r.ReadBytes(16) is { Length: 16 } rawEpoch ? rawEpoch : throw new EndOfStreamException());
        ulong sequence = r.ReadUInt64();

        var sceneBytes = r.ReadUInt16();
        if (sceneBytes > 512) throw new InvalidDataException("Scene identifier too long.");
        var rawScene = r.ReadBytes(sceneBytes);
        if (rawScene.Length != sceneBytes) throw new EndOfStreamException();
        string scene = Encoding.UTF8.GetString(rawScene);

        var count = r.ReadByte();
        if (count > MaxCommands) throw new InvalidDataException("Too many commands.");
        var commands = new VisualCommand[count];
        for (int i = 0; i < count; i++)
        {
            var op = (VisualOp)r.ReadByte();
            if (op > VisualOp.Clear) throw new InvalidDataException("Unknown operation.");
            var settings = op is VisualOp.Settings or VisualOp.Spawn ? ReadSettings(r) : default;
            uint id = 0;
            var point = new FlightPoint();
            if (op is VisualOp.Spawn or VisualOp.Point or VisualOp.Stop or VisualOp.Ricochet)
            {
                id = r.ReadUInt32();
                point = ReadPoint(r);
                // The point is read and validated before the ID check, and an ID of zero is never
                // accepted.
                if (id == 0) throw new InvalidDataException("Invalid visual ID.");
            }
            FlightPoint[]? path = null;
            if (op == VisualOp.Ricochet)
            {
                var length = r.ReadByte();
                if (length < 2 || length > MaxPath) throw new InvalidDataException("Invalid flight length.");
                path = new FlightPoint[length];
                // Path times must rise strictly, and the first may equal the command time. For a
                // command at 2.0, a path of 2.0 then 2.1 passes, while 1.9 first or 2.1 followed
                // by 2.1 is rejected.
                float last = point.Time - .00001f;
                for (int p = 0; p < length; p++)
                {
                    path[p] = ReadPoint(r);
                    if (path[p].Time <= last) throw new InvalidDataException("Unordered flight.");
                    last = path[p].Time;
                }
            }
            commands[i] = new VisualCommand(op, id, point.Time, point.Position, settings, path);
        }
        // Leftover bytes mean the layout disagrees with Encode, so the whole packet is refused.
        if (stream.Position != stream.Length) throw new InvalidDataException("Trailing data.");
        return new(epoch, sequence, commands, scene);
    }

    /// <summary>
    /// Accepts only 0 and 1, the two values BinaryWriter writes for a bool.
    /// </summary>
    private static bool ReadBool(BinaryReader r)
    {
        byte value = r.ReadByte();
        return value switch { 0 => false, 1 => true, _ => throw new InvalidDataException("Invalid boolean.") };
    }

    /// <summary>
    /// The write order here must match the constructor argument order in ReadSettings exactly.
    /// </summary>
    private static void WriteSettings(BinaryWriter w, VisualSettings s)
    {
        if (!s.Valid) throw new InvalidDataException("Invalid settings.");
        w.Write(s.Enabled); w.Write(s.EveryRound); w.Write(s.Ricochets);
        w.Write(s.Color); w.Write(s.Style); w.Write(s.Brightness); w.Write(s.Width);
        w.Write(s.EveryN); w.Write(s.Chance); w.Write(s.LastFive); w.Write(s.CustomStart);
        w.Write(s.StartDistance);
    }

    private static VisualSettings ReadSettings(BinaryReader r)
    {
        var settings = new VisualSettings(ReadBool(r), ReadBool(r), ReadBool(r), r.ReadByte(), r.ReadByte(), r.ReadSingle(), r.ReadSingle(), r.ReadByte(), r.ReadByte(), ReadBool(r), ReadBool(r), r.ReadSingle());
        if (!settings.Valid) throw new InvalidDataException("Invalid settings.");
        return settings;
    }

    private static void WritePoint(BinaryWriter w, FlightPoint p)
    {
        ValidatePoint(p);
        w.Write(p.Time); w.Write(p.Position.X); w.Write(p.Position.Y); w.Write(p.Position.Z);
    }

    private static FlightPoint ReadPoint(BinaryReader r)
    {
        var p = new FlightPoint(r.ReadSingle(), new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        ValidatePoint(p);
        return p;
    }

    private static void ValidatePoint(FlightPoint p)
    {
        // Time must fall in 0 to 15 and the position must be finite and within a distance of
        // 1,000,000, whose square is 1e12.
        if (!float.IsFinite(p.Time) || p.Time < 0f || p.Time > 15f || !float.IsFinite(p.Position.X) || !float.IsFinite(p.Position.Y) || !float.IsFinite(p.Position.Z) || p.Position.LengthSquared() > 1e12f)
            throw new InvalidDataException("Invalid visual position or time.");
    }
}

/// <summary>
/// Holds what has been received from one peer: its current epoch, the highest accepted sequence,
/// its last settings and up to 64 live tracks.
/// </summary>
internal sealed class PeerState
{
    public Guid Epoch;
    public ulong LastSequence;
    public VisualSettings? Settings;
    public readonly Dictionary<uint, RemotePlayback> Tracks = new();

    /// <summary>
    /// A new epoch wipes all state and restarts the sequence at 0. Sequences must then rise
    /// strictly. After sequence 5, a repeat of 5 or a 4 is dropped, and the first packet of a new
    /// epoch is dropped if its sequence is 0.
    /// </summary>
    public bool Accept(VisualPacket packet)
    {
        if (Epoch != packet.Epoch) { Epoch = packet.Epoch; LastSequence = 0; Tracks.Clear(); Settings = null; }
        if (packet.Sequence <= LastSequence) return false;
        LastSequence = packet.Sequence;
        return true;
    }

    /// <summary>
    /// Returns true only when a Spawn creates a new track. Every other outcome, including ignored
    /// commands, returns false.
    /// </summary>
    public bool Apply(VisualCommand command)
    {
        switch (command.Op)
        {
            case VisualOp.Settings: Settings = command.Settings; if (!command.Settings.Enabled) Tracks.Clear(); break;
            case VisualOp.Clear: Tracks.Clear(); break;
            case VisualOp.Spawn:
                // A spawn is refused when its own settings are disabled, when the ID is already
                // tracked or when 64 tracks exist.
                if (!command.Settings.Enabled || Tracks.ContainsKey(command.Id) || Tracks.Count >= 64) return false;
                var playback = new RemotePlayback();
                playback.Add(new(command.Time, command.Position));
                Tracks.Add(command.Id, playback);
                return true;
            case VisualOp.Point: if (Tracks.TryGetValue(command.Id, out var p)) p.Add(new(command.Time, command.Position)); break;
            case VisualOp.Stop: if (Tracks.TryGetValue(command.Id, out var s)) s.Stop(new(command.Time, command.Position)); break;
            // Decode always fills Path for Ricochet, which the null-forgiving operator relies on.
            case VisualOp.Ricochet: if (Tracks.TryGetValue(command.Id, out var r)) r.Ricochet(command.Path!); break;
        }
        return false;
    }
}

internal readonly record struct PlaybackFrame(Vector3 Position, bool Hide, bool Fade, bool Ricochet);

/// <summary>
/// Points stay in strictly increasing time order, which lets Evaluate divide by the gap between
/// neighbors without meeting zero.
/// </summary>
internal sealed class RemotePlayback
{
    public readonly List<FlightPoint> Points = new();
    public int Cursor { get; private set; }
    public float EndTime { get; private set; } = float.PositiveInfinity;
    private bool fade;
    private float bounceTime = float.PositiveInfinity;

    public void Add(FlightPoint point)
    {
        // An earlier time is dropped, an equal time replaces the last point, and anything beyond
        // 512 points is ignored.
        if (Points.Count > 0 && point.Time < Points[^1].Time) return;
        if (Points.Count > 0 && point.Time == Points[^1].Time) { Points[^1] = point; return; }
        if (Points.Count >= 512) return;
        Points.Add(point);
    }

    public void Stop(FlightPoint point)
    {
        Add(point);
        EndTime = point.Time;
        fade = false;
    }

    public void Ricochet(FlightPoint[] path)
    {
        // Path points that fall before the track's last point are dropped by Add, but bounceTime
        // and EndTime still come from the path ends.
        bounceTime = path[0].Time;
        foreach (var point in path) Add(point);
        EndTime = path[^1].Time;
        fade = true;
    }

    /// <summary>
    /// Cursor only moves forward, so ages must be passed in non-decreasing order. With points at
    /// time 1 at (0,0,0) and time 2 at (10,0,0), an age of 1.5 gives (5,0,0). Before the first
    /// point, the first position is returned.
    /// </summary>
    public PlaybackFrame Evaluate(float age)
    {
        if (Points.Count == 0) return new(default, true, false, false);
        while (Cursor + 1 < Points.Count && Points[Cursor + 1].Time <= age) Cursor++;
        var position = Points[Cursor].Position;
        if (Cursor + 1 < Points.Count && age > Points[Cursor].Time)
        {
            var next = Points[Cursor + 1];
            position = Vector3.Lerp(position, next.Position, Math.Clamp((age - Points[Cursor].Time) / (next.Time - Points[Cursor].Time), 0, 1));
        }
        // Past EndTime a stopped track reports Hide, while a ricocheted one reports Fade instead.
        bool done = age >= EndTime;
        return new(position, done && !fade, done && fade, age >= bounceTime);
    }
}

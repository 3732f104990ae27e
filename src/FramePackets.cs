namespace RemoteDesk.Agent;

/// <summary>
/// Binary wire formats.
/// </summary>
public readonly record struct Frame(FrameType Type, uint ChannelId, ReadOnlyMemory<byte> Payload);

/// <summary>
/// X, Y, W and H are ushort, so each is limited to 0–65535. SurfaceGeneration is optional and
/// defaults to null.
/// </summary>
public readonly record struct ScreenHeader(
    byte FrameKind, byte MonitorId, byte Codec, ushort X, ushort Y, ushort W, ushort H,
    ReadOnlyMemory<byte> Image, uint? SurfaceGeneration = null);

public readonly record struct FileHeader(byte Op, uint TransferId, ReadOnlyMemory<byte> Meta, ReadOnlyMemory<byte> Data);

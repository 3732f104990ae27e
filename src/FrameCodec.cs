using System.Buffers.Binary;

namespace RemoteDesk.Agent;

/// <summary>Frame types of the tunnel and the helper pipe (the first byte of every frame).</summary>
public enum FrameType : byte
{
    Hello = 1,
    AuthResult = 2,
    Ping = 3,
    Pong = 4,
    Error = 5,
    SessionStart = 10,
    SessionStop = 11,
    SetMonitors = 12,
    SurfaceRekey = 13,
    Input = 14,
    SwitchSession = 15,
    Screen = 16,
    File = 20,
    Shell = 21,
    Tool = 22,
    Inventory = 23,
    Chat = 24,
    ShotRequest = 30,
    ShotReply = 31,
}

/// <summary>
/// A frame is [type:1][channel:4, big-endian][payload]. SCREEN payloads are
/// [kind:1][monitorId:1][codec:1][x:2][y:2][w:2][h:2] (big-endian) then the image; FILE payloads are
/// [op:1][transferId:4][metaLength:4][meta JSON][data]. Every other payload is UTF-8 JSON.
/// </summary>
public static class FrameCodec
{
    private const int FrameHeaderSize = 5;
    private const int ScreenHeaderSize = 11;
    private const int FileHeaderSize = 9;

    public static ArraySegment<byte> Encode(Frame frame)
    {
        var buf = new byte[FrameHeaderSize + frame.Payload.Length];
        buf[0] = (byte)frame.Type;
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(1), frame.ChannelId);
        frame.Payload.Span.CopyTo(buf.AsSpan(FrameHeaderSize));
        return new ArraySegment<byte>(buf);
    }

    public static Frame Decode(byte[] data)
    {
        if (data.Length < FrameHeaderSize) throw new FormatException($"frame too short ({data.Length} bytes)");
        return new Frame((FrameType)data[0], BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(1)),
            data.AsMemory(FrameHeaderSize));
    }

    public static byte[] EncodeScreen(byte frameKind, byte monitorId, byte codec, ushort x, ushort y, ushort w, ushort h, byte[] image)
    {
        var buf = new byte[ScreenHeaderSize + image.Length];
        buf[0] = frameKind;
        buf[1] = monitorId;
        buf[2] = codec;
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(3), x);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(5), y);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(7), w);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(9), h);
        image.CopyTo(buf, ScreenHeaderSize);
        return buf;
    }

    /// <summary>With decodeImage false the image bytes stay encoded; with true they are copied out.</summary>
    public static ScreenHeader DecodeScreen(byte[] payload, bool decodeImage)
    {
        if (payload.Length < ScreenHeaderSize) throw new FormatException($"screen payload too short ({payload.Length} bytes)");
        var s = payload.AsSpan();
        ReadOnlyMemory<byte> image = decodeImage ? payload.AsSpan(ScreenHeaderSize).ToArray() : payload.AsMemory(ScreenHeaderSize);
        return new ScreenHeader(payload[0], payload[1], payload[2],
            BinaryPrimitives.ReadUInt16BigEndian(s.Slice(3)), BinaryPrimitives.ReadUInt16BigEndian(s.Slice(5)),
            BinaryPrimitives.ReadUInt16BigEndian(s.Slice(7)), BinaryPrimitives.ReadUInt16BigEndian(s.Slice(9)),
            image);
    }

    public static byte[] EncodeFile(byte op, uint transferId, byte[] meta) => EncodeFile(op, transferId, meta, ReadOnlySpan<byte>.Empty);

    public static byte[] EncodeFile(byte op, uint transferId, byte[] meta, ReadOnlySpan<byte> data)
    {
        var buf = new byte[FileHeaderSize + meta.Length + data.Length];
        buf[0] = op;
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(1), transferId);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(5), (uint)meta.Length);
        meta.CopyTo(buf, FileHeaderSize);
        data.CopyTo(buf.AsSpan(FileHeaderSize + meta.Length));
        return buf;
    }

    public static FileHeader DecodeFile(ReadOnlyMemory<byte> payload)
    {
        var s = payload.Span;
        if (s.Length < FileHeaderSize) throw new FormatException($"file payload too short ({s.Length} bytes)");
        uint metaLength = BinaryPrimitives.ReadUInt32BigEndian(s.Slice(5));
        if (metaLength > (uint)(s.Length - FileHeaderSize)) throw new FormatException("file meta length past the payload");
        return new FileHeader(s[0], BinaryPrimitives.ReadUInt32BigEndian(s.Slice(1)),
            payload.Slice(FileHeaderSize, (int)metaLength), payload.Slice(FileHeaderSize + (int)metaLength));
    }
}

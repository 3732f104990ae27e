using RemoteDesk.Agent;
using Xunit;

namespace RemoteDesk.Agent.Tests;

public class FrameCodecTests
{
    [Fact]
    public void Frame_round_trips_with_a_big_endian_channel_and_short_frames_are_refused()
    {
        // The layout is a type byte, a big-endian four-byte channel, then the payload: 0x01020304
        // gives 1, 2, 3, 4.
        var bytes = FrameCodec.Encode(new Frame(FrameType.Chat, 0x01020304, new byte[] { 9, 8 })).ToArray();
        Assert.Equal(new byte[] { (byte)FrameType.Chat, 1, 2, 3, 4, 9, 8 }, bytes);

        var back = FrameCodec.Decode(bytes);
        Assert.Equal(FrameType.Chat, back.Type);
        Assert.Equal(0x01020304u, back.ChannelId);
        Assert.Equal(new byte[] { 9, 8 }, back.Payload.ToArray());

        // Five bytes is the bare header with an empty payload; four bytes is too short.
        Assert.Empty(FrameCodec.Decode(new byte[] { 3, 0, 0, 0, 0 }).Payload.ToArray());
        Assert.Throws<FormatException>(() => FrameCodec.Decode(new byte[] { 3, 0, 0, 0 }));
    }

    [Fact]
    public void Screen_header_is_big_endian_and_keeps_the_image_bytes()
    {
        var payload = FrameCodec.EncodeScreen(2, 1, 1, 0x0102, 3, 640, 480, new byte[] { 0xFF, 0xD8 });
        // Kind, monitor and codec are one byte each, then X, Y, W, H are big-endian 16-bit values:
        // 0x0102 gives 1,2; 640 gives 2,128 (2*256+128); 480 gives 1,224. That makes an 11-byte
        // header.
        Assert.Equal(new byte[] { 2, 1, 1, 1, 2, 0, 3, 2, 128, 1, 224, 0xFF, 0xD8 }, payload);

        var h = FrameCodec.DecodeScreen(payload, decodeImage: false);
        Assert.Equal((2, 1, 1, 0x0102, 3, 640, 480), (h.FrameKind, h.MonitorId, h.Codec, h.X, h.Y, h.W, h.H));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, h.Image.ToArray());
        Assert.Null(h.SurfaceGeneration);
        // Ten bytes is shorter than the 11-byte header.
        Assert.Throws<FormatException>(() => FrameCodec.DecodeScreen(new byte[10], decodeImage: false));
    }

    [Fact]
    public void File_payload_splits_meta_from_data_and_refuses_a_meta_length_past_the_end()
    {
        var payload = FrameCodec.EncodeFile(2, 7, "{\"seq\":0}"u8.ToArray(), new byte[] { 1, 2, 3 });
        var h = FrameCodec.DecodeFile(payload);
        Assert.Equal((byte)2, h.Op);
        Assert.Equal(7u, h.TransferId);
        Assert.Equal("{\"seq\":0}", System.Text.Encoding.UTF8.GetString(h.Meta.ToArray()));
        Assert.Equal(new byte[] { 1, 2, 3 }, h.Data.ToArray());

        // Without data, the data part decodes as empty.
        Assert.True(FrameCodec.DecodeFile(FrameCodec.EncodeFile(5, 1, new byte[0])).Data.IsEmpty);
        payload[8] = 200; // meta length now runs past the payload
        Assert.Throws<FormatException>(() => FrameCodec.DecodeFile(payload));
        // Eight bytes is too short to be a file payload.
        Assert.Throws<FormatException>(() => FrameCodec.DecodeFile(new byte[8]));
    }
}

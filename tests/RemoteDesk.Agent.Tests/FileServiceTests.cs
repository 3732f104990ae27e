using System.Text;
using System.Text.Json;
using RemoteDesk.Agent.Files;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// The refusals the file job rests on: each answers op 7 and leaves no file behind.
public class FileServiceTests
{
    private readonly List<FileHeader> _sent = new();
    private readonly FileService _files = new(_ => { });
    private readonly string _dir = AgentRig.TempDir("rd-files-");

    /// <summary>
    /// Frames go through EncodeFile and DecodeFile so the service sees decoded input. Its replies
    /// are decoded and collected under a lock.
    /// </summary>
    private Task Op(byte op, uint id, object meta, string data = "") =>
        _files.HandleAsync(FrameCodec.DecodeFile(FrameCodec.EncodeFile(op, id, JsonSerializer.SerializeToUtf8Bytes(meta), Encoding.UTF8.GetBytes(data))),
            (f, _) => { lock (_sent) _sent.Add(FrameCodec.DecodeFile(f.Payload)); return Task.CompletedTask; }, CancellationToken.None);

    /// <summary>
    /// The text of the last op-7 reply for this transfer.
    /// </summary>
    private string LastError(uint id) => Encoding.UTF8.GetString(_sent.Last(h => h.TransferId == id && h.Op == 7).Meta.ToArray());

    [Fact]
    public async Task Size_sha256_order_and_path_errors_answer_op7_and_leave_no_file()
    {
        string target = Path.Combine(_dir, "f.txt");

        // Each case uses its own transfer id so that LastError reads its own reply. Here seven
        // bytes exceed the declared three.
        await Op(1, 1, new { path = target, size = 3 });
        await Op(2, 1, new { seq = 0 }, "toolong");
        Assert.Contains("beyond the declared size", LastError(1));

        await Op(1, 2, new { path = target, size = 2 });
        // Chunk seq 1 arrives before seq 0.
        await Op(2, 2, new { seq = 1 }, "ab");
        Assert.Contains("out of order", LastError(2));

        await Op(1, 3, new { path = target, size = 2 });
        await Op(2, 3, new { seq = 0 }, "ab");
        // The data is "ab" but the hash is that of "xy".
        await Op(3, 3, new { sha256 = TunnelTests.Sha("xy") });
        Assert.Contains("sha256 mismatch", LastError(3));

        await Op(1, 4, new { path = target, size = 2 });
        await Op(2, 4, new { seq = 0 }, "a");
        // The hash matches the one byte sent, so only the size check fails.
        await Op(3, 4, new { sha256 = TunnelTests.Sha("a") });
        Assert.Contains("size mismatch", LastError(4));

        // The NUL character makes the path invalid.
        await Op(1, 5, new { path = "bad\0name", size = 1 });
        Assert.Contains("invalid path", LastError(5));

        Assert.Empty(Directory.GetFiles(_dir));
    }
}

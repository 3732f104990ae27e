using System.Collections.Concurrent;
using System.Text;
using RemoteDesk.Agent.Service;

namespace RemoteDesk.Agent.Helper;

/// <summary>
/// `ipctest`: the helper pipe in-process — server and clients, each role's hello, frames both ways, a
/// large frame, and the server hearing a client disconnect. `ipcclient`: a user helper's end against a
/// running agent, printing what it receives.
/// </summary>
internal static class IpcSelfTest
{
    public static async Task<int> RunAsync(Action<string> log)
    {
        bool ok = true;
        void Check(bool cond, string what)
        {
            log((cond ? "  [PASS] " : "  [FAIL] ") + what);
            ok &= cond;
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var attached = new ConcurrentQueue<HelperConnection>();
        var received = new ConcurrentQueue<(string Role, Frame Frame)>();
        var detached = new ConcurrentQueue<string>();
        var server = new HelperPipeServer(m => log("    " + m))
        {
            OnAttached = attached.Enqueue,
            OnFrame = (c, f) => { received.Enqueue((c.Role, f)); return Task.CompletedTask; },
            OnDetached = c => detached.Enqueue(c.Role),
        };
        var serving = server.RunAsync(cts.Token);

        log("helper pipe: hello of each role");
        var clients = new Dictionary<string, HelperConnection>();
        foreach (var role in new[] { "user", "media", "secure" })
        {
            clients[role] = await HelperPipe.ConnectAsync(role, 5000, cts.Token);
            Check(await Until(() => attached.Any(c => c.Role == role)), $"the server announced the {role} helper by its hello");
        }

        log("helper pipe: frames both ways");
        await clients["user"].SendAsync(new Frame(FrameType.Chat, 3, Encoding.UTF8.GetBytes("{\"op\":\"hello\"}")), cts.Token);
        Check(await Until(() => received.Any(r => r.Role == "user" && r.Frame.Type == FrameType.Chat && r.Frame.ChannelId == 3)),
            "a helper's frame reached the server with its type and channel");
        var media = attached.First(c => c.Role == "media");
        await media.SendAsync(new Frame(FrameType.SurfaceRekey, 1, new byte[] { 1, 2, 3 }), cts.Token);
        var down = await clients["media"].ReceiveAsync(cts.Token);
        Check(down is { Type: FrameType.SurfaceRekey, ChannelId: 1 } d && d.Payload.ToArray().SequenceEqual(new byte[] { 1, 2, 3 }),
            "the server's frame reached the helper intact");

        log("helper pipe: a large frame");
        var big = new byte[4 * 1024 * 1024];
        new Random(7).NextBytes(big);
        await clients["secure"].SendAsync(new Frame(FrameType.Screen, 1, big), cts.Token);
        Check(await Until(() => received.Any(r => r.Role == "secure" && r.Frame.Payload.Span.SequenceEqual(big))),
            "a 4 MiB frame arrived whole");

        log("helper pipe: disconnect");
        clients["user"].Dispose();
        Check(await Until(() => detached.Contains("user")), "the server heard the user helper leave");
        Check(await clients["media"].SendAsync(new Frame(FrameType.Ping, 0, default), CancellationToken.None),
            "the other helpers stay connected");

        cts.Cancel();
        foreach (var c in clients.Values) c.Dispose();
        try { await serving; } catch (OperationCanceledException) { }
        log(ok ? "IPCTEST: PASS" : "IPCTEST: FAIL");
        return ok ? 0 : 1;
    }

    private static async Task<bool> Until(Func<bool> cond)
    {
        for (int i = 0; i < 100 && !cond(); i++) await Task.Delay(50);
        return cond();
    }

    /// <summary>`ipcclient [seconds]`: connects as the user helper, says hello, prints every frame until
    /// the pipe closes or the seconds run out.</summary>
    public static async Task<int> RunClientAsync(string[] args)
    {
        int seconds = args.Length > 1 && int.TryParse(args[1], out var s) ? s : Timeout.Infinite;
        using var cts = new CancellationTokenSource();
        if (seconds != Timeout.Infinite) cts.CancelAfter(TimeSpan.FromSeconds(seconds));
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        try
        {
            using var conn = await HelperPipe.ConnectAsync("user", 5000, cts.Token);
            Console.WriteLine($"connected to {HelperPipe.Name} as the user helper");
            await conn.SendAsync(new Frame(FrameType.Chat, 0, Encoding.UTF8.GetBytes("{\"op\":\"hello\"}")), cts.Token);
            // The end of the time (or Ctrl+C) closes the pipe, which ends the read; Mono aborts on a cancelled pipe read.
            using var close = cts.Token.Register(conn.Dispose);
            while (await conn.ReceiveAsync(CancellationToken.None) is { } f)
                Console.WriteLine($"<- {f.Type} ch={f.ChannelId} {Encoding.UTF8.GetString(f.Payload.ToArray())}");
            Console.WriteLine("the agent closed the pipe");
            return 0;
        }
        catch (Exception) when (cts.IsCancellationRequested) { return 0; }
        catch (Exception ex)
        {
            Console.WriteLine("ipcclient: " + ex.Message);
            return 1;
        }
    }
}

// The tool, update, flags and shell jobs, and the runner's rules. LoopbackBroker below is a plain stand-in for the
// broker's end of the tunnel (the download and a bare WebSocket).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RemoteDesk.Agent.Service;
using RemoteDesk.Agent.Tools;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// The runner's frames, captured through its injected sender.
sealed class ToolCapture
{
    readonly List<JsonElement> _frames = new();
    public readonly ToolRunner Runner;

    public ToolCapture() => Runner = new ToolRunner(Send, _ => { }, CancellationToken.None, new Config(), "ws://127.0.0.1:1", null);

    Task Send(Frame f, CancellationToken _)
    {
        using var doc = JsonDocument.Parse(f.Payload);
        lock (_frames) _frames.Add(doc.RootElement.Clone());
        return Task.CompletedTask;
    }

    public Task Tool(object request) => Runner.HandleAsync(new Frame(FrameType.Tool, 3, JsonSerializer.SerializeToUtf8Bytes(request)));

    public List<JsonElement> Of(string key, string value)
    {
        lock (_frames)
            return _frames.Where(f => f.TryGetProperty(key, out var v) && v.GetString() == value).ToList();
    }

    public async Task<JsonElement> Exit(string jobId, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            var exit = Of("jobId", jobId).FirstOrDefault(f => f.GetProperty("event").GetString() == "exit");
            if (exit.ValueKind == JsonValueKind.Object) return exit;
            await Task.Delay(100);
        }
        throw new TimeoutException("no exit for " + jobId);
    }

    public string Output(string jobId, string stream) => string.Concat(Of("jobId", jobId)
        .Where(f => f.GetProperty("event").GetString() == "output" && f.GetProperty("stream").GetString() == stream)
        .Select(f => f.GetProperty("data").GetString()));
}

public class ToolJobTests
{
    static object Run(string jobId, string content, int? timeoutMs = null, bool containTree = false) =>
        new { tool = "run", jobId, interpreter = "powershell", content, timeoutMs, containTree };

    /// A killed process that this container's pid 1 never reaps stays a zombie (state Z): dead all the same.
    static bool Alive(int pid) =>
        File.Exists($"/proc/{pid}/stat") && !File.ReadAllText($"/proc/{pid}/stat").Split(')').Last().TrimStart().StartsWith("Z");

    [Fact]
    public async Task Script_job_sends_its_output_then_one_exit_with_the_instance_id()
    {
        var c = new ToolCapture();
        await c.Tool(Run("ok", "Write-Output hello; exit 3"));
        var exit = await c.Exit("ok");
        Assert.Equal("exited", exit.GetProperty("reason").GetString());
        Assert.Equal(3, exit.GetProperty("exitCode").GetInt32());
        Assert.False(exit.GetProperty("truncated").GetBoolean());
        Assert.Equal(TunnelClient.InstanceId, exit.GetProperty("instanceId").GetString());
        Assert.Equal("hello\n", c.Output("ok", "stdout"));
        Assert.Equal("exit", c.Of("jobId", "ok").Last().GetProperty("event").GetString());
    }

    [Fact]
    public async Task Timeout_cancel_unknown_job_replay_truncation_and_fail_closed_follow_the_rules()
    {
        var c = new ToolCapture();
        string pidFile = Path.Combine(Path.GetTempPath(), "rd-tooltest-" + Guid.NewGuid().ToString("N"));
        await c.Tool(Run("slow", "$p = Start-Process powershell -ArgumentList '-NoProfile -Command Start-Sleep 60' -PassThru; " +
                                 "Set-Content -Path '" + pidFile + "' -Value \"$PID $($p.Id)\"; Start-Sleep 60", timeoutMs: 4000));
        await c.Tool(Run("stopped", "Start-Sleep 60"));
        await c.Tool(Run("big", "[Console]::Out.Write('x' * 9MB)"));
        await c.Tool(Run("first", "exit 0"));
        ToolRunner.TestForceAssignFailure = true;
        try { await c.Tool(Run("contained", "Write-Output ran", containTree: true)); }
        finally { ToolRunner.TestForceAssignFailure = false; }
        await Task.Delay(1500);
        await c.Tool(new { tool = "cancel", jobId = "stopped" });
        await c.Tool(new { tool = "cancel", jobId = "never" });

        // Timeout: the whole tree goes, the script's own process and the child it started.
        var slow = await c.Exit("slow");
        Assert.Equal(("timeout", -1), (slow.GetProperty("reason").GetString(), slow.GetProperty("exitCode").GetInt32()));
        await Task.Delay(500);
        var pids = File.ReadAllText(pidFile).Split(' ').Select(int.Parse).ToArray();
        File.Delete(pidFile);
        Assert.DoesNotContain(pids, Alive);

        var stopped = await c.Exit("stopped");
        Assert.Equal(("cancelled", -1), (stopped.GetProperty("reason").GetString(), stopped.GetProperty("exitCode").GetInt32()));
        var never = Assert.Single(c.Of("jobId", "never"));
        Assert.Equal(("unknown-job", -1), (never.GetProperty("reason").GetString(), never.GetProperty("exitCode").GetInt32()));

        // Output beyond 8 MiB: cut there, one marker, truncated:true.
        var big = await c.Exit("big", 60000);
        Assert.True(big.GetProperty("truncated").GetBoolean());
        var chunks = c.Of("jobId", "big").Where(f => f.GetProperty("event").GetString() == "output")
            .Select(f => f.GetProperty("data").GetString()!).ToList();
        Assert.Single(chunks, s => s.Contains("output truncated"));
        Assert.All(chunks, s => Assert.True(s.Length <= 8192));
        Assert.Equal(8 * 1024 * 1024, chunks.Where(s => !s.Contains("output truncated")).Sum(s => s.Length));

        // Fail closed: no containment, no run.
        var contained = await c.Exit("contained");
        Assert.Equal(("error", -1), (contained.GetProperty("reason").GetString(), contained.GetProperty("exitCode").GetInt32()));
        Assert.Contains("cannot establish process-tree containment", c.Output("contained", "stderr"));
        Assert.Equal("", c.Output("contained", "stdout"));

        // A replayed finished jobId runs nothing; its cancel replays the recorded exit unchanged.
        var first = await c.Exit("first");
        await c.Tool(Run("first", "Write-Output again"));
        await c.Tool(new { tool = "cancel", jobId = "first" });
        await Task.Delay(2500);
        var frames = c.Of("jobId", "first");
        Assert.Equal(2, frames.Count);
        Assert.Equal(first.GetRawText(), frames[1].GetRawText());
    }
}

/// A plain stand-in for the broker's end of the tunnel (Mono's HttpListener accepts no WebSocket): on one loopback
/// port it serves GET /download/agent-exe and takes WebSocket connections that carry unfragmented binary frames.
sealed class LoopbackBroker : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly System.Collections.Concurrent.BlockingCollection<Stream> Agents = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public LoopbackBroker(byte[] download)
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var s = (await _listener.AcceptTcpClientAsync()).GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
                var key = System.Text.RegularExpressions.Regex.Match(head.ToString(), @"Sec-WebSocket-Key: *(\S+)");
                if (!key.Success)
                {
                    Write(s, Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {download.Length}\r\nConnection: close\r\n\r\n"), download);
                    s.Dispose();
                    continue;
                }
                using var sha = System.Security.Cryptography.SHA1.Create();
                var accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                Write(s, Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                Agents.Add(s);
            }
        });
    }

    static void Write(Stream s, params byte[][] parts)
    {
        foreach (var p in parts) s.Write(p, 0, p.Length);
    }

    static byte[] Read(Stream s, int n)
    {
        var b = new byte[n];
        for (int got = 0, r; got < n; got += r)
            if ((r = s.Read(b, got, n - got)) == 0) throw new EndOfStreamException();
        return b;
    }

    /// The next frame of that type the agent sends (client frames are masked).
    public static JsonElement Next(Stream s, FrameType type)
    {
        while (true)
        {
            var h = Read(s, 2);
            long len = h[1] & 0x7F;
            if (len >= 126) len = Read(s, len == 126 ? 2 : 8).Aggregate(0L, (v, b) => v << 8 | b);
            var mask = Read(s, 4);
            var data = Read(s, (int)len);
            for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
            if ((h[0] & 0x0F) != 2) continue;
            var frame = FrameCodec.Decode(data);
            if (frame.Type != type) continue;
            using var doc = JsonDocument.Parse(frame.Payload);
            return doc.RootElement.Clone();
        }
    }

    public static void Send(Stream s, Frame frame)
    {
        var data = FrameCodec.Encode(frame).ToArray();
        Write(s, data.Length < 126 ? new byte[] { 0x82, (byte)data.Length } : new byte[] { 0x82, 126, (byte)(data.Length >> 8), (byte)data.Length }, data);
    }

    public void Dispose() => _listener.Stop();
}

/// The update job through the agent itself, run twice as after a restart.
public class UpdateJobTests
{
    [Fact]
    public void Update_with_a_wrong_hash_fails_and_the_hello_after_the_restart_reports_it()
    {
        using var broker = new LoopbackBroker(Encoding.ASCII.GetBytes("not the agent"));
        string data = Path.Combine(Path.GetTempPath(), "rd-tooltest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "config.json"), $"{{\"server\":\"ws://127.0.0.1:{broker.Port}\"}}");
        Process StartAgent()
        {
            // The agent's own build output (tests/X/bin/<configuration>/net48 → src/bin/<configuration>/net48; CodeBase, as xunit runs a shadow copy)
            var bin = new FileInfo(new Uri(typeof(UpdateJobTests).Assembly.CodeBase).LocalPath).Directory!;
            string exe = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "src", "bin", bin.Parent.Name, "net48", "RemoteDesk.Agent.exe");
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" run") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["REMOTEDESK_AGENT_DATA"] = data;
            var p = Process.Start(psi)!;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
        // The agent and the helpers it started (its children).
        static void Stop(Process agent)
        {
            Process.Start("pkill", "-KILL -P " + agent.Id)!.WaitForExit();
            try { agent.Kill(); } catch (InvalidOperationException) { }
            agent.WaitForExit();
        }

        var agent = StartAgent();
        try
        {
            Assert.True(broker.Agents.TryTake(out var ws, 30000));
            LoopbackBroker.Next(ws!, FrameType.Hello);
            LoopbackBroker.Send(ws!, new Frame(FrameType.Tool, 4, JsonSerializer.SerializeToUtf8Bytes(
                new { tool = "update", updateId = "u-wrong", expectedHash = new string('0', 64) })));
            var reply = LoopbackBroker.Next(ws!, FrameType.Tool);
            Assert.False(reply.GetProperty("ok").GetBoolean());
            Assert.StartsWith("verify(hash)", reply.GetProperty("error").GetString());
            Assert.Contains("\"phase\":\"failed\"", File.ReadAllText(Path.Combine(data, "update-journal.json")));
            Stop(agent);

            agent = StartAgent();
            Assert.True(broker.Agents.TryTake(out ws, 30000));
            var last = LoopbackBroker.Next(ws!, FrameType.Hello).GetProperty("lastUpdateResult");
            Assert.Equal("u-wrong", last.GetProperty("UpdateId").GetString());
            Assert.Equal("failed", last.GetProperty("Outcome").GetString());
        }
        finally
        {
            Stop(agent);
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }
}

/// The flags job reads and writes the data folder (REMOTEDESK_AGENT_DATA) of this process.
public class FlagsJobTests : IDisposable
{
    readonly string _data = Path.Combine(Path.GetTempPath(), "rd-tooltest-" + Guid.NewGuid().ToString("N"));

    public FlagsJobTests()
    {
        Directory.CreateDirectory(_data);
        Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", _data);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", null);
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    static async Task<JsonElement> Reply(ToolCapture c, string tool)
    {
        for (int i = 0; i < 100 && c.Of("tool", tool).Count == 0; i++) await Task.Delay(100);
        return Assert.Single(c.Of("tool", tool));
    }

    [Fact]
    public async Task Config_set_persists_a_known_flag_and_refuses_an_unknown_one()
    {
        var c = new ToolCapture();
        await c.Tool(new { tool = "config-get" });
        var flags = (await Reply(c, "config-get")).GetProperty("flags");
        Assert.Equal(new[] { "secureDesktop", "controlElevated", "secureLiveSession", "media" },
            flags.EnumerateObject().Select(p => p.Name).ToArray());

        await c.Tool(new { tool = "config-set", flags = new { media = false } });
        Assert.True((await Reply(c, "config-set")).GetProperty("ok").GetBoolean());
        Assert.False(Config.Load().MediaEnabled);

        var c2 = new ToolCapture();
        await c2.Tool(new { tool = "config-set", flags = new { media = true, bogus = true } });
        var refused = await Reply(c2, "config-set");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.StartsWith("unknown flag", refused.GetProperty("message").GetString());
        Assert.False(Config.Load().MediaEnabled);
    }
}

public class ShellJobTests
{
    [Fact]
    public void Shelltest_opens_the_shell_channel_and_echoes()
    {
        var lines = new List<string>();
        Assert.Equal(0, ShellProbe.Run(lines.Add));
        Assert.Contains("SHELLTEST: PASS", lines);
    }
}

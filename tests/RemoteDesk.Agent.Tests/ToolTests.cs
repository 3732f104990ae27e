// The tool, update, flags and shell jobs, and the runner's rules.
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
    /// <summary>
    /// Locked because the runner may send from other threads while the test reads.
    /// </summary>
    readonly List<JsonElement> _frames = new();
    public readonly ToolRunner Runner;

    public ToolCapture() => Runner = new ToolRunner(Send, _ => { }, CancellationToken.None, new Config(), "ws://127.0.0.1:1", null);

    Task Send(Frame f, CancellationToken _)
    {
        // Cloned so the element outlives the disposed document.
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
            // FirstOrDefault yields an Undefined element when no exit has come yet.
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
    /// <summary>
    /// A null timeoutMs leaves the runner's own limit in force.
    /// </summary>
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
        // The exit frame is the job's last.
        Assert.Equal("exit", c.Of("jobId", "ok").Last().GetProperty("event").GetString());
    }

    [Fact]
    public async Task Timeout_cancel_unknown_job_replay_truncation_and_fail_closed_follow_the_rules()
    {
        var c = new ToolCapture();
        string pidFile = Path.Combine(Path.GetTempPath(), "rd-tooltest-" + Guid.NewGuid().ToString("N"));
        // The script writes its own pid and its child's pid, so the test can check that the
        // timeout killed both.
        await c.Tool(Run("slow", "$p = Start-Process powershell -ArgumentList '-NoProfile -Command Start-Sleep 60' -PassThru; " +
                                 "Set-Content -Path '" + pidFile + "' -Value \"$PID $($p.Id)\"; Start-Sleep 60", timeoutMs: 4000));
        await c.Tool(Run("stopped", "Start-Sleep 60"));
        // 9 MB of output goes past the 8 MiB limit.
        await c.Tool(Run("big", "[Console]::Out.Write('x' * 9MB)"));
        await c.Tool(Run("first", "exit 0"));
        // A static flag, reset in finally so later jobs run normally; it makes containment fail
        // for this job.
        ToolRunner.TestForceAssignFailure = true;
        try { await c.Tool(Run("contained", "Write-Output ran", containTree: true)); }
        finally { ToolRunner.TestForceAssignFailure = false; }
        // Lets the jobs start before the cancels arrive.
        await Task.Delay(1500);
        await c.Tool(new { tool = "cancel", jobId = "stopped" });
        await c.Tool(new { tool = "cancel", jobId = "never" });

        // Timeout: the whole tree goes, the script's own process and the child it started.
        var slow = await c.Exit("slow");
        Assert.Equal(("timeout", -1), (slow.GetProperty("reason").GetString(), slow.GetProperty("exitCode").GetInt32()));
        // Gives the killed processes time to exit.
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
        // Each chunk holds at most 8192 characters; 8 MiB is 8,388,608 characters, i.e. exactly
        // 1024 full chunks.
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
        // Long enough for a second run to have sent output, if one had started.
        await Task.Delay(2500);
        var frames = c.Of("jobId", "first");
        // The two frames are the original exit and the replayed one.
        Assert.Equal(2, frames.Count);
        Assert.Equal(first.GetRawText(), frames[1].GetRawText());
    }
}

/// The update job through the agent itself, run twice as after a restart.
public class UpdateJobTests
{
    [Fact]
    public void Update_with_a_wrong_hash_fails_and_the_hello_after_the_restart_reports_it()
    {
        string download = Path.Combine(AgentRig.TempDir("rd-update-"), "agent.exe");
        // Not a valid agent, so hash verification fails before any swap.
        File.WriteAllText(download, "not the agent");
        // The backup an earlier update left: a failure before the swap makes none, so this one stays.
        string lastGood = AgentRig.AgentExe + ".bak-earlier";
        File.WriteAllText(lastGood, "last known good");
        using var rig = new AgentRig(agentExe: download);
        rig.StartAgent();
        rig.Send("Tool", JsonSerializer.Serialize(new { tool = "update", updateId = "u-wrong", expectedHash = new string('0', 64) }), "channel=4");
        var reply = TunnelTests.Json(rig.WaitForBroker(l => l.StartsWith("<- Tool ch=4")));
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.StartsWith("verify(hash)", reply.GetProperty("error").GetString());
        Assert.Contains("\"phase\":\"failed\"", File.ReadAllText(Path.Combine(rig.DataDir, "update-journal.json")));

        rig.StopAgent();
        rig.StartAgent();
        // after: 1 takes the second Hello, the one from the restarted agent.
        var last = TunnelTests.Json(rig.WaitForBroker(l => l.StartsWith("<- Hello"), after: 1)).GetProperty("lastUpdateResult");
        Assert.Equal("u-wrong", last.GetProperty("UpdateId").GetString());
        Assert.Equal("failed", last.GetProperty("Outcome").GetString());
        Assert.True(File.Exists(lastGood));
        File.Delete(lastGood);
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
        // config-set restarts the service through sc.exe: here, a service folder of its own that holds none.
        Environment.SetEnvironmentVariable("SC_STUB_DIR", _data);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", null);
        Environment.SetEnvironmentVariable("SC_STUB_DIR", null);
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    static async Task<JsonElement> Reply(ToolCapture c, string tool)
    {
        // Polls up to 100 × 100 ms, i.e. 10 s.
        for (int i = 0; i < 100 && c.Of("tool", tool).Count == 0; i++) await Task.Delay(100);
        return Assert.Single(c.Of("tool", tool));
    }

    [Fact]
    public async Task Config_set_persists_a_known_flag_and_refuses_an_unknown_one()
    {
        var c = new ToolCapture();
        await c.Tool(new { tool = "config-get" });
        var flags = (await Reply(c, "config-get")).GetProperty("flags");
        // The reply lists exactly these flags, in this order.
        Assert.Equal(new[] { "secureDesktop", "controlElevated", "secureLiveSession", "media" },
            flags.EnumerateObject().Select(p => p.Name).ToArray());

        await c.Tool(new { tool = "config-set", flags = new { media = false } });
        Assert.True((await Reply(c, "config-set")).GetProperty("ok").GetBoolean());
        Assert.False(Config.Load().MediaEnabled);

        // A fresh capture, so Reply sees only this config-set answer.
        var c2 = new ToolCapture();
        await c2.Tool(new { tool = "config-set", flags = new { media = true, bogus = true } });
        var refused = await Reply(c2, "config-set");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.StartsWith("unknown flag", refused.GetProperty("message").GetString());
        // A refused set writes nothing: the known media=true in the same request is not applied
        // either.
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

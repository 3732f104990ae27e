using System.Diagnostics;
using System.Text.Json;
using RemoteDesk.Agent.Service;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// <summary>
/// Both environment variables are process-wide, so these tests must not overlap.
/// </summary>
[CollectionDefinition("service", DisableParallelization = true)]
public class ServiceCollection { }

/// The service jobs through the agent's own commands and the sc.exe stand-in (stubs/bin on PATH).
/// Each test has its own services folder and data dir, set as SC_STUB_DIR and REMOTEDESK_AGENT_DATA
/// for this process (the detached PowerShell inherits them), so the collection runs alone.
[Collection("service")]
public sealed class ServiceJobTests : IDisposable
{
    private const string Token = "00112233445566778899AABBCCDDEEFF";
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "RemoteDesk.Agent.exe");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rd-svc-" + Guid.NewGuid().ToString("N"));
    private readonly string? _oldSc = Environment.GetEnvironmentVariable("SC_STUB_DIR");
    private readonly string? _oldData = Environment.GetEnvironmentVariable("REMOTEDESK_AGENT_DATA");

    public ServiceJobTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("SC_STUB_DIR", Path.Combine(_root, "sc"));
        Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", Path.Combine(_root, "data"));
    }

    public void Dispose()
    {
        // Uninstalls whatever a test left behind, so no service process outlives it.
        if (File.Exists(Path.Combine(_root, "sc", "RemoteDeskAgent.json"))) Agent("uninstall");
        Environment.SetEnvironmentVariable("SC_STUB_DIR", _oldSc);
        Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", _oldData);
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public void Install_enrolls_from_the_file_and_creates_the_service_that_status_stop_and_uninstall_drive()
    {
        int port = AgentRig.FreePort();
        // 32 colon-separated pairs make 64 hex characters; the config stores them without the
        // colons.
        string pin = string.Join(":", Enumerable.Repeat("ab", 32));
        var (rc, output) = Agent("install", "--enroll", Enroll($"\"server\":\"WS://127.0.0.1:{port}/ws/agent\",\"enrollToken\":\"{Token}\",\"serverCertThumbprint\":\"{pin}\""));
        Assert.True(rc == 0, output);

        var cfg = Config.Load();
        Assert.Equal(($"ws://127.0.0.1:{port}", Token, pin.Replace(":", "")), (cfg.Server, cfg.EnrollToken, cfg.ServerCertThumbprint));
        var service = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, "sc", "RemoteDeskAgent.json"))).RootElement;
        // The service runs the quoted exe with "run" and starts automatically.
        Assert.Equal(($"\"{Exe}\" run", "auto"), (service.GetProperty("binPath").GetString(), service.GetProperty("start").GetString()));

        int pid = ServicePid();
        var running = Agent("status");
        Assert.Equal((0, true), (running.rc, running.output.Contains("RemoteDeskAgent: RUNNING")));
        Assert.Equal(0, Agent("stop").rc);
        Assert.False(Alive(pid));
        var stopped = Agent("status");
        // status exits with 1 when the service is stopped.
        Assert.Equal((1, true), (stopped.rc, stopped.output.Contains("RemoteDeskAgent: STOPPED")));
        Assert.Equal(0, Agent("uninstall").rc);
        Assert.False(File.Exists(Path.Combine(_root, "sc", "RemoteDeskAgent.json")));
    }

    [Fact]
    public void RestartDetached_brings_up_a_new_agent_process()
    {
        var (rc, output) = Agent("install", "--enroll", Enroll($"\"server\":\"ws://127.0.0.1:{AgentRig.FreePort()}\",\"enrollToken\":\"{Token}\""));
        Assert.True(rc == 0, output);
        int first = ServicePid();

        var log = new List<string>();
        ServiceRestarter.RestartDetached("RemoteDeskAgent", TimeSpan.Zero, log.Add);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while ((ServicePid() == first || !Alive(ServicePid())) && DateTime.UtcNow < deadline) Thread.Sleep(200);

        Assert.NotEqual(first, ServicePid());
        Assert.True(Alive(ServicePid()));
        Assert.False(Alive(first));
    }

    [Fact]
    public void Install_refuses_a_bad_enrollment_file_with_its_reason_and_creates_nothing()
    {
        var cases = new[]
        {
            ($"\"v\":2,\"server\":\"ws://h:1\",\"enrollToken\":\"{Token}\"", "unsupported version 2"),
            ("\"server\":\"ws://h:1\",\"enrollToken\":\"not-hex-not-hex-not-hex\"", "\"enrollToken\" must be 16-256 hexadecimal characters"),
            ($"\"server\":\"ws://h:1\",\"enrollToken\":\"{Token}\",\"serverCertThumbprint\":\"abcd\"", "\"serverCertThumbprint\" must be a 64-char"),
            ($"\"server\":\"https://h:1\",\"enrollToken\":\"{Token}\"", "must be a wss:// URL"),
            ($"\"server\":\"wss://h:1/api\",\"enrollToken\":\"{Token}\"", "must be the broker base URL"),
        };
        foreach (var (fields, reason) in cases)
        {
            var log = new List<string>();
            Assert.NotEqual(0, ServiceInstaller.Install(new[] { "install", "--enroll", Enroll(fields) }, log.Add));
            Assert.Contains(log, l => l.StartsWith("install: enrollment file ") && l.Contains(reason));
        }
        // No case may leave a config or a service folder behind.
        Assert.False(File.Exists(Config.FilePath));
        Assert.False(Directory.Exists(Path.Combine(_root, "sc")));
    }

    /// Writes an enrollment file (v1 unless the fields say otherwise).
    private string Enroll(string fields)
    {
        string path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".rdenroll");
        // Adds "v":1 unless the fields give their own version.
        File.WriteAllText(path, "{" + (fields.Contains("\"v\"") ? "" : "\"v\":1,") + fields + "}");
        return path;
    }

    /// The agent's own command line, as a process of its own (its exe is then the agent's).
    private static (int rc, string output) Agent(params string[] args)
    {
        // Each argument is quoted, so paths with spaces reach the agent whole.
        var psi = new ProcessStartInfo("mono", $"\"{Exe}\" {string.Join(" ", args.Select(a => "\"" + a + "\""))}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using var p = Process.Start(psi)!;
        // Reads all output before waiting, so a full pipe cannot block the child.
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(30000), "agent " + args[0] + " did not finish");
        return (p.ExitCode, output);
    }

    private int ServicePid()
    {
        string path = Path.Combine(_root, "sc", "RemoteDeskAgent.pid");
        // The pid is the first space-separated field; 0 when there is no pid file.
        return File.Exists(path) ? int.Parse(File.ReadAllText(path).Split(' ')[0]) : 0;
    }

    /// Running and not a zombie.
    private static bool Alive(int pid)
    {
        // The state follows the last ')', since the process name inside the parentheses may hold
        // one too. Z and X mean dead.
        try { return File.ReadAllText($"/proc/{pid}/stat").Split(')').Last().Trim()[0] is not ('Z' or 'X'); }
        catch (IOException) { return false; }
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteDesk.Agent.Tests;

/// <summary>
/// The broker stand-in and the agent exe (`run`), each its own process on a free loopback port and a
/// temp data dir, as the README starts them. Lines both print are kept for the tests to wait on.
/// </summary>
internal sealed class AgentRig : IDisposable
{
    public readonly string DataDir = TempDir("rd-data-");
    public readonly string OutDir = TempDir("rd-broker-");
    /// <summary>
    /// The probe listener is stopped before the port is returned, so the broker can bind it
    /// afterwards.
    /// </summary>
    public readonly int Port = FreePort();
    public readonly List<string> BrokerLines = new();
    public readonly List<string> AgentLines = new();
    private readonly string _brokerArgs;
    private Process _broker;
    private Process? _agent;
    private static readonly HttpClient Http = new();

    public AgentRig(string token = "tok1", string? agentToken = null, string? extraConfig = null, string? agentExe = null)
    {
        // extraConfig goes in raw after enrollToken, so it must start with a comma, e.g.
        // ",\"x\":1". agentToken lets the agent enroll with a token other than the broker's.
        File.WriteAllText(Path.Combine(DataDir, "config.json"),
            $"{{\"server\":\"ws://127.0.0.1:{Port}\",\"enrollToken\":\"{agentToken ?? token}\"{extraConfig}}}");
        _brokerArgs = $"\"{BrokerDll}\" --token {token} --out \"{OutDir}\" --port {Port}" + (agentExe is null ? "" : $" --agent-exe \"{agentExe}\"");
        _broker = Launch("dotnet", _brokerArgs, BrokerLines);
        WaitFor(BrokerLines, l => l.StartsWith("broker: listening"), 20000);
    }

    public void StopBroker()
    {
        _broker.Kill();
        _broker.WaitForExit(10000);
    }

    public void StartBroker()
    {
        // BrokerLines keeps the earlier broker's lines, so the wait skips the "listening" lines
        // already seen: after one start, started is 1 and only a second such line ends the wait.
        int started = Count(l => l.StartsWith("broker: listening"));
        _broker = Launch("dotnet", _brokerArgs, BrokerLines);
        WaitFor(BrokerLines, l => l.StartsWith("broker: listening"), 20000, started);
    }

    public static string RepoRoot
    {
        get
        {
            string? dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", "Broker"))) dir = Path.GetDirectoryName(dir);
            return dir ?? throw new InvalidOperationException("repo root not found");
        }
    }

    private static string BrokerDll => Path.Combine(RepoRoot, "stubs", "Broker", "bin", "Debug", "net10.0", "RemoteDesk.Broker.dll");

    public static string AgentExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteDesk.Agent.exe");

    /// <summary>Starts `mono RemoteDesk.Agent.exe run` against the broker and waits until the agent has
    /// the broker's answer to its HELLO (the broker takes frames to send only after that).</summary>
    public void StartAgent()
    {
        // Counted before launch so that lines from an earlier agent run cannot end the waits.
        // Hellos come from the broker's output, auths from the agent's.
        int hellos = Count(l => l.StartsWith("<- Hello")), auths;
        lock (AgentLines) auths = AgentLines.Count(l => l.Contains("AUTH: "));
        _agent = Launch("mono", $"\"{AgentExe}\" run", AgentLines);
        WaitForBroker(l => l.StartsWith("<- Hello"), after: hellos);
        WaitForAgent(l => l.Contains("AUTH: "), after: auths);
    }

    public void StopAgent()
    {
        // Does nothing if the agent was never started or has already exited.
        if (_agent is not { HasExited: false }) return;
        // The helpers it started go with it.
        Process.Start("pkill", "-KILL -P " + _agent.Id)!.WaitForExit();
        _agent.Kill();
        _agent.WaitForExit(10000);
    }

    public int Count(Func<string, bool> match) { lock (BrokerLines) return BrokerLines.Count(match); }

    /// <summary>The first broker line past the first <paramref name="after"/> matches that matches.</summary>
    public string WaitForBroker(Func<string, bool> match, int after = 0, int ms = 20000) => WaitFor(BrokerLines, match, ms, after);

    public string WaitForAgent(Func<string, bool> match, int after = 0, int ms = 20000) => WaitFor(AgentLines, match, ms, after);

    private string WaitFor(List<string> lines, Func<string, bool> match, int ms, int after = 0)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            lock (lines)
            {
                // With after = 1 the second matching line is returned.
                var hit = lines.Where(match).Skip(after).FirstOrDefault();
                if (hit != null) return hit;
            }
            Thread.Sleep(50);
        }
        // Both lists are locked so neither changes while the dump is joined.
        lock (BrokerLines) lock (AgentLines)
            throw new TimeoutException("no matching line.\nBROKER:\n" + string.Join("\n", BrokerLines) + "\nAGENT:\n" + string.Join("\n", AgentLines));
    }

    /// <summary>POST /send/{type}: the broker sends the body as that frame's payload.</summary>
    public void Send(string type, string body, string query = "channel=0")
    {
        // Blocks on the result. A non-success status fails the test with the status code and body.
        var resp = Http.PostAsync($"http://127.0.0.1:{Port}/send/{type}?{query}", new StringContent(body)).Result;
        Assert.True(resp.IsSuccessStatusCode, $"send {type}: {(int)resp.StatusCode} {resp.Content.ReadAsStringAsync().Result}");
    }

    private Process Launch(string file, string args, List<string> lines)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Both the broker and the agent get this data dir.
        psi.EnvironmentVariables["REMOTEDESK_AGENT_DATA"] = DataDir;
        var p = new Process { StartInfo = psi };
        // The handlers run on reader threads, hence the lock. A null Data marks the end of the
        // stream and is skipped.
        DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        p.OutputDataReceived += keep;
        p.ErrorDataReceived += keep;
        p.Start();
        // Async line reads can begin only after Start.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public void Dispose()
    {
        StopAgent();
        // The broker may already have been stopped by StopBroker.
        if (!_broker.HasExited) { _broker.Kill(); _broker.WaitForExit(10000); }
    }

    public static string TempDir(string prefix)
    {
        // Eight hex characters of a GUID keep parallel dirs apart.
        var dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

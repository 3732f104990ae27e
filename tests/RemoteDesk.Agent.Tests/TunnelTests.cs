using System.Security.Cryptography;
using System.Text.Json;
using RemoteDesk.Agent.Service;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// The service host's jobs, the agent exe against the broker stand-in: enrollment, files, inventory.
public class TunnelTests
{
    [Fact]
    public void First_start_enrolls_with_the_token_and_the_restart_authenticates_with_the_secret()
    {
        using var rig = new AgentRig();
        rig.StartAgent();
        var hello = Json(rig.WaitForBroker(l => l.StartsWith("<- Hello")));
        Assert.Equal("tok1", hello.GetProperty("enrollToken").GetString());
        using (var exe = File.OpenRead(AgentRig.AgentExe))
            Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(exe)).Replace("-", "").ToLowerInvariant(),
                hello.GetProperty("agentExeHash").GetString());
        string secret = Json(rig.WaitForBroker(l => l.StartsWith("-> AuthResult"))).GetProperty("deviceSecret").GetString()!;

        rig.WaitForAgent(l => l.Contains("AUTH: enrolled"));
        var cfg = JsonDocument.Parse(File.ReadAllText(Path.Combine(rig.DataDir, "config.json"))).RootElement;
        Assert.Equal(secret, cfg.GetProperty("deviceSecret").GetString());
        // The token is cleared once a secret is stored, so later starts authenticate with the
        // secret.
        Assert.Equal(JsonValueKind.Null, cfg.GetProperty("enrollToken").ValueKind);

        rig.StopAgent();
        rig.StartAgent();
        // The Hello from the restarted agent must carry the stored secret and no token.
        var again = Json(rig.WaitForBroker(l => l.StartsWith("<- Hello"), after: 1));
        Assert.Equal(secret, again.GetProperty("deviceSecret").GetString());
        Assert.False(again.TryGetProperty("enrollToken", out _));
        Assert.Contains("\"ok\":true", rig.WaitForBroker(l => l.StartsWith("-> AuthResult"), after: 1));

        rig.StopBroker();
        rig.WaitForAgent(l => l.Contains("reconnecting in 4s"));
        rig.StartBroker();
        // The third Hello, after the broker comes back. The 30 s wait leaves room for the 4 s
        // reconnect delay.
        rig.WaitForBroker(l => l.StartsWith("<- Hello"), after: 2, ms: 30000);

        rig.Send("Inventory", "{}", "channel=5");
        var inv = Json(rig.WaitForBroker(l => l.StartsWith("<- Inventory ch=5")));
        // The inventory reply carries the same instance id as the Hello from before the broker
        // restart.
        Assert.Equal(TunnelClientInstance(again), inv.GetProperty("instanceId").GetString());
        Assert.True(inv.GetProperty("drives").GetArrayLength() > 0);
    }

    [Fact]
    public void A_wrong_token_is_refused_kept_and_the_agent_connects_again()
    {
        using var rig = new AgentRig(token: "tok1", agentToken: "nope");
        rig.StartAgent();
        Assert.Contains("\"ok\":false", rig.WaitForBroker(l => l.StartsWith("-> AuthResult")));
        rig.WaitForAgent(l => l.Contains("AUTH: server REJECTED"));
        // A second AuthResult shows the agent connected again after the refusal.
        rig.WaitForBroker(l => l.StartsWith("-> AuthResult"), after: 1, ms: 10000);
        var cfg = JsonDocument.Parse(File.ReadAllText(Path.Combine(rig.DataDir, "config.json"))).RootElement;
        Assert.Equal("nope", cfg.GetProperty("enrollToken").GetString());
        Assert.False(cfg.TryGetProperty("deviceSecret", out var secret) && secret.ValueKind == JsonValueKind.String);
    }

    [Fact]
    public void A_file_uploaded_through_the_dispatcher_downloads_with_the_same_sha256()
    {
        using var rig = new AgentRig();
        rig.StartAgent();
        // Backslashes are doubled because the path is spliced into a JSON string literal.
        string path = Path.Combine(rig.DataDir, "up.txt").Replace("\\", "\\\\");
        string sha = Sha("hello");
        // Op 1 opens transfer 7 for 5 bytes, op 2 sends chunk seq 0, and op 3 closes it with the
        // expected hash.
        rig.Send("File", $"{{\"path\":\"{path}\",\"size\":5}}", "op=1&transfer=7");
        rig.Send("File", "hello", "op=2&transfer=7&meta=" + Uri.EscapeDataString("{\"seq\":0}"));
        rig.Send("File", $"{{\"sha256\":\"{sha}\"}}", "op=3&transfer=7");
        Assert.Contains("\"ok\":true", rig.WaitForBroker(l => l.StartsWith("<- File ch=7 op=3")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(rig.DataDir, "up.txt")));

        // Op 6 asks for the file back as transfer 8. The broker saves it as file-8.bin, and its op
        // 3 frame carries the hash.
        rig.Send("File", $"{{\"path\":\"{path}\"}}", "op=6&transfer=8");
        Assert.Contains(sha, rig.WaitForBroker(l => l.StartsWith("<- File ch=8 op=3")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(rig.OutDir, "file-8.bin")));
    }

    [Fact]
    public async Task Frames_sent_while_the_tunnel_connects_reach_the_broker_after_the_HELLO()
    {
        using var rig = new AgentRig();
        using var stop = new CancellationTokenSource();
        var client = new TunnelClient($"ws://127.0.0.1:{rig.Port}/ws/agent", new Config { EnrollToken = "tok1" }, "device-1", _ => Task.CompletedTask, _ => { });
        var sender = Task.Run(async () =>
        {
            // Sends made before the tunnel is up may throw or be cancelled; the loop ignores that
            // and keeps trying until the token fires.
            while (!stop.IsCancellationRequested)
                try { await client.TrySendFrameAsync(new Frame(FrameType.Inventory, 5, new byte[] { (byte)'{', (byte)'}' }), stop.Token); }
                catch (Exception) { }
        });
        var run = client.RunAsync(stop.Token);
        rig.WaitForBroker(l => l.StartsWith("-> AuthResult"));
        stop.Cancel();
        await Task.WhenAll(sender, run);
        // The first frame the broker receives must be the Hello, even though the sender loop was
        // writing before the socket opened. The lock guards the list, which another thread fills.
        lock (rig.BrokerLines) Assert.StartsWith("<- Hello", rig.BrokerLines.First(l => l.StartsWith("<- ")));
    }

    [Fact]
    public void An_upgraded_install_keeps_the_device_id_beside_the_exe()
    {
        string data = AgentRig.TempDir("rd-id-"), legacy = Path.Combine(AppContext.BaseDirectory, "device.id"), id = Guid.NewGuid().ToString();
        // The data directory is empty, so the id can only come from the legacy file. The trailing
        // newline must not end up in the id.
        File.WriteAllText(legacy, id + "\n");
        Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", data);
        try { Assert.Equal(id, DeviceIdentity.LoadOrCreate(_ => { })); }
        finally { File.Delete(legacy); Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", null); }
    }

    private static string TunnelClientInstance(JsonElement hello) => hello.GetProperty("instanceId").GetString()!;

    internal static string Sha(string s) =>
        BitConverter.ToString(SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();

    /// The JSON at the end of a broker line ("<- Type ch=N {...}").
    internal static JsonElement Json(string line) => JsonDocument.Parse(line.Substring(line.IndexOf('{'))).RootElement;
}

using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using RemoteDesk.Agent.Files;
using RemoteDesk.Agent.Tools;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// The service host (`run [--server URL]`): loads the config and the device identity, reconciles a
/// pushed update, then keeps the tunnel to the broker and dispatches its frames, hosted as a Windows
/// service when the service control manager started it (the console lifetime otherwise).
/// </summary>
internal static class AgentHost
{
    public static async Task<int> RunAsync(string[] args)
    {
        Action<string> log = new Logger("agent.log").Write;
        int at = Array.FindIndex(args, a => a.Equals("--server", StringComparison.OrdinalIgnoreCase));
        string? server = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;

        var cfg = Config.Load(log);
        string url = Config.ResolveServerUrl(cfg, server);
        string deviceId = DeviceIdentity.LoadOrCreate(log);
        // Before connecting, so the first HELLO already carries the outcome of an update.
        UpdateManager.Reconcile(log);

        var builder = Host.CreateDefaultBuilder(Array.Empty<string>()).UseWindowsService(o => o.ServiceName = ServiceInstaller.ServiceName);
        builder.ConfigureServices(services =>
        {
            var notifier = new SessionChangeNotifier();
            services.AddSingleton(notifier);
            if (WindowsServiceHelpers.IsWindowsService())
                services.AddSingleton<IHostLifetime, SessionChangeLifetime>();
            services.AddHostedService(_ => new AgentWorker(url, cfg, deviceId, notifier, log));
        });
        using var host = builder.Build();
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }
}

/// <summary>The agent itself: the tunnel and the handlers its frames are dispatched to.</summary>
internal sealed class AgentWorker : BackgroundService
{
    private readonly string _url;
    private readonly Config _cfg;
    private readonly Action<string> _log;
    private readonly TunnelClient _tunnel;
    private readonly FileService _files;
    private readonly HelperHost _helpers;
    private readonly ShellChannels _shells;
    private ToolRunner? _tools;
    private CancellationToken _ct;

    public AgentWorker(string url, Config cfg, string deviceId, SessionChangeNotifier notifier, Action<string> log)
    {
        _url = url;
        _cfg = cfg;
        _log = log;
        _tunnel = new TunnelClient(url, cfg, deviceId, DispatchAsync, log);
        _files = new FileService(log);
        _shells = new ShellChannels(SendAsync, log);
        _helpers = new HelperHost(cfg, _tunnel.TrySendFrameAsync, notifier, log);
        _tunnel.OnConnected = () => UpdateManager.OnTunnelConnected(log);
        _tunnel.OnConnectionChanged = _helpers.OnTunnelChanged;
        _tunnel.OnAuthenticated = _helpers.OnAuthenticated;
    }

    protected override Task ExecuteAsync(CancellationToken ct)
    {
        _ct = ct;
        _tools = new ToolRunner(SendAsync, _log, ct, _cfg, _url, _helpers.Screenshots);
        return Task.WhenAll(_tunnel.RunAsync(ct), _helpers.RunAsync(ct));
    }

    public override void Dispose()
    {
        _files.Dispose();
        _shells.Dispose();
        base.Dispose();
    }

    private Task SendAsync(Frame frame, CancellationToken ct) => _tunnel.SendFrameAsync(frame, ct);

    internal Task DispatchAsync(Frame frame)
    {
        switch (frame.Type)
        {
            case FrameType.File:
                return _files.HandleAsync(FrameCodec.DecodeFile(frame.Payload), SendAsync, _ct);
            case FrameType.Inventory:
                return SendAsync(new Frame(FrameType.Inventory, frame.ChannelId, Inventory()), _ct);
            case FrameType.Tool:
                return _tools!.HandleAsync(frame);
            case FrameType.Shell:
                return _shells.HandleAsync(frame, _ct);
            case FrameType.Chat:
                _helpers.OnChatFrame(frame);
                return Task.CompletedTask;
            case FrameType.SessionStart:
            case FrameType.SessionStop:
            case FrameType.SetMonitors:
            case FrameType.Input:
            case FrameType.SurfaceRekey:
            case FrameType.SwitchSession:
                return _helpers.OnScreenFrameAsync(frame, _ct);
            default:
                _log($"dispatch: no handler for {frame.Type}");
                return Task.CompletedTask;
        }
    }

    private static byte[] Inventory()
    {
        var drives = new List<object>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try { if (d.IsReady) drives.Add(new { name = d.Name, total = d.TotalSize, free = d.AvailableFreeSpace }); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            hostname = Environment.MachineName,
            os = Environment.OSVersion.VersionString,
            agentVersion = TunnelClient.AgentVersion,
            instanceId = TunnelClient.InstanceId,
            processorCount = Environment.ProcessorCount,
            drives,
        });
    }
}

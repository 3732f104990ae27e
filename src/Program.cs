using RemoteDesk.Agent;
using RemoteDesk.Agent.Helper;
using RemoteDesk.Agent.Media;
using RemoteDesk.Agent.Service;
using RemoteDesk.Agent.Capture;
using RemoteDesk.Agent.Native;
using RemoteDesk.Agent.Tools;

internal class Program
{
    // Async Main so the in-process self-tests (which own real threads) can
    // be awaited cleanly without sync-over-async; the helper entries spin
    // their own dedicated threads, so awaiting them is harmless.
    private static async Task<int> Main(string[] args)
    {
        // Only the FIRST token decides which entry owns this process.
        var firstArg = args.Length > 0 ? args[0].ToLowerInvariant() : "run";

        // Only the first token is lowercased and matched, so matching is case-insensitive. Unknown
        // tokens and an empty argument list fall through to the service host rather than failing.
        switch (firstArg)
        {
            // ---- dev self-tests (no network) ----
            case "selftest":
                // DPI awareness is requested before the test runs so that later screen queries in
                // this process already see it.
                NativeMethods.TrySetPerMonitorDpiAware();
                return SelfTest.Run(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "dxgiprobe":
                NativeMethods.TrySetPerMonitorDpiAware();
                return DxgiProbe.Run(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "streamtest":
                return await StreamSelfTest.RunAsync(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "consenttest":
                NativeMethods.TrySetPerMonitorDpiAware();
                return ConsentSelfTest.Run(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "shelltest":
                return ShellProbe.Run(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "desktopfollowtest":
                // Deterministic checks of the cross-desktop follow loop
                // (no privileged work): one-thread await continuations +
                // a live input-desktop read.
                NativeMethods.TrySetPerMonitorDpiAware();
                return DesktopFollowSelfTest.Run(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "ipctest":
                return await IpcSelfTest.RunAsync(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "ipcclient":
                // This entry is passed the whole argument array instead of a logger, so tokens
                // after the first reach the client.
                return await IpcSelfTest.RunClientAsync(args);

            case "jobtest":
                return await JobControlSelfTest.RunAsync(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "spawntest":
                return SpawnSelfTest.Run(msg =>
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}"));

            case "--rdp-rights-bootstrap":
                // This command logs to helper.log, unlike the service-management commands, which
                // write agent.log.
                return RdpDesktopAccess.RunBootstrap(new Logger("helper.log").Write);

            // ---- helper entry points (spawned by the service) ----
            case "--helper":
            {
                using var cts = new CancellationTokenSource();
                // Setting e.Cancel keeps Ctrl+C from ending the process, so the helper unwinds
                // through the token and returns its own exit code.
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                return await HelperProgram.RunAsync(args, cts.Token);
            }

            case "--helper-secure":
            {
                using var cts = new CancellationTokenSource();
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                return await SecureHelperProgram.RunAsync(args, cts.Token);
            }

            case "--helper-media":
            {
                using var cts = new CancellationTokenSource();
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                return await MediaHelperProgram.RunAsync(args, cts.Token);
            }

            // ---- service management ----
            case "install":
                // Each management command builds its own agent.log logger, and only install
                // receives the arguments.
                return ServiceInstaller.Install(args, new Logger("agent.log").Write);
            case "uninstall":
                return ServiceInstaller.Uninstall(new Logger("agent.log").Write);
            case "start":
                return ServiceInstaller.Start(new Logger("agent.log").Write);
            case "stop":
                return ServiceInstaller.Stop(new Logger("agent.log").Write);
            case "status":
                return ServiceInstaller.Status(new Logger("agent.log").Write);

            // ---- service host ----
            case "run":
            // An explicit "run" and any unrecognised first token start the same host.
            default:
                return await AgentHost.RunAsync(args);
        }
    }
}

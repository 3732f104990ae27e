using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// `install [--enroll FILE]`, `uninstall`, `start`, `stop`, `status`: the RemoteDeskAgent service,
/// managed through sc.exe. Install enrolls the agent from the file downloaded from the console
/// (broker URL, one-time token, certificate pin) before it creates the service.
/// </summary>
internal static class ServiceInstaller
{
    internal const string ServiceName = "RemoteDeskAgent";

    /// <summary>A refused enrollment file stops the install before anything is written or created.</summary>
    public static int Install(string[] args, Action<string> log)
    {
        int at = Array.FindIndex(args, a => a.Equals("--enroll", StringComparison.OrdinalIgnoreCase));
        string file = at >= 0 && at + 1 < args.Length
            ? args[at + 1]
            : Path.Combine(Path.GetDirectoryName(Environment.ProcessPath!)!, EnrollmentFile.FileName);
        EnrollmentFile enrollment;
        try
        {
            enrollment = EnrollmentFile.Parse(file);
        }
        catch (EnrollmentFileException ex)
        {
            log("install: " + ex.Message);
            return 1;
        }

        var cfg = Config.Load(log);
        cfg.Server = enrollment.Server!;
        cfg.EnrollToken = enrollment.EnrollToken;
        cfg.ServerCertThumbprint = enrollment.ServerCertThumbprint;
        cfg.Save(log);
        log($"install: enrolled for {cfg.Server} (certificate pin: {cfg.ServerCertThumbprint ?? "none"}), saved to {Config.FilePath}");

        // binPath is the quoted exe then "run", as one sc argument.
        int rc = Sc($"create {ServiceName} binPath= \"\\\"{Environment.ProcessPath}\\\" run\" start= auto", log);
        if (rc != 0) return rc;
        log($"install: service {ServiceName} created");
        return Start(log);
    }

    /// <summary>Stops the service first: a running one would only be marked for deletion.</summary>
    public static int Uninstall(Action<string> log)
    {
        if (QueryState(log) is { } state && state != "STOPPED") Stop(log);
        int rc = Sc($"delete {ServiceName}", log);
        if (rc == 0) log($"uninstall: service {ServiceName} deleted");
        return rc;
    }

    public static int Start(Action<string> log)
    {
        int rc = Sc($"start {ServiceName}", log);
        if (rc == 0) log($"service {ServiceName} started");
        return rc;
    }

    /// <summary>sc stop only asks; this returns once the service is STOPPED (at most 30 s).</summary>
    public static int Stop(Action<string> log)
    {
        int rc = Sc($"stop {ServiceName}", log);
        if (rc != 0) return rc;
        string? state = null;
        for (int i = 0; i < 120 && (state = QueryState(log)) != "STOPPED"; i++) Thread.Sleep(250);
        bool stopped = state == "STOPPED";
        log(stopped ? $"service {ServiceName} stopped" : $"service {ServiceName} did not stop within 30 s");
        return stopped ? 0 : 1;
    }

    /// <summary>Prints the state; 0 only while the service runs.</summary>
    public static int Status(Action<string> log)
    {
        string? state = QueryState(log);
        if (state is null) return 1;
        log($"{ServiceName}: {state}");
        return state == "RUNNING" ? 0 : 1;
    }

    /// <summary>The STATE word of `sc query` (RUNNING, STOPPED, ...), or null when the query fails.</summary>
    private static string? QueryState(Action<string> log)
    {
        if (Sc($"query {ServiceName}", log, out string output) != 0) return null;
        var m = Regex.Match(output, @"STATE\s+:\s+\d+\s+(\w+)");
        return m.Success ? m.Groups[1].Value : null;
    }

    private static int Sc(string arguments, Action<string> log) => Sc(arguments, log, out _);

    /// <summary>Runs sc.exe and returns its exit code; a failure is logged with what sc printed.</summary>
    private static int Sc(string arguments, Action<string> log, out string output)
    {
        var psi = new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            log($"sc {arguments.Split(' ')[0]} {ServiceName} failed ({p.ExitCode}): " +
                string.Join(" ", output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)));
        return p.ExitCode;
    }
}

namespace RemoteDesk.Agent.Service;

/// <summary>
/// `--spawn-selftest`: proves that THIS machine can spawn a detached PowerShell that runs
/// a script to completion — the capability the restart / purge / self-replace paths
/// depend on.
///
/// The test goes through <c>ServiceRestarter.SpawnDetachedPowerShell</c>, the same spawn
/// primitive those paths use, and asserts on a marker file written by the spawned script
/// rather than only on the absence of an exception: the spawn must provably produce its
/// effect on this machine.
///
/// The marker lives in a fresh directory under <c>%TEMP%</c>, which is removed afterwards.
///
/// Exit code 0 = pass (spawn + marker), 1 = fail.
/// </summary>
internal static class SpawnSelfTest
{
    /// <param name="log">
    /// sink for the result line.
    /// </param>
    public static int Run(Action<string> log)
    {
        // A fresh GUID-named directory per run keeps concurrent or leftover runs from seeing each
        // other's marker file.
        var dir = Path.Combine(Path.GetTempPath(), "rd-spawntest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var marker = Path.Combine(dir, "marker.txt");
        try
        {
            // Single quotes in the path are doubled because the path is embedded in a
            // single-quoted PowerShell string literal.
            var (pid, startedUtc) = ServiceRestarter.SpawnDetachedPowerShell(
                "Start-Sleep -Seconds 3; Set-Content -LiteralPath '" + marker.Replace("'", "''") + "' -Value ok",
                "the spawn self-test",
                true);
            // The script sleeps 3 s before writing, so a 30 s deadline polled every 200 ms leaves
            // wide margin. The marker's existence is the only pass signal.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(marker) && DateTime.UtcNow < deadline)
                Thread.Sleep(200);

            var exists = File.Exists(marker);
            log($"{(exists ? "PASS" : "FAIL")}  detached powershell (pid {pid}, started {startedUtc:o}) ran its script");
            return exists ? 0 : 1;
        }
        catch (Exception ex)
        {
            log("FAIL  spawn threw: " + ex.GetBaseException().Message);
            return 1;
        }
        finally
        {
            // Cleanup errors are swallowed so a failed delete cannot change the exit code already
            // decided.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}

using System.Diagnostics;
using System.Text;
using RemoteDesk.Agent.Tools;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// The service's own restarts and the update swap. A service cannot restart itself, so each runs in
/// a detached PowerShell that outlives the service and drives it through sc.exe (stop, wait for
/// STOPPED, start).
/// </summary>
internal static class ServiceRestarter
{
    /// <summary>PowerShell: waits at most 30 s for the service to reach a state, in sc's words.</summary>
    private const string WaitState = @"
function Wait-State($name, $state) {
    for ($i = 0; $i -lt 60; $i++) {
        if ((sc.exe query $name | Out-String) -match ""STATE\s+:\s+\d+\s+$state"") { return $true }
        Start-Sleep -Milliseconds 500
    }
    return $false
}
";

    /// <summary>
    /// The swapper (after its variables): stop, "swapping", exe → backup, staged → exe, start,
    /// "started-new", then wait for the new agent's "committed" until the health deadline; without it,
    /// or on any error, restore the backup, restart and write "rolled-back" ("failed" when nothing had
    /// been moved yet). Phases are read-modify-writes of the journal, so the fields the agent wrote stay;
    /// a "committed" journal is never overwritten.
    /// </summary>
    private const string SwapScript = @"
$ErrorActionPreference = 'Stop'
function Log($m) { Add-Content -LiteralPath ""$journal.log"" -Value ('[{0:o}] [{1}] {2}: {3}' -f [DateTime]::UtcNow, $PID, $id, $m) }
function Read-Journal { Get-Content -LiteralPath $journal -Raw | ConvertFrom-Json }
function Set-Phase($phase, $err) {
    $j = Read-Journal
    if ($j.phase -eq 'committed') { return }
    $j.phase = $phase
    $j | Add-Member -NotePropertyName updatedAt -NotePropertyValue ([DateTime]::UtcNow.ToString('o')) -Force
    if ($err) {
        $j | Add-Member -NotePropertyName result -NotePropertyValue $phase -Force
        $j | Add-Member -NotePropertyName error -NotePropertyValue $err -Force
    }
    [IO.File]::WriteAllText(""$journal.tmp.$PID"", ($j | ConvertTo-Json))
    Move-Item -LiteralPath ""$journal.tmp.$PID"" -Destination $journal -Force
    Log ""phase $phase""
}
try {
    Start-Sleep -Milliseconds $delayMs
    Log ""swapper started; stopping $svc""
    sc.exe stop $svc | Out-Null
    if (-not (Wait-State $svc STOPPED)) { throw 'the service did not stop' }
    Set-Phase 'swapping'
    Move-Item -LiteralPath $exe -Destination $bak -Force
    Move-Item -LiteralPath $staged -Destination $exe
    sc.exe start $svc | Out-Null
    Set-Phase 'started-new'
    $until = [DateTime]::UtcNow.AddSeconds($healthSeconds)
    while ([DateTime]::UtcNow -lt $until) {
        $phase = ''
        try { $phase = (Read-Journal).phase } catch { }
        if ($phase -eq 'committed') { Log 'the new agent committed'; exit 0 }
        Start-Sleep -Seconds 2
    }
    $why = ""no commit within the $healthSeconds s health deadline""
} catch { $why = $_.Exception.Message }
Log ""rolling back: $why""
sc.exe stop $svc | Out-Null
Wait-State $svc STOPPED | Out-Null
$end = 'failed'
try {
    if (Test-Path -LiteralPath $bak) { Move-Item -LiteralPath $bak -Destination $exe -Force; $end = 'rolled-back' }
} catch { $why += '; restoring the backup failed: ' + $_.Exception.Message }
sc.exe start $svc | Out-Null
Set-Phase $end $why
";

    /// <summary>Restarts the service after <paramref name="delay"/> (so the caller's reply can go out first).</summary>
    public static void RestartDetached(string serviceName, TimeSpan delay, Action<string> log)
    {
        string name = Quote(serviceName);
        var (pid, _) = SpawnDetachedPowerShell(WaitState +
            $"Start-Sleep -Milliseconds {(int)delay.TotalMilliseconds}\n" +
            $"sc.exe stop {name} | Out-Null\nWait-State {name} STOPPED | Out-Null\nsc.exe start {name} | Out-Null\n",
            "the service restart", true);
        log($"restart: detached restarter spawned (pid {pid}); {serviceName} restarts in {delay.TotalSeconds:F0}s");
    }

    /// <summary>The swapper's longest life: its delay, the health deadline, and the two stop waits
    /// (30 s each) of the swap and the rollback.</summary>
    public static TimeSpan SwapperWorstCaseLifetime(TimeSpan spawnDelay, TimeSpan healthDeadline) => spawnDelay + healthDeadline + TimeSpan.FromSeconds(60);

    /// <summary>Spawns the swapper; returns its pid, the instant past which it is overdue and its
    /// start (both ISO-8601 UTC). The journal at <paramref name="journalPath"/> must already hold the
    /// staged transaction.</summary>
    public static (int pid, string deadlineUtc, string startUtc) SwapAndRestartDetached(string serviceName, TimeSpan spawnDelay, string exePath,
        string stagedPath, string backupPath, string journalPath, string updateId, string targetHash, string fromHash, TimeSpan healthDeadline,
        Action<string> log)
    {
        string vars = $"$svc = {Quote(serviceName)}; $exe = {Quote(exePath)}; $staged = {Quote(stagedPath)}; $bak = {Quote(backupPath)}\n" +
            $"$journal = {Quote(journalPath)}; $id = {Quote(updateId)}; $delayMs = {(int)spawnDelay.TotalMilliseconds}; " +
            $"$healthSeconds = {(int)healthDeadline.TotalSeconds}\n";
        var (pid, startedUtc) = SpawnDetachedPowerShell(WaitState + vars + SwapScript, "the update swap", true);
        var deadline = startedUtc + SwapperWorstCaseLifetime(spawnDelay, healthDeadline);
        log($"update: {updateId} swapper spawned (pid {pid}): {fromHash} → {targetHash}; log {journalPath}.log");
        return (pid, deadline.ToString("o"), startedUtc.ToString("o"));
    }

    /// <summary>Starts `powershell -EncodedCommand` on <paramref name="script"/>, not tied to this
    /// process, and returns its pid and start time (UTC). <paramref name="hidden"/>: no window.</summary>
    public static (int pid, DateTime startedUtc) SpawnDetachedPowerShell(string script, string purpose, bool hidden)
    {
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // -WindowStyle exists only on Windows: PowerShell elsewhere refuses it.
        string style = hidden && OperatingSystem.IsWindows() ? "-WindowStyle Hidden " : "";
        var psi = new ProcessStartInfo("powershell", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass {style}-EncodedCommand {encoded}")
        {
            UseShellExecute = false,
            CreateNoWindow = hidden,
        };
        using var p = ProcessLaunch.Start(psi) ?? throw new InvalidOperationException("powershell did not start for " + purpose);
        return (p.Id, p.StartTime.ToUniversalTime());
    }

    private static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
}

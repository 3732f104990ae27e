namespace RemoteDesk.Agent.Service;

// Shell: arrives with issue 4.
internal static class ServiceRestarter
{
    public static void RestartDetached(string serviceName, TimeSpan delay, Action<string> log) => throw new NotImplementedException("issue 4: ServiceRestarter");
    public static TimeSpan SwapperWorstCaseLifetime(TimeSpan spawnDelay, TimeSpan healthDeadline) => spawnDelay + healthDeadline + TimeSpan.FromSeconds(60);
    public static (int pid, string deadlineUtc, string startUtc) SwapAndRestartDetached(string serviceName, TimeSpan spawnDelay, string exePath,
        string stagedPath, string backupPath, string journalPath, string updateId, string targetHash, string fromHash, TimeSpan healthDeadline,
        Action<string> log) => throw new NotImplementedException("issue 4: ServiceRestarter");
    public static (int pid, DateTime startedUtc) SpawnDetachedPowerShell(string script, string purpose, bool hidden) => throw new NotImplementedException("issue 4: ServiceRestarter");
}

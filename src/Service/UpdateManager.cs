using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RemoteDesk.Agent.Service;

static class UpdateManager
{
    const string ServiceName = "RemoteDeskAgent";
    const string DefaultDownloadPath = "/download/agent-exe";
    const string RequiredSignerSubstring = "Remote-Desk (Self-Signed)";
    const string RequiredSignerThumbprint = "514952419AF759F62898E396281544E3101E90530D15007C09B353B2352D62FC";
    const long MaxDownloadBytes = 300L * 1024 * 1024;
    const long MinFreeBytes = 400L * 1024 * 1024;
    /// <summary>
    /// A recorded creation time within 2 s of the process's real start counts as the same swapper.
    /// Example: recorded 12:00:00.0 and actual 12:00:01.5 give ConfirmedLive; actual 12:00:03 means
    /// the pid was reused, so Dead.
    /// </summary>
    const double SwapperStartMatchToleranceSeconds = 2;

    // WinVerifyTrust constants.
    const uint WTD_UI_NONE = 2;
    const uint WTD_REVOKE_NONE = 0;
    const uint WTD_CHOICE_FILE = 1;
    const uint WTD_STATEACTION_VERIFY = 1;
    const uint WTD_STATEACTION_CLOSE = 2;
    const uint WTD_SAFER_FLAG = 0x100;
    // The one WinVerifyTrust failure accepted for OUR self-signed cert (see VerifyAuthenticode).
    const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;

    static readonly TimeSpan HealthDeadline = TimeSpan.FromSeconds(180);
    static readonly TimeSpan SpawnDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Static initializers run in declaration order, so SpawnDelay and HealthDeadline must stay
    /// declared above this line. If they were moved below it, both would still be zero when this
    /// value is computed.
    /// </summary>
    static readonly TimeSpan SwapperWorstCase = ServiceRestarter.SwapperWorstCaseLifetime(SpawnDelay, HealthDeadline);
    static readonly SemaphoreSlim Gate = new(1, 1);
    static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    /// <summary>
    /// Property names are matched case-insensitively, and null optional fields are left out of the
    /// file.
    /// </summary>
    static readonly JsonSerializerOptions JournalJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static string JournalPath => Path.Combine(Config.Dir, "update-journal.json");

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// This is the on-disk record whose path is handed to the swapper, so the JSON names are the
    /// file format. The non-nullable strings default to "", but an explicit JSON null can still
    /// leave them null, hence the ?? "" in SetReport.
    /// </summary>
    sealed class Journal
    {
        [JsonPropertyName("updateId")] public string UpdateId { get; set; } = "";
        [JsonPropertyName("phase")] public string Phase { get; set; } = "";
        [JsonPropertyName("targetHash")] public string TargetHash { get; set; } = "";
        [JsonPropertyName("fromHash")] public string FromHash { get; set; } = "";
        [JsonPropertyName("backupPath")] public string BackupPath { get; set; } = "";
        [JsonPropertyName("stagedPath")] public string StagedPath { get; set; } = "";
        [JsonPropertyName("exePath")] public string ExePath { get; set; } = "";
        /// <summary>"committed" / "rolled-back" / "failed" once resolved.</summary>
        [JsonPropertyName("result")] public string? Result { get; set; }
        /// <summary>The failure reason once known.</summary>
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("reported")] public bool Reported { get; set; }
        /// <summary>ISO-8601 last-write of this journal entry.</summary>
        [JsonPropertyName("updatedAt")] public string? UpdatedAt { get; set; }
        /// <summary>The detached updater's PID, recorded once it has been spawned. Together with
        /// <see cref="SwapperStartUtc"/> this lets a later push tell a swapper that is still working from
        /// one that is provably gone.</summary>
        [JsonPropertyName("swapperPid")] public int? SwapperPid { get; set; }
        /// <summary>The swapper process's own creation time (ISO-8601 UTC). PIDs are reused by the OS, so a PID
        /// alone is not identity: the probe only trusts liveness when the recorded creation time matches.</summary>
        [JsonPropertyName("swapperStartUtc")] public string? SwapperStartUtc { get; set; }
        /// <summary>The wall-clock instant past which a LIVE swapper is reported as overdue; the busy reply then
        /// names the stuck transaction and the reboot remedy.</summary>
        [JsonPropertyName("deadlineUtc")] public string? DeadlineUtc { get; set; }
    }

    /// <summary>Three-way read of the journal — a plain "does it exist" read conflates a CORRUPT/UNREADABLE
    /// journal with "no journal", and a prune must never act on the unknown state.</summary>
    enum JournalState { Absent, Readable, Unreadable }

    /// <summary>
    /// Unrecorded means no pid in the journal. Dead means provably gone or the pid was reused.
    /// AliveUnverified means running but its identity cannot be checked. ConfirmedLive means the
    /// pid and creation time both match.
    /// </summary>
    enum SwapperState { Unrecorded, Dead, AliveUnverified, ConfirmedLive }

    /// <summary>One-shot memory of a terminal outcome, surfaced in the next HELLOs.</summary>
    sealed record Report(string UpdateId, string Outcome, string FromHash, string ToHash, string Stage);
    /// <summary>
    /// Written and read on different call paths; volatile keeps each read current.
    /// </summary>
    static volatile Report? _report;

    /// <summary>The id of the update this agent is CURRENTLY running (set by <see cref="HandleUpdateAsync"/>
    /// right after it takes the gate, cleared when it releases).</summary>
    static volatile string? _inFlightId;
    /// <summary>How many HELLOs the current report has been attached to. Resets with the report
    /// (every <see cref="SetReport"/>), so a new outcome always gets the full attempt budget.</summary>
    static int _reportSends;
    /// <summary>HELLOs a report is attached to before it is dropped and finalized.</summary>
    const int MaxReportSends = 3;

    /// <summary>Set by <see cref="Reconcile"/> when the journal shows the running binary IS the target but the
    /// commit has not been recorded yet (still "swapping"/"started-new"/"staged"): the commit is finished
    /// lazily by the first <see cref="OnTunnelConnected"/>, so the backup survives as last-known-good.</summary>
    static volatile bool _commitPending;

    /// <summary>
    /// Returns (ok, restarting, error). restarting is true only when a detached swapper owns the
    /// update, either because one was just spawned or because the same id is already busy. All
    /// argument checks run before the gate is taken, so a malformed push never holds it.
    /// </summary>
    public static async Task<(bool ok, bool restarting, string? error)> HandleUpdateAsync(
        string? updateId, string? expectedHash, string? path, string? serverUrl, Config cfg, Action<string> log)
    {
        if (SanitizeId(updateId) is not { } id) return (false, false, "missing/invalid updateId");
        if (NormalizeHash(expectedHash) is not { } hash) return (false, false, "missing/invalid expectedHash (need 64 hex chars)");
        if (SanitizePath(path) is not { } updatePath) return (false, false, "invalid download path (must be an absolute path, no host/scheme/traversal)");
        (bool urlOk, string? url, string? urlError) = DeriveDownloadUrl(serverUrl, updatePath);
        if (!urlOk) return (false, false, urlError!);

        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath)) return (false, false, "cannot determine the running exe path");
        string? dir = Path.GetDirectoryName(exePath);
        if (string.IsNullOrEmpty(dir)) return (false, false, "cannot determine the install directory");

        // One transaction at a time (a push can be re-delivered with the same updateId — same id ⇒ idempotent).
        if (!Gate.Wait(0))
        {
            // Wait(0) never blocks, so a concurrent push is answered at once. The id can read null
            // just after another caller took the gate or just before it releases it, hence
            // "unknown".
            string? current = _inFlightId;
            return string.Equals(current, id, StringComparison.Ordinal)
                ? (true, true, null)
                : (false, false, $"an update is already in progress ({current ?? "unknown"})");
        }
        // Set only while the gate is held, and cleared before the release.
        _inFlightId = id;
        try
        {
            // A journal left by a PREVIOUS send must never hijack or block this one: compare update ids.
            var (existing, existingState) = ReadJournal(log);

            // The journal is the only cross-process truth: never pre-empt a transaction whose swapper may
            // still be acting.
            if (existing is not null && IsTransactionBusy(existing, log, out bool overdueLiveSwapper))
            {
                // A re-delivery of the busy update is acknowledged rather than refused.
                if (string.Equals(existing.UpdateId, id, StringComparison.Ordinal)) return (true, true, null);
                var busyText = overdueLiveSwapper
                    ? "an update is still in progress on this device and has been running longer than expected "
                      + "(diagnostic: updater pid " + (existing.SwapperPid?.ToString() ?? "unknown")
                      + ", recorded start " + (existing.SwapperStartUtc ?? "unknown")
                      + ") — REBOOT the machine to clear it (restarting the agent service does NOT: the "
                      + "updater runs detached and survives it)"
                    : $"an update is already in progress ({existing.UpdateId}, phase {existing.Phase})";
                return (false, false, busyText);
            }
            // Reaching this with an in-flight phase means the probe found the recorded swapper
            // gone. An unrecorded swapper with an in-flight phase was already treated as busy
            // above.
            if (existing is not null && IsInFlight(existing.Phase))
            {
                // The swapper is provably gone (or was never recorded) and no commit landed: settle the
                // transaction as failed so this push can supersede it.
                log($"update: {existing.UpdateId} — STALE in-flight journal (phase {existing.Phase}, swapper pid "
                    + (existing.SwapperPid.HasValue ? existing.SwapperPid.Value.ToString() : "unrecorded")
                    + " is provably gone); marking failed so a new push can supersede it");
                existing.Phase = "failed";
                existing.Result = "failed";
                existing.Error = "swap never completed (the detached swapper is provably gone) — superseded";
                existing.UpdatedAt = UtcNow();
                WriteJournal(existing, log);
            }
            // This branch is also taken right after the settlement above, so an id is never
            // attempted twice. A retry needs a new updateId.
            if (existing is not null && string.Equals(existing.UpdateId, id, StringComparison.Ordinal))
            {
                log($"update: {id} already {existing.Phase} — idempotent, not repeating");
                return (true, false, null);
            }

            // Keep both the staging file and the rollback path OUTSIDE the live exe name.
            string stagedPath = exePath + ".staged." + id;
            string backupPath = exePath + ".bak-" + id;
            // This is the hash of the binary running before any change, and it becomes FromHash in
            // every journal this call writes.
            string fromHash = RunningExeHash();

            // Prune previous backup/staging leftovers in the same dir, keeping what the journal still references.
            PruneStale(dir, exePath, existing, existingState, log);
            try
            {
                // Free-space preflight. Failure to PROBE the space is not sufficient cause to refuse.
                var rootPath = Path.GetPathRoot(exePath);
                if (!string.IsNullOrEmpty(rootPath))
                {
                    long available = new DriveInfo(rootPath).AvailableFreeSpace;
                    // Example: 350 MB free is refused with "350 MB < 400 MB". The floor is above
                    // the 300 MB download cap, and integer division rounds the shown MB down.
                    if (available < MinFreeBytes)
                        return FailNoSwap(id, hash, fromHash, backupPath, stagedPath, exePath, "verify(preflight)",
                            $"insufficient free disk ({available / (1024 * 1024)} MB < {MinFreeBytes / (1024 * 1024)} MB)", log);
                }
            }
            catch { /* probe failed: not sufficient cause to refuse the update */ }

            // --- Download + verify -------------------------------------------------------------------
            try
            {
                await DownloadAsync(url!, stagedPath, cfg, log).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The partial file is removed before FailNoSwap records the failure.
                TryDelete(stagedPath);
                return FailNoSwap(id, hash, fromHash, backupPath, stagedPath, exePath, "download", ex.GetBaseException().Message, log);
            }

            string actualHash = await ComputeFileHashAsync(stagedPath).ConfigureAwait(false);
            // Both sides are lowercase hex: NormalizeHash lowercases the expected value and
            // ComputeFileHashAsync the actual one.
            if (!string.Equals(actualHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(stagedPath);
                return FailNoSwap(id, hash, fromHash, backupPath, stagedPath, exePath, "verify(hash)",
                    $"SHA-256 mismatch (expected {hash}, got {actualHash})", log);
            }

            // The signature is checked only once the bytes match the expected hash.
            var (signatureOk, signatureDetail) = VerifyAuthenticode(stagedPath, log);
            if (!signatureOk)
            {
                TryDelete(stagedPath);
                return FailNoSwap(id, hash, fromHash, backupPath, stagedPath, exePath, "verify(signature)", signatureDetail, log);
            }
            log($"update: {id} downloaded + verified (SHA-256 ok; {signatureDetail})");

            // --- Journal "staged" (the manifest the detached swapper reads), then spawn + return ----
            var j = new Journal
            {
                UpdateId = id, Phase = "staged", TargetHash = hash, FromHash = fromHash,
                BackupPath = backupPath, StagedPath = stagedPath, ExePath = exePath, UpdatedAt = UtcNow(),
            };
            // This write precedes the spawn, so the staged and backup paths are on disk before the
            // swapper starts. The pid stamp follows as a second write once the spawn returns.
            WriteJournal(j, log);

            try
            {
                var (swapperPid, deadlineUtc, swapperStart) = ServiceRestarter.SwapAndRestartDetached(
                    ServiceName, SpawnDelay, exePath, stagedPath, backupPath, JournalPath, id, hash, fromHash, HealthDeadline, log);
                // Record the supervisor's identity and its overdue instant — the journal outlives this process.
                j.SwapperPid = swapperPid;           j.SwapperStartUtc = swapperStart;
                j.DeadlineUtc = deadlineUtc;
                j.UpdatedAt = UtcNow();
                // If the stamp fails, the journal keeps phase "staged" with no pid. That probes as
                // Unrecorded while in flight, so later pushes are refused as busy.
                if (!WriteJournal(j, log))
                    log($"update: {id} — could not stamp the swapper pid/identity into the journal; "
                        + "the transaction stays BUSY (its swapper can no longer be probed) until this agent "
                        + "restarts and Reconcile resolves it");
                log($"update: {id} handed to the detached updater (pid {swapperPid}) — replying restarting:true");
                // From here the swapper owns the update; the outcome arrives later through the
                // journal and the hello report.
                return (true, true, null);
            }
            catch (Exception ex)
            {
                TryDelete(stagedPath);
                return FailNoSwap(id, hash, fromHash, backupPath, stagedPath, exePath, "spawn",
                    "could not spawn the detached updater: " + ex.GetBaseException().Message, log);
            }
        }
        finally
        {
            // Cleared before Release, so the next caller to take the gate sets its own id.
            _inFlightId = null;
            Gate.Release();
        }
    }

    /// <summary>Startup hook — idempotent. Reconciles the journal against the binary actually running:
    /// new binary with commit not yet recorded (swapping/started-new/staged) → arm the
    /// commit-on-first-connect finish; an unhashable binary → likewise; the OLD binary → mark "failed";
    /// "committed" → queue the one-shot hello report unless already reported; "rolled-back"/"failed" → queue it.</summary>
    public static void Reconcile(Action<string> log)
    {
        try
        {
            string? currentExe = Environment.ProcessPath;
            string? dir = string.IsNullOrEmpty(currentExe) ? null : Path.GetDirectoryName(currentExe);
            var (journal, state) = ReadJournal(log);
            // The prune also runs with no journal. In that case every staged file is deleted and
            // only the newest backup survives.
            if (dir is not null && !string.IsNullOrEmpty(currentExe)) PruneStale(dir, currentExe, journal, state, log);
            if (journal is null) return;

            string? running = RunningExeHash();
            // An empty hash never counts as the target, even against an empty TargetHash.
            bool isTargetRunning = !string.IsNullOrEmpty(running)
                && string.Equals(running, journal.TargetHash, StringComparison.OrdinalIgnoreCase);

            // Phases not listed here are left untouched.
            switch (journal.Phase)
            {
                case "staged":
                case "swapping":
                case "started-new":
                    if (isTargetRunning)
                    {
                        // New binary is running but the commit was never recorded: arm the commit-on-first-
                        // connect finish.
                        _commitPending = true;
                        log($"update: {journal.UpdateId} — running the NEW binary (phase {journal.Phase}); will commit after a live server connection");
                    }
                    else if (string.IsNullOrEmpty(running))
                    {
                        // UNHASHABLE running exe: never conclude "old binary ⇒ swap failed" — arm the commit
                        // path; otherwise the swapper's deadline decides.
                        _commitPending = true;
                        log($"update: {journal.UpdateId} — cannot hash the running exe; leaving phase {journal.Phase} IN FLIGHT "
                            + "(commit armed; otherwise the swapper deadline decides)");
                    }
                    else
                    {
                        // Still the prior binary after the start we spawned: the swap did not complete.
                        // Mark the journal so we do not retry, surface it once via the hello report.
                        string was = journal.Phase;
                        // Only a readable hash that differs from the target reaches this branch.
                        journal.Phase = "failed";
                        journal.Result = "failed";
                        journal.Error = "swap did not complete (still on the prior binary at startup; last phase '" + was + "')";
                        journal.UpdatedAt = UtcNow();
                        WriteJournal(journal, log);
                        SetReport(journal, "failed");
                        log($"update: {journal.UpdateId} — swap did not complete; recorded failed (box remains on the prior agent)");
                    }
                    break;
                case "committed":
                    // Once FinalizeReport has set Reported, a restart does not report the commit
                    // again.
                    if (!journal.Reported) SetReport(journal, "committed");
                    break;
                case "rolled-back":
                    // Rolled-back and failed journals are queued on every startup until
                    // FinalizeReport deletes the journal.
                    SetReport(journal, "rolled-back");
                    break;
                case "failed":
                    SetReport(journal, "failed");
                    break;
            }
        }
        catch (Exception ex)
        {
            log("update: reconcile error: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Called on each successful control-tunnel connect. While a finish is armed AND the binary
    /// running is the journal's target: record "committed" — the .bak is deliberately KEPT as the
    /// last-known-good backup — queue the one-shot hello report, and clear the flag. If the running binary is
    /// not the target, the arm is stale: clear silently. An unreadable journal or a transient unhashable
    /// binary keeps the flag armed for the next connect.</summary>
    public static void OnTunnelConnected(Action<string> log)
    {
        if (!_commitPending) return;
        try
        {
            var (j, journalState) = ReadJournal(log);
            if (journalState == JournalState.Unreadable)
            {
                log("update: commit-on-connect — journal unreadable; staying armed and retrying on the next connect");
                return;
            }
            // With no journal, or one that is already settled, there is nothing to commit.
            if (j is null || !IsInFlight(j.Phase))
            {
                _commitPending = false;
                return;
            }

            string running = RunningExeHash();
            if (string.IsNullOrEmpty(running))
            {
                log("update: commit-on-connect — cannot hash the running exe; staying armed and retrying on the next connect");
                return;
            }
            if (!string.Equals(running, j.TargetHash, StringComparison.OrdinalIgnoreCase))
            {
                _commitPending = false;   // not the target (stale arm) — nothing to commit, no report
                return;
            }

            j.Phase = "committed";
            j.Result = "committed";
            j.Error = null;
            j.UpdatedAt = UtcNow();
            // A commit counts as recorded ONLY when it demonstrably reached the disk.
            if (!WriteJournal(j, log))
            {
                log($"update: {j.UpdateId} — commit journal write FAILED; staying armed so the next connect "
                    + "retries (the swapper rolls back if no commit lands before its deadline)");
                return;
            }
            // Re-read the file: only a readable committed record confirms the commit.
            var (committed, committedState) = ReadJournal(log);
            if (committedState != JournalState.Readable || committed is null
                || !string.Equals(committed.Phase, "committed", StringComparison.Ordinal))
            {
                log("update: " + j.UpdateId + " — commit written but NOT confirmed on re-read; staying armed for the next connect");
                return;
            }
            // The journal now belongs to a different update, so this commit is not reported.
            if (!string.Equals(committed.UpdateId, j.UpdateId, StringComparison.Ordinal))
            {
                log($"update: {j.UpdateId} — superseded by {committed.UpdateId} while committing; disarming");
                _commitPending = false;
                return;
            }

            SetReport(j, "committed");
            _commitPending = false;
            log("update: " + j.UpdateId + " COMMITTED — new agent proved a live server connection; backup retained as last-known-good");

            // Passes the hash just verified, so the file is not read again.
            PublishCommitIfHelloWasHashless(log, running);
        }
        catch (Exception ex)
        {
            log("update: commit-on-connect error: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Commit-time check: if nothing has published an exe hash yet (the startup hash was unreadable),
    /// publish the now-verified hash of the running binary once so the console sees it.</summary>
    static void PublishCommitIfHelloWasHashless(Action<string> log, string? verifiedHash = null)
    {
        try
        {
            // A non-empty memo means a hash was already published.
            if (!string.IsNullOrEmpty(TunnelClient.AgentExeHash)) return;   // steady state — nothing to do
            string? running = string.IsNullOrEmpty(verifiedHash) ? HashProcessFile() : verifiedHash;
            if (string.IsNullOrEmpty(running))
            {
                log("update: committed, but the running exe is STILL unreadable — the server keeps an empty agentExeHash "
                    + "until the next reconnect; not forcing one on a hash we do not have");
                return;
            }
            if (TunnelClient.RepublishExeHashOnce(running, log))
                log("update: startup exe hash was unreadable — re-hashed after the commit and republishing it "
                    + "(one reconnect) so the console sees the update succeed");
        }
        catch (Exception ex)
        {
            log("update: could not republish the exe hash after the commit: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Hands out the pending hello report. After <see cref="MaxReportSends"/> attachments the report
    /// is dropped and the journal finalized, so a settled outcome is never carried forever.</summary>
    public static object? TakeHelloReport(Action<string> log)
    {
        if (_report is not { } r) return null;
        // Calls 1 to 3 return the report. The 4th clears it, finalizes the journal and returns
        // null, and later calls return null at once.
        if (Interlocked.Increment(ref _reportSends) > MaxReportSends)
        {
            _report = null;
            FinalizeReport(r.UpdateId, log);
            return null;
        }
        return new { r.UpdateId, r.Outcome, r.FromHash, r.ToHash, r.Stage };
    }

    /// <summary>Memorizes one outcome for the one-shot report.</summary>
    static void SetReport(Journal j, string outcome)
    {
        // For "failed" the stage is the error text; otherwise it is the phase, e.g. "committed".
        string stage = outcome == "failed" ? (j.Error ?? "failed") : j.Phase;
        if (stage.Length > 300) stage = stage.Substring(0, 300);
        _report = new Report(j.UpdateId, outcome, j.FromHash ?? "", j.TargetHash ?? "", stage);
        // A freshly-derived report is a NEW single outcome: grant it the full attempt budget.
        _reportSends = 0;
    }

    /// <summary>Once a report has been handed out its full budget: a committed journal is marked reported
    /// (the backup stays referenced); any other journal for the same id is removed.</summary>
    static void FinalizeReport(string updateId, Action<string> log)
    {
        try
        {
            var (j, state) = ReadJournal(log);
            if (state != JournalState.Readable || j is null) return;
            if (!string.Equals(j.UpdateId, updateId, StringComparison.Ordinal)) return;
            // A committed journal is kept so that its BackupPath keeps the .bak protected from
            // PruneStale. Reported stops Reconcile from queuing the report again after a restart.
            if (string.Equals(j.Phase, "committed", StringComparison.Ordinal))
            {
                if (!j.Reported)
                {
                    j.Reported = true;
                    WriteJournal(j, log);
                }
            }
            else TryDelete(JournalPath);
        }
        catch { }
    }

    static async Task DownloadAsync(string url, string stagedPath, Config cfg, Action<string> log)
    {
        // Redirects are not followed. A 3xx is not a success status, so it fails the download at
        // the status check.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,   // the exe's SHA-256 is over the raw bytes
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors)
                => TlsTrustPolicy.Validate(cfg, certificate, errors, log),
        };
        // The 30 s timeout covers the request up to the response headers; the body has its own
        // budget below.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"download returned HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        var declared = resp.Content.Headers.ContentLength;
        // A missing Content-Length passes here, and the running total in the loop enforces the cap
        // instead.
        if (declared is > MaxDownloadBytes)
            throw new InvalidOperationException($"declared size {declared} exceeds the {MaxDownloadBytes}-byte cap");

        // The body transfer is bounded separately from the header timeout.
        using var bodyCts = new CancellationTokenSource(TimeSpan.FromSeconds(240));
        // Cancellation after 240 s surfaces as an exception, which the caller reports as a
        // download failure.
        var dl = bodyCts.Token;
        using var src = await resp.Content.ReadAsStreamAsync(dl).ConfigureAwait(false);
        // FileMode.Create truncates a leftover file with the same name.
        using var dst = new FileStream(stagedPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buf = new byte[81920];
        long total = 0;
        int n;
        while ((n = await src.ReadAsync(buf, dl).ConfigureAwait(false)) > 0)
        {
            total += n;
            // The cap is checked before the write, so at most MaxDownloadBytes bytes ever reach
            // the staged file.
            if (total > MaxDownloadBytes)
                throw new InvalidOperationException($"download exceeded the {MaxDownloadBytes}-byte cap");
            await dst.WriteAsync(buf.AsMemory(0, n), dl).ConfigureAwait(false);
        }
        await dst.FlushAsync(dl).ConfigureAwait(false);
        // A success status with an empty body still fails.
        if (total == 0) throw new InvalidOperationException("download produced an empty file");
        log($"update: downloaded {total} bytes from {url}");
    }

    /// <summary>Builds the download URL from the agent's own configured server URL, swapping only the scheme: the
    /// agent connects to wss://host[:port]/... and GETs https://host[:port]/&lt;path&gt;, so the console need never
    /// send an absolute URL. Scheme, host and port always come from the agent's own config.</summary>
    static (bool ok, string? url, string? error) DeriveDownloadUrl(string? server, string? path)
    {
        if (string.IsNullOrWhiteSpace(server))
            return (false, null, "the agent has no configured server URL to derive the update download from");
        string s = server.Trim(), baseUrl;
        if (s.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) baseUrl = "https://" + s[6..];
        else if (s.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)) baseUrl = "http://" + s[5..];
        else if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) baseUrl = s;
        else return (false, null, $"unsupported server URL scheme in '{server}'");
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var b))
            return (false, null, $"unparseable server URL '{server}'");
        string authority = b.GetLeftPart(UriPartial.Authority);       // e.g. "https://host:7443"
        string resolved = authority + path;                            // path begins '/'
        return Uri.TryCreate(resolved, UriKind.Absolute, out _)
            ? (true, resolved, null) : (false, null, "could not build the update download URL");
    }

    static async Task<string> ComputeFileHashAsync(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(fs).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Authenticode signature verification. Layer 1 reads the SIGNING CERTIFICATE itself and PINS its
    /// SHA-256 thumbprint, then checks the signer subject. Layer 2 is <c>WinVerifyTrust</c> (chain + digest the
    /// OS way); its single excused outcome is <c>CERT_E_UNTRUSTEDROOT</c>, accepted only because the pin
    /// already matched. Every other outcome fails the update.</summary>
    static (bool ok, string detail) VerifyAuthenticode(string path, Action<string> log)
    {
        string subject;
        string thumbprint;
        try
        {
            using X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
            using var cert2 = new X509Certificate2(cert);
            subject = cert2.Subject;
            thumbprint = cert2.GetCertHashString(HashAlgorithmName.SHA256);   // uppercase hex
        }
        catch (Exception ex)
        {
            return (false, "no valid Authenticode signature (" + ex.GetBaseException().Message + ")");
        }
        // The order is pin, then subject, then WinVerifyTrust, so CERT_E_UNTRUSTEDROOT can only be
        // excused after the pin has matched.
        if (!string.Equals(thumbprint, RequiredSignerThumbprint, StringComparison.OrdinalIgnoreCase))
            return (false,
                $"signing certificate PIN mismatch: SHA-256 thumbprint {thumbprint} " +
                $"is not our code-signing certificate ({RequiredSignerThumbprint})");
        if (subject.IndexOf(RequiredSignerSubstring, StringComparison.OrdinalIgnoreCase) < 0)
            return (false,
                $"signer subject mismatch: '{subject}' does not contain '{RequiredSignerSubstring}'");

        int rc;
        try { rc = WinVerifyTrustFile(path); }
        catch (Exception ex) { return (false, "WinVerifyTrust could not run (" + ex.GetBaseException().Message + ")"); }
        if (rc == 0)
            return (true, $"signer PINNED ({thumbprint}, '{subject}'), WinVerifyTrust OK");

        // WinVerifyTrust returns an HRESULT, and failures are negative as int. Comparing as uint
        // turns -2146762487 into 0x800B0109.
        uint code = unchecked((uint)rc);
        if (code == CERT_E_UNTRUSTEDROOT)
        {
            log("update: WinVerifyTrust=CERT_E_UNTRUSTEDROOT for the staged exe — our self-signed root is not trusted " +
                "on this box (trust-codesign-cert.ps1 not applied). Accepted because the signing certificate's SHA-256 " +
                "thumbprint matched our PIN (" + RequiredSignerThumbprint + ") — the digest verified against " +
                "provably OUR certificate, so only the chain-to-a-trusted-root step is missing.");
            return (true, $"signer PINNED ({thumbprint}, '{subject}'), WinVerifyTrust=CERT_E_UNTRUSTEDROOT (accepted: pin matched)");
        }
        return (false, $"WinVerifyTrust failed 0x{code:X8} (the certificate pin matched, but the trust/integrity check did not pass)");
    }

    /// <summary>Invokes WinVerifyTrust with the WTD_CHOICE_FILE union over <paramref name="path"/>.</summary>
    static int WinVerifyTrustFile(string path)
    {
        // Both buffers are freed in finally, even if marshaling or the call throws.
        IntPtr pFilePath = Marshal.StringToHGlobalUni(path);
        IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            var fi = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = pFilePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero,
            };
            // false, because the fresh buffer holds no earlier struct to release.
            Marshal.StructureToPtr(fi, pFileInfo, false);

            // Fields left unset stay zero. No UI is shown and revocation is not checked.
            var wtd = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFileInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                // WTD_SAFER_FLAG: ignore per-user root stores — a root present only under the user's hive
                // must not influence a SYSTEM-service trust verdict.
                dwProvFlags = WTD_SAFER_FLAG,
            };
            // WinVerifyTrust takes the GUID by ref; passing a local copy keeps the static field
            // out of the call.
            Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            int rc = WinVerifyTrust(IntPtr.Zero, ref action, ref wtd);

            // Always release WinVerifyTrust's state.
            wtd.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, ref action, ref wtd);

            return rc;
        }
        finally
        {
            Marshal.FreeHGlobal(pFileInfo);
            Marshal.FreeHGlobal(pFilePath);
        }
    }

    /// <summary>
    /// The three phases in which a swap may still be underway. "committed", "rolled-back" and
    /// "failed" are settled.
    /// </summary>
    static bool IsInFlight(string phase) => phase is "staged" or "swapping" or "started-new";

    /// <summary>What a journal's swapper could still do, given the state probe: a live swapper, or one whose
    /// creation time cannot be confirmed, still owns the transaction; a provably gone one does not; an
    /// unrecorded one owns it only while the phase is in flight.</summary>
    static bool SwapperCouldAct(SwapperState state, Journal j) => state switch
    {
        SwapperState.Dead => false,
        SwapperState.Unrecorded => IsInFlight(j.Phase),
        _ => true,
    };

    /// <summary>The refusal rule: a swapper that may still be acting makes the transaction busy. Logs the
    /// "still BUSY" line when a live swapper is past its recorded deadline.</summary>
    static bool IsTransactionBusy(Journal j, Action<string> log, out bool overdueLiveSwapper)
    {
        overdueLiveSwapper = false;
        var state = ProbeSwapper(j);
        if (!SwapperCouldAct(state, j)) return false;
        // The `or` belongs to the pattern, so this reads (ConfirmedLive or AliveUnverified) &&
        // overdue. Being overdue only changes the reply text and the log line; the method returns
        // true either way.
        if (state is SwapperState.ConfirmedLive or SwapperState.AliveUnverified && LiveSwapperOverdue(j))
        {
            // Still BUSY, but the reply names the stuck transaction and the reboot remedy.
            overdueLiveSwapper = true;
            string verdict = state == SwapperState.ConfirmedLive
                ? "CONFIRMED ALIVE (creation time matches the recorded " + j.SwapperStartUtc + ")"
                : "ALIVE but UNVERIFIABLE (its creation time could not be read, so it stays BUSY)";
            log($"update: {j.UpdateId} — swapper pid {j.SwapperPid} is {verdict} past its worst-case " +
                $"lifetime ({SwapperWorstCase.TotalSeconds:F0}s; a suspended machine or a hung script) — the " +
                "transaction stays BUSY and no new push is admitted; REBOOT the machine to clear it (restarting " +
                "the agent service does NOT — the swapper is detached and survives it), and check " + JournalPath + ".log");
        }
        return true;
    }

    /// <summary>Probe of the supervisor the journal names, distinguishing a reused PID from the same
    /// swapper — PIDs are reused by the OS, so liveness alone cannot prove identity.</summary>
    static SwapperState ProbeSwapper(Journal j)
    {
        // A missing, zero or negative pid counts as unrecorded; SwapperCouldAct then decides by
        // phase alone.
        if (j.SwapperPid is not { } pid || pid <= 0) return SwapperState.Unrecorded;
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return SwapperState.Dead;
            // A reused pid can be ANY process; identity also requires the supervising shell name.
            var name = p.ProcessName;
            // A live pid whose executable is any other program is treated as the swapper being
            // gone, which lets a new push supersede the transaction.
            if (!name.StartsWith("powershell", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("pwsh", StringComparison.OrdinalIgnoreCase))
                return SwapperState.Dead;
            var recorded = ParseUtc(j.SwapperStartUtc);
            if (recorded is null) return SwapperState.AliveUnverified;   // alive, but identity unprovable
            DateTime actual;
            // StartTime can throw for a process this service cannot inspect.
            try { actual = p.StartTime.ToUniversalTime(); }
            catch { return SwapperState.AliveUnverified; }               // inaccessible ⇒ cannot disprove — conservative
            return Math.Abs((actual - recorded.Value).TotalSeconds) <= SwapperStartMatchToleranceSeconds
                ? SwapperState.ConfirmedLive
                : SwapperState.Dead;                                     // the pid was reused by something else
        }
        // GetProcessById throws ArgumentException when no such process is running.
        catch (ArgumentException) { return SwapperState.Dead; }
        catch { return SwapperState.AliveUnverified; }
    }

    /// <summary>True once a LIVE swapper has run past the deadline recorded in the journal. False when no
    /// parsable deadline is recorded.</summary>
    static bool LiveSwapperOverdue(Journal j)
        => ParseUtc(j.DeadlineUtc) is { } deadline && DateTime.UtcNow > deadline;

    /// <summary>Parses one ISO-8601 instant to UTC, or null when the field is absent, empty or unparsable.</summary>
    static DateTime? ParseUtc(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // RoundtripKind keeps the "Z" of the "o" strings written by UtcNow as UTC rather than
        // local.
        return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToUniversalTime() : null;
    }

    /// <summary>Hash of the running agent binary: the tunnel's memo when present, otherwise hashed here.</summary>
    static string RunningExeHash()
    {
        var memo = TunnelClient.AgentExeHash;
        // The memo wins even if the file on disk has changed since it was taken.
        return string.IsNullOrEmpty(memo) ? HashProcessFile() : memo;
    }

    /// <summary>Hashes this process's RUNNING binary file (the truth the journal's target is compared against).
    /// Empty when it cannot be read.</summary>
    static string HashProcessFile()
    {
        try
        {
            string? path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>Three-way journal read: missing or blank → Absent; corrupt or unreadable → Unreadable.</summary>
    static (Journal? journal, JournalState state) ReadJournal(Action<string> log)
    {
        try
        {
            if (!File.Exists(JournalPath)) return (null, JournalState.Absent);
            string json = File.ReadAllText(JournalPath);
            // A blank file counts as Absent, the same as a missing one.
            if (string.IsNullOrWhiteSpace(json)) return (null, JournalState.Absent);
            var j = JsonSerializer.Deserialize<Journal>(json, JournalJsonOpts);
            // A file holding the JSON literal null deserializes to null and is Unreadable, not
            // Absent.
            return j is null ? (null, JournalState.Unreadable) : (j, JournalState.Readable);
        }
        catch (Exception ex)
        {
            log("update: cannot read journal " + JournalPath + ": " + ex.GetBaseException().Message);
            return (null, JournalState.Unreadable);
        }
    }

    /// <summary>Writes the journal through a temp file and an atomic replace.</summary>
    static bool WriteJournal(Journal j, Action<string> log)
    {
        // The temp name carries the process id, so two processes writing at once never share a
        // temp file.
        string tmp = $"{JournalPath}.tmp.{Environment.ProcessId}";
        try
        {
            Directory.CreateDirectory(Config.Dir);
            File.WriteAllText(tmp, JsonSerializer.Serialize(j, JournalJsonOpts));
            File.Move(tmp, JournalPath, true);
            return true;
        }
        catch (Exception ex)
        {
            log("update: cannot write journal " + JournalPath + ": " + ex.GetBaseException().Message);
            TryDelete(tmp);
            return false;
        }
    }

    /// <summary>Records a failure before anything was swapped and builds the reply.</summary>
    static (bool ok, bool restarting, string? error) FailNoSwap(string id, string target, string from, string bak,
        string staged, string exe, string stage, string error, Action<string> log)
    {
        // This replaces whatever journal was there, and its result is ignored, so the reply is the
        // same whether or not the write reached disk. Error reads "stage: message", e.g.
        // "download: …".
        WriteJournal(new Journal
        {
            UpdateId = id, Phase = "failed", TargetHash = target, FromHash = from, BackupPath = bak,
            StagedPath = staged, ExePath = exe, Result = "failed", Error = stage + ": " + error, UpdatedAt = UtcNow(),
        }, log);
        log($"update: {id} FAILED at {stage}: {error} — nothing swapped");
        return (false, false, stage + ": " + error);
    }

    /// <summary>Deletes backup/staging leftovers beside the exe. Keeps the journal's staged file while its
    /// transaction may still be live, and the journal's backup (or, without one on disk, the newest backup). An
    /// UNREADABLE journal skips the prune entirely.</summary>
    static void PruneStale(string dir, string exePath, Journal? keep, JournalState state, Action<string> log)
    {
        if (state == JournalState.Unreadable)
        {
            log("update: journal is UNREADABLE — skipping the prune entirely (never prune on an unknown state)");
            return;
        }
        try
        {
            string exeName = Path.GetFileName(exePath);
            // The staged file is kept while its phase is in flight or its swapper could still act.
            string? keepStaged = keep is not null && (IsInFlight(keep.Phase) || SwapperCouldAct(ProbeSwapper(keep), keep))
                ? keep.StagedPath : null;
            string? keepBackup = keep?.BackupPath;
            // Without a journal backup on disk (a failure before the swap never made one), the
            // newest ".bak-" file by last-write time survives.
            if (string.IsNullOrEmpty(keepBackup) || !File.Exists(keepBackup))
                keepBackup = NewestFile(SafeEnumerate(dir, exeName + ".bak-*"));
            foreach (var staged in SafeEnumerate(dir, exeName + ".staged.*"))
                if (keepStaged is null || !PathEquals(staged, keepStaged)) TryDelete(staged);
            foreach (var backup in SafeEnumerate(dir, exeName + ".bak-*"))
                if (keepBackup is null || !PathEquals(backup, keepBackup)) TryDelete(backup);
        }
        catch (Exception ex)
        {
            log("update: prune error: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Returns null for an empty list or when every timestamp read fails.
    /// </summary>
    static string? NewestFile(IReadOnlyList<string> paths)
    {
        string? best = null;
        DateTime bestWhen = DateTime.MinValue;
        foreach (var p in paths)
        {
            try { var when = File.GetLastWriteTimeUtc(p); if (when > bestWhen) { bestWhen = when; best = p; } }
            catch { /* raced with a delete — skip */ }
        }
        return best;
    }

    /// <summary>Enumerates <c>dir/pattern</c> files; an unreadable directory yields NONE.</summary>
    static IReadOnlyList<string> SafeEnumerate(string dir, string pattern)
    {
        try { return Directory.EnumerateFiles(dir, pattern).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Whole-path equivalence across spelling variants; falls back to a raw comparison.</summary>
    static bool PathEquals(string a, string b)
    {
        // The comparison is case-insensitive, as Windows paths are.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static string UtcNow() => DateTime.UtcNow.ToString("o");

    /// <summary>An update id usable in file names: letters, digits, '-', '_' and '.', at most 128 chars.</summary>
    static string? SanitizeId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        string s = id.Trim();
        if (s.Length > 128) return null;
        foreach (char c in s)
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.') return null;
        // Only "." and ".." are rejected, since in this file the id is used only as a file-name
        // suffix.
        if (s is "." or "..") return null;
        return s;
    }

    /// <summary>A SHA-256 hex digest (64 hex chars), lowercased.</summary>
    static string? NormalizeHash(string? h)
    {
        if (string.IsNullOrWhiteSpace(h)) return null;
        string s = h.Trim();
        if (s.Length != 64) return null;
        foreach (char c in s)
            if (!Uri.IsHexDigit(c)) return null;
        // Uppercase or mixed-case input is accepted and lowercased to match ComputeFileHashAsync's
        // output.
        return s.ToLowerInvariant();
    }

    /// <summary>An absolute server path with no host, traversal, backslash or whitespace; empty means the
    /// standard download endpoint.</summary>
    static string? SanitizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return DefaultDownloadPath;
        string s = path.Trim();
        // A leading "//" is rejected so the value can never read as a host-relative reference.
        if (!s.StartsWith('/') || s.StartsWith("//")) return null;
        // Any "..", even inside a name, is rejected.
        if (s.Contains("..") || s.Contains('\\')) return null;
        foreach (char c in s)
            if (char.IsWhiteSpace(c)) return null;
        return s;
    }

    /// <summary>
    /// Field order and types must match the native WINTRUST_DATA, because cbStruct is taken from
    /// Marshal.SizeOf of this layout.
    /// </summary>
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Field order and types must match the native WINTRUST_FILE_INFO, for the same reason.
    /// </summary>
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}

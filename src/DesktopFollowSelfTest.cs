using RemoteDesk.Agent.Capture;

namespace RemoteDesk.Agent;

/// <summary>
/// Verifies the in-host cross-desktop follow without touching
/// privileged state (no profile loads, no impersonation):
///  * <see cref="DesktopBoundLoop"/>: continuation thread-pinning — every
///    await continuation after a dispatched await must resume on ONE
///    dedicated thread, the thread <see cref="SetThreadDesktop"/> is
///    called on (capture loops FAIL when a continuation lands on a
///    thread still attached to the old desktop);
///  * <see cref="InputDesktopTracker"/>: a live input-desktop query +
///    State machine sanity (queried & resolved from a bound dispatcher).
/// </summary>
public static class DesktopFollowSelfTest
{
    public static int Run(Action<string> log)
    {
        var failures = 0;
        // Every result is logged, and any failed check makes Run return 1 instead of 0.
        void Check(bool ok, string what)
        {
            log("  [" + (ok ? "PASS" : "FAIL") + "] " + what);
            if (!ok) failures++;
        }

        // ---- 1. DesktopBoundLoop: one OS thread end to end -------------
        log("DesktopBoundLoop: continuation thread-pinning");
        var callerThread = Environment.CurrentManagedThreadId;
        // If start never ran this stays 0, and the dedicated-thread check below then fails.
        var startThread = 0;
        var continuationThreads = new List<int>();
        var loop = DesktopBoundLoop.RunAsync(
            threadName: "rd-desktopfollowtest",
            onThreadStart: () => startThread = Environment.CurrentManagedThreadId,
            asyncBody: async () =>
            {
                // Pump-shaped bodies suspend/resume constantly — every one
                // of these continuations must stay on the worker thread.
                continuationThreads.Add(Environment.CurrentManagedThreadId);
                // A completed body records 11 thread ids: one before the loop, then two for each
                // of the five passes.
                for (var i = 0; i < 5; i++)
                {
                    // Both awaits really suspend, and Task.Delay resumes from a timer, so each
                    // following sample shows where the continuation was scheduled.
                    await Task.Yield();
                    continuationThreads.Add(Environment.CurrentManagedThreadId);
                    await Task.Delay(5);
                    continuationThreads.Add(Environment.CurrentManagedThreadId);
                }
            });

        // On timeout the thread checks are skipped rather than run on partial samples, and only
        // one failure is counted.
        if (!loop.Wait(TimeSpan.FromSeconds(10)))
        {
            Check(false, "desktop-bound loop completed within 10s");
        }
        else
        {
            var worker = startThread;
            // An empty list fails the check, so a body that never ran cannot pass.
            var allSame = continuationThreads.Count > 0
                && continuationThreads.All(t => t == worker);
            log($"    worker thread id={worker}, caller id={callerThread}, {continuationThreads.Count} continuations sampled");
            // A non-zero id proves start ran, and it must differ from the thread that called Run.
            Check(worker != 0 && worker != callerThread, "capture loop runs on a DEDICATED thread (not the caller)");
            Check(allSame, "every await continuation resumed on the SAME worker thread (SetThreadDesktop stays put)");
        }

        // ---- 2. InputDesktopTracker: a LIVE input-desktop query --------
        log("InputDesktopTracker: input-desktop query + state machine");
        var qlog = new Action<string>(m => log("    " + m));
        var tracker = new InputDesktopTracker(qlog, false);
        var queried = false;
        try
        {
            // Bind + query on a dispatcher thread (mirrors the real
            // agent loops: wrappers queried by their owning thread).
            queried = DesktopBoundLoop.RunAsync(
                threadName: "rd-desktopfollowtest-2",
                onThreadStart: () => { },
                asyncBody: () =>
                {
                    tracker.BindToCurrentThread();
                    var cur = tracker.CurrentDesktopName;
                    var isSecure = tracker.IsSecureDesktop;
                    log($"    current input desktop = '{cur}' (secure={isSecure})");
                    // Nothing changes between binding and this call, so any true result is a
                    // spurious transition.
                    Check(tracker.EnsureThreadOnInputDesktop() == false, "no spurious transition reported when the desktop is unchanged");
                    // The desktop name is only logged, so running on a secure or inaccessible
                    // desktop adds no failure.
                    if (cur.Equals("Default", StringComparison.OrdinalIgnoreCase))
                        log("    (interactive Default desktop — capture would use the primary backend)");
                    else
                        log("    (non-Default or denied — informational; the follower logs + retries at runtime)");
                    return Task.CompletedTask;
                }).Wait(TimeSpan.FromSeconds(10));
            Check(queried, "input-desktop query completed within 10s");
        }
        // A body still running keeps the tracker it uses.
        finally { if (queried) tracker.Dispose(); }

        log(failures == 0 ? "DESKTOPFOLLOWTEST: PASS" : $"DESKTOPFOLLOWTEST: FAIL ({failures} check(s) failed)");
        return failures == 0 ? 0 : 1;
    }
}

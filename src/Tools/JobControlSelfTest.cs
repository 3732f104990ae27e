using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RemoteDesk.Agent.Native;
using RemoteDesk.Agent.Service;

namespace RemoteDesk.Agent.Tools
{
    /// <summary>
    /// Deterministic in-process tests for the job-control primitives: the <c>instanceId</c> on exit
    /// frames, job-control <c>run</c>/<c>cancel</c>, bounded final output, the exit reasons and
    /// process-tree containment. Sends go straight into <see cref="ToolRunner"/> and frames are
    /// captured through its injectable sender. Cleanup/kill via Process.Kill. Exit 0 = ALL PASS.
    /// </summary>
    public static class JobControlSelfTest
    {
        /// <summary>
        /// The steps depend on their order: t-ok must have finished before the dedupe and
        /// cancel-after-finish steps reuse its jobId. The method returns 0 only when no Check
        /// failed, and 1 otherwise.
        /// </summary>
        public static async Task<int> RunAsync(Action<string> log)
        {
            var frames = new List<System.Text.Json.JsonElement>();
            var sync = new object();
            Task sender(Frame f, System.Threading.CancellationToken _)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(f.Payload);
                // The clone is required because the JsonDocument is disposed when this function
                // returns, and its RootElement is unusable after that. The lock is there because
                // the runner can call the sender from several jobs at once.
                lock (sync) frames.Add(doc.RootElement.Clone());
                return Task.CompletedTask;
            }

            var runner = new ToolRunner(sender, log, System.Threading.CancellationToken.None, new Config(),
                                        "ws://localhost:0", null);
            int failures = 0;
            void Check(string name, bool ok, string detail = "")
            {
                log($"{(ok ? "PASS" : "FAIL")}  {name} {detail}");
                if (!ok) failures++;
            }

            List<System.Text.Json.JsonElement> FramesFor(string jobId)
            {
                System.Text.Json.JsonElement[] copy;
                // This takes a snapshot under the lock, so the filtering below runs on a stable
                // copy while the sender keeps appending.
                lock (sync) copy = frames.ToArray();
                return copy.Where(f => f.TryGetProperty("jobId", out var j) && j.GetString() == jobId).ToList();
            }

            async Task StartJob(string jobId, string script, int? timeoutMs = null, bool? containTree = null,
                                string interpreter = "powershell")
            {
                var p = new Dictionary<string, object?>
                {
                    ["tool"] = "run", ["jobId"] = jobId, ["interpreter"] = interpreter, ["content"] = script,
                };
                // Keys are added only when supplied, so omitted options exercise the runner's own
                // defaults.
                if (timeoutMs != null) p["timeoutMs"] = timeoutMs;
                if (containTree != null) p["containTree"] = containTree;
                await runner.HandleAsync(new Frame(FrameType.Tool, 0,
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(p)));
            }

            async Task CancelJob(string jobId)
            {
                await runner.HandleAsync(new Frame(FrameType.Tool, 0,
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                        new Dictionary<string, string?> { ["tool"] = "cancel", ["jobId"] = jobId })));
            }

            async Task<System.Text.Json.JsonElement?> ExitOf(string jobId, int ms = 30000)
            {
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < ms)
                {
                    var exit = FramesFor(jobId).FirstOrDefault(f => f.GetProperty("event").GetString() == "exit");
                    // FirstOrDefault on a struct returns a default JsonElement whose ValueKind is
                    // Undefined, so only an Object means an exit frame was found.
                    if (exit.ValueKind == System.Text.Json.JsonValueKind.Object) return exit;
                    await Task.Delay(100);
                }
                return null;
            }

            // Data chunks are joined in the order the sender received them.
            string Output(string jobId, string stream) => string.Concat(FramesFor(jobId)
                .Where(f => f.GetProperty("event").GetString() == "output" &&
                            f.GetProperty("stream").GetString() == stream)
                .Select(f => f.GetProperty("data").GetString()));

            string PidFile()
                => Path.Combine(Path.GetTempPath(), "rd-jobtest-" + Guid.NewGuid().ToString("N") + ".pid");

            // Process-tree containment script: Start-Process launches a hidden powershell child that
            // sleeps, writes its pid to the marker file and the calling script exits 0 immediately.
            string ContainScript(string pidFile, int sleepSec = 60)
                => "$p = Start-Process powershell -ArgumentList '-Command Start-Sleep " + sleepSec +
                   "' -WindowStyle Hidden -PassThru; " +
                   "Set-Content -Path '" + pidFile + "' -Value $p.Id; exit 0";

            async Task<int> WaitForPid(string pidFile)
            {
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        // The file may exist yet still be empty or locked while the child writes
                        // it. A failed parse or an IO error just retries, and after about 10 s
                        // (100 × 100 ms) -1 is returned.
                        if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out var v))
                            return v;
                    }
                    catch { }
                    await Task.Delay(100);
                }
                return -1;
            }

            bool PidAlive(int pid)
            {
                // A pid of -1 comes from WaitForPid giving up. For a pid that has already gone,
                // GetProcessById throws, and that is treated as not alive.
                if (pid <= 0) return false;
                try
                {
                    using var pr = Process.GetProcessById(pid);
                    return !pr.HasExited;
                }
                catch { return false; }
            }

            void KillPid(int pid)
            {
                try
                {
                    using var pr = Process.GetProcessById(pid);
                    pr.Kill(entireProcessTree: true);
                }
                catch { }
            }

            // ------------------------------------------- run, dedupe, timeout, cancel, bounded output
            await StartJob("t-ok", "Write-Output hello; exit 3");
            var okExit = await ExitOf("t-ok");
            Check("normal run: exited/3/not truncated", okExit != null &&
                okExit.Value.GetProperty("reason").GetString() == "exited" &&
                okExit.Value.GetProperty("exitCode").GetInt32() == 3 &&
                !okExit.Value.GetProperty("truncated").GetBoolean());
            Check("normal run: stdout label + data", FramesFor("t-ok").Any(f =>
                f.GetProperty("event").GetString() == "output" &&
                f.GetProperty("stream").GetString() == "stdout" &&
                f.GetProperty("data").GetString()!.Contains("hello")));

            // Dedupe: re-run of an already-FINISHED jobId ignored (no new frames at all).
            int before;
            // This counts every frame from every job, not just t-ok. It holds only because no
            // other job is running at this point.
            lock (sync) before = frames.Count;
            await StartJob("t-ok", "Write-Output again");
            // The fixed 3 s wait gives a wrongly accepted replay time to emit frames. ExitOf
            // cannot be used here because t-ok already has an exit frame.
            await Task.Delay(3000);
            int after;
            lock (sync) after = frames.Count;
            Check("dedupe: replay of finished jobId ignored", before == after, $"(frames {before}->{after})");

            // Timeout: reason=timeout exit=-1; descendants (hidden child ping.exe) killed.
            int pingsBefore = Process.GetProcessesByName("ping").Length;
            await StartJob("t-timeout", "ping -n 120 127.0.0.1 | Out-Null", timeoutMs: 3000);
            var sw = Stopwatch.StartNew();
            var timeoutExit = await ExitOf("t-timeout");
            Check("timeout: reason=timeout exit=-1", timeoutExit != null &&
                timeoutExit.Value.GetProperty("reason").GetString() == "timeout" &&
                timeoutExit.Value.GetProperty("exitCode").GetInt32() == -1, $"(after {sw.ElapsedMilliseconds} ms)");
            // The pause gives the tree kill time to take effect before the ping processes are
            // counted.
            await Task.Delay(1000);
            Check("timeout: descendant ping killed", Process.GetProcessesByName("ping").Length <= pingsBefore);

            // Cancel running: reason=cancelled exit=-1, descendants killed; dup-while-running ignored.
            await StartJob("t-cancel", "ping -n 120 127.0.0.1 | Out-Null");
            // The wait lets ping actually start, so that both the duplicate and the cancel hit a
            // job that is still active.
            await Task.Delay(2500);
            await StartJob("t-cancel", "Write-Output dup"); // duplicate of an ACTIVE jobId -> ignored
            await CancelJob("t-cancel");
            var cancelExit = await ExitOf("t-cancel");
            Check("cancel: reason=cancelled exit=-1", cancelExit != null &&
                cancelExit.Value.GetProperty("reason").GetString() == "cancelled" &&
                cancelExit.Value.GetProperty("exitCode").GetInt32() == -1);
            await Task.Delay(1000);
            Check("cancel: descendant ping killed", Process.GetProcessesByName("ping").Length <= pingsBefore);
            Check("cancel: dup-while-running did not execute",
                !FramesFor("t-cancel").Any(f => f.GetProperty("event").GetString() == "output" &&
                                                f.GetProperty("data").GetString()!.Contains("dup")));

            // Cancel AFTER finish: replays the recorded exit UNCHANGED; unknown jobId: 1 exit -1/unknown-job.
            int exitsBefore = FramesFor("t-ok").Count(f => f.GetProperty("event").GetString() == "exit");
            int framesBefore;
            lock (sync) framesBefore = frames.Count;
            await CancelJob("t-ok");
            await CancelJob("no-such-job");
            await Task.Delay(1000);
            var okExits = FramesFor("t-ok").Where(f => f.GetProperty("event").GetString() == "exit").ToList();
            Check("cancel of finished job replays the REAL recorded exit (exited/3/not truncated)",
                okExits.Count == exitsBefore + 1 &&
                okExits[okExits.Count - 1].GetProperty("reason").GetString() == "exited" &&
                okExits[okExits.Count - 1].GetProperty("exitCode").GetInt32() == 3 &&
                !okExits[okExits.Count - 1].GetProperty("truncated").GetBoolean());
            var unk = FramesFor("no-such-job");
            Check("cancel of never-seen id: exactly one exit {-1, unknown-job}",
                unk.Count == 1 && unk[0].GetProperty("event").GetString() == "exit" &&
                unk[0].GetProperty("reason").GetString() == "unknown-job" &&
                unk[0].GetProperty("exitCode").GetInt32() == -1);
            // instanceId: 32-hex on EVERY exit, identical across exits, equal to HELLO's value.
            string? inst1 = okExits.Count > 0 && okExits[okExits.Count - 1].TryGetProperty("instanceId", out var i1) ? i1.GetString() : null;
            string? inst2 = unk.Count > 0 && unk[0].TryGetProperty("instanceId", out var i2) ? i2.GetString() : null;
            Check("exit instanceId: 32-hex, identical across exits of the same process and equal to HELLO's",
                inst1 != null && inst1.Length == 32 && inst1.All(Uri.IsHexDigit) && inst1 == inst2 &&
                inst1 == TunnelClient.InstanceId);
            int framesAfterCancels;
            lock (sync) framesAfterCancels = frames.Count;
            // The difference of 2 is taken across all jobs, which only works because every earlier
            // job has already ended.
            Check("cancel of finished/unknown job spawned nothing (only the 2 exit frames)",
                framesAfterCancels - framesBefore == 2, $"(frames {framesBefore}->{framesAfterCancels})");

            // Bounded FINAL output: >8 MiB -> truncated=true.
            await StartJob("t-big",
                "$s = 'x' * 1MB; 1..24 | ForEach-Object { [Console]::Out.Write($s) }");
            // The longer 120 s wait allows for producing and truncating 24 MiB.
            var big = await ExitOf("t-big", 120000);
            var bigChunks = FramesFor("t-big").Where(f => f.GetProperty("event").GetString() == "output")
                .Select(f => f.GetProperty("data").GetString()!).ToList();
            long bigTotal = bigChunks.Sum(s => (long)s.Length);
            Check("bounded: exit truncated=true", big != null && big.Value.GetProperty("truncated").GetBoolean() &&
                  big.Value.GetProperty("reason").GetString() == "exited");
            // The limit of 8 * 1024 * 1024 + 256 = 8,388,864 chars leaves room for the truncation
            // marker. The marker chunk is also the only one allowed to exceed 8192.
            Check("bounded: <=8192-char chunks (marker excepted) and total <= ~8 MiB",
                bigChunks.Where(s => !s.Contains("output truncated")).All(s => s.Length <= 8192) &&
                bigTotal <= 8 * 1024 * 1024 + 256, $"(total {bigTotal} in {bigChunks.Count} events)");

            // ------------------------------------------------------- containment timeout + cancel
            string pf1 = PidFile();
            await StartJob("t-contain-timeout", ContainScript(pf1), timeoutMs: 3000, containTree: true);
            var swT = Stopwatch.StartNew();
            int child1 = await WaitForPid(pf1);
            // After this pause the parent has certainly exited while the 60 s child sleeps on, so
            // any exit frame now would mean the child was ignored.
            await Task.Delay(1500);
            Check("containTree: parent exited but job still running (no exit event)",
                FramesFor("t-contain-timeout").All(f => f.GetProperty("event").GetString() != "exit") &&
                PidAlive(child1), $"(child pid {child1})");
            var texit = await ExitOf("t-contain-timeout");
            // swT starts only after StartJob returns, so 2500 rather than 3000 allows for the time
            // already spent before the runner's timer began.
            Check("containTree timeout: reason=timeout exit=-1, after ~timeout",
                texit != null && texit.Value.GetProperty("reason").GetString() == "timeout" &&
                texit.Value.GetProperty("exitCode").GetInt32() == -1 && swT.ElapsedMilliseconds >= 2500,
                $"(after {swT.ElapsedMilliseconds} ms)");
            await Task.Delay(500);
            Check("containTree timeout: background child killed", child1 > 0 && !PidAlive(child1));
            // The kill runs regardless of the check above, so a failed test never leaves a 60 s
            // sleeper behind.
            KillPid(child1);

            string pf2 = PidFile();
            await StartJob("t-contain-cancel", ContainScript(pf2), containTree: true);
            int child2 = await WaitForPid(pf2);
            await Task.Delay(1500);
            Check("containTree cancel: still running before cancel",
                FramesFor("t-contain-cancel").All(f => f.GetProperty("event").GetString() != "exit") &&
                PidAlive(child2));
            await CancelJob("t-contain-cancel");
            var cexit = await ExitOf("t-contain-cancel");
            Check("containTree cancel: reason=cancelled exit=-1",
                cexit != null && cexit.Value.GetProperty("reason").GetString() == "cancelled" &&
                cexit.Value.GetProperty("exitCode").GetInt32() == -1);
            await Task.Delay(500);
            Check("containTree cancel: background child killed", child2 > 0 && !PidAlive(child2));
            KillPid(child2);

            // Parent-exits-while-child-running: the exit frame comes only after the child finished.
            string pf3 = PidFile();
            // The stopwatch starts before StartJob. With a 4 s child, an exit at 3500 ms or later
            // shows the exit waited for the child.
            var swD = Stopwatch.StartNew();
            await StartJob("t-contain-drain", ContainScript(pf3, sleepSec: 4), containTree: true);
            var dexit = await ExitOf("t-contain-drain", 60000);
            Check("containTree drain: reason=exited exit=0 only after the child finished",
                dexit != null && dexit.Value.GetProperty("reason").GetString() == "exited" &&
                dexit.Value.GetProperty("exitCode").GetInt32() == 0 && swD.ElapsedMilliseconds >= 3500,
                $"(after {swD.ElapsedMilliseconds} ms)");

            // Sanity: containTree=false exits once the PARENT ends, background child left running.
            string pf4 = PidFile();
            // timeoutMs is set so that wrongly applied containment would end as timeout instead of
            // exited/0.
            await StartJob("t-contain-off", ContainScript(pf4), timeoutMs: 3000, containTree: false);
            var off = await ExitOf("t-contain-off");
            // The pid is read after the exit because the parent writes it before exiting. The
            // child is deliberately still alive here and is killed below.
            int child4 = await WaitForPid(pf4);
            await Task.Delay(500);
            Check("containTree=false: exits normally and leaves the background child alone (old behaviour)",
                off != null && off.Value.GetProperty("reason").GetString() == "exited" &&
                off.Value.GetProperty("exitCode").GetInt32() == 0 && child4 > 0 && PidAlive(child4),
                $"(child pid {child4})");
            KillPid(child4);

            foreach (var mk in new[] { pf1, pf2, pf3, pf4 })
                try { File.Delete(mk); } catch { }

            // ------------------------------------------ containment determinism
            // 30 jobs that exit quickly leaving a background ping GRANDCHILD: every grandchild must be
            // inside the job, so all jobs end timeout/-1 and no ping survives.
            string quick = "@echo off\r\nstart /b ping -n 60 127.0.0.1 >nul\r\nexit /b 0\r\n";
            int pingBase = Process.GetProcessesByName("ping").Length;
            for (int i = 0; i < 30; i++)
                await StartJob($"t-race-{i}", quick, timeoutMs: 8000, containTree: true, interpreter: "cmd");
            // At 3 s every parent has exited but no timeout has fired, so an exit frame here means
            // a grandchild escaped the job.
            await Task.Delay(3000);
            int raceFinished = Enumerable.Range(0, 30).Count(i =>
                FramesFor($"t-race-{i}").Any(f => f.GetProperty("event").GetString() == "exit"));
            Check("contain race x30: parent exited but ALL jobs still alive (child inside job)",
                raceFinished == 0, $"({raceFinished} finished early)");
            bool allExit = true, allTimeout = true;
            for (int i = 0; i < 30; i++)
            {
                // The jobs run concurrently, so after the first wait the rest usually return at
                // once.
                var exit = await ExitOf($"t-race-{i}", 60000);
                if (exit == null) allExit = false;
                else if (exit.Value.GetProperty("reason").GetString() != "timeout" ||
                         exit.Value.GetProperty("exitCode").GetInt32() != -1) allTimeout = false;
            }
            Check("contain race x30: every job ended reason=timeout exit=-1", allExit && allTimeout);
            await Task.Delay(1500);
            int leaked = Process.GetProcessesByName("ping").Length - pingBase;
            Check("contain race: no ping survived the kill", leaked <= 0, $"({leaked} leaked)");

            bool seqOk = true;
            for (int i = 0; i < 10; i++)
            {
                var id = $"t-race-cancel-{i}";
                await StartJob(id, quick, containTree: true, interpreter: "cmd");
                // After 1 s the batch has returned. An exit frame at this point would mean the
                // ping ran outside the job.
                await Task.Delay(1000);
                if (FramesFor(id).Any(f => f.GetProperty("event").GetString() == "exit")) { seqOk = false; break; }
                await CancelJob(id);
                var exit = await ExitOf(id);
                if (exit == null || exit.Value.GetProperty("reason").GetString() != "cancelled" ||
                    exit.Value.GetProperty("exitCode").GetInt32() != -1) { seqOk = false; break; }
            }
            await Task.Delay(1000);
            Check("contain race (cancel) x10: child always inside the job, cancel kills it",
                seqOk && Process.GetProcessesByName("ping").Length - pingBase <= 0);

            // ------------------------------------------------------------- containment fail-closed
            string failMarker = Path.Combine(Path.GetTempPath(),
                "rd-jobtest-" + Guid.NewGuid().ToString("N") + ".marker");
            // The hook is static and so affects every ToolRunner in the process. The finally
            // resets it even if a check throws, so that later tests run without it.
            ToolRunner.TestForceAssignFailure = true;
            try
            {
                // Hook ON: containTree:true -> clear fail-closed; the script never runs.
                await StartJob("t-failclosed",
                    "Set-Content -Path '" + failMarker + "' -Value ran; Write-Output ran",
                    containTree: true);
                var fex = await ExitOf("t-failclosed");
                // The pause gives a script that did run time to write the marker, so its absence
                // after the wait means something.
                await Task.Delay(1500); // let the script WRITE the marker if it (wrongly) ran
                Check("fail closed: reason=error exit=-1",
                    fex != null && fex.Value.GetProperty("reason").GetString() == "error" &&
                    fex.Value.GetProperty("exitCode").GetInt32() == -1);
                Check("fail closed: script did not run (no marker, no stdout)",
                    !File.Exists(failMarker) && !Output("t-failclosed", "stdout").Contains("ran"));
                Check("fail closed: clear message on stderr",
                    Output("t-failclosed", "stderr").Contains("cannot establish process-tree containment"));
            }
            finally
            {
                ToolRunner.TestForceAssignFailure = false;
            }

            ToolRunner.TestForceAssignFailure = true;
            try
            {
                // Hook ON: containTree:false is not affected by the hook and runs normally.
                await StartJob("t-failhook-off", "Set-Content -Path '" + failMarker + "' -Value ran",
                    containTree: false);
                var on = await ExitOf("t-failhook-off");
                Check("containTree=false ignores the hook: ran normally",
                    on != null && on.Value.GetProperty("reason").GetString() == "exited" &&
                    File.Exists(failMarker));
            }
            finally
            {
                ToolRunner.TestForceAssignFailure = false;
                try { File.Delete(failMarker); } catch { }
            }

            // ---------------------------------------------------- containment + raw labelled output
            // Line-for-line content parity between the per-process and contained modes: 2000 markers
            // interleaved across the two streams with an explicit exit code.
            await StartJob("t-lines-plain",
                "1..2000 | ForEach-Object { [Console]::Out.WriteLine(\"out $_\"); " +
                "[Console]::Error.WriteLine(\"err $_\") }; exit 7", containTree: false);
            // Both jobs run concurrently with the same script, so their output can be compared
            // directly at the end.
            await StartJob("t-lines-contain",
                "1..2000 | ForEach-Object { [Console]::Out.WriteLine(\"out $_\"); " +
                "[Console]::Error.WriteLine(\"err $_\") }; exit 7", containTree: true);
            var pEx = await ExitOf("t-lines-plain", 60000);
            var cEx = await ExitOf("t-lines-contain", 60000);
            var pOut = Output("t-lines-plain", "stdout");
            var pErr = Output("t-lines-plain", "stderr");
            var cOut = Output("t-lines-contain", "stdout");
            var cErr = Output("t-lines-contain", "stderr");
            Check("contained 2000 lines: exited/7", cEx != null &&
                cEx.Value.GetProperty("reason").GetString() == "exited" &&
                cEx.Value.GetProperty("exitCode").GetInt32() == 7);
            // The split on '\n' with RemoveEmptyEntries counts lines. StartsWith checks both the
            // first line and the LF terminator.
            Check("contained 2000 lines: stdout/stderr labelled correctly, 2000 each",
                cOut.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == 2000 &&
                cErr.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == 2000 &&
                cOut.StartsWith("out 1\n") && cErr.StartsWith("err 1\n") &&
                !cOut.Contains("err ") && !cErr.Contains("out "));
            // For the plain job only the presence of an exit is checked. Its output is the
            // reference the contained output is compared to.
            Check("contained output: CRLF->LF normalised (no CR), identical to plain path",
                !cOut.Contains('\r') && !cErr.Contains('\r') && cOut == pOut && cErr == pErr &&
                pEx != null);

            // A normal contained run must report the script's exit code.
            await StartJob("t-contain-exit", "Write-Output hi; exit 3", containTree: true);
            var cxe = await ExitOf("t-contain-exit");
            Check("contained normal run: exited/3 with stdout",
                cxe != null && cxe.Value.GetProperty("reason").GetString() == "exited" &&
                cxe.Value.GetProperty("exitCode").GetInt32() == 3 &&
                Output("t-contain-exit", "stdout").Contains("hi"));

            // Pipe-close race x50 beside concurrent Process.Start children elsewhere in the process;
            // the pinger children are torn down afterwards.
            var pingers = new List<Process>();
            int pingerErr = 0;
            // A dedicated thread is used so that process starts overlap the job starts instead of
            // waiting behind the awaits. It makes 50 starts about 3 ms apart.
            var pinger = new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 50; i++)
                {
                    try
                    {
                        var pi = ProcessLaunch.Start(new ProcessStartInfo("cmd", "/c ping -n 5 127.0.0.1")
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                        });
                        if (pi != null) lock (pingers) pingers.Add(pi);
                    }
                    catch { System.Threading.Interlocked.Increment(ref pingerErr); }
                    System.Threading.Thread.Sleep(3);
                }
            }) { IsBackground = true };
            pinger.Start();
            long slowest = 0;
            bool raceOk = true;
            for (int i = 0; i < 50; i++)
            {
                var id = $"t-pipe-race-{i}";
                var swr = Stopwatch.StartNew();
                // This job only echoes, so any run over 4000 ms is counted as a stall.
                await StartJob(id, "@echo off\r\necho hi\r\n", containTree: true, interpreter: "cmd");
                var exw = await ExitOf(id);
                swr.Stop();
                slowest = Math.Max(slowest, swr.ElapsedMilliseconds);
                if (exw == null || exw.Value.GetProperty("reason").GetString() != "exited" ||
                    !Output(id, "stdout").Contains("hi") || swr.ElapsedMilliseconds > 4000)
                {
                    raceOk = false;
                    log($"  pipe race iteration {i}: {swr.ElapsedMilliseconds} ms exit=" +
                        $"{(exw == null ? "none" : exw.Value.GetRawText())}");
                }
            }
            // Joining first means the pingers list and pingerErr are complete before they are
            // read.
            pinger.Join();
            Check("pipe race x50: every contained job reached EOF/finished promptly (<4 s) " +
                  "beside concurrent Process.Start children", raceOk && pingerErr == 0,
                  $"(slowest {slowest} ms, pinger errors {pingerErr})");
            lock (pingers)
            {
                foreach (var pr in pingers)
                {
                    // Each pinger is cmd running a 5-count ping, so a tree kill is needed to end
                    // the ping as well. Errors are ignored for processes that have already gone.
                    try { if (!pr.HasExited) pr.Kill(entireProcessTree: true); } catch { }
                    try { pr.Dispose(); } catch { }
                }
            }

            log(failures == 0 ? "jobtest: ALL PASS" : $"jobtest: {failures} FAILED");
            return failures == 0 ? 0 : 1;
        }
    }
}

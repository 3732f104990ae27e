using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RemoteDesk.Agent.Tools;

/// <summary>
/// `shelltest`: opens the shell channel through <see cref="ShellChannels"/> itself, runs one echo,
/// checks its output and the exit after close. Exit 0 = PASS.
/// </summary>
internal static class ShellProbe
{
    public static int Run(Action<string> log)
    {
        var frames = new List<JsonElement>();
        Task Send(Frame f, CancellationToken _)
        {
            using var doc = JsonDocument.Parse(f.Payload);
            lock (frames) frames.Add(doc.RootElement.Clone());
            return Task.CompletedTask;
        }
        string Output()
        {
            lock (frames)
                return string.Concat(frames.Where(f => f.GetProperty("op").GetString() == "output")
                    .Select(f => f.GetProperty("data").GetString()));
        }
        bool Exited()
        {
            lock (frames) return frames.Any(f => f.GetProperty("op").GetString() == "exit");
        }
        static bool WaitFor(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) Thread.Sleep(100);
            return done();
        }

        using var shells = new ShellChannels(Send, log);
        void Op(string json) => shells.HandleAsync(new Frame(FrameType.Shell, 1, Encoding.UTF8.GetBytes(json)),
            CancellationToken.None).GetAwaiter().GetResult();

        Op("{\"op\":\"open\"}");
        // The echoed text is built by the shell, so the input itself can never satisfy the check.
        Op("{\"op\":\"input\",\"data\":\"Write-Output ('shell' + 'test-echo')\"}");
        bool echoed = WaitFor(() => Output().Contains("shelltest-echo"), 30000);
        log($"{(echoed ? "PASS" : "FAIL")}  echo through the shell channel");
        Op("{\"op\":\"close\"}");
        bool exited = WaitFor(Exited, 10000);
        log($"{(exited ? "PASS" : "FAIL")}  exit frame after close");
        if (!echoed) log("  output: " + Output());
        log(echoed && exited ? "SHELLTEST: PASS" : "SHELLTEST: FAIL");
        return echoed && exited ? 0 : 1;
    }
}

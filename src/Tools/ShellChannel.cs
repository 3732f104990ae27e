using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace RemoteDesk.Agent.Tools;

/// <summary>
/// SHELL frames: one PowerShell a channel. <c>{"op":"open"}</c> starts <c>powershell -NoLogo -NoProfile
/// -Command -</c> with redirected streams; <c>{"op":"input","data"}</c> writes a line to it; its output
/// goes back as <c>{"op":"output","stream","data"}</c> and its end as <c>{"op":"exit","code"}</c>;
/// <c>{"op":"close"}</c> ends it.
/// </summary>
internal sealed class ShellChannels : IDisposable
{
    readonly Func<Frame, CancellationToken, Task> _send;
    readonly Action<string> _log;
    readonly Dictionary<uint, Process> _shells = new();

    public ShellChannels(Func<Frame, CancellationToken, Task> send, Action<string> log)
    {
        _send = send;
        _log = log;
    }

    public async Task HandleAsync(Frame frame, CancellationToken ct)
    {
        string? op, data;
        try
        {
            using var doc = JsonDocument.Parse(frame.Payload);
            op = ToolRunner.Str(doc.RootElement, "op");
            data = ToolRunner.Str(doc.RootElement, "data");
        }
        catch (JsonException)
        {
            _log("shell: malformed payload ignored");
            return;
        }
        uint ch = frame.ChannelId;
        Process? p;
        lock (_shells) _shells.TryGetValue(ch, out p);
        switch (op)
        {
            case "open" when p == null:
                await OpenAsync(ch, ct).ConfigureAwait(false);
                break;
            case "input" when p != null:
                try
                {
                    // PowerShell runs what it reads line by line, so an input is ended as a line.
                    p.StandardInput.Write(data != null && data.EndsWith("\n") ? data : data + "\n");
                    p.StandardInput.Flush();
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
                {
                    _log($"shell {ch}: input failed: {ex.Message}");
                }
                break;
            case "close" when p != null:
                Kill(p);
                break;
            default:
                _log($"shell {ch}: '{op}' ignored ({(p == null ? "no shell open" : "shell already open")})");
                break;
        }
    }

    async Task OpenAsync(uint ch, CancellationToken ct)
    {
        Process p;
        try
        {
            p = ProcessLaunch.Start(new ProcessStartInfo("powershell", "-NoLogo -NoProfile -Command -")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
        }
        catch (Win32Exception ex)
        {
            _log($"shell {ch}: could not start powershell: {ex.Message}");
            await SendAsync(ch, new { op = "exit", code = -1 }, ct).ConfigureAwait(false);
            return;
        }
        lock (_shells) _shells[ch] = p;
        _log($"shell {ch}: opened (pid {p.Id})");
        _ = Task.Run(async () =>
        {
            // The exit follows all of the output: both pipes reach EOF first.
            await Task.WhenAll(PumpAsync(ch, p.StandardOutput, "stdout", ct), PumpAsync(ch, p.StandardError, "stderr", ct))
                .ConfigureAwait(false);
            p.WaitForExit();
            int code = p.ExitCode;
            lock (_shells) _shells.Remove(ch);
            p.Dispose();
            _log($"shell {ch}: exited ({code})");
            await SendAsync(ch, new { op = "exit", code }, ct).ConfigureAwait(false);
        });
    }

    async Task PumpAsync(uint ch, StreamReader reader, string stream, CancellationToken ct)
    {
        var buf = new char[8192];
        int n;
        try
        {
            while ((n = await reader.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                await SendAsync(ch, new { op = "output", stream, data = new string(buf, 0, n) }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    async Task SendAsync<T>(uint ch, T payload, CancellationToken ct)
    {
        try { await _send(new Frame(FrameType.Shell, ch, JsonSerializer.SerializeToUtf8Bytes(payload)), ct).ConfigureAwait(false); }
        catch (Exception ex) { _log($"shell {ch}: send failed: {ex.GetBaseException().Message}"); }
    }

    void Kill(Process p)
    {
        try { p.Kill(entireProcessTree: true); }
        catch (Exception ex) { _log($"shell: kill failed: {ex.GetBaseException().Message}"); }
    }

    public void Dispose()
    {
        Process[] open;
        lock (_shells) open = _shells.Values.ToArray();
        foreach (var p in open) Kill(p);
    }
}

using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using RemoteDesk.Agent.Capture;
using RemoteDesk.Agent.Screenshot;
using RemoteDesk.Agent.Service;

namespace RemoteDesk.Agent.Helper;

/// <summary>
/// The user's helper (`--helper`), started by the service in the user's session: keeps the pipe to the
/// service, shows the chat window and the tray icon, and takes the screenshots the service asks for.
/// It ends when the pipe closes.
/// </summary>
internal static class HelperProgram
{
    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        Action<string> log = new Logger("helper.log").Write;
        var conn = await HelperPipe.TryConnectAsync("user", log, ct).ConfigureAwait(false);
        if (conn == null) return 1;

        using (conn)
        {
            var inbox = new ConcurrentQueue<byte[]>();
            var ready = new TaskCompletionSource<(ChatForm, TrayIcon)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var ui = new Thread(() => RunUi(conn, inbox, ready, log, ct)) { Name = "rd-helper-ui", IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            var (form, tray) = await ready.Task.ConfigureAwait(false);

            await conn.SendAsync(new Frame(FrameType.Chat, 0, Encoding.UTF8.GetBytes("{\"op\":\"hello\"}")), ct).ConfigureAwait(false);
            try
            {
                while (await conn.ReceiveAsync(ct).ConfigureAwait(false) is { } frame)
                {
                    if (frame.Type == FrameType.Chat)
                    {
                        inbox.Enqueue(frame.Payload.ToArray());
                        form.BeginInvoke(new Action(form.Drain));
                    }
                    else if (frame.Type == FrameType.ShotRequest)
                    {
                        _ = Task.Run(() => AnswerScreenshotAsync(conn, frame, form, tray, log, ct));
                    }
                }
                log("helper: the service closed the pipe");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                log("helper: pipe failed: " + ex.Message);
            }
            form.BeginInvoke(new Action(() => { form.Shutdown(); tray.Dispose(); Application.ExitThread(); }));
            ui.Join(5000);
        }
        return 0;
    }

    private static void RunUi(HelperConnection conn, ConcurrentQueue<byte[]> inbox, TaskCompletionSource<(ChatForm, TrayIcon)> ready,
        Action<string> log, CancellationToken ct)
    {
        try
        {
            Application.EnableVisualStyles();
            var tray = new TrayIcon();
            var form = new ChatForm(log, tray,
                json => _ = conn.SendAsync(new Frame(FrameType.Chat, 0, Encoding.UTF8.GetBytes(json)), ct), inbox);
            tray.OpenChat += form.UserOpen;
            // The handle is created now, so frames can be marshalled to this thread before the first show.
            _ = form.Handle;
            ready.SetResult((form, tray));
            Application.Run();
        }
        catch (Exception ex)
        {
            log("helper: UI failed: " + ex.GetBaseException().Message);
            ready.TrySetException(ex);
        }
    }

    /// <summary>Captures every monitor and answers one ShotReply; the notice is shown first when asked.</summary>
    private static async Task AnswerScreenshotAsync(HelperConnection conn, Frame request, ChatForm form, TrayIcon tray,
        Action<string> log, CancellationToken ct)
    {
        string id = "";
        byte[] reply;
        try
        {
            using var doc = JsonDocument.Parse(request.Payload);
            var req = ScreenshotRequestParser.Parse(doc.RootElement);
            if (req is null) throw new InvalidDataException("bad screenshot request");
            id = req.Id;
            if (req.Notice)
                form.Invoke(new Action(() => tray.ShowChatBalloon("Screenshot", "Your IT support took a screenshot of this screen.")));
            reply = ScreenshotResponse.ToPipeReply(id, Capture(req));
        }
        catch (Exception ex)
        {
            log("screenshot: capture failed: " + ex.GetBaseException().Message);
            reply = ScreenshotResponse.ToPipeFailure(id, "capture_failed", ex.GetBaseException().Message);
        }
        await conn.SendAsync(new Frame(FrameType.ShotReply, 0, reply), ct).ConfigureAwait(false);
    }

    internal static ShotResult Capture(ScreenshotRequest req)
    {
        using var capturer = new GdiCapturer();
        var monitors = new List<ShotMonitor>();
        bool allBlack = true;
        foreach (var m in capturer.EnumerateMonitors())
        {
            using var bmp = capturer.CaptureMonitor(m);
            allBlack &= ScreenshotEncoder.IsUniformlyBlack(bmp);
            var (jpeg, w, h) = ScreenshotEncoder.EncodeWithinCap(bmp, req.MaxDim, req.Quality, ScreenshotLimits.MaxJpegBytes)
                ?? throw new InvalidDataException($"monitor {m.Id} does not fit the size cap");
            monitors.Add(new ShotMonitor(m.Id, m.X, m.Y, m.Width, m.Height, m.Primary, w, h, jpeg));
        }
        return new ShotResult(allBlack ? ScreenshotState.Black : ScreenshotState.Ok, req.Notice, null, monitors);
    }
}

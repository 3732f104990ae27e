using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RemoteDesk.Agent.Capture;
using RemoteDesk.Agent.Media;
using RemoteDesk.Agent.Service;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// <summary>
/// The tests in this collection share Xvfb's one screen and this process's REMOTEDESK_AGENT_DATA,
/// so they must not run side by side.
/// </summary>
[CollectionDefinition("screen", DisableParallelization = true)]
public class ScreenCollection { }

/// The screen sessions: the service side joined to a media helper over the real pipe (Xvfb's screen),
/// then the flags' rules and the frame forwarding with helper connections over memory streams.
[Collection("screen")]
public class ScreenSessionTests
{
    /// <summary>
    /// Builds a frame whose payload is UTF-8 JSON, on channel 0 unless one is given.
    /// </summary>
    private static Frame F(FrameType type, string json = "{}", uint channel = 0) => new(type, channel, Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Stands in for the tunnel: it keeps every frame it is given and reports each send as
    /// accepted.
    /// </summary>
    private sealed class Tunnel
    {
        public readonly ConcurrentQueue<Frame> Frames = new();
        public Task<bool> Send(Frame f, CancellationToken _) { Frames.Enqueue(f); return Task.FromResult(true); }
        /// <summary>
        /// Reads the headers only (decodeImage: false), so counting frames and checking kinds costs
        /// no image decoding.
        /// </summary>
        public List<ScreenHeader> Screens() =>
            Frames.Where(f => f.Type == FrameType.Screen).Select(f => FrameCodec.DecodeScreen(f.Payload.ToArray(), decodeImage: false)).ToList();
    }

    /// <summary>
    /// Pumps the message loop while it waits so the test's Form can show and paint. After the
    /// timeout it checks the condition once more, so a change that lands on the last tick still
    /// counts.
    /// </summary>
    private static bool WaitFor(Func<bool> cond, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (!cond() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(50); }
        return cond();
    }

    [Fact]
    public void SessionStart_streams_a_keyframe_then_tiles_only_while_the_screen_changes()
    {
        // Kept so the finally block can restore it; the variable belongs to the whole process.
        string? oldData = Environment.GetEnvironmentVariable("REMOTEDESK_AGENT_DATA");
        string data = Path.Combine(Path.GetTempPath(), "rd-screen-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", data);
        Directory.CreateDirectory(data);
        // The helper reads this config from the data folder, so its JPEGs are at most 640 on the
        // long edge.
        File.WriteAllText(Path.Combine(data, "config.json"), "{\"stream\":{\"maxLongEdge\":640}}");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var tunnel = new Tunnel();
            var log = new ConcurrentQueue<string>();
            // With the secure desktop off, the session starts only the media helper.
            var screens = new ScreenSessions(new Config { SecureDesktop = new SecureDesktopSettings { Enabled = false } }, tunnel.Send, log.Enqueue);
            Task<int>? helper = null;
            // The helper runs in-process: HelperLauncher would start this test host's exe.
            screens.StartHelper = (arg, _, _) => { helper = Task.Run(() => MediaHelperProgram.RunAsync([arg], cts.Token)); return null; };
            // As HelperHost joins them: the pipe's media helper goes to the screen sessions.
            var pipe = new HelperPipeServer(log.Enqueue)
            {
                OnAttached = screens.OnHelperAttached,
                OnFrame = (c, f) => screens.OnHelperFrameAsync(c, f, cts.Token),
                OnDetached = screens.OnHelperDetached,
            };
            // Not awaited; cts ends the pipe server in the finally block.
            _ = pipe.RunAsync(cts.Token);

            screens.OnServerFrameAsync(F(FrameType.SessionStart), cts.Token).Wait();
            Assert.True(WaitFor(() => tunnel.Screens().Count > 0, 10_000), "no keyframe: " + string.Join("\n", log));
            // Gives any frame sent after the keyframe time to arrive, so the single-frame assert
            // below means something.
            Thread.Sleep(1500);
            var first = tunnel.Screens();
            var screen = Screen.PrimaryScreen.Bounds;
            // Kind 1 is a keyframe that covers the whole screen from 0,0. Later frames are kind 2
            // tiles.
            Assert.Equal((1, 0, 0, screen.Width, screen.Height), (first[0].FrameKind, first[0].X, first[0].Y, (int)first[0].W, (int)first[0].H));
            using (var ms = new MemoryStream(first[0].Image.ToArray()))
            using (var jpeg = new Bitmap(ms))   // the helper's config caps the long edge; the header keeps the real size
                Assert.Equal(ScreenSession.EncodedSize(screen.Width, screen.Height, 640), (jpeg.Width, jpeg.Height));
            Assert.Single(first);   // a still screen sends nothing after its keyframe

            using (var form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(40, 40), ClientSize = new Size(200, 120), BackColor = Color.White })
            {
                form.Show();
                Assert.True(WaitFor(() => tunnel.Screens().Count > 1, 5000), "no tiles for a new window");
            }
            // After the keyframe, a change on screen sends only tiles.
            Assert.All(tunnel.Screens().Skip(1), h => Assert.Equal(2, h.FrameKind));

            int sent = tunnel.Screens().Count;
            // SetMonitors and SurfaceRekey should bring a fresh keyframe. The two moves should
            // reach the helper, which cannot inject input off Windows and logs that instead.
            foreach (var frame in new[] { F(FrameType.SetMonitors, "{\"monitors\":[0]}"), F(FrameType.SurfaceRekey), F(FrameType.Input, "{\"t\":\"move\",\"x\":5,\"y\":5}"), F(FrameType.Input, "{\"t\":\"move\",\"x\":6,\"y\":6}") })
                screens.OnServerFrameAsync(frame, cts.Token).Wait();
            Assert.True(WaitFor(() => tunnel.Screens().Skip(sent).Any(h => h.FrameKind == 1), 5000), "no keyframe for SurfaceRekey");
            string helperLog = Path.Combine(data, "helper.log");
            bool Unavailable(string l) => l.Contains("input: injection is unavailable off Windows ('move'");
            Assert.True(WaitFor(() => File.ReadAllLines(helperLog).Any(Unavailable), 5000), "input did not reach the helper");

            screens.OnServerFrameAsync(F(FrameType.SessionStop), cts.Token).Wait();
            Assert.True(helper!.Wait(5000), "the media helper did not end");
            Assert.Equal(0, helper.Result);
            // Once SessionStop has ended the helper, no frame may reach the tunnel: the count must
            // stay the same across 300 ms.
            int count = tunnel.Frames.Count;
            Thread.Sleep(300);
            Assert.Equal(count, tunnel.Frames.Count);
            // Two moves were sent but only one line was logged, since the log repeats nothing per
            // kind.
            Assert.Single(File.ReadAllLines(helperLog), Unavailable);   // logged once per kind
        }
        finally
        {
            cts.Cancel();
            Environment.SetEnvironmentVariable("REMOTEDESK_AGENT_DATA", oldData);
            // Only IOException is ignored, so cleanup of a busy folder never fails the test.
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }

    /// A helper connection whose writes land in a memory stream, read back as frame types.
    private static (HelperConnection Conn, Func<List<FrameType>> Received) Helper(string role)
    {
        var ms = new MemoryStream();
        // Each call reads a copy from the start, so it returns every frame written so far and
        // leaves the connection's stream alone.
        return (new HelperConnection(ms, role), () =>
        {
            var copy = new MemoryStream(ms.ToArray());
            var types = new List<FrameType>();
            while (HelperPipe.ReadAsync(copy, CancellationToken.None).Result is { } f) types.Add(f.Type);
            return types;
        });
    }

    private static (ScreenSessions Screens, Tunnel Tunnel, List<(string, HelperToken, uint?)> Started) Service(Config cfg)
    {
        var tunnel = new Tunnel();
        var started = new List<(string, HelperToken, uint?)>();
        var screens = new ScreenSessions(cfg, tunnel.Send, _ => { });
        // StartHelper only records its arguments (role, token, session id) and starts nothing.
        screens.StartHelper = (arg, token, session) => { started.Add((arg, token, session)); return null; };
        return (screens, tunnel, started);
    }

    [Fact]
    public async Task Flags_refuse_the_session_and_pick_the_helpers_and_their_token()
    {
        // With media disabled, the error goes back on the request's channel 7 and no helper
        // starts.
        var (off, offTunnel, offStarted) = Service(new Config { Media = new MediaSettings { Enabled = false } });
        await off.OnServerFrameAsync(F(FrameType.SessionStart, channel: 7), default);
        var error = Assert.Single(offTunnel.Frames);
        Assert.Equal((FrameType.Error, 7u, "{\"error\":\"media disabled\"}"), (error.Type, error.ChannelId, Encoding.UTF8.GetString(error.Payload.ToArray())));
        Assert.Empty(offStarted);

        var (user, _, userStarted) = Service(new Config
        {
            ControlElevated = new ControlElevatedSettings { Enabled = false },
            SecureDesktop = new SecureDesktopSettings { Enabled = false },
        });
        await user.OnServerFrameAsync(F(FrameType.SessionStart), default);
        // Without control elevated, the media helper runs under the user token; with the secure
        // desktop off, no secure helper starts.
        Assert.Equal([("--helper-media", HelperToken.User, (uint?)null)], userStarted);

        var (all, allTunnel, allStarted) = Service(new Config());
        await all.OnServerFrameAsync(F(FrameType.SessionStart), default);
        // With the default config both helpers start, under the service token, and the session
        // sends nothing to the tunnel itself.
        Assert.Equal([("--helper-media", HelperToken.Service, (uint?)null), ("--helper-secure", HelperToken.Service, null)], allStarted);
        Assert.Empty(allTunnel.Frames);
    }

    [Fact]
    public async Task Frames_go_to_the_right_helpers_and_only_the_session_helpers_screens_reach_the_tunnel()
    {
        var (screens, tunnel, started) = Service(new Config());
        var stray = Helper("media");
        // A helper that attaches before any session gets only the final SessionStop.
        screens.OnHelperAttached(stray.Conn);          // no session wants it yet
        await screens.OnServerFrameAsync(F(FrameType.SessionStart), default);
        var media = Helper("media");
        var secure = Helper("secure");
        var extra = Helper("media");
        screens.OnHelperAttached(media.Conn);
        screens.OnHelperAttached(secure.Conn);
        screens.OnHelperAttached(extra.Conn);          // a second media helper is not the session's

        await screens.OnServerFrameAsync(F(FrameType.SetMonitors, "{\"monitors\":[0]}"), default);
        await screens.OnServerFrameAsync(F(FrameType.Input, "{\"t\":\"move\",\"x\":1,\"y\":2}"), default);
        await screens.OnServerFrameAsync(F(FrameType.SurfaceRekey), default);
        // A repeated SessionStart sends SurfaceRekey to both helpers and starts none (started
        // stays at 2).
        await screens.OnServerFrameAsync(F(FrameType.SessionStart), default);   // again: fresh keyframes, no new helpers
        var screen = new Frame(FrameType.Screen, 1, new byte[20]);
        await screens.OnHelperFrameAsync(media.Conn, screen, default);
        await screens.OnHelperFrameAsync(secure.Conn, screen, default);
        await screens.OnHelperFrameAsync(extra.Conn, screen, default);
        // A non-screen frame from a helper is not forwarded: the tunnel ends with only the two
        // session screens.
        await screens.OnHelperFrameAsync(media.Conn, F(FrameType.Chat), default);
        Assert.Equal(2, started.Count);
        Assert.Equal(2, tunnel.Frames.Count(f => f.Type == FrameType.Screen));

        await screens.OnServerFrameAsync(F(FrameType.SessionStop), default);
        // After SessionStop, screens from the former session helper are dropped as well.
        await screens.OnHelperFrameAsync(media.Conn, screen, default);
        Assert.Equal(2, tunnel.Frames.Count);
        Assert.Equal([FrameType.SessionStop], stray.Received());
        Assert.Equal([FrameType.SessionStop], extra.Received());
        // Input goes only to the media helper; the secure helper gets monitors and rekeys but no
        // input.
        Assert.Equal([FrameType.SetMonitors, FrameType.Input, FrameType.SurfaceRekey, FrameType.SurfaceRekey, FrameType.SessionStop], media.Received());
        Assert.Equal([FrameType.SetMonitors, FrameType.SurfaceRekey, FrameType.SurfaceRekey, FrameType.SessionStop], secure.Received());
    }

    [Fact]
    public async Task SwitchSession_restarts_the_media_helper_there_and_its_end_ends_the_session()
    {
        var (screens, tunnel, started) = Service(new Config());
        // With no session running, the id is only stored; the next SessionStart passes 2 to both
        // helpers.
        await screens.OnServerFrameAsync(F(FrameType.SwitchSession, "{\"sessionId\":2}"), default);   // no session: remembered
        Assert.Empty(started);
        await screens.OnServerFrameAsync(F(FrameType.SessionStart), default);
        var old = Helper("media");
        var secure = Helper("secure");
        screens.OnHelperAttached(old.Conn);
        screens.OnHelperAttached(secure.Conn);

        // A switch stops the media helper and starts a new one in session 3. The secure helper is
        // kept and gets nothing.
        await screens.OnServerFrameAsync(F(FrameType.SwitchSession, "{\"sessionId\":3}"), default);
        Assert.Equal([FrameType.SessionStop], old.Received());
        Assert.Equal([("--helper-media", HelperToken.Service, (uint?)2), ("--helper-secure", HelperToken.Service, 2), ("--helper-media", HelperToken.Service, 3)], started);
        var moved = Helper("media");
        screens.OnHelperAttached(moved.Conn);
        // The old helper detaches after its replacement attached, so the session goes on.
        screens.OnHelperDetached(old.Conn);           // the old helper's end changes nothing
        await screens.OnHelperFrameAsync(moved.Conn, new Frame(FrameType.Screen, 1, new byte[20]), default);
        Assert.Single(tunnel.Frames);
        Assert.Empty(secure.Received());

        // When the current media helper detaches, the session ends and the secure helper gets
        // SessionStop.
        screens.OnHelperDetached(moved.Conn);         // the media helper's end is the session's end
        Assert.Equal([FrameType.SessionStop], secure.Received());
        await screens.OnServerFrameAsync(F(FrameType.SessionStart), default);
        // Starting again uses the last session id, 3.
        Assert.Equal(("--helper-media", HelperToken.Service, (uint?)3), started[3]);
    }
}

/// The capture check and the RDP rights bootstrap, as `selftest` and `--rdp-rights-bootstrap` run them.
public class CaptureCheckTests
{
    [Fact]
    public void Selftest_passes_on_this_screen()
    {
        var lines = new List<string>();
        Assert.True(SelfTest.Run(lines.Add) == 0, string.Join("\n", lines));
        Assert.Contains("SELFTEST: PASS", lines);
    }

    [Fact]
    public void Rdp_rights_bootstrap_fails_off_Windows_and_says_why()
    {
        var lines = new List<string>();
        // Any nonzero code counts as failure; the log line must give the reason.
        Assert.NotEqual(0, Capture.RdpDesktopAccess.RunBootstrap(lines.Add));
        Assert.Contains(lines, l => l.Contains("unavailable off Windows"));
    }
}

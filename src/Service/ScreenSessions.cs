using System.Diagnostics;
using System.Text.Json;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// The service's side of a screen session. SessionStart starts the media helper (refused with an Error
/// frame while the media flag is off; the controlElevated flag picks its token) and, while secureDesktop
/// is on, the secure helper beside it. Their SCREEN frames go to the tunnel; SetMonitors, SurfaceRekey and
/// SessionStop go to both helpers, Input to the media helper; SwitchSession restarts the media helper in
/// that Windows session. A helper that attaches while no session wants it is told to stop.
/// </summary>
internal sealed class ScreenSessions
{
    private readonly Config _cfg;
    private readonly Func<Frame, CancellationToken, Task<bool>> _send;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private bool _active;
    private uint? _sessionId;                     // the Windows session of the media helper; null = the console's
    private Process? _media, _secure;
    private HelperConnection? _mediaConn, _secureConn;

    public ScreenSessions(Config cfg, Func<Frame, CancellationToken, Task<bool>> sendToServer, Action<string> log)
    {
        _cfg = cfg;
        _send = sendToServer;
        _log = log;
        StartHelper = (argument, token, sessionId) => HelperLauncher.Start(argument, token, sessionId, log);
    }

    /// <summary>Starts a helper process (HelperLauncher.Start; tests run the helper in-process instead).</summary>
    internal Func<string, HelperToken, uint?, Process?> StartHelper { get; set; }

    /// <summary>SessionStart, SessionStop, SetMonitors, Input, SurfaceRekey and SwitchSession from the tunnel.</summary>
    public async Task OnServerFrameAsync(Frame frame, CancellationToken ct)
    {
        var targets = new List<HelperConnection>();
        var forward = frame;
        bool refused = false;
        lock (_gate)
        {
            switch (frame.Type)
            {
                case FrameType.SessionStart when !_cfg.MediaEnabled:
                    _log("screen: SessionStart refused: media disabled");
                    refused = true;
                    break;
                case FrameType.SessionStart when _active:
                    // A session is already streaming: the new viewer gets fresh keyframes.
                    forward = new Frame(FrameType.SurfaceRekey, frame.ChannelId, ReadOnlyMemory<byte>.Empty);
                    AddAttached(targets, _mediaConn, _secureConn);
                    break;
                case FrameType.SessionStart:
                    _active = true;
                    StartMedia();
                    if (_cfg.SecureDesktopEnabled) _secure = StartHelper("--helper-secure", HelperToken.Service, _sessionId);
                    break;
                case FrameType.SessionStop:
                    _active = false;
                    Stop(ref _media, ref _mediaConn, targets);
                    Stop(ref _secure, ref _secureConn, targets);
                    break;
                case FrameType.SetMonitors:
                case FrameType.SurfaceRekey:
                    AddAttached(targets, _mediaConn, _secureConn);
                    break;
                case FrameType.Input:
                    AddAttached(targets, _mediaConn);
                    break;
                case FrameType.SwitchSession:
                    using (var doc = JsonDocument.Parse(frame.Payload)) _sessionId = doc.RootElement.GetProperty("sessionId").GetUInt32();
                    _log($"screen: media helper moves to session {_sessionId}");
                    if (!_active) break;
                    Stop(ref _media, ref _mediaConn, targets);
                    forward = new Frame(FrameType.SessionStop, frame.ChannelId, ReadOnlyMemory<byte>.Empty);
                    StartMedia();
                    break;
            }
        }
        if (refused)
            await _send(new Frame(FrameType.Error, frame.ChannelId, JsonSerializer.SerializeToUtf8Bytes(new { error = "media disabled" })), ct).ConfigureAwait(false);
        foreach (var conn in targets)
            if (!await conn.SendAsync(forward, ct).ConfigureAwait(false)) _log($"screen: {forward.Type} not delivered to the {conn.Role} helper");
    }

    /// <summary>A media or secure helper said hello on the pipe.</summary>
    public void OnHelperAttached(HelperConnection conn)
    {
        lock (_gate)
        {
            bool wanted = _active && (conn.Role == "media" ? _mediaConn == null : _secureConn == null && _cfg.SecureDesktopEnabled);
            if (wanted)
            {
                if (conn.Role == "media") _mediaConn = conn;
                else _secureConn = conn;
                return;
            }
        }
        _log($"screen: a {conn.Role} helper no session wants attached; stopping it");
        _ = conn.SendAsync(new Frame(FrameType.SessionStop, 0, ReadOnlyMemory<byte>.Empty), CancellationToken.None);
    }

    /// <summary>A frame from a media or secure helper: its SCREEN frames go to the tunnel.</summary>
    public Task OnHelperFrameAsync(HelperConnection conn, Frame frame, CancellationToken ct)
    {
        lock (_gate)
        {
            if (frame.Type != FrameType.Screen || (conn != _mediaConn && conn != _secureConn)) return Task.CompletedTask;
        }
        return _send(frame, ct);
    }

    /// <summary>The media helper's end is the session's end; the secure helper is stopped with it.</summary>
    public void OnHelperDetached(HelperConnection conn)
    {
        var targets = new List<HelperConnection>();
        lock (_gate)
        {
            if (conn == _secureConn) _secureConn = null;
            if (conn != _mediaConn) return;
            _log("screen: the media helper ended; the screen session is over");
            _mediaConn = null;
            _media = null;
            _active = false;
            Stop(ref _secure, ref _secureConn, targets);
        }
        foreach (var c in targets) _ = c.SendAsync(new Frame(FrameType.SessionStop, 0, ReadOnlyMemory<byte>.Empty), CancellationToken.None);
    }

    private void StartMedia() =>
        _media = StartHelper("--helper-media", _cfg.ControlElevatedEnabled ? HelperToken.Service : HelperToken.User, _sessionId);

    /// <summary>An attached helper is told SessionStop (it is added to targets); one that has not attached yet is killed.</summary>
    private static void Stop(ref Process? process, ref HelperConnection? conn, List<HelperConnection> targets)
    {
        if (conn != null) targets.Add(conn);
        else HelperLauncher.Kill(process);
        process = null;
        conn = null;
    }

    private static void AddAttached(List<HelperConnection> targets, params HelperConnection?[] conns) =>
        targets.AddRange(conns.Where(c => c != null)!);
}

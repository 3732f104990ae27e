using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// Receive-and-dispatch WebSocket client to the viewer tunnel server, with the
/// enrollment HELLO handshake, device-secret auth, WSS (TLS+WS) transport, and
/// exponential reconnect backoff.
///
/// Connect flow: WSS → HELLO{deviceId, hostname, os, agentVersion, instanceId,
/// capabilities, and either deviceSecret (normal) or enrollToken (first time)}. The server
/// answers with an AUTH_RESULT frame: `{ok:true}` for a known device or — when an enrollment
/// token was accepted — `{ok:true, deviceSecret}` for the newly enrolled one, which is
/// PERSISTED to config here, after which the enrollment token is ERASED (it is
/// single-use). A rejection `{ok:false, reason}` is logged; the connection is left to the
/// reconnect loop, whose backoff bounds the retry rate.
///
/// TLS: connecting via wss:// makes System.Net.WebSockets negotiate TLS natively. The
/// trust decision lives in <see cref="TlsTrustPolicy"/>: with no pinned thumbprint the OS
/// default validation of a CA-signed cert applies; a self-signed cert is rejected unless
/// a pinned thumbprint is set (ServerCertThumbprint) OR AllowSelfSigned is explicitly
/// opted-in, which tolerates only an untrusted chain; see
/// <see cref="TlsTrustPolicy.Validate"/>.
/// </summary>
public sealed class TunnelClient
{
    // -------------------------------------------------------------------------
    // Build fingerprint: the AGENT_VERSION string (the release version) and the
    // SHA-256 of this process's own exe, both sent in HELLO so the server can show
    // exactly what is deployed on each device. Computed once per process start.
    // If the startup hash could not be read, `RepublishExeHashOnce` can supply a
    // later re-read and reconnect exactly once so the next HELLO carries it.
    // -------------------------------------------------------------------------
    public static readonly string AgentVersion = ReadAgentVersion();
    /// <summary>
    /// This is empty when the exe could not be read. RepublishExeHashOnce treats empty as a failed
    /// startup hash.
    /// </summary>
    public static readonly string AgentExeHash = ComputeExeHash();
    // Per-process-start instance id, sent in HELLO so the server can tell
    // a different process instance from a reconnect of the same one.
    public static readonly string InstanceId = Guid.NewGuid().ToString("N");

    // -------------------------------------------------------------------------
    // Capability tokens.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Capability token announcing that this agent understands the
    /// session-generation-aware controls. Reported ONLY when
    /// <see cref="Config.SecureLiveSessionEnabled"/> is true.
    /// </summary>
    public const string SurfaceGenerationCapability = "surface-generation-v1";

    /// <summary>
    /// Capability token announcing that this agent can accept a server-issued pushed-agent
    /// update bundle. Advertised unconditionally in the default capability list; the
    /// server still decides whether a device is updated.
    /// </summary>
    public const string PushUpdateCapability = "push-update-v1";

    /// <summary>
    /// Capability token announcing job-control support.
    /// </summary>
    public const string JobControlCapability = "job-control-v1";

    /// <summary>
    /// Capability token announcing detached-job containment support.
    /// </summary>
    public const string JobContainCapability = "job-contain-v1";

    /// <summary>
    /// Capability token announcing chat relay support; its absence means the server must
    /// not relay chat to this device.
    /// </summary>
    public const string ChatCapability = "chat-v1";

    /// <summary>
    /// Capability token announcing screenshot support. ADVERTISED only while
    /// <see cref="Config.ScreenshotEnabled"/> is on.
    /// </summary>
    public const string ScreenshotCapability = "screenshot-v1";

    /// <summary>
    /// Capability token announcing the screenshot notice support. Advertised
    /// alongside <see cref="ScreenshotCapability"/>.
    /// </summary>
    public const string ScreenshotNoticeCapability = "screenshot-notice-v1";

    /// <summary>
    /// Volatile late-bound in-memory override for <see cref="AgentExeHash"/>
    /// (<see cref="RepublishExeHashOnce"/>) — NEVER persisted (a stale
    /// disk-cached hash must not masquerade as the running build's identity).
    /// </summary>
    private static volatile string? _exeHashOverride;

    /// <summary>
    /// The live client instance (set by <see cref="RunAsync"/>) used by
    /// <see cref="RepublishExeHashOnce"/> to abort the connection for a single
    /// reconnect carrying the later-read hash.
    /// </summary>
    private static volatile TunnelClient? _live;

    /// <summary>
    /// Exactly-once guard for the late-bound re-publish: at most one reconnect per
    /// process lifetime.
    /// </summary>
    private static int _exeHashRepublished;

    private static string ReadAgentVersion()
    {
        // Assembly's InformationalVersion, restricted to ASCII letters, digits and
        // '.', '-', '+', capped to 64 chars.
        var info = typeof(TunnelClient).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault();
        // Disallowed characters are removed, not replaced: "1.2.3+ab cd" becomes "1.2.3+abcd". If
        // nothing survives, the result is "0.0.0-unknown".
        var v = new string((info?.InformationalVersion ?? "")
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+').ToArray());
        if (v.Length > 64) v = v.Substring(0, 64);
        return v.Length > 0 ? v : "0.0.0-unknown";
    }

    private static string ComputeExeHash()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
            using var s = File.OpenRead(path);
            // This gives 64 lowercase hex characters.
            return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
        }
        catch
        {
            return ""; // unreadable exe → empty hash
        }
    }

    private readonly string _url;
    private readonly Config _cfg;
    private readonly string _deviceId;

    // All socket writes funnel through one lock, so concurrent senders
    // (session frames and the pinger) can never interleave frames.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Func<Frame, Task> _dispatch;
    private readonly Action<string> _log;
    private volatile ClientWebSocket? _ws;

    /// <summary>
    /// Fired after each successful connect, once the HELLO has been sent, so the
    /// embedding host can react (e.g. evaluate a pending update). Invoked on every
    /// (re)connection; exceptions are swallowed-with-log so host plumbing can never
    /// tear down the control connection.
    /// </summary>
    public Action? OnConnected { get; set; }

    /// <summary>
    /// Fired when the server accepts this agent's credentials: on an AUTH_RESULT with
    /// ok=true, and on every PONG received. Exceptions are swallowed-with-log.
    /// </summary>
    public Action? OnAuthenticated { get; set; }

    /// <summary>
    /// Connection-status hook. Fires <c>true</c> when a control connection is
    /// established and the HELLO has been sent, and <c>false</c> when that connection
    /// ends. A failed connect never fires either value. Invoked from the connect loop
    /// (keep it thread-safe and trivially cheap).
    /// </summary>
    public Action<bool>? OnConnectionChanged { get; set; }

    /// <summary>
    /// Optional capability discovery hook. When set, it supplies the HELLO's
    /// capability list in place of the default one; the parameter is the loaded Config.
    /// </summary>
    public Func<Config, IReadOnlyList<string>>? CapabilitiesProvider { get; set; }

    /// <summary>
    /// Gate for the HELLO <c>agentExeHash</c> field: the hash of this process's exe
    /// (<see cref="AgentExeHash"/>, or its late re-read) is attached ONLY when this is
    /// true. Default TRUE.
    /// </summary>
    public bool ReportExeHash { get; set; } = true;

    public TunnelClient(string url, Config cfg, string deviceId, Func<Frame, Task> dispatch,
                        Action<string> log)
    {
        _url = url;
        _cfg = cfg;
        _deviceId = deviceId;
        _dispatch = dispatch;
        _log = log;
    }

    /// <summary>Send a frame up the socket; the write is serialised by the send lock.</summary>
    public async Task SendFrameAsync(Frame frame, CancellationToken ct)
    {
        await TrySendFrameAsync(frame, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send one frame and report whether it was handed to the socket. Returns false
    /// without sending when no connection is open.
    /// </summary>
    public async Task<bool> TrySendFrameAsync(Frame frame, CancellationToken ct)
    {
        // _ws is read once into a local because RunAsync clears it on another thread. State is
        // checked on that same snapshot.
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return false;

        // Encoding happens before the lock is taken, which keeps the lock held only for the write.
        var bytes = FrameCodec.Encode(frame);
        // Cancellation while waiting throws instead of returning false. A send that fails on an
        // apparently open socket also throws.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.SendAsync(bytes, WebSocketMessageType.Binary, endOfMessage: true, ct)
                    .ConfigureAwait(false);
            return true;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Connect, dispatch frames, and reconnect with exponential backoff
    /// (1 s initial, doubling, capped at 30 s) whenever the connection drops.
    /// Runs until <paramref name="ct"/> is cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        var maxBackoff = TimeSpan.FromSeconds(30);
        // RepublishExeHashOnce reaches the client through this static. A second RunAsync call
        // would replace the target.
        _live = this; // RepublishExeHashOnce target; single live client per process
        _log("tunnel target: " + _url);

        while (!ct.IsCancellationRequested)
        {
            // A new socket is created per attempt because a ClientWebSocket cannot be connected
            // again once used.
            var ws = new ClientWebSocket();
            ConfigureTls(ws);
            // Every OnConnectionChanged(false) is preceded by an OnConnectionChanged(true)
            // for the same connection.
            var announcedUp = false;
            try
            {
                _log("connecting...");
                await ws.ConnectAsync(new Uri(_url), ct).ConfigureAwait(false);
                // _ws is published only after ConnectAsync succeeds, so senders never see a socket
                // that is still connecting, and under the send lock, so their frames wait for HELLO.
                await _sendLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    _ws = ws;
                    _log("connected — sending HELLO");
                    // If HELLO throws, control goes to the generic catch with announcedUp still
                    // false, so no false status is reported.
                    await SendHelloAsync(ws, ct).ConfigureAwait(false);
                }
                finally
                {
                    _sendLock.Release();
                }

                try { OnConnected?.Invoke(); }
                catch (Exception ex) { _log("OnConnected callback failed: " + ex.Message); }

                // A failed connect or HELLO never invokes OnConnectionChanged.
                announcedUp = true;
                try { OnConnectionChanged?.Invoke(true); }
                catch (Exception ex) { _log("OnConnectionChanged(true) callback failed: " + ex.Message); }

                // A connection that got this far counts as established.
                backoff = TimeSpan.FromSeconds(1);

                await RunSessionAsync(ws, ct).ConfigureAwait(false);
                _log("tunnel session ended");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of our own token stops the loop. Other cancellations fall
                // through to the generic catch and retry.
                break;
            }
            catch (Exception ex)
            {
                _log("tunnel error: " + ex.GetBaseException().Message);
            }
            finally
            {
                // _ws is cleared before Dispose so senders stop picking up the socket being torn
                // down.
                _ws = null;
                ws.Dispose();
                if (announcedUp)
                {
                    try { OnConnectionChanged?.Invoke(false); }
                    catch (Exception ex) { _log("OnConnectionChanged(false) callback failed: " + ex.Message); }
                }
            }

            if (ct.IsCancellationRequested) break;
            _log($"reconnecting in {backoff.TotalSeconds:0}s");
            try
            {
                await Task.Delay(backoff, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // The delays run 1, 2, 4, 8, 16, 30, 30 s and so on, until a connection is established
            // again.
            backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, maxBackoff.Ticks));
        }
    }

    /// <summary>
    /// Configure TLS-specific options for a wss:// target before ConnectAsync is called.
    /// Delegates the trust decision — pinned-thumbprint exact match, or CA validation
    /// with a BOUNDED opt-in self-signed tolerance — to
    /// <see cref="TlsTrustPolicy.Validate"/>, which also logs the outcome.
    /// </summary>
    private void ConfigureTls(ClientWebSocket ws)
    {
        if (!_url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            return; // plain ws:// — no TLS config needed

        // The callback runs on each TLS handshake, i.e. once per connect attempt, so the policy
        // logs once per attempt.
        ws.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
            TlsTrustPolicy.Validate(_cfg, cert, errors, _log);
    }

    /// <summary>
    /// Two concurrent loops: inbound reader that dispatches frames, and outbound 15 s
    /// pinger. The session ends when either finishes, then everything is cancelled together.
    /// </summary>
    private async Task RunSessionAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // The linked source lets either loop's end cancel the other without cancelling the
        // caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var pingTask = PingLoopAsync(ws, linked.Token);
        var recvTask = ReceiveLoopAsync(ws, linked.Token);

        var finished = await Task.WhenAny(pingTask, recvTask).ConfigureAwait(false);
        // Both tasks are awaited after cancelling so neither outlives the socket that RunAsync
        // disposes. The loser's cancellation exception is discarded here.
        linked.Cancel();
        try
        {
            await Task.WhenAll(pingTask, recvTask).ConfigureAwait(false);
        }
        catch
        {
            // surface the first failure below
        }

        // Only the first finisher's fault surfaces. A clean return, such as a server close, ends
        // the session normally and RunAsync reconnects.
        if (finished.IsFaulted)
            throw finished.Exception!.GetBaseException();
    }

    /// <summary>
    /// The HELLO payload: `{deviceId, hostname, os, agentVersion, instanceId,
    /// [agentExeHash], capabilities[...], [lastUpdateResult], deviceSecret}` when a secret
    /// is stored (normal reconnect), or the same with `enrollToken` when only an
    /// enrollment token is configured (first connect).
    /// </summary>
    private async Task SendHelloAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var hello = new Dictionary<string, object?>
        {
            ["deviceId"] = _deviceId,
            ["hostname"] = Environment.MachineName,
            ["os"] = RuntimeInformation.OSDescription,
            // Build fingerprint: the release version string; the exe hash is added
            // below behind the ReportExeHash gate.
            ["agentVersion"] = AgentVersion,
            ["instanceId"] = InstanceId,
        };
        // When set, the late re-read overrides the startup hash.
        if (ReportExeHash)
            // _exeHashOverride carries a late re-read (RepublishExeHashOnce);
            // empty on the common path.
            hello["agentExeHash"] = string.IsNullOrEmpty(_exeHashOverride) ? AgentExeHash : _exeHashOverride;
        var capabilities = new List<string>();
        var capabilityProvider = CapabilitiesProvider;
        // A provider's list replaces the defaults entirely, so the config-gated tokens appear only
        // if the provider adds them.
        if (capabilityProvider is not null)
        {
            capabilities.AddRange(capabilityProvider(_cfg));
        }
        else
        {
            capabilities.AddRange(
            [
                PushUpdateCapability,
                JobControlCapability,
                JobContainCapability,
                ChatCapability,
            ]);
            if (_cfg.SecureLiveSessionEnabled)
                capabilities.Add(SurfaceGenerationCapability);
            if (_cfg.ScreenshotEnabled)
            {
                capabilities.Add(ScreenshotCapability);
                capabilities.Add(ScreenshotNoticeCapability);
            }
        }
        hello["capabilities"] = capabilities.ToArray();

        // Last-update-outcome channel: piggy-back the last update apply outcome
        // when one is pending. Absent when none is pending.
        var lastUpdate = UpdateManager.TakeHelloReport(_log);
        if (lastUpdate is not null)
            hello["lastUpdateResult"] = lastUpdate;
        // A stored secret takes precedence, and the token is then not sent. Whitespace-only values
        // count as absent. With neither present, HELLO is still sent and the server's answer
        // decides.
        if (!string.IsNullOrWhiteSpace(_cfg.DeviceSecret))
        {
            hello["deviceSecret"] = _cfg.DeviceSecret;
            _log("HELLO: authenticating with the stored device credential");
        }
        else if (!string.IsNullOrWhiteSpace(_cfg.EnrollToken))
        {
            hello["enrollToken"] = _cfg.EnrollToken;
            _log("HELLO: presenting the enrollment token");
        }
        else
        {
            _log("HELLO: no device credential or enrollment token configured");
        }

        var payload = JsonSerializer.SerializeToUtf8Bytes(hello);
        var frame = FrameCodec.Encode(new Frame(FrameType.Hello, 0, payload));
        await ws.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, ct)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Re-publish the exe hash ONCE when this process's startup self-hash failed yet a
    /// later re-read succeeded, so the HELLO reports the build actually running.
    /// Exactly-once per process (guarded by <see cref="_exeHashRepublished"/>), and a
    /// no-op when the startup hash succeeded or no client is running yet. When a
    /// connection is open it is aborted, so the normal RunAsync reconnect re-HELLOs
    /// with the re-read hash; otherwise the pending connect's HELLO picks it up.
    /// </summary>
    internal static bool RepublishExeHashOnce(string hash, Action<string> log)
    {
        // The cheap checks run before the once-guard, so calls that return early do not consume
        // the single republish.
        if (string.IsNullOrEmpty(hash)) return false;        // re-read also failed
        if (!string.IsNullOrEmpty(AgentExeHash)) return false; // startup hash was fine
        var live = _live;
        if (live is null) return false;                       // no client running yet
        if (Interlocked.Exchange(ref _exeHashRepublished, 1) != 0) return false;

        // The override is set before aborting so the reconnect's HELLO reads it. The field is
        // volatile, so the connect loop's thread sees the new value.
        _exeHashOverride = hash;
        var ws = live._ws;
        if (ws is null || ws.State != WebSocketState.Open)
        {
            // Not connected yet: the pending connect's HELLO picks the override up.
            log("tunnel: exe hash re-read after an unreadable startup hash; the "
                + "pending reconnect's HELLO will carry it");
            return true;
        }
        // Abort makes the pending receive or send throw, which ends the session. RunAsync then
        // reconnects after its backoff, which was reset to 1 s by the established connection.
        try { ws.Abort(); }
        catch { }
        log("tunnel: reconnecting ONCE so the next HELLO carries the re-read agentExeHash");
        return true;
    }

    /// <summary>
    /// Parse an AUTH_RESULT payload (server→agent) and act on it: on acceptance,
    /// persist a server-issued device secret to config and, when one was issued,
    /// DISCARD the enrollment token (single-use).
    /// Rejections are logged and left to the reconnect loop, whose backoff bounds
    /// the retry rate.
    /// </summary>
    private void HandleAuthResult(Frame frame)
    {
        try
        {
            using var doc = JsonDocument.Parse(frame.Payload);
            var root = doc.RootElement;
            // A missing "ok", or any value other than JSON true (for example the string "true" or
            // 1), counts as a rejection.
            if (!(root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            {
                var reason = root.TryGetProperty("reason", out var r)
                    && r.ValueKind == JsonValueKind.String ? r.GetString() : "(no reason)";
                _log("AUTH: server REJECTED this agent: " + reason);
                return;
            }

            // A string deviceSecret arrives only on enrollment. A non-string value falls to the
            // plain "accepted" branch.
            if (root.TryGetProperty("deviceSecret", out var secret)
                && secret.ValueKind == JsonValueKind.String)
            {
                // Enrollment accepted: persist the credential, discard the token.
                _cfg.DeviceSecret = secret.GetString();
                // Both fields change before a single Save, so after a restart the agent presents
                // the secret and not the spent token.
                _cfg.EnrollToken = null;
                _cfg.Save(_log);
                _log("AUTH: enrolled — device credential stored in config; enrollment token cleared");
            }
            else
            {
                _log("AUTH: device credential accepted");
            }

            // This runs only on acceptance. A parse error skips it.
            try { OnAuthenticated?.Invoke(); }
            catch (Exception ex) { _log("OnAuthenticated (auth-result) callback failed: " + ex.Message); }
        }
        catch (Exception ex)
        {
            _log("AUTH_RESULT: cannot parse payload: " + ex.Message);
        }
    }

    private async Task PingLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // The first ping goes out after 15 s, not immediately on connect.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        // The ping frame is encoded once and reused on every tick.
        var ping = FrameCodec.Encode(new Frame(FrameType.Ping, 0, ReadOnlyMemory<byte>.Empty));

        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            // Application-level ping (server answers with PONG); not the
            // WebSocket protocol ping.
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await ws.SendAsync(ping, WebSocketMessageType.Binary, endOfMessage: true, ct)
                        .ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
            _log("-> PING");
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Messages larger than 64 KiB are assembled across several reads into message.
        var buffer = new byte[64 * 1024];

        using var message = new MemoryStream();

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // The stream is reused: it is truncated for each new message instead of being
            // reallocated.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);

                // On a server close, the handshake is answered and the loop returns normally, so
                // the session ends without a fault.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _log($"server closed connection ({result.CloseStatus}: " +
                         $"{result.CloseStatusDescription})");
                    try
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct)
                                .ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                    return;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            Frame frame;
            try
            {
                // ToArray copies the data, so the frame's payload does not alias the reused
                // stream's buffer.
                frame = FrameCodec.Decode(message.ToArray());
            }
            catch (Exception ex)
            {
                _log("bad frame from server: " + ex.Message);
                // An undecodable frame is skipped, and the connection stays up.
                continue;
            }

            switch (frame.Type)
            {
                case FrameType.Pong:
                    // Every pong counts as a server confirmation of this connection's
                    // credentials.
                    _log("<- PONG");
                    try { OnAuthenticated?.Invoke(); }
                    catch (Exception ex) { _log("OnAuthenticated (pong) callback failed: " + ex.Message); }
                    break;

                case FrameType.AuthResult:
                    HandleAuthResult(frame);
                    break;

                case FrameType.Error:
                    _log("<- ERROR: " + Encoding.UTF8.GetString(frame.Payload.Span));
                    break;

                case FrameType.SessionStart:
                case FrameType.SessionStop:
                case FrameType.SetMonitors:
                case FrameType.SurfaceRekey:
                case FrameType.Input:
                case FrameType.SwitchSession:
                case FrameType.File:
                case FrameType.Shell:
                case FrameType.Tool:
                case FrameType.Inventory:
                case FrameType.Chat:
                    // Dispatch is awaited inline, so a slow handler delays reading later frames,
                    // including PONG. A handler exception faults this loop and ends the session,
                    // which leads to a reconnect.
                    await _dispatch(frame).ConfigureAwait(false);
                    break;

                default:
                    // Unknown types are logged only, so newer server frames do not drop the
                    // connection.
                    _log($"<- unexpected frame type {frame.Type} (ignored)");
                    break;
            }
        }
    }
}

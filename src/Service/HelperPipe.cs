using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// The pipe between the service and its helpers. A message is a 4-byte little-endian length and then
/// the frame, encoded as on the tunnel. A helper's first frame is Hello {"role":"user"|"media"|"secure"}.
/// </summary>
internal static class HelperPipe
{
    public const string Name = "RemoteDeskAgent.helper";
    /// <summary>The largest message either side accepts (a screenshot reply is at most 8 MiB).</summary>
    public const int MaxMessage = 16 * 1024 * 1024;

    public static async Task WriteAsync(Stream stream, Frame frame, CancellationToken ct)
    {
        var encoded = FrameCodec.Encode(frame);
        var message = new byte[4 + encoded.Count];
        BinaryPrimitives.WriteInt32LittleEndian(message, encoded.Count);
        Buffer.BlockCopy(encoded.Array!, encoded.Offset, message, 4, encoded.Count);
        await stream.WriteAsync(message, 0, message.Length, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The next frame, or null when the other end closed the pipe.</summary>
    public static async Task<Frame?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var head = new byte[4];
        if (!await ReadExactlyAsync(stream, head, ct).ConfigureAwait(false)) return null;
        int length = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (length < 5 || length > MaxMessage) throw new InvalidDataException($"bad pipe message length {length}");
        var body = new byte[length];
        if (!await ReadExactlyAsync(stream, body, ct).ConfigureAwait(false)) return null;
        return FrameCodec.Decode(body);
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int got = 0;
        while (got < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer, got, buffer.Length - got, ct).ConfigureAwait(false);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    public static Frame Hello(string role) =>
        new(FrameType.Hello, 0, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["role"] = role }));

    /// <summary>The helper's pipe to the service, or null when it cannot be had (logged).</summary>
    public static async Task<HelperConnection?> TryConnectAsync(string role, Action<string> log, CancellationToken ct)
    {
        try
        {
            var conn = await ConnectAsync(role, 10_000, ct).ConfigureAwait(false);
            log($"{role}: connected to the service");
            return conn;
        }
        catch (Exception ex)
        {
            log($"{role}: no pipe to the service: {ex.Message}");
            return null;
        }
    }

    /// <summary>A helper's end: connects, says hello with its role, then sends and receives frames.</summary>
    public static async Task<HelperConnection> ConnectAsync(string role, int timeoutMs, CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await Task.Run(() => pipe.Connect(timeoutMs), ct).ConfigureAwait(false);
            var conn = new HelperConnection(pipe, role);
            await conn.SendAsync(Hello(role), ct).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }
}

/// <summary>One end of a helper pipe. Writes are serialised; reads belong to one reader loop.</summary>
internal sealed class HelperConnection : IDisposable
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public HelperConnection(Stream stream, string role)
    {
        _stream = stream;
        Role = role;
    }

    public string Role { get; }

    /// <summary>False when the pipe is gone; the frame is then dropped.</summary>
    public async Task<bool> SendAsync(Frame frame, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await HelperPipe.WriteAsync(_stream, frame, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public Task<Frame?> ReceiveAsync(CancellationToken ct) => HelperPipe.ReadAsync(_stream, ct);

    public void Dispose() => _stream.Dispose();
}

/// <summary>
/// The service's end: serves any number of helper connections. Each one is announced with its role
/// once its Hello arrives, its frames are handed on, and its end is reported.
/// </summary>
internal sealed class HelperPipeServer
{
    private readonly Action<string> _log;

    public HelperPipeServer(Action<string> log) => _log = log;

    public Action<HelperConnection>? OnAttached { get; set; }
    public Func<HelperConnection, Frame, Task>? OnFrame { get; set; }
    public Action<HelperConnection>? OnDetached { get; set; }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A null access list (off Windows) is the default one.
            var pipe = new NamedPipeServerStream(HelperPipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, OperatingSystem.IsWindows() ? HelperAccess() : null);
            try
            {
                // Mono's wait does not watch the token; disposing the pipe ends it.
                using (ct.Register(pipe.Dispose))
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                pipe.Dispose();
                return;
            }
            catch (Exception ex)
            {
                pipe.Dispose();
                _log("pipe: accept failed: " + ex.Message);
                await Task.Delay(1000, ct).ConfigureAwait(false);
                continue;
            }
            _ = ServeAsync(pipe, ct);
        }
    }

    /// <summary>
    /// SYSTEM full control and Authenticated Users read/write: the user helper runs with the user's
    /// token, which Windows' default access list lets only read the pipe.
    /// </summary>
    private static PipeSecurity HelperAccess()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    private async Task ServeAsync(Stream pipe, CancellationToken ct)
    {
        HelperConnection? conn = null;
        try
        {
            var hello = await HelperPipe.ReadAsync(pipe, ct).ConfigureAwait(false);
            if (hello is not { Type: FrameType.Hello } h)
            {
                _log("pipe: a client closed or spoke before its hello; dropped");
                return;
            }
            using var doc = JsonDocument.Parse(h.Payload);
            string role = doc.RootElement.TryGetProperty("role", out var r) ? r.GetString() ?? "" : "";
            conn = new HelperConnection(pipe, role);
            _log($"pipe: {role} helper attached");
            OnAttached?.Invoke(conn);
            while (await conn.ReceiveAsync(ct).ConfigureAwait(false) is { } frame)
            {
                if (OnFrame != null) await OnFrame(conn, frame).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log("pipe: connection ended: " + ex.Message);
        }
        finally
        {
            pipe.Dispose();
            if (conn != null)
            {
                _log($"pipe: {conn.Role} helper detached");
                try { OnDetached?.Invoke(conn); }
                catch (Exception ex) { _log("pipe: detach handler failed: " + ex.Message); }
            }
        }
    }
}

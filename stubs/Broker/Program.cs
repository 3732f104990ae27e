// A plain stand-in for the broker, the server the agent's tunnel connects to: a server that
// commands other machines is not rebuilt. It speaks the agent's wire format (src/FrameCodec.cs,
// linked in) and is for local runs and tests only.
//   dotnet run --project stubs/Broker -- [--token TOKEN] [--out DIR] [--agent-exe FILE] [--port N]
//
// /ws/agent          one agent at a time (a newer authenticated connection replaces the older);
//                    HELLO → AUTH_RESULT, PING → PONG; every frame is printed and kept in --out.
// POST /send/{type}  ?channel=N; the body is the payload. File: ?op=&transfer=[&meta=<json>].
// GET /download/agent-exe  the --agent-exe file (the update tool's download).
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemoteDesk.Agent;

string? token = null, agentExe = null;
string outDir = "broker-out";
int port = 8020;
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--token": token = Next(); break;
        case "--out": outDir = Next(); break;
        case "--agent-exe": agentExe = Path.GetFullPath(Next()); break;
        case "--port": port = int.Parse(Next()); break;
        default: Console.Error.WriteLine($"unknown option {args[i]}; usage: [--token T] [--out DIR] [--agent-exe FILE] [--port N]"); return 2;
    }
}
outDir = Path.GetFullPath(outDir);
Directory.CreateDirectory(outDir);

// Issued device secrets, kept in secrets.txt so a restarted broker still knows them.
var secretsPath = Path.Combine(outDir, "secrets.txt");
var secrets = new HashSet<string>(File.Exists(secretsPath)
    ? File.ReadAllLines(secretsPath).Select(l => l.Trim()).Where(l => l.Length > 0) : [], StringComparer.Ordinal);

var outLock = new object();
var sendLock = new SemaphoreSlim(1, 1);      // a WebSocket allows one send at a time
WebSocket? current = null;                   // the authenticated agent, if any
int screenSeq = 0;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
var app = builder.Build();
app.UseWebSockets();

app.Map("/ws/agent", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    Print($"-- agent connected from {ctx.Connection.RemoteIpAddress}:{ctx.Connection.RemotePort}");
    try { await ReceiveLoopAsync(ws, ctx.RequestAborted); }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    Interlocked.CompareExchange(ref current, null, ws);
    Print("-- agent disconnected");
});

app.MapPost("/send/{type}", async (string type, HttpRequest req) =>
{
    if (!Enum.TryParse<FrameType>(type, ignoreCase: true, out var ft) || !Enum.IsDefined(ft))
        return Results.Text($"unknown frame type {type}\n", statusCode: 400);
    using var body = new MemoryStream();
    await req.Body.CopyToAsync(body);
    var q = req.Query;
    // An absent number is null; one that does not parse is a 400.
    uint? Num(string key) => uint.TryParse(q[key], out var v) ? v : null;
    if (new[] { "channel", "op", "transfer" }.Any(k => q.ContainsKey(k) && Num(k) is null) || Num("op") > byte.MaxValue)
        return Results.Text("channel, op and transfer must be numbers (op 0-255)\n", statusCode: 400);
    uint? channel = Num("channel");
    byte[] payload = body.ToArray();
    if (ft == FrameType.File)
    {
        byte fop = (byte)(Num("op") ?? 0);
        uint tid = Num("transfer") ?? 0;
        payload = q.ContainsKey("meta")
            ? FrameCodec.EncodeFile(fop, tid, Encoding.UTF8.GetBytes(q["meta"]!), payload)   // body is the data
            : FrameCodec.EncodeFile(fop, tid, payload);                                      // body is the meta JSON
        channel ??= tid;
    }
    var ws = current;
    if (ws is null || ws.State != WebSocketState.Open) return Results.StatusCode(503);
    var frame = new Frame(ft, channel ?? 0, payload);
    try { await SendAsync(ws, frame); }
    catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
    {
        return Results.Text($"send failed: {ex.Message}\n", statusCode: 503);
    }
    return Results.Text($"sent {Describe(frame)}\n");
});

app.MapGet("/download/agent-exe", () =>
    agentExe is not null && File.Exists(agentExe)
        ? Results.File(agentExe, "application/octet-stream", Path.GetFileName(agentExe))
        : Results.NotFound());

Print($"broker: listening on http://127.0.0.1:{port} (ws://127.0.0.1:{port}/ws/agent), out {outDir}, " +
      $"token {(token is null ? "(none)" : "set")}, {secrets.Count} known secret(s)");
await app.RunAsync();
return 0;

async Task ReceiveLoopAsync(WebSocket ws, CancellationToken ct)
{
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    while (ws.State == WebSocketState.Open)
    {
        message.SetLength(0);
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                return;
            }
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        Frame frame;
        try { frame = FrameCodec.Decode(message.ToArray()); }
        catch (FormatException ex) { Print("<- bad frame: " + ex.Message); continue; }
        Record(frame);

        switch (frame.Type)
        {
            case FrameType.Hello:
                await HandleHelloAsync(ws, frame, ct);
                break;
            case FrameType.Ping:
                await SendAsync(ws, new Frame(FrameType.Pong, 0, ReadOnlyMemory<byte>.Empty));
                break;
        }
    }
}

async Task HandleHelloAsync(WebSocket ws, Frame frame, CancellationToken ct)
{
    string? Field(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    object reply;
    bool ok = false;
    try
    {
        using var doc = JsonDocument.Parse(frame.Payload);
        string? enroll = Field(doc.RootElement, "enrollToken"), secret = Field(doc.RootElement, "deviceSecret");
        if (token is not null && enroll == token)
        {
            var issued = RandomNumberGenerator.GetHexString(32, lowercase: true);
            lock (outLock) { secrets.Add(issued); File.AppendAllText(secretsPath, issued + "\n"); }
            (reply, ok) = (new { ok = true, deviceSecret = issued }, true);
        }
        else if (secret is not null && secrets.Contains(secret)) (reply, ok) = (new { ok = true }, true);
        else reply = new
        {
            ok = false,
            reason = secret is not null ? "unknown device secret" : enroll is not null ? "invalid enrollment token" : "no credential presented",
        };
    }
    catch (JsonException ex) { reply = new { ok = false, reason = "bad HELLO: " + ex.Message }; }

    await SendAsync(ws, new Frame(FrameType.AuthResult, 0, JsonSerializer.SerializeToUtf8Bytes(reply)));
    if (ok)
    {
        // The newer agent replaces the older one, which is closed (aborted if that fails).
        var old = Interlocked.Exchange(ref current, ws);
        if (old is not null && old != ws)
            _ = Task.Run(async () =>
            {
                try { await sendLock.WaitAsync(); try { await old.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "replaced by a newer connection", default); } finally { sendLock.Release(); } }
                catch { old.Abort(); }
            });
    }
    else
    {
        await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "authentication failed", ct);
    }
}

async Task SendAsync(WebSocket ws, Frame frame)
{
    await sendLock.WaitAsync();
    try { await ws.SendAsync(FrameCodec.Encode(frame), WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None); }
    finally { sendLock.Release(); }
    Print("-> " + Describe(frame));
}

// One line per frame on stdout and in frames.log; the payload kept in the out folder.
void Record(Frame frame)
{
    Print("<- " + Describe(frame));
    lock (outLock)
    {
        if (frame.Type == FrameType.Screen)
        {
            var s = FrameCodec.DecodeScreen(frame.Payload.ToArray(), decodeImage: false);
            var name = $"screen-{Interlocked.Increment(ref screenSeq):D6}-k{s.FrameKind}-m{s.MonitorId}-{s.X}_{s.Y}_{s.W}x{s.H}.jpg";
            File.WriteAllBytes(Path.Combine(outDir, name), s.Image.ToArray());
        }
        else if (frame.Type == FrameType.File)
        {
            var f = FrameCodec.DecodeFile(frame.Payload);
            if (f.Data.Length > 0)
            {
                using var fs = new FileStream(Path.Combine(outDir, $"file-{f.TransferId}.bin"), FileMode.Append);
                fs.Write(f.Data.Span);
            }
        }
        else if (JsonText(frame.Payload) is { } json)
        {
            File.AppendAllText(Path.Combine(outDir, frame.Type.ToString().ToLowerInvariant() + ".jsonl"), json + "\n");
        }
    }
}

string Describe(Frame frame)
{
    var head = $"{frame.Type} ch={frame.ChannelId}";
    try
    {
        if (frame.Type == FrameType.Screen)
        {
            var s = FrameCodec.DecodeScreen(frame.Payload.ToArray(), decodeImage: false);
            return $"{head} kind={s.FrameKind} mon={s.MonitorId} codec={s.Codec} x={s.X} y={s.Y} w={s.W} h={s.H} image={s.Image.Length} bytes";
        }
        if (frame.Type == FrameType.File)
        {
            var f = FrameCodec.DecodeFile(frame.Payload);
            return $"{head} op={f.Op} transfer={f.TransferId} meta={JsonText(f.Meta) ?? $"{f.Meta.Length} bytes"} data={f.Data.Length} bytes";
        }
    }
    catch (FormatException ex) { return $"{head} {frame.Payload.Length} bytes (bad payload: {ex.Message})"; }
    return $"{head} {JsonText(frame.Payload) ?? $"{frame.Payload.Length} bytes"}";
}

// The payload as one line of JSON text, or null when it is not JSON.
static string? JsonText(ReadOnlyMemory<byte> payload)
{
    if (payload.IsEmpty) return null;
    try { using var doc = JsonDocument.Parse(payload); return JsonSerializer.Serialize(doc.RootElement); }
    catch (JsonException) { return null; }
}

void Print(string line)
{
    lock (outLock)
    {
        Console.Out.WriteLine(line);
        Console.Out.Flush();
        File.AppendAllText(Path.Combine(outDir, "frames.log"), line + "\n");
    }
}

/*
 * Keeps the agent's copy of one chat conversation and turns JSON frames from the server and from
 * the local helper into a ChatEffects batch of outbound frames and timer requests; it never sends
 * anything itself. Each inbound frame is parsed outside the lock, then handled under _gate, where
 * the handler changes transcript, ack or pending-reply state and appends frames for either side. A
 * read status moves in three steps: Want records it in _desired, FlushAcksLocked emits an ack for
 * anything above _reported, and only the host's ConfirmAck raises _reported. An unconfirmed ack is
 * therefore emitted again on every later flush. Helper replies are tracked by cmid in _pending
 * until a server ack, a reject, a tunnel drop or OnReplySendFailed removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RemoteDesk.Agent.Chat;

// The agent end of the chat. It owns the authoritative transcript and speaks two dialects:
// SERVER (open/msg/close/ack/reject/sync/clear) and HELPER (short ops on the chat pipe).
// The core is lock-guarded - both transports call in from their own threads, and every
// public method is atomic.
public sealed class ChatRelayCore
{
    // Status of one message, monotonic.
    public const int StateDelivered = 1;
    /// <summary>
    /// The values are ordered, so every update compares with &gt; and a status can only rise: a
    /// later "displayed" never lowers a "read".
    /// </summary>
    public const int StateDisplayed = 2;
    public const int StateRead = 3;

    /// <summary>
    /// Together with ReplyBurst this allows at most 5 accepted replies inside any sliding 10-second
    /// window.
    /// </summary>
    public static readonly TimeSpan ReplyWindow = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(15);
    public const int ReplyBurst = 5;
    /// <summary>
    /// Caps replies still waiting for a server ack or reject: with 8 in _pending, the 9th is
    /// rejected as "rate" even when the burst window has room.
    /// </summary>
    private const int MaxPending = 8;

    private readonly Func<DateTime> _now;
    private readonly Func<string> _winUser;
    private readonly Action<string> _log;
    private readonly object _gate = new();

    // The transcript, oldest first (seq asc).
    private readonly SortedDictionary<long, Msg> _msgs = new();
    /// <summary>
    /// Operator seqs that arrived flagged new and have not yet been covered by a helper "seen";
    /// HelperHello uses this set to mark them new again when it replays the transcript.
    /// </summary>
    private readonly HashSet<long> _unseen = new();

    // What is owed to the server and what has been confirmed (updated only on an accepted ack).
    private readonly Dictionary<long, int> _desired = new();
    private readonly Dictionary<long, int> _reported = new();

    private string? _conv, _name, _org;
    private bool _closed, _replyBlocked;
    private long _lastSeq;
    private readonly Dictionary<string, string> _pending = new();           // cmid -> text awaiting ack
    private readonly Queue<string> _pendingOrder = new();
    private readonly Queue<DateTime> _replyTimes = new();
    /// <summary>
    /// Set by the first valid "seen" frame; CloseLocked uses it to choose between a close with a
    /// grace period and an immediate clear.
    /// </summary>
    private bool _everDisplayed;

    /// <summary>
    /// _helloSent limits the hello to one per tunnel session; _lastReplyOk holds the last replyOk
    /// value sent to the helper, so a state frame goes out only when that value changes.
    /// </summary>
    private bool _tunnelUp, _helloSent, _helperAttached, _lastReplyOk;

    public ChatRelayCore(Func<DateTime> now, Func<string> winUser, Action<string> log)
    {
        _now = now;
        _winUser = winUser;
        _log = log;
    }

    public string? ConversationId { get { lock (_gate) return _conv; } }
    public bool IsClosed { get { lock (_gate) return _closed; } }
    public int MessageCount { get { lock (_gate) return _msgs.Count; } }
    public long LastSeq { get { lock (_gate) return _lastSeq; } }
    public int UnseenCount { get { lock (_gate) return _unseen.Count; } }
    public bool HelperAttached { get { lock (_gate) return _helperAttached; } }
    public bool ReplyOk { get { lock (_gate) return ComputeReplyOk(); } }

    /// <summary>
    /// Replies are possible only with the tunnel up, a conversation set and neither closed nor
    /// blocked by a "disabled" or "unsupported" reject.
    /// </summary>
    private bool ComputeReplyOk() => _tunnelUp && _conv is not null && !_closed && !_replyBlocked;

    // ---------------------------------------------------------- server -> helper

    // Parse and dispatch an inbound CHAT control frame. Never throws and never trusts the shape
    // of what is there - an unparseable or foreign frame is logged and dropped.
    public ChatEffects OnServerFrame(ReadOnlySpan<byte> utf8Json)
    {
        var fx = new ChatEffects();
        // Empty or oversized frames are refused before any parsing.
        if (utf8Json.Length == 0 || utf8Json.Length > ChatText.MaxFrameBytes)
        {
            _log($"chat: dropped CHAT frame of {utf8Json.Length} bytes");
            return fx;
        }
        try
        {
            // The span is copied into an array because the span itself cannot be handed to the
            // parser; parsing runs before the lock is taken.
            using var doc = JsonDocument.Parse(utf8Json.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return fx;
            var op = Str(root, "op");

            lock (_gate)
            {
                switch (op)
                {
                    case "open": ServerOpen(root, fx); break;
                    case "msg": ServerMsg(root, fx); break;
                    case "close": ServerClose(root, fx); break;
                    case "ack": ServerAck(root, fx); break;
                    case "reject": ServerReject(root, fx); break;
                    case "sync": ServerSync(root, fx); break;
                    case "clear":
                        ResetLocked(fx);
                        // After the reset the helper is told to clear, even when there was no
                        // conversation to clear.
                        fx.ToHelper.Add(J(w => w.WriteString("op", "clear")));
                        break;
                    default: break; // ignore unknown verbs so a newer server stays compatible
                }
                // Runs after every verb, unknown ones included, so a change to the conversation,
                // closed or blocked state reaches the helper in the same batch.
                EmitReplyOkIfChanged(fx);
            }
        }
        catch (Exception ex)
        {
            // Effects added before the exception are still returned by the line below.
            _log($"chat: bad CHAT frame ignored: {ex.GetBaseException().Message}");
        }
        return fx;
    }

    private void ServerOpen(JsonElement root, ChatEffects fx)
    {
        var conv = Str(root, "conv");
        if (!ChatText.IsValidId(conv)) return;
        // A different id wipes the transcript first; reopening the same id keeps its messages and
        // only clears the closed and blocked flags.
        if (_conv != conv) ResetLocked(fx);
        _conv = conv;
        _name = ChatText.CleanLine(Str(root, "name"), ChatText.MaxNameChars);
        _org = ChatText.CleanLine(Str(root, "org"), ChatText.MaxNameChars);
        _closed = false;
        _replyBlocked = false;
        // A reopened conversation must not be dropped by a pending close grace.
        fx.CancelCloseTimer = true;
        fx.ToHelper.Add(OpenJson());
    }

    private void ServerMsg(JsonElement root, ChatEffects fx)
    {
        var conv = Str(root, "conv");
        if (!ChatText.IsValidId(conv)) return;
        // Messages are accepted only for the current conversation.
        if (_conv is null || conv != _conv) return; // stale - we were cleared or never opened

        InsertMsg(root, fx);
        FlushAcksLocked(fx);
    }

    // Insert one message object. Unknown senders are refused.
    private void InsertMsg(JsonElement m, ChatEffects fx)
    {
        // Seq is the transcript key; non-positive seqs are refused, and a duplicate seq keeps the
        // first copy.
        if (!ChatText.TryGetLong(m, "seq", out var seq) || seq <= 0) return;
        if (_msgs.ContainsKey(seq)) return;

        // A message without a from object counts as an operator line under the conversation's
        // name.
        var kind = "operator"; var name = _name ?? "";
        if (m.TryGetProperty("from", out var from) && from.ValueKind == JsonValueKind.Object)
        {
            kind = Str(from, "kind") ?? "";
            name = ChatText.CleanLine(Str(from, "name"), ChatText.MaxNameChars);
        }
        if (kind != "operator" && kind != "customer") return;

        var text = Str(m, "text") ?? "";
        var bare = ChatText.Clean(text, ChatText.MaxMessageChars);
        // A message whose text is empty after cleaning is dropped entirely, so it is neither
        // stored, shown nor acknowledged.
        if (bare.Length == 0) return;

        var isOp = kind == "operator";
        var linksJson = "[]";
        if (isOp && m.TryGetProperty("links", out var links))
        {
            // RAW span check: a clamped or rewritten span is dropped, never re-found.
            var parsed = ChatText.ParseLinks(links, bare, string.Equals(text, bare, StringComparison.Ordinal));
            if (parsed.Count > 0) linksJson = LinksToJson(parsed);
        }

        var id = Str(m, "id") ?? "";
        if (!ChatText.IsValidId(id)) id = "";
        var ts = Str(m, "ts");
        // A missing timestamp, or one longer than 40 characters, is replaced by the local UTC time
        // in round-trip format.
        ts = ts is null || ts.Length > 40 ? _now().ToUniversalTime().ToString("o") : ts;

        var isNew = isOp && m.TryGetProperty("new", out var nw) && nw.ValueKind == JsonValueKind.True;
        // Operator lines show the conversation's name when one is set, or else the sender name;
        // customer lines carry an empty name.
        _msgs[seq] = new Msg(seq, id, kind, isOp ? (_name ?? name) : "", bare, ts, linksJson);
        if (seq > _lastSeq) _lastSeq = seq;
        // SortedDictionary keys are in ascending order, so First() is the oldest seq; its pending
        // and ack state is removed with it.
        while (_msgs.Count > ChatText.MaxTranscript)
        {
            var drop = _msgs.Keys.First();
            _msgs.Remove(drop); _unseen.Remove(drop); _desired.Remove(drop); _reported.Remove(drop);
        }
        // A late line below a full transcript was the one dropped: it is neither owed nor shown.
        if (!_msgs.ContainsKey(seq)) return;

        if (isOp)
        {
            // Only operator lines flagged new owe a "delivered" ack; the flush is deferred because
            // both callers flush once when they are done.
            if (isNew) { _unseen.Add(seq); Want(seq, StateDelivered, fx, emit: false); }
        }
        fx.ToHelper.Add(MsgJson(_msgs[seq], isOp && isNew));
    }

    private void ServerClose(JsonElement root, ChatEffects fx)
    {
        var conv = Str(root, "conv");
        if (_conv is null || conv != _conv) return;
        CloseLocked(fx);
    }

    private void CloseLocked(ChatEffects fx)
    {
        if (_conv is null) return;
        _closed = true;
        if (!_everDisplayed)
        {
            // unread close: the line never got a glance, so it collapses at once
            ResetLocked(fx);
            // An unread close clears the helper instead of showing it a closed conversation.
            fx.ToHelper.Add(J(w => w.WriteString("op", "clear")));
            return;
        }
        fx.ToHelper.Add(J(w => { w.WriteString("op", "close"); w.WriteString("conv", _conv); }));
        // A close timer is requested; OnCloseGraceElapsed then resets only if the conversation is
        // still closed.
        fx.ArmCloseTimer = true;
    }

    private void ServerAck(JsonElement root, ChatEffects fx)
    {
        var conv = Str(root, "conv");
        var cmid = Str(root, "cmid");
        if (_conv is null || conv != _conv || cmid is null) return;
        // The cmid must still be pending. Because it is removed here, a repeated ack is ignored,
        // and a pending cmid is used up even if its seq turns out to be invalid.
        if (!_pending.Remove(cmid, out var text)) return;
        if (!ChatText.TryGetLong(root, "seq", out var seq) || seq <= 0) return;

        if (_msgs.ContainsKey(seq)) return;
        // The customer's own line is rebuilt from the locally held text with a local timestamp,
        // and no ack is ever owed for it.
        var msg = new Msg(seq, "", "customer", "", text, _now().ToUniversalTime().ToString("o"), "[]");
        _msgs[seq] = msg;
        if (seq > _lastSeq) _lastSeq = seq;
        while (_msgs.Count > ChatText.MaxTranscript)
        {
            var drop = _msgs.Keys.First();
            _msgs.Remove(drop); _unseen.Remove(drop); _desired.Remove(drop); _reported.Remove(drop);
        }
        fx.ToHelper.Add(MsgJson(msg, false));
    }

    private void ServerReject(JsonElement root, ChatEffects fx)
    {
        var conv = Str(root, "conv");
        var cmid = Str(root, "cmid");
        if (_conv is null || conv != _conv) return;
        if (cmid is not null) _pending.Remove(cmid);

        var reason = Str(root, "reason");
        // Any unknown reason counts as "closed": a reject with reason "foo" is passed to the
        // helper as "closed" and then closes the conversation.
        if (reason is not ("closed" or "rate" or "toolong" or "disabled" or "unsupported")) reason = "closed";
        fx.ToHelper.Add(J(w => { w.WriteString("op", "reject"); w.WriteString("conv", _conv); w.WriteString("reason", reason); }));

        // These two reasons stop replies until a reopen, an open sync or a reset clears the flag.
        if (reason is "disabled" or "unsupported") _replyBlocked = true;
        if (reason == "closed" && !_closed) CloseLocked(fx);
    }

    private void ServerSync(JsonElement root, ChatEffects fx)
    {
        if (!root.TryGetProperty("conv", out var conv)) return;
        // An explicit null conv means the server has no conversation, so any local one is cleared;
        // a missing conv property leaves everything as it is.
        if (conv.ValueKind == JsonValueKind.Null)
        {
            if (_conv is not null)
            {
                ResetLocked(fx);
                fx.ToHelper.Add(J(w => w.WriteString("op", "clear")));
            }
            return;
        }
        if (conv.ValueKind != JsonValueKind.Object) return;
        var id = Str(conv, "id");
        if (!ChatText.IsValidId(id)) return;
        if (_conv != id) ResetLocked(fx);
        _conv = id;
        _name = ChatText.CleanLine(Str(conv, "name"), ChatText.MaxNameChars);
        _org = ChatText.CleanLine(Str(conv, "org"), ChatText.MaxNameChars);
        var status = Str(conv, "status");
        // Only status "open" clears the closed and blocked flags; any other status leaves them as
        // they were.
        if (status == "open") { _closed = false; _replyBlocked = false; fx.CancelCloseTimer = true; }
        fx.ToHelper.Add(OpenJson());

        if (root.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
        {
            var examined = 0;
            foreach (var m in msgs.EnumerateArray())
            {
                // Every array element counts toward the cap, non-objects included, so at most
                // MaxTranscript elements are examined.
                if (++examined > ChatText.MaxTranscript) break;
                if (m.ValueKind == JsonValueKind.Object) InsertMsg(m, fx);
            }
        }
        // _lastSeq can rise past what was received, which lets later "seen" frames name seqs up to
        // the server's value.
        if (ChatText.TryGetLong(root, "lastSeq", out var serverLastSeq) && serverLastSeq > _lastSeq) _lastSeq = serverLastSeq;
        // Closing after the messages are inserted means a closed sync for a new conversation still
        // finds _everDisplayed false, so it clears at once.
        if (status == "closed" && !_closed) CloseLocked(fx);
        FlushAcksLocked(fx);
    }

    // ---------------------------------------------------------- helper -> core

    public ChatEffects OnHelperFrame(ReadOnlySpan<byte> utf8Json)
    {
        var fx = new ChatEffects();
        // Unlike server frames, bad-sized helper frames are dropped without a log line.
        if (utf8Json.Length == 0 || utf8Json.Length > ChatText.MaxFrameBytes) return fx;
        try
        {
            using var doc = JsonDocument.Parse(utf8Json.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return fx;
            var op = Str(root, "op");
            lock (_gate)
            {
                switch (op)
                {
                    case "hello": HelperHello(fx); break;
                    case "reply": HelperReply(root, fx); break;
                    case "seen": HelperSeen(root, fx); break;
                    case "dismissed": HelperDismissed(root, fx); break;
                    default: break;
                }
                EmitReplyOkIfChanged(fx);
            }
        }
        catch (Exception ex)
        {
            _log($"chat: bad helper frame ignored: {ex.GetBaseException().Message}");
        }
        return fx;
    }

    private void HelperHello(ChatEffects fx)
    {
        _helperAttached = true;
        // The "state" frame is emitted only while a conversation exists, so with none the helper
        // gets nothing.
        _lastReplyOk = false; // force a replyOk emit so a panel that attaches mid-session hears the truth
        if (_conv is null) return;
        fx.ToHelper.Add(OpenJson());
        // The helper gets the whole transcript again, oldest first, with lines from _unseen still
        // marked new.
        foreach (var m in _msgs.Values)
        {
            var isNew = m.Kind == "operator" && _unseen.Contains(m.Seq);
            fx.ToHelper.Add(MsgJson(m, isNew));
        }
        if (_closed) fx.ToHelper.Add(J(w => { w.WriteString("op", "close"); w.WriteString("conv", _conv); }));
        if (_closed) fx.ArmCloseTimer = true;
    }

    private void HelperReply(JsonElement root, ChatEffects fx)
    {
        var convClaim = Str(root, "conv");
        // The checks run in this order, so a closed conversation reports "closed" even when the
        // tunnel is also down.
        if (_conv is null || convClaim != _conv || _closed)
        {
            fx.ToHelper.Add(RejectJson(convClaim ?? _conv, "closed"));
            return;
        }
        if (!_tunnelUp) { fx.ToHelper.Add(RejectJson(_conv, "offline")); return; }
        if (_replyBlocked) { fx.ToHelper.Add(RejectJson(_conv, "unsupported")); return; }

        // A reply that is empty after cleaning and trimming is dropped without any reject frame.
        var text = ChatText.Clean(Str(root, "text"), ChatText.MaxReplyChars).Trim();
        if (text.Length == 0) return;

        var now = _now();
        while (_replyTimes.Count > 0 && now - _replyTimes.Peek() > ReplyWindow) _replyTimes.Dequeue();
        if (_replyTimes.Count >= ReplyBurst || _pending.Count >= MaxPending)
        {
            fx.ToHelper.Add(RejectJson(_conv, "rate"));
            return;
        }
        // Only accepted replies are recorded, so rejected attempts do not use up the burst.
        _replyTimes.Enqueue(now);

        var cmid = Guid.NewGuid().ToString();
        _pending[cmid] = text;
        _pendingOrder.Enqueue(cmid);
        var winUser = ChatText.CleanLine(_winUser() ?? "", 128);
        var json = J(w => { w.WriteString("op", "reply"); w.WriteString("conv", _conv); w.WriteString("cmid", cmid); w.WriteString("text", text); w.WriteString("winUser", winUser); });
        // Reply frames carry seq 0, state 0 and the cmid, while ack frames carry a seq and a state
        // and no cmid.
        fx.ToServer.Add(new ServerOut(json, 0, 0, cmid));
    }

    private void HelperSeen(JsonElement root, ChatEffects fx)
    {
        var conv = Str(root, "conv");
        if (_conv is null || conv != _conv) return;
        var state = Str(root, "state") switch { "displayed" => StateDisplayed, "read" => StateRead, _ => 0 };
        if (state == 0) return;
        // A "seen" frame may not name a seq beyond _lastSeq.
        if (!ChatText.TryGetLong(root, "seq", out var seq) || seq <= 0 || seq > _lastSeq) return;
        _everDisplayed = true;
        // Marks are cumulative: a "read" for seq 7 raises operator seqs 3, 5 and 7 to read,
        // removes them from _unseen and then flushes once.
        foreach (var m in _msgs.Values)
            if (m.Kind == "operator" && m.Seq <= seq) { Want(m.Seq, state, fx, emit: false); _unseen.Remove(m.Seq); }
        FlushAcksLocked(fx);
    }

    private void HelperDismissed(JsonElement root, ChatEffects fx)
    {
        var conv = Str(root, "conv");
        // Dismissal counts only once the conversation is closed; an open conversation ignores it.
        if (_conv is null || conv != _conv || !_closed) return;
        ResetLocked(fx);
    }

    // ---------------------------------------------------------- tunnel lifecycle

    public ChatEffects OnTunnelChanged(bool up)
    {
        var fx = new ChatEffects();
        lock (_gate)
        {
            _tunnelUp = up;
            // Any change of tunnel state, up or down, lets the next OnAuthenticated send a fresh
            // hello.
            _helloSent = false;
            if (!up)
            {
                // a reply in flight through a dying tunnel is lost silently; the helper box
                // is told rather than left waiting forever
                if (_pending.Count > 0 && _conv is not null)
                    for (var i = 0; i < _pending.Count; i++) fx.ToHelper.Add(RejectJson(_conv, "offline"));
                _pending.Clear();
                _pendingOrder.Clear();
            }
            EmitReplyOkIfChanged(fx);
        }
        return fx;
    }

    public ChatEffects OnAuthenticated()
    {
        var fx = new ChatEffects();
        lock (_gate)
        {
            // A hello is sent only with the tunnel up, and only once until OnTunnelChanged resets
            // the flag.
            if (!_tunnelUp || _helloSent) return fx;
            _helloSent = true;
            var json = J(w =>
            {
                w.WriteString("op", "hello");
                if (_conv is null) w.WriteNull("conv"); else w.WriteString("conv", _conv);
                w.WriteNumber("lastSeq", _lastSeq);
            });
            fx.ToServer.Add(new ServerOut(json, 0, 0, null));
            // Acks owed from before the reconnect follow the hello in the same batch.
            FlushAcksLocked(fx);
        }
        return fx;
    }

    // The close grace elapsed: drop a closed transcript.
    public ChatEffects OnCloseGraceElapsed()
    {
        var fx = new ChatEffects();
        lock (_gate) { if (_closed) ResetLocked(fx); }
        return fx;
    }

    public void OnHelperDetached()
    {
        lock (_gate) { _helperAttached = false; }
    }

    // ---------------------------------------------------------- internals

    // The host calls this only after the box accepted the chat_ack for exactly this state.
    public void ConfirmAck(long seq, int state)
    {
        lock (_gate)
        {
            // Confirmation only raises _reported, so a late confirmation of a lower state changes
            // nothing.
            if (!_reported.TryGetValue(seq, out var was) || state > was) _reported[seq] = state;
        }
    }

    // The host's reply send failed before the server saw the cmid: the helper box must hear
    // the line did not go through rather than sit on "sending" forever.
    public ChatEffects OnReplySendFailed(string cmid)
    {
        var fx = new ChatEffects();
        lock (_gate)
        {
            // Nothing is sent if an ack or reject already removed this cmid.
            if (_pending.Remove(cmid) && _conv is not null)
                fx.ToHelper.Add(RejectJson(_conv, "offline"));
        }
        return fx;
    }

    public ChatEffects FlushAcks()
    {
        var fx = new ChatEffects();
        lock (_gate) FlushAcksLocked(fx);
        return fx;
    }

    // Record a status we owe the server. emit:false while applying a batch - one flush at the
    // end coalesces a run of marks into at most one frame per message, not one per intermediate.
    private void Want(long seq, int state, ChatEffects fx, bool emit = true)
    {
        if (!_desired.TryGetValue(seq, out var cur) || state > cur) _desired[seq] = state;
        if (emit) FlushAcksLocked(fx);
    }

    private void FlushAcksLocked(ChatEffects fx)
    {
        if (!_tunnelUp || _conv is null) return; // can't confirm with the server offline
        // Acks go out in seq order. A confirmed status is skipped, but an unconfirmed one is
        // emitted again on every flush until ConfirmAck records it.
        foreach (var (seq, want) in _desired.OrderBy(k => k.Key))
        {
            _reported.TryGetValue(seq, out var reported);
            if (want <= reported) continue;
            // Any wanted value other than delivered or displayed is written as "read".
            var state = want switch { StateDelivered => "delivered", StateDisplayed => "displayed", _ => "read" };
            var conv = _conv;
            fx.ToServer.Add(new ServerOut(J(w =>
            {
                w.WriteString("op", "ack");
                w.WriteString("conv", conv);
                w.WriteNumber("seq", seq);
                w.WriteString("state", state);
            }), seq, want, null));
        }
    }

    /// <summary>
    /// Tunnel, hello, helper and replyOk flags and the reply-rate history survive a reset;
    /// everything about the conversation does not.
    /// </summary>
    private void ResetLocked(ChatEffects fx)
    {
        _conv = null;
        _name = _org = null;
        _closed = false;
        _replyBlocked = false;
        _lastSeq = 0;
        _msgs.Clear(); _unseen.Clear(); _desired.Clear(); _reported.Clear();
        _pending.Clear(); _pendingOrder.Clear();
        _everDisplayed = false;
        fx.CancelCloseTimer = true;
        // This overrides any close timer armed earlier in the same batch, for example by
        // CloseLocked.
        fx.ArmCloseTimer = false;
    }

    private void EmitReplyOkIfChanged(ChatEffects fx)
    {
        var ok = ComputeReplyOk();
        if (ok == _lastReplyOk) return;
        _lastReplyOk = ok;
        // With no conversation, ComputeReplyOk is false; the stored value is still updated, but no
        // frame is sent.
        if (_conv is null) return;
        var conv = _conv;
        fx.ToHelper.Add(J(w => { w.WriteString("op", "state"); w.WriteString("conv", conv); w.WriteBoolean("replyOk", ok); }));
    }

    private string OpenJson() => J(w =>
    {
        w.WriteString("op", "open");
        // Callers build this frame only after _conv has been set.
        w.WriteString("conv", _conv!);
        w.WriteString("name", _name ?? "");
        w.WriteString("org", _org ?? "");
        w.WriteString("status", _closed ? "closed" : "open");
    });

    private static string MsgJson(Msg m, bool isNew) => J(w =>
    {
        w.WriteString("op", "msg");
        w.WriteNumber("seq", m.Seq);
        w.WriteStartObject("from"); w.WriteString("kind", m.Kind); w.WriteString("name", m.Name); w.WriteEndObject();
        w.WriteString("text", m.Text);
        // With validation on, the writer throws if the stored links text is not valid JSON.
        w.WritePropertyName("links"); w.WriteRawValue(m.LinksJson, skipInputValidation: false);
        w.WriteBoolean("new", isNew);
        w.WriteString("ts", m.Ts);
    });

    private static string RejectJson(string? conv, string reason) =>
        J(w => { w.WriteString("op", "reject"); w.WriteString("conv", conv ?? ""); w.WriteString("reason", reason); });

    private static string LinksToJson(IReadOnlyList<ChatLink> links)
    {
        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms);
        w.WriteStartArray();
        foreach (var l in links)
        {
            w.WriteStartObject();
            // Each link becomes an object with its start and end positions and its url and host
            // strings.
            w.WriteNumber("s", l.Start);
            w.WriteNumber("e", l.End);
            w.WriteString("url", l.Url);
            w.WriteString("host", l.Host);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string J(Action<Utf8JsonWriter> body)
    {
        using var ms = new MemoryStream();
        // Disposing the writer flushes it, which must happen before the buffer is read.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Returns null for a missing property, a non-string value or a non-object element, so callers
    /// can compare or use ?? without checking the value kind themselves.
    /// </summary>
    private static string? Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// One stored transcript line; LinksJson holds a serialized JSON array that MsgJson writes out
    /// as-is.
    /// </summary>
    private sealed record Msg(
        long Seq,
        string Id,
        string Kind,
        string Name,
        string Text,
        string Ts,
        string LinksJson);
}

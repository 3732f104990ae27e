namespace RemoteDesk.Agent.Chat;

using System.Text.Json;

/// <summary>One transcript line. <c>Seq</c> is stamped by the broker; the model dedupes on it and
/// orders by it. Operator lines carry name + validated links; customer lines never do.</summary>
public sealed record ChatLine(long Seq, bool FromOperator, string Name, string Text,
    IReadOnlyList<ChatLink> Links, DateTime Time);

/// <summary>A receipt offered to the broker: we saw operator message <paramref name="Seq"/>
/// in conversation <paramref name="Conv"/>. Covers everything up to it (highest-Seq-wins).</summary>
public sealed record SeenReport(string Conv, long Seq, string State);

/// <summary>
/// The whole chat-window state machine — no UI toolkit, no I/O, pure data: frames in via
/// <see cref="Apply"/>, reports out via <see cref="TakeSeenReports"/>, state for the shell to paint.
///
/// Loop guards live here, not in the transport: re-opening the current conv keeps its transcript,
/// a repeated close is inert, and Msg dedupes by Seq.
/// </summary>
public sealed class ChatSessionModel
{
    /// <summary>
    /// Kept ascending by Seq and capped at ChatText.MaxTranscript; Msg inserts in order and drops
    /// the lowest Seqs first.
    /// </summary>
    private readonly List<ChatLine> _lines = [];
    /// <summary>
    /// Seqs of operator lines flagged "new". An entry is removed when its line is trimmed from the
    /// transcript, and the set is emptied by a foreground TakeSeenReports.
    /// </summary>
    private readonly HashSet<long> _unread = [];
    private long _displayedReported, _readReported;   // highest Seq reported per state; reset with the session
    private readonly Func<DateTime> _now;

    /// <summary>
    /// The clock gives the time for a message whose ts is absent or unparseable.
    /// </summary>
    public ChatSessionModel(Func<DateTime>? now = null) => _now = now ?? (() => DateTime.Now);

    public ChatPhase Phase { get; private set; }
    public string? ConvId { get; private set; }
    public string OperatorName { get; private set; } = "";
    public string Org { get; private set; } = "";
    public bool ReplyOk { get; private set; }
    public string Notice { get; private set; } = "";
    public IReadOnlyList<ChatLine> Lines => _lines;
    public int UnreadCount => _unread.Count;

    /// <summary>Window title: name + org, name falling back to "IT support".</summary>
    public string Title
    {
        get
        {
            var who = string.IsNullOrWhiteSpace(OperatorName) ? "IT support" : OperatorName;
            return string.IsNullOrWhiteSpace(Org) ? who : $"{who} - {Org}";
        }
    }
    /// <summary>Composer state: enabled only while the chat is open AND reply_ok
    /// (refresh_controls); otherwise the shell shows <see cref="ComposerHint"/>.</summary>
    public bool ComposerEnabled => Phase == ChatPhase.Open && ReplyOk;
    public string ComposerHint => Phase switch
    {
        ChatPhase.Ended => "This chat has ended",
        ChatPhase.Open when !ReplyOk => "Replies are unavailable right now",
        _ => "",
    };

    /// <summary>Session shutdown (disconnect / uninstall): forget everything, revoke nothing
    /// (the window state is a cache; the authoritative transcript is the broker's).</summary>
    public void Reset()
    {
        Phase = ChatPhase.None;
        ConvId = null;
        OperatorName = Org = "";
        ReplyOk = false;
        Notice = "";
        _lines.Clear();
        _unread.Clear();
        _displayedReported = _readReported = 0;
    }

    /// <summary>Apply one relay-delivered frame. <paramref name="utf8Json"/> is the
    /// <c>Peer("chat", ...)</c> detail byte-for-byte: a JSON object, max
    /// <see cref="ChatText.MaxFrameBytes"/>, else nothing changes.</summary>
    public ChatChange Apply(ReadOnlySpan<byte> utf8Json)
    {
        // Size is checked on the raw UTF-8 before parsing, so an oversize frame is never parsed.
        if (utf8Json.Length == 0 || utf8Json.Length > ChatText.MaxFrameBytes) return ChatChange.None;
        try
        {
            // JsonDocument keeps a reference to its input, and a span can't be stored, so the
            // bytes are copied.
            using var doc = JsonDocument.Parse(utf8Json.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return ChatChange.None;
            // A missing or non-string op reads as null and falls to the default arm.
            return Str(root, "op") switch
            {
                "open" => Open(root),
                "msg" => Msg(root),
                "close" => Close(root),
                "clear" => Clear(),
                "state" => State(root),
                "reject" => Reject(root),
                _ => ChatChange.None,// hello, future ops — forward-compatible
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return ChatChange.None; }
    }

    private ChatChange Open(JsonElement r)
    {
        var conv = Str(r, "conv");
        // An invalid id (null, empty, over 64 chars, or outside [A-Za-z0-9_-]) ignores the whole
        // frame, header included.
        if (!ChatText.IsValidId(conv)) return ChatChange.None;  // cwin.cpp:1332-1334
        var c = ChatChange.Header;
        // Reset also sets Phase to None and zeroes both seen watermarks, so the new conv gets
        // fresh receipts and the Phase check below opens it.
        if (ConvId != conv) { Reset(); c |= ChatChange.Transcript; }  // a different conv starts a fresh transcript
        ConvId = conv;
        // Name and org are overwritten on every open. An absent name becomes "", and Title then
        // shows "IT support".
        OperatorName = ChatText.CleanLine(Str(r, "name"), ChatText.MaxNameChars);
        Org = ChatText.CleanLine(Str(r, "org"), ChatText.MaxNameChars);
        // A first open that is already closed goes straight from None to Ended, so later msg
        // frames for it are still accepted. Ended is raised only once.
        if (Str(r, "status") == "closed") { if (Phase != ChatPhase.Ended) { Phase = ChatPhase.Ended; c |= ChatChange.Ended; } }
        else if (Phase == ChatPhase.None) Phase = ChatPhase.Open;  // live open != downgrade from ended
        return c;
    }

    private ChatChange Msg(JsonElement r)
    {
        if (Phase == ChatPhase.None) return ChatChange.None;  // cwin.cpp:1335-1336
        // Seq must be a positive integer. TakeSeenReports uses 0 to mean "no operator line", so a
        // Seq of 0 could never be reported.
        if (!ChatText.TryGetLong(r, "seq", out var seq) || seq <= 0) return ChatChange.None;  // :1337-1338
        // Dedupe covers only retained lines, at most 50.
        foreach (var existing in _lines) if (existing.Seq == seq) return ChatChange.None;  // :1339-1340

        // from absent = pre-field broker: assume operator (the only emitter at its wire level).
        var fromOperator = true;
        // The operator's name is copied at arrival, so a later open with a new name doesn't
        // relabel earlier lines.
        var name = OperatorName;
        if (r.TryGetProperty("from", out var fromEl) && fromEl.ValueKind == JsonValueKind.Object)
        {
            var kind = Str(fromEl, "kind");
            // A from object whose kind is missing or unknown drops the message.
            if (kind == "customer") { fromOperator = false; name = ""; }
            else if (kind != "operator") return ChatChange.None;       // :1341-1344
        }
        var raw = Str(r, "text") ?? "";
        var text = ChatText.Clean(raw, ChatText.MaxMessageChars);
        // Text that is empty after cleaning records no Seq, so the same Seq can still arrive later
        // with displayable text.
        if (text.Length == 0) return ChatChange.None;                  // :1345-1350: nothing *displayable*

        IReadOnlyList<ChatLink> links = [];
        // Link indices refer to the raw text. If cleaning changed or truncated anything, the
        // indices can't be trusted, so textUnchanged makes ParseLinks return no links.
        if (fromOperator && r.TryGetProperty("links", out var linksEl))
            links = ChatText.ParseLinks(linksEl, text, textUnchanged: string.Equals(raw, text, StringComparison.Ordinal));

        // ts may be garbage but is never fatal (cwin.cpp:1351-1354).
        var time = _now();
        // Parsed times are converted to local time to match the default clock.
        if (Str(r, "ts") is { } ts && DateTimeOffset.TryParse(ts, out var parsed)) time = parsed.LocalDateTime;

        var line = new ChatLine(seq, fromOperator, name, text, links, time);
        // seq-ordered insert: right after the last line with a lower seq.
        var at = _lines.FindLastIndex(l => l.Seq < seq) + 1;
        _lines.Insert(at, line);
        // Trimming removes the lowest Seqs. When the transcript is full, a late line with the
        // lowest Seq is removed right after insertion and changes nothing.
        while (_lines.Count > ChatText.MaxTranscript)
        {
            _unread.Remove(_lines[0].Seq);
            _lines.RemoveAt(0);
        }
        if (!_lines.Contains(line)) return ChatChange.None;
        // A delivered message clears any reject notice.
        Notice = "";
        var c = ChatChange.Transcript;
        // Only operator lines with a JSON true "new" count as unread. Customer lines never do.
        var isNew = fromOperator && r.TryGetProperty("new", out var newEl) && newEl.ValueKind == JsonValueKind.True;
        if (isNew && Phase == ChatPhase.Open) { _unread.Add(seq); c |= ChatChange.Popup; }   // :1359-1362
        else if (isNew) _unread.Add(seq);  // ended chat: count it, don't pop
        return c;
    }

    private ChatChange Close(JsonElement r)
    {
        var conv = Str(r, "conv");
        // A close without conv applies to the current conv. With conv, it must match.
        if (Phase == ChatPhase.None || (conv is not null && conv != ConvId)) return ChatChange.None;  // :1363-1365
        if (Phase == ChatPhase.Ended) return ChatChange.None;  // re-close (replay): notice intact
        Phase = ChatPhase.Ended;  // transcript kept: history, not UI state
        // Clearing the notice lets the shell show the "ended" hint.
        Notice = "";
        return ChatChange.Header | ChatChange.Ended;
    }

    /// <summary>cwin.cpp rx_clear (1368-1377): wipe the whole session; with no chat showing it is
    /// a no-op (a stray must not open one).</summary>
    private ChatChange Clear()
    {
        if (Phase == ChatPhase.None) return ChatChange.None;
        // Reset also zeroes the receipt watermarks.
        Reset();
        return ChatChange.Cleared;
    }

    /// <summary>cwin.cpp rx_state (1378-1386): conv filter, flip-detection; the notice clears when
    /// replies become available again (unknown or absent ⇒ false, deliberately).</summary>
    private ChatChange State(JsonElement r)
    {
        var conv = Str(r, "conv");
        if (Phase == ChatPhase.None || (conv is not null && conv != ConvId)) return ChatChange.None;
        var ok = r.TryGetProperty("replyOk", out var ro) && ro.ValueKind == JsonValueKind.True;
        // A state frame that doesn't flip ReplyOk returns None, so repeats cause no repaint.
        if (ok == ReplyOk) return ChatChange.None;
        ReplyOk = ok;
        // When replies become unavailable, an existing notice stays.
        if (ok) Notice = "";
        return ChatChange.Header;
    }

    /// <summary>cwin.cpp rx_reject (1387-1401): mapped notice; an unknown reason reads as an
    /// ended chat.</summary>
    private ChatChange Reject(JsonElement r)
    {
        if (Phase == ChatPhase.None) return ChatChange.None;  // :1388-1389
        // A missing reason reads as null and gets the "ended" text. Phase is not changed.
        Notice = Str(r, "reason") switch
        {
            "rate" => "You are sending messages too quickly. Please wait a moment.",  // :1390
            "offline" => "Not connected right now. Your message was not sent.",  // :1391
            "toolong" => "That message is too long.",  // :1392
            "unsupported" or "disabled" => "Replies are not available for this chat.",
            _ => "This chat has ended. Your message was not sent.",  // gone | unknown reason (:1394-1395)
        };
        return ChatChange.Header;  // greying refreshes
    }

    /// <summary>The seen pipeline: report the highest operator Seq once per level — displayed while
    /// the window is visible, read additionally while foreground (which clears unread). A new conv
    /// resets both levels.</summary>
    public IReadOnlyList<SeenReport> TakeSeenReports(bool visible, bool foreground)
    {
        var reports = new List<SeenReport>();
        // A hidden window reports nothing and leaves the unread count as it is.
        if (ConvId is null || !visible) return reports;
        long last = 0;
        // Only operator lines are receipted. Customer Seqs never move the watermarks.
        foreach (var line in _lines) if (line.FromOperator && line.Seq > last) last = line.Seq;
        if (last == 0) return reports;
        if (last > _displayedReported) { reports.Add(new SeenReport(ConvId, last, "displayed")); _displayedReported = last; }
        if (foreground)
        {
            if (last > _readReported) { reports.Add(new SeenReport(ConvId, last, "read")); _readReported = last; }
            // Unread is cleared on every foreground call, even when there is nothing new to
            // report.
            _unread.Clear();
        }
        return reports;
    }

    /// <summary>True while <see cref="TakeSeenReports"/> would report something for the same
    /// visibility.</summary>
    public bool HasPendingReports(bool visible, bool foreground)
    {
        if (ConvId is null || !visible) return false;
        long last = 0;
        foreach (var line in _lines) if (line.FromOperator && line.Seq > last) last = line.Seq;
        // This must compute the same "last" as TakeSeenReports, or the two will disagree.
        return last > _displayedReported || (foreground && last > _readReported);
    }

    /// <summary>The one build_chat_reply body (cwin.cpp:1168-1180): null unless the composer
    /// is enabled and the sanitized text is non-empty.</summary>
    public string? BuildReply(string rawText)
    {
        if (!ComposerEnabled || ConvId is null) return null;
        // The cap applies before trimming, so leading whitespace counts toward the 1000.
        // Whitespace-only input yields null.
        var text = ChatText.Clean(rawText, ChatText.MaxReplyChars).Trim();
        if (text.Length == 0) return null;
        // The anonymous-type member names become the JSON keys op, conv and text.
        return JsonSerializer.Serialize(new { op = "reply", conv = ConvId, text });
    }

    /// <summary>
    /// Returns null when the property is absent, not a string, or the receiver is not an object.
    /// </summary>
    private static string? Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}

namespace RemoteDesk.Agent.Chat;

using System.Text;
using System.Text.Json;

/// <summary>One validated link span within a chat message: code-unit indices into the
/// message's (already cleaned) text. Invalid spans are dropped — their text stays plain.</summary>
public sealed record ChatLink(int Start, int End, string Url, string Host);

/// <summary>
/// Pure chat text/protocol helpers: sanitizing, locating and length caps. No UI toolkit.
/// </summary>
/// <remarks>
/// Lengths count UTF-16 code units.
/// </remarks>
public static class ChatText
{
    /// <summary>
    /// 16 * 1024 = 16384 bytes of UTF-8, checked before parsing.
    /// </summary>
    public const int MaxFrameBytes = 16 * 1024;   // broker json.cpp:375-378 / controller cwin.cpp:1326-1330
    public const int MaxMessageChars = 2000;      // broker CHAT_MAX
    public const int MaxReplyChars = 1000;        // types.h:516
    /// <summary>
    /// Number of lines kept. The lowest Seqs are dropped first.
    /// </summary>
    public const int MaxTranscript = 50;
    public const int MaxNameChars = 40;           // broker kMaxName
    public const int MaxLinksPerMessage = 5;
    public const int MaxUrlChars = 2048;
    public const int MaxIdChars = 64;             // broker kMaxId

    /// <summary>sanitize_chat_text: CR/LF/CRLF and U+2028/U+2029 -> '\n'; '\t' -> ' '; drop other
    /// C0/C1 controls; drop Unicode format + bidi-control chars (BOM, ZWSP/ZWNJ/ZWJ, LRM/RLM, ALM,
    /// U+202A–202E, U+2060–206F, U+FFF9–FFFB, U+00AD); drop lone surrogates; keep the rest; caller
    /// caps — max counts KEPT chars, stops at the first overflowing *source* char, and a surrogate
    /// pair counts as 2.</summary>
    public static string Clean(string? input, int max)
    {
        // A max of zero or less yields "" rather than throwing.
        if (string.IsNullOrEmpty(input) || max <= 0) return "";
        var kept = new StringBuilder(Math.Min(input.Length, max));
        for (var i = 0; i < input.Length && kept.Length < max; i++)
        {
            var c = input[i];
            // CRLF is consumed as one '\n', and a lone CR also becomes '\n'. For example, "a\r\nb"
            // becomes "a\nb".
            if (c == '\r') { if (i + 1 < input.Length && input[i + 1] == '\n') i++; kept.Append('\n'); continue; }
            if (c == '\n' || c == '\u2028' || c == '\u2029') { kept.Append('\n'); continue; }
            if (c == '\t') { kept.Append(' '); continue; }
            // Tab, CR and LF are handled above, so this drops the remaining C0 characters, DEL and
            // C1 (0x7F–0x9F).
            if (c < ' ' || (c >= 0x7F && c <= 0x9F)) continue;
            if (IsFormatOrBidi(c)) continue;
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < input.Length && char.IsLowSurrogate(input[i + 1]))
                {
                    // A pair that doesn't fit ends the output. Nothing later is appended after a
                    // truncation point. For example, with max 3, "ab" followed by a pair stays
                    // "ab".
                    if (kept.Length + 2 > max) break;
                    kept.Append(c); kept.Append(input[++i]);
                }
                continue; // lone surrogate skipped
            }
            // A low surrogate reaching here has no preceding high surrogate, so it is dropped.
            if (!char.IsLowSurrogate(c)) kept.Append(c);
        }
        return kept.ToString();
    }

    /// <summary>clean_chat_name (cwin.cpp:1112-1128): Clean(max), remaining line breaks -> spaces,
    /// then trimmed.</summary>
    public static string CleanLine(string? input, int max)
    {
        var kept = Clean(input, max); // masks terminal/control/escape characters
        var sb = new StringBuilder(kept.Length);
        // Line breaks become spaces so the value stays on one line. Trimming after the cap keeps
        // the result within max.
        foreach (var c in kept) sb.Append(c is '\n' or '\u2028' or '\u2029' ? ' ' : c);
        return sb.ToString().Trim();
    }

    // The Cf superset — ZWSP/ZWNJ/ZWJ, LRM/RLM, ALM, U+202A–202E, U+2060–206F, FEFF, FFF9–FFFB, AD.
    private static bool IsFormatOrBidi(char c) =>
        c is >= '\u200B' and <= '\u200F' or >= '\u202A' and <= '\u202E' or >= '\u2060' and <= '\u206F'
            or '\u061C' or '\uFEFF' or >= '\uFFF9' and <= '\uFFFB' or '\u00AD';

    /// <summary>try_getlong: absent / non-object / non-integral → false, value 0.</summary>
    public static bool TryGetLong(JsonElement obj, string name, out long value)
    {
        value = 0;
        // TryGetInt64 fails for fractions and out-of-range values (1.5, 1e30). A numeric string
        // such as "5" is not a Number and also fails.
        return obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt64(out value);
    }

    /// <summary>valid_conv_id: 1..64 chars, each [A-Za-z0-9_-].</summary>
    public static bool IsValidId(string? id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdChars) return false;
        foreach (var c in id)
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') return false;
        return true;
    }

    /// <summary>link_spans: up to 5 ascending valid spans — start ≥ 0, end > start,
    /// end ≤ text.Length, start ≥ previous end, not surrogate-split, url passes the link policy,
    /// host matches when present. A failing span is skipped and its text stays plain; a changed
    /// text gets no links at all. Indices are UTF-16 code units.</summary>
    public static IReadOnlyList<ChatLink> ParseLinks(JsonElement linksArray, string text, bool textUnchanged)
    {
        var links = new List<ChatLink>();
        if (!textUnchanged || linksArray.ValueKind != JsonValueKind.Array) return links;
        foreach (var l in linksArray.EnumerateArray())
        {
            // Links are taken in array order. After five kept links the rest are ignored, even
            // valid ones.
            if (links.Count >= MaxLinksPerMessage) break; // first five; a sixth is ignored, text stays
            if (l.ValueKind != JsonValueKind.Object
                || !TryGetLong(l, "s", out var s) || !TryGetLong(l, "e", out var e)
                || s is < 0 or > int.MaxValue || e is < 0 or > int.MaxValue) continue;   // cwin.cpp:1225-1234 span range guard BEFORE any cast
            var start = (int)s;
            var end = (int)e;
            if (!l.TryGetProperty("url", out var urlEl) || urlEl.ValueKind != JsonValueKind.String
                || start < 0 || end <= start || end > text.Length
                || !ChatLinkPolicy.TryValidate(urlEl.GetString(), out var checkedLink)
                || checkedLink is null) continue;
            // Host, when present, must match ignoring ASCII case (ascii_ieq, cwin.cpp:43-48).
            if (l.TryGetProperty("host", out var hostEl) && hostEl.ValueKind == JsonValueKind.String
                && !string.Equals(hostEl.GetString(), checkedLink.Host, StringComparison.OrdinalIgnoreCase)) continue;
            // Spans are not reordered. One starting before the previous kept end is skipped.
            // Touching spans (start == previous end) are allowed.
            if (links.Count > 0 && start < links[^1].End) continue;              // ascending, non-overlapping
            // True when index lo holds a low surrogate and hi, the preceding index, holds a high
            // one, i.e. a boundary at lo splits a pair. For example, in "a😀b" the pair is at 1–2,
            // so start 2 is rejected.
            bool SurrogatePair(int lo, int hi) =>
                char.IsLowSurrogate(text[lo]) && char.IsHighSurrogate(text[hi]);
            if (start > 0 && SurrogatePair(start, start - 1)) continue;           // split a surrogate pair start...
            // end == text.Length is always a valid boundary.
            if (end < text.Length && SurrogatePair(end, end - 1)) continue;       // ...or end → invalid
            // Url and Host come from the policy result, not from the frame.
            links.Add(new ChatLink(start, end, checkedLink.Url, checkedLink.Host));
        }
        return links;
    }
}

/// <summary>A validated, displayable link result.</summary>
public sealed record ValidatedLink(string Url, string Host);

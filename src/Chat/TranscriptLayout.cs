/*
 * Lays out a chat transcript as positioned text runs for painting and link hit-testing. Build
 * stacks the messages vertically with gap between them. Each message has a header line, then body
 * text that Flow wraps to the width minus padding using the caller's measure function. Runs carry
 * absolute coordinates, so HitTestLink compares points against the same LineHeight that was used
 * during Build.
 */
namespace RemoteDesk.Agent.Chat;

public sealed record LayoutRun(string Text, int X, int Y, int Width, ChatLink? Link);

public sealed record LayoutMsg(
    ChatLine Line,
    int Top,
    int Height,
    string Header,
    int HeaderY,
    IReadOnlyList<LayoutRun> Runs);

public sealed class TranscriptLayout
{
    public IReadOnlyList<LayoutMsg> Messages { get; }
    public int TotalHeight { get; }
    public int LineHeight { get; }

    private TranscriptLayout(IReadOnlyList<LayoutMsg> msgs, int total, int lineHeight)
    {
        Messages = msgs;
        TotalHeight = total;
        LineHeight = lineHeight;
    }

    public static TranscriptLayout Build(IReadOnlyList<ChatLine> lines, int width, int lineHeight, int headerHeight, int pad, int gap, Func<string, int> measure)
    {
        var msgs = new List<LayoutMsg>(lines.Count);
        var y = gap;
        // Math.Max keeps the wrap width at least 1 even when padding swallows the width; for
        // example, width 20 with pad 12 gives 1.
        var maxW = Math.Max(1, width - 2 * pad);

        foreach (var line in lines)
        {
            var runs = new List<LayoutRun>();
            var textY = y + pad + headerHeight;
            // Flow returns the bottom of the last text line, so height runs from the message top
            // through pad, header and text to a closing pad; e.g. y 8, pad 6, header 16, one line
            // of 18: textY 30, Flow returns 48, height 48 − 8 + 6 = 46.
            var height = Flow(line, maxW, pad, textY, lineHeight, measure, runs) - y + pad;
            var header = line.FromOperator
                ? $"{(string.IsNullOrWhiteSpace(line.Name) ? "IT support" : line.Name)}  {line.Time:t}"
                : $"You  {line.Time:t}";

            msgs.Add(new LayoutMsg(line, y, height, header, y + pad, runs));
            y += height + gap;
        }

        return new TranscriptLayout(msgs, y, lineHeight);
    }

    public ChatLink? HitTestLink(int x, int y)
    {
        foreach (var m in Messages)
        {
            if (y < m.Top || y >= m.Top + m.Height)
            {
                continue;
            }

            foreach (var r in m.Runs)
            {
                if (r.Link is not null && x >= r.X && x < r.X + r.Width && y >= r.Y && y < r.Y + LineHeight)
                {
                    return r.Link;
                }
            }
        }

        return null;
    }

    private static int Flow(ChatLine line, int maxW, int originX, int top, int lh, Func<string, int> measure, List<LayoutRun> runs)
    {
        var text = line.Text;
        // Each character index maps to the index of the link covering it, or -1. Clamping keeps
        // out-of-range spans from throwing, and where spans overlap, later links overwrite earlier
        // ones.
        var links = new int[text.Length];
        Array.Fill(links, -1);
        for (var i = 0; i < line.Links.Count; i++)
        {
            var l = line.Links[i];
            for (var k = Math.Max(0, l.Start); k < Math.Min(text.Length, l.End); k++)
            {
                links[k] = i;
            }
        }

        var x = 0;
        var y = top;

        void NewLine()
        {
            x = 0;
            y += lh;
        }

        var start = 0;
        while (start < text.Length)
        {
            if (text[start] == '\n')
            {
                NewLine();
                start++;
                continue;
            }

            var isSpace = text[start] == ' ';
            var j = start + 1;
            // A token grows only while characters stay on the same side of the space/non-space
            // split and under the same link, so a link boundary always starts a new run.
            while (j < text.Length && text[j] != '\n' && (text[j] == ' ') == isSpace && links[j] == links[start])
            {
                j++;
            }

            var token = text.Substring(start, j - start);
            var linkRef = links[start] >= 0 ? line.Links[links[start]] : null;
            var w = measure(token);

            if (isSpace)
            {
                if (x == 0)
                {
                    start = j; // drop a space that lands at a wrapped line's start
                }
                else if (x + w > maxW)
                {
                    NewLine();
                    start = j; // and at a wrap boundary
                }
                else
                {
                    x += w;
                    start = j;
                }

                continue;
            }

            if (x > 0 && x + w > maxW)
            {
                NewLine();
            }

            if (w <= maxW)
            {
                runs.Add(new LayoutRun(token, originX + x, y, w, linkRef));
                x += w;
            }
            else
            {
                // A word wider than the whole line is split into pieces, each extended one
                // character at a time while it still fits after x.
                var pos = 0;
                while (pos < token.Length)
                {
                    var n = char.IsHighSurrogate(token[pos]) && pos + 1 < token.Length ? 2 : 1;
                    while (pos + n < token.Length && x + measure(token.Substring(pos, n + 1)) <= maxW)
                    {
                        n++;
                    }

                    if (pos + n < token.Length && char.IsHighSurrogate(token[pos + n - 1]) && n > 1)
                    {
                        n--; // mustn't split a surrogate pair
                    }

                    var piece = token.Substring(pos, n);
                    var pw = measure(piece);
                    // A piece that overflows mid-line forces a wrap and is recomputed from column
                    // 0; at x 0 the piece is placed even if it is too wide, so pos always
                    // advances.
                    if (x > 0 && x + pw > maxW)
                    {
                        NewLine();
                        continue;
                    }

                    runs.Add(new LayoutRun(piece, originX + x, y, pw, linkRef));
                    x += pw;
                    pos += n;

                    if (pos < token.Length)
                    {
                        NewLine();
                    }
                }
            }

            start = j;
        }

        // Adding lh turns the last line's top into its bottom.
        return y + lh;
    }
}

using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RemoteDesk.Agent.Chat;
using RemoteDesk.Agent.Helper;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// The user's chat window pieces: the consent self-test, the transcript's layout and link clicks,
/// and the chat window built with its tray icon (Windows Forms under Xvfb).
public class ChatUiTests
{
    private static ChatLine Line(long seq, string text, params ChatLink[] links) =>
        new(seq, true, "Ana", text, links, new DateTime(2026, 1, 2, 9, 30, 0));

    [Fact]
    public void Consenttest_passes()
    {
        var lines = new List<string>();
        Assert.True(ConsentSelfTest.Run(lines.Add) == 0, string.Join("\n", lines.Where(l => l.Contains("FAIL"))));
        Assert.Contains("CONSENTTEST: PASS", lines);
    }

    [Fact]
    public void Layout_wraps_words_splits_long_ones_and_keeps_links_on_every_piece()
    {
        var link = new ChatLink(0, 14, "https://a.example/", "a.example");
        // 10 px a character; width 112 and pad 6 leave 100 px, ten characters, a line.
        var layout = TranscriptLayout.Build(
            [Line(1, "hello world again"), Line(2, "abcdefghijklmn"), Line(3, "a\nb"), Line(4, "(https://x.example/)", new ChatLink(1, 19, "https://x.example/", "x.example"))],
            112, 18, 16, 6, 4, s => s.Length * 10);

        var m = layout.Messages;
        // Text starts at Top + pad + header; a wrapped space is dropped, so each word starts at pad.
        Assert.Equal([("hello", 6, 26), ("world", 6, 44), ("again", 6, 62)], m[0].Runs.Select(r => (r.Text, r.X, r.Y)));
        Assert.Equal((4, 82, 10, "Ana  " + new DateTime(2026, 1, 2, 9, 30, 0).ToString("t")), (m[0].Top, m[0].Height, m[0].HeaderY, m[0].Header));
        Assert.Equal(90, m[1].Top);
        Assert.Equal([("abcdefghij", 100), ("klmn", 40)], m[1].Runs.Select(r => (r.Text, r.Width)));
        Assert.Equal([m[2].Top + 22, m[2].Top + 40], m[2].Runs.Select(r => r.Y));
        // A link's edges end tokens, so the brackets stay plain; the 18-character link splits.
        Assert.Equal([("(", false), ("https://x.", true), ("example/", true), (")", false)], m[3].Runs.Select(r => (r.Text, r.Link is not null)));
        Assert.Equal(m[3].Top + m[3].Height + 4, layout.TotalHeight);

        var split = TranscriptLayout.Build([Line(1, "abcdefghijklmn", link)], 112, 18, 16, 6, 4, s => s.Length * 10);
        Assert.All(split.Messages[0].Runs, r => Assert.Same(link, r.Link));
    }

    [Fact]
    public void HitTestLink_finds_only_link_runs_within_their_line_box()
    {
        var link = new ChatLink(4, 22, "https://a.example/", "a.example");
        // Message 1: "see" at x 6..36, the link at 46..226, "ok" at 236; text row 26..44, band 4..50.
        var layout = TranscriptLayout.Build(
            [Line(1, "see https://a.example/ ok", link), Line(2, "https://b.example/")],
            1000, 18, 16, 6, 4, s => s.Length * 10);

        Assert.Same(link, layout.HitTestLink(46, 26));
        Assert.Null(layout.HitTestLink(50, 15));   // in the message's band, above the line box
        Assert.Null(layout.HitTestLink(10, 30));   // on plain text
    }

    [Fact]
    public void Transcript_scrolled_to_the_bottom_raises_LinkClicked_for_a_click_on_the_link()
    {
        var link = new ChatLink(5, 36, "https://support.example.com/t/42", "support.example.com");
        using var form = new Form { ClientSize = new Size(360, 240), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
        var transcript = new TranscriptControl { Dock = DockStyle.Fill };
        form.Controls.Add(transcript);
        form.Show();
        Application.DoEvents();
        var lines = Enumerable.Range(1, 12).Select(i => Line(i, "plain line " + i)).ToList();
        transcript.SetLines(lines);
        // Lines arriving at the bottom keep the view there: the last line, with the link, is in view.
        lines.Add(Line(13, "Open https://support.example.com/t/42 please", link));
        transcript.SetLines(lines);
        Application.DoEvents();

        var clicked = new List<ChatLink>();
        transcript.LinkClicked += clicked.Add;
        var onClick = typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var hits = new List<Point>();
        for (var y = 0; y < transcript.ClientSize.Height; y += 2)
            for (var x = 0; x < transcript.ClientSize.Width; x += 4)
            {
                var before = clicked.Count;
                onClick.Invoke(transcript, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);
                if (clicked.Count > before) hits.Add(new Point(x, y));
            }

        Assert.NotEmpty(hits);
        Assert.All(clicked, l => Assert.Same(link, l));
        // The link follows "Open " and sits in the last band, near the bottom of the view.
        Assert.True(hits.Min(p => p.X) > 30 && hits.Min(p => p.Y) > transcript.ClientSize.Height / 2, string.Join(" ", hits.Take(5)));
        onClick.Invoke(transcript, [new MouseEventArgs(MouseButtons.Right, 1, hits[0].X, hits[0].Y, 0)]);
        Assert.Equal(hits.Count, clicked.Count);

        // A shorter window keeps the view at the bottom.
        form.ClientSize = new Size(360, 160);
        Application.DoEvents();
        var bar = transcript.Controls.OfType<VScrollBar>().Single();
        Assert.Equal(bar.Maximum - bar.LargeChange + 1, bar.Value);
    }

    [Fact]
    public void Chat_window_with_its_tray_pops_up_on_a_new_message_and_reports_it_displayed()
    {
        var sent = new List<string>();
        var inbox = new ConcurrentQueue<byte[]>();
        using var tray = new TrayIcon();
        var form = new ChatForm(_ => { }, tray, sent.Add, inbox);
        try
        {
            inbox.Enqueue(Encoding.UTF8.GetBytes("{\"op\":\"open\",\"conv\":\"c1\",\"name\":\"Ana\",\"org\":\"Acme IT\"}"));
            inbox.Enqueue(Encoding.UTF8.GetBytes("{\"op\":\"msg\",\"seq\":7,\"text\":\"Hello, see https://support.example.com/t\",\"new\":true,"
                + "\"links\":[{\"s\":11,\"e\":40,\"url\":\"https://support.example.com/t\"}]}"));
            form.Drain();
            Application.DoEvents();

            Assert.True(form.Visible);
            Assert.Equal("Ana - Acme IT", form.Text);
            Assert.Contains("{\"op\":\"seen\",\"conv\":\"c1\",\"seq\":7,\"state\":\"displayed\"}", sent);
        }
        finally { form.Shutdown(); }
        Assert.True(form.IsDisposed);
    }
}

/*
 * Hosts the support chat window and connects it to a queue of incoming frame bytes and an outgoing
 * JSON callback. Drain passes each queued frame to the session model, whose change flags decide
 * whether the window is cleared, refreshed, given a dismissal timer or popped up. Seen and focus
 * reports are re-checked on a poll timer, on activation, on visibility changes and after unlock,
 * and a seen message goes out only when the model has one pending. Session lock events are posted
 * to the form's thread and hold popups back until unlock. Shutdown sets a flag that stops draining
 * and reporting, and lets Close get past the hide-on-close override.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

using RemoteDesk.Agent.Chat;

namespace RemoteDesk.Agent.Helper;

/// <summary>
/// The chat window through which IT support messages the user of this
/// computer: a title, a transcript, a notice line, a composer and a
/// disclosure line.
///
/// Incoming frames are queued in the inbox and applied by <see cref="Drain"/>;
/// a 1.5 s timer re-evaluates the seen/focus reports. Every handler runs
/// through <see cref="Safe"/>, so one failing handler is only logged.
/// </summary>
internal sealed class ChatForm : Form
{
    /// <summary>Delay before an ended conversation is dismissed.</summary>
    private static readonly TimeSpan EndedDismissAfter = TimeSpan.FromSeconds(10);

    private readonly Action<string> _log;
    private readonly TrayIcon? _tray;
    /// <summary>
    /// Every outgoing message goes through this callback: replies built by the model, seen reports
    /// and dismissals.
    /// </summary>
    private readonly Action<string> _sendJson;
    /// <summary>
    /// Shared with whatever fills it; only Drain takes frames out of it.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _inbox;
    private readonly ChatSessionModel _model = new(null);

    private readonly TranscriptControl _transcript = new() { Dock = DockStyle.Fill };
    private readonly Label _title = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Label _notice = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true,
        ForeColor = Color.FromArgb(140, 30, 30),
    };
    private readonly TextBox _input = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        MaxLength = ChatText.MaxReplyChars,
        ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = false,
    };
    private readonly Button _send = new() { Text = "Send", Dock = DockStyle.Right, Width = 72 };
    /// <summary>
    /// Re-runs EvaluateReports every 1.5 s, so changes that raise no form event, such as the input
    /// desktop check in WindowIsSeen, still get reported.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 1500 };
    /// <summary>
    /// Acts as a one-shot: OnEnded sets its interval and DismissNow stops it on the first tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _dismiss = new();
    /// <summary>
    /// How long a popped-up window stays topmost before DropTopmost clears the flag.
    /// </summary>
    private readonly System.Windows.Forms.Timer _topmost = new() { Interval = 8000 };
    private Font? _titleFont;
    private Icon? _icon;

    // Set while Popup shows the window, so showing it does not steal focus.
    private bool _noActivate;
    /// <summary>
    /// Changed only inside the BeginInvoke callback of OnSessionSwitch; while true, Popup defers
    /// and WindowIsSeen is false.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Records a popup held back by a lock; cleared by a popup that is shown or by a Cleared frame.
    /// </summary>
    private bool _pendingPopup;
    /// <summary>
    /// Lets PlaceOnce position the window only on its first showing, so a window the user moved
    /// keeps its place.
    /// </summary>
    private bool _placed;
    private bool _shuttingDown;

    /// <summary>
    /// WinForms reads this while the window is being shown; it is true only inside Popup's Show
    /// call.
    /// </summary>
    protected override bool ShowWithoutActivation => _noActivate;

    public ChatForm(
        Action<string> log,
        TrayIcon? tray,
        Action<string> sendJson,
        ConcurrentQueue<byte[]> inbox)
    {
        _log = log;
        _tray = tray;
        _sendJson = sendJson;
        _inbox = inbox;

        // Sizes in this constructor are written for 96 DPI and scaled to the actual DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont ?? DefaultFont;
        ClientSize = new Size(380, 480);
        MinimumSize = new Size(300, 360);
        // Manual start position is needed for the Location set in PlaceOnce to take effect.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        MaximizeBox = false;
        Text = "Messages from IT";

        _icon = LoadIcon();
        if (_icon is not null) Icon = _icon;
        // Two points larger and bold; the form owns this font and disposes it in Dispose.
        _titleFont = new Font(Font.FontFamily, Font.Size + 2f, FontStyle.Bold, Font.Unit);
        _title.Font = _titleFont;
        _title.Padding = new Padding(10, 0, 8, 0);
        _notice.Padding = new Padding(10, 0, 8, 0);

        var disclosureLabel = new Label
        {
            Text = "Messages in this window are visible to your IT provider.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            ForeColor = Color.FromArgb(90, 90, 90),
            Padding = new Padding(10, 0, 8, 0),
        };

        var composer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4) };
        // Docking is laid out from the last added control, so the button takes the right edge, the
        // 8 px spacer sits to its left and the input fills what remains.
        composer.Controls.Add(_input);
        composer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
        composer.Controls.Add(_send);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows: a 40 px title, the transcript taking all remaining height, a 24 px notice, a 76 px
        // composer and a 24 px disclosure.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.Controls.Add(_title, 0, 0);
        layout.Controls.Add(_transcript, 0, 1);
        layout.Controls.Add(_notice, 0, 2);
        layout.Controls.Add(composer, 0, 3);
        layout.Controls.Add(disclosureLabel, 0, 4);
        Controls.Add(layout);

        // Every UI callback goes through Safe, so an exception is logged and the message loop
        // keeps running.
        _send.Click += (_, _) => Safe(SendReply);
        _input.KeyDown += (_, e) =>
        {
            // Enter sends, Shift+Enter inserts a line.
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                // SuppressKeyPress keeps the Enter keystroke from reaching the text box.
                e.SuppressKeyPress = true;
                e.Handled = true;
                Safe(SendReply);
            }
        };
        _transcript.LinkClicked += l => Safe(() => OnLinkClicked(l));

        _poll.Tick += (_, _) => Safe(EvaluateReports);
        _dismiss.Tick += (_, _) => Safe(DismissNow);
        _topmost.Tick += (_, _) => Safe(DropTopmost);
        Activated += (_, _) => Safe(EvaluateReports);
        VisibleChanged += (_, _) => Safe(() => { EvaluateReports(); UpdateTray(); });
        // A static event keeps a reference to this form until Shutdown removes the handler.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // Polling starts while the window is still hidden; EvaluateReports returns at once while
        // the model is Initializing.
        _poll.Start();
        RefreshUi();
    }

    internal static Icon? LoadIcon()
    {
        try
        {
            // A missing resource yields a null stream and so a null icon; any load failure also
            // returns null and the form keeps its default icon.
            using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream("RemoteDesk.Agent.Helper.beltafen.ico");
            return stream is null ? null : new Icon(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Logs only the innermost exception's message and never rethrows.
    /// </summary>
    private void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _log("chat-ui: handler failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Applies the queued frames. Stops as soon as the window is shutting
    /// down; frames still queued then are not delivered.
    /// </summary>
    public void Drain()
    {
        // The flag is checked before each dequeue, so a Shutdown that runs from inside a handler
        // stops the loop at the next frame.
        while (!_shuttingDown && _inbox.TryDequeue(out var bytes))
            Safe(() => HandleFrame(bytes));
    }

    private void HandleFrame(byte[] bytes)
    {
        var change = _model.Apply(bytes);
        if (change == ChatChange.None) return;

        // A Cleared change is handled on its own: it cancels any pending dismissal and deferred
        // popup and skips the Ended, Popup and report steps.
        if (change.HasFlag(ChatChange.Cleared))
        {
            _dismiss.Stop();
            _pendingPopup = false;
            HideWindow();
            RefreshUi();
            UpdateTray();
            return;
        }

        // The UI is refreshed first, so the window shown or dismissed below already shows the new
        // state.
        RefreshUi();
        if (change.HasFlag(ChatChange.Ended)) OnEnded();
        if (change.HasFlag(ChatChange.Popup)) Popup();
        // Runs after Popup so a window that has just been shown counts as seen.
        EvaluateReports();
        UpdateTray();
    }

    /// <summary>Shows the window in the corner, topmost without
    /// activation, flashes the taskbar button and shows a tray balloon.
    /// Never activates the window; deferred while the session is
    /// locked.</summary>
    private void Popup()
    {
        if (_locked)
        {
            _pendingPopup = true;
            return;
        }
        _pendingPopup = false;
        if (!Visible)
        {
            PlaceOnce();
            // The finally block resets the flag even if Show throws, so a later Show from UserOpen
            // activates normally.
            _noActivate = true;
            try { Show(); }
            finally { _noActivate = false; }
            // Puts the window above others without activating, moving or resizing it; restarting
            // _topmost gives it a fresh 8 s.
            ChatNative.SetWindowPos(
                Handle,
                ChatNative.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                ChatNative.SWP_NOSIZE | ChatNative.SWP_NOMOVE | ChatNative.SWP_NOACTIVATE);
            _topmost.Stop();
            _topmost.Start();
        }

        // Flash only if our window is not the active one.
        if (ActiveForm != this) ChatNative.Flash(Handle);
        // Prefers the organisation, then the operator's name, and falls back to "IT support" when
        // both are blank.
        var name = string.IsNullOrWhiteSpace(_model.Org) ? _model.OperatorName : _model.Org;
        _tray?.ShowChatBalloon(
            "New message from " + (string.IsNullOrWhiteSpace(name) ? "IT support" : name),
            "Click to open the chat.");
    }

    private void DropTopmost()
    {
        _topmost.Stop();
        // Reading Handle without a created handle would create one; the guard avoids that.
        if (IsHandleCreated)
            ChatNative.SetWindowPos(
                Handle,
                ChatNative.HWND_NOTOPMOST,
                0,
                0,
                0,
                0,
                ChatNative.SWP_NOSIZE | ChatNative.SWP_NOMOVE | ChatNative.SWP_NOACTIVATE);
    }

    private void PlaceOnce()
    {
        if (_placed) return;
        _placed = true;
        // PrimaryScreen can be null, so the first screen's working area is used instead.
        var area = (Screen.PrimaryScreen?.WorkingArea) ?? Screen.AllScreens[0].WorkingArea;
        int margin;
        // 16 px at 96 DPI, scaled with the DPI: at 144 DPI this gives 16 * 144 / 96 = 24.
        using (var g = CreateGraphics()) margin = (int)Math.Round(16 * g.DpiX / 96);
        // Shrinks the window to fit small screens: with a 400 px high working area and a 16 px
        // margin, the height is capped at 368.
        var w = Math.Min(Width, area.Width - 2 * margin);
        var h = Math.Min(Height, area.Height - 2 * margin);
        Size = new Size(w, h);
        // Bottom-right, clamped into the working area.
        Location = new Point(area.Right - w - margin, area.Bottom - h - margin);
    }

    /// <summary>Opens and focuses the live conversation.</summary>
    public void UserOpen()
    {
        Safe(() =>
        {
            // An Initializing conversation has nothing to show, so the call does nothing.
            if (_model.Phase == ChatPhase.Initializing) return;
            PlaceOnce();
            // Cleared so that Show activates the window, unlike in Popup.
            _noActivate = false;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            // The input gets focus only when the composer is enabled.
            if (_input.Enabled) _input.Focus();
            EvaluateReports();
            UpdateTray();
        });
    }

    // ────────────────────────────────────────────────────────── dismissal

    private void HideWindow()
    {
        _topmost.Stop();
        if (Visible) Hide();
    }

    private void OnEnded()
    {
        if (Visible)
        {
            _dismiss.Stop();
            // 10 seconds, so 10000 ms.
            _dismiss.Interval = (int)EndedDismissAfter.TotalMilliseconds;
            _dismiss.Start();
        }
        else
            DismissNow();
    }

    /// <summary>Hides the window, resets the conversation and reports
    /// the dismissal.</summary>
    private void DismissNow()
    {
        _dismiss.Stop();
        // ConvId is read before Reset so the dismissal message names the conversation that was
        // just hidden; no message is sent when it is null.
        var conv = _model.ConvId;
        HideWindow();
        _model.Reset();
        RefreshUi();
        UpdateTray();
        if (conv is not null)
            _sendJson(JsonSerializer.Serialize(new { op = "dismissed", conv }));
    }

    // ────────────────────────────────────────────────────────── reports

    /// <summary>Seen means visible, not minimized, unlocked and on the
    /// default input desktop; focused additionally means the window is
    /// active or holds the focus.</summary>
    private bool WindowIsSeen =>
        Visible
        && WindowState != FormWindowState.Minimized
        && !_locked
        && ChatNative.InputDesktopIsDefault();

    private void EvaluateReports()
    {
        if (_shuttingDown || _model.Phase == ChatPhase.Initializing) return;
        var seen = WindowIsSeen;
        // Focused can only be true when the window is also seen.
        var focused = seen && (ActiveForm == this || ContainsFocus);
        if (!_model.HasPendingReports(seen, focused)) return;
        // Each pending report becomes one "seen" message carrying its conversation, sequence
        // number and state.
        foreach (var report in _model.TakeSeenReports(seen, focused))
            _sendJson(JsonSerializer.Serialize(new { op = "seen", conv = report.Conv, seq = report.Seq, state = report.State }));
        UpdateTray();
    }

    private void UpdateTray() =>
        _tray?.SetChatState(_model.Phase != ChatPhase.Initializing, _model.UnreadCount);

    // ────────────────────────────────────────────────────────── session

    /// <summary>Lock and disconnect events defer popups and suppress
    /// seen reports; unlock and connect events show a deferred popup and
    /// re-evaluate the reports.</summary>
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        try
        {
            var lockEvent = e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect;
            var unlockEvent = e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.SessionLogon or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect;
            // Other switch reasons leave the lock state as it is.
            if (!lockEvent && !unlockEvent) return;
            // The update is posted to the form's thread; without a live handle the event is
            // dropped, and any exception here is swallowed.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(() => Safe(() =>
                    {
                        // An unlock or connect event sets this false, then shows a deferred popup
                        // and re-checks the reports.
                        _locked = lockEvent;
                        if (_locked) return;
                        if (_pendingPopup) Popup();
                        EvaluateReports();
                    }));
            }
        }
        catch
        {
        }
    }

    // ────────────────────────────────────────────────────────── UI

    private void RefreshUi()
    {
        Text = _model.Phase == ChatPhase.Initializing ? "Messages from IT" : _model.Title;
        // The title label stays empty until the conversation leaves Initializing.
        _title.Text = _model.Phase == ChatPhase.Initializing ? "" : _model.Title;
        _transcript.SetLines(_model.Lines);
        var enabled = _model.ComposerEnabled;
        _input.Enabled = enabled;
        _send.Enabled = enabled;
        // Draft text is thrown away whenever the conversation is not Open.
        if (_model.Phase != ChatPhase.Open) _input.Clear();
        // A model notice takes priority over the composer hint; both use the same line.
        _notice.Text = _model.Notice.Length > 0 ? _model.Notice : _model.ComposerHint;
        // Red for an ended conversation or a notice, grey for a plain hint.
        _notice.ForeColor = _model.Phase == ChatPhase.Ended || _model.Notice.Length > 0
            ? Color.FromArgb(140, 30, 30)
            : Color.FromArgb(90, 90, 90);
    }

    private void SendReply()
    {
        // A null result means there is nothing to send, and the typed text is kept.
        var json = _model.BuildReply(_input.Text);
        if (json is null) return;
        _sendJson(json);
        // The input is cleared only after the reply has been handed to the send callback.
        _input.Clear();
    }

    private void OnLinkClicked(ChatLink link)
    {
        // The link is as untrusted as the message body: re-check it here.
        if (!ChatLinkPolicy.TryValidate(link.Url, out var validated) || validated is null)
        {
            _log("chat-ui: link refused by policy");
            return;
        }
        // The link opens only after the user confirms the validated address.
        if (LinkConfirm.Ask(this, validated)) LinkConfirm.Launch(validated.Url, _log);
    }

    // ────────────────────────────────────────────────────────── close/shutdown

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close only hides the window; the conversation stays
        // alive. Shutdown() closes the window for real.
        if (!_shuttingDown && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideWindow();
            UpdateTray();
            return;
        }
        // Closes for any reason other than a user close, and also for a user close once shutdown
        // has started.
        base.OnFormClosing(e);
    }

    /// <summary>Teardown: releases the session subscription and the
    /// timers, clears the tray chat state, then closes and disposes the
    /// window. Once started, <see cref="Drain"/> and the report
    /// evaluation stop.</summary>
    public void Shutdown()
    {
        // Set first, so Drain and EvaluateReports stop and OnFormClosing lets the Close below go
        // through.
        _shuttingDown = true;
        // Each teardown step that may throw has its own guard, so the timers, Close and Dispose
        // still run.
        try { SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
        _poll.Stop();
        _dismiss.Stop();
        _topmost.Stop();
        try { _tray?.SetChatState(false, 0); } catch { }
        Close();
        Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timers, title font and icon belong to this form and are released with it.
            _poll.Dispose();
            _dismiss.Dispose();
            _topmost.Dispose();
            _titleFont?.Dispose();
            _icon?.Dispose();
        }
        base.Dispose(disposing);
    }
}

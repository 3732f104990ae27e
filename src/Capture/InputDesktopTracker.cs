using System.Runtime.InteropServices;
using RemoteDesk.Agent.Native;

namespace RemoteDesk.Agent.Capture;

/// <summary>
/// Desktop-follow logic for a capture worker. It keeps state that must only
/// ever be touched by its own worker thread (the worker keeps this object as a
/// field and calls these methods from the worker thread), so it needs no
/// locking. Logging is injected so the same tracker serves different log files.
/// </summary>
public sealed class InputDesktopTracker : IDisposable
{
    private const string DefaultDesktop = "Default";
    private const string SecureDesktopName = "Winlogon";
    private const uint DesktopAccess = 0x000000A1;

    private readonly Action<string> _log;
    // When set, only the Winlogon secure desktop may be attached; any other
    // input desktop detaches the worker.
    private readonly bool _acceptSecureOnly;
    /// <summary>
    /// These flags log a condition once until it changes, because the worker retries on every call.
    /// </summary>
    private bool _deniedLogged;
    private bool _nonLiveLogged;
    // Worker THREAD state only (never read off the worker thread):
    private nint _attached = IntPtr.Zero;   // null, or this worker's OpenInputDesktop handle
    private nint _original = IntPtr.Zero;   // worker thread's original desktop (for restore)
    private string _name = "";              // name of the current desktop

    public InputDesktopTracker(Action<string> log, bool acceptSecureOnly = false)
    {
        _log = log;
        _acceptSecureOnly = acceptSecureOnly;
    }

    public string CurrentDesktopName => _name.Length != 0 ? _name : DefaultDesktop;

    /// <summary>True while the current desktop is the secure desktop.</summary>
    public bool IsSecureDesktop => _name.Equals(SecureDesktopName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Snapshot the worker thread's original desktop and start tracking. Worker thread only.</summary>
    public void BindToCurrentThread()
    {
        // The original desktop is restored before closing, since CloseDesktop fails while this
        // thread is still assigned to that desktop.
        if (_attached != IntPtr.Zero)
        {
            if (_original != IntPtr.Zero) DesktopNative.SetThreadDesktop(_original);
            DesktopNative.CloseDesktop(_attached);
            _attached = IntPtr.Zero;
        }
        _original = DesktopNative.GetThreadDesktop(DesktopNative.GetCurrentThreadId());
        _name = ""; _deniedLogged = false; _nonLiveLogged = false;
        EnsureThreadOnInputDesktop();
    }

    /// <summary>
    /// Worker thread only. Returns true when the attached desktop changed.
    /// </summary>
    public bool EnsureThreadOnInputDesktop()
    {
        var hDesktop = DesktopNative.OpenInputDesktop(0, false, DesktopAccess);
        if (hDesktop == IntPtr.Zero)
        {
            if (!_deniedLogged)
            {
                _log($"desktop-follow: OpenInputDesktop(access=0x{DesktopAccess:X8}) denied (err {Marshal.GetLastWin32Error()}) — staying on '{CurrentDesktopName}', will retry");
                _deniedLogged = true;
            }
            return false; // no access right: keep the current desktop
        }
        // Cleared so that a later denial after a success is logged again.
        _deniedLogged = false;

        // A null name becomes empty, which CurrentDesktopName reports as Default.
        var shown = DesktopNative.GetDesktopName(hDesktop) ?? "";
        // In secure-only mode any other desktop drops an existing attachment. Returns true only if
        // it was attached before.
        if (_acceptSecureOnly && !shown.Equals(SecureDesktopName, StringComparison.OrdinalIgnoreCase))
        {
            DesktopNative.CloseDesktop(hDesktop);
            if (_attached != IntPtr.Zero)
            {
                if (_original != IntPtr.Zero) DesktopNative.SetThreadDesktop(_original);
                nint stale = _attached;
                _attached = IntPtr.Zero;
                _name = shown;
                DesktopNative.CloseDesktop(stale);
                _log($"desktop-follow(secure): input desktop -> '{(shown.Length == 0 ? DefaultDesktop : shown)}' (non-secure) — worker detached, idling (no capture)");
                return true;
            }
            _name = shown;
            return false;
        }
        // The name comparison ignores case. The same desktop means no reattach, so the fresh
        // handle is closed.
        if (_attached != IntPtr.Zero
            && shown.Equals(_name, StringComparison.OrdinalIgnoreCase))
        {
            DesktopNative.CloseDesktop(hDesktop);
            return false;
        }

        // Choose only a LIVE interactive desktop. Validate the candidate BEFORE
        // attach, then verify the worker thread's view after attach.
        var windows = DesktopNative.CountDesktopWindows(hDesktop);
        // Secure-only mode skips the window-count liveness check.
        if (!_acceptSecureOnly
            && (!windows.Ok || windows.Count == 0))
        {
            if (!_nonLiveLogged)
            {
                _log($"desktop-follow: candidate input desktop name='{shown}' " +
                    $"handle={Handle(hDesktop)} windows-ok={windows.Ok} " +
                    $"windows-count={windows.Count} windows-err={windows.Err}");
                _log($"desktop-follow: rejected non-live input desktop name='{shown}' windows-count={windows.Count} (worker remains on '{CurrentDesktopName}')");
                _nonLiveLogged = true;
            }
            DesktopNative.CloseDesktop(hDesktop);
            return false;
        }

        if (!_nonLiveLogged)
        {
            _log($"desktop-follow: candidate input desktop name='{shown}' " +
                $"handle={Handle(hDesktop)} windows-ok={windows.Ok} " +
                $"windows-count={windows.Count} windows-err={windows.Err}");
        }

        // Remember where to go back to if the attached desktop turns out not
        // to be live; a failed attach leaves the worker untouched.
        var restore = _attached != IntPtr.Zero ? _attached : _original;
        // On failure the thread and _attached are unchanged, so only the new handle is closed.
        if (!DesktopNative.SetThreadDesktop(hDesktop))
        {
            _log($"desktop-follow: SetThreadDesktop('{shown}') failed (err {Marshal.GetLastWin32Error()}) — staying on '{CurrentDesktopName}'");
            DesktopNative.CloseDesktop(hDesktop);
            return false;
        }

        nint attachedShellWindow = GdiNative.GetShellWindow();
        nint attachedForeground = GdiNative.GetForegroundWindow();
        // A Default desktop with no shell window is treated as not live even after attach
        // succeeds.
        if (shown.Equals(DefaultDesktop, StringComparison.OrdinalIgnoreCase)
            && attachedShellWindow == IntPtr.Zero)
        {
            // Cleared so restoreError reflects only this restore call. It reads 0 when there is
            // nothing to restore.
            Marshal.SetLastPInvokeError(0);
            bool restored = restore != IntPtr.Zero && DesktopNative.SetThreadDesktop(restore);
            int restoreError = Marshal.GetLastPInvokeError();
            if (!_nonLiveLogged)
            {
                _log($"desktop-follow: rejected attached Default without shell window " +
                    $"windows-count={windows.Count} foreground-window={Handle(attachedForeground)} " +
                    $"restore-ok={restored} restore-err={restoreError}");
            }
            _nonLiveLogged = true;
            // The new handle is closed only once the thread has left it.
            if (restored) DesktopNative.CloseDesktop(hDesktop);
            return false;
        }

        // Attached and verified as a live interactive desktop — release the old handle.
        var prev = _name;
        var old = _attached;
        // The new handle is recorded before the old one is closed, and the thread is already off
        // the old desktop.
        _attached = hDesktop;
        _name = shown;
        _nonLiveLogged = false;
        if (old != IntPtr.Zero) DesktopNative.CloseDesktop(old);
        // The first successful bind, where the previous name was empty, returns false. Going from
        // 'Winlogon' to 'Default' returns true.
        var changed = prev.Length > 0;
        _log($"desktop-follow: LIVE desktop verified name='{shown}' " +
            $"windows-count={windows.Count} shell-window={Handle(attachedShellWindow)} " +
            $"foreground-window={Handle(attachedForeground)}; worker attached");
        _log(changed
            ? $"desktop-follow: input desktop '{prev}' -> '{shown}' (worker thread reattached)"
            : $"desktop-follow: worker thread bound to input desktop '{shown}'");
        return changed;
    }

    /// <summary>Release handles. Call from the owning worker thread's finally.</summary>
    public void Dispose()
    {
        // The thread must move back to its original desktop before the attached handle can be
        // closed.
        if (_attached != IntPtr.Zero)
        {
            if (_original != IntPtr.Zero) DesktopNative.SetThreadDesktop(_original);
            DesktopNative.CloseDesktop(_attached);
            _attached = IntPtr.Zero;
        }
        _original = IntPtr.Zero;
    }

    private static string Handle(nint value) => $"0x{value.ToInt64():X}";
}

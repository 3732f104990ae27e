/*
 * Chooses a screen capturer and reports a readable label for it through the out parameter. Remote
 * sessions always get a GdiCapturer built with the log and a true flag; other sessions try DXGI,
 * and any constructor exception yields a GdiCapturer with no log and a false flag.
 */
namespace RemoteDesk.Agent.Capture;

public static class CapturerFactory
{
    public static ICapturer CreateForSession(bool isRemote, Action<string> log, out string which)
    {
        if (isRemote)
        {
            which = "System.Drawing CopyFromScreen (RDP rights-acquired Default desktop)";
            log("capturer: RDP session -> System.Drawing Graphics.CopyFromScreen with fresh per-frame Bitmap/Graphics on a rights-acquired Default-desktop worker (DXGI Desktop Duplication bypassed)");
            return new GdiCapturer(log, true);
        }

        return Create(log, out which);
    }

    public static ICapturer Create(Action<string> log, out string which)
    {
        // Prefer DXGI Desktop Duplication, falling back to GDI if it can't initialise.
        try
        {
            var dxgi = new DxgiCapturer(log);
            which = "DXGI";
            log("capturer: DXGI (Desktop Duplication)");
            return dxgi;
        }
        catch (Exception e)
        {
            // The innermost exception's message goes into both the returned label and the log
            // line.
            var msg = e.GetBaseException().Message;
            which = "GDI (DXGI unavailable: " + msg + ")";
            log("capturer: DXGI unavailable (" + msg + ") — falling back to GDI (CopyFromScreen)");
            return new GdiCapturer(null, false);
        }
    }
}

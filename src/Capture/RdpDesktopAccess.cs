namespace RemoteDesk.Agent.Capture;

// Shell: arrives with issue 7.
internal static class RdpDesktopAccess
{
    public static int RunBootstrap(Action<string> log) => throw new NotImplementedException("issue 7: RdpDesktopAccess");
}

// Shell: arrives with issue 7. Logs nothing until then, since the GDI capturer calls it on its capture thread.
internal static class RdpDesktopDiagnostics
{
    public static void LogThreadSnapshot(Action<string> log, string tag, bool includeProcessCommandLine) { }
}

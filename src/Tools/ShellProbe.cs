namespace RemoteDesk.Agent.Tools;

// Shell: arrives with issue 5.
internal static class ShellProbe
{
    public static int Run(Action<string> log) => throw new NotImplementedException("issue 5: ShellProbe");
}

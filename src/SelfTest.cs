namespace RemoteDesk.Agent;

// Shell: arrives with issue 7.
internal static class SelfTest
{
    public static int Run(Action<string> log) => throw new NotImplementedException("issue 7: SelfTest");
}

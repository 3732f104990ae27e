namespace RemoteDesk.Agent.Helper;

// Shell: arrives with issue 6.
internal static class IpcSelfTest
{
    public static Task<int> RunAsync(Action<string> log) => throw new NotImplementedException("issue 6: IpcSelfTest");
    public static Task<int> RunClientAsync(string[] args) => throw new NotImplementedException("issue 6: IpcSelfTest");
}

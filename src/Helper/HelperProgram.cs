namespace RemoteDesk.Agent.Helper;

// Shell: the user helper arrives with issue 6.
internal static class HelperProgram
{
    public static Task<int> RunAsync(string[] args, CancellationToken ct) => throw new NotImplementedException("issue 6: HelperProgram");
}

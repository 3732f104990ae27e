namespace RemoteDesk.Agent.Media;

// Shell: the secure helper arrives with issue 7.
internal static class SecureHelperProgram
{
    public static Task<int> RunAsync(string[] args, CancellationToken ct) => throw new NotImplementedException("issue 7: SecureHelperProgram");
}

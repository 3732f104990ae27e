namespace RemoteDesk.Agent.Service;

// Shell: the service host arrives with issue 3.
internal static class AgentHost
{
    public static Task<int> RunAsync(string[] args) => throw new NotImplementedException("issue 3: AgentHost");
}

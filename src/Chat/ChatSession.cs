namespace RemoteDesk.Agent.Chat;

/// <summary>One outbound server message: its JSON plus optional ack information.</summary>
public sealed record ServerOut(string Json, long AckSeq = 0, int AckState = 0, string? ReplyCmid = null);

/// <summary>Side effects produced by the chat state machine for the caller to carry out.</summary>
public sealed class ChatEffects
{
    public bool ArmCloseTimer { get; set; }
    public bool CancelCloseTimer { get; set; }
    /// <summary>
    /// Both lists start empty, so a caller can iterate them without null checks.
    /// </summary>
    public List<string> ToHelper { get; } = new();
    public List<ServerOut> ToServer { get; } = new();
}

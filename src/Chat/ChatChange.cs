namespace RemoteDesk.Agent.Chat;

/// <summary>What a model update changed, for the window to redraw only that.</summary>
[Flags]
public enum ChatChange
{
    None = 0,
    Header = 1,
    Transcript = 2,
    Ended = 4,
    Popup = 8,
    Cleared = 16,
}

/// <summary>The conversation's phase. None (no conversation yet) is the default; the window calls it Initializing.</summary>
public enum ChatPhase
{
    None = 0,
    Initializing = None,
    Open,
    Ended,
}

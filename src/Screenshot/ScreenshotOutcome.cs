namespace RemoteDesk.Agent.Screenshot;

/// <summary>Resultado de uma tentativa de screenshot avulso (lado hub): estado limpo ou falha categorizada.</summary>
public sealed record ScreenshotOutcome(bool Ok, string? Error, string? Reason, string? DataJson)
{
    /// <summary>
    /// A gate state is a successful answer, and DataJson carries only that state.
    /// </summary>
    public static ScreenshotOutcome State(string state) => new(true, null, null, "{\"state\":\"" + state + "\"}");

    public static ScreenshotOutcome Fail(string reason, string? detail = null) =>
        new(false, ScreenshotReason.Error(reason, detail), reason, null);
}

namespace RemoteDesk.Agent.Screenshot;

/// <summary>The session facts the gate decides on: a user logged on, the session locked, the secure desktop showing.</summary>
public sealed record ScreenshotFacts(bool UserPresent, bool Locked, bool SecureDesktop);

/// <summary>One screenshot request: its id, the long-edge cap of each image, the JPEG quality, and whether the user is told.</summary>
public sealed record ScreenshotRequest(string Id, int MaxDim, int Quality, bool Notice);

/// <summary>One captured monitor: its desktop rect, the size it was encoded at, and the JPEG.</summary>
public sealed record ShotMonitor(int Id, int X, int Y, int W, int H, bool Primary, int OutW, int OutH, byte[] Jpeg);

/// <summary>The helper's capture: a state (<see cref="ScreenshotState"/>), whether the notice was shown, and the monitors.</summary>
public sealed record ShotResult(string State, bool NoticeShown, string? Display, IReadOnlyList<ShotMonitor> Monitors);

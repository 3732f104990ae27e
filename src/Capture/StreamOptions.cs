namespace RemoteDesk.Agent.Capture;

/// <summary>
/// Tunables of a <see cref="ScreenSession"/>. MaxLongEdge 0 means no downscale cap and TargetMbps 0 no
/// byte budget; the fps and quality pairs are the ceilings and floors the adaptive sender moves between.
/// </summary>
public sealed class StreamOptions
{
    public int MaxLongEdge { get; set; }
    public double TargetMbps { get; set; }
    public int MaxFps { get; set; } = 12;
    public int MinFps { get; set; } = 4;
    public int MaxQuality { get; set; } = (int)ScreenSession.DefaultStreamQuality;
    public int MinQuality { get; set; } = (int)ScreenSession.MinStreamQuality;

    /// <summary>A copy the sender can use: fps at least 1 with the floor under the ceiling, JPEG qualities
    /// within 1–100 with the floor under the ceiling, no negative cap or budget.</summary>
    public StreamOptions Sanitized()
    {
        int maxFps = Math.Clamp(MaxFps, 1, 60);
        int maxQuality = Math.Clamp(MaxQuality, 1, 100);
        return new StreamOptions
        {
            MaxLongEdge = Math.Max(0, MaxLongEdge),
            TargetMbps = double.IsNaN(TargetMbps) || TargetMbps < 0 ? 0 : TargetMbps,
            MaxFps = maxFps,
            MinFps = Math.Clamp(MinFps, 1, maxFps),
            MaxQuality = maxQuality,
            MinQuality = Math.Clamp(MinQuality, 1, maxQuality),
        };
    }
}

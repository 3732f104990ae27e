using RemoteDesk.Agent.Capture;
using Xunit;

namespace RemoteDesk.Agent.Tests;

public class StreamOptionsTests
{
    [Fact]
    public void Sanitized_leaves_values_the_sender_can_use()
    {
        // fps is raised to at least 1 and quality clamped to 1..100. A negative long edge and a
        // NaN rate become 0.
        var o = new StreamOptions { MaxFps = 0, MinFps = 0, MaxQuality = 500, MinQuality = -3, MaxLongEdge = -1, TargetMbps = double.NaN }.Sanitized();
        Assert.Equal((1, 1, 100, 1, 0, 0.0), (o.MaxFps, o.MinFps, o.MaxQuality, o.MinQuality, o.MaxLongEdge, o.TargetMbps));

        // A minimum above its maximum is lowered to that maximum.
        var inverted = new StreamOptions { MaxFps = 10, MinFps = 30, MaxQuality = 40, MinQuality = 70 }.Sanitized();
        Assert.Equal((10, 10, 40, 40), (inverted.MaxFps, inverted.MinFps, inverted.MaxQuality, inverted.MinQuality));

        var kept = new StreamOptions { MaxFps = 12, MinFps = 4, TargetMbps = 2.0, MaxLongEdge = 1920 }.Sanitized();
        Assert.Equal((12, 4, 2.0, 1920), (kept.MaxFps, kept.MinFps, kept.TargetMbps, kept.MaxLongEdge));
    }
}

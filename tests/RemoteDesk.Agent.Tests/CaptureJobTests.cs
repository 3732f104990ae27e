using RemoteDesk.Agent;
using RemoteDesk.Agent.Capture;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// The capture jobs, through the program's own code: streamtest, desktopfollowtest, dxgiprobe and the
/// capturer the factory picks on this machine.
public class CaptureJobTests
{
    [Fact]
    public async Task Streamtest_passes_its_six_scenarios()
    {
        var lines = new List<string>();
        int rc = await StreamSelfTest.RunAsync(lines.Add);
        // On failure, only the FAIL lines are shown.
        Assert.True(rc == 0, string.Join("\n", lines.Where(l => l.Contains("FAIL"))));
        Assert.Contains(lines, l => l.Contains("STREAMTEST: PASS"));
    }

    [Fact]
    public void Desktopfollowtest_passes()
    {
        var lines = new List<string>();
        Assert.Equal(0, DesktopFollowSelfTest.Run(lines.Add));
        Assert.Contains(lines, l => l.Contains("DESKTOPFOLLOWTEST: PASS"));
    }

    [Fact]
    public void Dxgiprobe_finds_no_adapter_and_the_factory_falls_back_to_gdi()
    {
        var lines = new List<string>();
        // The stub DXGI factory enumerates no adapters, so the probe returns 1.
        Assert.Equal(1, DxgiProbe.Run(lines.Add));
        Assert.Contains(lines, l => l.Contains("no DXGI adapters enumerated"));

        var log = new List<string>();
        // With DXGI unusable the factory picks GDI; `which` names the choice and the reason.
        using var capturer = CapturerFactory.Create(log.Add, out var which);
        Assert.IsType<GdiCapturer>(capturer);
        Assert.StartsWith("GDI (DXGI unavailable: ", which);
        Assert.Contains(log, l => l.Contains("falling back to GDI"));
    }
}

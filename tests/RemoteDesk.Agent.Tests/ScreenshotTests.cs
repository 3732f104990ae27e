using System.Text.Json;
using RemoteDesk.Agent.Screenshot;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// The rules the screenshot job rests on: the gate, the request parser and the relay's refusals.
public class ScreenshotTests
{
    [Fact]
    public void Where_several_facts_hold_the_gate_answers_no_user_then_the_secure_desktop_before_the_lock()
    {
        // A false first fact decides before the other two. With all three true, secure_desktop
        // wins over the lock.
        Assert.Equal("no_user", ScreenshotGate.Decide(new ScreenshotFacts(false, true, true)));
        Assert.Equal("secure_desktop", ScreenshotGate.Decide(new ScreenshotFacts(true, true, true)));
    }

    [Fact]
    public void The_parser_needs_an_id_and_clamps_size_and_quality()
    {
        ScreenshotRequest? Parse(string json) => ScreenshotRequestParser.Parse(JsonDocument.Parse(json).RootElement);
        // Defaults: maxDim 1920, quality 70, notice on.
        Assert.Equal(new ScreenshotRequest("r1", 1920, 70, true), Parse("{\"requestId\":\"r1\"}"));
        // "id" is accepted in place of "requestId". maxDim 5 is raised to 320 and quality 100 is
        // lowered to 90.
        Assert.Equal(new ScreenshotRequest("r2", 320, 90, false), Parse("{\"id\":\"r2\",\"maxDim\":5,\"quality\":100,\"notice\":false}"));
        Assert.Null(Parse("{\"maxDim\":800}"));
        // An id of 65 characters is refused.
        Assert.Null(Parse("{\"requestId\":\"" + new string('x', 65) + "\"}"));

        // Going through the pipe JSON and back must give the same request.
        var pipe = JsonDocument.Parse(ScreenshotRequestParser.ToPipeJson(Parse("{\"requestId\":\"r3\",\"maxDim\":800}")!)).RootElement;
        Assert.Equal(new ScreenshotRequest("r3", 800, 70, true), ScreenshotRequestParser.Parse(pipe));
    }

    [Fact]
    public async Task The_relay_refuses_busy_rate_limited_timed_out_and_helperless_requests()
    {
        long now = 0;
        bool helper = true;
        // nowMs is injected, so the 5 s interval is checked without waiting. Replies time out
        // after 300 ms.
        var relay = new ScreenshotRelay(_ => Task.FromResult(helper), () => new ScreenshotFacts(true, false, false), _ => { },
            replyTimeout: TimeSpan.FromMilliseconds(300), minInterval: TimeSpan.FromSeconds(5), nowMs: () => now);
        var req = new ScreenshotRequest("a", 800, 70, false);

        // Left unanswered, this one times out; while it is pending, b is refused as busy.
        var first = relay.CaptureAsync(req, CancellationToken.None);
        Assert.Equal("busy", (await relay.CaptureAsync(req with { Id = "b" }, CancellationToken.None)).Reason);
        Assert.Equal("capture_timeout", (await first).Reason);

        now = 1000;
        // 1000 ms after the last request is still inside the 5 s interval.
        Assert.Equal("rate_limited", (await relay.CaptureAsync(req, CancellationToken.None)).Reason);

        now = 6000;
        var replied = relay.CaptureAsync(req, CancellationToken.None);
        // "bogus" is no state the relay knows, so the reply is refused.
        relay.OnHelperFrame(new Frame(FrameType.ShotReply, 0, ScreenshotResponse.ToPipeReply("a", new ShotResult("bogus", false, null, Array.Empty<ShotMonitor>()))));
        Assert.Equal("bad_helper_reply", (await replied).Reason);

        now = 12000;
        helper = false;
        // Having no helper is a successful answer that carries state no_helper, not an error.
        var none = await relay.CaptureAsync(req, CancellationToken.None);
        Assert.True(none.Ok);
        Assert.Equal("{\"state\":\"no_helper\"}", none.DataJson);
    }
}

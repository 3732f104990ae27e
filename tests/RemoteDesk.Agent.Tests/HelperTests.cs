using System.Text;
using System.Text.Json;
using RemoteDesk.Agent.Chat;
using RemoteDesk.Agent.Helper;
using RemoteDesk.Agent.Screenshot;
using RemoteDesk.Agent.Service;
using Xunit;

namespace RemoteDesk.Agent.Tests;

/// The user helper's jobs: the pipe, chat between the broker and the helper's model, screenshots.
public class HelperTests
{
    [Fact]
    public async Task Ipctest_passes()
    {
        var lines = new List<string>();
        Assert.Equal(0, await IpcSelfTest.RunAsync(lines.Add));
        Assert.Contains("IPCTEST: PASS", lines.Last());
    }

    [Fact]
    public async Task Chat_reaches_the_helpers_model_and_its_reply_and_receipts_reach_the_broker()
    {
        using var rig = new AgentRig();
        rig.StartAgent();
        // The agent's own helper attaches first; this client then takes its place as the user helper.
        rig.WaitForAgent(l => l.Contains("pipe: user helper attached"));
        using var helper = await HelperPipe.ConnectAsync("user", 5000, CancellationToken.None);
        // The hello frame is what makes the agent treat this connection as the user helper.
        await helper.SendAsync(ChatFrame("{\"op\":\"hello\"}"), CancellationToken.None);
        // after: 1 skips the first match, so this waits for a second attach line, the one for this
        // client.
        rig.WaitForAgent(l => l.Contains("pipe: user helper attached"), after: 1);

        var model = new ChatSessionModel();
        rig.Send("Chat", "{\"op\":\"open\",\"conv\":\"c1\",\"name\":\"Alice\",\"org\":\"Acme\"}");
        rig.Send("Chat", "{\"op\":\"msg\",\"conv\":\"c1\",\"seq\":1,\"text\":\"Hello there\",\"new\":true}");
        // The open frame and others come before the message, so frames are applied until the line
        // shows up.
        while (!model.Lines.Any(l => l.Text == "Hello there"))
            model.Apply((await helper.ReceiveAsync(CancellationToken.None))!.Value.Payload.Span);
        Assert.Equal("Alice - Acme", model.Title);
        // The delivered ack reaches the broker once the message is at the helper, before any read
        // receipt.
        Assert.Contains("\"state\":\"delivered\"", rig.WaitForBroker(l => l.StartsWith("<- Chat") && l.Contains("\"op\":\"ack\"")));

        // Reports taken with the window visible and in front must reach the broker as read.
        foreach (var seen in model.TakeSeenReports(visible: true, foreground: true))
            await helper.SendAsync(ChatFrame(JsonSerializer.Serialize(new { op = "seen", conv = seen.Conv, seq = seen.Seq, state = seen.State })), CancellationToken.None);
        Assert.Contains("\"state\":\"read\"", rig.WaitForBroker(l => l.StartsWith("<- Chat") && l.Contains("\"state\":\"read\"")));

        await helper.SendAsync(ChatFrame(model.BuildReply("Thanks!")!), CancellationToken.None);
        var reply = TunnelTests.Json(rig.WaitForBroker(l => l.StartsWith("<- Chat") && l.Contains("\"op\":\"reply\"")));
        Assert.Equal("Thanks!", reply.GetProperty("text").GetString());
        // The agent stamps the reply with this process's user name.
        Assert.Equal(Environment.UserName, reply.GetProperty("winUser").GetString());

        // The broker's ack echoes the reply's cmid at seq 2. Only after it does the model show the
        // reply as the user's own line.
        rig.Send("Chat", $"{{\"op\":\"ack\",\"conv\":\"c1\",\"cmid\":\"{reply.GetProperty("cmid").GetString()}\",\"seq\":2}}");
        while (!model.Lines.Any(l => l.Text == "Thanks!" && !l.FromOperator))
            model.Apply((await helper.ReceiveAsync(CancellationToken.None))!.Value.Payload.Span);
    }

    [Fact]
    public void A_late_line_below_a_full_transcript_is_dropped_and_the_rest_of_the_sync_applies()
    {
        var core = new ChatRelayCore(() => DateTime.UtcNow, () => "user", _ => { });
        core.OnServerFrame(Encoding.UTF8.GetBytes("{\"op\":\"open\",\"conv\":\"c1\"}"));
        // seq 2..51 makes 50 lines, a full transcript as the counts below show.
        for (int seq = 2; seq <= 51; seq++)
            core.OnServerFrame(Encoding.UTF8.GetBytes($"{{\"op\":\"msg\",\"conv\":\"c1\",\"seq\":{seq},\"text\":\"m\"}}"));
        var fx = core.OnServerFrame(Encoding.UTF8.GetBytes("{\"op\":\"sync\",\"conv\":{\"id\":\"c1\",\"status\":\"open\"},\"messages\":"
            + "[{\"seq\":1,\"text\":\"late\",\"new\":true},{\"seq\":52,\"text\":\"next\",\"new\":true}]}"));
        // Only seq 52 is added: the count stays 50, the last seq becomes 52, and the one unseen
        // line is "next", because the late seq 1 was dropped.
        Assert.Equal((50, 52L, 1), (core.MessageCount, core.LastSeq, core.UnseenCount));
        Assert.Contains(fx.ToHelper, j => j.Contains("\"next\""));
        Assert.DoesNotContain(fx.ToHelper, j => j.Contains("\"late\""));
    }

    [Fact]
    public void A_screenshot_comes_back_from_the_helper_the_interval_refuses_the_next_and_a_killed_helper_returns()
    {
        using var rig = new AgentRig();
        rig.StartAgent();
        rig.WaitForAgent(l => l.Contains("pipe: user helper attached"));
        // maxDim 640 caps the long edge, and the other side follows the ratio. For example,
        // 1024x768 gives 640x480.
        rig.Send("Tool", "{\"tool\":\"screenshot\",\"requestId\":\"s1\",\"maxDim\":640,\"notice\":false}", "channel=2");
        var data = TunnelTests.Json(rig.WaitForBroker(l => l.StartsWith("<- Tool ch=2") && l.Contains("\"requestId\":\"s1\""))).GetProperty("data");
        var monitor = data.GetProperty("monitors")[0];
        var screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
        Assert.Equal((screen.Width, screen.Height), (monitor.GetProperty("w").GetInt32(), monitor.GetProperty("h").GetInt32()));
        using (var jpeg = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String(monitor.GetProperty("jpegB64").GetString()!))))
            Assert.Equal((640, (int)Math.Round(640.0 * screen.Height / screen.Width)), (jpeg.Width, jpeg.Height));
        // A blank screen capture is reported as black rather than failing.
        Assert.Contains(data.GetProperty("state").GetString(), new[] { "ok", "black" });

        // s2 comes right after s1, inside the minimum interval.
        rig.Send("Tool", "{\"tool\":\"screenshot\",\"requestId\":\"s2\"}", "channel=2");
        Assert.Contains("rate_limited", rig.WaitForBroker(l => l.StartsWith("<- Tool ch=2") && l.Contains("\"requestId\":\"s2\"")));

        // A helper that exits is started again (the relay's no_helper answer meanwhile is ScreenshotTests').
        System.Diagnostics.Process.Start("pkill", "-f -- \"RemoteDesk.Agent.exe --helper$\"")!.WaitForExit();
        rig.WaitForAgent(l => l.Contains("pipe: user helper detached"));
        rig.WaitForAgent(l => l.Contains("pipe: user helper attached"), after: 1);
    }

    private static Frame ChatFrame(string json) => new(FrameType.Chat, 0, Encoding.UTF8.GetBytes(json));
}

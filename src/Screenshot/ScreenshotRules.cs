using System.Text.Json;

namespace RemoteDesk.Agent.Screenshot;

/// <summary>The states a screenshot answers with; only <see cref="Ok"/> and <see cref="Black"/> carry images.</summary>
public static class ScreenshotState
{
    public const string Ok = "ok";
    public const string Black = "black";
    public const string NoUser = "no_user";
    public const string Locked = "locked";
    public const string SecureDesktop = "secure_desktop";
    public const string NoHelper = "no_helper";

    private static readonly string[] Known = { Ok, Black, NoUser, Locked, SecureDesktop, NoHelper };

    public static bool IsKnown(string? state) => state != null && Array.IndexOf(Known, state) >= 0;

    public static bool HasImages(string state) => state == Ok || state == Black;
}

/// <summary>Reason codes of a failed screenshot and the text the operator sees.</summary>
public static class ScreenshotReason
{
    public static string? Error(string reasonCode, string? detail)
    {
        string text = reasonCode switch
        {
            "capture_failed" => "the screen could not be captured",
            "busy" => "another screenshot is in progress",
            "rate_limited" => "screenshots are requested too often; try again shortly",
            "capture_timeout" => "the user's session did not answer in time",
            "bad_helper_reply" => "the user's session sent an invalid reply",
            "bad_request" => "the screenshot request is invalid",
            "unavailable" => "screenshots are turned off on this device",
            _ => "screenshot failed (" + reasonCode + ")",
        };
        return string.IsNullOrEmpty(detail) ? text : text + ": " + detail;
    }
}

public static class ScreenshotLimits
{
    /// <summary>How long the service waits for the helper's reply.</summary>
    public static readonly TimeSpan ServiceReplyTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The shortest time between two screenshots' starts.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(5);

    public const int DefaultMaxDim = 1920, MinMaxDim = 320, MaxMaxDim = 3840;
    public const int DefaultQuality = 70, MinQuality = 30, MaxQuality = 90;

    /// <summary>The largest JPEG of one monitor, so that eight, base64-encoded (a third larger), fit in one
    /// helper reply of at most 8 MiB with room left for the JSON around them.</summary>
    public const int MaxJpegBytes = 768 * 1024 - 4096;
}

public static class ScreenshotGate
{
    /// <summary>A state that answers without a capture, or null when the session may be captured.</summary>
    public static string? Decide(ScreenshotFacts facts)
    {
        if (!facts.UserPresent) return ScreenshotState.NoUser;
        if (facts.SecureDesktop) return ScreenshotState.SecureDesktop;
        if (facts.Locked) return ScreenshotState.Locked;
        return null;
    }
}

public static class ScreenshotRequestParser
{
    /// <summary>Reads {requestId|id, maxDim, quality, notice}; null without a usable id. Out-of-range sizes are clamped.</summary>
    public static ScreenshotRequest? Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        string? id = Str(root, "requestId") ?? Str(root, "id");
        if (string.IsNullOrEmpty(id) || id.Length > 64) return null;
        int maxDim = Math.Clamp(Int(root, "maxDim") ?? ScreenshotLimits.DefaultMaxDim, ScreenshotLimits.MinMaxDim, ScreenshotLimits.MaxMaxDim);
        int quality = Math.Clamp(Int(root, "quality") ?? ScreenshotLimits.DefaultQuality, ScreenshotLimits.MinQuality, ScreenshotLimits.MaxQuality);
        bool notice = !root.TryGetProperty("notice", out var n) || n.ValueKind != JsonValueKind.False;
        return new ScreenshotRequest(id, maxDim, quality, notice);
    }

    public static byte[] ToPipeJson(ScreenshotRequest req) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["id"] = req.Id, ["maxDim"] = req.MaxDim, ["quality"] = req.Quality, ["notice"] = req.Notice,
        });

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : null;
}

public static class ScreenshotSizing
{
    /// <summary>Scales (w, h) so that the long edge equals maxDim, keeping the aspect ratio; each side at least 1.</summary>
    public static (int, int) FitLongEdge(int w, int h, int maxDim)
    {
        int longEdge = Math.Max(w, h);
        if (longEdge <= 0 || maxDim <= 0) return (Math.Max(1, w), Math.Max(1, h));
        double scale = (double)maxDim / longEdge;
        return (Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)));
    }
}

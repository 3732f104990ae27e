/*
 * Builds and validates the JSON exchanged with the helper over the pipe. ToData turns a ShotResult
 * into a data object, either state-only or per-monitor with base64 JPEG. ToPipeReply and
 * ToPipeFailure wrap that, or a reason, with the id and ok flag as UTF-8 JSON. TryParseHelperReply
 * checks such a payload on the receiving side and yields a HelperReply that keeps data as raw JSON
 * text.
 */
using System.Text.Json;

namespace RemoteDesk.Agent.Screenshot;

public static class ScreenshotResponse
{
    /// <summary>Monta o <c>data</c> do ShotResult (estados e monitores). Compartilhado pelo modo-avulso e pelo relay.</summary>
    public static Dictionary<string, object?> ToData(ShotResult r)
    {
        var d = new Dictionary<string, object?> { ["state"] = r.State };
        // States without images include noticeShown only when it is true.
        if (!ScreenshotState.HasImages(r.State))
        {
            if (r.NoticeShown) d["noticeShown"] = true;
            return d;
        }
        d["noticeShown"] = r.NoticeShown;
        if (r.Display != null) d["display"] = r.Display;
        // Each monitor carries its geometry, primary flag, output size and JPEG bytes as base64.
        d["monitors"] = r.Monitors.Select(m => new Dictionary<string, object?>
        {
            ["id"] = m.Id, ["x"] = m.X, ["y"] = m.Y, ["w"] = m.W, ["h"] = m.H,
            ["primary"] = m.Primary, ["outW"] = m.OutW, ["outH"] = m.OutH,
            ["jpegB64"] = Convert.ToBase64String(m.Jpeg),
        }).ToList();
        return d;
    }

    public static byte[] ToPipeReply(string id, ShotResult result) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["id"] = id,
            ["ok"] = true,
            ["data"] = ToData(result),
        });

    public static byte[] ToPipeFailure(string id, string reasonCode, string? detail = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["id"] = id,
            ["ok"] = false,
            ["reason"] = reasonCode,
            ["error"] = ScreenshotReason.Error(reasonCode, detail),
        });

    /// <summary>
    /// DataJson holds the raw data object for ok replies and is null for failures.
    /// </summary>
    public sealed record HelperReply(string Id, bool Ok, string? Reason, string? Error, string? DataJson);

    /// <summary>Dado <c>data</c> de estado-só (capture echo do requestId nunca vem no avulso; relay injeta).</summary>
    public static Dictionary<string, object?> FailureData(string reasonCode) =>
        new() { ["reason"] = reasonCode };

    /// <summary>
    /// Desserializa e valida uma reply do helper. <c>id</c> nao-vazio (ate 64 chars),
    /// <c>state</c> sempre conhecido, <c>monitors</c> array (<c>maxMonitors</c>), so-estado sem ids/imagens,
    /// jpegB64 de avulso tratado depois pelo parser do hub (decodifica/checa). Nunca lanca.
    /// </summary>
    public static bool TryParseHelperReply(ReadOnlyMemory<byte> payload, out HelperReply? reply)
    {
        reply = null;
        try
        {
            // Empty payloads and payloads above 8 MiB are rejected before parsing.
            if (payload.Length == 0 || payload.Length > 8 * 1024 * 1024) return false;
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            string? id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null;
            // The id must be a string of 1 to 64 characters, or the reply is rejected.
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;

            // Anything other than a literal true, such as a missing key, false or the string
            // "true", is treated as a failure reply. It is still accepted, so the waiting request
            // gets its reason.
            if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
            {
                // A missing reason defaults to capture_failed. The reason is cut to 32 characters
                // and the error to 200.
                string reason = root.TryGetProperty("reason", out var rEl) && rEl.ValueKind == JsonValueKind.String ? rEl.GetString()! : "capture_failed";
                string? error = root.TryGetProperty("error", out var eEl) && eEl.ValueKind == JsonValueKind.String ? eEl.GetString() : null;
                reply = new HelperReply(id, false, Clip(reason, 32), Clip(error, 200), null);
                return true;
            }
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return false;

            string? state = data.TryGetProperty("state", out var sEl) && sEl.ValueKind == JsonValueKind.String ? sEl.GetString() : null;
            if (!ScreenshotState.IsKnown(state)) return false;

            bool img = ScreenshotState.HasImages(state!);
            if (data.TryGetProperty("monitors", out var mons))
            {
                // At most 8 monitors. State-only states allow no monitors key or an empty array,
                // and image states require the key.
                if (mons.ValueKind != JsonValueKind.Array || mons.GetArrayLength() > 8) return false;
                if (!img && mons.GetArrayLength() > 0) return false;
            }
            else if (img) return false;

            // Fields inside data beyond state and the monitors count are not checked here.
            reply = new HelperReply(id, true, null, null, data.GetRawText());
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Cuts to the first max characters, e.g. a 40-character reason keeps its first 32.
    /// </summary>
    private static string? Clip(string? s, int max) => s is null || s.Length <= max ? s : s[..max];
}

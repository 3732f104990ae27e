using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesk.Agent.Service;

/// An enrollment file that is not found, unreadable, malformed or of the wrong version.
public sealed class EnrollmentFileException : Exception
{
    public EnrollmentFileException(string message) : base(message) { }
}

/// Enrollment file downloaded from the console: broker URL, one-time token and optional
/// certificate pin.
public sealed class EnrollmentFile
{
    public const string FileName = "remotedesk-agent.rdenroll";

    public const int SupportedVersion = 1;

    [JsonPropertyName("v")] public int Version { get; set; }

    [JsonPropertyName("server")] public string? Server { get; set; }

    [JsonPropertyName("enrollToken")] public string? EnrollToken { get; set; }

    /// <c>null</c>/omitted/whitespace-only in the file is the explicit "no pin — trust the OS root store"
    /// signal (a public broker with a real CA-issued cert), returned as <c>null</c>. Separators
    /// (`:`, `-`, whitespace) are stripped; a value that IS set must then be 64 hex chars (SHA-256)
    /// or 40 hex chars (legacy SHA-1).
    [JsonPropertyName("serverCertThumbprint")] public string? ServerCertThumbprint { get; set; }

    /// <exception cref="EnrollmentFileException">Missing/empty path target, not valid
    /// JSON, missing required fields, or an unsupported <c>v</c>.</exception>
    public static EnrollmentFile Parse(string path)
    {
        if (!File.Exists(path))
        {
            throw new EnrollmentFileException("enrollment file not found: " + path);
        }

        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            throw new EnrollmentFileException($"cannot read enrollment file {path}: {ex.GetBaseException().Message}");
        }

        EnrollmentFile? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<EnrollmentFile>(json, JsonOpts);
        }
        catch (JsonException ex)
        {
            throw new EnrollmentFileException(
                $"enrollment file {path} is not valid JSON ({ex.Message}). " +
                $"Re-download it from the console (Agents tab) — do not edit it by hand.");
        }

        if (parsed == null)
        {
            throw new EnrollmentFileException($"enrollment file {path} is empty.");
        }

        if (parsed.Version != SupportedVersion)
        {
            throw new EnrollmentFileException(
                $"enrollment file {path} has unsupported version {parsed.Version} " +
                $"(this agent understands v={SupportedVersion}). Update the agent or re-download the file.");
        }

        // `server` must be the broker BASE URL — e.g. wss://host[:port].
        parsed.Server = parsed.Server?.Trim();
        if (string.IsNullOrWhiteSpace(parsed.Server))
        {
            throw new EnrollmentFileException($"enrollment file {path} is missing the \"server\" URL.");
        }
        parsed.Server = ValidateAndNormalizeServer(parsed.Server, path);

        // `enrollToken` must be 16-256 hex characters. Reject anything else here rather than
        // burn a one-time token against an immediate hello reject.
        parsed.EnrollToken = parsed.EnrollToken?.Trim();
        if (string.IsNullOrWhiteSpace(parsed.EnrollToken))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path} is missing the \"enrollToken\". Enrollment tokens are " +
                $"one-time and short-lived — mint a fresh one in the console (Agents tab) and re-download the file.");
        }
        int tokenLength = parsed.EnrollToken.Length;
        if (tokenLength < 16 || tokenLength > 256 ||
            !parsed.EnrollToken.All(Uri.IsHexDigit))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path}: \"enrollToken\" must be 16-256 hexadecimal characters. " +
                $"Mint a fresh token in the console (Agents tab) and re-download the file — do not edit it by hand.");
        }

        // `serverCertThumbprint`: null/omitted/whitespace → the operator's explicit "no pin" signal for
        // a public broker with a real CA-issued cert. A VALUE must normalise to 64 hex chars (SHA-256)
        // or 40 hex chars (legacy SHA-1).
        if (string.IsNullOrWhiteSpace(parsed.ServerCertThumbprint))
        {
            parsed.ServerCertThumbprint = null;
        }
        else
        {
            string normalizedPin = new string(
                parsed.ServerCertThumbprint!
                    .Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-')
                    .ToArray());
            string pin = normalizedPin.All(Uri.IsHexDigit) ? normalizedPin : "";
            if (pin.Length != 64 && pin.Length != 40)
            {
                throw new EnrollmentFileException(
                    $"enrollment file {path}: \"serverCertThumbprint\" must be a 64-char SHA-256 hex string (or " +
                    $"40-char legacy SHA-1), or null for a public/CA-issued server.");
            }
            parsed.ServerCertThumbprint = pin;
        }
        return parsed;
    }

    /// Validate `server` is a wss:// (or ws:// for dev) HOST[:port] BASE URL and return it normalized
    /// to `scheme://host[:port]` (scheme lower-cased). Allows no path other than "/", "/ws/agent"
    /// or "/ws/agent/" (any case), all of which are dropped.
    private static string ValidateAndNormalizeServer(string server, string path)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out Uri? uri))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path}: \"server\" is not a valid absolute URL (got \"{server}\").");
        }
        if (!string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path}: \"server\" must be a wss:// URL (ws:// is allowed for dev only); got \"{server}\".");
        }
        if (string.IsNullOrEmpty(uri.Host))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path}: \"server\" has no host (got \"{server}\").");
        }
        // Credentials in the URL are rejected rather than silently stripped.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path}: \"server\" must not contain credentials (user:pass@) — got \"{server}\".");
        }
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path}: \"server\" must not contain a query or fragment (got \"{server}\").");
        }
        string absolutePath = uri.AbsolutePath;
        if (absolutePath != "" && absolutePath != "/" &&
            !string.Equals(absolutePath, "/ws/agent", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(absolutePath, "/ws/agent/", StringComparison.OrdinalIgnoreCase))
        {
            throw new EnrollmentFileException(
                $"enrollment file {path}: \"server\" must be the broker base URL (wss://host[:port], " +
                $"no path — /ws/agent is appended automatically); got path \"{absolutePath}\".");
        }
        return uri.Scheme.ToLowerInvariant() + "://" + uri.Authority;
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };
}

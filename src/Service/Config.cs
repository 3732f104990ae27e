using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteDesk.Agent.Capture;

namespace RemoteDesk.Agent.Service;

/// Persisted config (config.json in the data dir)
public sealed class Config
{
    /// Default broker URL.
    /// Overridable via `--server` on the CLI or `REMOTEDESK_SERVER` in the env.
    public const string DefaultServer = "ws://localhost:8020";

    [JsonPropertyName("server")] public string Server { get; set; } = DefaultServer;

    [JsonPropertyName("allowSelfSigned")] public bool AllowSelfSigned { get; set; }

    /// Pinned server certificate thumbprint; null means no pin.
    [JsonPropertyName("serverCertThumbprint")] public string? ServerCertThumbprint { get; set; }

    /// One-time enrollment token (DPAPI-wrapped on disk).
    [JsonPropertyName("enrollToken")] public string? EnrollToken { get; set; }

    /// Device secret (DPAPI-wrapped on disk).
    [JsonPropertyName("deviceSecret")] public string? DeviceSecret { get; set; }

    /// Stream tunables (resolution, frame rate, quality).
    [JsonPropertyName("stream")] public StreamSettings? Stream { get; set; }

    /// Secure desktop switch (enabled when absent).
    [JsonPropertyName("secureDesktop")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SecureDesktopSettings? SecureDesktop { get; set; }

    /// Control elevated windows switch (enabled when absent).
    [JsonPropertyName("controlElevated")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ControlElevatedSettings? ControlElevated { get; set; }

    /// Secure live session switch (enabled when absent).
    [JsonPropertyName("secureLiveSession")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SecureLiveSessionSettings? SecureLiveSession { get; set; }

    /// Media (live video) switch (enabled when absent).
    [JsonPropertyName("media")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MediaSettings? Media { get; set; }

    /// Screenshot switch (enabled when absent).
    [JsonPropertyName("screenshot")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScreenshotSettings? Screenshot { get; set; }

    /// <summary>
    /// Only an explicit false disables a capability. A missing section, or one without "enabled",
    /// counts as on.
    /// </summary>
    [JsonIgnore]
    public bool SecureDesktopEnabled => SecureDesktop?.Enabled ?? true;

    [JsonIgnore]
    public bool ControlElevatedEnabled => ControlElevated?.Enabled ?? true;

    [JsonIgnore]
    public bool SecureLiveSessionEnabled => SecureLiveSession?.Enabled ?? true;

    [JsonIgnore]
    public bool MediaEnabled => Media?.Enabled ?? true;

    [JsonIgnore]
    public bool ScreenshotEnabled => Screenshot?.Enabled ?? true;

    // ── Persistence ──────────────────────────────────────────────────────────────────────
    // Deliberately a PLAIN property bag round-tripped with System.Text.Json. Readers stay
    // lenient and just fall back to defaults.
    //
    // Windows identity (machine-scoped file in ProgramData)
    // DeviceSecret and EnrollToken are SENSITIVE credentials — they live in this file,
    // so they're DPAPI *LocalMachine*-protected at the file-I/O boundary (load decrypts,
    // save encrypts; the in-memory Config always holds plaintext). Every other field is
    // non-secret. See Dpapi.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string Dir
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("REMOTEDESK_AGENT_DATA");
            if (!string.IsNullOrWhiteSpace(env))
            {
                return env;
            }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RemoteDesk");
        }
    }

    public static string FilePath => Path.Combine(Dir, "config.json");

    /// Load the config file; a missing or unreadable file yields defaults.
    public static Config Load(Action<string>? log = null)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                Config? cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath), JsonOpts);
                if (cfg != null)
                {
                    if (string.IsNullOrWhiteSpace(cfg.Server))
                    {
                        cfg.Server = DefaultServer;
                    }
                    // a corrupted record drops the secret (clean re-enrol) rather than presenting
                    // ciphertext.
                    cfg.DeviceSecret = Dpapi.Unprotect(cfg.DeviceSecret);
                    // The token follows the same rule: an unprefixed value loads as is, and a
                    // wrapped one that won't unwrap becomes null.
                    cfg.EnrollToken = Dpapi.Unprotect(cfg.EnrollToken);
                    return cfg;
                }
            }
        }
        catch (Exception ex)
        {
            // Any read or parse error ends here. The defaults carry no credentials, and the
            // unreadable file stays until the next Save overwrites it.
            log?.Invoke($"config: cannot read {FilePath}: {ex.Message} — using defaults");
        }
        return new Config();
    }

    /// <summary>Write the config atomically, DPAPI-wrapping the credentials. An identity-less
    /// save never blanks a deviceSecret the file already holds: the stored credentials are
    /// kept instead.</summary>
    public void Save(Action<string>? log = null)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Blank values are written as they are. Protect passes an already-wrapped value
            // through, so nothing is ever wrapped twice.
            string? secretOut = string.IsNullOrWhiteSpace(DeviceSecret) ? DeviceSecret : Dpapi.Protect(DeviceSecret);
            string? tokenOut = string.IsNullOrWhiteSpace(EnrollToken) ? EnrollToken : Dpapi.Protect(EnrollToken);
            // Only when both credentials are blank in memory, the stored values are read back as
            // they sit on disk, still wrapped, and written out unchanged. A save from a fresh,
            // never-loaded Config therefore cannot erase an enrolled identity.
            if (string.IsNullOrWhiteSpace(DeviceSecret) && string.IsNullOrWhiteSpace(EnrollToken))
            {
                (string? diskSecret, string? diskToken) = ReadStoredCredentials();
                if (!string.IsNullOrWhiteSpace(diskSecret))
                {
                    secretOut = diskSecret;
                    tokenOut = diskToken;
                    log?.Invoke("config: REFUSING to blank an existing on-disk deviceSecret on an " +
                                "identity-less save — preserving the enrolled credential (in-memory " +
                                "secret was empty)");
                }
            }
            // Serialize a copy, so the wrapped values never replace the plaintext this instance
            // holds; callers keep using it after the save.
            var onDisk = new Config
            {
                Server = Server,
                AllowSelfSigned = AllowSelfSigned,
                ServerCertThumbprint = ServerCertThumbprint,
                DeviceSecret = secretOut,
                EnrollToken = tokenOut,
                Stream = Stream,
                SecureDesktop = SecureDesktop,
                ControlElevated = ControlElevated,
                SecureLiveSession = SecureLiveSession,
                Media = Media,
                Screenshot = Screenshot,
            };
            WriteAtomic(FilePath, JsonSerializer.Serialize(onDisk, JsonOpts));
        }
        catch (Exception ex)
        {
            log?.Invoke("config: cannot write " + FilePath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the raw on-disk values without unwrapping them. A missing, unreadable or malformed
    /// file gives (null, null), and the save then goes ahead with the blank values.
    /// </summary>
    private static (string? secret, string? token) ReadStoredCredentials()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return (null, null);
            }
            Config? disk = JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath), JsonOpts);
            return (disk?.DeviceSecret, disk?.EnrollToken);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Write to path.tmp, force it to disk, then swap it in, so a reader or a crash sees either the
    /// old file or the whole new one. FileMode.Create truncates a tmp file left by an earlier
    /// failed write.
    /// </summary>
    private static void WriteAtomic(string path, string contents)
    {
        string tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false)))
        {
            sw.Write(contents);
            sw.Flush();
            // StreamWriter.Flush only reaches the FileStream buffer; flushToDisk pushes the data
            // through the OS cache before the swap.
            fs.Flush(flushToDisk: true);
        }
        // File.Replace needs an existing destination, so the first save moves the tmp file into
        // place instead.
        if (File.Exists(path))
        {
            File.Replace(tmp, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tmp, path);
        }
    }

    /// Resolve the agent WebSocket URL: no trailing slash and always the /ws/agent suffix.
    public static string ResolveServerUrl(Config cfg, string? explicitServer)
    {
        // Precedence runs explicit argument, then REMOTEDESK_SERVER, then the file, then
        // DefaultServer, skipping whitespace-only values. The last fallback is non-blank, so the
        // result is never null.
        string server = FirstNonBlank(explicitServer, Environment.GetEnvironmentVariable("REMOTEDESK_SERVER"),
                                      cfg.Server, DefaultServer)!;
        server = server.TrimEnd('/');
        if (!server.EndsWith("/ws/agent", StringComparison.OrdinalIgnoreCase))
        {
            server += "/ws/agent";
        }
        return server;
    }

    private static string? FirstNonBlank(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return null;
    }
}

public sealed class SecureDesktopSettings
{
    /// <summary>
    /// Defaults to true, so "secureDesktop": {} deserializes as enabled. The other switch classes
    /// follow the same rule.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

public sealed class ControlElevatedSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

public sealed class SecureLiveSessionSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

public sealed class MediaSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

public sealed class ScreenshotSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

/// Tunables for the screenshot stream; an unset knob falls back to the
/// capture pipeline's default.
public sealed class StreamSettings
{
    [JsonPropertyName("maxLongEdge")] public int? MaxLongEdge { get; set; }

    [JsonPropertyName("targetMbps")] public double? TargetMbps { get; set; }

    [JsonPropertyName("maxFps")] public int? MaxFps { get; set; }

    [JsonPropertyName("minFps")] public int? MinFps { get; set; }

    [JsonPropertyName("maxQuality")] public int? MaxQuality { get; set; }

    [JsonPropertyName("minQuality")] public int? MinQuality { get; set; }

    /// Build the capture-pipeline options, taking each unset knob from
    /// <see cref="StreamOptions"/> defaults first, then sanitizing.
    public StreamOptions ToOptions()
    {
        var defaults = new StreamOptions();
        var options = new StreamOptions
        {
            MaxLongEdge = MaxLongEdge ?? defaults.MaxLongEdge,
            TargetMbps = TargetMbps ?? defaults.TargetMbps,
            MaxFps = MaxFps ?? defaults.MaxFps,
            MinFps = MinFps ?? defaults.MinFps,
            MaxQuality = MaxQuality ?? defaults.MaxQuality,
            MinQuality = MinQuality ?? defaults.MinQuality,
        };
        // Defaults are filled in before Sanitized runs, so it always sees a complete set of
        // values.
        return options.Sanitized();
    }
}

/// Reads and applies the feature flags held in the config file. A flag disables its
/// capability only when <c>enabled</c> is an explicit <c>false</c>.
internal static class ConfigManager
{
    /// <summary>
    /// These are the only names ApplySet accepts. "screenshot" is not among them, so config-set
    /// cannot change it and ResolveEffective does not report it.
    /// </summary>
    public static readonly string[] FlagNames = { "secureDesktop", "controlElevated", "secureLiveSession", "media" };

    private const string ServiceName = "RemoteDeskAgent";
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(2);

    /// Current effective value of each flag, from the config file (absent → enabled).
    public static object ResolveEffective(Action<string>? log = null)
    {
        Config cfg = Config.Load(log);
        return new
        {
            secureDesktop = cfg.SecureDesktopEnabled,
            controlElevated = cfg.ControlElevatedEnabled,
            secureLiveSession = cfg.SecureLiveSessionEnabled,
            media = cfg.MediaEnabled,
        };
    }

    /// <summary>Validate + persist a <c>config-set</c> payload. Returns <c>(ok, message)</c>;
    /// the caller owns the ack envelope and the response write. A config-set whose payload
    /// is missing/empty or names an unknown flag FAILS rather than being treated as a
    /// no-op — otherwise the console's consent could succeed against a stale agent or
    /// typo'd flag names.</summary>
    public static (bool ok, string? message) ApplySet(
        IReadOnlyDictionary<string, bool> flags, Config cfg, Action<string>? log = null)
    {
        if (flags.Count == 0)
        {
            return (false, "no flags provided");
        }
        // Every key is checked before any is applied, so a request with one unknown name leaves
        // cfg untouched.
        foreach (string key in flags.Keys)
        {
            if (Array.IndexOf(FlagNames, key) < 0)
            {
                return (false, "unknown flag '" + key + "'");
            }
        }
        try
        {
            foreach (KeyValuePair<string, bool> kv in flags)
            {
                Apply(cfg, kv.Key, kv.Value);
            }
            // Save logs and swallows its own errors, so the reload check below is what turns a
            // failed write into a failure result.
            cfg.Save(log);

            // Verify the effective config reflects the request — reload to prove the flags
            // actually landed.
            Config reloaded = Config.Load(log);
            foreach (KeyValuePair<string, bool> kv in flags)
            {
                if (Resolve(reloaded, kv.Key) != kv.Value)
                {
                    return (false, "config write did not persist");
                }
            }
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.GetBaseException().Message);
        }
    }

    /// Schedule a detached restart of the service so new flags take effect. Best-effort.
    public static void ScheduleRestart(Action<string> log)
    {
        try
        {
            // A failure here does not undo the saved flags; they take effect on the next service
            // restart.
            ServiceRestarter.RestartDetached(ServiceName, RestartDelay, log);
        }
        catch (Exception ex)
        {
            log("config: could not spawn the detached restarter (" + ex.GetBaseException().Message +
                ") — new flags apply on the next service restart");
        }
    }

    private static void Apply(Config cfg, string name, bool enabled)
    {
        switch (name)
        {
            case "secureDesktop":
                // Store a new section with an explicit value, so re-enabling writes "enabled":
                // true rather than removing the section.
                cfg.SecureDesktop = new SecureDesktopSettings { Enabled = enabled };
                break;
            case "controlElevated":
                cfg.ControlElevated = new ControlElevatedSettings { Enabled = enabled };
                break;
            case "secureLiveSession":
                cfg.SecureLiveSession = new SecureLiveSessionSettings { Enabled = enabled };
                break;
            case "media":
                cfg.Media = new MediaSettings { Enabled = enabled };
                break;
        }
    }

    private static bool Resolve(Config cfg, string name) => name switch
    {
        "secureDesktop" => cfg.SecureDesktopEnabled,
        "controlElevated" => cfg.ControlElevatedEnabled,
        "secureLiveSession" => cfg.SecureLiveSessionEnabled,
        "media" => cfg.MediaEnabled,
        _ => false,
    };
}

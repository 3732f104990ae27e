using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// Client-side certificate-validation policy for the tunnel connect path
/// (<see cref="TunnelClient"/>): CA validation of the server cert by default, with
/// optional certificate pinning.
///
/// Policy (see <see cref="Validate"/>):
///  - pinned thumbprint configured → the presented cert's thumbprint (SHA-256 for a
///    64-character pin, SHA-1 otherwise) MUST equal it, exactly. This is the deliberate
///    opt-in path for self-signed / internal-CA servers and it bypasses the OS trust
///    chain — on purpose, because the operator has pinned the exact certificate out of band.
///  - no pinned thumbprint + <c>allowSelfSigned=false</c> → strict CA validation; anything
///    wrong with the chain rejects the connection.
///  - no pinned thumbprint + <c>allowSelfSigned=true</c> → opt-in compatibility mode that
///    tolerates ONE broad but bounded class of failure: an untrusted chain (the
///    self-signed shape). A name mismatch, an expired / not-yet-valid certificate, or a
///    missing certificate still rejects — "self-signed" must mean "signed by someone we
///    don't publicly trust", not "anything goes". It is still BROAD (any untrusted cert
///    is accepted, not one specific pinned cert), so its warning says exactly that.
/// </summary>
internal static class TlsTrustPolicy
{
    /// <summary>
    /// Validate the presented server certificate against the configured policy. Owns the
    /// once-per-connection security log lines (the pinned-mismatch ABORT, the rejection
    /// reasons and the permissive-mode WARNING). A null <paramref name="cert"/> is
    /// always rejected unless strict validation reports no errors.
    /// </summary>
    public static bool Validate(Config cfg,
                                X509Certificate? cert,
                                SslPolicyErrors errors,
                                Action<string> log)
    {
        // --- Pinned thumbprint MUST match exactly, regardless of any other setting. ---
        // An empty or whitespace-only value disables pinning — same as "no pinned thumbprint".
        if (!string.IsNullOrWhiteSpace(cfg.ServerCertThumbprint))
        {
            // Canonical strips ':', ' ' and '-' and upper-cases, so "ab:cd-ef" and "ABCDEF"
            // compare equal. A 64-character pin selects SHA-256; any other length, such as a
            // 40-character one, selects SHA-1.
            var pinned = Canonical(cfg.ServerCertThumbprint);
            // Hash the ACTUAL presented certificate with the pin's own algorithm. There is
            // deliberately NO fallback to the configured string itself: that substitution
            // would make the comparison a constant-true tautology. A pinned agent accepts
            // ONLY a byte-identical cert.
            var actual = ThumbprintOf(cert, useSha256: pinned.Length == 64);
            // A null thumbprint (no certificate, or one that cannot be read) never matches,
            // whatever the pin is.
            var match = actual is not null
                        && string.Equals(actual, pinned, StringComparison.OrdinalIgnoreCase);
            log(match
                ? "TLS: server cert matches the pinned thumbprint"
                : $"TLS: PINNED CERT MISMATCH — expected {pinned}, server presented " +
                  $"{actual ?? "(unreadable cert)"} — ABORTING connection");
            return match;
        }

        // --- Strict validation (the default). ---
        if (errors == SslPolicyErrors.None)
            return true;

        // --- Self-signed tolerance, BOUNDED. ---
        // "allowSelfSigned" means "tolerate an untrusted SELF-SIGNED chain; nothing else":
        // a name mismatch, a missing certificate or an out-of-date certificate still rejects.
        if (!cfg.AllowSelfSigned)
        {
            log($"TLS: rejecting server cert ({errors}) — strict validation (no pinned " +
                "thumbprint, allowSelfSigned=false). Use a CA-issued certificate, or pin " +
                "the server cert's SHA-256 thumbprint for self-signed/internal-CA servers.");
            return false;
        }

        // Masking out the chain-error bit leaves only name-mismatch or not-available bits. For
        // example, ChainErrors|NameMismatch still rejects here.
        if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
        {
            log($"TLS: rejecting server cert ({errors}) — allowSelfSigned tolerates only an " +
                $"untrusted chain, not {errors & ~SslPolicyErrors.RemoteCertificateChainErrors}");
            return false;
        }

        // A certificate that cannot be converted is treated the same as no certificate.
        var cert2 = ToCert2(cert);
        if (cert2 is null)
        {
            log("TLS: rejecting — the server presented no readable certificate");
            return false;
        }

        // Validity is checked separately because expiry can be folded into the chain-error bit
        // that this mode otherwise tolerates. NotBefore and NotAfter are local times, hence
        // DateTime.Now.
        var now = DateTime.Now;
        if (now < cert2.NotBefore || now > cert2.NotAfter)
        {
            log($"TLS: rejecting EXPIRED/not-yet-valid server cert " +
                $"(NotBefore={cert2.NotBefore:u}, NotAfter={cert2.NotAfter:u}) — " +
                "allowSelfSigned does not accept out-of-date certificates");
            return false;
        }

        log($"TLS: WARNING accepting UNTRUSTED (self-signed) server cert ({errors}) — " +
            "allowSelfSigned=true and no pinned thumbprint. This is INSECURE outside a " +
            "trusted LAN: pin the server cert's SHA-256 thumbprint (supported LAN path) or " +
            "use a CA-issued certificate.");
        return true;
    }

    private static X509Certificate2? ToCert2(X509Certificate? cert)
    {
        if (cert is null)
            return null;
        // Conversion failure yields null rather than throwing into the TLS callback.
        try { return cert as X509Certificate2 ?? new X509Certificate2(cert); }
        catch { return null; }
    }

    private static string? ThumbprintOf(X509Certificate? cert, bool useSha256)
    {
        if (cert is null)
            return null;
        try
        {
            var c = cert as X509Certificate2 ?? new X509Certificate2(cert);
            return Canonical(c.GetCertHashString(useSha256 ? System.Security.Cryptography.HashAlgorithmName.SHA256
                                                           : System.Security.Cryptography.HashAlgorithmName.SHA1));
        }
        catch { return null; }
    }

    private static string Canonical(string thumbprint) =>
        thumbprint.Replace(":", "").Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
}

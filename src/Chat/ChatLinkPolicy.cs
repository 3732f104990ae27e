/*
 * Vets a chat URL before it may be opened and builds the text for the confirmation prompt.
 * TryValidate applies its checks in order and returns false at the first failure, leaving link
 * null. Only a URL that passes every check yields a ValidatedLink holding the absolute URI and the
 * lowercased host, which ConfirmText then formats.
 */
namespace RemoteDesk.Agent.Chat;

public static class ChatLinkPolicy
{
    public const string ConfirmTitle = "Open link?";

    public static bool TryValidate(string url, out ValidatedLink? link)
    {
        link = null;
        if (string.IsNullOrEmpty(url) || url.Length > ChatText.MaxUrlChars)
        {
            return false;
        }

        foreach (var ch in url)
        {
            // Rejects control characters, the space and every non-ASCII character, so raw Unicode
            // or whitespace fails even where Uri could parse it.
            if (ch <= 0x20 || ch >= 0x7f)
            {
                return false;
            }
        }

        var http = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        var https = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (!http && !https)
        {
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        if (url.Contains('\\'))
        {
            return false;
        }

        var host = uri.IdnHost;
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }

        host = host.ToLowerInvariant();
        foreach (var ch in host)
        {
            // Besides letters, digits, dots and hyphens, the check allows colon, brackets and
            // percent, which are characters that appear in IPv6 address literals.
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == ':' || ch == '[' || ch == ']' || ch == '%'))
            {
                return false;
            }
        }

        link = new ValidatedLink(uri.AbsoluteUri, host);
        return true;
    }

    public static string ConfirmText(ValidatedLink link) =>
        $"This link goes to {link.Host}\n\n{link.Url}\n\nOnly open links you expect. Opening it launches your default web browser.";
}

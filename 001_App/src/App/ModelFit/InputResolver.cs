namespace App.ModelFit;

using System;
using System.Linq;
using System.Net;
using App.Strings;

/// <summary>Inspects text on the clipboard and resolves what to search or open.</summary>
public static class InputResolver
{
    private const string SearchUrlPrefix = "https://www.google.com/search?q=";

    /// <summary>Decides what to do with <paramref name="rawInput"/>. URLs and bare domains pass their normalized address
    /// straight through (a scheme is added when it's missing). Anything else becomes a web search of the trimmed text.</summary>
    /// <returns><see langword="false" /> when there's nothing to act on.</returns>
    public static bool TryResolve(string rawInput, out string target, out bool isSearch)
    {
        // Outputs are cleared first so every false return leaves them empty rather than
        // unassigned.
        target = string.Empty;
        isSearch = false;

        string text = (rawInput ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        if (IsUrlLike(text))
        {
            // Text without a scheme gets a prefix from the string table so that the absolute-URI
            // parse below can accept a bare domain.
            string address = HasScheme(text) ? text : StringTable.StringEntry26() + text;
            // If the parse fails, control falls through to the search branch, so URL-like text
            // that isn't a valid URI is searched rather than dropped.
            if (System.Uri.TryCreate(address, System.UriKind.Absolute, out System.Uri? uri))
            {
                target = uri.AbsoluteUri;
                return true;
            }
        }

        isSearch = true;
        // The whole trimmed text is percent-escaped so spaces, ampersands and hashes stay inside
        // the query value.
        target = StringTable.StringEntry27() + System.Uri.EscapeDataString(text);
        return true;
    }

    /// <summary>Whether <paramref name="input"/> should be opened directly as a web address (a URL with a scheme, or a bare domain/IP) rather than searched.</summary>
    public static bool IsUrlLike(string input)
    {
        string text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        if (HasScheme(text))
        {
            return true;
        }
        // Whitespace is checked only after the scheme test, so a scheme-prefixed string with
        // spaces still counts as URL-like.
        if (text.Any(char.IsWhiteSpace))
        {
            return false;
        }

        return IsHostLike(ExtractHost(text));
    }

    private static bool HasScheme(string text)
    {
        return text.StartsWith(StringTable.StringEntry28(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.StringEntry26(), StringComparison.OrdinalIgnoreCase);
    }

    private static string ExtractHost(string text)
    {
        // Everything from the first path, query or fragment separator on is dropped;
        // "example.com/a?b" gives "example.com".
        string host = text.Split('/', '?', '#')[0];
        int userInfoEnd = host.LastIndexOf('@');
        if (userInfoEnd >= 0)
        {
            host = host[(userInfoEnd + 1)..];
        }
        if (host.StartsWith('['))
        {
            int bracketEnd = host.IndexOf(']');
            // A bracketed IPv6 literal returns its inner text; "[]" or a missing closing bracket
            // gives empty, which IsHostLike rejects.
            return bracketEnd > 1 ? host[1..bracketEnd] : string.Empty;
        }

        // A colon counts as a port only when digits alone follow it; "host:8080" becomes "host".
        // An empty suffix also passes All, so "host:" becomes "host".
        int portStart = host.LastIndexOf(':');
        if (portStart > 0 && host[(portStart + 1)..].All(char.IsAsciiDigit))
        {
            host = host[..portStart];
        }

        return host;
    }

    private static bool IsHostLike(string host)
    {
        if (host.Length == 0)
        {
            return false;
        }
        if (string.Equals(host, StringTable.StringEntry29(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (IPAddress.TryParse(host, out IPAddress? address) && string.Equals(address.ToString(), host, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string[] labels = host.Split('.');
        // At least two non-empty labels are required, so "localhost"-style single names and "a..b"
        // are rejected here.
        if (labels.Length < 2 || labels.Any(label => label.Length == 0 || !IsValidLabel(label)))
        {
            return false;
        }

        string topLevel = labels[^1];
        return topLevel.Length >= 2 && topLevel.All(char.IsLetter);
    }

    private static bool IsValidLabel(string label)
    {
        // Letters and digits include non-ASCII ones, so internationalized labels pass; a label may
        // not start or end with a hyphen.
        return label.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') && label[0] != '-' && label[^1] != '-';
    }
}

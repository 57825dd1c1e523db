/*
 * Flags a tab's navigation as unexpected when the tab just opened a page on its own site and,
 * within 2.5 seconds, heads to another site. RecordOpener stores a per-tab record, SetIntendedUrl
 * attaches an allowed target, IsUnexpectedNavigation checks a navigation against it, and Forget
 * drops it. Expired records are removed on lookup, and in bulk once 16 are held.
 */
using Playlists;

namespace AdFilter;

public sealed class OpenerTracker
{
    public static readonly TimeSpan OpenerTimeout = TimeSpan.FromSeconds(2.5);
    private const int PruneThreshold = 16;

    private readonly Dictionary<string, OpenerRecord> _openers = new(System.StringComparer.Ordinal);

    /// <summary>
    /// True only for two absolute http(s) URIs with the same host ignoring case, the same port, the
    /// same path after trailing slashes are trimmed, and the same query. For example, /a/ and /a
    /// match.
    /// </summary>
    public static bool SameEndpoint(Uri? first, Uri? second)
    {
        if (first == null || second == null || !IsHttp(first) || !IsHttp(second))
            return false;
        return string.Equals(first.Host, second.Host, System.StringComparison.OrdinalIgnoreCase)
            && first.Port == second.Port
            && string.Equals(TrimPath(first.AbsolutePath), TrimPath(second.AbsolutePath), System.StringComparison.Ordinal)
            && string.Equals(first.Query, second.Query, System.StringComparison.Ordinal);
    }

    public void RecordOpener(string? openerTab, Uri? openerUrl, Uri? openedUrl, System.DateTimeOffset now)
    {
        Prune(now);
        // Only a same-site open is recorded, where opener and opened page share a registrable
        // domain. A cross-site open leaves any existing record as it was.
        if (string.IsNullOrEmpty(openerTab) || openerUrl == null || openedUrl == null || !IsHttp(openerUrl) || !IsHttp(openedUrl)
            || !string.Equals(SiteOf(openedUrl), SiteOf(openerUrl), System.StringComparison.Ordinal))
            return;
        _openers[openerTab] = new OpenerRecord(SiteOf(openerUrl), now);
    }

    public void SetIntendedUrl(string tab, Uri? intended)
    {
        if (_openers.TryGetValue(tab, out var record))
            record.Intended = intended;
    }

    public bool IsUnexpectedNavigation(string? tab, Uri? target, System.DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(tab) || target == null || !IsHttp(target) || !_openers.TryGetValue(tab, out var record))
            return false;
        // Records older than the timeout are removed here and never flag a navigation.
        if (now - record.At > OpenerTimeout)
        {
            _openers.Remove(tab);
            return false;
        }
        // A navigation to the opener's own site or to an excluded host is allowed. Anything else
        // is unexpected unless an intended URL was set and matches.
        if (!string.Equals(SiteOf(target), record.OpenerSite, System.StringComparison.Ordinal) && !UrlClassifier.IsExcludedHost(target.Host))
        {
            Uri? intended = record.Intended;
            return intended == null || !SameUpToQuery(intended, target);
        }
        return false;
    }

    public void Forget(string tab) => _openers.Remove(tab);

    private void Prune(System.DateTimeOffset now)
    {
        if (_openers.Count < PruneThreshold)
            return;
        foreach (string tab in _openers.Where(pair => now - pair.Value.At > OpenerTimeout).Select(pair => pair.Key).ToArray())
            _openers.Remove(tab);
    }

    private static string SiteOf(Uri uri) => DomainHelpers.GetRegistrableDomain(DomainHelpers.NormalizeDomain(uri.Host) ?? string.Empty);

    /// <summary>
    /// GetLeftPart(Query) keeps scheme, authority, path and query, so only the fragment is ignored,
    /// and case is ignored too.
    /// </summary>
    private static bool SameUpToQuery(Uri first, Uri second)
        => string.Equals(first.GetLeftPart(UriPartial.Query), second.GetLeftPart(UriPartial.Query), System.StringComparison.OrdinalIgnoreCase);

    private static bool IsHttp(Uri uri)
        => uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static string TrimPath(string path) => path.Length <= 1 ? path : path.TrimEnd('/');

    private sealed record OpenerRecord(string OpenerSite, System.DateTimeOffset At)
    {
        public Uri? Intended { get; set; }
    }
}

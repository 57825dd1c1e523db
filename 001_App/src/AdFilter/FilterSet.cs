/*
 * Compiles a batch of filter lists into one immutable FilterSet. Build parses each list that has
 * text and feeds a single incremental SHA-256 with a format header and every loaded list's id and
 * text. It pools all network rules into a FilterIndex2 matcher and a per-list lookup, and splits
 * cosmetic rules into two indexes by list group. It then scans host-anchored exception rules for
 * page-wide exceptions and for hosts where generic or element hiding is switched off, and hands
 * the hash, indexes and host sets to CosmeticScriptBuilder. The private constructor only stores
 * these results.
 */
using System.Security.Cryptography;
using System.Text;

namespace AdFilter;

/// <summary>
/// Every loaded list compiled together: the request matcher, the network rules of each
/// list, the cosmetic script and the page-wide exceptions.
/// </summary>
public sealed class FilterSet
{
    /// <summary>
    /// Version is written into the hash header, so changing it changes ContentHash even for
    /// identical lists.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Keyed by list id with ordinal comparison; the values are the rule lists the parser returned.
    /// </summary>
    readonly Dictionary<string, List<FilterRule>> _networkFiltersByList;

    FilterSet(
        IReadOnlyList<CompiledFilterList> lists,
        FilterIndex2 matcher,
        Dictionary<string, List<FilterRule>> networkFiltersByList,
        string cosmeticScript,
        string contentHash,
        IReadOnlyList<FilterRule> pageWideExceptions,
        IReadOnlyList<string> pageExceptionHosts)
    {
        Lists = lists;
        Matcher = matcher;
        _networkFiltersByList = networkFiltersByList;
        CosmeticScript = cosmeticScript;
        ContentHash = contentHash;
        PageWideExceptions = pageWideExceptions;
        PageExceptionHosts = pageExceptionHosts;
    }

    public IReadOnlyList<CompiledFilterList> Lists { get; }

    public FilterIndex2 Matcher { get; }

    public string CosmeticScript { get; }

    /// <summary>SHA-256 over the format version and every list's id and text.</summary>
    public string ContentHash { get; }

    public IReadOnlyList<FilterRule> PageWideExceptions { get; }

    public IReadOnlyList<string> PageExceptionHosts { get; }

    /// <summary>A set built from no lists.</summary>
    public static FilterSet Empty { get; } = Build(Array.Empty<(FilterListInfo, string?)>());

    /// <summary>The network rules one list produced; empty when the list was not loaded.</summary>
    public IReadOnlyList<FilterRule> GetNetworkFilters(string listId)
    {
        if (!_networkFiltersByList.TryGetValue(listId, out var filters))
        {
            // An id whose text was null, or that was never passed to Build, gets a new empty list
            // on each call.
            return new List<FilterRule>();
        }
        return filters;
    }

    /// <summary>Parses and combines the given lists; lists without text are skipped.</summary>
    public static FilterSet Build(IEnumerable<(FilterListInfo Info, string? Text)> lists)
    {
        var compiled = new List<CompiledFilterList>();
        var networkFilters = new List<FilterRule>();
        var filtersByList = new Dictionary<string, List<FilterRule>>(StringComparer.Ordinal);
        var primaryCosmetic = new List<CosmeticFilter>();
        var secondaryCosmetic = new List<CosmeticFilter>();
        // These flags record whether any list of a group loaded, even one with no cosmetic rules.
        // A flagged group gets a FilterIndex, possibly empty, and an unflagged group gets null.
        var hasPrimary = false;
        var hasSecondary = false;

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes(
            $"{ResourceRoot.StringTable.aLR()}{Version}{ResourceRoot.StringTable.aLr()}{2}{ResourceRoot.StringTable.aLS()}"));

        foreach (var (info, text) in lists)
        {
            // A list without text adds nothing to the hash, the compiled summaries or any index.
            if (text is null)
            {
                continue;
            }
            // The id and a string-table suffix are hashed before the text, so the same text under
            // a different id gives a different ContentHash. Because lists are hashed in input
            // order, reordering them also changes it.
            hash.AppendData(Encoding.UTF8.GetBytes(info.Id + ResourceRoot.StringTable.Hb()));
            hash.AppendData(Encoding.UTF8.GetBytes(text));
            var parsed = FilterListParser.ParseList(info.Id, text);
            // This per-list hash covers the text alone, so two lists with identical text get the
            // same value.
            var listHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            compiled.Add(new CompiledFilterList(
                info,
                parsed.Title,
                parsed.NetworkFilters.Count,
                parsed.CosmeticFilters.Count,
                parsed.SkippedRules,
                parsed.CancelledRules,
                listHash));
            networkFilters.AddRange(parsed.NetworkFilters);
            // If an id repeats, the later list replaces the earlier one here, while the rules of
            // both stay in networkFilters and the matcher.
            filtersByList[info.Id] = parsed.NetworkFilters;
            // Only the Option2 group feeds the secondary cosmetic index; every other group feeds
            // the primary one.
            if (info.Group == AlignMode.Option2)
            {
                hasSecondary = true;
                secondaryCosmetic.AddRange(parsed.CosmeticFilters);
            }
            else
            {
                hasPrimary = true;
                primaryCosmetic.AddRange(parsed.CosmeticFilters);
            }
        }

        var matcher = new FilterIndex2(networkFilters);
        var genericHideHosts = new SortedSet<string>(StringComparer.Ordinal);
        var elemHideHosts = new SortedSet<string>(StringComparer.Ordinal);
        var pageWideExceptions = new List<FilterRule>();
        var pageExceptionHosts = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var rule in networkFilters)
        {
            if (!rule.IsException || !rule.IsHostAnchored ||
                !RuleConverter.TryParseDomainAnchor(rule.Pattern, out var host))
            {
                continue;
            }
            // A page-wide exception must not be page-modifier-only, must have the Option8 type
            // bit, and must have no include or exclude domains. Its host also lands in
            // elemHideHosts.
            if (IsPageWideException(rule))
            {
                pageWideExceptions.Add(rule);
                pageExceptionHosts.Add(host);
                elemHideHosts.Add(host);
            }
            else if (rule.IsGenericHide || rule.IsElemHide)
            {
                // A rule flagged both ways counts only as element hiding.
                if (rule.IsElemHide)
                {
                    elemHideHosts.Add(host);
                }
                else
                {
                    genericHideHosts.Add(host);
                }
            }
        }

        var contentHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        var cosmeticScript = CosmeticScriptBuilder.BuildPayload(
            contentHash,
            hasPrimary ? new FilterIndex(primaryCosmetic) : null,
            hasSecondary ? new FilterIndex(secondaryCosmetic) : null,
            genericHideHosts,
            elemHideHosts);
        // Both SortedSets dedupe and order hosts ordinally, so pageExceptionHosts comes out sorted
        // with no repeats.
        return new FilterSet(
            compiled,
            matcher,
            filtersByList,
            cosmeticScript,
            contentHash,
            pageWideExceptions,
            pageExceptionHosts.ToList());
    }

    /// <summary>True for an unrestricted, host-anchored exception that disables filtering
    /// on a whole page.</summary>
    static bool IsPageWideException(FilterRule rule) =>
        rule.IsException &&
        rule.IsHostAnchored &&
        !rule.IsPageModifierOnly &&
        (rule.Types & ExportFlags.Option8) != 0 &&
        rule.IncludeDomains.Length == 0 &&
        rule.ExcludeDomains.Length == 0 &&
        RuleConverter.TryParseDomainAnchor(rule.Pattern, out _);
}

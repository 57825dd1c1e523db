/*
 * Compiles cosmetic filter rules into lookup buckets and writes them as one JSON object. The
 * constructor reads the rules once and splits them into exceptions and hide rules. Exceptions are
 * resolved first because they decide where each hide rule goes: a generic exception drops hide
 * rules with that selector, and a domain exception adds its domains to a generic hide rule's
 * exclude list. WriteJson then writes each bucket under a fixed property name, and the count
 * properties report bucket sizes.
 */
using System.Text.Json;

namespace AdFilter;

/// <summary>
/// The result of compiling a set of rules: buckets of CSS selectors keyed by optimization strategy.
/// </summary>
public sealed class FilterIndex
{
    private readonly List<string> _genericHideSelectors = [];
    /// <summary>
    /// Each entry holds a generic selector plus the hosts where it must not apply; the host array
    /// has already had duplicates removed.
    /// </summary>
    private readonly List<(string Selector, string[] UnlessDomains)> _genericHideWithExcludes = [];
    /// <summary>
    /// Maps a host to the selectors hidden there; a rule naming three include domains appears in
    /// three lists.
    /// </summary>
    private readonly Dictionary<string, List<string>> _domainSelectors = new(StringComparer.Ordinal);
    private readonly List<(string Selector, string[] Include, string[] Exclude)> _domainWithExcludes = [];
    /// <summary>
    /// Maps a host to its excepted selectors. Duplicates are kept, so ExceptionCount counts each
    /// rule–domain pair.
    /// </summary>
    private readonly Dictionary<string, List<string>> _exceptions = new(StringComparer.Ordinal);
    private readonly List<(string Selector, string[] Include, string[] Exclude)> _proceduralRules = [];

    public FilterIndex(IEnumerable<CosmeticFilter> rules)
    {
        // Hide rules are buffered here so the second pass runs only after all exceptions are
        // known, while the input is enumerated just once.
        var cosmetic = new List<CosmeticFilter>();
        var genericExceptions = new HashSet<string>(StringComparer.Ordinal);
        var selectorDomains = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        foreach (var rule in rules)
        {
            if (!rule.IsException)
            {
                cosmetic.Add(rule);
                continue;
            }

            if (rule.IsGeneric)
            {
                // `#@#` — whitelists any matching selector globally, so record it for the
                // hide-rule pass below and skip creating an exception entry we'd never use.
                genericExceptions.Add(rule.Selector);
                continue;
            }

            foreach (var domain in rule.IncludeDomains)
            {
                if (!_exceptions.TryGetValue(domain, out var list))
                {
                    list = [];
                    _exceptions[domain] = list;
                }

                list.Add(rule.Selector);

                // Remember which domains each exception applies to so the generic-exclusion
                // pass below can resolve an include negation back to a concrete host.
                if (!selectorDomains.TryGetValue(rule.Selector, out var doms))
                {
                    doms = [];
                    selectorDomains[rule.Selector] = doms;
                }

                doms.Add(domain);
            }
        }

        // Despite its name, this set only collects generic, non-procedural selectors, to drop
        // repeats.
        var proceduralSelectors = new HashSet<string>(StringComparer.Ordinal);

        foreach (var rule in cosmetic)
        {
            // A generic exception removes every hide rule with the same selector, procedural and
            // domain-scoped ones included.
            if (genericExceptions.Contains(rule.Selector))
            {
                continue;
            }

            // Procedural rules keep their raw include and exclude lists; domain exceptions are not
            // merged into them.
            if (rule.IsProcedural)
            {
                _proceduralRules.Add((rule.Selector, rule.IncludeDomains, rule.ExcludeDomains));
                continue;
            }

            if (rule.IsGeneric)
            {
                // Add returns false for a selector already seen, so only the first generic rule
                // with a given selector is kept, with its own exclude list.
                if (!proceduralSelectors.Add(rule.Selector))
                {
                    continue;
                }

                // Domain exceptions on this same selector carve those domains out of the
                // otherwise global rule, so they join its exclude list.
                var excludeDomains = new List<string>(rule.ExcludeDomains);

                // Example: "##.ad" excluding a.com, plus exceptions for .ad on a.com and b.com,
                // yields exclude list [a.com, a.com, b.com]. Distinct below turns this into
                // [a.com, b.com].
                if (selectorDomains.TryGetValue(rule.Selector, out var excepted))
                {
                    excludeDomains.AddRange(excepted);
                }

                if (excludeDomains.Count == 0)
                {
                    _genericHideSelectors.Add(rule.Selector);
                }
                else
                {
                    _genericHideWithExcludes.Add((rule.Selector, excludeDomains.Distinct(StringComparer.Ordinal).ToArray()));
                }
            }
            else if (rule.ExcludeDomains.Length > 0)
            {
                // Domain-scoped rules with exclusions are stored whole rather than split per host,
                // since each include needs its excludes kept with it.
                _domainWithExcludes.Add((rule.Selector, rule.IncludeDomains, rule.ExcludeDomains));
            }
            else
            {
                // With no include domains this loop adds nothing, so such a rule is dropped.
                foreach (var include in rule.IncludeDomains)
                {
                    if (!_domainSelectors.TryGetValue(include, out var list))
                    {
                        list = [];
                        _domainSelectors[include] = list;
                    }

                    list.Add(rule.Selector);
                }
            }
        }
    }

    /// <summary>Count of host-agnostic hide selectors applied everywhere.</summary>
    public int GenericCount => _genericHideSelectors.Count + _genericHideWithExcludes.Count;

    /// <summary>
    /// Count of selector x domain pairs stored per host, plus domain-scoped rules with exclusions.
    /// </summary>
    public int SpecificCount => _domainSelectors.Values.Sum(static v => v.Count) + _domainWithExcludes.Count;

    public int ProceduralCount => _proceduralRules.Count;

    public int ExceptionCount => _exceptions.Values.Sum(static v => v.Count);

    /// <summary>Serializes everything (both hide and exception halves) into the bundle JSON file shape.</summary>
    public void WriteJson(Utf8JsonWriter writer)
    {
        // Output shape: "generic" is an array of strings; "genericUnless" holds [selector,
        // [hosts]] entries; "domains" and "exceptions" map host to selector array; "domainsUnless"
        // and "procedural" hold [selector, [include], [exclude]] entries.
        writer.WriteStartObject();

        writer.WriteStartArray("generic");

        foreach (var selector in _genericHideSelectors)
        {
            writer.WriteStringValue(selector);
        }

        writer.WriteEndArray();

        writer.WriteStartArray("genericUnless");

        foreach (var (selector, unlessDomains) in _genericHideWithExcludes)
        {
            writer.WriteStartArray();
            writer.WriteStringValue(selector);
            WriteStringArray(writer, unlessDomains);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();

        writer.WriteStartObject("domains");

        foreach (var (host, selectors) in _domainSelectors)
        {
            writer.WritePropertyName(host);
            WriteStringArray(writer, selectors);
        }

        writer.WriteEndObject();

        writer.WriteStartArray("domainsUnless");

        foreach (var (selector, include, exclude) in _domainWithExcludes)
        {
            writer.WriteStartArray();
            writer.WriteStringValue(selector);
            WriteStringArray(writer, include);
            WriteStringArray(writer, exclude);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();

        writer.WriteStartObject("exceptions");

        foreach (var (host, selectors) in _exceptions)
        {
            writer.WritePropertyName(host);
            WriteStringArray(writer, selectors);
        }

        writer.WriteEndObject();

        writer.WriteStartArray("procedural");

        foreach (var (selector, include, exclude) in _proceduralRules)
        {
            writer.WriteStartArray();
            writer.WriteStringValue(selector);
            WriteStringArray(writer, include);
            WriteStringArray(writer, exclude);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes one nested array; an empty input still produces [] so positional readers see a fixed
    /// entry length.
    /// </summary>
    private static void WriteStringArray(Utf8JsonWriter writer, IEnumerable<string> values)
    {
        writer.WriteStartArray();

        foreach (var value in values)
        {
            writer.WriteStringValue(value);
        }

        writer.WriteEndArray();
    }
}

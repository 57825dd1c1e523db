/*
 * Turns the text of a filter list into a FilterList, one trimmed line at a time. Comment and
 * header lines are dropped, but a header can set the title. Other lines are tried as cosmetic
 * rules first and as network rules otherwise. A network line is split into a pattern and an option
 * list; the pattern becomes either a regex or an anchored lower-case pattern, and the options set
 * its types, party, domains and flags. Rules carrying the cancelling option are only collected by
 * text during the pass, and after the last line every network rule with a matching text is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Strings;

namespace AdFilter;

/// <summary>
/// Parser for Adblock-Plus-style filter lists: network rules with their options and cosmetic (element hiding) rules.
/// Rules with unsupported syntax or options are counted as skipped rather than applied.
/// </summary>
public static class FilterListParser
{
  public static FilterList ParseList(string listId, string text)
  {
    FilterList list = new(listId);
    // Ordinal set, so a cancelled text must equal the target rule's Text exactly, case included.
    // Because removal waits until the loop ends, a cancelling rule may come before or after the
    // rule it cancels.
    HashSet<string> cancelledTexts = new(StringComparer.Ordinal);
    using StringReader reader = new(text);
    string? rawLine;
    // StringReader.ReadLine splits on \n, \r and \r\n, so lists with any of these line endings
    // parse alike.
    while ((rawLine = reader.ReadLine()) != null)
    {
      string line = rawLine.Trim();
      if (line.Length == 0) continue;
      // These lines are neither rules nor skipped. Only the first header with the title prefix
      // sets Title, with its first 8 characters cut and the rest trimmed; later ones are ignored.
      if (line[0] == '!' || line[0] == '[') { if (list.Title == null && line.StartsWith(StringTable.Text3953(), StringComparison.OrdinalIgnoreCase)) list.Title = line.Substring(8).Trim(); continue; }
      // Cosmetic detection wins. Once a separator is found, a failed cosmetic parse counts the
      // line as skipped and never retries it as a network rule.
      if (DetectCosmetic(line, out int separatorIndex, out int separatorLength, out CosmeticKind kind))
      {
        if (kind == CosmeticKind.Unsupported || !TryParseCosmetic(line, separatorIndex, separatorLength, kind == CosmeticKind.Exception, listId, out CosmeticFilter? cosmetic) || cosmetic == null) { list.SkippedRules++; continue; }
        list.CosmeticFilters.Add(cosmetic);
      }
      else if (TryParseNetwork(line, listId, out FilterRule? rule, out bool cancels))
      {
        // A cancelling rule is never added itself; only its option-free text is remembered.
        if (cancels) cancelledTexts.Add(rule!.Text);
        else list.NetworkFilters.Add(rule!);
      }
      else list.SkippedRules++;
    }
    // drop the network rules whose text is cancelled by another rule of the list, counting them
    if (cancelledTexts.Count > 0) list.CancelledRules = list.NetworkFilters.RemoveAll((FilterRule candidate) => cancelledTexts.Contains(candidate.Text));
    return list;
  }

  private enum CosmeticKind { Default = 0, Exception = 1, Unsupported = 2 }

  /// <summary>Finds the cosmetic separator after the domain part of a line and tells which kind of cosmetic rule it is.</summary>
  private static bool DetectCosmetic(string line, out int separatorIndex, out int separatorLength, out CosmeticKind kind)
  {
    // Defaults for the false return, where the caller ignores them.
    separatorIndex = -1;
    separatorLength = 0;
    kind = CosmeticKind.Default;
    // Only the first '#' is considered, and everything before it must match CosmeticDomainsRegex.
    // A '#' as the last character cannot start a separator with a selector after it.
    int hash = line.IndexOf('#');
    if (hash < 0 || hash == line.Length - 1) return false;
    string domains = line.Substring(0, hash);
    if (!CosmeticDomainsRegex.IsMatch(domains)) return false;
    ReadOnlySpan<char> rest = line.AsSpan(hash);
    // The first entry that is a prefix of rest wins, so the order of this table decides between
    // separators that share a prefix.
    foreach ((string separator, CosmeticKind separatorKind) in new (string, CosmeticKind)[] {
      (StringTable.Text3954(), CosmeticKind.Exception),
      (StringTable.Text3955(), CosmeticKind.Unsupported),
      (StringTable.Text3956(), CosmeticKind.Unsupported),
      (StringTable.Text3957(), CosmeticKind.Exception),
      (StringTable.Text3958(), CosmeticKind.Default),
      (StringTable.Text3959(), CosmeticKind.Unsupported),
      (StringTable.Text3960(), CosmeticKind.Unsupported),
      (StringTable.Text3961(), CosmeticKind.Default) })
    {
      if (rest.StartsWith(separator.AsSpan(), StringComparison.Ordinal)) { separatorIndex = hash; separatorLength = separator.Length; kind = separatorKind; return true; }
    }
    // A '#' that starts none of the separators leaves the line to the network parser, where '#' is
    // just a pattern character.
    return false;
  }

  /// <summary>Selectors containing any of these are marked procedural.</summary>
  private static readonly string[] ProceduralMarkers =
  [
    StringTable.Text3966(), StringTable.Text4005(), StringTable.Text4006(), StringTable.Text4007(), StringTable.Text4008(),
    StringTable.Text4009(), StringTable.Text4010(), StringTable.Text4011(), StringTable.Text4012(), StringTable.Text4013(),
    StringTable.Text4014(), StringTable.Text4015(), StringTable.Text4016(), StringTable.Text4017(), StringTable.Text4018(),
    StringTable.Text4019(), StringTable.Text4020(), StringTable.Text4021(), StringTable.Text4022(), StringTable.Text4023()
  ];

  /// <summary>Selectors containing any of these are not supported and skipped.</summary>
  private static readonly string[] UnsupportedMarkers =
  [
    StringTable.Text4024(), StringTable.Text4014(), StringTable.Text4015(), StringTable.Text4016(), StringTable.Text4017(),
    StringTable.Text4020(), StringTable.Text4021(), StringTable.Text4022(), StringTable.Text4023(), StringTable.Text4018(),
    StringTable.Text4019(), StringTable.Text4011()
  ];

  /// <summary>
  /// Rejects the rule on any failed check and builds the filter only after both the selector and
  /// the domain list pass.
  /// </summary>
  private static bool TryParseCosmetic(string line, int separatorIndex, int separatorLength, bool isException, string listId, out CosmeticFilter? filter)
  {
    filter = null;
    string selector = line.Substring(separatorIndex + separatorLength).Trim();
    // Selectors are capped at 600 characters, and any '{' or '}' rejects the rule.
    if (selector.Length == 0 || selector.Length > 600 || selector.StartsWith(StringTable.Text3962(), StringComparison.Ordinal) || selector.IndexOfAny(['{', '}']) >= 0) return false;
    // Unsupported markers are checked on the selector before the rewrites below, while procedural
    // markers are checked after them.
    foreach (string marker in UnsupportedMarkers) if (selector.Contains(marker, StringComparison.Ordinal)) return false;
    // The second Replace produces the first procedural marker, so selectors using the other
    // spelling are also flagged procedural.
    selector = selector.Replace(StringTable.Text3963(), StringTable.Text3964(), StringComparison.Ordinal).Replace(StringTable.Text3965(), StringTable.Text3966(), StringComparison.Ordinal);
    if (!TryParseDomains(line.Substring(0, separatorIndex), out string[] includeDomains, out string[] excludeDomains)) return false;
    bool isProcedural = false;
    foreach (string marker in ProceduralMarkers) if (selector.Contains(marker, StringComparison.Ordinal)) { isProcedural = true; break; }
    filter = new CosmeticFilter(selector) { IncludeDomains = includeDomains, ExcludeDomains = excludeDomains, IsException = isException, IsProcedural = isProcedural, ListId = listId };
    return true;
  }

  /// <summary>
  /// An empty domain part is a generic rule: both arrays stay empty and parsing succeeds. Example:
  /// "Example.com,~ads.example.com" gives include ["example.com"] and exclude ["ads.example.com"];
  /// duplicates are kept.
  /// </summary>
  private static bool TryParseDomains(string domains, out string[] includeDomains, out string[] excludeDomains)
  {
    includeDomains = [];
    excludeDomains = [];
    if (domains.Length == 0) return true;
    List<string> included = [], excluded = [];
    foreach (string entry in domains.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      bool isExcluded = entry.StartsWith('~');
      string? domain = DomainHelpers.NormalizeDomain(isExcluded ? entry.Substring(1) : entry);
      if (domain == null || domain.Contains('*') || domain.Contains('/')) return false;  // malformed or wildcard host: the rule is skipped
      (isExcluded ? excluded : included).Add(domain);
    }
    includeDomains = [.. included];
    excludeDomains = [.. excluded];
    return true;
  }

  /// <summary>
  /// Both patterns come from the string table and are compiled once, then shared by every call.
  /// </summary>
  private static readonly Regex OptionNameRegex = new(StringTable.Text4003(), RegexOptions.Compiled | RegexOptions.CultureInvariant);
  private static readonly Regex CosmeticDomainsRegex = new(StringTable.Text4004(), RegexOptions.Compiled | RegexOptions.CultureInvariant);

  private static bool TryParseNetwork(string line, string listId, out FilterRule? rule, out bool cancels)
  {
    rule = null;
    cancels = false;
    string body = line;
    bool isException = false;
    // The exception prefix is two characters long and is removed before the pattern is read. A
    // line holding only that prefix then fails the length check.
    if (body.StartsWith(StringTable.Text3967(), StringComparison.Ordinal)) { isException = true; body = body.Substring(2); }
    if (body.Length == 0) return false;
    string pattern;
    string? options = null;
    {
      int slash;
      // A body starting with '/' is treated as a regex literal up to its last '/'. Options are
      // taken only if that slash is followed by '$' and a valid option list. Example: "/x$/" has
      // its last slash at the end, so the whole body is the pattern and its '$' is not read as an
      // option separator.
      if (body[0] == '/' && (slash = body.LastIndexOf('/')) > 0 && (slash == body.Length - 1 || body[slash + 1] == '$' && IsValidOptionList(body.Substring(slash + 2))))
      { pattern = body.Substring(0, slash + 1); options = slash == body.Length - 1 ? null : body.Substring(slash + 2); }
      else
      {
        // Only the last '$' can start options, and only when text follows it and that text passes
        // IsValidOptionList. Otherwise the '$' stays in the pattern; for example "ad$" keeps its
        // '$'.
        int dollar = body.LastIndexOf('$');
        if (dollar >= 0 && dollar < body.Length - 1 && IsValidOptionList(body.Substring(dollar + 1))) { pattern = body.Substring(0, dollar); options = body.Substring(dollar + 1); }
        else pattern = body;
      }
    }
    FilterRule created;
    // Length above 2 keeps "/" and "//" out of regex handling. Regex rules get an empty Pattern,
    // and a null regex rejects the line.
    if (pattern.Length > 2 && pattern[0] == '/' && pattern[pattern.Length - 1] == '/')
    {
      Regex? regex = FilterRule.TryCreateRegex(pattern.Substring(1, pattern.Length - 1 - 1));
      if (regex == null) return false;
      created = new FilterRule(line, string.Empty, regex);
    }
    else
    {
      bool hostAnchored = false, leftAnchored = false, rightAnchored = false;
      // The two-character host-anchor prefix is tested before a single '|', so at most one of the
      // two left flags is set.
      if (pattern.StartsWith(StringTable.Text3968(), StringComparison.Ordinal)) { hostAnchored = true; pattern = pattern.Substring(2); }
      else if (pattern.StartsWith('|')) { leftAnchored = true; pattern = pattern.Substring(1); }
      if (pattern.EndsWith('|')) { rightAnchored = true; pattern = pattern.Substring(0, pattern.Length - 1); }
      pattern = CollapseWildcards(pattern.ToLowerInvariant());
      // Trailing '*' is trimmed only without a right anchor. For example "ads*" becomes "ads",
      // while "ads*|" keeps "ads*".
      if (!rightAnchored) pattern = pattern.TrimEnd('*');
      // Rejects non-ASCII characters, whitespace and any '|' left inside the pattern.
      foreach (char c in pattern) if (c > 127 || char.IsWhiteSpace(c) || c == '|') return false;
      if (hostAnchored && (pattern.Length == 0 || pattern[0] == '*' || pattern[0] == '^')) return false;
      // An empty pattern, as in a line like "$x" made only of options, is replaced by a value from
      // the string table.
      if (pattern.Length == 0) pattern = StringTable.Nv();
      created = new FilterRule(line, pattern, null) { IsHostAnchored = hostAnchored, IsLeftAnchored = leftAnchored, IsRightAnchored = rightAnchored };
    }
    // Must be set before option parsing, which rejects the page-modifier options unless
    // IsException is already true.
    created.IsException = isException;
    created.ListId = listId;
    if (options != null && !TryParseOptions(created, options, out cancels)) return false;
    // Rebuilt from the line without its cancelling option, so its Text can match the rule it
    // cancels in ParseList.
    if (cancels) created = new FilterRule(RemoveCancellingOption(line), created.Pattern, created.Regex);
    rule = created;
    return true;
  }

  /// <summary>Rebuilds the rule text without the option that marks it as cancelling, so it can be compared with
  /// the text of the rules it cancels.</summary>
  private static string RemoveCancellingOption(string text)
  {
    // Example: for "ads$x,C", where C is the cancelling option, the result is "ads", the table
    // separator and "x". For "ads$C" the '$' is dropped as well, giving "ads".
    int dollar = text.LastIndexOf('$');
    if (dollar < 0) return text;
    string[] kept = [.. text.Substring(dollar + 1).Split(',', StringSplitOptions.RemoveEmptyEntries).Where((string option) => !option.Equals(StringTable.Text3995(), StringComparison.OrdinalIgnoreCase))];
    return kept.Length == 0 ? text.Substring(0, dollar) : text.Substring(0, dollar) + StringTable.Text3969() + string.Join(',', kept);
  }

  /// <summary>True when every comma-separated option name (ignoring a leading `~` and any `=value`) is well-formed.</summary>
  private static bool IsValidOptionList(string options)
  {
    if (options.Length == 0) return false;
    // Empty entries from doubled commas are kept here and checked against the regex like any other
    // name. All leading '~' are stripped.
    foreach (string option in options.Split(',', StringSplitOptions.None))
    {
      string name = option.TrimStart('~');
      int equals = name.IndexOf('=');
      if (equals >= 0) name = name.Substring(0, equals);
      if (!OptionNameRegex.IsMatch(name)) return false;
    }
    return true;
  }

  /// <summary>Collapse `**` runs: they match the same URLs as one `*`.</summary>
  private static string CollapseWildcards(string pattern)
  {
    if (!pattern.Contains(StringTable.hq(), StringComparison.Ordinal)) return pattern;
    System.Text.StringBuilder builder = new(pattern.Length);
    bool previousWasStar = false;
    foreach (char c in pattern)
    {
      // Example: "a***b" becomes "a*b"; single stars pass through unchanged.
      if (c == '*') { if (previousWasStar) continue; previousWasStar = true; }
      else previousWasStar = false;
      builder.Append(c);
    }
    return builder.ToString();
  }

  private static bool TryParseOptions(FilterRule rule, string options, out bool cancels)
  {
    cancels = false;
    // Option0 stands for "no type option seen" in both accumulators.
    ExportFlags included = ExportFlags.Option0, excluded = ExportFlags.Option0;
    List<string> includeDomains = [], excludeDomains = [];
    bool modifiesPage = false;
    foreach (string rawOption in options.Split(',', StringSplitOptions.None))
    {
      string name = rawOption.Trim();
      // Unlike IsValidOptionList, blank entries are skipped here.
      if (name.Length == 0) continue;
      bool negated = name.StartsWith('~');
      if (negated) name = name.Substring(1);
      string? value = null;
      int equals = name.IndexOf('=');
      if (equals >= 0) { value = name.Substring(equals + 1); name = name.Substring(0, equals); }
      // Only the name is lowercased; value keeps its case until NormalizeDomain handles it.
      name = name.ToLowerInvariant();
      // Names not listed map to Option0 and fall through to the checks below.
      ExportFlags type = name switch
      {
        _ when name == StringTable.Text3970() => ExportFlags.Option2,
        _ when name == StringTable.jN() => ExportFlags.Option3,
        _ when name == StringTable.Text3975() || name == StringTable.Text3976() => ExportFlags.Option4,
        _ when name == StringTable.Text3979() || name == StringTable.Text3971() => ExportFlags.Option5,
        _ when name == StringTable.Text3980() || name == StringTable.aHG() => ExportFlags.Option6,
        _ when name == StringTable.Text3981() || name == StringTable.Text3973() => ExportFlags.Option7,
        _ when name == StringTable.Text3977() || name == StringTable.Text3982() => ExportFlags.Option8,
        _ when name == StringTable.afR() => ExportFlags.Option9,
        _ when name == StringTable.Text3983() => ExportFlags.Option10,
        _ when name == StringTable.Text3984() => ExportFlags.Option11,
        _ when name == StringTable.Text3972() || name == StringTable.pd() => ExportFlags.Option12,
        _ when name == StringTable.pc() => ExportFlags.Option1,
        _ when name == StringTable.Text3974() || name == StringTable.aCM() => ExportFlags.Option13,
        _ when name == StringTable.Text3978() => ExportFlags.Option15,
        _ => ExportFlags.Option0
      };
      if (type != ExportFlags.Option0) { if (negated) excluded |= type; else included |= type; continue; }
      // The party options overwrite Party, so the last one in the list wins, and '~' swaps the two
      // modes.
      if (name == StringTable.Text3985() || name == StringTable.Text3988() || name == StringTable.Text3990()) { rule.Party = negated ? FilterMode.Option2 : FilterMode.Option1; continue; }
      if (name == StringTable.Text3986() || name == StringTable.Text3989() || name == StringTable.Text3991()) { rule.Party = negated ? FilterMode.Option1 : FilterMode.Option2; continue; }
      // Domain values are separated by '|', and '~' marks an exclusion. A missing value, an empty
      // normalised entry or a '*' rejects the whole rule.
      if (name == StringTable.Text3993() || name == StringTable.Gv())
      {
        if (string.IsNullOrEmpty(value)) return false;
        foreach (string entry in value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
          bool isExcluded = entry.StartsWith('~');
          string? domain = DomainHelpers.NormalizeDomain(isExcluded ? entry.Substring(1) : entry);
          if (domain == null || domain.Contains('*')) return false;
          (isExcluded ? excludeDomains : includeDomains).Add(domain);
        }
        continue;
      }
      if (name == StringTable.Text3994()) { rule.IsImportant = !negated; continue; }
      if (name == StringTable.Text3995()) { cancels = true; continue; }
      // Page-modifier options are accepted only on exception rules and mark the rule as modifying
      // the page.
      if (name == StringTable.Text3992() || name == StringTable.Text3996())
      {
        if (!rule.IsException) return false;
        rule.IsElemHide = true;
        modifiesPage = true;
        continue;
      }
      if (name == StringTable.Text3987() || name == StringTable.Text3998())
      {
        if (!rule.IsException) return false;
        rule.IsGenericHide = true;
        modifiesPage = true;
        continue;
      }
      if (name == StringTable.Text4000())
      {
        if (!rule.IsException) return false;
        rule.IsGenericBlock = true;
        modifiesPage = true;
        continue;
      }
      // These names are accepted and have no effect.
      if (name == StringTable.Text3997() || name == StringTable.Text3999() || name == StringTable.Text4001() || name == StringTable.Text4002() || name == StringTable.ahe()) continue;
      // Any unknown option rejects the whole line, which ParseList then counts as skipped.
      return false;
    }
    // Included types win. If both lists are present, the excluded ones are ignored; for example
    // "a,~b" with both as types leaves only a's bit.
    if (included != ExportFlags.Option0) rule.Types = included;
    else if (excluded != ExportFlags.Option0) rule.Types = (ExportFlags)(3967 & ~(int)excluded);  // every type bit except the excluded ones
    // Replaces the Types chosen above. Example: an exception rule with only a page-modifier option
    // has no included type, so IsPageModifierOnly is true and Types is just Option8.
    if (modifiesPage)
    {
      rule.IsPageModifierOnly = included == ExportFlags.Option0;
      rule.Types = included | ExportFlags.Option8;
    }
    // With no domain option both arrays end up empty.
    rule.IncludeDomains = [.. includeDomains];
    rule.ExcludeDomains = [.. excludeDomains];
    return true;
  }
}

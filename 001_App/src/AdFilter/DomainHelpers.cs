using System;
using System.Collections.Generic;
using App.Strings;

namespace AdFilter;

/// <summary>Hostname normalisation and suffix matching.</summary>
public static class DomainHelpers
{
  /// <summary>Lower-case, strip surrounding whitespace and trailing dots; null when nothing is left.</summary>
  public static string? NormalizeDomain(string? domain)
  {
    // Null, empty and all-whitespace input return null before any trimming.
    if (string.IsNullOrWhiteSpace(domain)) return null;
    // Trailing dots are removed, so "Example.COM." becomes "example.com"; a value made only of
    // dots trims to empty and returns null.
    string normalized = domain.Trim().TrimEnd('.').ToLowerInvariant();
    return normalized.Length == 0 ? null : normalized;
  }

  /// <summary>
  /// Suffix match (a.example.com matches example.com), without building a joined label string per call.
  /// </summary>
  public static bool IsSameOrSubdomain(string host, string domain)
  {
    if (host.Length < domain.Length) return false;
    // At equal length the suffix test would reduce to plain equality, so it is checked directly.
    if (host.Length == domain.Length) return string.Equals(host, domain, StringComparison.Ordinal);
    // The character just before the suffix must be a dot, so "badexample.com" does not match
    // "example.com".
    return host.EndsWith(domain, StringComparison.Ordinal) && host[host.Length - domain.Length - 1] == '.';
  }

  private static readonly HashSet<string> SecondLevelLabels = new(StringComparer.Ordinal)
  {
    StringTable.aln(), StringTable.alO(), StringTable.alo(), StringTable.alP(), StringTable.alp(),
    StringTable.Text3932(), StringTable.Text3933(), StringTable.gf(), StringTable.Text3934(), StringTable.Text3935(),
    StringTable.Text3936(), StringTable.Text3937(), StringTable.Text3938(), StringTable.qD(), StringTable.Text3939(),
    StringTable.Text3940(), StringTable.Text3941(), StringTable.Text3942(), StringTable.Text3943(), StringTable.Text3944(),
    StringTable.Text3945(), StringTable.Text3946(), StringTable.Text3947(), StringTable.FK(), StringTable.Text3948(),
    StringTable.Text3949(), StringTable.Text3950(), StringTable.Text3951(), StringTable.Text3952(), StringTable.PF(),
  };

  /// <summary>eTLD+1 via the common two-label-suffix rule. Not the full public-suffix list.</summary>
  public static string GetRegistrableDomain(string host)
  {
    // Hosts that start with '[' or end in a digit are returned unchanged rather than split into
    // labels.
    if (host.Length == 0 || host[0] == '[' || char.IsDigit(host[host.Length - 1])) return host;
    string[] labels = host.Split('.');
    if (labels.Length <= 2) return host;
    string topLevel = labels[labels.Length - 1];
    string secondLevel = labels[labels.Length - 2];
    // When the last label has two letters and the label before it is in SecondLevelLabels, three
    // labels are kept; otherwise two are kept.
    return topLevel.Length == 2 && SecondLevelLabels.Contains(secondLevel) && labels.Length >= 3
      ? string.Join('.', labels, labels.Length - 3, 3) : string.Join('.', labels, labels.Length - 2, 2);
  }

  /// <summary>True when the two hosts don't share an eTLD+1.</summary>
  public static bool AreDifferentSites(string first, string second) => !string.Equals(GetRegistrableDomain(first), GetRegistrableDomain(second), StringComparison.Ordinal);

  /// <summary>Yields the host itself and then each shorter parent suffix that still has at least two labels,
  /// for HashSet-backed suffix lookup.</summary>
  public static IEnumerable<string> EnumerateParentDomains(string host)
  {
    yield return host;
    int start = 0;
    string rest;
    while (true)
    {
      int dot = host.IndexOf('.', start);
      if (dot < 0 || dot == host.Length - 1) break;
      rest = host.Substring(dot + 1);
      // For "a.b.example.com" this yields the host, then "b.example.com", then "example.com", and
      // stops before "com".
      if (rest.IndexOf('.') < 0) break;  // never yield a bare top-level label
      start = dot + 1;
      // Here start is always past a dot, so it is never 0 and this is always the substring.
      yield return start == 0 ? host : host.Substring(start);
    }
  }
};

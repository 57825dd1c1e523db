using System.Collections.Generic;

namespace AdFilter;

/// <summary>A parsed filter list; network rules cancelled by other rules of the list are already removed.</summary>
public sealed class FilterList(string listId)
{
  /// <summary>
  /// A primary-constructor parameter stored once, so ListId cannot change after construction.
  /// </summary>
  private readonly string id = listId;
  public string ListId { get { return this.id; } }
  private string? title;
  public string? Title { get { return this.title; } internal set { this.title = value; } }
  private readonly List<FilterRule> networkFilters = [];
  private readonly List<CosmeticFilter> cosmeticFilters = [];
  public List<FilterRule> NetworkFilters { get { return networkFilters; } }
  public List<CosmeticFilter> CosmeticFilters { get { return cosmeticFilters; } }
  /// <summary>
  /// Both counters are set only by the parser, through the internal setters.
  /// </summary>
  private int skippedRules, cancelledRules;
  /// <summary>Rules that were not understood (unsupported options or syntax, malformed lines, …).</summary>
  public int SkippedRules { get { return skippedRules; } internal set { this.skippedRules = value; } }
  /// <summary>
  /// Number of network rules dropped because another rule in the same list cancels their text.
  /// </summary>
  public int CancelledRules { get { return cancelledRules; } internal set { this.cancelledRules = value; } }
}

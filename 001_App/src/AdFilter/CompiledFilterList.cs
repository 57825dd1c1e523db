namespace AdFilter;

/// <summary>
/// The outcome of parsing one list: how many network and cosmetic rules it produced,
/// how many were skipped or cancelled, and the SHA-256 of its text.
/// </summary>
public sealed record CompiledFilterList(
    FilterListInfo Descriptor,
    string Title,
    int NetworkRules,
    int CosmeticRules,
    int SkippedRules,
    int CancelledRules,
    string ContentHash);

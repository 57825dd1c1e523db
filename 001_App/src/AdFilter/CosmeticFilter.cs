namespace AdFilter;

/// <summary>
/// One element-hiding rule: its selector and the domains it applies to or skips.
/// </summary>
public sealed class CosmeticFilter
{
    /// <summary>
    /// The selector is fixed at construction; domains and flags are set afterwards through internal
    /// setters.
    /// </summary>
    internal CosmeticFilter(string selector)
    {
        Selector = selector;
    }

    public string Selector { get; }

    public string[] IncludeDomains { get; internal set; } = Array.Empty<string>();

    public string[] ExcludeDomains { get; internal set; } = Array.Empty<string>();

    public bool IsException { get; internal set; }

    public bool IsProcedural { get; internal set; }

    /// <summary>True when the rule is not restricted to any domain.</summary>
    public bool IsGeneric => IncludeDomains.Length == 0;

    /// <summary>
    /// Empty until the owning list assigns its id.
    /// </summary>
    public string ListId { get; internal set; } = string.Empty;
}

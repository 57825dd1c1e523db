namespace AdFilter;

/// <summary>
/// One filter list the application can load: its stable id, display title, group, where
/// it comes from and under what licence.
/// </summary>
public sealed record FilterListInfo(
    string Id,
    string Title,
    AlignMode Group,
    string SourceUrl,
    string License)
{
    /// <summary>The manifest resource name that holds the bundled copy of the list.</summary>
    public string ResourceName => ResourceRoot.StringTable.aLs() + Id + ResourceRoot.StringTable.aLT();
}

namespace EvteFen.Desktop.Models;

/// <summary>One visit of the built-in browser.</summary>
public sealed record BrowserHistoryEntry(string? Title, string Address, DateTimeOffset VisitedAt);

/*
 * Immutable result of ParseQualityInfo, read back by FormatSummary for display.
 */
namespace AdFilter;

public sealed record VideoQualityInfo(
    int? VideoWidth,
    int? VideoHeight,
    int? VideoBitrateKbps,
    string? QualityLabel,
    int QualityScore,
    string Evidence);

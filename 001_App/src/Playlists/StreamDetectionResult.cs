using EvteFen.Core.Models;

namespace Playlists;

/// <summary>
///     Das diagnostische Ergebnis der Signatur- und Detect-Korrelation.
/// </summary>
public sealed record StreamDetectionResult(
    bool IsDetected,
    string ReasonCode,
    string ReasonText,
    DetectedStreamCandidate? Candidate,
    string? MediaType,
    long? ContentLengthBytes,
    string? MatchedRule = null
);

using System.Text.Json.Serialization;

namespace EvteFen.Core.Models;

/// <summary>
/// A download's progress; the members a download does not report are <see langword="null"/>.
/// </summary>
/// <param name="DownloadedBytes">The downloaded amount of content in bytes.</param>
/// <param name="TotalBytes">The total size of the content in bytes.</param>
/// <param name="CapturedDuration">The captured portion of the media file.</param>
/// <param name="TotalDuration">The total duration of the media file.</param>
/// <param name="Speed">The speed of the download.</param>
/// <param name="Status">The human readable status of the download.</param>
/// <param name="IsCompleted">Whether the download completed; otherwise still in progress.</param>
/// <param name="Eta">The estimated time until the download completes.</param>
/// <param name="CapturedDurationIsMediaTime"><see langword="true"/> if
/// <see cref="CapturedDuration"/> is the time position of the downloaded media rather than a
/// count of downloaded segments.</param>
public sealed record CaptureProgress(
    long? DownloadedBytes = null,
    long? TotalBytes = null,
    TimeSpan? CapturedDuration = null,
    TimeSpan? TotalDuration = null,
    string? Speed = null,
    string? Status = null,
    bool IsCompleted = false,
    TimeSpan? Eta = null,
    bool CapturedDurationIsMediaTime = false);

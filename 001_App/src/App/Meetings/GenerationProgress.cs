/*
 * Record carrying one status snapshot: stage, counts, elapsed times, optional preview, pictures
 * and error.
 */
namespace App.Meetings;

public sealed record GenerationProgress(string Status, string? Stage, string? Detail, int Pass, int? Completed, int? Total, long StageElapsedMs, long ElapsedMs, string? PreviewBase64, IReadOnlyList<string>? Pictures, string? Error)
{
    public bool IsDone
    {
        get
        {
            // Done when Status equals any of three string-table values.
            return Status == App.Strings.StringTable.Pv() || Status == App.Strings.StringTable.RI() || Status == App.Strings.StringTable.Ri();
        }
    }
}

namespace App.Meetings;

/// <summary>One timed piece of the transcript.</summary>
/// <param name="Start">When the speaker started.</param>
/// <param name="End">When the speaker finished.</param>
/// <param name="Text">What was said.</param>
/// <param name="Speaker">Who said it (may be null when unknown).</param>
public sealed record TranscriptSegment(TimeSpan Start, TimeSpan End, string Text, string? Speaker = null);

/// <summary>The section labels used when writing out meeting notes.</summary>
public sealed record MeetingNotes(
    string Summary,
    string Chapters,
    string Decisions,
    string ToDo,
    string Transcript,
    string Me,
    string Others);

/*
 * Holds one search hit: its start time, the match and its surrounding text.
 */
namespace App.ModelFit;

public sealed record SubtitleMatch(TimeSpan Start, string Before, string Match, string After);

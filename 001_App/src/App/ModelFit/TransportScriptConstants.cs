/*
 * Holds the regex sources, literal tokens and numeric limits from which SubtitleConverter builds
 * its patterns and timestamp arithmetic, so the writers and the parser share one set of values.
 */
namespace App.ModelFit;

/// <summary>
/// Constant tokens used by <see cref="SubtitleConverter"/>.
/// </summary>
internal static class TransportScriptConstants
{
    /// <summary>
    /// Each side is captured in a named group, start or end, and is either a time with a '.' or ','
    /// fraction and optional minutes and hours, or at least minutes and seconds without a fraction;
    /// the arrow needs whitespace on both sides, and the match is not anchored to the line.
    /// </summary>
    internal const string TimestampPatternSource =
        @"(?<start>(?:(?:\d+:)?\d+:)?\d+[.,]\d+|(?:\d+:)?\d+:\d+)\s+-->\s+(?<end>(?:(?:\d+:)?\d+:)?\d+[.,]\d+|(?:\d+:)?\d+:\d+)";
    internal const string TagLikePatternSource = @"</?[a-zA-Z][^\r\n<>]*/?>";
    /// <summary>
    /// Matches a tag with optional attributes whose values may be quoted or bare; EscapeForHtml
    /// uses it to keep tags and SanitizeLine uses it to strip them.
    /// </summary>
    internal const string HtmlTagAttributePatternSource = @"<\s*/?\s*[a-zA-Z][a-zA-Z0-9]*(?:\s+[^\s=<>]+(?:\s*=\s*(?:""[^\r\n""]*""|'[^\r\n']*'|[^\s""'=<>`]+))?)*\s*/?\s*>";
    /// <summary>
    /// Matches named nbsp or a decimal (2 to 5 digits) or hex (2 to 4 digits) numeric entity; the
    /// decimal group captures the whole text after '#', hex prefix included.
    /// </summary>
    internal const string HtmlEntityPatternSource = @"&(?:(?<entity>nbsp)|#(?<decimal>[0-9]{2,5}|x[0-9a-fA-F]{2,4}));";
    internal const string LeadingPunctuationPatternSource = @"\s*\{[^{}]*\}\s*";

    internal const string ByteOrderMark = "\uFEFF";
    internal const string SignatureFirstChar = "W";
    internal const string SignatureFirstCharInvalid = "\uFFFDW";
    internal const string MusicTag = "[MUSIC]";
    internal const string SoundEffectsTag = "[SOUND EFFECTS]";
    internal const string ApplauseTag = "[APPLAUSE]";
    internal const string TimeRangeArrow = "-->";
    internal const string HtmlLessThanEntity = "&lt;";
    internal const string HtmlGreaterThanEntity = "&gt;";
    internal const string HtmlAmpersandEntity = "&amp;";
    /// <summary>
    /// Matches runs of ordinary spaces only, not tabs or other whitespace.
    /// </summary>
    internal const string DuplicateWhitespacePatternSource = "\u0020+";
    internal const string EntityGroupName = "entity";
    internal const string DecimalGroupName = "decimal";
    internal const string StartGroupName = "start";
    internal const string EndGroupName = "end";
    internal const string NonBreakingSpaceEntity = "nbsp";
    internal const string NumericNonBreakingSpaceEntity = "#160";
    internal const string NonBreakingSpaceEntityPrefix = "&#";
    internal const string SpaceCharacter = "\u0020";
    internal const string SemicolonCharacter = ";";
    internal static readonly char[] FractionSeparatorChars = ['.', ','];
    internal const char TimestampSeparator = ':';
    internal const char FractionPaddingZero = '0';
    /// <summary>
    /// Fractions are right-padded to this many digits so that they read as milliseconds.
    /// </summary>
    internal const int FractionTimestampDigits = 3;
    internal const int FullTimestampGroupCount = 3;
    internal const int PartialTimestampGroupCount = 2;
    /// <summary>
    /// ParseTimeSpan refuses any hour count above this.
    /// </summary>
    internal const long MaximumTimestampHours = 10000L;
    internal const long MinutesPerHour = 60L;
    internal const long SecondsPerMinute = 60L;
    internal const long MillisecondsPerSecond = 1000L;
}

namespace App.Layout;

/// <summary>A single transcribed word with its timing; <see cref="StartsParagraph"/> marks the first word of a paragraph.</summary>
public sealed record TimedWord(double Start, double End, string Text, bool StartsParagraph = false);

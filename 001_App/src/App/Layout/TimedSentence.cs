using System.Collections.Generic;

namespace App.Layout;

/// <summary>A transcribed sentence with its timing and its words.</summary>
public sealed record TimedSentence(double Start, double End, IReadOnlyList<TimedWord> Words);

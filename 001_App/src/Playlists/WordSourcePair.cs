/*
 * Pairs a read-only list of timed words with a list of integers.
 */
using System.Collections.Generic;
using App.Layout;

namespace Playlists;

/// <summary>
/// Record equality compares the two list references, not their contents.
/// </summary>
public sealed record WordSourcePair(IReadOnlyList<TimedWord> Words, IReadOnlyList<int> Sources);

namespace AdFilter;

/// <summary>
/// One family of related candidate streams as <see cref="SourceMatcher"/> ranks it: its keys, the
/// segment loads matched to it, the evidence tier, and whether its height and duration match the
/// playing element (<see cref="SourceMatcher.MatchKey"/>, <see cref="SourceMatcher.MismatchKey"/> or
/// <see cref="SourceMatcher.UnknownKey"/>).
/// </summary>
public sealed record CandidateVerdict(
    IReadOnlyList<string> Keys,
    int Loads,
    int PageLoads,
    int EngineLoads,
    int Folders,
    string Match,
    bool ElementPlaysIt,
    string Height,
    IReadOnlyList<int> Heights,
    string Duration,
    DateTimeOffset? LastLoadAt)
{
    /// <summary>True when the height or the duration contradicts the playing element.</summary>
    public bool IsMismatch => Height == SourceMatcher.MismatchKey || Duration == SourceMatcher.MismatchKey;
}

/// <summary>The ranked families of one evaluation, the leader, and whether it decides the active source.</summary>
public sealed record SourceMatchResult(
    IReadOnlyList<CandidateVerdict> Families,
    CandidateVerdict? Leader,
    bool Decisive,
    string Reason,
    int MatchedFolders,
    int AmbiguousFolders,
    int UnmatchedFolders,
    int? PlayingHeight,
    double? PlayingDurationSeconds)
{
    /// <summary>The first family after the leader that does not contradict the playing element.</summary>
    public CandidateVerdict? RunnerUp => Families.Skip(1).FirstOrDefault(family => !family.IsMismatch);

    /// <summary>No candidates to rank: every active folder counts as unmatched.</summary>
    public static SourceMatchResult NoCandidates(string reason, int activeCount, int? height, double? duration) =>
        new([], null, false, reason, 0, 0, activeCount, height, duration);
}

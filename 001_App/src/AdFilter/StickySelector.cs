/*
 * Holds a sticky set of source keys for the playback believed active and decides, once per
 * evaluation, whether a decisive leader may replace it. ApplyEvaluation is the entry point. It
 * drops sticky keys absent from the active set and tracks how long the sticky keys stay quiet. It
 * then adopts the leader, keeps it when it shares a key, or defers to MaySwitch, whose candidate
 * fields gather evidence across calls. A key-to-element-identity map outlives cleared sticky state
 * and is emptied only by ResetAll.
 */
using App.ModelFit;
using App.Strings;
using ActiveSourceSelection = AdFilter.SourceMatchResult;
using SourceFamily = AdFilter.CandidateVerdict;

namespace AdFilter;

public sealed class StickySelector
{
    public const int FormatVersion = 2;
    private const int MaxRecordedIdentities = 256;

    /// <summary>Minimum time a candidate must have been seen before it may replace the sticky playback.</summary>
    public static readonly TimeSpan QuietWindow = TimeSpan.FromSeconds(3);
    /// <summary>Minimum spread between the candidate's first and latest load before it may replace the sticky playback.</summary>
    public static readonly TimeSpan LoadWindow = TimeSpan.FromSeconds(2);
    /// <summary>How long a candidate's evidence carries over between evaluations.</summary>
    public static readonly TimeSpan OverlapWindow = TimeSpan.FromSeconds(16);

    /// <summary>
    /// Keys of the playback currently locked in, compared case-insensitively; an empty set means
    /// nothing is locked.
    /// </summary>
    private readonly HashSet<string> _stickyKeys = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>Distinct keys of the candidate that would replace the sticky playback, accumulated across evaluations.</summary>
    private readonly HashSet<string> _candidateSinceLastSelection = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a key to the element identity it was adopted on. ClearSticky leaves this map intact, so
    /// MatchesRecordedIdentity keeps answering after the sticky set is lost.
    /// </summary>
    private readonly Dictionary<string, string> _stickyKeyElements = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Candidate fields belong to MaySwitch. _candidateLastLoadAt is set only when a candidate
    /// starts, so it holds that candidate's first load time.
    /// </summary>
    private System.DateTimeOffset? _candidateSince;
    private System.DateTimeOffset? _candidateLastSeenAt;
    private System.DateTimeOffset? _candidateLastLoadAt;
    private int _candidateLoadHits;
    private bool _stickyWasLowDensity;
    private double? _stickyElementPlaysSeconds;

    /// <summary>The sticky key set. The caller matches it against loads from the current evaluation.</summary>
    public IReadOnlyCollection<string> StickyKeys => _stickyKeys;

    public bool HasSticky => _stickyKeys.Count > 0;

    /// <summary>When the current sticky set was anchored. Null when no sticky playback is locked.</summary>
    public System.DateTimeOffset? StickySince { get; private set; }
    /// <summary>Latest evaluation whose decisive leader was adopted as the sticky playback.</summary>
    public System.DateTimeOffset? LastDecisiveAt { get; private set; }

    /// <summary>The ActiveSourceSelection.Reason behind the current sticky playback. Null when no sticky playback is locked.</summary>
    public string? StickyReason { get; private set; }

    /// <summary>Element identity the current sticky playback was anchored on. Null when no sticky playback is locked.</summary>
    public string? StickyIdentity { get; private set; }

    /// <summary>Consecutive evaluations, while sticking, in which no loading family carried a sticky key; capped at 1000.</summary>
    public int StickyQuietEvaluations { get; private set; }

    public string? LastSwitchNote { get; private set; }

    public ActiveSourceSelection? LastResult { get; private set; }

    public string? LastLoggedSignature { get; set; }

    public System.DateTimeOffset? LastLoggedAt { get; set; }

    public string? LastSelectionAttempt { get; set; }

    public bool IsSticky(string? key) => key != null && _stickyKeys.Contains(key);

    public bool MatchesRecordedIdentity(string? key, string? elementIdentity)
        => key != null && elementIdentity != null && _stickyKeyElements.TryGetValue(key, out var recorded)
            && string.Equals(recorded, elementIdentity, System.StringComparison.Ordinal);

    public bool ApplyEvaluation(ActiveSourceSelection evaluation, IReadOnlyCollection<string> activeKeys, System.DateTimeOffset now, string? elementIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        ArgumentNullException.ThrowIfNull(activeKeys);
        LastResult = evaluation;
        LastSwitchNote = null;
        // An ISet passed in is checked with its own comparer; any other collection is copied into
        // a case-insensitive set.
        ISet<string> retained = activeKeys as ISet<string> ?? activeKeys.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        bool hadSticky = HasSticky;
        _stickyKeys.RemoveWhere(key => !retained.Contains(key));
        // True when pruning emptied a sticky set that existed before this call.
        bool lostSticky = hadSticky && !HasSticky;
        // Idle evaluations neither reset nor advance the quiet counter.
        if (HasSticky && !string.Equals(evaluation.Reason, StringTable.IdleReason(), System.StringComparison.Ordinal))
        {
            bool stickyLoaded = evaluation.Families.Any(family => (family.Loads > 0 || family.ElementPlaysIt) && family.Keys.Any(_stickyKeys.Contains));
            StickyQuietEvaluations = stickyLoaded ? 0 : System.Math.Min(StickyQuietEvaluations + 1, 1000);
        }
        if (evaluation.Decisive && evaluation.Leader is { } leader)
        {
            bool keepsSticky = HasSticky && leader.Keys.Any(_stickyKeys.Contains);
            string? switchNote = null;
            // Because of short-circuiting, MaySwitch runs, and candidate evidence grows, only
            // while a sticky set exists that shares no key with the leader.
            if (!HasSticky || keepsSticky || MaySwitch(leader, evaluation.PlayingDurationSeconds, now, elementIdentity, out switchNote))
            {
                // switched is also true for a first adoption, so the return value reports any
                // change of sticky playback. When the leader keeps the sticky, its keys still
                // replace the whole set.
                bool switched = !keepsSticky;
                _stickyKeys.Clear();
                foreach (string key in leader.Keys)
                    _stickyKeys.Add(key);
                if (switched)
                {
                    StickySince = now;
                    StickyQuietEvaluations = 0;
                }
                // A note is set only when a surviving sticky playback was replaced; adopting after
                // the set was pruned away gives null.
                LastSwitchNote = switched && hadSticky && !lostSticky ? StringTable.SwitchedNotePrefix() + switchNote : null;
                LastDecisiveAt = now;
                StickyReason = evaluation.Reason;
                StickyIdentity = elementIdentity;
                _stickyWasLowDensity = leader.Duration == StringTable.StickyDurationClass();
                _stickyElementPlaysSeconds = evaluation.PlayingDurationSeconds;
                ResetCandidate();
                RecordIdentity(leader.Keys, elementIdentity);
                return switched;
            }
            // Reached only while a sticky set remains, so lostSticky is false below and the call
            // returns false.
            LastSwitchNote = StringTable.HeldNotePrefix() + switchNote;
        }
        if (lostSticky)
        {
            ClearSticky();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds keys only while sticky. The new key inherits StickyIdentity when some sticky key is
    /// already recorded against that identity.
    /// </summary>
    public void AddSticky(string? key)
    {
        if (HasSticky && !string.IsNullOrWhiteSpace(key))
        {
            _stickyKeys.Add(key);
            if (StickyIdentity != null && _stickyKeys.Any(k => MatchesRecordedIdentity(k, StickyIdentity)))
                RecordIdentity(new SingleItemList<string>(key), StickyIdentity);
        }
    }

    public void ResetAll()
    {
        ClearSticky();
        _stickyKeyElements.Clear();
    }

    /// <summary>
    /// Gates are checked in order, and the first one that fails supplies the note. Example: a
    /// candidate is first seen at 0 s with LastLoadAt 0, then seen again at 3 s with LastLoadAt
    /// 2.5, while StickyQuietEvaluations is 2. Hits reach 2, 3 s meets QuietWindow and the 2.5 s
    /// load spread meets LoadWindow, so the switch is confirmed unless the duration gate applies.
    /// </summary>
    private bool MaySwitch(SourceFamily leader, double? playingSeconds, System.DateTimeOffset now, string? elementIdentity, out string note)
    {
        if (leader.ElementPlaysIt)
        {
            note = StringTable.ElementPlaysItNote();
            return true;
        }
        // A different identity switches at once, including null against non-null.
        if (!string.Equals(elementIdentity, StickyIdentity, System.StringComparison.Ordinal))
        {
            note = StringTable.NewIdentityNote();
            return true;
        }
        // Evidence carries over only if the leader shares a key with the candidate and the
        // candidate was seen within OverlapWindow. Otherwise the candidate restarts and its hits
        // go back to zero before this call's increment.
        bool continuing = _candidateSinceLastSelection.Overlaps(leader.Keys)
            && _candidateLastSeenAt is { } lastSeen && now - lastSeen <= OverlapWindow;
        if (!continuing)
        {
            ResetCandidate();
            _candidateSince = now;
            _candidateLastLoadAt = leader.LastLoadAt;
        }
        foreach (string key in leader.Keys)
            _candidateSinceLastSelection.Add(key);
        _candidateLastSeenAt = now;
        _candidateLoadHits++;
        // Evidence is recorded before the gates, so a refused call still advances the candidate.
        if (StickyQuietEvaluations < 2)
        {
            note = StringTable.NotQuietNote();
            return false;
        }
        // _candidateSince is non-null here. It is set whenever the candidate restarts, and
        // continuing requires a last-seen time that is set in the same call.
        if (_candidateLoadHits < 2 || now - _candidateSince!.Value < QuietWindow)
        {
            note = StringTable.NotStableNote();
            return false;
        }
        if (_candidateLastLoadAt is not { } firstLoad || leader.LastLoadAt is not { } lastLoad || lastLoad - firstLoad < LoadWindow)
        {
            note = StringTable.LoadOverlapNote();
            return false;
        }
        // Refuses to leave a sticky of the StickyDurationClass for a leader outside that class
        // when both playing durations match per DurationsMatch.
        if (_stickyWasLowDensity && leader.Duration != StringTable.StickyDurationClass()
            && _stickyElementPlaysSeconds is { } stickySeconds && playingSeconds is { } seconds
            && SourceMatcher.DurationsMatch(stickySeconds, seconds))
        {
            note = StringTable.SameDurationNote();
            return false;
        }
        note = StringTable.SwitchConfirmedNote();
        return true;
    }

    private void RecordIdentity(IEnumerable<string> keys, string? elementIdentity)
    {
        if (elementIdentity == null) return;
        foreach (string key in keys)
            _stickyKeyElements[key] = elementIdentity;
        // Above the cap, entries for other identities are dropped first. If the current identity
        // alone still exceeds the cap, keys are removed in enumeration order until 256 remain.
        if (_stickyKeyElements.Count > MaxRecordedIdentities)
        {
            foreach (string key in _stickyKeyElements.Where(pair => !string.Equals(pair.Value, elementIdentity, System.StringComparison.Ordinal)).Select(pair => pair.Key).ToList())
                _stickyKeyElements.Remove(key);
            while (_stickyKeyElements.Count > MaxRecordedIdentities)
                _stickyKeyElements.Remove(_stickyKeyElements.Keys.First());
        }
    }

    private void ResetCandidate()
    {
        _candidateSinceLastSelection.Clear();
        _candidateSince = null;
        _candidateLastSeenAt = null;
        _candidateLastLoadAt = null;
        _candidateLoadHits = 0;
    }

    private void ClearSticky()
    {
        _stickyKeys.Clear();
        StickySince = null;
        LastDecisiveAt = null;
        StickyReason = null;
        StickyIdentity = null;
        StickyQuietEvaluations = 0;
        _stickyWasLowDensity = false;
        _stickyElementPlaysSeconds = null;
        LastSwitchNote = null;
        ResetCandidate();
        LastResult = null;
        LastLoggedSignature = null;
        LastLoggedAt = null;
        LastSelectionAttempt = null;
    }
}

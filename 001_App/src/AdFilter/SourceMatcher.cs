/*
 * Works out which stream candidate a page's media element is really playing, using per-folder load
 * counts and the element's source URL, height and duration. A union-find pass first merges
 * candidates that share a canonical playlist or stream URL into groups. Each active folder's loads
 * then go to the one group whose segment or playlist folders match it best; folders tied between
 * groups are only counted as ambiguous. The element's source URL can mark a group outright. Each
 * group becomes a verdict with height and duration checks, the verdicts are ranked, and the leader
 * is judged against the first runner-up that is not a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvteFen.Core.Models;
using Playlists;
using PlaylistDescription = Playlists.FolderLoadStats;

namespace AdFilter
{
    public static class SourceMatcher
    {
        /// <summary>
        /// Decide asks for two loads from a leader whose height is not confirmed and a lead of at
        /// least two loads over a competing runner-up. Candidates past the first 64 are ignored.
        /// </summary>
        public const int MinimumSupportLoads = 2, MinimumLeaderGap = 2, MaxCandidates = 64;
        public const string ElementSourceKey = "element_source", SegmentFolderKey = "segment_folder", PlaylistFolderKey = "playlist_folder", ParentFolderKey = "parent_folder";
        public const string MatchReason = "match", MismatchReason = "mismatch", UnknownReason = "unknown";
        public const string MatchKey = "match", MismatchKey = "mismatch", UnknownKey = "unknown";
        /// <summary>
        /// DurationsMatch allows the larger of two seconds or three percent of the longer duration.
        /// </summary>
        public const double DurationToleranceSeconds = 2, DurationTolerancePercent = .03;
        public const string NoActivityReason = "no_activity", NoMatchingPlaylistReason = "no_matching_playlist", ElementPlaysItReason = "element_plays_it", SegmentsLoadReason = "segments_load", HeightMismatchReason = "height_mismatch", DurationMismatchReason = "duration_mismatch", ContentNotPlayingReason = "content_not_playing", ElementPlaysOtherSourceReason = "element_plays_other_source", TooFewLoadsReason = "too_few_loads", CompetingStreamReason = "competing_stream";
        /// <summary>
        /// A higher tier means stronger evidence. ScoreFolder and the tally merge keep the highest
        /// tier, and 0 means no match.
        /// </summary>
        private const int ElementSourceTier = 4, SegmentFolderTier = 3, PlaylistFolderTier = 2, ParentFolderTier = 1;

        /// <summary>
        /// Exposed as a public constant; nothing in this class reads it.
        /// </summary>
        public static readonly TimeSpan SampleWindow = TimeSpan.FromSeconds(8L);

        /// <summary>
        /// Builds one tally per group: the group the element plays and every group that alone wins
        /// a folder. It then turns each tally into a verdict, ranks them and decides. The three
        /// folder counters report how every active description was classified.
        /// </summary>
        public static SourceMatchResult EvaluateCandidates(IReadOnlyList<StreamCandidate> candidates, IReadOnlyList<PlaylistDescription> descriptions, int? playingHeight, string playingSourceUrl, double? playingDurationSeconds = null)
        {
            ArgumentNullException.ThrowIfNull(candidates, "candidates");
            ArgumentNullException.ThrowIfNull(descriptions, "descriptions");
            // Heights of zero or below, and durations that are non-finite or not positive, become
            // null. Summarize then reports unknown for them rather than mismatch.
            int? height = playingHeight is > 0 ? playingHeight : null;
            double? duration = playingDurationSeconds is { } requested && double.IsFinite(requested) && requested > 0 ? playingDurationSeconds : null;
            List<CandidateProfile> profiles = [.. candidates.Take(MaxCandidates).Select(candidate => new CandidateProfile(candidate))];
            // Descriptions with no loads never enter the matched, ambiguous or unmatched counts.
            List<PlaylistDescription> active = [.. descriptions.Where(description => description.Loads > 0)];
            if (profiles.Count == 0)
                return SourceMatchResult.NoCandidates(active.Count == 0 ? NoActivityReason : NoMatchingPlaylistReason, active.Count, height, duration);
            // Each entry is the root index of the profile's group, so members of one group share
            // an id.
            int[] groupIds = GroupByRelation(profiles);
            Dictionary<int, CandidateTally> tallies = [];
            // The playing group gets a tally even with no folder loads. This keeps ranked
            // non-empty and puts that group first, so Decide returns decisive.
            if (FindPlayingGroup(profiles, groupIds, playingSourceUrl) is { } playingGroup)
            {
                CandidateTally playing = TallyFor(playingGroup);
                playing.PlaysIt = true;
                playing.Tier = ElementSourceTier;
            }
            int matched = 0, ambiguous = 0, unmatched = 0;
            foreach (PlaylistDescription description in active)
            {
                // Keeps the best tier seen for this folder, breaking ties by the longer matching
                // prefix. The winners are every group that reaches that exact pair.
                int bestTier = 0, bestLength = 0;
                HashSet<int> winners = [];
                for (int index = 0; index < profiles.Count; index++)
                {
                    var (tier, length) = profiles[index].ScoreFolder(description.Folder);
                    if (tier == 0)
                        continue;
                    if (tier > bestTier || (tier == bestTier && length > bestLength))
                    {
                        bestTier = tier;
                        bestLength = length;
                        winners.Clear();
                        // Winners holds group ids, so two members of one group tying still count
                        // as a single winner.
                        winners.Add(groupIds[index]);
                    }
                    else if (tier == bestTier && length == bestLength)
                        winners.Add(groupIds[index]);
                }
                // A folder that no candidate matches, or that several groups match equally, adds
                // no loads to any tally.
                if (winners.Count == 0)
                    unmatched++;
                else if (winners.Count > 1)
                    ambiguous++;
                else
                {
                    matched++;
                    CandidateTally tally = TallyFor(winners.First());
                    tally.Loads += description.Loads;
                    tally.PageLoads += description.PageLoads;
                    tally.EngineLoads += description.EngineLoads;
                    tally.Folders++;
                    // The playing group keeps tier 4 even when it also wins folders at a lower
                    // tier.
                    tally.Tier = Math.Max(tally.Tier, bestTier);
                    if (description.LastLoadAt is { } lastLoadAt && (!tally.LastLoadAt.HasValue || lastLoadAt > tally.LastLoadAt.Value))
                        tally.LastLoadAt = lastLoadAt;
                }
            }
            // Order: the element's own group first, then non-mismatches before mismatches, then
            // more loads, then more folders.
            List<CandidateVerdict> ranked = [.. tallies
                .Select(pair => Summarize(pair.Key, pair.Value, profiles, groupIds, height, duration))
                .OrderByDescending(verdict => verdict.ElementPlaysIt)
                .ThenBy(verdict => verdict.IsMismatch)
                .ThenByDescending(verdict => verdict.Loads)
                .ThenByDescending(verdict => verdict.Folders)];
            // Reached when no group plays the element and every active folder was unmatched or
            // ambiguous.
            if (ranked.Count == 0)
                return new SourceMatchResult(Array.Empty<CandidateVerdict>(), null, false, active.Count == 0 ? NoActivityReason : NoMatchingPlaylistReason, matched, ambiguous, unmatched, height, duration);
            CandidateVerdict leader = ranked[0];
            // The runner-up skips mismatched verdicts, so a mismatched group never makes the
            // leader's win uncertain.
            CandidateVerdict? runnerUp = ranked.Skip(1).FirstOrDefault(verdict => !verdict.IsMismatch);
            var (decisive, reason) = Decide(leader, runnerUp);
            return new SourceMatchResult(ranked, leader, decisive, reason, matched, ambiguous, unmatched, height, duration);

            // Creates a tally the first time a group is credited, so only groups with evidence are
            // summarized.
            CandidateTally TallyFor(int group)
            {
                if (!tallies.TryGetValue(group, out CandidateTally? tally))
                {
                    tally = new CandidateTally();
                    tallies[group] = tally;
                }
                return tally;
            }
        }

        /// <summary>
        /// True when the two candidates share a canonical relation key directly. GroupByRelation
        /// also joins candidates linked through a third one.
        /// </summary>
        public static bool SharesRelation(StreamCandidate candidate, StreamCandidate other)
        {
            ArgumentNullException.ThrowIfNull(candidate, "candidate");
            ArgumentNullException.ThrowIfNull(other, "other");
            HashSet<string> keys = new CandidateProfile(candidate).RelationKeys;
            return new CandidateProfile(other).RelationKeys.Overlaps(keys);
        }

        /// <summary>
        /// Builds a semicolon-separated diagnostic line. Folder counts appear as
        /// matched/ambiguous/unmatched, and empty fields stand for missing values.
        /// </summary>
        public static string Describe(SourceMatchResult result, Func<string, string>? describeKey = null)
        {
            ArgumentNullException.ThrowIfNull(result, "result");
            return string.Join(';', [
                $"decisive={result.Decisive}",
                "reason=" + result.Reason,
                "height=" + (result.PlayingHeight?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
                "duration=" + (result.PlayingDurationSeconds?.ToString("F3", CultureInfo.InvariantCulture) ?? string.Empty),
                $"folders={result.MatchedFolders.ToString(CultureInfo.InvariantCulture)}/{result.AmbiguousFolders.ToString(CultureInfo.InvariantCulture)}/{result.UnmatchedFolders.ToString(CultureInfo.InvariantCulture)}",
                "leader=" + (result.Leader is null ? string.Empty : DescribeCandidate(result.Leader)),
                "runner_up=" + (result.RunnerUp is null ? string.Empty : DescribeCandidate(result.RunnerUp)),
            ]);

            string DescribeCandidate(CandidateVerdict candidate)
            {
                // Shows only the group's first key, run through describeKey when one is given.
                string url = candidate.Keys.Count <= 0 ? string.Empty : describeKey?.Invoke(candidate.Keys[0]) ?? candidate.Keys[0];
                return string.Join(',', [
                    "keys=" + candidate.Keys.Count.ToString(CultureInfo.InvariantCulture),
                    $"loads={candidate.Loads.ToString(CultureInfo.InvariantCulture)}/{candidate.PageLoads.ToString(CultureInfo.InvariantCulture)}{candidate.EngineLoads.ToString(CultureInfo.InvariantCulture)}",
                    "folders=" + candidate.Folders.ToString(CultureInfo.InvariantCulture),
                    "match=" + candidate.Match,
                    $"plays_it={candidate.ElementPlaysIt}",
                    $"height={candidate.Height}/{string.Join('/', candidate.Heights.Select(value => value.ToString(CultureInfo.InvariantCulture)))}",
                    candidate.Duration,
                    "url=" + url,
                ]);
            }
        }

        /// <summary>
        /// Checks run in a fixed order. Playing the element wins outright. A height or duration
        /// mismatch blocks a decision. Too few loads means the content is not playing. Finally the
        /// lead over the runner-up is tested.
        /// </summary>
        private static (bool Decisive, string Reason) Decide(CandidateVerdict leader, CandidateVerdict? runnerUp)
        {
            if (leader.ElementPlaysIt)
                return (true, ElementPlaysItReason);
            if (leader.Height == MismatchKey)
                return (false, HeightMismatchReason);
            if (leader.Duration == MismatchKey)
                return (false, DurationMismatchReason);
            // A confirmed height lowers the needed loads from 2 to 1.
            int minimumLoads = leader.Height == MatchKey ? 1 : MinimumSupportLoads;
            if (leader.Loads < minimumLoads)
                return (false, ContentNotPlayingReason);
            // The leader needs at least double the runner-up's loads and a gap of at least 2. With
            // 5 against 3 it fails (5 < 6). With 6 against 3 it passes. With 2 against 1 it fails
            // on the gap.
            if (runnerUp is not null && runnerUp.Loads > 0 && !runnerUp.IsMismatch && (leader.Loads < runnerUp.Loads * 2 || leader.Loads - runnerUp.Loads < MinimumLeaderGap))
                return (false, CompetingStreamReason);
            return (true, SegmentsLoadReason);
        }

        /// <summary>
        /// Combines the group's members. Heights come from video ladders and from the video heights
        /// reported by non-audio members, sorted highest first. Durations come from finite positive
        /// member values.
        /// </summary>
        private static CandidateVerdict Summarize(int group, CandidateTally tally, List<CandidateProfile> profiles, int[] groupIds, int? playingHeight, double? playingDuration)
        {
            List<CandidateProfile> members = [.. profiles.Where((_, index) => groupIds[index] == group)];
            List<string> keys = [.. members.Select(member => member.Candidate.Key)];
            HashSet<int> ladderHeights = members
                .Where(member => member.Candidate.Layout?.HasVideoLadder ?? false)
                .SelectMany(member => member.Candidate.Layout!.VideoHeights)
                .ToHashSet();
            HashSet<int> candidateHeights = members
                .Where(member => !member.Candidate.IsAudioOnly && member.Candidate.VideoHeight is > 0)
                .Select(member => member.Candidate.VideoHeight!.Value)
                .ToHashSet();
            List<int> heights = [.. ladderHeights.Union(candidateHeights).OrderByDescending(value => value)];
            bool audioOnly = members.All(member => member.Candidate.IsAudioOnly);
            string heightMatch;
            // Height is unknown when the playing height is missing, when every member is
            // audio-only, or when no heights are known.
            if (playingHeight is not { } targetHeight || audioOnly || heights.Count == 0)
                heightMatch = UnknownKey;
            else if (heights.Any(value => HeightsMatch(value, targetHeight)))
                heightMatch = MatchKey;
            else
                heightMatch = ladderHeights.Count > 0 ? MismatchKey : UnknownKey;
            List<double> durations = [.. members
                .Select(member => member.Candidate.DurationSeconds)
                .Where(value => value is { } seconds && double.IsFinite(seconds) && seconds > 0)
                .Select(value => value!.Value)];
            string durationMatch;
            // Any member duration within tolerance gives a match. If none is within tolerance the
            // result is a mismatch, and it is unknown without both sides.
            if (playingDuration is { } targetDuration && durations.Count != 0)
                durationMatch = durations.Any(value => DurationsMatch(value, targetDuration)) ? MatchKey : MismatchKey;
            else
                durationMatch = UnknownKey;
            // Labels the strongest evidence that credited the group. Tier 0 cannot occur, because
            // every tally is created either as the playing group or by a folder win.
            string evidence = tally.Tier switch
            {
                ElementSourceTier => ElementSourceKey,
                SegmentFolderTier => SegmentFolderKey,
                PlaylistFolderTier => PlaylistFolderKey,
                ParentFolderTier => ParentFolderKey,
                _ => string.Empty,
            };
            return new CandidateVerdict(keys, tally.Loads, tally.PageLoads, tally.EngineLoads, tally.Folders, evidence, tally.PlaysIt, heightMatch, heights, durationMatch, tally.LastLoadAt);
        }

        /// <summary>
        /// Example: 100 s against 102.5 s allows max(2, 3.075) = 3.075, so it matches. 30 s against
        /// 32.5 s allows only 2, so it does not.
        /// </summary>
        public static bool DurationsMatch(double left, double right)
            => double.IsFinite(left) && double.IsFinite(right) && left > 0 && right > 0 && Math.Abs(left - right) <= Math.Max(DurationToleranceSeconds, Math.Max(left, right) * DurationTolerancePercent);

        /// <summary>
        /// Tolerance is the larger of 8 or 6% of the left height. For 1080 that is 65, so 1040
        /// matches. Summarize passes the candidate height as left.
        /// </summary>
        public static bool HeightsMatch(int left, int right)
            => left > 0 && right > 0 && Math.Abs(left - right) <= Math.Max(8, (int)Math.Round(left * 0.06));

        /// <summary>
        /// Tries an exact canonical match first and returns the group of the first profile that
        /// holds it. Otherwise a key matches when its path is equal and its query parameters are
        /// all in the playing URL. If such matches point to two groups, it returns null.
        /// </summary>
        private static int? FindPlayingGroup(List<CandidateProfile> profiles, int[] groupIds, string playingSourceUrl)
        {
            string? canonical = PlaylistRelator.CanonicalUrl(playingSourceUrl);
            if (canonical == null)
                return null;
            for (int index = 0; index < profiles.Count; index++)
            {
                if (profiles[index].RelationKeys.Contains(canonical))
                    return groupIds[index];
            }
            // Query parameters are compared as raw name=value tokens in any order. A key without a
            // query fits any query on the same path.
            var (path, query) = SplitQuery(canonical);
            int? found = null;
            for (int index = 0; index < profiles.Count; index++)
            {
                foreach (string key in profiles[index].RelationKeys)
                {
                    var (keyPath, keyQuery) = SplitQuery(key);
                    if (string.Equals(path, keyPath, StringComparison.Ordinal) && keyQuery.IsSubsetOf(query))
                    {
                        if (found is { } previous && previous != groupIds[index])
                            return null;
                        found = groupIds[index];
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Splits at the first question mark. With none, the query set is empty.
        /// </summary>
        private static (string, HashSet<string>) SplitQuery(string url)
        {
            int separator = url.IndexOf('?');
            return separator < 0
                ? (url, new HashSet<string>(StringComparer.Ordinal))
                : (url[..separator], url[(separator + 1)..].Split('&').ToHashSet(StringComparer.Ordinal));
        }

        /// <summary>
        /// Union-find over the profiles. Owners remembers the first profile holding each key, and a
        /// later holder merges its root into that owner's root. Sharing is transitive: A–B and B–C
        /// make one group.
        /// </summary>
        private static int[] GroupByRelation(List<CandidateProfile> profiles)
        {
            int[] parents = [.. Enumerable.Range(0, profiles.Count)];
            Dictionary<string, int> owners = new(StringComparer.Ordinal);
            for (int index = 0; index < profiles.Count; index++)
            {
                foreach (string key in profiles[index].RelationKeys)
                {
                    if (owners.TryGetValue(key, out int owner))
                    {
                        int root = Find(index), ownerRoot = Find(owner);
                        if (root != ownerRoot)
                            parents[root] = ownerRoot;
                    }
                    else
                        owners[key] = index;
                }
            }
            return [.. Enumerable.Range(0, profiles.Count).Select(Find)];

            int Find(int index)
            {
                // Path halving points each visited node at its grandparent, which shortens later
                // lookups.
                for (; parents[index] != index; index = parents[index])
                    parents[index] = parents[parents[index]];
                return index;
            }
        }

        private static bool IsRootFolder(string folder)
        {
            int marker = folder.IndexOf("://", StringComparison.Ordinal);
            return marker >= 0 && folder.IndexOf('/', marker + 3) == folder.Length - 1;
        }

        /// <summary>
        /// Totals credited to one group during EvaluateCandidates. LastLoadAt keeps the latest load
        /// time seen.
        /// </summary>
        private sealed class CandidateTally
        {
            public int Loads;
            public int PageLoads;
            public int EngineLoads;
            public int Folders;
            public int Tier;
            public bool PlaysIt;
            public DateTimeOffset? LastLoadAt;
        }

        /// <summary>
        /// Holds the candidate's canonical URLs and folders, worked out once so the scoring loops
        /// do not recompute them.
        /// </summary>
        private sealed class CandidateProfile
        {
            private readonly StreamCandidate candidate;
            private readonly HashSet<string> relationKeys;
            private readonly List<string> segmentFolders;
            private readonly List<string> playlistFolders;

            public CandidateProfile(StreamCandidate candidate)
            {
                this.candidate = candidate;
                List<string> urls = new List<string> { candidate.StreamUrl };
                StreamPlaylistLayout? layout = candidate.Layout;
                if (layout is not null)
                {
                    urls.AddRange(layout.PlaylistUrls);
                    segmentFolders = layout.SegmentFolders.ToList();
                }
                else
                    segmentFolders = new List<string>();
                // URLs that cannot be canonicalized are dropped, so the key set can be empty. Such
                // a candidate never groups with another and cannot be found as the playing source.
                relationKeys = urls.Select(PlaylistRelator.CanonicalUrl).OfType<string>().ToHashSet(StringComparer.Ordinal);
                playlistFolders = urls.Select(StreamPlaylistLayout.FolderOf).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
            }

            public StreamCandidate Candidate => candidate;

            public HashSet<string> RelationKeys => relationKeys;

            public List<string> SegmentFolders => segmentFolders;

            public List<string> PlaylistFolders => playlistFolders;

            /// <summary>
            /// Scores one described folder against this candidate. A segment folder equal to it or
            /// a non-root prefix of it gives tier 3. A playlist folder the same way gives tier 2. A
            /// described folder that is a non-root prefix of a playlist folder gives tier 1. The
            /// length is that of the shorter, matched folder.
            /// </summary>
            public (int Tier, int Length) ScoreFolder(string folder)
            {
                (int Tier, int Length) best = (0, 0);
                foreach (string segmentFolder in SegmentFolders)
                {
                    if (string.Equals(folder, segmentFolder, StringComparison.Ordinal) || (!IsRootFolder(segmentFolder) && folder.StartsWith(segmentFolder, StringComparison.Ordinal)))
                        best = Better(best, (SegmentFolderTier, segmentFolder.Length));
                }
                foreach (string playlistFolder in PlaylistFolders)
                {
                    if (string.Equals(folder, playlistFolder, StringComparison.Ordinal) || (!IsRootFolder(playlistFolder) && folder.StartsWith(playlistFolder, StringComparison.Ordinal)))
                        best = Better(best, (PlaylistFolderTier, playlistFolder.Length));
                    else if (!IsRootFolder(folder) && playlistFolder.StartsWith(folder, StringComparison.Ordinal))
                        best = Better(best, (ParentFolderTier, folder.Length));
                }
                return best;
            }

            /// <summary>
            /// Higher tier wins. On equal tiers the longer folder wins, and an exact tie keeps the
            /// current value.
            /// </summary>
            private static (int Tier, int Length) Better((int Tier, int Length) current, (int Tier, int Length) candidate)
                => candidate.Tier > current.Tier || (candidate.Tier == current.Tier && candidate.Length > current.Length) ? candidate : current;
        }
    }
}

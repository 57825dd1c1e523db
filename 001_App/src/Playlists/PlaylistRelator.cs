/*
 * Groups stream listings that refer to one playlist and, inside each group, carries a shared
 * lifecycle or duration over to members that lack one. Resolve canonicalizes each listing's
 * address with CanonicalUrl and builds relation sets from each listing's layout variants and from
 * page listings. It then merges queue positions in a union-find forest by relation set, by
 * identical canonical address and, for listings outside every relation set, by shared folder and
 * audio-only flag. Each resulting group of two or more goes to Emit, which settles a common
 * lifecycle and a consensus duration or records a refusal. Emit then uses Partner and the
 * RelationFor closure, which reads Resolve's relation sets, keys, linked flags and folders, to
 * name a witness for every filled-in value.
 */
namespace Playlists;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AdFilter;
using App.Strings;
using EvteFen.Core.Models;

/// <summary>
/// Relates stream listings that point at the same playlist and fills in a
/// missing lifecycle or duration from the best related listing.
/// </summary>
public static class PlaylistRelator
{
    /// <summary>
    /// Caps the listings kept by Resolve; once 96 usable ones are queued, the rest of the input is
    /// not read.
    /// </summary>
    public const int MaxListings = 96;
    /// <summary>
    /// Caps the layout and page relation sets together; layouts are processed first, so page
    /// listings only get whatever room is left.
    /// </summary>
    public const int MaxRelationGroups = 64;
    public const string MasterRelation = "master";
    public const string VariantRelation = "variant";
    public const string SameMasterRelation = "same-master";
    public const string SamePlaylistRelation = "same-playlist";
    public const string PresentationRelation = "presentation";
    public const string SameFolderRelation = "same-folder";
    public const string ProbeRelation = "probe";
    public const string PageReadRelation = "page-read";
    public const string AddressRelation = "address";
    public const string FolderRelation = "folder";
    /// <summary>
    /// Counted before any filtering, so a parameter past the 64th never reaches the canonical key
    /// even when earlier ones are dropped.
    /// </summary>
    private const int MaxQueryParameters = 64;

    /// <summary>
    /// Matched against the unescaped parameter name, ignoring case; a parameter whose name is in
    /// this set does not affect the canonical key.
    /// </summary>
    private static readonly HashSet<string> IgnoredParameters = new(
        StringComparer.OrdinalIgnoreCase)
    {
        StringTable.IgnoredParameter1(),
        StringTable.IgnoredParameter2(),
        StringTable.IgnoredParameter3(),
        StringTable.IgnoredParameter4(),
        StringTable.IgnoredParameter5(),
        StringTable.IgnoredParameter6(),
        StringTable.IgnoredParameter7(),
        StringTable.IgnoredParameter8(),
        StringTable.IgnoredParameter9(),
        StringTable.IgnoredParameter10(),
        StringTable.IgnoredParameter11(),
        StringTable.IgnoredParameter12(),
        StringTable.IgnoredParameter13(),
        StringTable.IgnoredParameter14(),
        StringTable.IgnoredParameter15(),
        StringTable.IgnoredParameter16(),
        StringTable.IgnoredParameter17(),
        StringTable.IgnoredParameter18(),
        StringTable.IgnoredParameter19(),
        StringTable.IgnoredParameter20(),
        StringTable.IgnoredParameter21(),
        StringTable.IgnoredParameter22(),
        StringTable.IgnoredParameter23(),
        StringTable.IgnoredParameter24(),
        StringTable.IgnoredParameter25(),
        StringTable.IgnoredParameter26(),
        StringTable.IgnoredParameter27(),
        StringTable.IgnoredParameter28(),
    };

    /// <summary>
    /// A parameter name that begins with any of these, ignoring case, is dropped as well.
    /// </summary>
    private static readonly string[] IgnoredParameterPrefixes =
    {
        StringTable.IgnoredParameterPrefix1(),
        StringTable.IgnoredParameterPrefix2(),
    };

    /// <summary>
    /// Links the listings through their canonical addresses, their layout
    /// manifests, the page listings and their folders, then records for
    /// every linked group which lifecycle and duration were taken over and
    /// which groups disagree.
    /// </summary>
    public static StreamSourceIdentityResult Resolve(
        IReadOnlyList<StreamSourceIdentityCandidate> candidates,
        IReadOnlyList<StreamPageListing> pageListings = null)
    {
        ArgumentNullException.ThrowIfNull(candidates, nameof(candidates));
        // queueEntries and UrlKeys are parallel lists: position i in each describes the same
        // listing, and every later index refers to this position rather than to the input list.
        var queueEntries = new List<StreamSourceIdentityCandidate>();
        var UrlKeys = new List<string>();
        foreach (StreamSourceIdentityCandidate candidate in candidates)
        {
            if (queueEntries.Count >= MaxListings)
            {
                break;
            }

            // Null listings, blank keys and addresses without a canonical form are skipped and do
            // not count toward MaxListings.
            if (candidate is null || string.IsNullOrWhiteSpace(candidate.Key))
            {
                continue;
            }

            string canonicalUrl = CanonicalUrl(candidate.Url);
            if (canonicalUrl is not null)
            {
                queueEntries.Add(candidate);
                UrlKeys.Add(canonicalUrl);
            }
        }

        // A group needs two listings, so with fewer usable ones no relation can exist.
        if (queueEntries.Count < 2)
        {
            return StreamSourceIdentityResult.None;
        }

        // Maps each canonical key to the ascending positions that share it; IndicesForUrl resolves
        // layout and page addresses through this map, so an address that matches no queued listing
        // contributes nothing.
        var UrlIndex = new Dictionary<string, List<int>>(
            StringComparer.Ordinal);
        for (int index = 0; index < queueEntries.Count; index++)
        {
            if (!UrlIndex.TryGetValue(
                UrlKeys[index],
                out List<int> bucket))
            {
                bucket = new List<int>();
                UrlIndex[UrlKeys[index]] = bucket;
            }

            bucket.Add(index);
        }

        // Each set pairs direct members with vouched members; RelationFor later checks which side
        // each listing of a pair sits on to grade the pair.
        var RelationSets =
            new List<(HashSet<int> Direct, HashSet<int> Vouched, string Evidence)>();
        for (int index = 0;
            index < queueEntries.Count && RelationSets.Count < MaxRelationGroups;
            index++)
        {
            // Only a layout with at least one variant yields a set, and its own listing is always
            // direct even when its manifest address matches nothing.
            if ((queueEntries[index].Layout is not { } layout) ||
                (layout.Variants is not { Count: > 0 }))
            {
                continue;
            }

            var direct = new HashSet<int> { index };
            direct.UnionWith(IndicesForUrl(layout.ManifestUrl));

            var vouched = new HashSet<int>();
            foreach (StreamPlaylistVariant layoutVariant in layout.Variants)
            {
                vouched.UnionWith(IndicesForUrl(layoutVariant.Url));
            }

            RelationSets.Add((
                direct,
                vouched,
                StringTable.ManifestEvidence()));
        }

        // A missing pageListings argument behaves as an empty list.
        foreach (StreamPageListing pageListing
            in pageListings ?? Array.Empty<StreamPageListing>())
        {
            if (RelationSets.Count >= MaxRelationGroups)
            {
                break;
            }

            // A page listing without a variant list is skipped even if its master address would
            // match; at most the first 32 variant addresses are looked up.
            if (pageListing?.VariantUrls is null)
            {
                continue;
            }

            var direct = new HashSet<int>(IndicesForUrl(pageListing.MasterUrl));
            var vouched = new HashSet<int>();
            foreach (string vouchedUrl in pageListing.VariantUrls.Take(32))
            {
                vouched.UnionWith(IndicesForUrl(vouchedUrl));
            }

            // Unlike layout sets, a page set is kept only when at least one of its addresses
            // matched a queued listing.
            if (direct.Count + vouched.Count > 0)
            {
                RelationSets.Add((
                    direct,
                    vouched,
                    StringTable.PageListingEvidence()));
            }
        }

        // Listings marked here are left out of folder grouping and out of the folder fallback in
        // RelationFor.
        var LinkedFlags = new bool[queueEntries.Count];
        foreach ((HashSet<int> direct, HashSet<int> vouched, string _) in RelationSets)
        {
            foreach (int member in direct.Concat(vouched))
            {
                LinkedFlags[member] = true;
            }
        }

        // Union-find forest over queue positions, each position starting as its own root.
        var Parents = Enumerable.Range(0, queueEntries.Count).ToArray();

        foreach ((HashSet<int> direct, HashSet<int> vouched, string _) in RelationSets)
        {
            List<int> members = direct.Concat(vouched).ToList();
            // Joining every member to the first puts the whole set in one tree; a listing
            // appearing on both sides simply finds the same root again.
            for (int index = 1; index < members.Count; index++)
            {
                Union(members[0], members[index]);
            }
        }

        // Listings with equal canonical keys join one group whether or not any relation set covers
        // them.
        foreach (List<int> peers in UrlIndex.Values)
        {
            for (int index = 1; index < peers.Count; index++)
            {
                Union(peers[0], peers[index]);
            }
        }

        // Holds a folder only for unlinked listings that have one and stays null elsewhere, which
        // RelationFor depends on.
        var Folders = new string[queueEntries.Count];
        var entryByFolder =
            new Dictionary<string, int>(StringComparer.Ordinal);
        for (int index = 0; index < queueEntries.Count; index++)
        {
            if (LinkedFlags[index])
            {
                continue;
            }

            string folder = FolderOf(queueEntries[index].Url);
            if (folder is null)
            {
                continue;
            }

            Folders[index] = folder;
            // The key carries the audio-only flag, so audio-only and audio-video listings in one
            // folder are not joined here; each later listing joins the first one seen with the
            // same key.
            string key = (queueEntries[index].IsAudioOnly
                ? StringTable.AudioOnlyKeyPrefix()
                : StringTable.AudioVideoKeyPrefix()) + folder;
            if (entryByFolder.TryGetValue(key, out int peerIndex))
            {
                Union(peerIndex, index);
            }
            else
            {
                entryByFolder[key] = index;
            }
        }

        var recordEntries = new List<StreamSourceIdentityRecordEntry>();
        var refusals = new List<StreamSourceIdentityRefusal>();
        // Grouping positions by root gives the connected groups, and singletons are dropped;
        // because Union keeps the lower root, each root is its group's lowest position.
        foreach (IGrouping<int, int> network in
            Enumerable.Range(0, queueEntries.Count)
                .GroupBy(FindRoot)
                .Where(network => network.Count() > 1))
        {
            Emit(
                network.OrderBy(member => member).ToList(),
                queueEntries,
                RelationFor,
                recordEntries,
                refusals);
        }

        // When no group filled anything or conflicted, the shared empty result is returned instead
        // of a new one.
        if (recordEntries.Count != 0 || refusals.Count != 0)
        {
            return new StreamSourceIdentityResult(
                recordEntries,
                refusals);
        }

        return StreamSourceIdentityResult.None;

        // Returns the bucket held in UrlIndex itself, not a copy; callers only read it into their
        // own sets.
        List<int> IndicesForUrl(string url)
        {
            string key = CanonicalUrl(url);
            return key is not null && UrlIndex.TryGetValue(
                key,
                out List<int> members)
                ? members
                : new List<int>();
        }

        // Path halving: each visited node is pointed at its grandparent, shortening later lookups
        // without recursion.
        int FindRoot(int index)
        {
            while (Parents[index] != index)
            {
                Parents[index] = Parents[Parents[index]];
                index = Parents[index];
            }

            return index;
        }

        // The higher root is hung under the lower one, so a group's root is always its smallest
        // position; joining roots 5 and 2, for example, sets Parents[5] to 2.
        void Union(int left, int right)
        {
            int leftRoot = FindRoot(left);
            int rightRoot = FindRoot(right);
            if (leftRoot != rightRoot)
            {
                Parents[Math.Max(leftRoot, rightRoot)] =
                    Math.Min(leftRoot, rightRoot);
            }
        }

        (string Relation, string Evidence, int Confidence) RelationFor(
            int first,
            int second)
        {
            (string Relation, string Evidence, int Confidence) best = (
                StringTable.Text4164(),
                StringTable.ManifestEvidence(),
                0);
            // Keeps the strongest grade over all sets: 3 when one listing is vouched and the other
            // direct, 2 when both are vouched, nothing when both are direct or either is absent;
            // only a strictly higher grade replaces the current one, so the earliest set wins
            // ties.
            foreach (
                (
                    HashSet<int> direct,
                    HashSet<int> vouched,
                    string evidence) in RelationSets
            )
            {
                (string Relation, string Evidence, int Confidence) relation;
                if (vouched.Contains(first) && direct.Contains(second))
                {
                    relation = (StringTable.VariantRelationLabel(), evidence, 3);
                }
                else if (direct.Contains(first) && vouched.Contains(second))
                {
                    relation = (StringTable.Text4165(), evidence, 3);
                }
                else if (vouched.Contains(first) && vouched.Contains(second))
                {
                    relation = (StringTable.Text4166(), evidence, 2);
                }
                else
                {
                    continue;
                }

                if (relation.Confidence > best.Confidence)
                {
                    best = relation;
                }
            }

            // An identical canonical key grades the pair 3 whenever no set already did, replacing
            // a grade of 2 from shared variants.
            if (best.Confidence < 3 &&
                string.Equals(
                    UrlKeys[first],
                    UrlKeys[second],
                    StringComparison.Ordinal))
            {
                best = (StringTable.Text4167(), StringTable.Text4168(), 3);
            }

            // The folder fallback applies only when nothing else graded the pair and both listings
            // are outside every relation set; a null first folder never matches.
            if (best.Confidence == 0 &&
                !LinkedFlags[first] &&
                !LinkedFlags[second])
            {
                string firstFolder = Folders[first];
                if (firstFolder is not null &&
                    string.Equals(
                        firstFolder,
                        Folders[second],
                        StringComparison.Ordinal))
                {
                    best = (StringTable.Text4169(), StringTable.Text4170(), 1);
                }
            }

            // A pair with no relation still returns the default at confidence 0, which Partner
            // accepts when nothing better exists.
            return best;
        }
    }

    /// <summary>
    /// Drops the ignored cache and tracking parameters, lower-cases the
    /// remaining parameter names and sorts them, so two spellings of one
    /// playlist address compare equal.
    /// </summary>
    public static string CanonicalUrl(string url)
    {
        // A null relation key ends the work before the address is parsed; a non-null result always
        // begins with the relation key.
        string relationKey = StreamPlaylistLayout.RelationKeyOf(url);
        if (relationKey is null ||
            !Uri.TryCreate(
                url.Trim(),
                UriKind.Absolute,
                out Uri parsed))
        {
            return null;
        }

        string query = parsed.Query;
        // An empty query or a lone question mark leaves just the relation key.
        if (query.Length <= 1)
        {
            return relationKey;
        }

        // Example: the query ?B=1&a=2, assuming neither name is ignored, becomes B=1 and a=2, then
        // b=1 and a=2, then sorts to a=2&b=1; only names are lower-cased, values keep their case,
        // and parameter order stops mattering.
        List<string> parameters = query
            .Substring(1)
            .Split(
                '&',
                StringSplitOptions.RemoveEmptyEntries)
            .Take(MaxQueryParameters)
            .Where(parameter =>
                !parameter.StartsWith(
                    StringTable.Text4163(),
                    StringComparison.OrdinalIgnoreCase) &&
                !StreamPlaylist.IsNumericQueryParameter(parameter) &&
                !IsIgnoredParameter(parameter))
            .Select(Lowercase)
            .OrderBy(parameter => parameter, StringComparer.Ordinal)
            .ToList();
        // When every parameter is filtered out, the key equals that of the same address without a
        // query.
        return parameters.Count == 0
            ? relationKey
            : relationKey +
                StringTable.QueryDelimiter() +
                string.Join('&', parameters);
    }

    /// <summary>
    /// True only when both addresses have canonical forms and they match.
    /// </summary>
    public static bool SameRelation(string left, string right)
    {
        // The right address is canonicalized only when the left one has a key; a null left key
        // leaves rightKey null, so the result is false.
        string leftKey = CanonicalUrl(left);
        string rightKey = leftKey is null ? null : CanonicalUrl(right);
        return rightKey is not null &&
            string.Equals(leftKey, rightKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// The lower-cased origin and directory of an http or https address.
    /// </summary>
    public static string FolderOf(string url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            url.Length > 2048 ||
            !Uri.TryCreate(
                url.Trim(),
                UriKind.Absolute,
                out Uri parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp &&
                parsed.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        // Example: the path /a/b/c.m3u8 has its last slash at 4, giving the lower-cased scheme and
        // authority followed by /a/b/; a file directly under the root has its last slash at 0 and
        // yields null, so it never groups by folder. The path keeps its case.
        string path = parsed.AbsolutePath;
        int lastSlash = path.LastIndexOf('/');
        return lastSlash > 0
            ? (parsed.Scheme + StringTable.SchemeDelimiter() + parsed.Authority)
                .ToLowerInvariant() + path.Substring(0, lastSlash + 1)
            : null;
    }

    /// <summary>
    /// Supplies the labels in Emit's lifecycle-conflict detail; every kind other than the three
    /// named ones, Unknown included, gets the unknown label.
    /// </summary>
    public static string LifecycleLabel(StreamLifecycleKind lifecycle)
    {
        return lifecycle switch
        {
            StreamLifecycleKind.Vod => StringTable.VodLabel(),
            StreamLifecycleKind.Live => StringTable.LiveLabel(),
            StreamLifecycleKind.Event => StringTable.EventLabel(),
            _ => StringTable.UnknownLifecycleLabel(),
        };
    }

    private static bool IsIgnoredParameter(string parameter)
    {
        // Only the name before the first equals sign is checked; a parameter with an empty name,
        // such as one starting with an equals sign, is kept.
        int separator = parameter.IndexOf('=');
        string Key = separator < 0
            ? parameter
            : parameter.Substring(0, separator);
        if (Key.Length == 0)
        {
            return false;
        }

        // Names are unescaped before matching, so a percent-encoded spelling of an ignored name is
        // dropped as well.
        Key = Uri.UnescapeDataString(Key);
        return IgnoredParameters.Contains(Key) ||
            IgnoredParameterPrefixes.Any(prefix => Key.StartsWith(
                prefix,
                StringComparison.OrdinalIgnoreCase));
    }

    private static string Lowercase(string parameter)
    {
        // Everything from the first equals sign on is kept unchanged, so values stay
        // case-sensitive in the canonical key.
        int separator = parameter.IndexOf('=');
        return separator < 0
            ? parameter.ToLowerInvariant()
            : parameter.Substring(0, separator).ToLowerInvariant() +
                parameter.Substring(separator);
    }

    private static void Emit(
        List<int> members,
        List<StreamSourceIdentityCandidate> Listings,
        Func<int, int, (string Relation, string Evidence, int Confidence)> relate,
        List<StreamSourceIdentityRecordEntry> recordEntries,
        List<StreamSourceIdentityRefusal> refusals)
    {
        // Every refusal for this group lists all member keys, not only those that disagree.
        List<string> keys = members.Select(member => Listings[member].Key).ToList();
        List<int> known = members
            .Where(member => Listings[member].Lifecycle !=
                StreamLifecycleKind.Unknown)
            .ToList();
        List<StreamLifecycleKind> lifecycles = known
            .Select(member => Listings[member].Lifecycle)
            .Distinct()
            .ToList();
        StreamLifecycleKind? CommonLifecycle = null;
        bool lifecycleConflicted = false;
        // With no known lifecycle in the group the common value stays null, so no member gets a
        // lifecycle filled in.
        if (lifecycles.Count == 1)
        {
            CommonLifecycle = lifecycles[0];
        }
        else if (lifecycles.Count > 1)
        {
            // The kinds are distinct and all open-ended, so more than one can only mean Event with
            // Live, and Live is chosen.
            if (lifecycles.All(IsOpenEnded))
            {
                CommonLifecycle = lifecycles.Contains(StreamLifecycleKind.Live)
                    ? StreamLifecycleKind.Live
                    : StreamLifecycleKind.Event;
            }
            else
            {
                // Any mix that includes a closed lifecycle is refused; the detail lists the labels
                // sorted ordinally and joined with plus signs.
                lifecycleConflicted = true;

                refusals.Add(new StreamSourceIdentityRefusal(
                    keys,
                    StringTable.LifecycleConflictReason(),
                    string.Join(
                        '+',
                        lifecycles
                            .Select(LifecycleLabel)
                            .OrderBy(label => label, StringComparer.Ordinal))));
            }
        }

        // Durations are not reconciled when the lifecycle conflicted or the shared lifecycle is
        // open-ended; otherwise only positive durations of listings that are not themselves Event
        // or Live count.
        List<int> timed = lifecycleConflicted ||
            (CommonLifecycle is StreamLifecycleKind common && IsOpenEnded(common))
            ? new List<int>()
            : members
                .Where(member =>
                    Listings[member].Duration is TimeSpan duration &&
                    duration > TimeSpan.Zero &&
                    !IsOpenEnded(Listings[member].Lifecycle))
                .ToList();

        TimeSpan? consensusDuration = null;
        if (timed.Count > 0)
        {
            List<TimeSpan> Durations = timed
                .Select(member => Listings[member].Duration.Value)
                .ToList();
            // Every pair must be close within the 0.05 tolerance, not only each duration against
            // one reference; when all agree, the longest one becomes the consensus.
            if (Durations.All(Target => Durations.All(other =>
                StreamClassification.AreDurationsClose(Target, other, 0.05))))
            {
                consensusDuration = Durations.Max();
            }
            else
            {
                // The detail lists each timed duration in seconds, in member order, formatted with
                // the invariant culture.
                refusals.Add(new StreamSourceIdentityRefusal(
                    keys,
                    StringTable.DurationConflictReason(),
                    string.Join(
                        '+',
                        Durations.Select(duration =>
                            duration.TotalSeconds.ToString(
                                StringTable.StringEntry36(),
                                CultureInfo.InvariantCulture)))));
            }
        }

        foreach (int member in members)
        {
            StreamSourceIdentityCandidate candidate = Listings[member];
            // A member is filled only where it lacks a value: an Unknown lifecycle takes the
            // common one, and a missing or non-positive duration takes the consensus unless the
            // member's effective lifecycle is open-ended.
            bool normalizedLifecycle =
                candidate.Lifecycle == StreamLifecycleKind.Unknown &&
                CommonLifecycle is not null;
            StreamLifecycleKind lifecycle = normalizedLifecycle
                ? CommonLifecycle.Value
                : candidate.Lifecycle;
            bool normalizedDuration = consensusDuration is not null &&
                (candidate.Duration is null ||
                    candidate.Duration.Value.Ticks <= 0) &&
                !IsOpenEnded(lifecycle);
            if (!normalizedLifecycle && !normalizedDuration)
            {
                continue;
            }

            // The lifecycle witness is sought among known listings whose open-endedness matches
            // the common lifecycle, the duration witness among the timed listings.
            int? lifecyclePartner = normalizedLifecycle
                ? Partner(
                    member,
                    known.Where(peer =>
                        IsOpenEnded(Listings[peer].Lifecycle) ==
                            IsOpenEnded(CommonLifecycle.Value)),
                    relate)
                : null;
            int? durationPartner = normalizedDuration
                ? Partner(member, timed, relate)
                : null;
            // The lifecycle witness decides the record's relation and evidence when both exist,
            // though the record keeps both witness keys; a member for which no witness is found
            // gets no record.
            if ((lifecyclePartner ?? durationPartner) is int witness)
            {
                (
                    string relation,
                    string evidence,
                    _
                ) = relate(member, witness);
                recordEntries.Add(new StreamSourceIdentityRecordEntry(
                    candidate.Key,
                    normalizedLifecycle ? CommonLifecycle : null,
                    lifecyclePartner is int lifecycleWitness
                        ? Listings[lifecycleWitness].Key
                        : null,
                    normalizedDuration ? consensusDuration : null,
                    durationPartner is int durationWitness
                        ? Listings[durationWitness].Key
                        : null,
                    relation,
                    evidence));
            }
        }
    }

    /// <returns>
    /// The other member with the strongest relation to the given one,
    /// the earliest on a tie, or null when there is none.
    /// </returns>
    private static int? Partner(
        int member,
        IEnumerable<int> others,
        Func<int, int, (string Relation, string Evidence, int Confidence)> relate)
    {
        // Starting the score at -1 accepts any other member even at confidence 0, so null comes
        // back only when others holds nothing but the member itself.
        int? best = default;
        int score = -1;
        foreach (int other in others)
        {
            if (other == member)
            {
                continue;
            }

            int confidence = relate(member, other).Confidence;
            if (confidence > score)
            {
                best = other;
                score = confidence;
            }
        }

        return best;
    }

    /// <summary>
    /// Event and Live count as open-ended: such listings never receive a duration and never serve
    /// as duration evidence.
    /// </summary>
    private static bool IsOpenEnded(StreamLifecycleKind lifecycle)
    {
        return lifecycle is StreamLifecycleKind.Event or
            StreamLifecycleKind.Live;
    }
}

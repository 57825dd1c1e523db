/*
 * Keeps recent playlist reads in memory, in a least-recently-used store keyed by case-insensitive
 * normalised URL, and for master playlists also keeps the keys of their variants. Record
 * normalises the read's URL and skips a read whose content matches the newest stored read. It can
 * reset the history, then appends the read, trims the list and evicts old keys. CollectRelatedUrls
 * expands requested URLs through the variant links, and Summarize turns the stored reads for those
 * keys into evidence records. The shared counter seq stamps LastUse in Record and Summarize, so
 * that eviction and Snapshot order entries by recency.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AdFilter;
using App.Strings;
using VariantSnapshot = Playlists.StreamPageListing;

namespace Playlists;

/// <summary>
/// Playlists counts the keys that gave at least one read, and Reads always equals Evidence.Count.
/// </summary>
public sealed record ReadSummary(
    IReadOnlyList<RecordBase> Evidence,
    bool HasLifecycleReads,
    int Playlists,
    int Reads)
{
    public static ReadSummary None { get; } = new(Array.Empty<RecordBase>(), false, 0, 0);
}

/// <summary>
/// Recent playlist reads held in memory only, keyed by normalised URL. At most
/// <see cref="MaxEntries"/> keys and <see cref="MaxReadsPerEntry"/> reads per key
/// are kept; the least recently used key is evicted first.
/// </summary>
public sealed class PlaylistCache
{
    /// <summary>
    /// MaxVariantKeys caps the output of CollectRelatedUrls, while each master's own variant list
    /// is capped separately at 32.
    /// </summary>
    public const int MaxEntries = 64, MaxReadsPerEntry = 8, MaxVariantKeys = 48;
    /// <summary>
    /// Increasing use stamp, and a larger LastUse means more recently used.
    /// </summary>
    private long seq;

    private readonly Dictionary<string, CacheEntry> keys = new(StringComparer.OrdinalIgnoreCase);

    public int Count => keys.Count;

    public ReadOutcome Record(StreamPlaylist read, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(read);
        var key = StreamPlaylist.NormalizeUrl(read.Url);
        if (key == null)
            return new ReadOutcome(false, false, false, false, string.Empty, 0, StringTable.NotStoredNoKey());

        var isFirstRead = !keys.TryGetValue(key, out var entry);
        if (entry == null)
        {
            entry = new CacheEntry(key);
            keys[key] = entry;
        }
        // The stamp is bumped before the unchanged check, so repeated identical reads still keep
        // the key from being evicted.
        entry.LastUse = ++seq;

        var previous = entry.Reads.Count > 0 ? entry.Reads[^1].PlaylistRead : null;
        if (previous != null && previous.MatchesContent(read))
            return new ReadOutcome(false, false, false, false, key, entry.Reads.Count, StringTable.NotStoredUnchanged());

        // History survives only across consecutive reads of the same format where neither is an
        // HLS master. A switch between HLS and DASH, a previous master, or a new HLS master drops
        // the older reads, so the advance and end checks below compare like with like.
        if (previous != null
            && (previous.IsDash != read.IsDash || read is { IsDash: false, IsMaster: true } || previous.IsMaster))
        {
            entry.Reads.Clear();
            previous = null;
        }

        var advanced = previous != null && previous.IsOpenHlsPlaylist && read.IsOpenHlsPlaylist && IsAdvance(previous, read);
        var becameEnded = previous != null && previous.IsOpenHlsPlaylist && read.IsEndedHlsPlaylist;

        entry.Reads.Add((read, observedAt));
        // Oldest reads go first, so the ninth read removes index 0 and the list stays at 8.
        while (entry.Reads.Count > MaxReadsPerEntry)
            entry.Reads.RemoveAt(0);

        if (read is { IsDash: false, IsMaster: true })
        {
            // Variant URLs that fail to normalise are dropped, and so are the master's own key and
            // duplicates, with at most 32 kept.
            entry.VariantKeys = read.Variants
                .Select(variant => StreamPlaylist.NormalizeUrl(variant.Url))
                .OfType<string>()
                .Where(variantKey => !string.Equals(variantKey, key, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(32)
                .ToList();
        }
        else if (read.CarriesLifecycle)
        {
            // A lifecycle-carrying read that is not an HLS master empties the variant list, so
            // this key no longer acts as a parent in lookups or Snapshot.
            entry.VariantKeys = new List<string>();
        }

        // Runs after the insert and spares the current key, so a new key is never evicted by its
        // own read.
        Evict(key);
        return new ReadOutcome(true, isFirstRead, advanced, becameEnded, key, entry.Reads.Count, StringTable.StoredReason());
    }

    public IReadOnlyList<string> CollectRelatedUrls(IEnumerable<string> urls)
    {
        var related = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var url in urls ?? Array.Empty<string>())
        {
            var key = StreamPlaylist.NormalizeUrl(url);
            if (key != null)
                Add(key);
        }

        if (related.Count == 0)
            return related;

        var requested = new HashSet<string>(related, StringComparer.OrdinalIgnoreCase);
        // Sorting by key makes the result deterministic when the MaxVariantKeys cap cuts it short.
        // There is one pass only, so keys added here are not used to find further parents.
        foreach (var entry in keys.Values.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (entry.VariantKeys.Count == 0)
                continue;
            // Matches an entry that was requested itself or that lists a requested URL as a
            // variant, and then adds the parent and all of its variants.
            if (requested.Contains(entry.Key) || entry.VariantKeys.Any(requested.Contains))
            {
                Add(entry.Key);
                foreach (var variantKey in entry.VariantKeys)
                    Add(variantKey);
            }
        }

        return related;

        void Add(string key)
        {
            // Enforces both the cap and de-duplication, so once 48 keys are collected any later
            // key is silently dropped.
            if (related.Count < MaxVariantKeys && seen.Add(key))
                related.Add(key);
        }
    }

    public ReadSummary Summarize(IEnumerable<string> urls)
    {
        var related = CollectRelatedUrls(urls);
        if (related.Count == 0 || keys.Count == 0)
            return ReadSummary.None;

        var evidence = new List<RecordBase>();
        var hasLifecycleReads = false;
        var playlists = 0;
        foreach (var key in related)
        {
            if (!keys.TryGetValue(key, out var entry) || entry.Reads.Count == 0)
                continue;

            // Touching the key here makes summarised playlists survive eviction longer.
            entry.LastUse = ++seq;
            playlists++;
            foreach (var (read, observedAt) in entry.Reads)
            {
                evidence.Add(read.ToPlaylistSnapshot(observedAt, entry.Key));
                hasLifecycleReads |= read.CarriesLifecycle;
            }
        }

        return evidence.Count != 0
            ? new ReadSummary(evidence, hasLifecycleReads, playlists, evidence.Count)
            : ReadSummary.None;
    }

    public bool Contains(string url)
    {
        var key = StreamPlaylist.NormalizeUrl(url);
        return key != null && keys.ContainsKey(key);
    }

    public StreamPlaylist LatestPlaylist(string url)
    {
        var key = StreamPlaylist.NormalizeUrl(url);
        // Returns null for an unparsable URL, an unknown key or an entry with no reads.
        if (key == null || !keys.TryGetValue(key, out var entry) || entry.Reads.Count <= 0)
            return null;
        return entry.Reads[^1].PlaylistRead;
    }

    public IReadOnlyList<string> FindVariantParents(string url)
    {
        var target = StreamPlaylist.NormalizeUrl(url);
        if (target == null)
            return Array.Empty<string>();

        // Reverse lookup that returns every master whose variant list contains the URL, sorted by
        // key.
        return keys.Values
            .Where(e => e.VariantKeys.Contains(target, StringComparer.OrdinalIgnoreCase))
            .Select(e => e.Key)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<VariantSnapshot> Snapshot()
    {
        // Only entries with variant links are included, newest first.
        return keys.Values
            .Where(e => e.VariantKeys.Count > 0)
            .OrderByDescending(e => e.LastUse)
            .Take(MaxEntries)
            .Select(e => new VariantSnapshot(e.Key, e.VariantKeys.ToList()))
            .ToList();
    }

    public void Clear()
    {
        keys.Clear();
    }

    public string DescribeState()
    {
        return StringTable.StateEntriesLabel()
            + keys.Count.ToString(CultureInfo.InvariantCulture)
            + StringTable.StateReadsLabel()
            + keys.Values.Sum(e => e.Reads.Count).ToString(CultureInfo.InvariantCulture);
    }

    private static bool IsAdvance(StreamPlaylist previous, StreamPlaylist current)
    {
        // A missing media sequence counts as 0. For example, at sequence 10 going from 5 to 6
        // segments is an advance, and any step from 10 to 11 is also an advance whatever the
        // segment count.
        var previousSequence = previous.MediaSequence.GetValueOrDefault();
        var currentSequence = current.MediaSequence.GetValueOrDefault();
        if (currentSequence == previousSequence)
            return current.SegmentCount > previous.SegmentCount;
        return currentSequence > previousSequence;
    }

    private void Evict(string keepKey)
    {
        while (keys.Count > MaxEntries)
        {
            // Picks the entry with the smallest LastUse other than keepKey, and stops if only
            // keepKey is left.
            var oldest = keys.Values
                .Where(e => !string.Equals(e.Key, keepKey, StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.LastUse)
                .FirstOrDefault();
            if (oldest == null)
                return;
            keys.Remove(oldest.Key);
        }
    }

    private sealed class CacheEntry
    {
        public CacheEntry(string key) => this.Key = key;
        public string Key { get; }
        /// <summary>
        /// Reads are kept oldest first, so index ^1 is the newest.
        /// </summary>
        public List<(StreamPlaylist PlaylistRead, DateTimeOffset RecordedAt)> Reads { get; } = new();
        public List<string> VariantKeys { get; set; } = new();
        public long LastUse { get; set; }
    }
}

public sealed record MediaTarget(
    string Url,
    int? Height,
    string Label);

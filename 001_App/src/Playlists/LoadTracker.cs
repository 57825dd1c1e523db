/*
 * Keeps a bounded, in-memory journal of page loads and engine loads per folder key, and separately
 * tests whether a URL or content type looks like a streaming source. Both record methods find or
 * create the folder entry, add timestamps, keep each list sorted and capped at the newest entries,
 * move LastAt forward, and then prune the whole dictionary. QueryStats reads that shared
 * dictionary over a time window and turns it into FolderLoadStats rows. The dictionary is a plain
 * Dictionary with no locking, and the key is the ziel string exactly as passed.
 */
using System.Collections.Concurrent;
using EvteFen.Core.Models;

namespace Playlists;

/// <summary>
///     Begrenzter Zähler-/Zeitstempelbericht für lokale Ordnerladungen.
///     Er enthält keine Datei-, URL- oder Streaminhalte.
/// </summary>
public sealed record FolderLoadStats(string Folder, int PageLoads, int EngineLoads, DateTimeOffset? LastLoadAt = null)
{
    /// <summary>
    /// Takes the larger of the two counts instead of adding them, so 3 page loads and 5 engine
    /// loads give 5.
    /// </summary>
    public int Loads => Math.Max(PageLoads, EngineLoads);
}

/// <summary>
///     Tagebuch der Ordnerladungen. Arbeitet ausschließlich auf Ordnerebene und bewahrt maximal
///     <see cref="MaxFolders"/> Einträge, sodass es nicht unbegrenzt wächst.
/// </summary>
public sealed class LoadTracker
{
    /// <summary>
    /// On every record call, events older than the call's clock minus 30 seconds are removed. A
    /// folder is dropped once both of its lists are empty and its LastAt is also older than that.
    /// </summary>
    public static readonly TimeSpan PruneAge = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Tolerance added to the lower bound and to the upper bound of the window that RecordPageLoads
    /// accepts.
    /// </summary>
    private static readonly TimeSpan LadeAnnaeherung = TimeSpan.FromMilliseconds(500);
    public const int MaxFolders = 64;
    public const int MaxEventsPerList = 32;
    private static readonly string[] StreamDateiendungen =
        [".m3u8", ".mpd", ".m4s", ".ts", ".ism", ".mp4", ".aac", ".key", ".vtt", ".m3u", ".m4a", ".cmi", ".mov"];

    // -------- Ordner-/URL-Hilfsroutinen --------

    public static string GetFolder(string? ziel)
        => StreamPlaylistLayout.FolderOf(ziel);

    /// <summary>
    ///     Begrenztes Signal, dass eine geladene Quelle wie eine HLS/DASH-Quelle wirkt.
    ///     <c>false</c> heißt nicht zwangsläufig „keine Stream-Quelle“, sondern nur: Dieses schwache Signal
    ///     hielt nicht stand.
    /// </summary>
    public static bool IsStreamResponse(string? url, string? contentType = null)
    {
        // Blank input or a URL longer than 2048 characters is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048)
        {
            return false;
        }

        // Only absolute http or https URLs can match; relative, file or other schemes return
        // false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        var pfad = uri.AbsolutePath;
        // Matching runs on AbsolutePath, so a query string such as "?token=…" does not hide a
        // ".m3u8" suffix. Because && binds tighter than ||, the vimeocdn host counts only when the
        // path also contains "/segment/".
        if (StreamDateiendungen.Any(suffix => pfad.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) ||
            uri.Host.EndsWith("vimeocdn.com", StringComparison.OrdinalIgnoreCase) &&
            pfad.Contains("/segment/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Drops parameters and normalises case, so "Video/MP4; codecs=x" becomes "video/mp4". With
        // a null content type the method returns false.
        var media = contentType?.Split(';', 2)[0].Trim().ToLowerInvariant();
        return media is not null && (
            media.StartsWith("audio/", StringComparison.Ordinal) ||
            media.StartsWith("video/", StringComparison.Ordinal) ||
            media == "application/vnd.apple.mpegurl" ||
            media == "application/x-mpegurl" ||
            media == "application/dash+xml");
    }

    // -------------------- Tagebuch --------------------

    private sealed class FolderState
    {
        public List<LoadEvent> PageLoads { get; } = [];
        public List<LoadEvent> EngineLoads { get; } = [];
        public DateTimeOffset LastAt { get; set; }
    }

    private readonly record struct LoadEvent(DateTimeOffset At, string? FrameKey);

    private readonly Dictionary<string, FolderState> _ordner = new(StringComparer.Ordinal);

    /// <summary>Zeichnet die Seitenladezeitstempel eines Rahmens für einen Ordner auf.</summary>
    public void RecordPageLoads(string? ziel, string frameKey, IReadOnlyList<DateTimeOffset> zeitpunkte, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(zeitpunkte);
        if (string.IsNullOrEmpty(ziel))
        {
            return;
        }

        // Lower bound of the window of accepted timestamps: now minus
        // PlaybackSnapshot.MaxLoadTime, plus the 500 ms tolerance.
        var untergrenze = now - PlaybackSnapshot.MaxLoadTime + LadeAnnaeherung;
        var ordner = RegonZudecken(ziel, now);
        // Removes this frame's earlier entries inside the window before adding the new list, so
        // reporting the same frame twice replaces its entries. Entries older than the bound and
        // entries from other frames stay.
        ordner.PageLoads.RemoveAll(e => string.Equals(e.FrameKey, frameKey, StringComparison.Ordinal) && e.At >= untergrenze);
        foreach (var moment in zeitpunkte)
        {
            // Timestamps before the lower bound or more than 500 ms after now are dropped.
            if (moment >= untergrenze && moment <= now + LadeAnnaeherung)
            {
                ordner.PageLoads.Add(new LoadEvent(moment, frameKey));
            }
        }

        // Sorting first lets Kappen drop the oldest entries, so the newest 32 are kept.
        ordner.PageLoads.Sort(static (a, b) => a.At.CompareTo(b.At));
        Kappen(ordner.PageLoads, MaxEventsPerList);
        // LastAt never moves backwards. It takes the latest reported timestamp, including any that
        // were filtered out above, or now when the list is empty.
        ordner.LastAt = NichtFrueher(ordner.LastAt, zeitpunkte.Count > 0 ? zeitpunkte.Max() : now);
        AufraeumenWennNoetig(now);
    }

    /// <summary>Zeichnet eine Modulladung für eine Quelle auf; der Rahmenschlüssel ist optional.</summary>
    public void RecordEngineLoad(string? ziel, DateTimeOffset at, string? frameKey = null)
    {
        if (string.IsNullOrEmpty(ziel))
        {
            return;
        }

        var ordner = RegonZudecken(ziel, at);
        ordner.EngineLoads.Add(new LoadEvent(at, frameKey));
        // A sort is needed only when the new event is earlier than the last one. Otherwise
        // appending keeps the list in order, and Kappen depends on that order.
        if (ordner.EngineLoads.Count > 1 && ordner.EngineLoads[^2].At > at)
        {
            ordner.EngineLoads.Sort(static (a, b) => a.At.CompareTo(b.At));
        }

        Kappen(ordner.EngineLoads, MaxEventsPerList);
        ordner.LastAt = NichtFrueher(ordner.LastAt, at);
        // Pruning uses the event time as its clock, so an old timestamp prunes relative to that
        // time and not to the current time.
        AufraeumenWennNoetig(at);
    }

    /// <summary>Baut eine Momentaufnahme aus getrennten Seiten- und Moduldarstellungen auf; Modulladungen ohne Rahmenschlüssel zählen nur für Ordner mit Seitenladungen oder wenn kein Ordner Seitenladungen hat.</summary>
    public IReadOnlyList<FolderLoadStats> QueryStats(DateTimeOffset ansehnlichkeit, DateTimeOffset now, Func<DateTimeOffset, bool>? pageLoadAusschluss = null, Func<string, bool>? frameKeyFilter = null)
    {
        // Two passes are needed: whether keyless engine loads count for a folder depends on
        // whether any folder has page loads in the window.
        var zeilen = new List<(string Folder, LoadCounter PageLoads, LoadCounter EngineKeyed, LoadCounter EngineKeyless)>();
        var irgendRahmenschluessel = false;
        foreach (var (ordner, daten) in _ordner)
        {
            var page = new LoadCounter();
            foreach (var ereignis in daten.PageLoads)
            {
                if (InZeitstore(ereignis.At, ansehnlichkeit, now, pageLoadAusschluss) &&
                    (frameKeyFilter is null || frameKeyFilter(ereignis.FrameKey!)))
                {
                    page.Add(ereignis.At);
                }
            }

            var engineKeyed = new LoadCounter();
            var engineKeyless = new LoadCounter();
            foreach (var ereignis in daten.EngineLoads)
            {
                // The exclusion predicate applies to engine loads as well as to page loads.
                if (!InZeitstore(ereignis.At, ansehnlichkeit, now, pageLoadAusschluss))
                {
                    continue;
                }

                if (ereignis.FrameKey is null)
                {
                    engineKeyless.Add(ereignis.At);
                }
                else if (frameKeyFilter is null || frameKeyFilter(ereignis.FrameKey))
                {
                    engineKeyed.Add(ereignis.At);
                }
            }

            // Becomes true as soon as any folder has at least one page load in the window.
            irgendRahmenschluessel |= page.count > 0;
            zeilen.Add((ordner, page, engineKeyed, engineKeyless));
        }

        var ergebnis = new List<FolderLoadStats>();
        foreach (var (ordner, page, engineKeyed, engineKeyless) in zeilen)
        {
            var zugestellt = engineKeyed;
            // Example: folder A has 2 page loads and folder B has none but 3 keyless engine loads.
            // Because A has page loads, B's keyless loads are ignored. If no folder had page
            // loads, B would report 3.
            if (page.count > 0 || !irgendRahmenschluessel)
            {
                zugestellt = zugestellt.Combine(engineKeyless);
            }

            // Folders with nothing to report in the window are left out of the result.
            if (page.count > 0 || zugestellt.count > 0)
            {
                ergebnis.Add(new FolderLoadStats(ordner, page.count, zugestellt.count, NeuesterZudecken(page.lastAt, zugestellt.lastAt)));
            }
        }

        return ergebnis;
    }

    public int FolderCount => _ordner.Count;

    public void Reset() => _ordner.Clear();

    /// <summary>
    /// A new entry starts with LastAt set to the event time, which pruning later compares against.
    /// </summary>
    private FolderState RegonZudecken(string ziel, DateTimeOffset at)
    {
        if (_ordner.TryGetValue(ziel, out var bestehend))
        {
            return bestehend;
        }

        var neu = new FolderState { LastAt = at };
        _ordner[ziel] = neu;
        return neu;
    }

    private void AufraeumenWennNoetig(DateTimeOffset now)
    {
        var masseinheit = now - PruneAge;
        List<string>? leer = null;
        foreach (var (ordner, daten) in _ordner)
        {
            daten.PageLoads.RemoveAll(e => e.At < masseinheit);
            daten.EngineLoads.RemoveAll(e => e.At < masseinheit);
            if (daten.PageLoads.Count == 0 && daten.EngineLoads.Count == 0 && daten.LastAt < masseinheit)
            {
                (leer ??= []).Add(ordner);
            }
        }

        if (leer is not null)
        {
            foreach (var ordner in leer)
            {
                _ordner.Remove(ordner);
            }
        }

        // While more than 64 folders remain, the entry with the earliest LastAt is evicted. Each
        // eviction scans the whole dictionary.
        while (_ordner.Count > MaxFolders)
        {
            var aeltester = _ordner.MinBy(kv => kv.Value.LastAt).Key;
            _ordner.Remove(aeltester);
        }
    }

    /// <summary>
    /// Removes from the front, which holds the oldest events because the lists are kept sorted.
    /// </summary>
    private static void Kappen<T>(List<T> liste, int mehr)
    {
        if (liste.Count > mehr)
        {
            liste.RemoveRange(0, liste.Count - mehr);
        }
    }

    private static DateTimeOffset NichtFrueher(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;

    private static DateTimeOffset? NeuesterZudecken(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : (b is null ? a : NichtFrueher(a.Value, b.Value));

    /// <summary>
    /// Both ends of the window are inclusive, and an event the predicate matches is excluded.
    /// </summary>
    private static bool InZeitstore(DateTimeOffset at, DateTimeOffset from, DateTimeOffset to, Func<DateTimeOffset, bool>? pageLoadAusschluss) =>
        at >= from && at <= to && (pageLoadAusschluss is null || !pageLoadAusschluss(at));

    /// <summary>
    /// This is a value type, so Combine returns a new counter, and assigning it copies it instead
    /// of sharing it.
    /// </summary>
    private struct LoadCounter
    {
        public int count;
        public DateTimeOffset? lastAt;

        public void Add(DateTimeOffset at)
        {
            count++;
            lastAt = NeuesterZudecken(lastAt, at);
        }

        public readonly LoadCounter Combine(LoadCounter anderes) => new() { count = count + anderes.count, lastAt = NeuesterZudecken(lastAt, anderes.lastAt) };
    }
}

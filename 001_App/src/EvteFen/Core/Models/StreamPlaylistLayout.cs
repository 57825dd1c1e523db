/*
 * Extracts, from an HLS playlist's lines or a DASH MPD element tree, the variant playlist URLs,
 * the video heights offered and a short list of lowercased segment folders. FromHls and FromDash
 * each build a layout or return null when nothing usable is found. Every URL passes through
 * ResolveUrl and NormalizeUrl, so only absolute http or https addresses within MaxUrlLength
 * survive, and AddFolder reduces them to deduplicated folder keys through FolderOf. Merge and
 * MergeChild combine a layout that has variants with one that only has folders, keeping the
 * former's variants and the union of folders. Fixed caps bound lines, representations, variants
 * and folders.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace EvteFen.Core.Models;

/// <summary>Profile fields Core understands without reparsing playback manifests.</summary>
public sealed record StreamPlaylistLayout
{
    // DoS cap: MPD may reference several independent template ladders.
    public const int MaxVariants = 32;
    public const int MaxSegmentFolders = 8;
    public const int MaxUrlLength = 2048;
    /// <summary>
    /// Lines past this count are ignored by the scan loop, though the STREAM-INF presence check in
    /// FromHls still reads every line.
    /// </summary>
    private const int MaxLinesScanned = 20_000;
    /// <summary>
    /// Only the first 128 Representation elements in document order are examined.
    /// </summary>
    private const int MaxRepresentationsScanned = 128;

    // HLS has one quoted URI per attribute; supporting more invents order where none exists.
    private static readonly Regex UriAttributeRegex =
        new("URI=\"([^\"]*)\"", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern is case-sensitive, so only uppercase TYPE values match.
    /// </summary>
    private static readonly Regex TypeAttributeRegex =
        new("TYPE=([A-Z-]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Each side of the resolution is limited to five digits; only the second, the height, is read.
    /// </summary>
    private static readonly Regex ResolutionAttributeRegex =
        new(@"RESOLUTION=(\d{1,5})x(\d{1,5})", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public required string ManifestUrl { get; init; }
    public IReadOnlyList<StreamPlaylistVariant> Variants { get; init; } = [];
    public IReadOnlyList<string> SegmentFolders { get; init; } = [];

    // Explicit height is the requeue/resume safety signal, even for one-rung ladders.
    public bool HasVideoLadder => Variants.Any(variant => !variant.IsAudio && variant.Height is > 0);

    /// <summary>
    /// Yields the manifest first, then each variant URL that is not blank; DASH variants carry no
    /// URL, so a DASH layout yields only its manifest.
    /// </summary>
    public IEnumerable<string> PlaylistUrls
    {
        get
        {
            yield return ManifestUrl;
            foreach (var variant in Variants)
            {
                if (!string.IsNullOrWhiteSpace(variant.Url))
                    yield return variant.Url!;
            }
        }
    }

    /// <summary>
    /// Audio and height-less variants are dropped and duplicates removed, e.g. heights 720, 1080,
    /// 720 give [1080, 720].
    /// </summary>
    public IReadOnlyList<int> VideoHeights =>
        Variants.Where(variant => !variant.IsAudio && variant.Height is > 0)
            .Select(variant => variant.Height!.Value)
            .Distinct()
            .OrderByDescending(height => height)
            .ToList();

    public static StreamPlaylistLayout? FromHls(Uri manifestUri, IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        ArgumentNullException.ThrowIfNull(lines);
        var manifest = NormalizeUrl(manifestUri.AbsoluteUri);
        if (manifest is null) return null;

        var variants = new List<StreamPlaylistVariant>();
        var folders = new List<string>();
        // HLS top-level media lines are segments; master-only lists reference child playlists.
        var mediaPlaylist = lines.Any(line => line.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase));
        var lineLimit = Math.Min(lines.Count, MaxLinesScanned);
        // Bare URI lines count as segments only while mediaPlaylist is false, and mediaPlaylist is
        // set if any line, even one beyond the scan limit, starts with #EXT-X-STREAM-INF.
        for (var i = 0; i < lineLimit; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                var height = ReadResolutionHeight(line);
                // The child URI is the next non-empty, non-tag line before the limit; the loop
                // does not skip over it, and when its turn comes it is not taken as a segment
                // because mediaPlaylist is set. No variant is added when the URI is missing or
                // fails to resolve, or once 32 exist; height stays null without RESOLUTION.
                if (NextUriLine(lines, i + 1, lineLimit) is { } child &&
                    ResolveUrl(manifestUri, child) is { } childUrl &&
                    variants.Count < MaxVariants)
                {
                    variants.Add(new StreamPlaylistVariant(childUrl, height, false));
                }
            }
            else if (line.StartsWith("#EXT-X-MEDIA:", StringComparison.OrdinalIgnoreCase))
            {
                var type = TypeAttributeRegex.Match(line) is { Success: true } typeMatch
                    ? typeMatch.Groups[1].Value
                    : string.Empty;
                // Only AUDIO and VIDEO renditions with a URI become variants, with no height;
                // other TYPE values such as SUBTITLES are skipped.
                if ((type == "AUDIO" || type == "VIDEO") &&
                    UriAttributeRegex.Match(line) is { Success: true } uriMatch &&
                    ResolveUrl(manifestUri, uriMatch.Groups[1].Value) is { } mediaUrl &&
                    variants.Count < MaxVariants)
                {
                    variants.Add(new StreamPlaylistVariant(mediaUrl, null, type == "AUDIO"));
                }
            }
            else if (line.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase))
            {
                // Init-segment maps add their folder but, unlike segment lines, do not stop the
                // scan when the folder cap is reached.
                if (UriAttributeRegex.Match(line) is { Success: true } map &&
                    ResolveUrl(manifestUri, map.Groups[1].Value) is { } mapUrl)
                {
                    AddFolder(folders, mapUrl);
                }
            }
            else if (!line.StartsWith('#') && !mediaPlaylist &&
                     ResolveUrl(manifestUri, line) is { } segmentUrl)
            {
                AddFolder(folders, segmentUrl);
                // Scanning stops at the eighth folder, so variant tags after this point are not
                // read.
                if (folders.Count >= MaxSegmentFolders) break;
            }
        }

        return variants.Count == 0 && folders.Count == 0
            ? null
            : new StreamPlaylistLayout { ManifestUrl = manifest, Variants = variants, SegmentFolders = folders };
    }

    public static StreamPlaylistLayout? FromDash(Uri manifestUri, XElement? root)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        if (root is null || NormalizeUrl(manifestUri.AbsoluteUri) is not { } manifest) return null;

        // Element names are looked up in the root's own namespace, so a default MPD namespace is
        // matched without naming it.
        var ns = root.Name.Namespace;
        var variants = new List<StreamPlaylistVariant>();
        var folders = new List<string>();
        var representations = root.Descendants(ns + "Representation")
            .Take(MaxRepresentationsScanned);
        foreach (var representation in representations)
        {
            var audio = IsDashAudio(representation, ns);
            var height = ParsePositiveInt(representation.Attribute("height")?.Value);
            // DASH variants carry only a height, one per distinct height, with audio
            // representations excluded and heights outside 1 to 16384 dropped.
            if (!audio && height is > 0 && variants.Count < MaxVariants &&
                variants.All(variant => variant.Height != height))
            {
                variants.Add(new StreamPlaylistVariant(null, height, false));
            }

            // After eight folders, remaining representations still feed the height list but skip
            // folder work.
            if (folders.Count >= MaxSegmentFolders) continue;
            var template = ResolveDashBase(manifestUri, representation, ns);
            // True when some BaseURL moved the base away from the manifest URI itself.
            var inherited = template != manifestUri;
            // AncestorsAndSelf starts at the representation, so its own SegmentTemplate wins over
            // one on its parent or further up.
            var explicitTemplate = representation.AncestorsAndSelf()
                .Select(element => element.Element(ns + "SegmentTemplate"))
                .FirstOrDefault(element => element is not null);
            var segmentBase = false;
            foreach (var pattern in new[]
                     {
                         explicitTemplate?.Attribute("media")?.Value,
                         explicitTemplate?.Attribute("initialization")?.Value
                     })
            {
                // The template's fixed directory prefix is resolved against the BaseURL chain,
                // e.g. media "video/720/seg-$Number$.m4s" gives "video/720/".
                if (FixedTemplatePrefix(pattern) is not { } prefix || ResolveUrl(template, prefix) is not { } folder)
                    continue;
                AddFolder(folders, folder);
                // Set even if AddFolder dropped the folder as a duplicate or over the cap, which
                // still suppresses the BaseURL fallback below.
                segmentBase = true;
            }

            // Only the first two SegmentURL entries are sampled per representation.
            foreach (var segment in representation.Descendants(ns + "SegmentURL").Take(2))
            {
                if (segment.Attribute("media")?.Value is not { Length: > 0 } media ||
                    ResolveUrl(template, media) is not { } segmentUrl)
                    continue;
                AddFolder(folders, segmentUrl);
                segmentBase = true;
            }

            // With no usable template or segment list, an inherited BaseURL itself stands for the
            // segment location; a base equal to the manifest is not added.
            if (!segmentBase && inherited) AddFolder(folders, template.AbsoluteUri);
        }

        return variants.Count == 0 && folders.Count == 0
            ? null
            : new StreamPlaylistLayout { ManifestUrl = manifest, Variants = variants, SegmentFolders = folders };
    }

    /// <summary>
    /// Keeps this layout's manifest and variants and appends the child's folders not already
    /// present, up to the folder cap; returns this same instance when the child has no folders.
    /// </summary>
    public StreamPlaylistLayout MergeChild(StreamPlaylistLayout? child)
    {
        if (child is null || child.SegmentFolders.Count == 0) return this;
        var folders = SegmentFolders.ToList();
        foreach (var folder in child.SegmentFolders)
        {
            if (folders.Count >= MaxSegmentFolders) break;
            if (!folders.Contains(folder, StringComparer.Ordinal)) folders.Add(folder);
        }
        return this with { SegmentFolders = folders };
    }

    public static StreamPlaylistLayout? Merge(StreamPlaylistLayout? preferred, StreamPlaylistLayout? other)
    {
        // With one side null the other is returned, which may itself be null.
        if (preferred is null || other is null) return preferred ?? other;
        var preferredMaster = preferred.Variants.Count > 0;
        var otherMaster = other.Variants.Count > 0;
        // When exactly one side has variants, that side absorbs the other's folders whichever was
        // preferred; when both or neither have variants, other is dropped entirely.
        if (preferredMaster != otherMaster) return preferredMaster ? preferred.MergeChild(other) : other.MergeChild(preferred);
        return preferred;
    }

    /// <summary>
    /// Query and fragment are dropped and the result lowercased, e.g. a URL whose path is
    /// /Live/720/seg1.ts yields its scheme and authority followed by /live/720/. Blank, overlong,
    /// relative or non-http(s) input gives null.
    /// </summary>
    public static string? FolderOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > MaxUrlLength ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            return null;
        var path = uri.AbsolutePath;
        var slash = path.LastIndexOf('/');
        return (uri.Scheme + "://" + uri.Authority +
               (slash >= 0 ? path[..(slash + 1)] : "/")).ToLowerInvariant();
    }

    /// <summary>
    /// Like FolderOf but keeps the whole path, so URLs differing only in query, fragment or letter
    /// case share a key.
    /// </summary>
    public static string? RelationKeyOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > MaxUrlLength ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            return null;
        return (uri.Scheme + "://" + uri.Authority + uri.AbsolutePath).ToLowerInvariant();
    }

    /// <summary>
    /// end is exclusive; blank lines and tag lines starting with '#' are skipped.
    /// </summary>
    private static string? NextUriLine(IReadOnlyList<string> lines, int start, int end)
    {
        for (var i = start; i < end; i++)
        {
            var candidate = lines[i].Trim();
            if (candidate.Length > 0 && !candidate.StartsWith('#')) return candidate;
        }
        return null;
    }

    private static int? ReadResolutionHeight(string line)
    {
        // e.g. RESOLUTION=1280x720 yields 720; a zero height yields null.
        return ResolutionAttributeRegex.Match(line) is { Success: true } match &&
               int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var height) &&
               height > 0
            ? height
            : null;
    }

    private static string? ResolveUrl(Uri baseUri, string reference)
    {
        // An absolute reference replaces the base and a relative one resolves against it; the
        // result must still pass NormalizeUrl.
        if (string.IsNullOrWhiteSpace(reference) || reference.Length > MaxUrlLength ||
            !Uri.TryCreate(baseUri, reference.Trim(), out var resolved))
            return null;
        return NormalizeUrl(resolved.AbsoluteUri);
    }

    private static string? NormalizeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxUrlLength ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            return null;
        // Returns the parsed URI's AbsoluteUri form rather than the input text.
        return uri.AbsoluteUri;
    }

    private static void AddFolder(List<string> folders, string url)
    {
        // Does nothing at the cap, for URLs FolderOf rejects, and for folders already listed.
        if (folders.Count >= MaxSegmentFolders || FolderOf(url) is not { } folder ||
            folders.Contains(folder, StringComparer.Ordinal))
            return;
        folders.Add(folder);
    }

    private static Uri ResolveDashBase(Uri manifestUri, XElement representation, XNamespace ns)
    {
        var current = manifestUri;
        // Walks from the root down to the representation, resolving each level's first BaseURL
        // against the base so far; e.g. a Period BaseURL "p1/" and a Representation BaseURL
        // "v720/" under a manifest in /live/ give /live/p1/v720/. Invalid or non-http(s) values
        // are skipped and the earlier base is kept.
        foreach (var element in representation.AncestorsAndSelf().Reverse())
        {
            if (element.Element(ns + "BaseURL")?.Value?.Trim() is { Length: > 0 } value &&
                value.Length <= MaxUrlLength &&
                Uri.TryCreate(current, value, out var next) &&
                next.Scheme is "http" or "https")
                current = next;
        }
        return current;
    }

    private static string? FixedTemplatePrefix(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Length > MaxUrlLength) return null;
        // Everything from the first '$' on is cut, then the rest is trimmed back to its last
        // slash; with no slash left, as in "$RepresentationID$/seg.m4s" or "seg.m4s", the result
        // is "./", the base directory itself.
        var token = pattern.IndexOf('$');
        var prefix = token >= 0 ? pattern[..token] : pattern;
        var slash = prefix.LastIndexOf('/');
        return slash < 0 ? "./" : prefix[..(slash + 1)];
    }

    private static bool IsDashAudio(XElement representation, XNamespace ns)
    {
        // A mime or content type on the parent element also marks the representation as audio, and
        // so does any audioSamplingRate attribute.
        var adaptation = representation.Parent;
        return IsAudioMime(representation.Attribute("mimeType")?.Value) ||
               IsAudioMime(representation.Attribute("contentType")?.Value) ||
               IsAudioMime(adaptation?.Attribute("mimeType")?.Value) ||
               IsAudioMime(adaptation?.Attribute("contentType")?.Value) ||
               representation.Attribute("audioSamplingRate") is not null;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators; values above 16384 also give null.
    /// </summary>
    private static int? ParsePositiveInt(string? value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) &&
        parsed is > 0 and <= 16_384
            ? parsed
            : null;

    /// <summary>
    /// Case-insensitive prefix test; null gives false.
    /// </summary>
    internal static bool IsAudioMime(string? value) =>
        value?.StartsWith("audio", StringComparison.OrdinalIgnoreCase) == true;
}

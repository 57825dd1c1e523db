/*
 * Estimates how good a video stream is from its URL alone, plus an optional count of bytes already
 * loaded. ParseQualityInfo reads the query into a case-insensitive map and pulls width, height and
 * bitrate from named parameters, a fixed itag table, quality labels and number patterns in the
 * path and query. Each later source can only raise a value already found, through Max. Score then
 * turns the merged numbers and some URL substrings into points, while every contributing source
 * appends a short tag to a shared evidence list. FormatSummary renders the resulting record as one
 * line. URLs that are not absolute skip all parsing, and only the substring checks in Score still
 * apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AdFilter;

public static class QualityParser
{
    /// <summary>
    /// Matches pairs such as "1280x720" or "1920 × 1080" of 3–4 digit numbers. The lookarounds stop
    /// a pair being cut out of longer digit runs, so "11280x720" yields no match at all rather than
    /// 1280x720.
    /// </summary>
    private static readonly Regex ResolutionRegex = new(
        @"(?<!\d)(?<width>\d{3,4})\s*[x×]\s*(?<height>\d{3,4})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The boundaries are non-word characters, and '_' counts as a word character. So "/720p/" or
    /// "?q=720p" match, but "video_720p" does not.
    /// </summary>
    private static readonly Regex PValueRegex = new(
        @"(?:^|[^\w])(?<height>\d{3,4})[pP](?:$|[^\w])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The bare "h" must not follow a letter, so it is not taken from inside longer words such as
    /// "width" or "path".
    /// </summary>
    private static readonly Regex HeightRegex = new(
        @"(?:height|displayheight|(?<![a-z])h)[:=\s]*(?<height>\d{3,4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Decimals are matched, but callers parse with int.TryParse, so a value like "2.5" fails
    /// parsing instead of being truncated.
    /// </summary>
    private static readonly Regex NumberRegex = new(
        @"\d+(?:\.\d+)?",
        RegexOptions.Compiled);

    /// <summary>
    /// Maps a YouTube itag number to the video height it carries. An itag missing from this table
    /// contributes nothing.
    /// </summary>
    private static readonly Dictionary<int, int> YoutubeVideoItagHeights = new()
    {
        [22] = 720,
        [18] = 360,
        [17] = 144,
        [160] = 144,
        [133] = 240,
        [242] = 240,
        [134] = 360,
        [243] = 360,
        [244] = 480,
        [135] = 480,
        [247] = 720,
        [136] = 720,
        [248] = 1080,
        [137] = 1080,
        [298] = 720,
        [299] = 1080,
        [302] = 720,
        [303] = 1080,
        [271] = 1440,
        [264] = 1440,
        [308] = 1440,
        [313] = 2160,
        [315] = 2160,
    };

    public static VideoQualityInfo ParseQualityInfo(
        string streamUrl,
        long? estimatedLoadedByteCount = null)
    {
        var parts = new List<string>();
        int? width = null;
        int? height = null;
        int? bitrateKbps = null;
        string? label = null;

        if (Uri.TryCreate(streamUrl, UriKind.Absolute, out var streamUri))
        {
            var queryParameters = ParseQuery(streamUri.Query);

            if (TryGetQueryInt(queryParameters, "height", out var queryHeight))
            {
                // An explicit height parameter is taken as-is. All later sources go through Max,
                // so they can raise it but never lower it.
                height = queryHeight;
                parts.Add("视频高度参数");
            }

            if (TryGetQueryInt(queryParameters, "width", out var queryWidth))
            {
                width = queryWidth;
                parts.Add("视频宽度参数");
            }

            if (TryGetQueryInt(queryParameters, "itag", out var itag) &&
                YoutubeVideoItagHeights.TryGetValue(itag, out var mappedHeight))
            {
                height = Max(height, mappedHeight);
                parts.Add($"itag={itag}");
            }

            if (TryParseQualityLabel(queryParameters, out var parsedLabel, out var labelHeight))
            {
                label = parsedLabel;
                height = Max(height, labelHeight);
                parts.Add("画质参数");
            }

            if (TryParseDimensionsFromParameters(queryParameters, out var parsedWidth, out var parsedHeight))
            {
                width = Max(width, parsedWidth);
                height = Max(height, parsedHeight);
                parts.Add("分辨率参数");
            }

            if (TryParseBitrate(queryParameters, out var queryBitrate))
            {
                bitrateKbps = Max(bitrateKbps, queryBitrate);
                parts.Add("视频码率参数");
            }

            // Scanning path and query together lets values embedded in path segments count too.
            // Query values are seen again here, so one value can add both a parameter tag and a
            // URL tag.
            var pathAndQuery = streamUri.AbsolutePath + "?" + streamUri.Query;
            if (TryParseHeightFromText(pathAndQuery, out var labelledHeight, out var labelledLabel))
            {
                height = Max(height, labelledHeight);
                // A label from a quality parameter takes precedence. The text-derived label is
                // used only when none was found.
                label ??= labelledLabel;
                parts.Add("URL画质");
            }

            if (TryParseDimensionsFromText(pathAndQuery, out var textWidth, out var textHeight))
            {
                width = Max(width, textWidth);
                height = Max(height, textHeight);
                parts.Add("URL分辨率");
            }

            if (TryParseBitrate(pathAndQuery, out var textBitrate))
            {
                bitrateKbps = Max(bitrateKbps, textBitrate);
                parts.Add("URL码率");
            }
        }

        // When no label was found, one is synthesised from the height, e.g. 1080 becomes "1080p".
        // A height of 0 or null leaves the label empty.
        if (height is > 0 && string.IsNullOrWhiteSpace(label))
            label = $"{height}p";

        var score = Score(streamUrl, height, bitrateKbps, estimatedLoadedByteCount, ref parts);
        // Tags are de-duplicated case-insensitively before joining. An empty list is replaced by
        // the "no resolution evidence" text.
        var evidence = parts.Count == 0 ? "未发现分辨率证据" : string.Join(',', parts.Distinct(StringComparer.OrdinalIgnoreCase));
        return new VideoQualityInfo(
            width,
            height,
            bitrateKbps,
            label,
            score,
            evidence);
    }

    public static string FormatSummary(VideoQualityInfo info)
    {
        // Missing values print as the "unknown" placeholder. The resolution shows WxH only when
        // both dimensions are positive, otherwise "{height}p".
        var label = string.IsNullOrWhiteSpace(info.QualityLabel) ? "未知" : info.QualityLabel;
        var resolution = info.VideoWidth is > 0 && info.VideoHeight is > 0
            ? $"{info.VideoWidth}x{info.VideoHeight}"
            : info.VideoHeight is > 0
                ? $"{info.VideoHeight}p"
                : "未知";
        var bitrate = info.VideoBitrateKbps is > 0 ? $"{info.VideoBitrateKbps}kbps" : "未知";
        return $"画质={label}，分辨率={resolution}，码率={bitrate}，评分={info.QualityScore}，依据={info.Evidence}";
    }

    /// <summary>
    /// Adds at most one tier from each ladder (height, bitrate, size), then a bonus for
    /// high-quality flags and a penalty for blur or .m3u8 URLs. Example: height 1080, 5000 kbps and
    /// 600 MiB loaded gives 280 + 130 + 60 = 470. The result can be negative: an .m3u8 URL with
    /// nothing else scores -120. Tags are appended to the caller's list.
    /// </summary>
    private static int Score(
        string streamUrl,
        int? height,
        int? bitrateKbps,
        long? estimatedLoadedByteCount,
        ref List<string> parts)
    {
        var score = 0;

        if (height is >= 2160)
        {
            score += 420;
            parts.Add("4K");
        }
        else if (height is >= 1440)
        {
            score += 340;
            parts.Add("2K");
        }
        else if (height is >= 1080)
        {
            score += 280;
            parts.Add("1080p");
        }
        else if (height is >= 720)
        {
            score += 190;
            parts.Add("720p");
        }
        else if (height is >= 480)
        {
            score += 130;
            parts.Add("480p");
        }
        else if (height is >= 360)
        {
            score += 80;
            parts.Add("360p");
        }
        else if (height is >= 240)
        {
            score += 40;
            parts.Add("240p");
        }
        else if (height is > 0)
        {
            score += 15;
            parts.Add("低清");
        }

        if (bitrateKbps is >= 18000)
        {
            score += 220;
            parts.Add("超高码率");
        }
        else if (bitrateKbps is >= 8000)
        {
            score += 180;
            parts.Add("高码率");
        }
        else if (bitrateKbps is >= 4000)
        {
            score += 130;
            parts.Add("中高码率");
        }
        else if (bitrateKbps is >= 2000)
        {
            score += 80;
            parts.Add("码率");
        }
        else if (bitrateKbps is >= 800)
        {
            score += 40;
            parts.Add("低码率");
        }

        // Both thresholds are strict: more than 2 GiB earns 100, and more than 500 MiB earns 60.
        if (estimatedLoadedByteCount is > 2L * 1024 * 1024 * 1024)
        {
            score += 100;
            parts.Add("大体积");
        }
        else if (estimatedLoadedByteCount is > 500L * 1024 * 1024)
        {
            score += 60;
            parts.Add("体积足够");
        }

        // Lowercasing makes these checks case-insensitive. They run on the raw string, so they
        // apply even when the URL failed to parse.
        var lowerStreamUrl = streamUrl.ToLowerInvariant();
        if (lowerStreamUrl.Contains("quality=high", StringComparison.Ordinal) ||
            lowerStreamUrl.Contains("source=high", StringComparison.Ordinal))
        {
            score += 90;
            parts.Add("高清参数");
        }

        if (lowerStreamUrl.Contains("_blur", StringComparison.Ordinal) ||
            lowerStreamUrl.Contains("_360blur", StringComparison.Ordinal) ||
            lowerStreamUrl.Contains(".m3u8", StringComparison.Ordinal))
        {
            score -= 120;
            parts.Add("惩罚低质候选");
        }

        return score;
    }

    /// <summary>
    /// Keys are tried in order. Values above 100000 are read as bits per second and divided by
    /// 1000, e.g. 2500000 becomes 2500. A result below 64 is rejected and the next key is tried.
    /// </summary>
    private static bool TryParseBitrate(IReadOnlyDictionary<string, string> queryParameters, out int bitrateKbps)
    {
        foreach (var key in new[] { "bitrate", "video_bitrate", "vbitrate", "videobitrate", "br", "maxbitrate" })
        {
            if (TryGetQueryInt(queryParameters, key, out var value) && value > 0)
            {
                bitrateKbps = value > 100000 ? value / 1000 : value;
                if (bitrateKbps >= 64)
                    return true;
            }
        }

        bitrateKbps = 0;
        return false;
    }

    private static bool TryParseBitrate(string text, out int bitrateKbps)
    {
        // IndexOf also finds "bitrate=" inside "vbitrate=" and "videobitrate=", so the first key
        // usually decides. The first number anywhere after the key is taken, not only one directly
        // after it.
        foreach (var key in new[] { "bitrate=", "vbitrate=", "videobitrate=" })
        {
            var index = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                continue;
            var after = text.Substring(index + key.Length);
            var match = NumberRegex.Match(after);
            if (match.Success && int.TryParse(match.Value, out var value))
            {
                bitrateKbps = value > 100000 ? value / 1000 : value;
                // Unlike the dictionary overload, a result below 64 returns false at once instead
                // of trying the remaining keys.
                return bitrateKbps >= 64;
            }
        }
        bitrateKbps = 0;
        return false;
    }

    /// <summary>
    /// The "720p" form is preferred over "height=720"-style text. Either way the label is rebuilt
    /// from the number, so "height=1080" yields 1080 and "1080p".
    /// </summary>
    private static bool TryParseHeightFromText(string text, out int height, out string label)
    {
        var pValueMatch = PValueRegex.Match(text);
        if (pValueMatch.Success &&
            int.TryParse(pValueMatch.Groups["height"].Value, out var pValue))
        {
            height = pValue;
            label = $"{pValue}p";
            return true;
        }

        var heightMatch = HeightRegex.Match(text);
        if (heightMatch.Success &&
            int.TryParse(heightMatch.Groups["height"].Value, out var parsedHeight))
        {
            height = parsedHeight;
            label = $"{parsedHeight}p";
            return true;
        }

        height = 0;
        label = string.Empty;
        return false;
    }

    /// <summary>
    /// Keeps the pair with the greatest height, breaking ties by width. "640x360 … 1920x1080" gives
    /// 1920 and 1080.
    /// </summary>
    private static bool TryParseDimensionsFromText(string text, out int width, out int height)
    {
        var matches = ResolutionRegex.Matches(text);
        var bestWidth = 0;
        var bestHeight = 0;
        foreach (Match match in matches)
        {
            if (!int.TryParse(match.Groups["width"].Value, out var parsedWidth))
                continue;
            if (!int.TryParse(match.Groups["height"].Value, out var parsedHeight))
                continue;
            if (parsedHeight > bestHeight ||
                (parsedHeight == bestHeight && parsedWidth > bestWidth))
            {
                bestWidth = parsedWidth;
                bestHeight = parsedHeight;
            }
        }
        if (bestHeight > 0)
        {
            width = bestWidth;
            height = bestHeight;
            return true;
        }
        width = 0;
        height = 0;
        return false;
    }

    private static bool TryParseDimensionsFromParameters(
        IReadOnlyDictionary<string, string> queryParameters,
        out int width,
        out int height)
    {
        // The first key whose value contains a WxH pair wins, and the inner call has already
        // filled the out values.
        foreach (var key in new[] { "quality", "resolution", "label" })
        {
            if (!queryParameters.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
                continue;
            if (TryParseDimensionsFromText(value, out width, out height))
                return true;
        }

        width = 0;
        height = 0;
        return false;
    }

    private static bool TryParseQualityLabel(
        IReadOnlyDictionary<string, string> queryParameters,
        out string label,
        out int height)
    {
        // The map ignores case, so "qualityLabel" and "qualitylabel" read the same entry. They are
        // still tried in this order before "label" and "quality".
        foreach (var key in new[] { "quality_label", "qualityLabel", "qualitylabel", "label", "quality" })
        {
            if (!queryParameters.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
                continue;

            if (TryParseHeightFromText(value, out var parsedHeight, out var parsedLabel))
            {
                label = parsedLabel;
                height = parsedHeight;
                return true;
            }
        }

        label = string.Empty;
        height = 0;
        return false;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys compare case-insensitively, and the first occurrence of a repeated key is kept.
        // Pairs without '=' or with an empty key are dropped. UnescapeDataString decodes %-escapes
        // but leaves '+' as-is.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
            return result;
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals <= 0)
                continue;
            var key = Uri.UnescapeDataString(pair[..equals]);
            var value = Uri.UnescapeDataString(pair[(equals + 1)..]);
            if (!result.ContainsKey(key))
                result[key] = value;
        }
        return result;
    }

    private static bool TryGetQueryInt(IReadOnlyDictionary<string, string> queryParameters, string key, out int value)
    {
        if (!queryParameters.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            value = 0;
            return false;
        }
        // Only the first number in the value is used, so "720p" gives 720 and "abc" gives false.
        // Decimals and numbers too large for int make int.TryParse fail.
        var match = NumberRegex.Match(raw);
        if (!match.Success)
        {
            value = 0;
            return false;
        }
        return int.TryParse(match.Value, out value);
    }

    /// <summary>
    /// Non-positive candidates are ignored, and a null or non-positive current is replaced.
    /// Max(null, 720) is 720 and Max(1080, 720) is 1080. Max(null, 0) returns 0, not null.
    /// </summary>
    private static int Max(int? current, int candidate)
    {
        if (candidate <= 0)
            return current.GetValueOrDefault();
        if (current is not > 0)
            return candidate;
        return Math.Max(current.Value, candidate);
    }
}

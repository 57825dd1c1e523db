using System.Text.RegularExpressions;
using App.Strings;

namespace App.Styling;

/// <summary>
/// A tiny file-name placeholder engine for name, index and date placeholders written as {placeholder}.
/// </summary>
public static partial class FileNameTemplates
{
    public const string EditedNameTemplate = "{name}-edited";

    public const string ConvertedNameTemplate = "{name}_converted";

    /// <summary>
    /// Replaces placeholders; a blank pattern or an empty result falls back to the fallback pattern.
    /// Unknown placeholders are left unchanged.
    /// </summary>
    public static string ApplyNamePattern(string pattern, string name, int index, DateTime date, string fallbackPattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            pattern = fallbackPattern;
        }

        // Placeholders match case-insensitively because the captured key is lowered before
        // comparison.
        string built = PlaceholderRegex().Replace(pattern, match =>
        {
            string key = match.Groups[1].Value.ToLowerInvariant();
            if (key == StringTable.PF())
            {
                return name;
            }
            if (key == StringTable.vJ())
            {
                // Indexes below 1 are shown as 1, so index 0 or negative still yields "1".
                return Math.Max(1, index).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (key == StringTable.sE())
            {
                return date.ToString(StringTable.Or(), System.Globalization.CultureInfo.InvariantCulture);
            }
            return match.Value;
        }).Trim();

        // Retries with the fallback when the result is only whitespace; if the fallback also
        // yields empty, this recurses without end.
        return built.Length == 0 ? ApplyNamePattern(fallbackPattern, name, index, date, fallbackPattern) : built;
    }

    /// <summary>
    /// Removes the last extension when it is a known one or equals the requested extension.
    /// </summary>
    public static string StripExtension(string value, string? extension = null)
    {
        int dot = value.LastIndexOf('.');
        // A trailing dot or no dot leaves the value unchanged.
        if (dot < 0 || dot == value.Length - 1)
        {
            return value;
        }

        string suffix = value[dot..];
        // The requested extension is normalised to a single leading dot, so "mp4", ".mp4" and "
        // .mp4 " all match.
        string? requested = string.IsNullOrWhiteSpace(extension) ? null : StringTable.dQ() + extension.Trim().TrimStart('.');
        return KnownExtensions.Contains(suffix) || string.Equals(suffix, requested, StringComparison.OrdinalIgnoreCase)
            ? value[..dot]
            : value;
    }

    private static readonly HashSet<string> KnownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.vj(), StringTable.vK(), StringTable.vk(), StringTable.vL(), StringTable.vl(), StringTable.vM(), StringTable.vm(),
        StringTable.vN(), StringTable.vn(), StringTable.vO(), StringTable.vo(), StringTable.vP(), StringTable.vp(), StringTable.vQ(),
        StringTable.vq(), StringTable.vR(), StringTable.vr(), StringTable.vS(), StringTable.vs(), StringTable.vT(), StringTable.vt(),
        StringTable.vU(), StringTable.vu(), StringTable.vV(), StringTable.vv(), StringTable.vW(), StringTable.jS()
    };

    private static bool IsKnownPlaceholder(string value)
    {
        string normalized = value.ToLowerInvariant();
        return normalized == StringTable.PF() || normalized == StringTable.vJ() || normalized == StringTable.sE();
    }

    /// <summary>
    /// Lists the placeholders in a pattern that are not known, in first-use order,
    /// so that validation can reject them.
    /// </summary>
    public static IReadOnlyList<string> GetPlaceholderNames(string pattern)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            // An empty pattern has no placeholders to reject.
            return new List<string>();
        }

        return PlaceholderRegex()
            .Matches(pattern)
            .Select(match => match.Groups[1].Value)
            .Where(name => !IsKnownPlaceholder(name))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Only letter-only names inside braces count as placeholders; "{a1}" or "{}" stay literal
    /// text.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z]+)\}")]
    private static partial Regex PlaceholderRegex();
}

/*
 * Decides whether one version string is newer than another. A version is up to four dot-separated
 * numbers with an optional pre-release list after a dash, and anything after '+' is ignored.
 * IsNewerThan parses both strings with TryParse and returns false if either fails. Compare then
 * orders the numeric parts first and the pre-release identifiers second.
 */
using System;
using System.Globalization;
using System.Linq;

namespace App.Remote;

public static class VersionComparer
{
    /// <summary>Returns true when candidate is newer than baseline according to dotted versions with optional pre-release tags.</summary>
    public static bool IsNewerThan(string candidate, string baseline) => TryParse(candidate, out var candidateParts, out var candidatePre) && TryParse(baseline, out var baselineParts, out var baselinePre)
        && Compare(candidateParts, candidatePre, baselineParts, baselinePre) > 0;

    private static int Compare(long[] leftParts, string[] leftPre, long[] rightParts, string[] rightPre)
    {
        for (int i = 0; i < leftParts.Length; i++) if (leftParts[i] != rightParts[i]) return leftParts[i].CompareTo(rightParts[i]);
        // A version without a pre-release ranks above the same numbers with one, so "1.0" is newer
        // than "1.0-beta".
        if (leftPre.Length == 0 || rightPre.Length == 0) return leftPre.Length == rightPre.Length ? 0 : leftPre.Length == 0 ? 1 : -1;
        for (int i = 0; i < Math.Min(leftPre.Length, rightPre.Length); i++)
        {
            bool leftNumeric = long.TryParse(leftPre[i], NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
            bool rightNumeric = long.TryParse(rightPre[i], NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
            // Numeric identifiers compare by value, so "alpha.2" is older than "alpha.10". A
            // numeric identifier ranks below a text one, and text compares ordinally.
            int result = leftNumeric && rightNumeric ? leftNumber.CompareTo(rightNumber) : leftNumeric ? -1 : rightNumeric ? 1 : string.CompareOrdinal(leftPre[i], rightPre[i]);
            if (result != 0) return result;
        }
        // When one list is a prefix of the other, the shorter ranks lower, so "alpha" is older
        // than "alpha.1".
        return leftPre.Length.CompareTo(rightPre.Length);
    }

    private static bool TryParse(string version, out long[] parts, out string[] prerelease)
    {
        parts = new long[4];
        prerelease = Array.Empty<string>();
        // A null version becomes empty and is rejected by the core-length check.
        string text = (version ?? string.Empty).Trim();
        int plus = text.IndexOf('+');
        if (plus >= 0) text = text.Substring(0, plus);
        // The first dash splits the string, so later dashes stay inside the pre-release
        // identifiers.
        int dash = text.IndexOf('-');
        string core = dash >= 0 ? text.Substring(0, dash) : text;
        if (dash >= 0)
        {
            prerelease = text.Substring(dash + 1).Split('.');
            // An empty identifier, as in "1.0-" or "1.0-a..b", rejects the whole string.
            if (prerelease.Any(part => part.Length == 0)) return false;
        }
        string[] numbers = core.Split('.');
        if (core.Length == 0 || numbers.Length > parts.Length) return false;
        for (int i = 0; i < numbers.Length; i++)
            if (!long.TryParse(numbers[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i])) return false;
        return true;
    }
}

/*
 * Rewrites a flat list of string tokens in which each "Duration" token is followed by a value. For
 * each such pair, the tokens since the previous pair form a group. Numeric tag values in that
 * group are shifted by the amount thereNextCalculateDuration returns for the value token. Groups,
 * pairs and trailing tokens are emitted in their original order.
 */
using System.Globalization;

namespace App.Styling;

public static class OffsetAdjuster
{
    public static List<string> AdjustDurations(
        IReadOnlyList<string> sections,
        Func<string, double> thereNextCalculateDuration)
    {
        var results = new List<string>(sections.Count + 4);
        var previousIndex = 0;
        for (var index = 0; index < sections.Count; index++)
        {
            if (sections[index] != "Duration")
            {
                continue;
            }

            // A final "Duration" with no value is not treated as a pair and goes out with the
            // tail.
            if (index + 1 >= sections.Count)
            {
                continue;
            }

            var durationToAdd = thereNextCalculateDuration(sections[index + 1]);
            var parsedSections = sections.Skip(previousIndex).Take(index - previousIndex).ToList();
            // Only a positive amount changes the group. With a BPS tag present, BPS and DURATION
            // go up. Without one, DURATION and BPS-DELTA go up and BYTES-DELTA goes down, or is
            // appended when absent. E.g. ["DURATION","1"] with amount 2 becomes
            // ["DURATION","3.000000","BYTES-DELTA","-2.000000"].
            if (durationToAdd > 0)
            {
                var needAddDelta = true;
                if (FindTag(parsedSections, "BPS") >= 0)
                {
                    needAddDelta = false;
                }

                AddDurationTagForDisplay(parsedSections, "BPS", durationToAdd);
                AddDurationTagForDisplay(parsedSections, "DURATION", durationToAdd);
                if (needAddDelta)
                {
                    AddDurationTagForDisplay(parsedSections, "BPS-DELTA", durationToAdd);
                    if (FindTag(parsedSections, "BYTES-DELTA") >= 0)
                    {
                        AddDurationTagForDisplay(parsedSections, "BYTES-DELTA", -durationToAdd);
                    }
                    else
                    {
                        parsedSections.AddRange(["BYTES-DELTA", FormatDouble(-durationToAdd)]);
                    }
                }
            }

            results.AddRange(parsedSections);
            results.Add(sections[index]);
            results.Add(sections[index + 1]);
            previousIndex = index + 2;
            // Skips the value token so it is not scanned as a tag.
            index++;
        }

        results.AddRange(sections.Skip(previousIndex));
        return results;
    }

    /// <summary>
    /// A match needs a following token to serve as its value, and it can sit at any index.
    /// </summary>
    private static int FindTag(IReadOnlyList<string> sections, string tagName)
    {
        for (var i = 0; i + 1 < sections.Count; i++)
        {
            if (sections[i] == tagName)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Missing tags, and values that do not parse as invariant-culture floats, are left unchanged.
    /// </summary>
    private static void AddDurationTagForDisplay(List<string> sections, string tagName, double durationMs)
    {
        var index = FindTag(sections, tagName);
        if (index < 0 || !double.TryParse(sections[index + 1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return;
        }

        sections[index + 1] = FormatDouble(value + durationMs);
    }

    private static string FormatDouble(double value) => value.ToString("0.000000", CultureInfo.InvariantCulture);
}

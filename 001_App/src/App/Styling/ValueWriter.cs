/*
 * Appends a duration to a StringBuilder as one or more tag blocks, each named tagName with a
 * six-decimal invariant-culture value.
 */
using System.Globalization;
using System.Text;

namespace App.Styling;

public static class ValueWriter
{
    public const double MaxChunk = 50000;

    public static void AppendLines(StringBuilder builder, string tagName, double durationMs)
    {
        // 120000 yields blocks of 50000, 50000 and 20000. Exactly 50000 yields one block, and zero
        // or negative yields 0.000001.
        for (; durationMs > MaxChunk; durationMs -= MaxChunk)
        {
            Add(builder, tagName, MaxChunk);
        }

        Add(builder, tagName, Math.Max(0.000001, durationMs));
    }

    private static void Add(StringBuilder builder, string tagName, double d)
    {
        builder.Append("<Tag>\n  <Simple>\n    <Name>").Append(tagName).Append('\n');
        builder.Append("</Name>\n    <String>").Append(d.ToString("0.000000", CultureInfo.InvariantCulture)).Append("</String>\n  </Simple>\n</Tag>\n");
    }
}

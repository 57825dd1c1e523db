/*
 * Turns a source string into a bracketed pseudo-locale form for layout testing: format
 * placeholders are copied untouched, every other character goes through an accent table, and a
 * tail of wide glyphs sized from the letter count is appended. Pseudolocalize walks the
 * placeholder matches and hands the text between them to Expand, which appends the mapped
 * characters and reports how many letters it saw.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace App.Meetings;

/// <summary>Visibly pseudo-localized overflow strings for layout testing.</summary>
public static partial class PseudoLocalizer
{
    public const string PseudoLocaleCode = "qps";

    // Pseudo text is deliberately visibly wider than shipped translations at the same size.
    private const double PadFactor = 1.4;

    private static readonly Dictionary<char, char> Glyphs = new()
    {
        ['a'] = 'á',
        ['c'] = 'č',
        ['e'] = 'é',
        ['i'] = 'í',
        ['n'] = 'ñ',
        ['o'] = 'ö',
        ['s'] = 'š',
        ['u'] = 'ü',
        ['y'] = 'ý',
        ['z'] = 'ž',
        ['A'] = 'Á',
        ['C'] = 'Č',
        ['E'] = 'É',
        ['I'] = 'Í',
        ['N'] = 'Ñ',
        ['O'] = 'Ö',
        ['S'] = 'Š',
        ['U'] = 'Ü',
        ['Y'] = 'Ý',
        ['Z'] = 'Ž'
    };

    public static string Pseudolocalize(string source)
    {
        // Null, empty and whitespace-only input comes back unchanged, without brackets.
        if (string.IsNullOrWhiteSpace(source))
            return source;

        var builder = new StringBuilder(source.Length * 2);
        builder.Append('[');

        var length = 0;
        var position = 0;
        // Placeholders such as {0}, {1:N2} or {2,5} are appended verbatim so the result still
        // works with string.Format; only the text between matches is accented.
        foreach (Match placeholder in PlaceholderRegex().Matches(source))
        {
            length += Expand(builder, source.AsSpan(position, placeholder.Index - position));
            builder.Append(placeholder.Value);
            position = placeholder.Index + placeholder.Length;
        }
        length += Expand(builder, source.AsSpan(position));

        // Extra trailing glyphs make truncation/clipping visible even when no viewport constrains the label.
        var padding = (int)Math.Ceiling(length * (PadFactor - 1));
        if (padding > 0)
        {
            builder.Append(' ');
            for (var i = 0; i < padding; i++)
                builder.Append(i % 2 == 0 ? 'ŵ' : 'ŷ');
        }

        builder.Append(']');
        return builder.ToString();
    }

    private static int Expand(StringBuilder builder, ReadOnlySpan<char> text)
    {
        var length = 0;
        foreach (var c in text)
        {
            builder.Append(Glyphs.TryGetValue(c, out var glyph) ? glyph : c);
            // Counts the source character, so unmapped letters count too while digits, spaces and
            // punctuation do not.
            if (char.IsLetter(c))
                length++;
        }

        return length;
    }

    [GeneratedRegex(@"\{\d+(?:[,:][^}]*)?\}")]
    private static partial Regex PlaceholderRegex();
}

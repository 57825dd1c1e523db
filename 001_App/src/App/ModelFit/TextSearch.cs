/*
 * Indexes transcript cues as case- and accent-folded words and finds the cues that contain a
 * query, returning snippets with surrounding context. BuildIndex joins every cue's folded tokens
 * into one space-separated string, with parallel per-word offset and cue arrays. Search scans that
 * string ordinally and binary-searches the offsets to map each hit to its cue. Queries and cue
 * text share one tokenizer, so both fold alike. Snippets are rebuilt from raw cue text, because
 * folding can change lengths and folded offsets do not line up with display text.
 */
using System.Text;
using System.Globalization;
using Cue = App.Meetings.TranscriptSegment;

namespace App.ModelFit;

public static class TextSearch
{
    public const int MinQueryLength = 2;
    public const int ContextRadius = 48;

    /// <summary>
    /// The first word sits at offset 0 and offsets only grow, which the binary search in Search
    /// needs. Example: cues "Hello" and "Big World" give "hello big world", offsets [0, 6, 10] and
    /// cues [0, 1, 1].
    /// </summary>
    public static SearchIndex BuildIndex(IReadOnlyList<Cue> cues)
    {
        ArgumentNullException.ThrowIfNull(cues);

        StringBuilder folded = new();
        List<int> wordOffsets = [];
        List<int> wordCues = [];

        for (int cueIndex = 0; cueIndex < cues.Count; cueIndex++)
        {
            foreach (Token token in EnumerateTokens(cues[cueIndex].Text))
            {
                if (folded.Length > 0)
                {
                    folded.Append(' ');
                }

                wordOffsets.Add(folded.Length);
                wordCues.Add(cueIndex);
                folded.Append(token.Folded);
            }
        }

        return new SearchIndex(
            cues,
            folded.ToString(),
            wordOffsets.ToArray(),
            wordCues.ToArray());
    }

    public static IReadOnlyList<string> Tokenize(string? text)
    {
        if (!string.IsNullOrEmpty(text)) return [.. EnumerateTokens(text).Select(static token => token.Folded)];
        return [];
    }

    public static string NormalizeQuery(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return string.Empty;
        }

        string folded = string.Join(' ', EnumerateTokens(query).Select(static token => token.Folded));
        // Queries shorter than two folded characters, or with no word characters, become empty and
        // find nothing.
        return folded.Length >= MinQueryLength ? folded : string.Empty;
    }

    public static IReadOnlyList<SubtitleMatch> Search(
        SearchIndex index,
        string query,
        int maxSnippets,
        out int matchCount)
    {
        ArgumentNullException.ThrowIfNull(index);
        matchCount = 0;

        string folded = NormalizeQuery(query);
        if (folded.Length == 0 || index.WordCount == 0) return [];

        List<SubtitleMatch> snippets = [];
        string foldedText = index.Folded;
        int previousStart = -1;
        int searchFrom = 0;
        while (searchFrom <= foldedText.Length - folded.Length)
        {
            // Stepping one past each hit lets overlapping occurrences be found.
            int candidate = foldedText.IndexOf(folded, searchFrom, StringComparison.Ordinal);
            if (candidate < 0)
            {
                break;
            }

            searchFrom = candidate + 1;
            // An exact offset means the hit begins a word. A hit inside a word is kept only on
            // kana, CJK or Thai, which are usually written without spaces, and the complement
            // minus one gives the containing word. Example: in "hello world", "wor" hits offset 6
            // and counts, but "orl" hits 7 and is skipped.
            int wordIndex = Array.BinarySearch(index.WordOffsets, candidate);
            if (wordIndex < 0)
            {
                if (!IsIndexedRune(foldedText[candidate]))
                {
                    continue;
                }

                wordIndex = ~wordIndex - 1;
            }

            int cueIndex = index.WordCues[wordIndex];
            // Hits come in increasing offset order, so cue indices never go down and each cue is
            // counted once; matchCount counts cues, while snippets stop at maxSnippets.
            if (cueIndex != previousStart)
            {
                previousStart = cueIndex;
                matchCount++;
                if (snippets.Count < maxSnippets)
                {
                    snippets.Add(CreateSnippet(index.Cues, cueIndex, folded));
                }
            }
        }

        return snippets;
    }

    public static bool HasMatch(SearchIndex index, string query)
    {
        // A zero limit builds no snippets but still counts every matching cue.
        _ = Search(index, query, 0, out int matchCount);
        return matchCount > 0;
    }

    /// <summary>
    /// The body joins the previous, matching and next cue with whitespace collapsed, and
    /// middleStart marks where the matching cue begins in it.
    /// </summary>
    private static SubtitleMatch CreateSnippet(
        IReadOnlyList<Cue> cues,
        int middleIndex,
        string foldedQuery)
    {
        int firstIndex = Math.Max(0, middleIndex - 1);
        int lastIndex = Math.Min(cues.Count - 1, middleIndex + 1);
        StringBuilder body = new();
        int middleStart = 0;

        for (int index = firstIndex; index <= lastIndex; index++)
        {
            if (body.Length > 0)
            {
                body.Append(' ');
            }

            if (index == middleIndex)
            {
                middleStart = body.Length;
            }

            body.Append(NormalizeDisplayText(cues[index].Text));
        }

        string bodyText = body.ToString();
        (int matchStart, int matchEnd) = FindDisplayMatch(
            [.. EnumerateTokens(bodyText)],
            foldedQuery,
            middleStart,
            bodyText.Length);
        // Context reaches up to 48 characters on each side, then each edge moves inward to a
        // whitespace boundary or to the match so no word is cut; an ellipsis marks a trimmed side.
        int leftEnd = Math.Max(0, matchStart - ContextRadius);
        int rightEnd = Math.Min(bodyText.Length, matchEnd + ContextRadius);
        while (leftEnd > 0 && leftEnd < matchStart && !char.IsWhiteSpace(bodyText[leftEnd - 1]))
        {
            leftEnd++;
        }

        while (rightEnd < bodyText.Length && rightEnd > matchEnd && !char.IsWhiteSpace(bodyText[rightEnd]))
        {
            rightEnd--;
        }

        string contextBefore = bodyText[leftEnd..matchStart].TrimStart();
        string contextAfter = bodyText[matchEnd..rightEnd].TrimEnd();
        TimeSpan time = cues[middleIndex].Start;
        return new SubtitleMatch(
            time,
            (leftEnd > 0 ? "… " : string.Empty) + contextBefore,
            bodyText[matchStart..matchEnd],
            contextAfter + (rightEnd < bodyText.Length ? " …" : string.Empty));
    }

    /// <summary>
    /// Returns the raw span of the first token run, starting at a token that ends after
    /// preferredStart, whose folded text begins with the query. Inner offsets are tried only within
    /// kana, CJK or Thai, yet the span still starts at the token's start. With no fit, the span
    /// runs from preferredStart to the end of the body.
    /// </summary>
    private static (int Start, int End) FindDisplayMatch(
        List<Token> tokens,
        string foldedQuery,
        int preferredStart,
        int preferredEnd)
    {
        for (int tokenIndex = 0; tokenIndex < tokens.Count; tokenIndex++)
        {
            Token token = tokens[tokenIndex];
            if (token.End <= preferredStart)
            {
                continue;
            }

            for (int offset = 0; offset < token.Folded.Length; offset++)
            {
                if (offset > 0 && !IsIndexedRune(token.Folded[offset]))
                {
                    break;
                }

                StringBuilder candidate = new(token.Folded[offset..]);
                int candidateEnd = tokenIndex;
                // Later tokens are joined with single spaces, as in the index, until the candidate
                // is as long as the query.
                while (candidate.Length < foldedQuery.Length && candidateEnd + 1 < tokens.Count)
                {
                    candidateEnd++;
                    candidate.Append(' ').Append(tokens[candidateEnd].Folded);
                }

                if (candidate.Length >= foldedQuery.Length &&
                    candidate.ToString().StartsWith(foldedQuery, StringComparison.Ordinal))
                {
                    return (token.Start, tokens[candidateEnd].End);
                }
            }
        }

        return (Math.Min(preferredStart, preferredEnd), preferredEnd);
    }

    private static string NormalizeDisplayText(string text)
    {
        // A null separator array splits on any whitespace, so runs of spaces, tabs and newlines
        // become single spaces.
        return string.Join(
            ' ',
            text.Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Yields each run of word characters with its raw start and end and its folded form. Looping
    /// to text.Length inclusive flushes a token that reaches the end, and runs that fold to nothing
    /// are dropped.
    /// </summary>
    private static IEnumerable<Token> EnumerateTokens(string text)
    {
        StringBuilder builder = new();
        int tokenStart = -1;
        for (int index = 0; index <= text.Length; index++)
        {
            if (index < text.Length && IsWordRune(text, index))
            {
                if (tokenStart < 0)
                {
                    tokenStart = index;
                    builder.Clear();
                }

                AppendFolded(builder, text[index]);
                continue;
            }

            if (tokenStart >= 0)
            {
                if (builder.Length > 0)
                {
                    yield return new Token(tokenStart, index, builder.ToString());
                }

                tokenStart = -1;
            }
        }
    }

    /// <summary>
    /// Any surrogate half counts, so characters outside the BMP stay in tokens unfolded. An
    /// apostrophe joins only two letters, as in "don't", and combining marks keep decomposed
    /// accents in their word.
    /// </summary>
    private static bool IsWordRune(string text, int index)
    {
        char character = text[index];
        if (char.IsLetterOrDigit(character) || char.IsSurrogate(character))
        {
            return true;
        }

        if (character is '\'' or '\u2019')
        {
            return index > 0 &&
                index + 1 < text.Length &&
                char.IsLetter(text[index - 1]) &&
                char.IsLetter(text[index + 1]);
        }

        return CharUnicodeInfo.GetUnicodeCategory(character) is
            UnicodeCategory.NonSpacingMark or
            UnicodeCategory.SpacingCombiningMark;
    }

    /// <summary>
    /// Apostrophes are dropped, ASCII is lowercased, and a few letters without a decomposition are
    /// mapped by hand; other characters are split with FormD and their marks removed. 'É' becomes
    /// "e" and 'ß' becomes "ss", so folded text can be longer than the raw text.
    /// </summary>
    private static void AppendFolded(StringBuilder output, char character)
    {
        if (character is '\'' or '\u2019')
        {
            return;
        }

        if (character < 128)
        {
            output.Append(char.ToLowerInvariant(character));
            return;
        }

        if (char.IsSurrogate(character))
        {
            output.Append(character);
            return;
        }

        switch (character)
        {
            case 'Ł' or 'ł':
                output.Append('l');
                return;
            case 'Ø' or 'ø':
                output.Append('o');
                return;
            case 'Đ' or 'đ':
                output.Append('d');
                return;
            case 'ß':
                output.Append("ss");
                return;
            case 'Æ' or 'æ':
                output.Append("ae");
                return;
            case 'Œ' or 'œ':
                output.Append("oe");
                return;
        }

        string decomposed = character.ToString().Normalize(NormalizationForm.FormD);
        foreach (char decomposedCharacter in decomposed)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(decomposedCharacter);
            if (category is not (UnicodeCategory.NonSpacingMark or
                UnicodeCategory.SpacingCombiningMark or
                UnicodeCategory.EnclosingMark))
            {
                output.Append(char.ToLowerInvariant(decomposedCharacter));
            }
        }
    }

    /// <summary>
    /// Covers Hiragana, Katakana, CJK Extension A, CJK Unified Ideographs and Thai.
    /// </summary>
    private static bool IsIndexedRune(char character)
    {
        return
            character is >= '\u3040' and <= '\u30ff' or
            >= '\u3400' and <= '\u4dbf' or
            >= '\u4e00' and <= '\u9fff' or
            >= '\u0e00' and <= '\u0e7f';
    }

    /// <summary>
    /// Holds the cues, the folded text and two parallel per-word arrays; WordOffsets ascends from
    /// 0.
    /// </summary>
    public sealed class SearchIndex
    {
        internal SearchIndex(
            IReadOnlyList<Cue> cues,
            string folded,
            int[] wordOffsets,
            int[] wordCues)
        {
            Cues = cues;
            Folded = folded;
            WordOffsets = wordOffsets;
            WordCues = wordCues;
        }

        public IReadOnlyList<Cue> Cues { get; }
        internal string Folded { get; }
        internal int[] WordOffsets { get; }
        internal int[] WordCues { get; }
        public int WordCount => WordOffsets.Length;
    }

    private readonly record struct Token(int Start, int End, string Folded);
}

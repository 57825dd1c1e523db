/*
 * Measures and classifies text for fitting: tags are stripped by a shared pattern, and length,
 * column width, script counts and a normalized word key are derived from what remains. Every
 * measuring method calls StripTags first, so markup never counts toward any result. GetCharClass
 * maps one code point to a Stage and is the base for the width checks and for CountCharClasses.
 * GetCharClasses gives the Stage values expected for a language code, so a caller can compare them
 * with the counts taken from the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using App.Strings;

namespace App.ModelFit;

internal static class TextMetrics
{
	/// <summary>
	/// Built once and shared by TryMatchTag and StripTags; Compiled and CultureInvariant give the
	/// same matching on every thread and culture.
	/// </summary>
	private static readonly Regex TagPattern = new(StringTable.hO(), RegexOptions.Compiled | RegexOptions.CultureInvariant);
	private static readonly Regex WhitespacePattern = new(StringTable.ho(), RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// On success, next holds the length of the tag starting at code, not its end index: a
	/// three-character tag at 10 gives 3.
	/// </summary>
	public static bool TryMatchTag(string data, int code, out int next)
	{
		next = 0;
		// A quick character check avoids running the regex at positions that cannot start a tag.
		if (code >= data.Length || data[code] != '<')
		{
			return false;
		}

		Match match = TagPattern.Match(data, code);
		// Match searches forward from code, so a tag found further on must be rejected by checking
		// that it begins exactly at code.
		if (!match.Success || match.Index != code)
		{
			return false;
		}

		next = match.Length;
		return true;
	}

	public static string StripTags(string text)
	{
		// Returns the same instance when there is no '<', skipping the regex replace.
		if (!text.Contains('<', System.StringComparison.Ordinal))
		{
			return text;
		}

		return TagPattern.Replace(text, string.Empty);
	}

	public static string CollapseWhitespace(string body)
	{
		// Each whitespace run is replaced by one table entry, then Trim drops whitespace at the
		// ends.
		return WhitespacePattern.Replace(body, StringTable.StringEntry37()).Trim();
	}

	public static int TextLength(string text)
	{
		string stripped = StripTags(text);
		if (stripped.Length == 0)
		{
			return 0;
		}

		// Pure ASCII text has one char per visible character, so its UTF-16 length is used. Any
		// char above 127 switches to counting text elements, which keeps combined sequences and
		// surrogate pairs as one unit.
		bool allAscii = true;
		foreach (char c in stripped)
		{
			if (c > 127)
			{
				allAscii = false;
				break;
			}
		}

		if (!allAscii)
		{
			return new StringInfo(stripped).LengthInTextElements;
		}

		return stripped.Length;
	}

	/// <summary>
	/// Each text element counts as 1, or 2 when its first rune passes IsCjkPunctuation. When
	/// countSpaces is true, whitespace elements add nothing.
	/// </summary>
	public static int ColumnWidth(string text, bool countSpaces)
	{
		string stripped = StripTags(text);
		int width = 0;
		TextElementEnumerator textElementEnumerator = StringInfo.GetTextElementEnumerator(stripped);
		while (textElementEnumerator.MoveNext())
		{
			string element = textElementEnumerator.GetTextElement();
			if (element.Length == 0)
			{
				continue;
			}

			if (countSpaces && string.IsNullOrWhiteSpace(element))
			{
				continue;
			}

			Rune rune = Rune.GetRuneAt(element, 0);
			width += IsCjkPunctuation(rune) ? 2 : 1;
		}

		return width;
	}

	/// <summary>
	/// Ranges are tested in order and the first hit wins, so moving a branch can change results
	/// where ranges sit close together. ASCII 65–90 and 97–122 (A–Z, a–z) give Option1, other ASCII
	/// gives Option0. Anything unmatched falls to Option0.
	/// </summary>
	public static Stage GetCharClass(Rune r)
	{
		int value = r.Value;
		if (value < 128)
		{
			if ((value < 65 || value > 90) && (value < 97 || value > 122))
			{
				return Stage.Option0;
			}

			return Stage.Option1;
		}

		// Inside 192–591, only 215 and 247 are excluded from Option1.
		if (value is >= 192 and <= 591)
		{
			return (value == 215 || value == 247) ? Stage.Option0 : Stage.Option1;
		}

		if (value is >= 12352 and <= 12543)
		{
			// 12539 is the one value in this range mapped to Option0.
			return (value == 12539) ? Stage.Option0 : Stage.Option5;
		}

		if (value is (>= 592 and <= 687) or (>= 7680 and <= 7935) or (>= 11360 and <= 11391) or (>= 42784 and <= 43007)
			or (>= 43824 and <= 43887) or (>= 65313 and <= 65338) or (>= 65345 and <= 65370))
		{
			return Stage.Option1;
		}

		if (value is (>= 1024 and <= 1327) or (>= 7296 and <= 7311) or (>= 11744 and <= 11775) or (>= 42560 and <= 42655))
		{
			return Stage.Option2;
		}

		if (value is (>= 880 and <= 1023) or (>= 7936 and <= 8191))
		{
			return Stage.Option3;
		}

		if (value is (>= 11904 and <= 12255) or (>= 12293 and <= 12295) or (>= 12321 and <= 12329) or (>= 12344 and <= 12347)
			or (>= 13312 and <= 19903) or (>= 19968 and <= 40959) or (>= 63744 and <= 64255) or (>= 131072 and <= 201551))
		{
			return Stage.Option4;
		}

		if (value is (>= 12784 and <= 12799) or (>= 65382 and <= 65437) or (>= 110592 and <= 110959))
		{
			return Stage.Option5;
		}

		if (value is (>= 4352 and <= 4607) or (>= 12592 and <= 12687) or (>= 43360 and <= 43391) or (>= 44032 and <= 55295)
			or (>= 65440 and <= 65500))
		{
			return Stage.Option6;
		}

		if (value is (>= 1536 and <= 1791) or (>= 1872 and <= 1919) or (>= 2208 and <= 2303) or (>= 64336 and <= 65023)
			or (>= 65136 and <= 65279))
		{
			return Stage.Option7;
		}

		if (value is (>= 1424 and <= 1535) or (>= 64285 and <= 64335))
		{
			return Stage.Option8;
		}

		if (value is (>= 2304 and <= 2431) or (>= 43232 and <= 43263))
		{
			return Stage.Option9;
		}

		if (value is >= 2432 and <= 2559)
		{
			return Stage.Option10;
		}

		if (value is >= 2688 and <= 2815)
		{
			return Stage.Option11;
		}

		if (value is >= 2944 and <= 3071)
		{
			return Stage.Option12;
		}

		if (value is >= 3072 and <= 3199)
		{
			return Stage.Option13;
		}

		if (value is >= 3584 and <= 3711)
		{
			return Stage.Option14;
		}

		if (value is (>= 6016 and <= 6143) or (>= 6624 and <= 6655))
		{
			return Stage.Option15;
		}

		if (value is (>= 4096 and <= 4255) or (>= 43488 and <= 43519) or (>= 43616 and <= 43647))
		{
			return Stage.Option16;
		}

		return Stage.Option0;
	}

	/// <summary>
	/// Only Option4 and Option5 count as wide.
	/// </summary>
	public static bool IsWideRune(Rune r)
	{
		Stage charClass = GetCharClass(r);
		return charClass == Stage.Option4 || charClass == Stage.Option5;
	}

	public static bool IsWideChar(char c)
	{
		// A lone surrogate cannot form a Rune, so it is reported as not wide instead of being
		// converted.
		if (!char.IsSurrogate(c))
		{
			return IsWideRune(new Rune(c));
		}

		return false;
	}

	public static bool IsCjkPunctuation(Rune r)
	{
		int value = r.Value;
		Stage charClass = GetCharClass(r);
		// Runes in classes Option4, Option5 or Option6 always return true. Other runes return true
		// only inside 12288–12351, 65072–65103, 65281–65376 or 65504–65510.
		if (charClass != Stage.Option4 && charClass != Stage.Option5 && charClass != Stage.Option6)
		{
			if (value >= 12288 && value <= 12351)
			{
				return true;
			}

			if (value >= 65072 && value <= 65103)
			{
				return true;
			}

			if (value >= 65281 && value <= 65376)
			{
				return true;
			}

			if (value < 65504 || value > 65510)
			{
				return false;
			}
		}

		return true;
	}

	public static bool IsCjkPunctuationChar(char c)
	{
		if (!char.IsSurrogate(c))
		{
			return IsCjkPunctuation(new Rune(c));
		}

		return false;
	}

	public static IReadOnlyList<Stage> GetCharClasses(Language language)
	{
		// The code is lowercased invariantly before it is compared with the table entries. Some
		// codes map to two classes, listed in the order shown. Any unmatched code gets Option1.
		string code = language.Code.ToLowerInvariant();
		if (code == StringTable.Eb() || code == StringTable.Ea() || code == StringTable.fh() || code == StringTable.fj() || code == StringTable.fx())
		{
			return new SingleItemList<Stage>(Stage.Option2);
		}

		if (code == StringTable.Gb())
		{
			return new ArrayItemList<Stage>(new Stage[] { Stage.Option2, Stage.Option1 });
		}

		if (code == StringTable.eB())
		{
			return new SingleItemList<Stage>(Stage.Option3);
		}

		if (code == StringTable.ET() || code == StringTable.hn())
		{
			return new SingleItemList<Stage>(Stage.Option4);
		}

		if (code == StringTable.eV())
		{
			return new ArrayItemList<Stage>(new Stage[] { Stage.Option4, Stage.Option5 });
		}

		if (code == StringTable.eX())
		{
			return new SingleItemList<Stage>(Stage.Option6);
		}

		if (code == StringTable.FS() || code == StringTable.Fb() || code == StringTable.eb())
		{
			return new SingleItemList<Stage>(Stage.Option7);
		}

		if (code == StringTable.Fd())
		{
			return new SingleItemList<Stage>(Stage.Option8);
		}

		if (code == StringTable.Ff() || code == StringTable.fA())
		{
			return new SingleItemList<Stage>(Stage.Option9);
		}

		if (code == StringTable.FU())
		{
			return new SingleItemList<Stage>(Stage.Option10);
		}

		if (code == StringTable.fC())
		{
			return new SingleItemList<Stage>(Stage.Option11);
		}

		if (code == StringTable.FW())
		{
			return new SingleItemList<Stage>(Stage.Option12);
		}

		if (code == StringTable.FY())
		{
			return new SingleItemList<Stage>(Stage.Option13);
		}

		if (code == StringTable.FN())
		{
			return new SingleItemList<Stage>(Stage.Option14);
		}

		if (code == StringTable.fE())
		{
			return new SingleItemList<Stage>(Stage.Option15);
		}

		if (code == StringTable.ec())
		{
			return new SingleItemList<Stage>(Stage.Option16);
		}

		return new SingleItemList<Stage>(Stage.Option1);
	}

	/// <summary>
	/// Only letters, marks, and the runes 12293 and 12295 are counted. Runes whose class is Option0
	/// are skipped, so a class with no hits has no key. Empty text gives an empty dictionary.
	/// </summary>
	public static Dictionary<Stage, int> CountCharClasses(string text)
	{
		Dictionary<Stage, int> dictionary = new Dictionary<Stage, int>();
		foreach (Rune current in StripTags(text).EnumerateRunes())
		{
			UnicodeCategory unicodeCategory = Rune.GetUnicodeCategory(current);
			// The UnicodeCategory values up to SpacingCombiningMark are the letter and mark
			// categories.
			bool isLetterOrMark = unicodeCategory <= UnicodeCategory.SpacingCombiningMark;
			if (!isLetterOrMark)
			{
				isLetterOrMark = current.Value == 12293 || current.Value == 12295;
			}

			if (isLetterOrMark)
			{
				Stage charClass = GetCharClass(current);
				if (charClass == Stage.Option0)
				{
					continue;
				}

				if (dictionary.TryGetValue(charClass, out var value))
				{
					dictionary[charClass] = value + 1;
				}
				else
				{
					dictionary[charClass] = 1;
				}
			}
		}

		return dictionary;
	}

	/// <summary>
	/// Letters, digits and combining marks are lowercased and kept. Each run of other runes becomes
	/// one space, and only when a word character follows. Leading and trailing separators leave
	/// nothing, so "Hi, There!" becomes "hi there".
	/// </summary>
	public static string ToWordKey(string text)
	{
		string stripped = StripTags(text);
		StringBuilder stringBuilder = new StringBuilder(stripped.Length);
		bool pendingSpace = false;
		foreach (Rune current in stripped.EnumerateRunes())
		{
			UnicodeCategory unicodeCategory = Rune.GetUnicodeCategory(current);
			bool isWordChar = Rune.IsLetterOrDigit(current);
			if (!isWordChar)
			{
				isWordChar = unicodeCategory == UnicodeCategory.NonSpacingMark || unicodeCategory == UnicodeCategory.SpacingCombiningMark;
			}

			if (!isWordChar)
			{
				// A separator seen before any output is dropped, so the key never starts with a
				// space.
				pendingSpace = stringBuilder.Length > 0;
				continue;
			}

			if (pendingSpace)
			{
				stringBuilder.Append(' ');
				pendingSpace = false;
			}

			stringBuilder.Append(Rune.ToLowerInvariant(current).ToString());
		}

		return stringBuilder.ToString();
	}
}

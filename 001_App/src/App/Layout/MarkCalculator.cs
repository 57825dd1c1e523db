/*
 * Computes split points in seconds on a timeline and builds output paths for the parts. MarksEvery
 * and MarksByCount generate marks and FilterMarks cleans marks that are passed in. Each of these
 * three returns at most MaxMarkCount - 1 marks, which means at most MaxMarkCount parts.
 * AddIndexSuffix and SanitizePath rebuild a path from its directory, name and extension.
 * JoinSeconds writes marks in invariant culture, with each one moved 0.0006 s earlier and floored
 * at zero.
 */
using System.Globalization;
using App.Strings;

namespace App.Layout;

/// <summary>タイムライン上の区切り位置と出力パスの計算。</summary>
public static class MarkCalculator
{
    /// <summary>区切り同士・両端との最小間隔（秒）。</summary>
    public const double MinGapSeconds = 1d;

    /// <summary>区切りで作るパートの個数上限。</summary>
    public const int MaxMarkCount = 200;

    /// <summary>一定間隔ごとの区切りを返す。</summary>
    public static IReadOnlyList<double> MarksEvery(double totalSeconds, double intervalSeconds)
    {
        if (totalSeconds <= 0d || intervalSeconds < MinGapSeconds)
        {
            return [];
        }

        var marks = new List<double>();
        // Marks must fall before the end minus MinGapSeconds. For 10 s at every 3 s this gives 3
        // and 6, because 9 is not below 9.
        for (double mark = intervalSeconds; mark < totalSeconds - MinGapSeconds && marks.Count < MaxMarkCount - 1; mark += intervalSeconds)
        {
            marks.Add(mark);
        }

        return marks;
    }

    /// <summary>等分数から区切りを返す。</summary>
    public static IReadOnlyList<double> MarksByCount(double totalSeconds, int count)
    {
        count = Math.Min(count, MaxMarkCount);
        // The division check keeps each part at least MinGapSeconds long. For example, 10 s in 4
        // parts gives 2.5, 5 and 7.5.
        if (totalSeconds <= 0d || count < 2 || totalSeconds / count < MinGapSeconds)
        {
            return [];
        }

        return Enumerable.Range(1, count - 1).Select(index => totalSeconds * index / count).ToList();
    }

    /// <summary>与えた区切りを並べ替え、両端や直前に近すぎるものを除いて返す。</summary>
    public static IReadOnlyList<double> FilterMarks(double totalSeconds, IEnumerable<double> marks)
    {
        var result = new List<double>();
        // Sorting first lets the gap check compare only with the last kept mark, and the same
        // check drops duplicates.
        foreach (double mark in marks.Order())
        {
            if (mark < MinGapSeconds || mark > totalSeconds - MinGapSeconds)
            {
                continue;
            }

            if (result.Count > 0 && mark - result[^1] < MinGapSeconds)
            {
                continue;
            }

            // Once the list is full, later marks are skipped rather than replacing earlier ones.
            if (result.Count < MaxMarkCount - 1)
            {
                result.Add(mark);
            }
        }

        return result;
    }

    /// <summary>ファイル名に番号を付けたパスを返す。</summary>
    public static string AddIndexSuffix(string path, int index)
    {
        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(path);
        return Path.Combine(directory, name + StringTable.aAc() + index.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(path));
    }

    /// <summary>パスの各部分の文字を置き換えたパスを返す。</summary>
    public static string SanitizePath(string path)
    {
        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(path).Replace(StringTable.aAD(), StringTable.aAd(), StringComparison.Ordinal);
        string extension = Path.GetExtension(path).Replace(StringTable.aAD(), StringTable.aAd(), StringComparison.Ordinal);
        return Path.Combine(directory.Replace(StringTable.aAD(), StringTable.aAd(), StringComparison.Ordinal), name + StringTable.aAE() + extension);
    }

    /// <summary>秒の列をカンマ区切りの文字列にする。</summary>
    public static string JoinSeconds(IReadOnlyList<double> seconds) =>
        string.Join(',', seconds.Select(value => Math.Max(0d, value - 0.0006).ToString(StringTable.UX(), CultureInfo.InvariantCulture)));
}

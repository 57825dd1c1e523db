/*
 * Supplies loudness targets, formats filter strings from a target and an optional measurement, and
 * parses a measurement back out of analysis output. ParseMeasured yields the measurement that
 * FormatMeasured takes, and a null from parsing makes FormatMeasured fall back to a template that
 * uses the target alone. All formatting goes through FormattableString.Invariant, so numbers
 * ignore the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using App.Meetings;
using App.ModelFit;
using StringTable = ResourceRoot.StringTable;

namespace App.Styling;

/// <summary>
/// ラウドネス正規化の目標値とフィルタ文字列、および計測出力（JSON ブロック）の読み取り。
/// </summary>
public static class LoudnessAnalysis
{
    /// <summary>True Peak の上限（dBTP）。</summary>
    public const double TruePeakCeiling = -1.5;

    /// <summary>LRA の下限。</summary>
    public const double MinLoudnessRange = 11d;

    /// <summary>
    /// Upper bound for the range written by FormatMeasured; MinLoudnessRange is the lower bound.
    /// </summary>
    private const double MaxLoudnessRange = 20d;

    /// <summary>選択できるラウドネス目標（表示名と LUFS）。</summary>
    public static IReadOnlyList<(string Name, double Value)> Targets
        => new ArrayItemList<(string Name, double Value)>(new (string Name, double Value)[]
        {
            (Translator.Translate(StringTable.StringEntry2202()), -16d),
            (Translator.Translate(StringTable.StringEntry2203()), -14d),
            (Translator.Translate(StringTable.StringEntry2204()), -23d),
        });

    /// <summary>目標値だけによるフィルタ文字列。</summary>
    public static string FormatTarget(double target)
        => FormattableString.Invariant(FormattableStringFactory.Create(
            StringTable.StringEntry2205(), target, TruePeakCeiling, MinLoudnessRange));

    /// <summary>計測値を反映したフィルタ文字列（計測値がなければ目標値だけ）。</summary>
    public static string FormatMeasured(double target, LoudnessMeasurement? measured)
    {
        if (measured is null)
        {
            return FormattableString.Invariant(FormattableStringFactory.Create(
                StringTable.StringEntry2206(), target, TruePeakCeiling, MinLoudnessRange));
        }

        // The measured range is rounded up and clamped to 11–20: 7.3 becomes 11, 14.2 becomes 15
        // and 25 becomes 20. The raw measured values are still passed alongside.
        double range = Math.Clamp(Math.Ceiling(measured.Range), MinLoudnessRange, MaxLoudnessRange);
        return FormattableString.Invariant(FormattableStringFactory.Create(
            StringTable.StringEntry2207(),
            target, TruePeakCeiling, range,
            measured.Integrated, measured.TruePeak, measured.Range, measured.Threshold, measured.Offset));
    }

    /// <summary>計測出力の最後の JSON ブロックから計測値を読む。読めなければ null。</summary>
    public static LoudnessMeasurement? ParseMeasured(string output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return null;
        }

        // Without the marker LastIndexOf gives -1, so the search starts at 0; with it, only text
        // after the last marker is read.
        int marker = Math.Max(0, output.LastIndexOf(StringTable.StringEntry2208(), StringComparison.Ordinal));
        int open = output.IndexOf('{', marker);
        // The first closing brace after the opening one ends the block, so only a flat object
        // without nested braces parses whole.
        int close = open >= 0 ? output.IndexOf('}', open) : -1;
        if (close < 0)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(output.Substring(open, close + 1 - open));
            JsonElement root = doc.RootElement;

            // All five fields are required; one missing or unreadable field rejects the whole
            // measurement.
            if (ReadNumber(StringTable.StringEntry2209()) is not double integrated
                || ReadNumber(StringTable.StringEntry2210()) is not double truePeak
                || ReadNumber(StringTable.StringEntry2211()) is not double range
                || ReadNumber(StringTable.StringEntry2212()) is not double threshold
                || ReadNumber(StringTable.StringEntry2213()) is not double offset)
            {
                return null;
            }

            return new LoudnessMeasurement(integrated, truePeak, range, threshold, offset);

            double? ReadNumber(string name)
            {
                // Values must be JSON strings holding finite invariant-culture numbers; a bare
                // JSON number, NaN or infinity counts as unreadable.
                if (!root.TryGetProperty(name, out JsonElement element)
                    || element.ValueKind != JsonValueKind.String
                    || !double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                    || !double.IsFinite(value))
                {
                    return null;
                }

                return value;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON inside the braces yields null instead of an exception.
            return null;
        }
    }
}

/*
 * Builds text lines for a transition between two inputs and an output, mostly from string-table
 * entries. The integer kind in ClipTiming picks the layout, and width and height size it.
 * BuildAnnotationLines is the entry point. It turns the timing into shared fragments, then a
 * switch on the kind emits one to six lines. The helpers supply the pieces: SnapToGridSize shrinks
 * the dimensions, EffectFilter picks a per-kind expression for kinds 15 to 23, the two corner-map
 * builders wrap an expression in the same eight-slot frame, and Num, WrapWithMarkup and
 * BuildLinkedText format and join text. No state is kept between calls.
 */
namespace App.Layout;

using System.Collections.Generic;
using System.Globalization;
using Res = App.Strings.StringTable;

public static class ChartLabelLayout
{
    /// <summary>
    /// Used only by kind 25. The first corner map gets this ratio minus one (about 0.6) and the
    /// second gets the ratio itself, both formatted through Num.
    /// </summary>
    public const double LabelOffsetRatio = 1.6;

    /// <summary>
    /// EffectFilter formats this once per call and splices it into every per-kind branch except 21
    /// and the fallback.
    /// </summary>
    public const double OneTwelfth = 1d / 12d; // ≈0,083333

    public const int SmallStep = 4;

    /// <summary>
    /// Divisor in SnapToGridSize: dividing by 8 and then doubling gives a quarter of the size
    /// rounded to an even number. Also the block value in EffectFilter's kind 22 branch.
    /// </summary>
    public const int LargeStep = 8;

    /// <summary>
    /// Inserted twice into EffectFilter's kind 21 expression.
    /// </summary>
    public const double LabelFontRatio = 0.15;

    /// <summary>
    /// Inserted into both the horizontal and vertical fragments of EffectFilter's fallback branch,
    /// which is the branch kind 23 reaches.
    /// </summary>
    public const int DoubleStep = 2;

    /// <summary>
    /// Used only in the offset expression of BuildScaledCornerMap, so it affects kind 30 alone.
    /// </summary>
    public const double MinorLabelRatio = 0.12;

    /// <summary>
    /// Formatted into the scale expression of kinds 26 to 29 and of BuildScaledCornerMap.
    /// </summary>
    public const double Tolerance = 0.001;

    /// <summary>Строит строки графа для перехода между двумя входами по виду, заданному в <see cref="ClipTiming" />.</summary>
    public static IReadOnlyList<string> BuildAnnotationLines(ClipTiming timing, string firstInput, string secondInput,
        string output, string suffix, int width, int height)
    {
        // Clamped to at least 1, so a zero or negative frame count still prints as 1 in every
        // fragment and in kind 31's halving.
        long frames = System.Math.Max(1L, timing.Frames);
        // Goes through Num, so the decimal separator comes from the invariant culture rather than
        // the current one.
        string seconds = Num(timing.Seconds);
        var lines = new List<string>();
        // The four fragments use the same clamped frame count (seconds for the first) but
        // different leading entries. Which one a kind uses decides which expression ends up in its
        // lines.
        string fade = Res.StringEntry2463() + seconds + Res.StringEntry440();
        string frameCount = Res.StringEntry2464() + frames + Res.StringEntry440();
        string progress = Res.StringEntry2465() + frames + Res.StringEntry440();
        string step = Res.StringEntry2222() + frames + Res.StringEntry440();
        // WrapWithMarkup repeats its argument three times, so the wrapped fragments are roughly
        // three times longer than the raw ones.
        string wrappedFade = WrapWithMarkup(fade);
        string wrappedFrameCount = WrapWithMarkup(frameCount);
        // Repeated in every line of the multi-line kinds. Passing different suffixes yields
        // different label text for different calls.
        string label = Res.StringEntry2466() + suffix;

        // Kinds 3 to 14 emit one line. Kinds 15 to 23 emit five, 25 three, 26 to 29 two, 30 six,
        // 31 four, and anything else two.
        switch (timing.Kind)
        {
            // Kinds 3 to 6 put the first input before the second. Kinds 11 to 14 use the reverse
            // order with their own entries but the same two closing entries.
            case 3:
                lines.Add(firstInput + secondInput + Res.StringEntry2467() + wrappedFade + Res.StringEntry2468() + output);
                break;
            case 4:
                lines.Add(firstInput + secondInput + Res.StringEntry2469() + wrappedFade + Res.StringEntry2468() + output);
                break;
            case 5:
                lines.Add(firstInput + secondInput + Res.StringEntry2470() + wrappedFade + Res.StringEntry2471() + output);
                break;
            case 6:
                lines.Add(firstInput + secondInput + Res.StringEntry2472() + wrappedFade + Res.StringEntry2471() + output);
                break;
            // Kinds 7 and 8 build on width, and kinds 9 and 10 on height. The even kinds swap
            // input order and add one more copy of the dimension after an extra entry.
            case 7:
                lines.Add(firstInput + secondInput + Res.StringEntry2473() + width + Res.StringEntry731() + height
                    + Res.StringEntry2474() + width + Res.StringEntry1395() + wrappedFrameCount + Res.StringEntry2475() + output);
                break;
            case 8:
                lines.Add(secondInput + firstInput + Res.StringEntry2473() + width + Res.StringEntry731() + height
                    + Res.StringEntry2474() + width + Res.StringEntry246() + width + Res.StringEntry1395() + wrappedFrameCount
                    + Res.StringEntry2475() + output);
                break;
            case 9:
                lines.Add(firstInput + secondInput + Res.StringEntry2476() + width + Res.StringEntry731() + height
                    + Res.StringEntry2477() + height + Res.StringEntry1395() + wrappedFrameCount + Res.StringEntry1480() + output);
                break;
            case 10:
                lines.Add(secondInput + firstInput + Res.StringEntry2476() + width + Res.StringEntry731() + height
                    + Res.StringEntry2477() + height + Res.StringEntry246() + height + Res.StringEntry1395() + wrappedFrameCount
                    + Res.StringEntry1480() + output);
                break;
            case 11:
                lines.Add(secondInput + firstInput + Res.StringEntry2478() + wrappedFade + Res.StringEntry2468() + output);
                break;
            case 12:
                lines.Add(secondInput + firstInput + Res.StringEntry2479() + wrappedFade + Res.StringEntry2468() + output);
                break;
            case 13:
                lines.Add(secondInput + firstInput + Res.StringEntry2480() + wrappedFade + Res.StringEntry2471() + output);
                break;
            case 14:
                lines.Add(secondInput + firstInput + Res.StringEntry2481() + wrappedFade + Res.StringEntry2471() + output);
                break;
            case 15:
            case 16:
            case 17:
            case 18:
            case 19:
            case 20:
            case 21:
            case 22:
            case 23:
            {
                (int gridWidth, int gridHeight) = SnapToGridSize(width, height);
                // Kind 23 alone uses the raw progress fragment and the alternative mode entry.
                // Kinds 15 to 22 use the wrapped progress.
                string mode = timing.Kind == 23 ? Res.StringEntry2483() : Res.StringEntry2482();
                string effectSource = timing.Kind == 23 ? progress : WrapWithMarkup(progress);
                lines.Add(secondInput + Res.StringEntry2484() + label + Res.StringEntry2485() + label + Res.StringEntry2486());
                // The per-kind expression from EffectFilter sits between the snapped grid size and
                // the full width and height.
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2487() + gridWidth + Res.StringEntry731() + gridHeight
                    + Res.StringEntry2488() + EffectFilter(timing.Kind, effectSource) + Res.StringEntry2489() + width
                    + Res.StringEntry731() + height + Res.StringEntry2490() + mode + Res.StringEntry2491() + label
                    + Res.StringEntry2243());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2492() + label + Res.StringEntry2493());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2494() + label + Res.StringEntry2495() + label
                    + Res.StringEntry2496());
                lines.Add(firstInput + Res.StringEntry811() + label + Res.StringEntry2497() + output);
                break;
            }
            case 25:
            {
                // LabelOffsetRatio minus one is about 0.6. It is computed in double precision and
                // formatted by Num, so the printed digits depend on Num's format entry.
                string shift = Num(LabelOffsetRatio - 1d);
                lines.Add(firstInput
                    + BuildCornerMap(width, height, Res.StringEntry2498() + shift + Res.StringEntry1395() + WrapWithMarkup(step) + Res.StringEntry440(), null)
                    + Res.StringEntry2499() + width + Res.StringEntry731() + height + Res.StringEntry2500() + label + Res.StringEntry2239());
                lines.Add(secondInput
                    + BuildCornerMap(width, height, Res.StringEntry2223() + Num(LabelOffsetRatio) + Res.StringEntry246() + shift
                        + Res.StringEntry1395() + WrapWithMarkup(step) + Res.StringEntry440(), null)
                    + Res.StringEntry2159() + frames + Res.StringEntry2501() + label + Res.StringEntry2245());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry1444() + label + Res.StringEntry2502() + output);
                break;
            }
            // Kinds 26 and 28 build their corner map on the second input, while 27 and 29 build it
            // on the first. Kinds 28 and 29 additionally pass an angle expression, which switches
            // BuildCornerMap to its two-coordinate form.
            case 26:
                lines.Add(secondInput
                    + BuildCornerMap(width, height, Res.StringEntry2503() + Num(Tolerance) + Res.StringEntry1406() + WrapWithMarkup(step) + Res.StringEntry440(), null)
                    + Res.StringEntry811() + label + Res.StringEntry2245());
                lines.Add(firstInput + Res.StringEntry811() + label + Res.StringEntry2502() + output);
                break;
            case 27:
                lines.Add(firstInput
                    + BuildCornerMap(width, height, Res.StringEntry2503() + Num(Tolerance) + Res.StringEntry2504() + WrapWithMarkup(step) + Res.StringEntry440(), null)
                    + Res.StringEntry811() + label + Res.StringEntry2239());
                lines.Add(secondInput + Res.StringEntry811() + label + Res.StringEntry2505() + output);
                break;
            case 28:
                lines.Add(secondInput
                    + BuildCornerMap(width, height, Res.StringEntry2503() + Num(Tolerance) + Res.StringEntry1406() + WrapWithMarkup(step) + Res.StringEntry440(),
                        Res.StringEntry2506() + WrapWithMarkup(step) + Res.StringEntry2225())
                    + Res.StringEntry811() + label + Res.StringEntry2245());
                lines.Add(firstInput + Res.StringEntry811() + label + Res.StringEntry2502() + output);
                break;
            case 29:
                lines.Add(firstInput
                    + BuildCornerMap(width, height, Res.StringEntry2503() + Num(Tolerance) + Res.StringEntry2504() + WrapWithMarkup(step) + Res.StringEntry440(),
                        Res.StringEntry2507() + WrapWithMarkup(step) + Res.StringEntry440())
                    + Res.StringEntry811() + label + Res.StringEntry2239());
                lines.Add(secondInput + Res.StringEntry811() + label + Res.StringEntry2505() + output);
                break;
            case 30:
            {
                // Half the fractional duration, for example 1.5 seconds becomes 0.75. It is used
                // in the last two lines.
                string halfSeconds = Num(timing.Seconds / 2d);
                lines.Add(firstInput + Res.StringEntry2484() + label + Res.StringEntry1444() + label + Res.StringEntry2496());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2508() + label + Res.StringEntry2509());
                // The first input's branch grows (expand true) and the second input's branch takes
                // the other form. Both use the unwrapped step fragment, which BuildScaledCornerMap
                // wraps itself.
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2239()
                    + BuildScaledCornerMap(width, height, Res.StringEntry2510() + step + Res.StringEntry1391(), true)
                    + Res.StringEntry811() + label + Res.StringEntry2511());
                lines.Add(secondInput
                    + BuildScaledCornerMap(width, height, Res.StringEntry2510() + step + Res.StringEntry2512(), false)
                    + Res.StringEntry811() + label + Res.StringEntry2513());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2514() + label + Res.StringEntry2515() + halfSeconds
                    + Res.StringEntry2516() + label + Res.StringEntry2517());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2518() + label + Res.StringEntry2519() + halfSeconds
                    + Res.StringEntry1426() + output);
                break;
            }
            case 31:
            {
                // Block size is a fortieth of the smaller dimension, at least 2. For 1920 by 1080
                // that is 27, so the half block is 13.
                int blockSize = System.Math.Max(2, System.Math.Min(width, height) / 40);
                int halfBlock = System.Math.Max(1, blockSize / 2);
                // The frame count is split into two halves. For 25 frames the halves are 12 and
                // 13. For 1 frame both clamps give 1, so the parts can add up to more than the
                // frame count.
                long halfFrames = System.Math.Max(1L, frames / 2L);
                lines.Add(secondInput + Res.StringEntry2520() + frames + Res.StringEntry2501() + label + Res.StringEntry2245());
                lines.Add(firstInput + Res.StringEntry811() + label + Res.StringEntry2521() + label + Res.StringEntry2522() + label
                    + Res.StringEntry2486());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2523() + blockSize + Res.StringEntry2524() + halfBlock
                    + Res.StringEntry2525() + halfFrames + Res.StringEntry2526() + halfFrames + Res.StringEntry2161()
                    + System.Math.Max(1L, frames - halfFrames) + Res.StringEntry2501() + label + Res.StringEntry2527());
                lines.Add(Res.StringEntry811() + label + Res.StringEntry2522() + label + Res.StringEntry2528() + output);
                break;
            }
            // Catches every kind without a case, such as 24, values below 3 and values above 31.
            default:
                lines.Add(secondInput + Res.StringEntry2520() + frames + Res.StringEntry2501() + label + Res.StringEntry2245());
                lines.Add(firstInput + Res.StringEntry811() + label + Res.StringEntry2529() + output);
                break;
        }

        return lines;
    }

    /// <summary>Уменьшает размер вчетверо с округлением до чётного значения, не меньше 16.</summary>
    public static (int, int) SnapToGridSize(int width, int height) =>
        (System.Math.Max(16, (int)System.Math.Round(width / (double)LargeStep) * 2), System.Math.Max(16, (int)System.Math.Round(height / (double)LargeStep) * 2));

    /// <summary>
    /// Only reached from kinds 15 to 23. Kinds 15 to 19 and 22 go through BuildLinkedText, and the
    /// fallback branch serves kind 23.
    /// </summary>
    private static string EffectFilter(int kind, string source)
    {
        string step = Num(OneTwelfth);
        switch (kind)
        {
            // Kinds 16 and 15 share their first and third arguments and differ only in the middle
            // entry. Kinds 18 and 17 pair up the same way.
            case 16:
                return BuildLinkedText(source + Res.StringEntry2530() + step + Res.StringEntry440(), Res.StringEntry1124(), Res.StringEntry2531() + step);
            case 15:
                return BuildLinkedText(source + Res.StringEntry2530() + step + Res.StringEntry440(), Res.StringEntry2532(), Res.StringEntry2531() + step);
            case 18:
                return BuildLinkedText(source + Res.StringEntry2533() + step + Res.StringEntry440(), Res.StringEntry1102(), Res.StringEntry2534() + step);
            case 17:
                return BuildLinkedText(source + Res.StringEntry2533() + step + Res.StringEntry440(), Res.StringEntry2535(), Res.StringEntry2534() + step);
            case 19:
                return BuildLinkedText(source + Res.StringEntry2536() + step + Res.StringEntry2537(), Res.StringEntry2538(), Res.StringEntry2539() + step);
            case 20:
                return Res.StringEntry2540() + source + Res.StringEntry2541() + step + Res.StringEntry2542() + step
                    + Res.StringEntry2543() + step + Res.StringEntry2544();
            case 21:
            {
                string mode = Res.StringEntry2545();
                string ratio = Num(LabelFontRatio);
                return Res.StringEntry2546() + source + Res.StringEntry2547() + ratio + Res.StringEntry2548() + mode
                    + Res.StringEntry1390() + ratio + Res.StringEntry1391();
            }
            case 22:
            {
                // The block fragment appears in both the first and the third linked parts, always
                // with LargeStep (8).
                string block = Res.StringEntry2549() + LargeStep + Res.StringEntry440();
                string first = source + Res.StringEntry1395() + block + Res.StringEntry2550() + step + Res.StringEntry440();
                return BuildLinkedText(first, Res.StringEntry2551() + block + Res.StringEntry440(), block + Res.StringEntry1395() + step);
            }
            default:
            {
                // Both fragments carry DoubleStep (2) and each is repeated several times. The
                // source expression is placed only once, at the end.
                string horizontal = Res.StringEntry2552() + DoubleStep + Res.StringEntry440();
                string vertical = Res.StringEntry2553() + DoubleStep + Res.StringEntry440();
                return Res.StringEntry2554() + horizontal + Res.StringEntry1395() + horizontal + Res.StringEntry2555() + vertical
                    + Res.StringEntry1395() + vertical + Res.StringEntry2556() + horizontal + Res.StringEntry1395() + vertical
                    + Res.StringEntry2557() + horizontal + Res.StringEntry2558() + vertical + Res.StringEntry2559() + source
                    + Res.StringEntry440();
            }
        }
    }

    /// <summary>
    /// Frames an expression into eight corner slots. Each of the four sign pairs is used twice,
    /// once horizontal and once vertical. A null angle selects the single-coordinate form.
    /// </summary>
    private static string BuildCornerMap(int width, int height, string text, string? angle)
    {
        // The box is 4 larger than the frame in each dimension. For 1920 by 1080 it is 1924 by
        // 1084, giving 962 and 542 as both the half and the centre values.
        int boxWidth = width + 4;
        int boxHeight = height + 4;
        string halfWidth = Num(boxWidth / 2d);
        string halfHeight = Num(boxHeight / 2d);
        string centerX = Num(boxWidth / 2d);
        string centerY = Num(boxHeight / 2d);

        string Corner(int signX, int signY, bool horizontal)
        {
            // A negative sign prepends one entry to the centre value, and a positive sign leaves
            // it unchanged.
            string x = (signX < 0 ? Res.StringEntry246() : string.Empty) + centerX;
            string y = (signY < 0 ? Res.StringEntry246() : string.Empty) + centerY;
            if (angle == null)
            {
                if (!horizontal)
                    return Res.StringEntry1480() + halfHeight + Res.StringEntry1364() + text + Res.StringEntry1395() + y + Res.StringEntry1480();
                return Res.StringEntry1480() + halfWidth + Res.StringEntry1364() + text + Res.StringEntry1395() + x + Res.StringEntry1480();
            }

            // With an angle, both x and y appear in each slot, crossed with the angle through
            // different entries for horizontal and vertical slots.
            if (!horizontal)
                return Res.StringEntry1480() + halfHeight + Res.StringEntry1364() + text + Res.StringEntry2224() + x
                    + Res.StringEntry2564() + angle + Res.StringEntry2247() + y + Res.StringEntry2565() + angle + Res.StringEntry2566();
            return Res.StringEntry1480() + halfWidth + Res.StringEntry1364() + text + Res.StringEntry2224() + x
                + Res.StringEntry2565() + angle + Res.StringEntry2548() + y + Res.StringEntry2564() + angle + Res.StringEntry2566();
        }

        // The same frame entries as BuildScaledCornerMap, so both builders give output with the
        // same outer shape.
        return Res.StringEntry2226() + boxWidth + Res.StringEntry731() + boxHeight + Res.StringEntry2227()
            + Corner(-1, -1, true) + Res.StringEntry2228() + Corner(-1, -1, false)
            + Res.StringEntry2229() + Corner(1, -1, true) + Res.StringEntry2230() + Corner(1, -1, false)
            + Res.StringEntry2231() + Corner(-1, 1, true) + Res.StringEntry2232() + Corner(-1, 1, false)
            + Res.StringEntry2233() + Corner(1, 1, true) + Res.StringEntry2234() + Corner(1, 1, false)
            + Res.StringEntry2235();
    }

    /// <summary>
    /// Used only by kind 30. Expand picks one pair of scale and offset expressions out of two, and
    /// both take the same wrapped progress text.
    /// </summary>
    private static string BuildScaledCornerMap(int width, int height, string progress, bool expand)
    {
        int boxWidth = width + 4;
        int boxHeight = height + 4;
        string halfWidth = Num(boxWidth / 2d);
        string halfHeight = Num(boxHeight / 2d);
        string centerX = Num(boxWidth / 2d);
        string centerY = Num(boxHeight / 2d);
        // Wrapped once here and then embedded in both the scale and the offset. Since every X slot
        // carries the scale and every Y slot the offset, progress is copied many times into the
        // result.
        string wrapped = WrapWithMarkup(progress);
        string ratio = Num(MinorLabelRatio);

        string scale = expand
            ? Res.StringEntry2503() + Num(Tolerance) + Res.StringEntry2504() + wrapped + Res.StringEntry440()
            : Res.StringEntry2503() + Num(Tolerance) + Res.StringEntry1406() + wrapped + Res.StringEntry440();
        string offset = expand
            ? Res.StringEntry2223() + ratio + Res.StringEntry1395() + wrapped + Res.StringEntry440()
            : Res.StringEntry2561() + ratio + Res.StringEntry2562() + wrapped + Res.StringEntry2225();

        // The left and right X values differ only in the entry before the centre, and so do the
        // upper and lower Y values. The two Y columns differ in the entry placed before the
        // offset.
        string leftX = Res.StringEntry1480() + halfWidth + Res.StringEntry246() + centerX + Res.StringEntry1395() + scale + Res.StringEntry1480();
        string rightX = Res.StringEntry1480() + halfWidth + Res.StringEntry1364() + centerX + Res.StringEntry1395() + scale + Res.StringEntry1480();
        string topLeftY = Res.StringEntry1480() + halfHeight + Res.StringEntry246() + centerY + Res.StringEntry2550() + offset + Res.StringEntry1426();
        string bottomLeftY = Res.StringEntry1480() + halfHeight + Res.StringEntry1364() + centerY + Res.StringEntry2550() + offset + Res.StringEntry1426();
        string topRightY = Res.StringEntry1480() + halfHeight + Res.StringEntry246() + centerY + Res.StringEntry2562() + offset + Res.StringEntry1426();
        string bottomRightY = Res.StringEntry1480() + halfHeight + Res.StringEntry1364() + centerY + Res.StringEntry2562() + offset + Res.StringEntry1426();

        return Res.StringEntry2226() + boxWidth + Res.StringEntry731() + boxHeight + Res.StringEntry2227()
            + leftX + Res.StringEntry2228() + topLeftY
            + Res.StringEntry2229() + rightX + Res.StringEntry2230() + topRightY
            + Res.StringEntry2231() + leftX + Res.StringEntry2232() + bottomLeftY
            + Res.StringEntry2233() + rightX + Res.StringEntry2234() + bottomRightY
            + Res.StringEntry2235();
    }

    /// <summary>
    /// Format string comes from the string table, and the invariant culture fixes the decimal
    /// separator.
    /// </summary>
    private static string Num(double v) => v.ToString(Res.StringEntry2126(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Inserts the value three times between four entries. Callers wrapping already wrapped text
    /// multiply its length.
    /// </summary>
    internal static string WrapWithMarkup(string value) =>
        Res.StringEntry2223() + value + Res.StringEntry1395() + value + Res.StringEntry2560() + value + Res.StringEntry2225();

    /// <summary>
    /// Joins three parts between fixed entries. The opening entry is the same one EffectFilter's
    /// kind 21 branch starts with, and the closing one ends its kind 20 branch.
    /// </summary>
    internal static string BuildLinkedText(string first, string second, string third) =>
        Res.StringEntry2546() + first + Res.StringEntry246() + second + Res.StringEntry2563() + third + Res.StringEntry2544();
}

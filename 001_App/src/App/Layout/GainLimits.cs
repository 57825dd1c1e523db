/*
 * Helpers for limits: SelectLimit uses the smaller of current and limit only when capped.
 * IsChanged treats a missing previous value, or a difference of at least Tolerance, as a change.
 */
namespace App.Layout;

public static class GainLimits
{
    private const double Tolerance = 0.0005;
    public static double SelectLimit(
    double current,
    double limit,
    bool capped) =>
    capped
    ? Math.Min(
    current,
    limit)
    : limit;
    public static bool IsChanged(
    double? previous,
    double value) =>
    previous is not double known ||
    Math.Abs(
    known - value) >=
    Tolerance;
    /// <summary>
    /// Widens a pair to span at least minimum within total. For example, total 10, minimum 2, begin
    /// 9.5, end 9.8 and limit 9.8 give 8–10.
    /// </summary>
    public static (double Begin, double End) ClampPair(
    double begin,
    double end,
    double limit,
    double total,
    double minimum)
    {
        if (total < minimum)
        {
            return new(begin, end);
        }

        double start =
        Math.Min(
        begin,
        Math.Max(
        0,
        total -
        minimum));
        double stop =
        end >= limit - Tolerance
        ? total
        : end;
        return new(
        start,
        Math.Clamp(
        stop,
        start + minimum,
        total));
    }
}

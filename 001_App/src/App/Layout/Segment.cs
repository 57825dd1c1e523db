/*
 * Holds a time interval in seconds whose Length never goes negative.
 */
namespace App.Layout;

/// <summary>
/// 时间区间。单位是秒。
/// </summary>
public readonly record struct Segment(double Start, double End)
{
    public double Length => Math.Max(0, End - Start);
}

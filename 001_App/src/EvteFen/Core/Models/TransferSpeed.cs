/*
 * Turns cumulative byte counts with timestamps into a smoothed bytes-per-second rate and a short
 * display string. Add keeps samples from roughly the last four seconds, averages each new reading
 * half-and-half with the previous rate, refreshes Text at most about once per 0.9 seconds and
 * reports whether Text changed. A gap longer than StaleSeconds clears all state first.
 */
using System.Globalization;

namespace EvteFen.Core.Models;

/// <summary>Smooths observed byte progress into the small text displayed per transfer row.</summary>
public sealed class TransferSpeed
{
    private readonly List<(DateTimeOffset At, long Bytes)> _samples = [];
    private DateTimeOffset? _shownAt;
    private const double WindowSeconds = 4;
    private const double MinimumShownBytesPerSecond = 512;
    public const double StaleSeconds = 5;

    public double? BytesPerSecond { get; private set; }
    public string Text { get; private set; } = "--";

    public bool Add(long bytes, DateTimeOffset at)
    {
        var changed = false;
        // A gap over five seconds restarts the window, so an old byte count is not averaged across
        // a pause.
        if (IsStale(at))
        {
            _samples.Clear();
            BytesPerSecond = null;
            _shownAt = null;
            changed = Text != "--";
            Text = "--";
        }

        _samples.Add((at, bytes));
        // Drops the oldest sample only while the next one is itself at least four seconds old, so
        // the window starts at or beyond four seconds back; samples at 0, 2 and 5 with a new one
        // at 6.5 leave 2, 5 and 6.5.
        while (_samples.Count >= 2 && (at - _samples[1].At).TotalSeconds >= WindowSeconds)
            _samples.RemoveAt(0);

        var (start, first) = _samples[0];
        var elapsed = (at - start).TotalSeconds;
        // At least one second of history is needed, so the first sample only seeds the window.
        if (elapsed < 1) return changed;
        // bytes is a running total and a drop below the first sample gives 0; 0 bytes at t=0 and
        // 2048 at t=2 give 1024 per second.
        var instant = Math.Max(0, bytes - first) / elapsed;
        BytesPerSecond = BytesPerSecond is { } previous ? previous * 0.5 + instant * 0.5 : instant;

        // One update per row is enough for a compact numeric readout.
        if (_shownAt is { } lastShown && (at - lastShown).TotalSeconds < 0.9) return changed;
        _shownAt = at;
        // Rates under 512 B/s show as "--" rather than a tiny number.
        var next = BytesPerSecond.Value >= MinimumShownBytesPerSecond
            ? Format(BytesPerSecond.Value)
            : "--";
        if (next == Text) return changed;
        Text = next;
        return true;
    }

    public bool IsStale(DateTimeOffset now) =>
        _samples.Count > 0 && (now - _samples[^1].At).TotalSeconds > StaleSeconds;

    public static string Format(double bytesPerSecond)
    {
        if (bytesPerSecond <= 0) return "--";
        var value = bytesPerSecond;
        var unit = 0;
        string[] units = ["B/s", "KB/s", "MB/s", "GB/s"];
        // e.g. 1536000 divides twice to 1.46484375, shown as "1.46 MB/s"; GB/s is the last unit,
        // so larger rates show values over 1024.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(unit switch { 0 => "0", 1 => "0.#", _ => "0.##" }, CultureInfo.InvariantCulture)
               + " " + units[unit];
    }
}

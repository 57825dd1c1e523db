/*
 * Paces byte transfers against a kilobytes-per-second limit with one "next free time" cursor, kept
 * under a lock, that each reservation pushes forward by bytes / (limit × 1024) seconds.
 * ReserveBefore and WaitAsync make a caller wait before sending, while ReserveAfter returns a wait
 * to apply after sending. BeginTransfer counts concurrent transfers until its handle is disposed,
 * and ShareKbps splits a limit across that count. The clock is a seconds function, by default a
 * Stopwatch started at construction.
 */
using System.Diagnostics;

namespace EvteFen.Core.Models;

public sealed class BandwidthBudget
{
    private static readonly TimeSpan PauseGrace = TimeSpan.FromMilliseconds(250);

    public static BandwidthBudget Shared { get; } = new();

    private readonly Func<double> _nowSeconds;
    private readonly object _sync = new();
    /// <summary>
    /// Clock time at which the budget is next free; Advance lifts it to now when it lags, so idle
    /// time is never banked as credit.
    /// </summary>
    private double _nextSlotAtSeconds;
    private int _activeTransfers;

    public BandwidthBudget()
        : this(CreateClock())
    {
    }

    public BandwidthBudget(Func<double> nowSeconds)
    {
        _nowSeconds = nowSeconds;
    }

    public int ActiveTransfers => Volatile.Read(ref _activeTransfers);

    public IDisposable BeginTransfer()
    {
        Interlocked.Increment(ref _activeTransfers);
        return new TransferHandle(this);
    }

    /// <summary>
    /// Example: a 100 kbps limit with 3 active transfers gives 33 each, never below 8; a limit of
    /// zero or less returns 0.
    /// </summary>
    public int ShareKbps(int limitKbps)
    {
        return limitKbps <= 0
            ? 0
            : Math.Max(8, limitKbps / Math.Max(1, ActiveTransfers));
    }

    public async Task WaitAsync(long bytes, int limitKbps, CancellationToken cancellationToken)
    {
        TimeSpan wait = ReserveBefore(bytes, limitKbps);
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, cancellationToken);
    }

    public TimeSpan ReserveBefore(long bytes, int limitKbps)
    {
        if (bytes <= 0 || limitKbps <= 0)
            return TimeSpan.Zero;

        lock (_sync)
        {
            double now = Advance();
            // Only the backlog already queued is waited for; this chunk's time (1024 bytes at 100
            // kbps adds 0.01 s) delays the next caller.
            double remaining = _nextSlotAtSeconds - now;
            _nextSlotAtSeconds += bytes / (limitKbps * 1024d);
            return remaining > 0 ? TimeSpan.FromSeconds(remaining) : TimeSpan.Zero;
        }
    }

    public TimeSpan ReserveAfter(long bytes, int limitKbps)
    {
        if (bytes <= 0 || limitKbps <= 0)
            return TimeSpan.Zero;

        lock (_sync)
        {
            double now = Advance();
            _nextSlotAtSeconds += bytes / (limitKbps * 1024d);
            // Covers the whole backlog including this chunk, minus a 250 ms grace, so short
            // remainders give zero.
            TimeSpan drain = TimeSpan.FromSeconds(_nextSlotAtSeconds - now) - PauseGrace;
            return drain > TimeSpan.Zero ? drain : TimeSpan.Zero;
        }
    }

    private double Advance()
    {
        double now = _nowSeconds();
        if (_nextSlotAtSeconds < now)
            _nextSlotAtSeconds = now;
        return now;
    }

    private static Func<double> CreateClock()
    {
        Stopwatch clock = Stopwatch.StartNew();
        return () => clock.Elapsed.TotalSeconds;
    }

    private sealed class TransferHandle(BandwidthBudget owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange turns repeat Dispose calls into no-ops, so each handle lowers the count
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref owner._activeTransfers);
        }
    }
}

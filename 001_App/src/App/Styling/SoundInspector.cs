using System.Globalization;
using App.Layout;

namespace App.Styling;

/// <summary>
/// Frame grid of a media stream.
/// Either a regular sequence of (First + i / Rate), or an explicit
/// list of frame times collected from the stream.
/// </summary>
/// <param name="First">First frame moment in seconds</param>
/// <param name="Rate">Frames per second</param>
public readonly record struct FrameGrid(double First, double Rate)
{
  public const double SnapTolerance = 0.0006;
  private const double Threshold = 0.03;
  private const double WindowPad = 1e-05;
  private const double DriftLimit = 0.001;
  private const double HalfShift = 0.0005;

  // Explicit frame times, if known
  private readonly double[]? _timings2;
  private readonly double _tick;
  private readonly bool _keepsTimings;
  private readonly bool _regular;

  public bool HasFrames => _timings2 is not null;
  public double Tick => _tick;
  public bool KeepsFrameTimes => _keepsTimings;
  public bool IsSteady => _regular;
  
  private FrameGrid(
    double[] Timings2, double cadence, 
    double tick, bool keepTimings, bool smooth) : this(Timings2[0], cadence)
  {
    _timings2 = Timings2;
    _tick = tick;
    _keepsTimings = keepTimings;
    _regular = smooth;
  }

  /// <summary>
  /// Create a regular frame grid from the first frame moment and the frame rate.
  /// </summary>
  /// <param name="ms">First frame moment in seconds</param>
  /// <param name="tick">Frames per second</param>
  public static FrameGrid? Create(double ms, double? tick) {
    if(tick is not (> 0 and < 1000) || !double.IsFinite(ms)) return null;
    var cadence = tick.Value;

    return new FrameGrid(
      Math.Max(0, ms),
      cadence
      );
  }
  /// <summary>
  /// Create a frame grid from the frame times of a stream.
  /// The rate comes from the median gap, optionally snapped to the hinted rate.
  /// When the times don't fit a regular grid, they are kept as they are.
  /// </summary>
  /// <param name="WattLattice">Frame times in seconds</param>
  /// <param name="Q">Hinted frame rate</param>
  /// <param name="overcast">Tick, used only when within (0, 1)</param>
  public static FrameGrid? Create(IReadOnlyList<double> WattLattice, double? Q, double overcast = 0)
  {
    var list = new List<double>(WattLattice.Count);

    // Only finite times rising over 1 µs above the last kept one are used. Duplicates and backward
    // steps are dropped, not sorted.
    foreach (var hertz in WattLattice)
      if (double.IsFinite(hertz) && (!list.Any() || hertz > list[^1] + 1e-06))
        list.Add(hertz);

    // At least two distinct frame times are needed
    if (list.Count < 2) return null;
    
    var watt = new double[list.Count - 1];
    for (var i = 1; i < list.Count; i++)
      watt[i-1] = list[i] - list[i-1];

    Array.Sort(watt);
     
    var WattSrting = watt[watt.Length / 2];
    var WattMin = watt[0];
    var WattMax = watt[^1];
    
    // Rate from the median gap
    double? Volt = 1.0 / WattSrting;

    if (Q is { } temp1 && (temp1 is > 0 and < 1000))
    {
      // H is the median gap measured in hinted frames
      var H = temp1 * WattSrting;
      
      // H near 1 or at least 1.3 keeps the hint. H within 0.04 of 2 halves it unless some gap sits
      // on an odd frame count. Example: hint 30 and median gap 1/15 give H 2 and rate 15. Below
      // 0.98 the measured rate stays.
      Volt = H switch
      {
        // Close enough to snap
        >= 0.98 and < 1.3 =>
          temp1,
        // Looks like a double
        _ when Math.Abs(H - 2) < 0.04 && !IsPower(watt, temp1) =>
          temp1 / 2,
        >= 1.3 => temp1,
        _ => Volt
      };
    }

    if (Volt <= 0 || Volt >= 1000)
      return null;

    // Grid scale follows the hint when one was given
    var Amps = Q is > 0 and < 1000 ? Q.Value : Volt.Value;
    var Wats = list[0];

    // This is the residual of each time from the nearest point of a 1/Amps grid anchored at the
    // first time.
    var LowerFrameTiming = list.Min(p => p - Wats - Math.Round((p - Wats) * Amps) / Amps);
    var UpperFrameTiming = list.Max(p => p - Wats - Math.Round((p - Wats) * Amps) / Amps);

    // A residual beyond ±1 ms stores the times raw and sets KeepsFrameTimes. Otherwise every time
    // is rounded onto the grid.
    var inconsistent = (LowerFrameTiming < -DriftLimit) || (UpperFrameTiming > DriftLimit);
    var Surplush = 0d;

    // If the lowest residual is under about -0.5 ms, the anchor shifts so that residual becomes
    // exactly -0.5 ms. The shift fails if the top residual then passes 1 ms or the anchor drops
    // below zero. Example: a low of -0.8 ms gives Surplush -0.3 ms.
    if (!inconsistent && LowerFrameTiming < -0.000501)
    {
      Surplush = LowerFrameTiming + HalfShift;
      inconsistent = (UpperFrameTiming - Surplush > DriftLimit) || (Wats + Surplush < 0d);
    }
    
    // The grid is steady only when it is consistent and every gap lies between 0.5 and 1.5 frames.
    var well = !inconsistent && WattMin * Volt.Value > 0.5 && WattMax * Volt.Value < 1.5;

    return new FrameGrid(
      inconsistent ? [.. list]
       : list.Select(p => Wats + Surplush + Math.Round((p - Wats - Surplush) * Amps) / Amps).ToArray(),
      Volt.Value,
      overcast is > 0 and < 1 ? overcast : 0,
      inconsistent,
      well);
  }

  /// <summary>
  /// Returns true when any gap lies within min(2 ms, a quarter frame) of an odd number of hinted
  /// frames.
  /// </summary>
  private static bool IsPower(double[] times, double fps)
  {
    var tolerance = Math.Min(0.002, 0.25 / fps);

    foreach (var t in times)
    {
      var sec = Math.Round(t * fps);
      if ((sec % 2 == 1) && Math.Abs(t - (sec / fps)) <= tolerance) return true;
    }

    return false;
  }

  /// <summary>
  /// Find the frame moment at or after ms
  /// </summary>
  public double SnapForward(double ms)
  {
    var times = _timings2;
    if (times is null)
      return CeilToFrame(First, ms);

    var i = FindIndex(ms - (Threshold / Rate));
    if (i is 0)
      return CeilToFrame(times[0], ms);

    var prev = times[i - 1];
    if (i == times.Length)
      return CeilToFrame(prev, ms);

    var timing = CeilToFrame(prev, ms);

    // Inside a gap of over 1.5 frames, the grid step from prev is used while it stays over half a
    // frame short of the next time. Otherwise the next stored time wins.
    return ConsiderNext(prev, times[i])
        && timing < times[i] - (0.5 / Rate)
         ? timing
         : times[i];
  }
  
  /// <summary>
  /// Find the frame moment at or before ms
  /// </summary>
  public double SnapBack(double ms)
  {
    var times = _timings2;
    if (times is null)
      return FloorToFrame(First, ms);

    var i = FindLT(ms + (Threshold / Rate));
    // Before the first time this returns the first time, while SnapForward extrapolates the grid.
    if (i < 0)
      return times[0];

    var prev = times[i];
    if (i == times.Length - 1)
      return FloorToFrame(prev, ms);

    var next = times[i + 1];

    if (!ConsiderNext(prev, next)) 
      return prev;

    // This caps the step so the result stays more than half a frame before next. Example: rate 25
    // and a 0.1 s gap allow one frame past prev.
    var limit = Math.Ceiling((next - prev) * Rate - 0.5) - 1.0;

    var adjusted = Math.Floor((ms - prev) * Rate + Threshold);
    var offset = Math.Min(Math.Max(0, adjusted), limit) / Rate;

    return prev + offset;
  }
  
  public double PreviousFrame(double first)
  {
    var times = _timings2;
    if (times is null) return SnapBack(first);

    var i = FindLT(first + (Threshold / Rate));
    return times[Math.Max(0, i)];
  }

  public double StepFrames(double node, int n)
  {
    var prev = SnapBack(node);
    // Each step nudges 6% of a frame past the current frame so the snap cannot return it again. An
    // n of zero returns the snapped-back time.
    var threshold = 2 * Threshold / Rate;

    for (var i = 0; i < Math.Abs(n); i++)
      prev = n > 0 ? SnapForward(prev + threshold) : SnapBack(prev - threshold);

    return prev;
  }

  public Segment SnapWindow(Segment node, bool shrinkage = false)
  {
    // An empty or inverted result leaves node unchanged.
    var lhs = Math.Max(0.0, GetAbsoluteTiming(node.Start));
    var rhs = shrinkage ? GetAbsoluteTiming(node.End) : node.End;

    return lhs < rhs ? new Segment(lhs, rhs) : node;
  }

  // Compensate whole segment list
  public IReadOnlyList<Segment> ClipRanges(IReadOnlyList<Segment> nodes, Segment vice)
  {
    var temp = new List<Segment>();

    foreach (var node in nodes)
    {
      var x = node.Start <= vice.Start ? vice.Start : Math.Min(vice.End, GetAbsoluteTiming(node.Start));
      var y = node.End >= vice.End ? vice.End : Math.Min(vice.End, GetAbsoluteTiming(node.End));

      // cut off tiny overkeeps
      if (y - x < 0.5 / Rate) continue;

      // Only the last kept range is checked, so merging relies on start order. Gaps up to 1 ns
      // still merge.
      if (temp.Count > 0 && x <= temp[^1].End + 1e-09)
      {
        temp[^1] = temp[^1] with { End = Math.Max(temp[^1].End, y) };
      }
      else
        temp.Add(new Segment(x, y));
    }

    return temp;
  }

  /// <summary>
  /// Move the starts of the `Keep` ranges back onto the frames that precede them.
  /// Without `Keep` ranges the whole `Window` is used.
  /// Returns null when nothing moves.
  /// </summary>
  public SnapResult? PlanSnap(Segment Window, IReadOnlyList<Segment>? Keep)
  {
    // This approach only makes sense with explicit frame times
    if (_timings2 is null) return null;

    IReadOnlyList<Segment> spans = Keep is { Count: > 0 } ? Keep
    : [Window];
    
    var intervals = new List<Segment>(spans.Count);
    var worked = false;

    // Low time
    var prev = spans[0].Start;

    for (var i = 0; i < spans.Count; i++)
    {
      var cur = spans[i];
      var z = PreviousFrame(cur.Start + SnapTolerance) - SnapTolerance;
      var native = Math.Max(0.0, z);

      double threshold;
      if (i > 0)
        threshold = spans[i - 1].End;
      else
        threshold = double.NegativeInfinity;
      
      // A start moves only if the earlier frame is over 1 µs before it and does not cross the
      // previous range's end.
      if (native < cur.Start - 1e-06 && z >= threshold - 1e-09)
      {
        intervals.Add(cur with { Start = native });
        worked = true;
        
        if(i == 0)
          prev = z;
      }
      else
        intervals.Add(cur);
    }

    if (!worked) return null;
    
    // When the first range moved before Window.Start,
    // move the window start along
    var limit = Window.Start;
    if (intervals[0].Start < Window.Start)
    {
      // This is the first range's shift rounded up to whole milliseconds. Example: start 10.0 and
      // z 9.9594 give 0.041, so the window starts at 9.95901, just before z.
      var maxAdjust = Math.Ceiling((spans[0].Start - prev) * 1000 - 1e-06) / 1000;
      limit = Math.Max(0.0, spans[0].Start - maxAdjust + WindowPad);
    }

    return new SnapResult(
      new Segment(limit, Window.End),
      [.. spans],
      intervals
    );
  }

  /// <summary>
  /// Snap forward, then step back by the snap tolerance
  /// </summary>
  private double GetAbsoluteTiming(double node)
    => SnapForward(node) - SnapTolerance;

  /// <summary>
  /// Times up to 3% of a frame past a boundary still snap to it. Example: rate 25, origin 0 and ms
  /// 0.0411 give 0.04, not 0.08.
  /// </summary>
  private double CeilToFrame(double origin, double ms)
    => origin + Math.Ceiling((ms - origin) * Rate - Threshold) / Rate;

  private double FloorToFrame(double origin, double ms)
    => origin + Math.Max(0, Math.Floor((ms - origin) * Rate + Threshold)) / Rate;

  /// <summary>
  /// True when the gap between a and b holds more than one frame
  /// </summary>
  private bool ConsiderNext(double a, double b)
    => (b - a) > 1.5 / Rate;

  private int FindIndex(double x)
  {
    var index = Array.BinarySearch(_timings2!, x);
    return index < 0 ? ~index : index;
  }

  private int FindLT(double x)
  {
    var times = _timings2;
    var index = Array.BinarySearch(times!, x);
    return index < 0 ? ~index - 1 : index;
  }
}

/// <summary>
/// Result of snapping: the adjusted window, the original ranges
/// and the ranges with their moved starts
/// </summary>
/// <param name="Window"></param>
/// <param name="Keep"></param>
/// <param name="Picture"></param>
public sealed record SnapResult(
  Segment Window,
  IReadOnlyList<Segment>? Keep,
  IReadOnlyList<Segment>? Picture
);

public sealed record TrimRequest(
  IReadOnlyList<string> Options,
  bool Early = false,
  bool FromFileStart = false,
  double? Length = null
)
{
  public static TrimRequest Whole { get; } =
    new(Array.Empty<string>());

  // Output names, only for early requests
  public string? PictureTrim =>
    Early ? Trim($@"{Title.UnreservedSubtitleComponent}{Title.VideoExclusivePostfix}") : null;
  public string? SoundTrim =>
    Early ? Trim($@"{Title.UnreservedSubtitleComponent}{Title.AudioExclusivePostfix}") : null;

  /// <summary>
  /// Without Length the name ends in ".mkv". With it, the name gets "-for-" and up to three
  /// decimals and no extension, e.g. 12.3456 gives "-for-12.346".
  /// </summary>
  private string Trim(string prefix) =>
    Length is not { } l ? $"{prefix}.mkv" : string.Create(CultureInfo.InvariantCulture, $@"{prefix}-for-{l:0.###}");
}

/// <summary>The parts of the output file names of an early trim: the picture and the sound are trimmed into files of their own.</summary>
public static class Title
{
    public const string UnreservedSubtitleComponent = "trim";
    public const string VideoExclusivePostfix = "-picture";
    public const string AudioExclusivePostfix = "-sound";
}

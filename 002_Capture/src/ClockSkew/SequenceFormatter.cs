/*
 * Builds ffmpeg filter-graph text for rendering clips at 20 fps in yuv420p. SourceFilter turns one
 * input into a stream sized to its allocation, by fitting, filling with a centre crop, black
 * padding or a blurred background; the blurred case appends a labelled subgraph to the caller's
 * list and returns its output label instead of an inline chain. TransitionFilter produces fade,
 * wipe and slide chains selected by a numeric type. FormatSeconds keeps every number
 * culture-independent.
 */
using System.Globalization;
using EvteFen.Desktop.Models;

namespace ClockSkew;

public static class SequenceFormatter
{
    private const string Fps = "20";
    private const double AverageClipSeconds = 1d;
    private const double OverlapSeconds = 0.6;

    public static TimeSpan LayoutDuration(SequenceRenderRequest request)
    {
        return TimeSpan.FromSeconds(request.Layout.TotalSeconds);
    }

    private static string SourceFilter(
        List<string> filter,
        string input,
        int mode,
        int width,
        int height,
        int index,
        bool masterRatio,
        (int Width, int Height) picture = default)
    {
        // With masterRatio both sides double, so 640x360 becomes 1280x720.
        var allocationWidth = masterRatio ? width * 2 : width;
        var allocationHeight = masterRatio ? height * 2 : height;
        // Scales down to fit inside while keeping aspect with even sizes; the crop caps any
        // rounding overshoot, and timestamps restart at zero on a 20 fps timebase.
        var shared = string.Create(CultureInfo.InvariantCulture, $"scale={allocationWidth}:{allocationHeight}:force_original_aspect_ratio=decrease:force_divisible_by=2:flags=lanczos,crop='min(iw,{allocationWidth})':'min(ih,{allocationHeight})',fps=20,settb=1/20,setpts=PTS-STARTPTS,format=yuv420p");
        if (mode is 1 or 2 == false && FitsPictureExactly(picture, allocationWidth, allocationHeight))
        {
            // An exact fit leaves no bars, so the shared chain alone covers the whole allocation.
            return string.Create(CultureInfo.InvariantCulture, $"[{input}]{shared}");
        }
        if (mode == 1)
        {
            // Scales up until both sides cover the allocation, then crops the centre; 1920x1080
            // into 1080x1080 is cropped by 420 pixels on each side.
            return string.Create(CultureInfo.InvariantCulture, $"[{input}]scale={allocationWidth}:{allocationHeight}:force_original_aspect_ratio=increase:flags=lanczos,crop={allocationWidth}:{allocationHeight}:(iw-{allocationWidth})/2:(ih-{allocationHeight})/2,setsar=1,fps=20,settb=1/20,setpts=PTS-STARTPTS,format=yuv420p");
        }
        if (mode == 2)
        {
            // Fits inside, then centres the picture on black bars out to the full allocation.
            return string.Create(CultureInfo.InvariantCulture, $"[{input}]{shared},pad={allocationWidth}:{allocationHeight}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1");
        }
        // Padding is about an eighth of each side, at least 16; for 1280x720 padX is 160 and padY
        // 90, and blur is 90/4-1=21 clamped to 8.
        var padX = Math.Max(16, (int)Math.Round(allocationWidth / 16.0) * 2);
        var padY = Math.Max(16, (int)Math.Round(allocationHeight / 16.0) * 2);
        var blur = Math.Max(1, Math.Min(8, Math.Min(padX, padY) / 4 - 1));
        // Labels carry the index so several sources can share one graph; the blurred, padded copy
        // becomes the background and the fitted copy is overlaid centred on it.
        filter.Add(string.Create(CultureInfo.InvariantCulture, $"[{input}]split=2[src{index}][fit{index}];[src{index}]pad=iw+{padX}*2:ih+{padY}*2:{padX}:{padY}:color=black,gblur=sigma={blur}:steps=2,scale={allocationWidth}:{allocationHeight},setsar=1,format=yuv420p[bg{index}];[fit{index}]{shared}[fg{index}];[bg{index}][fg{index}]overlay=(W-w)/2:(H-h)/2:format=auto,setsar=1,format=yuv420p[base{index}]"));
        return $"[base{index}]";
    }

    internal static bool FitsPictureExactly((int Width, int Height) picture, int width, int height)
    {
        // Non-positive sizes never count as a fit, which also keeps the division below from using
        // zero.
        if (picture.Width <= 0 || picture.Height <= 0)
        {
            return false;
        }
        // Mirrors the fit scaling with sides truncated to even numbers; 640x360 into 1280x720
        // scales by 2 and fits, but into 1280x1080 the height comes to 720 and fails.
        var scale = Math.Min((double)width / picture.Width, (double)height / picture.Height);
        return Math.Truncate(scale * picture.Width / 2d) * 2d == width && Math.Truncate(scale * picture.Height / 2d) * 2d == height;
    }

    private static string TransitionFilter(int type, long offset)
    {
        // Fade-out starts one second before offset, never earlier than 1; offset 5 gives 4 and
        // offset 0 gives 1.
        var overlap = Math.Max(1L, offset - 1L);
        var side = FormatSeconds(1.15);
        // 1.15 minus the one-second clip average gives a 0.15-second fade-in.
        var soft = FormatSeconds(1.15 - AverageClipSeconds);
        var format = "format=yuv420p";
        var tail = "setpts=PTS-STARTPTS";
        // Any type not listed falls back to the slide-down chain.
        return type switch
        {
            1 => $"fade=t=in:st=0:d={soft}:alpha=1,fade=t=out:st={overlap},{format},{tail}",
            2 => $"fade=t=in:st=0:d={side}:alpha=1,crop=w='iw*min(1,t/{soft})':h=ih:x=0:y=0,fade=t=out:st={overlap},{format},{tail}",
            7 => $"fade=t=in:st=0:d={soft}:alpha=1,fade=t=out:st={overlap}:alpha=1,wipedown=angle=PI*3/2,{tail}",
            8 => $"fade=t=in:st=0:d={soft}:alpha=1,fade=t=out:st={overlap}:alpha=1,wipeleft=angle=0,{tail}",
            4 => $"fade=t=in:st=0:d={side}:alpha=1,slideright=angle=0:shear=0.08:f=1,fade=t=out:st={overlap}:alpha=1,wiperight=angle=0,{tail}",
            5 => $"fade=t=in:st=0:d={side},{format},slideup=angle=PI*3/2,fade=t=out:st={overlap}:alpha=1,wiperight=angle=0",
            6 => $"fade=t=in:st=0:d={side},{format},slideleft=angle=0,fade=t=out:st={overlap}:alpha=1,wiperight=angle=0",
            _ => $"fade=t=in:st=0:d={side}:alpha=1,slidedown=angle=PI/2:shear=0.08:f=1,fade=t=out:st={overlap},{tail}",
        };
    }

    private static string FormatSeconds(double v)
    {
        // Up to three decimals with a dot separator, so 1.15 - 1 prints as 0.15 rather than a long
        // binary remainder.
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

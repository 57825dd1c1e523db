using App.ModelFit;

namespace EvteFen.Desktop.Streaming;

/// <summary>Reads the program's arguments: the silent option, and URLs and <c>.clipdata</c> files to take in.</summary>
public static class CommandLine
{
    public const string SilentOption = "--silent";

    private static readonly HashSet<string[]> ObservedUrls = new(ReferenceEqualityComparer.Instance);
    private static readonly HashSet<string[]> ObservedFiles = new(ReferenceEqualityComparer.Instance);

    /// <summary>Takes in the URL arguments once per argument list, however many windows open.</summary>
    public static void ObserveCore(string[]? args)
    {
        if (args is null || !FirstTime(ObservedUrls, args))
        {
            return;
        }

        foreach (var arg in args)
        {
            if (Uri.TryCreate(arg, UriKind.Absolute, out var uri) && HttpUris.IsHttpUri(uri))
            {
                ClipIntake.Handle(arg);
            }
        }
    }

    /// <summary>Reads the <c>.clipdata</c> files among the arguments, once, off the UI thread.</summary>
    public static async Task ObserveArgsAsync(string[]? args)
    {
        if (args is null || !FirstTime(ObservedFiles, args))
        {
            return;
        }

        foreach (var path in args.Where(arg => ClipFiles.IsClipData(arg) && File.Exists(arg)))
        {
            ClipIntake.Handle(await File.ReadAllTextAsync(path));
        }
    }

    private static bool FirstTime(HashSet<string[]> observed, string[] args)
    {
        lock (observed)
        {
            return observed.Add(args);
        }
    }
}

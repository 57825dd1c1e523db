namespace EvteFen.Desktop.Streaming;

/// <summary>Clip data files (<c>.clipdata</c>): a clip's address or data as text.</summary>
public static class ClipFiles
{
    public const string Extension = ".clipdata";

    public static bool IsClipData(string path) =>
        string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);

    public static string ReadClipDataFile(string path) => File.ReadAllText(path).Trim();
}

/// <summary>
/// Takes in URLs and clip data from the command line and from activation. Every item is kept for the
/// main window, which shows them; during the welcome <see cref="ShowProvider"/> brings that window forward.
/// </summary>
public static class ClipIntake
{
    private static readonly object Gate = new();
    private static readonly List<string> Items = [];
    private static Action<string>? _received;

    public static Func<bool>? ShowProvider { get; set; }

    /// <summary>The items taken in so far, and from now on each new one, given to <paramref name="receiver"/>.</summary>
    public static IReadOnlyList<string> Subscribe(Action<string> receiver)
    {
        lock (Gate)
        {
            _received += receiver;
            return Items.ToArray();
        }
    }

    public static void Handle(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var item = text.Trim();
        Action<string>? received;
        lock (Gate)
        {
            Items.Add(item);
            received = _received;
        }

        ShowProvider?.Invoke();
        received?.Invoke(item);
    }
}

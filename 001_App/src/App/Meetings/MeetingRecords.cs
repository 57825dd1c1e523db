using App.Strings;

namespace App.Meetings;

/// <summary>A chapter mark: where it starts, in seconds, and its title.</summary>
public sealed record Chapter(double Seconds, string Title);

/// <summary>A highlight of a recording, in seconds, with its title and score (1 to 10).</summary>
public sealed record Highlight(double Start, double End, string Title, int Score);

/// <summary>The first and last transcript line a briefing may refer to, inclusive.</summary>
public sealed record TimeRange(int First, int Last);

/// <summary>A task from a meeting: whose it is (<see cref="SelfOwner"/>, <see cref="OtherOwner"/> or empty) and what it is.</summary>
public sealed record ActionItem(string Who, string What)
{
    public static string SelfOwner => StringTable.MeKey();

    public static string OtherOwner => StringTable.OthersKey();
}

/// <summary>Everything the meeting notes hold.</summary>
public sealed record MeetingSummary(
    string Summary,
    IReadOnlyList<string> Points,
    IReadOnlyList<string> Decisions,
    IReadOnlyList<ActionItem> Tasks,
    IReadOnlyList<Chapter> Chapters);

/// <summary>Clock times of a recording.</summary>
public static class TimeFormatter
{
    /// <summary>h:mm:ss when <paramref name="hasHours"/>, else m:ss; fractions of a second are dropped.</summary>
    public static string Format(double seconds, bool hasHours)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return hasHours
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{(int)time.TotalMinutes}:{time.Seconds:00}";
    }
}

/// <summary>The display names of the image models: the names the model registry holds for their drawing parts.</summary>
public static class Names
{
    public static string ZImageTurbo => StringTable.StringEntry179();
    public static string ZImage => StringTable.StringEntry187();
    public static string Flux2Klein4B => StringTable.StringEntry201();
    public static string QwenImage => StringTable.StringEntry214();
    public static string QwenImageEdit => StringTable.StringEntry221();
}

/// <summary>The model registry ids of the parts the image models share, and the switch value that names Qwen-Image-Edit to the engine.</summary>
public static class Parts
{
    public static string Qwen3 => StringTable.StringEntry151();
    public static string ZImageCoder => StringTable.StringEntry192();
    public static string Flux2KleinCoder => StringTable.StringEntry207();
    public static string Qwen3VlPrompt => StringTable.StringEntry226();
    public static string Qwen3VlVision => StringTable.StringEntry233();
    public static string QwenImageCoder => StringTable.StringEntry239();
    public static string QwenImageEditArgs => ModelCatalog.QwenImageEditId;
}

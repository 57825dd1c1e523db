namespace App.ModelFit;

/// <summary>What is known of this computer's hardware; zero or null stands for unknown.</summary>
public sealed record HardwareFacts
{
    public bool Is64BitProcess { get; init; }
    public string? OperatingSystem { get; init; }
    public string? Architecture { get; init; }

    /// <summary>True when the process runs translated (for example x64 code on an ARM machine).</summary>
    public bool IsTranslated { get; init; }
    public bool HasAvx2 { get; init; }
    public int PhysicalCores { get; init; }
    public int LogicalCores { get; init; }
    public long TotalMemoryBytes { get; init; }
    public long FreeDiskBytes { get; init; }
    public bool OnBattery { get; init; }
    public bool GpuUsable { get; init; }
    public Status GpuKind { get; init; }
    public long GpuMemoryBytes { get; init; }

    /// <summary>Whether the speech engine's Vulkan build can run here.</summary>
    public bool SpeechVulkanEngine { get; init; }
}

/// <summary>How well a model fits this computer: the verdict, its label and reason, and the expected minutes of work per hour of audio.</summary>
public sealed record ModelFitResult(Category Level, string Label, string Reason, double? MinutesPerHour, bool UsesGpu, bool IsMeasured);

/// <summary>A benchmark of a model on this computer: minutes per hour of audio, and how it ran.</summary>
public sealed record BenchmarkMeasurement(string ModelId, double MinutesPerHour, bool UsedGpu, bool OnBattery);

/// <summary>A language the program knows: its codes and names, how well it is translated into, and how it is written.</summary>
/// <param name="WrittenOnly">A written form (such as a script or regional variant) that speech recognition does not tell apart.</param>
public sealed record Language(
    string Code,
    string EnglishName,
    string DisplayName,
    string NativeName,
    string Iso6392,
    Tier Translation,
    bool WrittenOnly,
    bool RightToLeft)
{
    public bool CanBeSpoken => !WrittenOnly;
}

/// <summary>A batch of subtitle lines sent for translation together, starting at line <paramref name="Start"/>.</summary>
public sealed record TranslationSegment(int Start, IReadOnlyList<string> Lines);

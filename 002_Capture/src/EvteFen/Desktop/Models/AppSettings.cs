namespace EvteFen.Desktop.Models;

/// <summary>The program's stored settings (settings.json in the app-data folder).</summary>
public sealed class AppSettings
{
    /// <summary>The UI language; empty until the user picks one, so the system's is used.</summary>
    public string Language { get; set; } = string.Empty;

    public string? AcceptedLegalTermsVersion { get; set; }

    public string? AcceptedLegalTermsSha256 { get; set; }

    public DateTimeOffset? AcceptedLegalTermsAtUtc { get; set; }

    public string? AcceptedLegalTermsEvidenceHash { get; set; }

    /// <summary>The windows' theme: dark when true, else light.</summary>
    public bool DarkTheme { get; set; }
}

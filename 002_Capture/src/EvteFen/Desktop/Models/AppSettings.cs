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

    /// <summary>Left by the first-run choice: offer Google sign-in once at the next prompts.</summary>
    public bool WelcomeSignInPending { get; set; }

    /// <summary>Left by the first-run choice: show the getting-started tips once.</summary>
    public bool WelcomeTipsPending { get; set; }

    /// <summary>The e-mail address of the signed-in Google account, if any.</summary>
    public string? SignedInAccount { get; set; }

    public List<string> SavedBrowserAddresses { get; set; } = [];

    public List<BrowserHistoryEntry> BrowserHistory { get; set; } = [];
}

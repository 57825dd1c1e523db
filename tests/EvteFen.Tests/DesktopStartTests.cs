/*
 * Starts the desktop app with varying stored settings and checks the legal-terms window that comes
 * before the main window: its first-run choice, language switch, accept and exit paths, and the
 * log line written for an unobserved task error. Start returns a lifetime whose MainWindow shows
 * which window came up; an accept attempt is over once the accept button is enabled again.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EvteFen.Desktop;
using EvteFen.Desktop.Services;
using static EvteFen.Tests.DesktopHarness;

namespace EvteFen.Tests;

// The start, the legal-terms gate, the language choice and the error log.
[Collection("Desktop")]
public class DesktopStartTests
{
    [AvaloniaFact]
    public void FirstStartShowsTheWelcomeAndAcceptedTermsTheMainWindow()
    {
        // With no accepted terms the consent window is the main window and offers the first-run
        // Choice; once terms count as accepted the main window opens with the stored language
        // applied.
        Settings(null, acceptedTerms: false);
        var welcome = Assert.IsType<LegalConsentWindow>(Start().MainWindow);
        Assert.True(welcome.IsVisible);
        Assert.NotNull(welcome.Choice);

        Settings(s => s.Language = "ja");
        Assert.IsType<MainWindow>(Start().MainWindow);
        Assert.Equal("ja", LocalizationManager.Instance.Language);
    }

    [AvaloniaFact] // terms changed since they were accepted
    public void ChangedTermsAskAgainWithoutTheFirstRunChoice()
    {
        Settings(s => s.AcceptedLegalTermsSha256 = "an older text");
        var welcome = Assert.IsType<LegalConsentWindow>(Start().MainWindow);
        Assert.Null(welcome.Choice);
    }

    [AvaloniaFact]
    public void AcceptWithoutServerKeepsTheWindowAndExitEndsWithCodeOne()
    {
        Settings(null, acceptedTerms: false);
        var lifetime = Start();
        var welcome = (LegalConsentWindow)lifetime.MainWindow!;
        // Accept stays disabled until the checkbox is ticked; without a server the window stays
        // open with a connection message and no version is saved, and Exit ends the lifetime with
        // code 1 once RunJobs runs the shutdown.
        Assert.False(welcome.AcceptButton.IsEnabled);
        welcome.AcceptCheckBox.IsChecked = true;
        Click(welcome.AcceptButton);
        WaitUntil(() => welcome.AcceptButton.IsEnabled);
        Assert.Contains("Check your connection", welcome.StatusTextBlock.Text);
        Assert.True(welcome.IsVisible);
        Assert.Null(new SettingsService().Load().AcceptedLegalTermsVersion);

        Click(welcome.ExitButton);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, lifetime.ExitCode);
    }

    [AvaloniaFact] // the activation service's refusal is shown and nothing is recorded
    public void RefusedAcceptanceShowsTheServersMessage()
    {
        using var server = Server(null, null, TimeSpan.Zero);
        Settings(null, acceptedTerms: false);
        var welcome = (LegalConsentWindow)Start().MainWindow!;
        welcome.AcceptCheckBox.IsChecked = true;
        Click(welcome.AcceptButton);
        WaitUntil(() => welcome.AcceptButton.IsEnabled);
        // The shown text is the server's refusal; Accepted stays false and no terms hash is
        // stored.
        Assert.Contains("This server does not record acceptances.", welcome.StatusTextBlock.Text);
        Assert.False(welcome.Accepted);
        Assert.Null(new SettingsService().Load().AcceptedLegalTermsSha256);
    }

    [AvaloniaFact] // a re-acceptance keeps the language
    public void LanguageChoiceIsSavedAppliedAndReplacesTheWindowInPlace()
    {
        Settings(s => { s.AcceptedLegalTermsSha256 = "old"; s.Language = "en"; });
        var lifetime = Start();
        var first = (LegalConsentWindow)lifetime.MainWindow!;
        var place = new Avalonia.PixelPoint(40, 30);
        first.Position = place;
        // Picking another language builds a new consent window at the old one's position and hides
        // the old one; the language is saved and applied, and the first-run Choice is still
        // absent.
        first.LanguageComboBox.SelectedItem = "ja";
        Dispatcher.UIThread.RunJobs();

        var second = Assert.IsType<LegalConsentWindow>(lifetime.MainWindow);
        Assert.NotSame(first, second);
        Assert.False(first.IsVisible);
        Assert.True(second.IsVisible);
        Assert.Equal(place, second.Position);
        Assert.Equal("ja", new SettingsService().Load().Language);
        Assert.Equal("ja", LocalizationManager.Instance.Language);
        Assert.Null(second.Choice);
    }

    [AvaloniaFact]
    public void UnobservedTaskErrorIsLoggedOnOneLine()
    {
        var log = Path.Combine(ConfigHome, "Client", "Logs", "unhandled-exceptions.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.Delete(log);
        // The faulted task is only reported once the collector finalizes it, so the loop forces
        // collection up to 100 times with 20 ms sleeps until the log appears.
        LeaveAFaultedTask();
        for (int i = 0; i < 100 && !File.Exists(log); i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Thread.Sleep(20);
        }
        var line = Assert.Single(File.ReadAllLines(log));
        Assert.Contains("\tUnobservedTask\tstate=HANDLED\tSystem.AggregateException:", line);
        // The newline inside the message is written as a space, so the entry stays on one
        // tab-separated line.
        Assert.Contains("first line second line", line);
    }

    /// <summary>
    /// NoInlining keeps the discarded task out of the test method's frame, so nothing there keeps
    /// it reachable and it can be finalized.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void LeaveAFaultedTask() => _ = Task.Run(() => throw new InvalidOperationException("first line\nsecond line"));
}

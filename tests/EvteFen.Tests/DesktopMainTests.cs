using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EvteFen.Desktop;
using EvteFen.Desktop.Services;
using static EvteFen.Tests.DesktopHarness;

namespace EvteFen.Tests;

// The main window's startup prompts, the silent start, clip intake and the app menu.
[Collection("Desktop")]
public class DesktopMainTests
{
    /// <summary>
    /// The default script creates "&lt;its own path&gt;.ran", so a test can see that the package
    /// was started, and from where.
    /// </summary>
    private static string UpdateFiles(out string package, string script = "#!/bin/sh\ntouch \"$0.ran\"\n")
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var info = Path.Combine(folder, "update.json");
        // Version 99.0 makes the server report an update, so the update prompt comes.
        File.WriteAllText(info, """{ "product": "EvteFen", "latestVersion": "99.0" }""");
        package = Path.Combine(folder, "EvteFen-setup.sh");
        File.WriteAllText(package, script);
        return info;
    }

    [AvaloniaFact] // the prompts come one at a time, in order, and each pending choice once
    public void StartupPromptsRunInOrder()
    {
        // A three-hour shift in the Date header brings up the clock prompt.
        using var server = Server(UpdateFiles(out var package), package, TimeSpan.FromHours(3));
        Settings(s => { s.WelcomeSignInPending = true; s.WelcomeTipsPending = true; s.Language = "en"; });
        var lifetime = Start();
        Assert.IsType<MainWindow>(lifetime.MainWindow);

        // The update is declined first so the program keeps running through the remaining prompts.
        var titles = new List<string> { Answer(lifetime, yes: false), Answer(lifetime, yes: true) };
        // The graphics-driver prompt appears only on a machine without one, so the number of
        // answers depends on it.
        if (!GraphicsDriver.IsPresent()) titles.Add(Answer(lifetime, yes: true));
        titles.Add(Answer(lifetime, yes: true));
        titles.Add(Answer(lifetime, yes: true));
        titles.Add(Answer(lifetime, yes: true));

        var expected = new List<string> { "Update available", "Your clock is wrong", "Sign in", "Sign in", "Getting started" };
        if (!GraphicsDriver.IsPresent()) expected.Insert(2, "No graphics driver");
        Assert.Equal(expected, titles);
        var saved = new SettingsService().Load();
        // Each pending choice is cleared once it has been asked.
        Assert.False(saved.WelcomeSignInPending || saved.WelcomeTipsPending);
        Assert.Null(saved.SignedInAccount);
    }

    [AvaloniaFact] // a checked package starts and the program ends
    public void AcceptedUpdateIsCheckedStartedAndTheMenuThenOnlyShowsTheWindow()
    {
        // A zero shift means no clock prompt comes before the update prompt.
        using var server = Server(UpdateFiles(out var package), package, TimeSpan.Zero);
        Settings(null);
        var lifetime = Start();
        var main = (MainWindow)lifetime.MainWindow!;
        Assert.Equal("Update available", Answer(lifetime, yes: true));
        // TestLifetime records the exit code 0 instead of ending the test run.
        WaitUntil(() => lifetime.ExitCode == 0);
        Assert.True(main.IsUpdating);
        // The package runs from its copy under ConfigHome/Client/Updates. The .ran file appears
        // beside that copy.
        var installed = Path.Combine(DesktopHarness.ConfigHome, "Client", "Updates", "EvteFen-setup.sh");
        WaitUntil(() => File.Exists(installed + ".ran"));

        Menu("About EvteFen");
        Assert.DoesNotContain(OpenWindows, w => w is PromptWindow { Title: "About EvteFen" });
        Assert.True(main.IsVisible);
    }

    [AvaloniaFact] // a package that does not match its hash is deleted and not started
    public void UpdateWithWrongHashIsRefused()
    {
        using var server = Server(UpdateFiles(out var package), package, TimeSpan.Zero);
        Settings(null);
        var lifetime = Start();
        var main = (MainWindow)lifetime.MainWindow!;
        // The prompt is awaited first, so the check answer already carries the hash of the
        // original script. The download then serves the changed content.
        Shown<PromptWindow>(lifetime);
        File.WriteAllText(package, "#!/bin/sh\ntouch \"$0.bad\"\n");
        Assert.Equal("Update available", Answer(lifetime, yes: true));
        var refusal = Shown<PromptWindow>(lifetime, "Update");
        Assert.Contains("SHA-256", refusal.MessageTextBlock.Text);
        Assert.False(main.IsUpdating);
        // The package that failed its check must not be left in the updates folder.
        Assert.False(File.Exists(Path.Combine(ConfigHome, "Client", "Updates", "EvteFen-setup.sh")));
        // Null means the program did not ask to end.
        Assert.Null(lifetime.ExitCode);
    }

    [AvaloniaFact] // no answer from the server shows no update prompt
    public void NoServerAnswerShowsNoUpdatePrompt()
    {
        // An earlier test's Server call may have left this pointing at a closed server. Port 9
        // restores the no-connection case.
        Environment.SetEnvironmentVariable("EVTEFEN_SERVER", "http://127.0.0.1:9/");
        Settings(s => s.WelcomeTipsPending = true);
        var lifetime = Start();
        var title = Answer(lifetime, yes: true);
        Assert.NotEqual("Update available", title);
    }

    [AvaloniaFact]
    public void SilentStartKeepsTheWindowHiddenWhileThePromptsRun()
    {
        Environment.SetEnvironmentVariable("EVTEFEN_SERVER", "http://127.0.0.1:9/");
        Settings(s => s.WelcomeTipsPending = true);
        // With the silent option, the main window stays hidden until ShowEvteFen is called.
        var lifetime = Start(Desktop.Streaming.CommandLine.SilentOption);
        var main = Assert.IsType<MainWindow>(lifetime.MainWindow);
        Assert.False(main.IsVisible);
        var tips = Shown<PromptWindow>(lifetime);
        Assert.False(main.IsVisible);
        Click(tips.YesButton);
        main.ShowEvteFen();
        Assert.True(main.IsVisible);
    }

    [AvaloniaFact]
    public void UrlsAndClipDataFilesOnTheCommandLineShowInTheWindow()
    {
        var clip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.clipdata");
        File.WriteAllText(clip, "https://clips.example/from-file\n");
        Settings(null);
        // "not-a-url" is neither an address nor a file, so it must be dropped.
        var lifetime = Start("https://video.example/watch?v=1", clip, "not-a-url");
        var main = (MainWindow)lifetime.MainWindow!;
        // The wait is on the file's address. The command-line address is checked only after that.
        WaitUntil(() => main.ViewModel.Clips.Contains("https://clips.example/from-file"));
        Assert.Contains("https://video.example/watch?v=1", main.ViewModel.Clips);
        Assert.DoesNotContain("not-a-url", main.ViewModel.Clips);
    }

    [AvaloniaFact] // during the welcome an item brings the welcome forward and is kept for the main window
    public void ClipDuringTheWelcomeIsKeptForTheMainWindow()
    {
        // Without accepted terms, the legal consent window is the main window.
        Settings(null, acceptedTerms: false);
        var welcome = Assert.IsType<LegalConsentWindow>(Start().MainWindow);
        Desktop.Streaming.ClipIntake.Handle("https://during.example/welcome");
        Dispatcher.UIThread.RunJobs();
        Assert.True(welcome.IsActive);

        // Starting again with accepted terms opens the main window, which must receive the address
        // handed in during the welcome.
        Settings(null);
        var main = (MainWindow)Start().MainWindow!;
        Assert.Contains("https://during.example/welcome", main.ViewModel.Clips);
    }

    [AvaloniaFact]
    public void AboutAndSettingsOpenFromTheAppMenu()
    {
        Environment.SetEnvironmentVariable("EVTEFEN_SERVER", "http://127.0.0.1:9/");
        Settings(s => s.Language = "en");
        var lifetime = Start();
        Menu("About EvteFen");
        var about = Shown<PromptWindow>(lifetime, "About EvteFen");
        Assert.Contains(MainWindow.Version, about.MessageTextBlock.Text);
        Click(about.YesButton);

        Menu("Settings…");
        var settings = Shown<SettingsWindow>(lifetime);
        settings.DarkThemeCheckBox.IsChecked = true;
        settings.LanguageComboBox.SelectedItem = "ja";
        Click(settings.SaveButton);
        Dispatcher.UIThread.RunJobs();
        var saved = new SettingsService().Load();
        Assert.True(saved.DarkTheme);
        Assert.Equal("ja", saved.Language);
        // The saved theme is expected on the open main window without a restart.
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, lifetime.MainWindow!.ActualThemeVariant);
    }

    private static void Menu(string header)
    {
        // Headers match the displayed text, so this depends on the UI language. Single fails when
        // there is no match or more than one.
        var item = NativeMenu.GetMenu(Avalonia.Application.Current!)!.Items.OfType<NativeMenuItem>().Single(i => i.Header == header);
        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        Dispatcher.UIThread.RunJobs();
    }
}

using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using EvteFen.Desktop;
using EvteFen.Desktop.Models;
using EvteFen.Desktop.Services;

[assembly: AvaloniaTestApplication(typeof(EvteFen.Tests.DesktopHarness))]

namespace EvteFen.Tests;

/// <summary>Runs the desktop program headless: its own App, its settings in a folder of the test run, and no reachable server.</summary>
public static class DesktopHarness
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "evtefen-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void IsolateSettingsAndServer()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // Nothing listens on this port, so every server request fails as with no connection.
        Environment.SetEnvironmentVariable("EVTEFEN_SERVER", "http://127.0.0.1:9/");
    }

    /// <summary>Every window the program has open, dialogs too.</summary>
    public static readonly List<Window> OpenWindows = [];

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<EvteFen.Desktop.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterSetup(_ =>
            {
                Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (window, _) => OpenWindows.Add((Window)window));
                Window.WindowClosedEvent.AddClassHandler(typeof(Window), (window, _) => OpenWindows.Remove((Window)window));
            });

    /// <summary>Writes settings as a returning user's, or removes them for a first start.</summary>
    public static void Settings(Action<AppSettings>? change, bool acceptedTerms = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsService.FilePath)!);
        File.Delete(SettingsService.FilePath);
        if (change is null && !acceptedTerms) return;
        var settings = new AppSettings();
        if (acceptedTerms)
        {
            settings.AcceptedLegalTermsVersion = LegalDocuments.Version;
            settings.AcceptedLegalTermsSha256 = LegalDocuments.Sha256;
        }
        change?.Invoke(settings);
        new SettingsService().Save(settings);
    }

    /// <summary>
    /// Starts the program as Program.Main does, on a fresh desktop lifetime. The headless session sets up
    /// the application without one, and Avalonia allows no other way to give it one afterwards.
    /// </summary>
    public static TestLifetime Lifetime { get; private set; } = new();

    public static TestLifetime Start(params string[] args)
    {
        foreach (var window in OpenWindows.ToArray()) window.Close();
        var lifetime = Lifetime = new TestLifetime { Args = args };
        typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(Application.Current, lifetime);
        Application.Current!.OnFrameworkInitializationCompleted();
        Dispatcher.UIThread.RunJobs();
        return lifetime;
    }

    public static void WaitUntil(Func<bool> condition, int milliseconds = 10_000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>Points the program at a stand-in server on a free port of this machine.</summary>
    public static StandInServer.StandInServer Server(string? updateInfoPath, string? packagePath, TimeSpan clockShift)
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new StandInServer.StandInServer(port, updateInfoPath, packagePath, clockShift);
        Environment.SetEnvironmentVariable("EVTEFEN_SERVER", server.Address);
        return server;
    }

    /// <summary>Waits for the next prompt that the program shows, and answers it.</summary>
    public static string Answer(IClassicDesktopStyleApplicationLifetime lifetime, bool yes)
    {
        var prompt = Shown<PromptWindow>(lifetime);
        var title = prompt!.Title!;
        Click(yes ? prompt.YesButton : prompt.NoButton);
        Dispatcher.UIThread.RunJobs();
        return title;
    }

    public static T Shown<T>(IClassicDesktopStyleApplicationLifetime lifetime, string? title = null) where T : Window
    {
        T? window = null;
        WaitUntil(() => (window = OpenWindows.OfType<T>().FirstOrDefault(w => w.IsVisible && (title is null || w.Title == title))) is not null);
        return window!;
    }

    public static void Click(Button button) => button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
}


/// <summary>The desktop lifetime of the tests: a shutdown is recorded instead of ending the test run's dispatcher.</summary>
public sealed class TestLifetime : ClassicDesktopStyleApplicationLifetime, IControlledApplicationLifetime
{
    public int? ExitCode { get; private set; }

    void IControlledApplicationLifetime.Shutdown(int exitCode) => ExitCode = exitCode;
}

using System.Runtime.InteropServices;
using App.Runtime;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ClockSkew;
using EvteFen.Desktop.Models;
using EvteFen.Desktop.Services;
using EvteFen.Desktop.Streaming;
using EvteFen.Desktop.ViewModels;
using GoogleSignIn;

namespace EvteFen.Desktop;

/// <summary>The program's main window: the startup prompts, the clips taken in, About and Settings, and the browser screens.</summary>
public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService = new();
    private readonly AppSettings _settings;

    public MainWindow()
    {
        _settings = _settingsService.Load();
        ViewModel = new MainViewModel(_settingsService, _settings);
        InitializeComponent();
        this.ApplyStoredTheme();
        ClipsListBox.ItemsSource = ViewModel.Clips;
        foreach (var item in ClipIntake.Subscribe(item => Dispatcher.UIThread.Post(() => ViewModel.Clips.Add(item))))
        {
            ViewModel.Clips.Add(item);
        }
    }

    public MainViewModel ViewModel { get; }

    /// <summary>True while an update installs.</summary>
    public bool IsUpdating { get; private set; }

    public static string Version => typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>Shows, restores and activates the window.</summary>
    public void ShowEvteFen()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    public void BringToFront() => ShowEvteFen();

    public void ShowAboutFromMenu() =>
        _ = PromptWindow.AskAsync(this, "About EvteFen", $"EvteFen {Version}");

    public void ShowSettingsFromMenu() =>
        _ = new SettingsWindow(_settingsService, _settings).ShowDialog<bool>(this);

    /// <summary>Keeps the first-run choice, so the sign-in offer and the follow-up act on it once.</summary>
    public void ApplyWelcomeChoice(WelcomeChoice choice)
    {
        _settings.WelcomeSignInPending = choice.SignIn;
        _settings.WelcomeTipsPending = choice.ShowTips;
        _settingsService.Save(_settings);
    }

    /// <summary>The silent start: the window stays hidden while the prompts run; <see cref="ShowEvteFen"/> brings it up later.</summary>
    public void StartInBackground(Func<Task> prompts) => _ = prompts();

    /// <summary>
    /// Asks the server for an update of this version; when one is offered and the user agrees, downloads,
    /// checks and starts the package and ends the program. No answer from the server shows nothing.
    /// </summary>
    public async Task RunStartupUpdateCheckAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var info = await UpdateClient.CheckAsync(Version, RuntimeInformation.RuntimeIdentifier);
        if (info is not { UpdateAvailable: true, Package: { } package }
            || !await PromptWindow.AskAsync(this, "Update available",
                $"EvteFen {info.LatestVersion} is available (you have {Version}). Install it now?", "Install", "Later"))
        {
            return;
        }

        IsUpdating = true;
        var result = await UpdateClient.InstallAsync(package, Path.Combine(StreamCaptureService.AppPaths.Directory, "Updates"));
        if (!result.Succeeded)
        {
            IsUpdating = false;
            await PromptWindow.AskAsync(this, "Update", result.Message);
            return;
        }

        desktop.Shutdown();
    }

    /// <summary>Warns when the reading of the last server request says that this computer's clock is wrong.</summary>
    public async Task WarnIfClockIsWrongAsync()
    {
        if (ServerClock.GetWrongStatus() is not { } status)
        {
            return;
        }

        var server = status.ServerTime is { } time ? time.ToLocalTime().ToString("g") : "outside its certificate's validity";
        await PromptWindow.AskAsync(this, "Your clock is wrong",
            $"This computer's clock says {status.LocalTime.ToLocalTime():g}, the server's time is {server}. " +
            "Set the clock right, or secure connections may fail.");
    }

    public async Task WarnIfGraphicsDriverMissingAsync()
    {
        if (!GraphicsDriver.IsPresent())
        {
            await PromptWindow.AskAsync(this, "No graphics driver",
                "No graphics driver was found. Playback and capture may be slow or fail until one is installed.");
        }
    }

    /// <summary>Offers Google sign-in once when the first-run choice left it pending.</summary>
    public async Task OfferGoogleSignInIfPendingAsync()
    {
        if (!_settings.WelcomeSignInPending)
        {
            return;
        }

        _settings.WelcomeSignInPending = false;
        _settingsService.Save(_settings);
        if (!await PromptWindow.AskAsync(this, "Sign in", "Sign in with Google now?", "Sign in", "Not now"))
        {
            return;
        }

        var result = await GoogleSignInService.SignInAsync();
        if (result.SignedIn)
        {
            _settings.SignedInAccount = result.Account;
            _settingsService.Save(_settings);
        }
        await PromptWindow.AskAsync(this, "Sign in", result.SignedIn ? "Signed in as " + result.Account : result.Message);
    }

    /// <summary>Shows the getting-started tips once when the first-run choice asked for them.</summary>
    public async Task RunWelcomeFollowUpAsync()
    {
        if (!_settings.WelcomeTipsPending)
        {
            return;
        }

        _settings.WelcomeTipsPending = false;
        _settingsService.Save(_settings);
        await PromptWindow.AskAsync(this, "Getting started",
            "Give EvteFen a web address or a .clipdata file, on the command line or by opening it with EvteFen, " +
            "and it shows up in this window. Saved addresses and your browser history are a click away at the top.");
    }

    private async void SavedAddresses_Click(object? sender, RoutedEventArgs e) =>
        ClipIntake.Handle(await new SavedAddressesWindow(ViewModel).ShowDialog<string?>(this));

    private async void BrowserHistory_Click(object? sender, RoutedEventArgs e) =>
        ClipIntake.Handle(await new BrowserHistoryWindow(ViewModel).ShowDialog<string?>(this));
}

/// <summary>Whether this computer has a graphics driver, as far as the system lets a program see it cheaply.</summary>
internal static class GraphicsDriver
{
    /// <summary>
    /// Linux: a DRM card device in /dev/dri. Windows: a display adapter with an installed driver in the
    /// registry. Elsewhere the system always has one.
    /// </summary>
    public static bool IsPresent()
    {
        if (OperatingSystem.IsLinux())
        {
            return Directory.Exists("/dev/dri") && Directory.EnumerateFileSystemEntries("/dev/dri", "card*").Any();
        }

        if (OperatingSystem.IsWindows())
        {
            using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            return display?.GetSubKeyNames().Any(name => display.OpenSubKey(name)?.GetValue("DriverVersion") is not null) == true;
        }

        return true;
    }
}

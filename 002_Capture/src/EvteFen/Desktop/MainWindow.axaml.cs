using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using EvteFen.Desktop.Models;

namespace EvteFen.Desktop;

/// <summary>The program's main window: startup prompts, clips taken in, About and Settings.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        this.ApplyStoredTheme();
    }

    /// <summary>True while an update installs.</summary>
    public bool IsUpdating { get; private set; }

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

    public void ShowAboutFromMenu() { }

    public void ShowSettingsFromMenu() { }

    public void ApplyWelcomeChoice(WelcomeChoice choice) { }

    public void StartInBackground(Func<Task> prompts) => _ = prompts();

    public Task RunStartupUpdateCheckAsync(IClassicDesktopStyleApplicationLifetime desktop) => Task.CompletedTask;

    public Task WarnIfClockIsWrongAsync() => Task.CompletedTask;

    public Task WarnIfGraphicsDriverMissingAsync() => Task.CompletedTask;

    public Task OfferGoogleSignInIfPendingAsync() => Task.CompletedTask;

    public Task RunWelcomeFollowUpAsync() => Task.CompletedTask;
}

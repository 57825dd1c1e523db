/*
 * Drives the saved-address, history, countdown and theme windows of the desktop app under headless
 * Avalonia, using the shared harness to store settings, start the app and click. Each test stores
 * what it needs through Main, which then starts the app, and reads changes back through a new
 * SettingsService. xUnit does not run tests of the "Desktop" collection in parallel, since they
 * share the harness's settings and lifetime. After clicks that close a dialog,
 * Dispatcher.UIThread.RunJobs runs the queued UI work before anything is checked.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvteFen.Desktop;
using EvteFen.Desktop.Models;
using EvteFen.Desktop.Services;
using static EvteFen.Tests.DesktopHarness;

namespace EvteFen.Tests;

// Saved addresses, browser history, the after-queue countdown and the themes.
[Collection("Desktop")]
public class DesktopScreensTests
{
    /// <summary>
    /// The language is set to English before the caller's change runs, so a test can still override
    /// it; the server variable is set before Start so it is in place when the app starts.
    /// </summary>
    private static MainWindow Main(Action<AppSettings> change)
    {
        Environment.SetEnvironmentVariable("EVTEFEN_SERVER", "http://127.0.0.1:9/");
        Settings(s => { s.Language = "en"; change(s); });
        return (MainWindow)Start().MainWindow!;
    }

    /// <summary>
    /// Lays the window out first so that rows built since the last pass are in the visual tree;
    /// ElementAt throws if fewer buttons carry that text than the index asks for.
    /// </summary>
    private static Button RowButton(Window window, string text, int index = 0)
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<Button>().Where(b => Equals(b.Content, text)).ElementAt(index);
    }

    [AvaloniaFact]
    public void SavedAddressOpensIntoTheMainWindowAndDeletesAfterConfirming()
    {
        var main = Main(s => s.SavedBrowserAddresses = ["https://a.example/", "https://b.example/"]);
        Click(main.SavedAddressesButton);
        var saved = Shown<SavedAddressesWindow>(DesktopHarness.Lifetime);
        Assert.Contains("2 saved", saved.SummaryTextBlock.Text);

        Click(RowButton(saved, "Delete"));
        // Cancelling must leave both addresses stored; RunJobs lets the dialog's result be handled
        // before the settings are loaded again.
        Click(Shown<ConfirmSavedAddressDeleteWindow>(DesktopHarness.Lifetime).CancelButton);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, new SettingsService().Load().SavedBrowserAddresses.Count);

        Click(RowButton(saved, "Delete"));
        // Confirming on the first row deletes the first address, so only the second is left.
        Click(Shown<ConfirmSavedAddressDeleteWindow>(DesktopHarness.Lifetime).DeleteButton);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["https://b.example/"], new SettingsService().Load().SavedBrowserAddresses);

        // The one remaining row's Open puts its address into the main window's clips and hides
        // this window; WaitUntil polls until the clip is there.
        Click(RowButton(saved, "Open"));
        WaitUntil(() => main.ViewModel.Clips.Contains("https://b.example/"));
        Assert.False(saved.IsVisible);
    }

    [AvaloniaFact] // removal ignores case; a removal that fails reloads the rows; no rows shows the empty state
    public void RemovalRulesOfSavedAddresses()
    {
        var main = Main(s => s.SavedBrowserAddresses = ["https://A.example/"]);
        // The window is shown before the address is removed behind its back, so its Delete row
        // names an address the later confirm can no longer remove; the same address in other
        // letter case removes it, and a second removal returns false.
        var saved = new SavedAddressesWindow(main.ViewModel);
        saved.Show();
        Assert.True(main.ViewModel.RemoveSavedBrowserAddress("https://a.EXAMPLE/"));
        Assert.False(main.ViewModel.RemoveSavedBrowserAddress("https://a.example/"));

        Click(RowButton(saved, "Delete"));
        Click(Shown<ConfirmSavedAddressDeleteWindow>(DesktopHarness.Lifetime).DeleteButton);
        Dispatcher.UIThread.RunJobs();
        Assert.True(saved.EmptyStateTextBlock.IsVisible);
        Assert.False(saved.AddressesScrollViewer.IsVisible);
    }

    [AvaloniaFact]
    public void HistoryIsGroupedByDayNewestFirstAndOpensAnEntry()
    {
        // Four visits: five days back, an untitled one at today's midnight, one now with a padded
        // title, and one a day back; now.Date is never after now, so two fall on today.
        var now = DateTimeOffset.Now;
        var main = Main(s => s.BrowserHistory =
        [
            new("Older", "https://old.example/", now.AddDays(-5)),
            new(null, "https://today.example/first", now.Date),
            new("  Latest  ", "https://today.example/latest", now),
            new("Yesterday's", "https://y.example/", now.AddDays(-1)),
        ]);
        Click(main.BrowserHistoryButton);
        var history = Shown<BrowserHistoryWindow>(DesktopHarness.Lifetime);
        // Labels in visual order: the today header must precede the yesterday header, and the
        // trimmed title of the newest visit must precede the host label of the untitled one.
        var labels = history.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
        var today = labels.FindIndex(l => l.StartsWith("Today · "));
        var yesterday = labels.FindIndex(l => l.StartsWith("Yesterday · "));
        Assert.InRange(today, 0, yesterday);
        Assert.True(labels.IndexOf("Latest") < labels.IndexOf("today.example"));
        Assert.Equal("4 visits", history.EntryCountTextBlock.Text);

        Click(RowButton(history, "Open"));
        WaitUntil(() => main.ViewModel.Clips.Contains("https://today.example/latest"));
    }

    [AvaloniaFact] // no entries
    public void EmptyHistoryShowsTheEmptyState()
    {
        var history = new BrowserHistoryWindow(Main(_ => { }).ViewModel);
        history.Show();
        Assert.True(history.EmptyStateTextBlock.IsVisible);
        Assert.Equal("No browser history yet.", history.SummaryTextBlock.Text);
    }

    [AvaloniaFact]
    public async Task CountdownCountsFromSixtyAndNowOrCancelClose()
    {
        var main = Main(_ => { });
        // RunJobs lets the dialog open and write its first text before it is read; Now closes with
        // true, and Cancel on a default-built countdown closes with false.
        var countdown = new AfterQueueCountdownWindow(AfterQueueAction.Shutdown, false);
        var result = countdown.ShowDialog<bool>(main);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("shut down in 60 seconds", countdown.CountdownTextBlock.Text);
        Click(countdown.NowButton);
        Assert.True(await result);

        countdown = new AfterQueueCountdownWindow();
        result = countdown.ShowDialog<bool>(main);
        Dispatcher.UIThread.RunJobs();
        Click(countdown.CancelButton);
        Assert.False(await result);
    }

    [AvaloniaFact] // a countdown that runs out closes with true
    public async Task CountdownThatRunsOutClosesWithTrue()
    {
        var countdown = new AfterQueueCountdownWindow();
        var result = countdown.ShowDialog<bool>(Main(_ => { }));
        Dispatcher.UIThread.RunJobs();
        // Moves the private deadline one second into the past by reflection, so renaming that
        // field breaks this test; the five-second delay bounds the wait and Assert.Same checks the
        // dialog finished first.
        typeof(AfterQueueCountdownWindow).GetField("_deadline", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(countdown, DateTime.UtcNow.AddSeconds(-1));
        Assert.Same(result, await Task.WhenAny(result, Task.Delay(5000)));
        Assert.True(await result);
    }

    [AvaloniaFact] // an image is decoded and shrunk to the size asked, never enlarged
    public void BitmapLoader_ShrinksAnImage()
    {
        using var source = new SkiaSharp.SKBitmap(400, 200);
        source.Erase(SkiaSharp.SKColors.Orange);
        using var png = new MemoryStream();
        source.Encode(png, SkiaSharp.SKEncodedImageFormat.Png, 100);
        png.Position = 0;

        // A 400×200 image with a limit of 100 comes back 100×50, keeping its 2:1 shape; the stream
        // is rewound before each read.
        using var small = ClockSkew.BitmapLoader.LoadBitmap(png, 100);
        Assert.Equal(new Avalonia.PixelSize(100, 50), small.PixelSize);
        png.Position = 0;
        Assert.Equal(new Avalonia.PixelSize(400, 200), ClockSkew.BitmapLoader.LoadBitmap(png, 1000).PixelSize);
    }

    [AvaloniaFact]
    public void StoredThemeAppliesToEachWindow()
    {
        // A stored dark setting gives the main window a dark actual variant, and a dialog built
        // afterwards requests dark; storing false gives a light main window.
        var dark = Main(s => s.DarkTheme = true);
        Assert.Equal(ThemeVariant.Dark, dark.ActualThemeVariant);
        Assert.Equal(ThemeVariant.Dark, new ConfirmSavedAddressDeleteWindow("x").RequestedThemeVariant);
        Assert.Equal(ThemeVariant.Light, Main(s => s.DarkTheme = false).ActualThemeVariant);
        Assert.Equal(ThemeVariant.Dark, new AfterQueueCountdownWindow().RequestedThemeVariant);
    }
}

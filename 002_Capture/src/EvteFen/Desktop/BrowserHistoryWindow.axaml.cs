/*
 * Shows browser history as a dialog, grouped by local calendar day with the newest day first and
 * the newest visit first within each day. Clicking an entry closes the window and returns that
 * entry's address as the dialog result. The constructor that takes the view model first runs the
 * parameterless one, which binds the collection and shows the empty state. It then loads the
 * snapshot and refreshes the summary with the real count. Pressing on the title bar drags the
 * window, unless the press lands on a button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using EvteFen.Desktop.Models;
using EvteFen.Desktop.ViewModels;

namespace EvteFen.Desktop;

public partial class BrowserHistoryWindow : Window
{
    /// <summary>
    /// Bound as ItemsSource once in the constructor, so LoadHistory clears and refills this
    /// collection in place rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<BrowserHistoryDayGroup> _dayGroups = [];

    public BrowserHistoryWindow()
    {
        InitializeComponent();
        EvteFenThemeWindow.ApplyToRoot(this);
        HistoryGroupsItemsControl.ItemsSource = _dayGroups;
        // Starts in the empty state until LoadHistory supplies a real entry count.
        RefreshVisualState(0);
    }

    public BrowserHistoryWindow(MainViewModel mainViewModel) : this()
    {
        LoadHistory(mainViewModel.GetBrowserHistorySnapshot());
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenHistory_Click(object? sender, RoutedEventArgs e)
    {
        // Each row's button carries its row model as DataContext; any other sender is ignored and
        // the window stays open.
        if (sender is not Control { DataContext: BrowserHistoryEntryRowModel row })
        {
            return;
        }

        Close(row.Address);
    }

    private void LoadHistory(IReadOnlyList<BrowserHistoryEntry> entries)
    {
        _dayGroups.Clear();
        // Visits are grouped by local date, so a visit at 23:30 UTC in a UTC+2 zone falls under
        // the next day; each key is a midnight DateTime passed to FormatDayLabel.
        foreach (var dayGroup in entries
                     .GroupBy(entry => entry.VisitedAt.LocalDateTime.Date)
                     .OrderByDescending(g => g.Key))
        {
            var rows = dayGroup
                .OrderByDescending(entry => entry.VisitedAt)
                .Select(entry => new BrowserHistoryEntryRowModel(
                    NormalizeTitle(entry),
                    entry.Address,
                    entry.VisitedAt.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture)))
                .ToList();

            _dayGroups.Add(new BrowserHistoryDayGroup(FormatDayLabel(dayGroup.Key), rows));
        }

        // The count is the number of raw entries, not the number of day groups.
        RefreshVisualState(entries.Count);
    }

    private void RefreshVisualState(int entryCount)
    {
        var hasEntries = entryCount > 0;
        SummaryTextBlock.Text = hasEntries
            ? LocalizationManager.Instance["BrowserHistory.Subtitle"]
            : LocalizationManager.Instance["BrowserHistory.Empty"];
        EntryCountTextBlock.Text = hasEntries
            ? $"{entryCount}{LocalizationManager.Instance["BrowserHistory.RecordCountSuffix"]}"
            : LocalizationManager.Instance["BrowserHistory.EmptyHint"];
        EmptyStateTextBlock.IsVisible = !hasEntries;
        HistoryScrollViewer.IsVisible = hasEntries;
    }

    private static string NormalizeTitle(BrowserHistoryEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.Title))
        {
            return entry.Title.Trim();
        }

        if (Uri.TryCreate(entry.Address, UriKind.Absolute, out var uri) &&
            !string.IsNullOrWhiteSpace(uri.Host))
        {
            return uri.Host;
        }

        return entry.Address;
    }

    private static string FormatDayLabel(DateTime day)
    {
        // Equality with Today works because group keys are also local dates at midnight.
        var today = DateTime.Today;
        var dateLabel = day.ToString(LocalizationManager.Instance["BrowserHistory.DateFormat"], System.Globalization.CultureInfo.CurrentCulture);
        if (day == today)
        {
            return LocalizationManager.Instance["BrowserHistory.Today"] + dateLabel;
        }

        if (day == today.AddDays(-1))
        {
            return LocalizationManager.Instance["BrowserHistory.Yesterday"] + dateLabel;
        }

        return dateLabel;
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on a button, or on anything inside one, is left to the button and does not start
        // a drag.
        if (e.Source is Control { } source && source.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private sealed record BrowserHistoryDayGroup(string DayLabel, IReadOnlyList<BrowserHistoryEntryRowModel> Rows);

    private sealed record BrowserHistoryEntryRowModel(string Title, string Address, string VisitTime);
}

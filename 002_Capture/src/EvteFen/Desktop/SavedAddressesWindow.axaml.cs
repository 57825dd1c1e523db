/*
 * Lists the saved browser addresses from the main view model and lets the user open or delete
 * them. Opening closes the dialog with that address as its result, and Close returns null.
 * Deleting first asks for confirmation in a separate dialog, then asks the view model to remove
 * the address. If removal succeeds, matching rows are dropped locally; if it fails, the list is
 * reloaded. RefreshVisualState keeps the summary and empty state in step with the row count after
 * each change.
 */
using System.Collections.ObjectModel;
using EvteFen.Desktop.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace EvteFen.Desktop;

public partial class SavedAddressesWindow : Window
{
    private MainViewModel? _mainViewModel;

    private readonly ObservableCollection<SavedAddressRow> _rows = new();

    /// <summary>
    /// Without a view model, ReloadRows does nothing and deletes stop after confirmation, so only
    /// the empty state shows.
    /// </summary>
    public SavedAddressesWindow()
    {
        InitializeComponent();
        this.ApplyStoredTheme();
        AddressesItemsControl.ItemsSource = _rows;
        RefreshVisualState();
    }

    public SavedAddressesWindow(MainViewModel mainViewModel)
        : this()
    {
        _mainViewModel = mainViewModel;
        ReloadRows();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OpenAddress_Click(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext, set by the item template.
        if (sender is Control {
                DataContext: SavedAddressRow row
            })
        {
            Close(row.Address);
        }
    }

    private async void DeleteAddress_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control {
                DataContext: SavedAddressRow row
            })
        {
            return;
        }

        var confirmed = await new ConfirmSavedAddressDeleteWindow(row.Address).ShowDialog<bool?>(this);
        // Anything other than an explicit true, including closing the confirmation, cancels the
        // delete.
        if (confirmed != true || _mainViewModel is null)
        {
            return;
        }
        if (!_mainViewModel.RemoveSavedBrowserAddress(row.Address))
        {
            // Rebuilds the rows from a fresh snapshot so the list matches the view model.
            ReloadRows();
            return;
        }

        // Runs backwards so RemoveAt does not shift indexes not yet visited. The comparison
        // ignores case, so "A.com" and "a.com" are both removed.
        for (var index = _rows.Count - 1; index >= 0; index--)
        {
            if (string.Equals(_rows[index].Address, row.Address, StringComparison.OrdinalIgnoreCase))
            {
                _rows.RemoveAt(index);
            }
        }

        RefreshVisualState();
    }

    private void ReloadRows()
    {
        if (_mainViewModel == null)
        {
            return;
        }

        _rows.Clear();
        foreach (var address in _mainViewModel.GetSavedBrowserAddressesSnapshot())
        {
            _rows.Add(new SavedAddressRow(address));
        }

        RefreshVisualState();
    }

    private void RefreshVisualState()
    {
        var hasRows = _rows.Count > 0;
        // For example, three rows give "You have 3 saved web addresses you can open again from
        // here."
        SummaryTextBlock.Text = hasRows
            ? $"You have {_rows.Count} saved web addresses you can open again from here."
            : "Save websites from the browser page so they appear here.";
        EmptyStateTextBlock.IsVisible = !hasRows;
        AddressesScrollViewer.IsVisible = hasRows;
    }

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // As in the other windows here, presses on a button never start a window drag.
        if (e.Source is Avalonia.Controls.Control {
                } control && control.FindAncestorOfType<Button>(true) != null)
        {
            return;
        }
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    /// <summary>
    /// Single saved web address row shown in <see cref="SavedAddressesWindow"/>.
    /// </summary>
    private sealed record SavedAddressRow(string Address);
}

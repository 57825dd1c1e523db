using System.Collections.ObjectModel;
using EvteFen.Desktop.Models;
using EvteFen.Desktop.Services;

namespace EvteFen.Desktop.ViewModels;

/// <summary>The main window's data: the clips taken in, and the saved addresses and history kept in the settings.</summary>
public sealed class MainViewModel(SettingsService settingsService, AppSettings settings)
{
    public ObservableCollection<string> Clips { get; } = [];

    public IReadOnlyList<string> GetSavedBrowserAddressesSnapshot() => settings.SavedBrowserAddresses.ToArray();

    /// <summary>True when the address was stored (compared ignoring case) and is now removed and saved.</summary>
    public bool RemoveSavedBrowserAddress(string address)
    {
        var index = settings.SavedBrowserAddresses.FindIndex(saved => string.Equals(saved, address, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        settings.SavedBrowserAddresses.RemoveAt(index);
        settingsService.Save(settings);
        return true;
    }

    public IReadOnlyList<BrowserHistoryEntry> GetBrowserHistorySnapshot() => settings.BrowserHistory.ToArray();
}

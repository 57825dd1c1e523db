using App.Strings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using EvteFen.Desktop.Localization;
using EvteFen.Desktop.Models;
using EvteFen.Desktop.Services;

namespace EvteFen.Desktop;

/// <summary>The settings a user can change: the UI language, the theme and the sign-in offer; Save stores and applies them.</summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;

    public SettingsWindow() : this(new SettingsService(), new AppSettings())
    {
    }

    public SettingsWindow(SettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
        InitializeComponent();
        this.ApplyStoredTheme();
        LanguageComboBox.ItemsSource = LocaleCatalog.Available;
        LanguageComboBox.SelectedItem = UiLanguage.Resolve(settings.Language);
        DarkThemeCheckBox.IsChecked = settings.DarkTheme;
        SignInCheckBox.IsChecked = settings.WelcomeSignInPending;
        AccountTextBlock.Text = settings.SignedInAccount is { } account ? "Signed in as " + account : "Not signed in";
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (LanguageComboBox.SelectedItem is string language)
        {
            _settings.Language = language;
        }
        _settings.DarkTheme = DarkThemeCheckBox.IsChecked == true;
        _settings.WelcomeSignInPending = SignInCheckBox.IsChecked == true;
        _settingsService.Save(_settings);
        UiLanguage.Apply(UiLanguage.Resolve(_settings.Language));
        foreach (var window in WindowRegistry.Windows)
        {
            EvteFenThemeWindow.ApplyToRoot(window);
        }
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}

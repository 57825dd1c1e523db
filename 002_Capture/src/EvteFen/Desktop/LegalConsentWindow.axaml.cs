/*
 * Shows the legal terms and records the user's acceptance with the activation service before the
 * program goes on. Accepting sends the device identity with the terms' version and hash. Only when
 * the service reports acceptance are the version, hash, time and evidence hash saved, and the
 * window then closes with true. On failure the window stays open, with a status asking the user to
 * retry. The four-argument constructor adds the first-run choices, a language picker that raises
 * LanguageChosen, and a record of whether the close came from a shutdown.
 */
using EvteFen.Desktop.Services;
using EvteFen.Desktop.Models;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using App.Strings;

namespace EvteFen.Desktop;

public partial class LegalConsentWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly DeviceIdentityService _deviceIdentityService = new();
    private readonly ActivationApiClient _activationApiClient = new();
    private readonly AppSettings _settings;
    /// <summary>
    /// Guards against a second accept while a request is in flight; SetBusy sets it and the
    /// checkbox handler reads it.
    /// </summary>
    private bool _isBusy;
    private const string ConnectionRequiredMessage =
        "EvteFen needs an internet connection the first time it starts so that your acceptance can be recorded. Check your connection and click Accept again.";

    public LegalConsentWindow()
        : this(new SettingsService())
    {
    }

    /// <summary>
    /// Loads the settings from the same service that later saves them on accept.
    /// </summary>
    private LegalConsentWindow(SettingsService settingsService)
        : this(settingsService, settingsService.Load())
    {
    }

    public LegalConsentWindow(SettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;
        InitializeComponent();
        this.ApplyStoredTheme();

        TermsTextBlock.Text = LegalDocuments.CombinedText;
        StatusTextBlock.Text = DefaultStatus;
        TermsLink.NavigateUri = new Uri(LegalDocuments.TermsUri);
        PrivacyLink.NavigateUri = new Uri(LegalDocuments.PrivacyUri);
        RefundLink.NavigateUri = new Uri(LegalDocuments.RefundUri);
        NoticesLink.NavigateUri = new Uri(LegalDocuments.ThirdPartyNoticesUri);
    }

    /// <summary>
    /// The welcome of the program's start: a re-acceptance of changed terms asks no first-run choice.
    /// </summary>
    public LegalConsentWindow(SettingsService settingsService, AppSettings settings, bool isReacceptance)
        : this(settingsService, settings)
    {
        // Choice reads this visibility, so hiding the panel on a re-acceptance is what makes
        // Choice return null.
        FirstRunPanel.IsVisible = !isReacceptance;
        LanguageComboBox.ItemsSource = LocaleCatalog.Available;
        LanguageComboBox.SelectedItem = LocalizationManager.Instance.Language;
        LanguageComboBox.SelectionChanged += (_, _) =>
        {
            // Only a language different from the active one raises the event, so reselecting the
            // current language does nothing.
            if (LanguageComboBox.SelectedItem is string language && language != LocalizationManager.Instance.Language)
            {
                LanguageChosen?.Invoke(language);
            }
        };
        // Any other close reason, such as the user closing the window, leaves this false.
        Closing += (_, e) => ClosedForShutdown = e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown;
    }

    /// <summary>Raised with the language picked on the window.</summary>
    public event Action<string>? LanguageChosen;

    /// <summary>Set when the window is closed to be replaced by one in another language.</summary>
    public bool ReplacedForLanguage { get; set; }

    /// <summary>True when the window was closed by the program's or the system's shutdown.</summary>
    public bool ClosedForShutdown { get; private set; }

    /// <summary>The first-run choice; null on a re-acceptance.</summary>
    public WelcomeChoice? Choice => FirstRunPanel.IsVisible
        ? new WelcomeChoice(SignInCheckBox.IsChecked == true, TipsCheckBox.IsChecked == true)
        : null;

    public bool Accepted { get; private set; }

    private static string DefaultStatus => "Not installed / activated";

    /// <summary>
    /// For example, a detail of " Server busy. " is trimmed to give "Not installed / activated —
    /// Server busy. Check your connection and click Accept again."
    /// </summary>
    private static string DescribeFailure(string? detail)
    {
        if (!string.IsNullOrWhiteSpace(detail))
        {
            return "Not installed / activated — " + detail.Trim() + " Check your connection and click Accept again.";
        }

        return "Not installed / activated — Check your connection and click Accept again.";
    }

    private void AcceptCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true && !_isBusy;
    }

    private async void Accept_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks while a request is pending or before the box is ticked.
        if (_isBusy || AcceptCheckBox.IsChecked != true)
        {
            return;
        }

        SetBusy(true, "Recording your acceptance…");
        try
        {
            var result = await _activationApiClient.AcceptLegalTermsAsync(_deviceIdentityService.GetIdentity(), LegalDocuments.Version, LegalDocuments.Sha256);
            // A refusal returns early, and the finally block re-enables the controls while keeping
            // this failure text.
            if (!result.Accepted)
            {
                StatusTextBlock.Text = DescribeFailure(result.Message);
                return;
            }

            // The stored acceptance changes only after the service accepts, so a failed or
            // rejected request leaves the earlier values untouched.
            _settings.AcceptedLegalTermsVersion = LegalDocuments.Version;
            _settings.AcceptedLegalTermsSha256 = LegalDocuments.Sha256;
            _settings.AcceptedLegalTermsAtUtc = result.AcceptedAtUtc;
            _settings.AcceptedLegalTermsEvidenceHash = result.AcceptanceHash;
            _settingsService.Save(_settings);
            Accepted = true;
            // Callers of ShowDialog receive true; Exit_Click closes with false.
            Close(true);
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = DescribeFailure(ex.Message);
        }
        finally
        {
            // After a successful accept the window is closing, so the controls stay disabled;
            // otherwise they are restored with the current status.
            if (!Accepted)
            {
                SetBusy(false, StatusTextBlock.Text ?? DefaultStatus);
            }
        }
    }

    private void Exit_Click(object? sender, RoutedEventArgs e)
    {
        Accepted = false;
        Close(false);
    }

    private void SetBusy(bool busy, string status)
    {
        _isBusy = busy;
        StatusTextBlock.Text = status;
        AcceptButton.IsEnabled = !busy && AcceptCheckBox.IsChecked == true;
        AcceptCheckBox.IsEnabled = !busy;
    }

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // A press on a button, or on anything inside one, does not start a drag, so the title-bar
        // buttons still get their clicks.
        if (e.Source is Avalonia.Controls.Control {
                } control && control.FindAncestorOfType<Button>(true) != null)
        {
            return;
        }
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}

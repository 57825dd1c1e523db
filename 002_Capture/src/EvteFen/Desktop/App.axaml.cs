/*
 * Starts the desktop application. It installs process-wide exception logging once, registers the
 * web view and the app services, and then opens either the legal-consent window or the main
 * window. Shutdown mode stays explicit while consent windows replace each other, and switches to
 * closing with the main window once that window exists. Activation events (a URI, clipdata files,
 * reopen) go to ClipIntake or bring the main window forward. After the main window is shown, a
 * fixed chain of startup prompts runs one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using AvaloniaWebView;
using EvteFen.Desktop.Localization;
using EvteFen.Desktop.Streaming;
using ClockSkew;

namespace EvteFen.Desktop;

/// <summary>
/// Avalonia アプリケーションのエントリーポイント。Core 機能を初期化します。
/// </summary>
public class App : Application
{
    /// <summary>
    /// Static, so the hooks are added once per process even if Initialize runs again.
    /// </summary>
    private static bool _unhandledHooksRegistered;

    /// <summary>
    /// XAML アセットを読み込みます。
    /// </summary>
    public App()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// 未処理例外のフックと既定テーマを登録します。
    /// </summary>
    public override void Initialize()
    {
        // Hooks are installed first, so exceptions from the later startup steps are already
        // logged.
        EnsureUnhandledExceptionHooks();
        Styles.Add(new FluentTheme());
    }

    /// <summary>
    /// サービスを登録します。
    /// </summary>
    public override void RegisterServices()
    {
        base.RegisterServices();
        AvaloniaWebViewBuilder.Initialize(null);
        ServiceRegistry.Register();
    }

    /// <summary>
    /// フレームワークの初期化が完了したときに呼ばれます。
    /// メインウィンドウを初めて表示するのはここです。
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Runs before any window is passed to WindowRegistry.Register further down.
        WindowRegistry.Initialize();

        // Activation routing exists only when the platform lifetime supports it; otherwise these
        // events are never handled.
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatableLifetime)
        {
            activatableLifetime.Activated += (_, args) =>
            {
                // URL スキームからの取り込み要求。
                if (args is ProtocolActivatedEventArgs url
                    && args.Kind == ActivationKind.OpenUri)
                {
                    // A file URI that points at clip data passes the file's contents, read by
                    // ReadClipDataFile. Any other URI is passed as its original string.
                    ClipIntake.Handle(url.Uri.IsFile && ClipFiles.IsClipData(url.Uri.LocalPath)
                        ? ClipFiles.ReadClipDataFile(url.Uri.LocalPath)
                        : url.Uri.OriginalString);
                }

                // .clipdata ファイルのダブルクリック（ファイルの関連付け）。
                else if (args is FileActivatedEventArgs files
                    && args.Kind == ActivationKind.File)
                {
                    // Entries without a local path become null and are dropped by OfType<string>.
                    // Of the rest, only clip data paths are read, and each one is handed to
                    // ClipIntake separately.
                    foreach (var path in files.Files.Select(file => file.TryGetLocalPath())
                                                    .OfType<string>()
                                                    .Where(ClipFiles.IsClipData))
                    {
                        ClipIntake.Handle(ClipFiles.ReadClipDataFile(path));
                    }
                }
                else if (args.Kind == ActivationKind.Reopen)
                {
                    // Acts only when MainWindow is a MainWindow. While the consent window is the
                    // lifetime's MainWindow, a reopen does nothing.
                    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime redirectedDesktop
                        && redirectedDesktop.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.ShowEvteFen();
                    }
                }
            };
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown, closing one consent window to replace it does not end the
            // process. ShowMainWindow switches the mode later.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            StartAfterLegalConsent(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void AboutMenuItem_Click(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is MainWindow mainWindow)
        {
            // While an update is running, both menu items only bring the main window up instead of
            // opening their page.
            if (mainWindow.IsUpdating)
            {
                mainWindow.ShowEvteFen();
                return;
            }
            mainWindow.BringToFront();
            mainWindow.ShowAboutFromMenu();
        }
    }

    private void SettingsMenuItem_Click(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is MainWindow mainWindow)
        {
            if (mainWindow.IsUpdating)
            {
                mainWindow.ShowEvteFen();
                return;
            }
            mainWindow.BringToFront();
            mainWindow.ShowSettingsFromMenu();
        }
    }

    /// <summary>
    /// 法的文書に同意済みならメインウィンドウを、未同意ならウェルカムを開く。
    /// </summary>
    private static void StartAfterLegalConsent(
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Settings are loaded once. The same instance goes to every consent window and is changed
        // in place when the language changes.
        var settingsStore = new Services.SettingsService();
        var settings = settingsStore.Load();
        // The language is applied before any window exists, so the first window already uses it.
        UiLanguage.Apply(UiLanguage.Resolve(settings.Language));

        if (!LegalTerms.IsCurrentlyAccepted(
                settings.AcceptedLegalTermsVersion,
                settings.AcceptedLegalTermsSha256))
        {
            // First run means no terms version was ever accepted. Any other case reaching here had
            // accepted terms that are no longer current, and the window is created with
            // !isFirstRun true.
            var isFirstRun = string.IsNullOrWhiteSpace(
                settings.AcceptedLegalTermsVersion);
            LegalConsentWindow? welcomeWindow = null;
            // While consent is pending, ShowProvider reports true and activates the visible
            // welcome window on the UI thread. welcomeWindow is captured by reference, so it
            // always points at the latest replacement.
            var warningCallback = () =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (welcomeWindow is { IsVisible: true })
                    {
                        welcomeWindow.Activate();
                    }
                });
                return true;
            };
            ClipIntake.ShowProvider = warningCallback;

            // Called again on every language change. Position is null only for the first window.
            void OpenWelcome(PixelPoint? position)
            {
                var replacement = new LegalConsentWindow(
                    settingsStore, settings, !isFirstRun);
                if (position is { } welcomePosition)
                {
                    replacement.WindowStartupLocation =
                        WindowStartupLocation.Manual;
                    replacement.Position = welcomePosition;
                }
                else
                {
                    // Only the first welcome window is registered. A replacement opens at the
                    // previous window's position instead.
                    WindowRegistry.Register(replacement);
                }
                welcomeWindow = replacement;
                desktop.MainWindow = replacement;
                replacement.Opened += (_, _) =>
                    CommandLine.ObserveCore(desktop.Args);

                // The new window is opened at the old one's position before the old one closes, so
                // a consent window stays on screen throughout.
                replacement.LanguageChosen += language =>
                {
                    settings.Language = language;
                    settingsStore.Save(settings);
                    UiLanguage.Apply(language);
                    // 下の Closed が Accepted=false を見て Shutdown しないように。
                    replacement.ReplacedForLanguage = true;
                    OpenWelcome(replacement.Position);
                    replacement.Close();
                };

                replacement.Closed += (_, _) =>
                {
                    if (replacement.ReplacedForLanguage)
                    {
                        return;
                    }
                    // Accepting opens the main window; the welcome choice is passed only on first
                    // run. Closing without accepting, or closing for shutdown, ends the app with
                    // exit code 1.
                    if (replacement.Accepted && !replacement.ClosedForShutdown)
                    {
                        ShowMainWindow(
                            desktop,
                            isFirstRun ? replacement.Choice : null,
                            afterWelcome: true);
                    }
                    else
                    {
                        SessionCleanup.NotifyShutdownRequested();
                        desktop.Shutdown(1);
                    }
                };
                replacement.Show();
            }

            OpenWelcome(null);
            return;
        }

        // Terms are already accepted, so the app goes straight to the main window.
        ShowMainWindow(desktop, afterWelcome: false);
    }

    /// <summary>
    /// メインウィンドウを開き、起動時の確認を始める。
    /// </summary>
    private static void ShowMainWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        WelcomeChoice? welcomeChoice = null,
        bool afterWelcome = false)
    {
        var mainWindow = new MainWindow();
        if (welcomeChoice is not null)
        {
            // Applied only when a first-run consent produced a choice.
            mainWindow.ApplyWelcomeChoice(welcomeChoice.Value);
        }
        desktop.MainWindow = mainWindow;
        WindowRegistry.Register(mainWindow);
        mainWindow.Opened += (_, _) =>
            CommandLine.ObserveCore(desktop.Args);
        // Fire-and-forget on the thread pool. A fault in it reaches the unobserved-task hook, not
        // this method.
        _ = Task.Run(() => CommandLine.ObserveArgsAsync(desktop.Args));
        // From here on, closing the main window ends the app.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

        // The silent option is honoured only on a normal start. Right after the welcome window,
        // the main window is always shown.
        if (!afterWelcome && desktop.Args?.Contains(CommandLine.SilentOption) == true)
        {
            // MainWindow is cleared and set back on a later UI-thread pass. StartInBackground
            // receives the startup prompts to run instead of them starting here.
            desktop.MainWindow = null;
            Dispatcher.UIThread.Post(() => desktop.MainWindow = mainWindow);
            mainWindow.StartInBackground(() => RunStartupPromptsAsync(mainWindow, desktop));
            return;
        }
        mainWindow.Show();

        // Not awaited, so the prompts continue after ShowMainWindow returns.
        RunStartupPromptsAsync(mainWindow, desktop);
    }

    /// <summary>
    /// 起動時の確認（更新確認 → 時計 → グラフィックスドライバー → Google サインイン
    /// → ウェルカムの続き）を順に実行する。
    /// </summary>
    private static async Task RunStartupPromptsAsync(
        MainWindow mainWindow,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Strictly sequential: each check starts only after the previous one completes.
        await mainWindow.RunStartupUpdateCheckAsync(desktop);
        await mainWindow.WarnIfClockIsWrongAsync();
        await mainWindow.WarnIfGraphicsDriverMissingAsync();
        await mainWindow.OfferGoogleSignInIfPendingAsync();
        await mainWindow.RunWelcomeFollowUpAsync();
    }

    #region 未処理例外ログ
    private static void EnsureUnhandledExceptionHooks()
    {
        if (_unhandledHooksRegistered)
        {
            return;
        }

        _unhandledHooksRegistered = true;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            WriteUnhandledLog("AppDomain", args.ExceptionObject as Exception, args.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteUnhandledLog("UnobservedTask", args.Exception, false);
            // Marking it observed keeps the runtime from escalating the faulted task.
            args.SetObserved();
        };
        Dispatcher.UIThread.UnhandledException += (_, args) =>
        {
            WriteUnhandledLog("DispatcherUIThread", args.Exception, false);
            // Marked handled, so a UI-thread exception is logged and the app keeps running.
            args.Handled = true;
        };
    }

    private static void WriteUnhandledLog(string source, Exception? exception, bool terminating)
    {
        try
        {
            // The log sits under the user's application data folder, in Client/Logs, which is
            // created if missing.
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Client",
                "Logs");
            Directory.CreateDirectory(logDirectory);

            var logPath = Path.Combine(logDirectory, "unhandled-exceptions.log");
            var detail = exception?.ToString() ?? "<exception object is null>";
            // One tab-separated line per entry, such as "<round-trip
            // timestamp>\tUnobservedTask\tstate=HANDLED\t<detail>". Line breaks in the detail
            // become spaces, so a multi-line stack trace stays on one line.
            var line = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString("o"))
                .Append('\t')
                .Append(source)
                .Append('\t')
                .Append("state=")
                .Append(terminating ? "TERMINATING" : "HANDLED")
                .Append('\t')
                .Append(detail.Replace('\r', ' ').Replace('\n', ' '))
                .ToString();
            // Appends, so entries from earlier runs are kept.
            File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
            // ログ出力に失敗してもアプリ終了処理を阻害しない。
        }
    }
    #endregion
}

/*
 * Holds the window's constants, server endpoints and mutable state, and builds the window. The
 * constructor loads saved settings, checks the install marker, and sets up the tray icon and its
 * menu. Once the window has loaded, it either hides to the tray or starts the live refresh timer,
 * and then runs the startup checks. Settings round-trip through a JSON file. LoadSettings raises
 * _suppressSettingsSave while it fills the controls, so any SaveSettings call made during that
 * time does nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WinDrawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace ObreRia;

public partial class MainWindow
{
    private const string LauncherDisplayVersion = "1.0.0";
    private const string AutoStartRegValueName = "ObreRia";
    private const string InstallMarkerFileName = ".obreria_installed";

    private static readonly string LauncherBaseDir = AppContext.BaseDirectory;
    private static readonly string ContentRootDir = Path.Combine(LauncherBaseDir, "content");

    // OBRERIA_API_URL переопределяет сервер лаунчера (например, локальную заглушку из stubs/).
    private static readonly string ApiBaseUrl = (Environment.GetEnvironmentVariable("OBRERIA_API_URL") is { Length: > 0 } apiUrl
        ? apiUrl
        : "https://launcher-files.example").TrimEnd('/');
    /// <summary>
    /// All endpoints are built on ApiBaseUrl, whose trailing slashes were trimmed, so these joins
    /// never produce a double slash.
    /// </summary>
    private static readonly string NewsApiUrl = ApiBaseUrl + "/api/news.json";
    private static readonly string LauncherUpdateApiUrl = ApiBaseUrl + "/api/launcher.json";
    private static readonly string OnlineApiUrl = ApiBaseUrl + "/api/online.json";
    private static readonly string FullManifestUrl = ApiBaseUrl + "/manifest/full.json";
    private static readonly string LibsManifestUrl = ApiBaseUrl + "/manifest/libs.json";
    private static readonly string ClientManifestUrl = ApiBaseUrl + "/manifest/client.json";

    public ObservableCollection<NewsItem> NewsItems { get; } = new();

    private WinForms.NotifyIcon? _trayIcon;
    private DispatcherTimer? _liveRefreshTimer;
    private CancellationTokenSource? _cts;
    private ConfirmAction _pendingConfirmAction;

    private bool _exitRequested;
    private bool _internetOk;
    private bool _liveRefreshInFlight;
    private bool _isBusy;
    private bool _isDownloading;
    private bool _isTransferActive;
    private bool _cancelAllowed;
    private bool _isInstalled;
    private bool _needsUpdate;
    private bool _pendingRepair;
    private bool _preferFullClient;
    private bool _suppressSettingsSave;
    private bool _playAfterNickModal;
    private bool _launcherSelfUpdateModalShown;

    private string? _installPath;
    private string? _lastSourceBuildPath;
    private string? _playAfterNickGtaPath;
    private string? _lastApiJson;
    private string? _launcherLatestVersion;
    private string? _launcherSetupUrl;
    private string? _launcherNotes;

    /// <summary>
    /// Progress and speed state for the install progress session; a _progressTotalBytes of 0 means
    /// no session is active.
    /// </summary>
    private readonly Stopwatch _speedWatch = new();
    private long _speedLastBytes;
    private DateTime _speedLastUiUpdateUtc;
    private double _smoothedBytesPerSec;
    private long _progressTotalBytes;

    public MainWindow(bool startInBackground)
    {
        InitializeComponent();
        DataContext = this;

        // Four placeholder items with NewsItem's default title and image fill the news list from
        // the start.
        for (int i = 0; i < 4; i++)
            NewsItems.Add(new NewsItem());

        LoadSettings();
        // The installed state comes only from the marker file in the content folder, not from the
        // saved install path.
        _isInstalled = File.Exists(Path.Combine(ContentRootDir, InstallMarkerFileName));
        UpdatePrimaryButtonState();
        UpdateAutoStartButton();

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => RestoreFromTray());
        menu.Items.Add("Выход", null, (_, _) => ExitFromTray());
        ApplyDarkTrayMenuTheme(menu);

        _trayIcon = new WinForms.NotifyIcon
        {
            Icon = WinDrawing.SystemIcons.Application,
            Text = "ObreRia",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Double-clicking the tray icon does the same as the Open menu item.
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        // Startup work waits for Loaded so that the controls exist; a background start hides to
        // the tray and skips the live refresh timer, which RestoreFromTray starts later.
        Loaded += async (_, _) =>
        {
            if (startInBackground)
                HideToTray();
            else
                StartLiveRefreshTimer();

            await RunStartupChecksAsync();
        };
    }

    public void NotifySecondInstanceLaunch()
    {
        RestoreFromTray();
        ShowAlreadyOpenModal();
    }

    private void LoadSettings()
    {
        AppSettings? s = null;
        try
        {
            if (File.Exists(AppStateFile))
                s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppStateFile));
        }
        catch (Exception ex)
        {
            Log("SETTINGS LOAD: " + ex.Message);
        }

        // A missing, unreadable or malformed file leaves all fields and controls at their
        // defaults.
        if (s == null) return;

        _suppressSettingsSave = true;
        try
        {
            _installPath = s.InstallPath;
            _lastSourceBuildPath = s.SourceBuildPath;
            _preferFullClient = s.PreferFullClient;
            NickTextBox.Text = s.Nickname ?? string.Empty;
            FullClientSettingsCheckBox.IsChecked = s.PreferFullClient;

            // The path box prefers a saved install path that still holds the marker file, falls
            // back to a source build folder that still exists, and otherwise stays unchanged.
            if (!string.IsNullOrWhiteSpace(s.InstallPath) && File.Exists(Path.Combine(s.InstallPath, InstallMarkerFileName)))
                PathTextBox.Text = s.InstallPath;
            else if (!string.IsNullOrWhiteSpace(s.SourceBuildPath) && Directory.Exists(s.SourceBuildPath))
                PathTextBox.Text = s.SourceBuildPath;
        }
        finally
        {
            _suppressSettingsSave = false;
        }
    }

    private void SaveSettings(string? installPath = null)
    {
        if (_suppressSettingsSave) return;

        try
        {
            // A blank argument keeps the install path stored earlier rather than clearing it.
            if (!string.IsNullOrWhiteSpace(installPath))
                _installPath = installPath;

            var s = new AppSettings
            {
                InstallPath = _installPath!,
                SourceBuildPath = _lastSourceBuildPath!,
                PreferFullClient = _preferFullClient,
                Nickname = NickTextBox?.Text ?? string.Empty,
                AutoStartEnabled = IsAutoStartEnabled()
            };

            Directory.CreateDirectory(AppStateDir);
            File.WriteAllText(AppStateFile, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }), Utf8NoBom);
        }
        catch (Exception ex)
        {
            Log("SETTINGS SAVE: " + ex.Message);
        }
    }

    private void UpdatePrimaryButtonState()
    {
        // When not installed the button offers install, when installed with a pending update it
        // offers update, and otherwise it offers play.
        InstallButton.Content = !_isInstalled ? "Установить" : _needsUpdate ? "Обновить" : "Играть";
    }

    private void CloseDriversModal()
    {
        DriversModal.Visibility = Visibility.Collapsed;

        // The main root's Effect is removed only when no other modal is still open, so closing
        // this modal over another one keeps the background effect.
        if (InstallModal.Visibility == Visibility.Visible ||
            LauncherSettingsModal.Visibility == Visibility.Visible ||
            AlertModal.Visibility == Visibility.Visible ||
            UpdatePromptModal.Visibility == Visibility.Visible ||
            ConfirmModal.Visibility == Visibility.Visible ||
            NoInternetModal.Visibility == Visibility.Visible)
            return;

        MainRoot.Effect = null;
    }
}

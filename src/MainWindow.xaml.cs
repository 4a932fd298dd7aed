/*
 * Drives the launcher window's online-dependent lifecycle. Startup and resume checks probe
 * connectivity, refresh the online badge and news, and at startup also look for a newer launcher
 * and for missing client files. A 15-second dispatcher timer repeats the connectivity and news
 * checks, and an in-flight flag keeps ticks from overlapping. Several overlay modals share one
 * blur effect on MainRoot, and each hide method clears it only when none of the overlays it checks
 * is still visible. Self-update fetches version metadata, downloads an installer, writes a cmd
 * runner and shuts the app down; client-file checking compares the game folder against a
 * downloaded manifest and required plugins, then offers an update from a chosen build folder or
 * the full client.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace ObreRia;

public partial class MainWindow : Window
{
    /// <summary>
    /// When the connectivity probe fails, only the no-internet modal is shown and nothing else
    /// runs. The badge refresh, news load and client-file check are started without awaiting, so
    /// they proceed alongside each other. The self-update check is awaited first because a pending
    /// launcher update stops the rest of the sequence.
    /// </summary>
    private async Task RunStartupChecksAsync()
    {
        _internetOk = await HasInternetAsync();
        if (!_internetOk)
        {
            ShowNoInternetModal();
            return;
        }

        HideNoInternetModal();
        RefreshOnlinePlayersBadgeAsync();
        // When a newer launcher is found its modal is already visible, and returning here keeps
        // the client update prompt from being opened on top of it.
        var selfUpdateAvailable = await CheckLauncherSelfUpdateAsync();
        if (selfUpdateAvailable)
        {
            return;
        }
        LoadNewsAsync();
        StartupCheckClientFilesAsync();
    }

    /// <summary>
    /// Same as the startup sequence but without the self-update and client-file checks;
    /// connectivity, badge and news are refreshed in the same way.
    /// </summary>
    private async Task RunResumeChecksAsync()
    {
        _internetOk = await HasInternetAsync();
        if (!_internetOk)
        {
            ShowNoInternetModal();
            return;
        }

        HideNoInternetModal();
        RefreshOnlinePlayersBadgeAsync();
        LoadNewsAsync();
    }

    /// <summary>
    /// Creates the timer on first use and reuses it afterwards. Removing the handler before adding
    /// it keeps exactly one subscription, so repeated calls never make one tick run the handler
    /// twice. Any exception is swallowed.
    /// </summary>
    private void StartLiveRefreshTimer()
    {
        try
        {
            _liveRefreshTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _liveRefreshTimer.Tick -= LiveRefreshTimer_Tick;
            _liveRefreshTimer.Tick += LiveRefreshTimer_Tick;
            _liveRefreshTimer.Start();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only stops the timer; the instance and its handler stay attached, so a later
    /// StartLiveRefreshTimer call resumes the same object.
    /// </summary>
    private void StopLiveRefreshTimer()
    {
        try
        {
            if (_liveRefreshTimer == null) return;
            _liveRefreshTimer.Stop();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on every tick while the timer is on. A window that is not visible skips the tick, and
    /// _liveRefreshInFlight drops any tick that arrives while the previous one is still awaiting
    /// network calls. The flag is cleared in finally, so an exception cannot leave later refreshes
    /// blocked.
    /// </summary>
    private async void LiveRefreshTimer_Tick(object? sender, EventArgs e)
    {
        if (!IsVisible) return;
        if (_liveRefreshInFlight) return;
        // Set before the first await; dispatcher ticks run on the UI thread, so a tick that fires
        // during the awaits sees true and returns.
        _liveRefreshInFlight = true;
        try
        {
            var internetOk = await HasInternetAsync();
            if (!internetOk)
            {
                _internetOk = false;
                ShowNoInternetModal();
                return;
            }

            // _internetOk keeps the last known state, and the false-to-true transition is recorded
            // here. The modal is hidden in both branches, so a visible no-internet overlay is
            // always cleared once the probe succeeds.
            if (!_internetOk)
            {
                _internetOk = true;
                HideNoInternetModal();
            }
            else
            {
                HideNoInternetModal();
            }

            RefreshOnlinePlayersBadgeAsync();

            // Новости лайв-рефреш: берём только JSON из API
            try
            {
                // Uses a fresh client with a 6-second timeout on each tick. A failure here is only
                // logged and leaves the current news on screen.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                var json = await http.GetStringAsync(NewsApiUrl);
                json = (json ?? string.Empty).Trim();
                // The trimmed body is compared ordinally with the last applied one, so news is
                // re-rendered only when the response text changes, and a null _lastApiJson forces
                // the first apply. _lastApiJson is stored before applying, so text whose apply
                // throws is not applied again until the server sends different text.
                if (_lastApiJson == null || !string.Equals(_lastApiJson, json, StringComparison.Ordinal))
                {
                    _lastApiJson = json;
                    await ApplyNewsFromApiJsonAsync(json);
                }
            }
            catch (Exception ex)
            {
                Log("LiveRefresh: API недоступен — " + ex.Message);
            }
        }
        finally
        {
            _liveRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Every overlay uses the same 12-pixel blur on MainRoot; showing an overlay just replaces the
    /// effect object.
    /// </summary>
    private void ShowNoInternetModal()
    {
        NoInternetModal.Visibility = Visibility.Visible;
        MainRoot.Effect = new BlurEffect { Radius = 12 };
    }

    /// <summary>
    /// The blur is cleared only when none of the listed overlays is visible, so closing this modal
    /// while another is open keeps the background blurred.
    /// </summary>
    private void HideNoInternetModal()
    {
        NoInternetModal.Visibility = Visibility.Collapsed;
        if (InstallModal.Visibility == Visibility.Visible || LauncherSettingsModal.Visibility == Visibility.Visible || AlertModal.Visibility == Visibility.Visible || UpdatePromptModal.Visibility == Visibility.Visible || LauncherSelfUpdateModal.Visibility == Visibility.Visible || NickModal.Visibility == Visibility.Visible || ConfirmModal.Visibility == Visibility.Visible || DriversModal.Visibility == Visibility.Visible)
            return;
        MainRoot.Effect = null;
    }

    /// <summary>
    /// Sets the message, resets progress and buttons to idle, then prefills the source folder with
    /// the last remembered build path. The prefill is used only when that folder still exists;
    /// otherwise the field is emptied.
    /// </summary>
    private void ShowUpdatePrompt(string message)
    {
        if (UpdatePromptText != null)
        {
            UpdatePromptText.Text = message;
        }

        ResetUpdatePromptUi();

        if (UpdatePromptSourcePathTextBox != null)
        {
            var prefillPath = _lastSourceBuildPath;
            UpdatePromptSourcePathTextBox.Text = !string.IsNullOrWhiteSpace(prefillPath) && Directory.Exists(prefillPath)
                ? prefillPath
                : string.Empty;
        }

        RefreshUpdatePromptGamePathText();
        UpdatePromptModal.Visibility = Visibility.Visible;
        MainRoot.Effect = new BlurEffect { Radius = 12 };
    }

    /// <summary>
    /// Collapses the prompt and keeps the blur while any overlay in this list is still visible.
    /// </summary>
    private void HideUpdatePrompt()
    {
        UpdatePromptModal.Visibility = Visibility.Collapsed;

        if (InstallModal.Visibility == Visibility.Visible ||
            LauncherSettingsModal.Visibility == Visibility.Visible ||
            AlertModal.Visibility == Visibility.Visible ||
            NoInternetModal.Visibility == Visibility.Visible ||
            LauncherSelfUpdateModal.Visibility == Visibility.Visible)
            return;

        MainRoot.Effect = null;
    }

    /// <summary>
    /// _launcherSelfUpdateModalShown turns repeated calls into no-ops while the modal is up, so the
    /// first message stays. Only HideLauncherSelfUpdateModal resets the flag.
    /// </summary>
    private void ShowLauncherSelfUpdateModal(string message)
    {
        if (_launcherSelfUpdateModalShown)
        {
            return;
        }

        if (LauncherSelfUpdateText != null)
        {
            LauncherSelfUpdateText.Text = message;
        }

        LauncherSelfUpdateModal.Visibility = Visibility.Visible;
        MainRoot.Effect = new BlurEffect { Radius = 12 };
        _launcherSelfUpdateModalShown = true;
    }

    private void HideLauncherSelfUpdateModal()
    {
        LauncherSelfUpdateModal.Visibility = Visibility.Collapsed;
        _launcherSelfUpdateModalShown = false;

        if (InstallModal.Visibility == Visibility.Visible ||
            LauncherSettingsModal.Visibility == Visibility.Visible ||
            AlertModal.Visibility == Visibility.Visible ||
            UpdatePromptModal.Visibility == Visibility.Visible ||
            NoInternetModal.Visibility == Visibility.Visible ||
            ConfirmModal.Visibility == Visibility.Visible)
            return;

        MainRoot.Effect = null;
    }

    /// <summary>
    /// Prefers the executing assembly's version. When that is null or reading it throws,
    /// LauncherDisplayVersion is parsed instead, and Version.Parse throws unless that text is a
    /// plain dotted version.
    /// </summary>
    private static Version GetCurrentLauncherVersion()
    {
        try
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (ver != null) return ver;
        }
        catch
        {
        }

        // fallback на LauncherDisplayVersion, если сборка без Version
        return Version.Parse(LauncherDisplayVersion);
    }

    private static bool TryParseVersion(string? s, out Version v)
    {
        v = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();

        // Пробуем обычный формат 1.2.3.4
        if (Version.TryParse(s, out var parsed))
        {
            v = parsed;
            return true;
        }

        return false;
    }

    // Собирает Version из первых четырёх чисел строки, например "0.3 (1.0.0.0)" -> Version(0,3,1,0).
    private static Version ToVersionNumbers(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return new Version(0, 0, 0, 0);

        // Берём только числа (в порядке появления).
        var matches = Regex.Matches(s, @"\d+");
        // Missing positions default to 0 and numbers after the fourth are ignored, so "2.5" gives
        // 2.5.0.0. A digit run too long for int makes int.Parse throw.
        var a = matches.Count > 0 ? int.Parse(matches[0].Value) : 0;
        var b = matches.Count > 1 ? int.Parse(matches[1].Value) : 0;
        var c = matches.Count > 2 ? int.Parse(matches[2].Value) : 0;
        var d = matches.Count > 3 ? int.Parse(matches[3].Value) : 0;

        return new Version(a, b, c, d);
    }

    /// <summary>
    /// Returns the trimmed latest version text for display; for example " 1.4.2 " becomes "1.4.2".
    /// </summary>
    private static string BuildLatestDisplay(string currentDisplay, string latestNumeric)
    {
        // Для отображения в модалке: всегда показываем только число (без префикса 0.3 / скобок).
        return latestNumeric.Trim();
    }

    private async Task<bool> CheckLauncherSelfUpdateAsync()
    {
        try
        {
            var currentDisplay = LauncherDisplayVersion;
            var current = ToVersionNumbers(currentDisplay);

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var json = await http.GetStringAsync(LauncherUpdateApiUrl);

            LauncherUpdateApiResponse? data;
            try
            {
                // A typed parse with case-insensitive property names comes first. If it throws,
                // the body is read as a raw document that accepts both snake_case and camelCase
                // names, and a field that is missing or not a JSON string becomes null. Invalid
                // JSON at that stage goes on to the outer catch.
                data = JsonSerializer.Deserialize<LauncherUpdateApiResponse>(
                    json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                // fallback: пробуем ручной парсинг (если сервер отдаст поля в другом формате)
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                data = new LauncherUpdateApiResponse
                {
                    latest_version =
                        root.TryGetProperty("latest_version", out var lv1) && lv1.ValueKind == JsonValueKind.String
                            ? lv1.GetString()
                            : root.TryGetProperty("latestVersion", out var lv2) && lv2.ValueKind == JsonValueKind.String
                                ? lv2.GetString()
                                : null,
                    notes =
                        root.TryGetProperty("notes", out var n1) && n1.ValueKind == JsonValueKind.String
                            ? n1.GetString()
                            : root.TryGetProperty("changelog", out var n2) && n2.ValueKind == JsonValueKind.String
                                ? n2.GetString()
                                : null,
                    setup_url =
                        root.TryGetProperty("setup_url", out var s1) && s1.ValueKind == JsonValueKind.String
                            ? s1.GetString()
                            : root.TryGetProperty("setupUrl", out var s2) && s2.ValueKind == JsonValueKind.String
                                ? s2.GetString()
                                : null
                };
            }

            var latestStr = data?.latest_version?.Trim();
            var setupUrl = data?.setup_url?.Trim();
            var notesText = data?.notes ?? "";

            var latest = ToVersionNumbers(latestStr);

            if (latest <= new Version(0, 0, 0, 0))
            {
                return false; // нет валидного latest_version
            }

            // Equal versions count as current; only a strictly greater latest continues.
            if (latest <= current)
            {
                return false; // обновлять ничего не нужно
            }

            // A blank setup_url falls back to a fixed default installer address.
            if (string.IsNullOrWhiteSpace(setupUrl))
            {
                // Если сервер не вернул setup_url — пробуем стандартное имя файла на CDN.
                setupUrl = "https://launcher-files.example/launcher/Launcher_Update.exe";
            }

            // These fields carry the server data to LauncherSelfUpdateNow_Click, which runs only
            // after the user presses the modal's update button.
            _launcherLatestVersion = latestStr ?? latest.ToString();
            _launcherSetupUrl = setupUrl;
            _launcherNotes = notesText;

            var latestDisplay = BuildLatestDisplay(currentDisplay, latestStr ?? latest.ToString());

            // When notes are empty, Trim removes the line break left after the last heading.
            var msg =
$"Текущая версия: {currentDisplay}\r\nДоступная версия: {latestDisplay}\r\n\r\nЧто нового:\r\n{notesText}".Trim();

            ShowLauncherSelfUpdateModal(msg);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Disables both modal buttons and downloads the installer into an updates folder under
    /// LauncherBaseDir. It then writes a batch runner that starts the installer, waits for it,
    /// deletes it and writes a log line, starts that runner hidden, and shuts the launcher down. On
    /// any failure the buttons are re-enabled so the user can retry or close.
    /// </summary>
    private async void LauncherSelfUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (LauncherSelfUpdateNowButton != null) LauncherSelfUpdateNowButton.IsEnabled = false;
            if (LauncherSelfUpdateCloseButton != null) LauncherSelfUpdateCloseButton.IsEnabled = false;

            var setupUrl = _launcherSetupUrl;
            if (string.IsNullOrWhiteSpace(setupUrl))
            {
                setupUrl = "https://launcher-files.example/launcher/Launcher_Update.exe";
            }

            // CreateDirectory also succeeds when the folder already exists. The runner script has
            // a fixed name and is rewritten on every attempt.
            var updatesDir = Path.Combine(LauncherBaseDir, "updates");
            Directory.CreateDirectory(updatesDir);

            var setupLocal = Path.Combine(updatesDir, "ObreRia_Update.exe");
            var runnerCmd = Path.Combine(updatesDir, "run_update.cmd");

            // This client gets a far longer timeout than the 4–6 second probes because it is used
            // to download the installer.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

            // Скачиваем онлайн setup-exe в папку updates
            await DownloadLauncherSelfUpdateAsync(http, setupUrl, setupLocal, CancellationToken.None);

           // Пишем cmd-обёртку: запускаем setup, ждём его завершения и удаляем скачанный файл.
// В этой же папке создаём файл update_log-*.txt с установленной версией.
var latestTrim = (_launcherLatestVersion ?? "").Trim();
// When no latest version was recorded, both values end up empty and the log name below falls back
// to unknown.
var latestDisplay = BuildLatestDisplay(LauncherDisplayVersion, latestTrim);
if (string.IsNullOrWhiteSpace(latestDisplay))
    latestDisplay = latestTrim;

// Отображаем только число (без префикса).
var safeVer = Regex.Replace(latestDisplay.Replace(" ", ""), @"[^a-zA-Z0-9._-]", "");
// Text made only of removed characters also ends up empty here and is named unknown.
if (string.IsNullOrWhiteSpace(safeVer)) safeVer = "unknown";

// Example: "1.4 beta!" loses the space and the "!" to become "1.4beta", so the file is
// update_log-1.4beta.txt.
var logFileName = "update_log-" + safeVer + ".txt";

// Убираем спецсимволы cmd, чтобы строка с сервера не могла выполнить команды.
var echoVer = Regex.Replace(latestDisplay, @"[&|<>^%!""\r\n]", "");

// %~dp0 expands to the script's own folder, so the paths hold whatever the working directory is.
// start /wait blocks until the installer exits, so the delete and log lines run only after it
// finishes.
var cmdText =
"@echo off\r\n" +
"setlocal\r\n" +
"cd /d \"%~dp0\"\r\n" +
"start \"\" /wait \"%~dp0ObreRia_Update.exe\"\r\n" +
"del /f /q \"%~dp0ObreRia_Update.exe\" >nul 2>nul\r\n" +
$"echo Установлена новая версия: {echoVer} > \"%~dp0{logFileName}\"\r\n" +
"exit /b\r\n";

            // Writing without a byte-order mark matters because cmd would read a BOM as part of
            // the first command.
            File.WriteAllText(runnerCmd, cmdText, Utf8NoBom);

            // Запускаем cmd (скрыто), который запустит setup и дождётся его завершения
            try
            {
                // The doubled quotes follow cmd /c rules: cmd strips the outer pair and keeps the
                // quoted path, which may contain spaces. UseShellExecute false with CreateNoWindow
                // runs it with no console window.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"\"" + runnerCmd + "\"\"",
                    WorkingDirectory = updatesDir,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch (Exception exRun)
            {
                // If the runner cannot start, the launcher stays open and both buttons become
                // usable again.
                ShowErrorCode(exRun, ErrorCodes.SelfUpdateRunnerFailed);
                if (LauncherSelfUpdateNowButton != null) LauncherSelfUpdateNowButton.IsEnabled = true;
                if (LauncherSelfUpdateCloseButton != null) LauncherSelfUpdateCloseButton.IsEnabled = true;
                return;
            }

            // Закрываем текущий лаунчер, чтобы обновление могло заменить рабочий exe без конфликтов
            _exitRequested = true;
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ShowAlert("Ошибка обновления", ex.Message);
            if (LauncherSelfUpdateNowButton != null) LauncherSelfUpdateNowButton.IsEnabled = true;
            if (LauncherSelfUpdateCloseButton != null) LauncherSelfUpdateCloseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Declining the self-update quits the whole launcher instead of hiding the modal, and sets the
    /// same exit flag as the update path.
    /// </summary>
    private void LauncherSelfUpdateClose_Click(object sender, RoutedEventArgs e)
    {
        _exitRequested = true;
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Arms a play-after-save flow: it records the current game path and marks that a successful
    /// save should press Play. The nick shown is the saved one or, when that fails validation, the
    /// nickname read from the SA-MP settings in the game folder if one is found.
    /// </summary>
    private void ShowNickModal()
    {
        if (NickModal == null) return;

        // Запоминаем, что после сохранения ника нужно сразу продолжить игру
        _playAfterNickModal = true;
        _playAfterNickGtaPath = (PathTextBox?.Text ?? "").Trim();

        // По умолчанию берём ник из сохранённой настройки
        var nick = NickTextBox?.Text?.Trim() ?? "";

        // Если сохранённый ник некорректен — пробуем взять ник из настроек SA-MP в папке игры
        if (!IsValidNick(NormalizeNick(nick) ?? ""))
        {
            var sampNick = TryReadSampNickname(_playAfterNickGtaPath ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(sampNick))
            {
                nick = sampNick.Trim();
            }
        }

        // The modal field is filled only when both text boxes exist; otherwise it keeps its
        // previous text.
        if (NickModalTextBox != null && NickTextBox != null)
        {
            NickModalTextBox.Text = nick;
        }

        NickModal.Visibility = System.Windows.Visibility.Visible;
        MainRoot.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 12 };

        // Сбрасываем фокус на само окно, чтобы курсор не "прыгал" в поле ника даже на долю секунды
        Keyboard.ClearFocus();
        Focus();
    }

    /// <summary>
    /// Clears the play-after-save flow, so NickModalSave_Click copies the flag before calling this.
    /// </summary>
    private void HideNickModal()
    {
        if (NickModal == null) return;
        _playAfterNickModal = false;
        _playAfterNickGtaPath = null;
        NickModal.Visibility = System.Windows.Visibility.Collapsed;

        if (InstallModal.Visibility == System.Windows.Visibility.Visible ||
            LauncherSettingsModal.Visibility == System.Windows.Visibility.Visible ||
            AlertModal.Visibility == System.Windows.Visibility.Visible ||
            NoInternetModal.Visibility == System.Windows.Visibility.Visible ||
            UpdatePromptModal.Visibility == System.Windows.Visibility.Visible ||
            LauncherSelfUpdateModal.Visibility == System.Windows.Visibility.Visible)
            return;

        MainRoot.Effect = null;
    }

    /// <summary>
    /// An invalid nick keeps the modal open and shows an alert. After a save, Play is queued on the
    /// dispatcher so it runs after UpdatePrimaryButtonState has set the button. Play is pressed
    /// only when the client is installed, needs no update and the button label is exactly "Играть".
    /// </summary>
    private void NickModalSave_Click(object sender, RoutedEventArgs e)
    {
        var wasAfterNick = _playAfterNickModal;

        var nick = NormalizeNick(NickModalTextBox?.Text);
        if (!IsValidNick(nick ?? ""))
        {
            ShowAlert("Неверный ник", "Ник должен быть 3..24 символа и без пробелов.");
            return;
        }

        if (NickTextBox != null)
        {
            NickTextBox.Text = nick;
        }

        SaveSettings();
        HideNickModal();
        UpdatePrimaryButtonState();

        if (wasAfterNick)
        {
            // Exceptions from the queued Play click are swallowed, so a failed launch does not
            // escape the dispatcher callback.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_isInstalled && !_needsUpdate && InstallButton != null)
                    {
                        var label = Convert.ToString(InstallButton.Content);
                        if (label == "Играть")
                        {
                            InstallButton_Click(InstallButton, new RoutedEventArgs());
                        }
                    }
                }
                catch
                {
                }
            }));
        }
    }

    /// <summary>
    /// Choosing later also drops any pending Play, because HideNickModal clears the flag.
    /// </summary>
    private void NickModalLater_Click(object sender, RoutedEventArgs e)
    {
        HideNickModal();
        UpdatePrimaryButtonState();
    }

    /// <summary>
    /// Does nothing without an existing game folder or without the install marker file. The
    /// manifest and library check gets 30 seconds; cancellation, network and parse errors all land
    /// in the catch and only set a status line.
    /// </summary>
    private async Task StartupCheckClientFilesAsync()
    {
        try
        {
            var gtaPath = (PathTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(gtaPath) || !Directory.Exists(gtaPath))
            {
                return;
            }

            // Если клиент не установлен, окно обновления не появляется вообще.
            var isInstalled = File.Exists(Path.Combine(gtaPath, InstallMarkerFileName));
            if (!isInstalled)
            {
                return;
            }

            SetStatus("Проверка файлов клиента...");

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var needsUpdate = await QuickNeedsUpdateAsync(gtaPath, cts.Token);

            // Обновляем флаг, чтобы главная кнопка соответствовала реальному состоянию
            _needsUpdate = needsUpdate;
            UpdatePrimaryButtonState();

            if (needsUpdate)
            {
                ShowUpdatePrompt("Обнаружены недостающие или устаревшие файлы клиента.\n\nВыберите папку с выбранной сборкой или полную версию, затем нажмите «Обновить».");
            }
            else
            {
                SetStatus("Файлы клиента в порядке.");
            }
        }
        catch
        {
            // проверка в фоне не должна ломать запуск
            SetStatus("Не удалось проверить файлы клиента.");
        }
    }

    /// <summary>
    /// Uses the existence-only manifest check, so any present file counts as current whatever its
    /// size. The manifest check runs first and skips the library check when it finds a missing
    /// file.
    /// </summary>
    private static async Task<bool> QuickNeedsUpdateAsync(string installDir, CancellationToken token)
    {
        if (await ManifestHasMissingFilesAsync(ClientManifestUrl, installDir, token))
        {
            return true;
        }

        if (MissingRequiredLibraries(installDir))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when MoonLoader.asi, cleo.asi or SAMPFUNCS.asi is absent, or when none of the three
    /// listed DLLs exists; any one of those DLLs is enough.
    /// </summary>
    private static bool MissingRequiredLibraries(string installDir)
    {
        bool HasAnyFile(string dir, string[] names)
        {
            return names.Any(name => File.Exists(Path.Combine(dir, name)));
        }

        var missingMl = !File.Exists(Path.Combine(installDir, "MoonLoader.asi"));
        var missingCleo = !File.Exists(Path.Combine(installDir, "cleo.asi"));
        var missingSf = !File.Exists(Path.Combine(installDir, "SAMPFUNCS.asi"));
        var missingFix = !HasAnyFile(installDir, new[] { "vorbisFile.dll", "dinput8.dll", "dsound.dll" });

        return missingMl || missingCleo || missingSf || missingFix;
    }

    /// <summary>
    /// A file also counts as outdated here when its length differs from the manifest size, and a
    /// FileInfo failure also counts as needing sync. Returns at the first mismatch.
    /// </summary>
    private static async Task<bool> ManifestNeedsSyncAsync(string manifestUrl, string installDir, CancellationToken token)
    {
        var manifest = await DownloadManifestAsync(manifestUrl, token);

        foreach (var f in manifest.files)
        {
            token.ThrowIfCancellationRequested();
            // Manifest paths use forward slashes; swapping them for backslashes gives
            // Windows-style relative paths under installDir.
            var rel = f.path.Replace("/", "\\");
            var dest = Path.Combine(installDir, rel);

            if (!File.Exists(dest))
            {
                return true;
            }

            try
            {
                var info = new FileInfo(dest);
                if (info.Length != f.size)
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true at the first listed file that does not exist; an empty file list yields false.
    /// </summary>
    private static async Task<bool> ManifestHasMissingFilesAsync(string manifestUrl, string installDir, CancellationToken token)
    {
        var manifest = await DownloadManifestAsync(manifestUrl, token);

        foreach (var f in manifest.files)
        {
            token.ThrowIfCancellationRequested();
            var rel = f.path.Replace("/", "\\");
            var dest = Path.Combine(installDir, rel);

            if (!File.Exists(dest))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the prompt to idle: progress hidden at 0%, buttons shown and enabled, full-client
    /// box unchecked and source controls enabled. It runs both before the prompt is shown and after
    /// an update finishes, so each opening starts clean.
    /// </summary>
    private void ResetUpdatePromptUi()
    {
        RefreshUpdatePromptGamePathText();

        if (UpdatePromptProgressBar != null)
        {
            SetProgressBarValueAnimated(UpdatePromptProgressBar, 0, false);
            // Tag holds the percentage label string and is reset together with the bar value.
            UpdatePromptProgressBar.Tag = "0%";
            UpdatePromptProgressBar.Visibility = System.Windows.Visibility.Collapsed;
        }

        if (UpdatePromptButtonsGrid != null)
        {
            UpdatePromptButtonsGrid.Visibility = System.Windows.Visibility.Visible;
        }

        if (UpdatePromptUpdateButton != null)
        {
            UpdatePromptUpdateButton.IsEnabled = true;
        }

        if (UpdatePromptLaterButton != null)
        {
            UpdatePromptLaterButton.IsEnabled = true;
        }

        if (UpdatePromptFullClientCheckBox != null)
        {
            UpdatePromptFullClientCheckBox.IsEnabled = true;
            UpdatePromptFullClientCheckBox.IsChecked = false;
        }

        SetUpdatePromptSourceControlsEnabled(true);
    }

    /// <summary>
    /// Dimming the grid to 0.55 opacity marks the path controls as locked, for example while the
    /// full client is chosen or an update is running.
    /// </summary>
    private void SetUpdatePromptSourceControlsEnabled(bool enabled)
    {
        if (UpdatePromptSourcePathTextBox != null)
        {
            UpdatePromptSourcePathTextBox.IsEnabled = enabled;
        }

        if (UpdatePromptBrowseButton != null)
        {
            UpdatePromptBrowseButton.IsEnabled = enabled;
        }

        if (UpdatePromptSourcePathGrid != null)
        {
            UpdatePromptSourcePathGrid.Opacity = enabled ? 1.0 : 0.55;
        }
    }

    /// <summary>
    /// Choosing the full client puts the full-client text in the path field and locks the path
    /// controls. Clearing it unlocks them and restores the last build path only if the field still
    /// holds that text and the saved folder exists, so a path typed meanwhile is kept.
    /// </summary>
    private void ApplyUpdateFullClientSelection(bool selected)
    {
        if (selected)
        {
            if (UpdatePromptSourcePathTextBox != null)
            {
                UpdatePromptSourcePathTextBox.Text = GetUpdatePromptFullClientText();
            }

            SetUpdatePromptSourceControlsEnabled(false);
            RefreshUpdatePromptGamePathText();
            return;
        }

        SetUpdatePromptSourceControlsEnabled(true);
        RefreshUpdatePromptGamePathText();

        if (UpdatePromptSourcePathTextBox != null &&
            string.Equals(UpdatePromptSourcePathTextBox.Text?.Trim(), GetUpdatePromptFullClientText(), StringComparison.OrdinalIgnoreCase))
        {
            UpdatePromptSourcePathTextBox.Text = !string.IsNullOrWhiteSpace(_lastSourceBuildPath) && Directory.Exists(_lastSourceBuildPath)
                ? _lastSourceBuildPath
                : string.Empty;
        }
    }

    private void UpdatePromptFullClientCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        ApplyUpdateFullClientSelection(true);
    }

    private void UpdatePromptFullClientCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        ApplyUpdateFullClientSelection(false);
    }

    /// <summary>
    /// The dialog opens in the folder currently typed, unless that is the content root or the
    /// full-client text; then the last remembered build path is used. A start folder is set only
    /// when it exists. A confirmed choice is written to the field and saved at once;
    /// UpdateNow_Click validates it later.
    /// </summary>
    private void UpdatePromptBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Выберите папку с выбранной сборкой",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };

        var current = (UpdatePromptSourcePathTextBox?.Text ?? string.Empty).Trim();
        if (string.Equals(current, ContentRootDir, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(current, GetUpdatePromptFullClientText(), StringComparison.OrdinalIgnoreCase))
        {
            current = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(current))
        {
            current = _lastSourceBuildPath ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
        {
            dialog.InitialDirectory = current;
        }

        if (dialog.ShowDialog() != WinForms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        var selected = dialog.SelectedPath.Trim();
        if (UpdatePromptSourcePathTextBox != null)
        {
            UpdatePromptSourcePathTextBox.Text = selected;
        }

        _lastSourceBuildPath = selected;
        SaveSettings(ContentRootDir);
    }

    /// <summary>
    /// Unless the full client is chosen, the source folder must exist, pass IsValidSampFolder and
    /// must not be the content folder or inside it. Only a folder that passes is remembered. While
    /// InstallOrRepairAsync runs, buttons are hidden and controls locked, and finally resets and
    /// closes the prompt whether the update succeeded or threw.
    /// </summary>
    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        var useFullClient = UpdatePromptFullClientCheckBox != null && UpdatePromptFullClientCheckBox.IsChecked == true;
        var sourceBuildPath = useFullClient ? null : GetUpdatePromptSourceBuildPath();

        if (!useFullClient)
        {
            if (string.IsNullOrWhiteSpace(sourceBuildPath) || !Directory.Exists(sourceBuildPath))
            {
                ShowAlert("Папка не выбрана", "Укажите папку с выбранной сборкой или выберите полную версию.");
                return;
            }

            if (!IsValidSampFolder(sourceBuildPath))
            {
                ShowAlert("Неверная папка", "В выбранной папке не найден samp.exe. Укажите папку с выбранной сборкой.");
                return;
            }

            if (IsSameOrChildPath(sourceBuildPath, ContentRootDir))
            {
                ShowAlert("Неверная папка", "Нельзя выбрать папку внутри content. Укажите отдельную папку с выбранной сборкой.");
                return;
            }

            _lastSourceBuildPath = sourceBuildPath;
            SaveSettings(ContentRootDir);
        }

        try
        {
            if (UpdatePromptProgressBar != null)
            {
                SetProgressBarValueAnimated(UpdatePromptProgressBar, 0, false);
                UpdatePromptProgressBar.Tag = "0%";
                UpdatePromptProgressBar.Visibility = System.Windows.Visibility.Visible;
            }

            if (UpdatePromptButtonsGrid != null)
            {
                UpdatePromptButtonsGrid.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (UpdatePromptUpdateButton != null)
            {
                UpdatePromptUpdateButton.IsEnabled = false;
            }

            if (UpdatePromptLaterButton != null)
            {
                UpdatePromptLaterButton.IsEnabled = false;
            }

            if (UpdatePromptFullClientCheckBox != null)
            {
                UpdatePromptFullClientCheckBox.IsEnabled = false;
            }

            SetUpdatePromptSourceControlsEnabled(false);

            // sourceBuildPath is null when the full client is chosen, so useFullClient tells the
            // installer which source to use.
            await InstallOrRepairAsync(false, true, sourceBuildPath, useFullClient);
            UpdatePrimaryButtonState();
        }
        finally
        {
            ResetUpdatePromptUi();
            HideUpdatePrompt();
        }
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        HideUpdatePrompt();
    }

    private void NoInternetRestart_Click(object sender, RoutedEventArgs e)
    {
        HideNoInternetModal();
        RestartLauncher();
    }

    /// <summary>
    /// Closing this modal sends the window to the tray instead of exiting; live-refresh ticks are
    /// skipped while the window is not visible.
    /// </summary>
    private void NoInternetClose_Click(object sender, RoutedEventArgs e)
    {
        HideNoInternetModal();
        HideToTray();
    }

    /// <summary>
    /// Two stages: a local check that any network interface is up, then a HEAD request to the
    /// client manifest URL with a 4-second timeout. Only a success status counts as online, so a
    /// server that answers with an error status is treated as offline, and any exception means
    /// false.
    /// </summary>
    private static async Task<bool> HasInternetAsync()
    {
        try
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            using var req = new HttpRequestMessage(HttpMethod.Head, ClientManifestUrl);
            using var resp = await http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}

/*
 * Drives installing, repairing and launching the game client from the window. Modal dialogs
 * collect either a source build folder or the full-version choice, and then InstallOrRepairAsync
 * or InstallFullVersionAsync fills ContentRootDir. Each install downloads manifests, optionally
 * clears content, totals the work bytes, opens a progress session, copies or syncs files with byte
 * offsets into that session, and then marks the folder installed and saves settings. The handlers
 * share _isBusy, _isInstalled, _needsUpdate, _pendingRepair, _lastSourceBuildPath and _cts. Every
 * modal close removes the background blur only when no other modal is still visible.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace ObreRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prepares the shared install modal for either install or repair, and records the mode in
        /// _pendingRepair, which ModalInstall_Click and LauncherChangePath_Click read later.
        /// </summary>
        private void OpenInstallModal(bool repair)
        {
            _pendingRepair = repair;

            InstallModal.Visibility = Visibility.Visible;
            // The blur stays on MainRoot until CloseInstallModal finds no other modal open.
            MainRoot.Effect = new BlurEffect { Radius = 12 };

            FullClientPanel.Visibility = Visibility.Visible;
            if (FullClientCheckBox != null)
            {
                // In repair mode the full-client option is locked off, because repair only works
                // on existing content. For example, repair=false with _preferFullClient=true
                // leaves it enabled and checked, while repair=true leaves it disabled and
                // unchecked.
                FullClientCheckBox.IsEnabled = !repair;
                FullClientCheckBox.IsChecked = !repair && _preferFullClient;
            }

            if (ModalTitleText != null)
            {
                ModalTitleText.Text = repair
                    ? "Проверка файлов"
                    : "Установка ObreRia";
            }

            if (ModalSubtitleText != null)
            {
                ModalSubtitleText.Text = repair
                    ? "Будут проверены установленные файлы игры."
                    : "Выберите папку с выбранной сборкой для установки клиента.";
            }

            if (ModalInstallButton != null)
                ModalInstallButton.Content = repair ? "Проверить" : "Установить";

            StatusText.Text = repair
                ? "Подготовка к проверке файлов."
                : "Выберите папку с выбранной сборкой.";

            // Runs after all texts are set, so the path boxes are refreshed against the final
            // state.
            RefreshGamePathTextBoxes();
        }

        private void FullClientHelp_Click(object sender, RoutedEventArgs e)
        {
            ShowAlert(
                "Полная версия Quavotix DeathMatch",
                "Полная версия Quavotix DeathMatch предназначена для быстрой и удобной установки клиента с официальной конфигурацией проекта.\n\nРекомендуется для пользователей, которым требуется готовая игровая версия с актуальными файлами Quavotix DeathMatch и дальнейшей поддержкой через лаунчер."
            );
        }

        /// <summary>
        /// Keeps both path boxes in step with the full-client choice. Selecting it puts the
        /// placeholder text from GetUpdatePromptFullClientText into both boxes. Deselecting
        /// replaces only a box that still shows ContentRootDir or that placeholder, so a folder the
        /// user picked, such as D:\build, is left as it is.
        /// </summary>
        private void ApplyFullClientSelection(bool selected)
        {
            if (selected)
            {
                if (PathTextBox != null)
                    PathTextBox.Text = GetUpdatePromptFullClientText();

                if (LauncherPathTextBox != null)
                    LauncherPathTextBox.Text = GetUpdatePromptFullClientText();

                RefreshGamePathTextBoxes();
                return;
            }

            // Falls back to an empty box when the remembered source folder is unset or no longer
            // exists on disk.
            var restoredPath = !string.IsNullOrWhiteSpace(_lastSourceBuildPath) && Directory.Exists(_lastSourceBuildPath)
                ? _lastSourceBuildPath!
                : string.Empty;

            if (PathTextBox != null)
            {
                var currentMainPath = PathTextBox.Text?.Trim();
                // The comparison ignores case, so a box holding the content path in different
                // letter case is still treated as not user-chosen.
                if (string.Equals(currentMainPath, ContentRootDir, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(currentMainPath, GetUpdatePromptFullClientText(), StringComparison.OrdinalIgnoreCase))
                {
                    PathTextBox.Text = restoredPath;
                }
            }

            if (LauncherPathTextBox != null)
            {
                var currentLauncherPath = LauncherPathTextBox.Text?.Trim();
                if (string.Equals(currentLauncherPath, ContentRootDir, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(currentLauncherPath, GetUpdatePromptFullClientText(), StringComparison.OrdinalIgnoreCase))
                {
                    LauncherPathTextBox.Text = restoredPath;
                }
            }

            RefreshGamePathTextBoxes();
        }

        private void FullClientCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ApplyFullClientSelection(true);
        }

        private void FullClientCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ApplyFullClientSelection(false);
        }

        private void FullClientSettingsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The preference field is set before ApplyFullClientSelection and SaveSettings run, so
            // both see the new value.
            _preferFullClient = true;
            ApplyFullClientSelection(true);
            SaveSettings(ContentRootDir);
        }

        private void FullClientSettingsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Same order as the Checked handler: the field first, then the box update, then the
            // save.
            _preferFullClient = false;
            ApplyFullClientSelection(false);
            SaveSettings(ContentRootDir);
        }

        /// <summary>
        /// Installs the full version in a fixed order: download all three manifests, optionally
        /// clear content, total the work bytes, then run the full sync, the libraries and the
        /// client sync against one progress session. Progress offsets chain, so with full=500,
        /// libs=0 and client=20 the session total is 520 and the client reports from 500.
        /// Exceptions pass to the caller after the finally block clears the busy and transfer
        /// state.
        /// </summary>
        private async Task InstallFullVersionAsync(Action<bool> setBusy, CancellationToken token, bool resetContentBeforeInstall = false)
        {
            setBusy?.Invoke(true);
            // Both folders are created before any manifest work, so later size checks and syncs
            // have a target even on a first run.
            Directory.CreateDirectory(LauncherBaseDir);
            Directory.CreateDirectory(ContentRootDir);

            try
            {
                BindUiToInstalledContent();
                SetStatus("Устанавливается игра");

                // One HttpClient is shared by all three sync steps and disposed when the try block
                // ends.
                using var http = new HttpClient();
                var fullManifest = await DownloadManifestAsync(FullManifestUrl, token);
                var libsManifest = await DownloadManifestAsync(LibsManifestUrl, token);
                var clientManifest = await DownloadManifestAsync(ClientManifestUrl, token);

                // Clearing happens only after all manifests downloaded, so a failed download
                // leaves existing content untouched.
                if (resetContentBeforeInstall)
                {
                    SetStatus("Очищается папка content");
                    await ClearDirectoryContentsAsync(ContentRootDir, token);
                }

                var fullBytes = await CalculateManifestWorkBytesAsync(fullManifest, ContentRootDir, token);
                // Library bytes count toward the total only when libraries are missing; otherwise
                // they add 0 and the client offset equals fullBytes.
                var libsBytes = MissingRequiredLibraries(ContentRootDir)
                    ? await CalculateManifestWorkBytesAsync(libsManifest, ContentRootDir, token)
                    : 0L;
                var clientBytes = await CalculateManifestWorkBytesAsync(clientManifest, ContentRootDir, token);

                BeginInstallProgressSession(fullBytes + libsBytes + clientBytes);

                await SyncManifestToDirectoryAsync(fullManifest, ContentRootDir, http, token, "Устанавливается игра");
                // The libraries step reports progress starting at fullBytes, right after the full
                // sync's share.
                await EnsureRequiredLibrariesAsync(http, token, libsManifest, offset: fullBytes);
                await SyncManifestToDirectoryAsync(clientManifest, ContentRootDir, http, token, "Устанавливается клиент", forceBaseToSourceBuild: false, byteBase: fullBytes + libsBytes);

                EndInstallProgressSession();
                // The install marker is written only after all three steps succeeded; SaveSettings
                // and the button state follow it.
                MarkInstalled(ContentRootDir);
                _isInstalled = true;
                SaveSettings(ContentRootDir);
                UpdatePrimaryButtonState();
                ShowAlert("Готово", "Полная версия установлена в:\n" + ContentRootDir);
            }
            finally
            {
                setBusy?.Invoke(false);
                _isTransferActive = false;
                // Any exception from the dispatcher call is ignored, so the rest of the finally
                // cleanup is never skipped.
                try { Dispatcher.Invoke(() => CancelButton.IsEnabled = false); } catch { }
            }
        }

        /// <summary>
        /// Starts a full-version install from a button. EnableUi sets _isBusy, so the no-op setBusy
        /// callback is enough. The install runs with CancellationToken.None and is not tied to
        /// _cts. Failures are reported with the FullClientInstallFailed code.
        /// </summary>
        private async void FullClientDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            try
            {
                EnableUi(false);
                await InstallFullVersionAsync(_ => { }, CancellationToken.None, resetContentBeforeInstall: false);
            }
            catch (Exception ex)
            {
                ShowErrorCode(ex, ErrorCodes.FullClientInstallFailed);
            }
            finally
            {
                EnableUi(true);
            }
        }

        private void FullClientDownloadFromSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings button reuses the same handler, including its _isBusy guard.
            FullClientDownload_Click(sender, e);
        }


        /// <summary>
        /// Hides the install modal and drops the blur only when none of the five other modals is
        /// visible, so closing one layer does not unblur a window that still has another dialog on
        /// top.
        /// </summary>
        private void CloseInstallModal()
        {
            InstallModal.Visibility = Visibility.Collapsed;

            if (AlertModal.Visibility != Visibility.Visible &&
                LauncherSettingsModal.Visibility != Visibility.Visible &&
                UpdatePromptModal.Visibility != Visibility.Visible &&
                ConfirmModal.Visibility != Visibility.Visible &&
                NoInternetModal.Visibility != Visibility.Visible)
            {
                MainRoot.Effect = null;
            }
        }

        /// <summary>
        /// Fills the settings path box by priority: the currently selected source path, else the
        /// remembered source folder if it still exists, else empty.
        /// </summary>
        private void OpenLauncherSettingsModal()
        {
            if (LauncherPathTextBox != null)
            {
                var selectedPath = GetSelectedSourceBuildPath();
                LauncherPathTextBox.Text = !string.IsNullOrWhiteSpace(selectedPath)
                    ? selectedPath
                    : !string.IsNullOrWhiteSpace(_lastSourceBuildPath) && Directory.Exists(_lastSourceBuildPath)
                        ? _lastSourceBuildPath
                        : string.Empty;
            }

            RefreshGamePathTextBoxes();

            LauncherSettingsModal.Visibility = Visibility.Visible;
            MainRoot.Effect = new BlurEffect { Radius = 12 };
        }

        /// <summary>
        /// Mirrors CloseInstallModal, but checks the install modal instead of the settings modal.
        /// </summary>
        private void CloseLauncherSettingsModal()
        {
            LauncherSettingsModal.Visibility = Visibility.Collapsed;

            if (InstallModal.Visibility != Visibility.Visible &&
                AlertModal.Visibility != Visibility.Visible &&
                UpdatePromptModal.Visibility != Visibility.Visible &&
                ConfirmModal.Visibility != Visibility.Visible &&
                NoInternetModal.Visibility != Visibility.Visible)
            {
                MainRoot.Effect = null;
            }
        }

        private void LauncherSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenLauncherSettingsModal();
        }

        private void LauncherSettingsClose_Click(object sender, RoutedEventArgs e)
        {
            CloseLauncherSettingsModal();
        }

        /// <summary>
        /// Lets the user pick a source build folder from settings. The dialog title depends on
        /// _pendingRepair. The start folder skips the content path and the placeholder, then falls
        /// back to _lastSourceBuildPath, and it is used only if it exists.
        /// </summary>
        private void LauncherChangePath_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = _pendingRepair
                    ? "Будут проверены установленные файлы игры"
                    : "Выберите папку с выбранной сборкой",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            var current = (PathTextBox.Text ?? "").Trim();
            if (string.Equals(current, ContentRootDir, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(current, GetUpdatePromptFullClientText(), StringComparison.OrdinalIgnoreCase))
                current = string.Empty;

            if (string.IsNullOrWhiteSpace(current))
                current = _lastSourceBuildPath ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
                dlg.InitialDirectory = current;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                var selectedPath = dlg.SelectedPath.Trim();
                PathTextBox.Text = selectedPath;
                if (LauncherPathTextBox != null)
                    LauncherPathTextBox.Text = selectedPath;

                // A folder inside installed content is never remembered as the source build.
                if (!IsInstalledContentPath(selectedPath))
                    _lastSourceBuildPath = selectedPath;

                RefreshGamePathTextBoxes();

                // An installed-content path is saved as is; any other choice saves ContentRootDir,
                // which keeps the content folder as the stored game path.
                SaveSettings(IsInstalledContentPath(selectedPath) ? selectedPath : ContentRootDir);
                // The installed flag is re-read from the marker file in ContentRootDir rather than
                // from the chosen folder.
                _isInstalled = System.IO.File.Exists(Path.Combine(ContentRootDir, InstallMarkerFileName));
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Closes settings first so the confirm dialog is the only modal shown; the request goes
        /// out as ConfirmAction.ResetLauncher, and PerformResetLauncher does the deletion.
        /// </summary>
        private void LauncherReset_Click(object sender, RoutedEventArgs e)
        {
            CloseLauncherSettingsModal();
            ShowConfirm(
                "Сброс настроек",
                "Вы точно хотите сбросить настройки лаунчера?",
                "Сбросить",
                ConfirmAction.ResetLauncher
            );
        }

        /// <summary>
        /// Deletes all per-user data recursively. Any failure, such as a file in use, is ignored
        /// and the restart still happens.
        /// </summary>
        private void PerformResetLauncher()
        {
            try
            {
                if (Directory.Exists(UserDataRoot))
                    Directory.Delete(UserDataRoot, recursive: true);
            }
            catch { }

            RestartLauncher();
        }

        /// <summary>
        /// Starts a new instance of the current executable through the shell and then shuts this
        /// one down. If the path is missing or the start fails, the application still shuts down.
        /// </summary>
        private void RestartLauncher()
        {
            try
            {
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe) && System.IO.File.Exists(exe))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exe,
                        UseShellExecute = true
                    });
                }
            }
            catch { }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Same flow as LauncherChangePath_Click: choose a start folder, update both path boxes,
        /// remember non-content folders, save, and recompute _isInstalled, but with a fixed dialog
        /// title.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Выберите папку с выбранной сборкой",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            var current = (PathTextBox.Text ?? "").Trim();
            if (string.Equals(current, ContentRootDir, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(current, GetUpdatePromptFullClientText(), StringComparison.OrdinalIgnoreCase))
                current = string.Empty;

            if (string.IsNullOrWhiteSpace(current))
                current = _lastSourceBuildPath ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
                dlg.InitialDirectory = current;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                var selectedPath = dlg.SelectedPath.Trim();
                PathTextBox.Text = selectedPath;
                if (LauncherPathTextBox != null)
                    LauncherPathTextBox.Text = selectedPath;

                if (!IsInstalledContentPath(selectedPath))
                    _lastSourceBuildPath = selectedPath;

                RefreshGamePathTextBoxes();

                SaveSettings(IsInstalledContentPath(selectedPath) ? selectedPath : ContentRootDir);
                _isInstalled = System.IO.File.Exists(Path.Combine(ContentRootDir, InstallMarkerFileName));
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Normalizes and caps the nickname at 24 characters. Writing the box again raises
        /// TextChanged a second time; that pass finds the text unchanged and stops. For example, a
        /// 30-character nick becomes 24 on the first pass, and the second pass only saves.
        /// </summary>
        private void NickTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var nick = NormalizeNick(NickTextBox?.Text);
            if (nick != null && nick.Length > 24)
                nick = nick.Substring(0, 24);

            if (NickTextBox != null && nick != null && NickTextBox.Text != nick)
                NickTextBox.Text = nick;

            // Programmatic fills can set _suppressSettingsSave so that loading settings does not
            // save them back.
            if (_suppressSettingsSave) return;
            SaveSettings();
        }

        /// <summary>
        /// Chooses among three paths. An installed client that needs an update shows the update
        /// prompt. An installed, current client checks the nickname, runs a quick file check and
        /// launches. A client that is not installed installs at once when a valid source folder is
        /// selected, or otherwise opens the install modal.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            if (_isInstalled)
            {
                if (_needsUpdate)
                {
                    ShowUpdatePrompt("Обнаружены недостающие или устаревшие файлы клиента.\n\nВыберите папку с выбранной сборкой или полную версию, затем нажмите «Обновить».");
                    SetStatus("Требуется обновление клиента.");
                    return;
                }

                var uiNick = NormalizeNick(NickTextBox?.Text);
                // A null nickname is validated as an empty string, so it opens the nickname modal
                // instead of launching.
                if (!IsValidNick(uiNick ?? ""))
                {
                    ShowNickModal();
                    return;
                }

                try
                {
                    EnableUi(false);
                    SetStatus("Проверка файлов клиента перед запуском...");

                    BindUiToInstalledContent();
                    // The pre-launch check is capped at 30 seconds. A timeout during a request
                    // throws TaskCanceledException, which the catch below reports as 0x000302;
                    // one between requests throws OperationCanceledException, reported as 0x000500.
                    using var launchCheckCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    if (await QuickNeedsUpdateAsync(ContentRootDir, launchCheckCts.Token))
                    {
                        // A failed quick check sets _needsUpdate, so the next click goes straight
                        // to the update prompt without re-checking.
                        _needsUpdate = true;
                        UpdatePrimaryButtonState();
                        ShowUpdatePrompt("Обнаружены недостающие или устаревшие файлы клиента.\n\nВыберите папку с выбранной сборкой или полную версию, затем нажмите «Обновить».");
                        SetStatus("Требуется обновление клиента.");
                        return;
                    }

                    SetStatus("Подготавливаю запуск...");

                    // The nickname is written into the client only when it is not blank.
                    if (!string.IsNullOrWhiteSpace(uiNick))
                        TryWriteSampNickname(uiNick);

                    await StartGameAndMonitorAsync(ContentRootDir);
                }
                catch (Exception ex)
                {
                    ShowErrorCode(ex, ErrorCodes.GameStartFailed);
                }
                finally
                {
                    EnableUi(true);
                }

                return;
            }

            // Reached only when not installed; an existing selected folder skips the modal.
            var sourceBuildPath = GetSelectedSourceBuildPath();
            if (!string.IsNullOrWhiteSpace(sourceBuildPath) && Directory.Exists(sourceBuildPath))
            {
                await InstallOrRepairAsync(isRepair: false);
                return;
            }

            OpenInstallModal(repair: false);
        }

        /// <summary>
        /// Always opens the modal in repair mode; the actual check starts later from
        /// ModalInstall_Click through a confirm dialog.
        /// </summary>
        private async void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            OpenInstallModal(repair: true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancellation is cooperative: InstallOrRepairAsync catches the resulting
            // OperationCanceledException and reports it as a user cancel.
            _cts?.Cancel();
            SetStatus("Отменяю текущую операцию...");
        }

        /// <summary>
        /// Repair asks for confirmation with ConfirmAction.RepairCheck before any work, while
        /// install starts at once.
        /// </summary>
        private async void ModalInstall_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingRepair)
            {
                CloseInstallModal();
                ShowConfirm(
                    "Подтверждение",
                    "Вы точно хотите проверить файлы? Это может занять некоторое время.",
                    "Проверить",
                    ConfirmAction.RepairCheck
                );
                return;
            }

            CloseInstallModal();
            await InstallOrRepairAsync(isRepair: false);
        }

        private void ModalCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseInstallModal();
        }

        /// <summary>
        /// Runs an install from a source folder, a full-version install or a repair of existing
        /// content. The speed and progress fields are reset first, so figures from an earlier run
        /// do not leak in. A cancel ends with a status message only; other errors are logged and
        /// shown with ClientDownloadFailed, and the UI is always re-enabled.
        /// </summary>
        private async Task InstallOrRepairAsync(bool isRepair, bool resetContentBeforeInstall = false, string? sourceBuildPathOverride = null, bool useFullVersionOverride = false)
        {
            _cancelAllowed = !isRepair;
            _isTransferActive = false;
            _speedWatch.Reset();
            _speedLastBytes = 0;
            _speedLastUiUpdateUtc = DateTime.MinValue;
            _smoothedBytesPerSec = 0;
            SetProgressInfo(string.Empty);
            CancelButton.IsEnabled = false;

            // A non-empty override, after NormalizeSourceBuildPath, wins over the folder chosen in
            // the UI.
            var sourceBuildPath = NormalizeSourceBuildPath(sourceBuildPathOverride) ?? GetSelectedSourceBuildPath();
            var targetPath = ContentRootDir;

            try
            {
                EnableUi(false);
                UpdateProgress(0);

                // Without internet the method returns before creating folders or replacing _cts.
                if (!await HasInternetAsync())
                {
                    ShowNoInternetModal();
                    SetStatus("Нет подключения к интернету.");
                    return;
                }

                Directory.CreateDirectory(LauncherBaseDir);
                Directory.CreateDirectory(targetPath);
                BindUiToInstalledContent();

                // Any earlier operation holding the old token is cancelled before a new source is
                // created for this run.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();

                using var http = new HttpClient();

                // Repair never takes the full-version path. The full-version method itself writes
                // the marker and saves settings, so only _needsUpdate is cleared here.
                if (!isRepair && (useFullVersionOverride || FullClientCheckBox?.IsChecked == true))
                {
                    await InstallFullVersionAsync(_ => { }, _cts.Token, resetContentBeforeInstall: resetContentBeforeInstall);
                    _needsUpdate = false;
                    SetStatus("Полная версия установлена.");
                    return;
                }

                Manifest libsManifest;
                Manifest clientManifest;
                long copyBytes;
                long libsBytes;
                long clientBytes;

                if (!isRepair)
                {
                    // Checks run in order: the folder exists, it contains the expected executable,
                    // it is not inside content (copying content into itself), and content is
                    // writable.
                    if (string.IsNullOrWhiteSpace(sourceBuildPath) || !Directory.Exists(sourceBuildPath))
                    {
                        ShowAlert("Папка не выбрана", "Укажите папку с выбранной сборкой.");
                        SetStatus("Папка с выбранной сборкой не выбрана.");
                        return;
                    }

                    if (!IsValidSampFolder(sourceBuildPath))
                    {
                        ShowAlert("Неверная папка", "В выбранной папке не найден samp.exe. Укажите папку с выбранной сборкой.");
                        SetStatus("Выбрана неверная папка с выбранной сборкой.");
                        return;
                    }

                    if (IsSameOrChildPath(sourceBuildPath, targetPath))
                    {
                        ShowAlert("Неверная папка", "Нельзя выбрать папку внутри content. Укажите отдельную папку с выбранной сборкой.");
                        SetStatus("Выбрана неверная папка с выбранной сборкой.");
                        return;
                    }

                    // The source is remembered once it passes the path checks, even if the write
                    // check that follows fails.
                    _lastSourceBuildPath = sourceBuildPath;

                    if (!CanWriteToFolder(targetPath))
                    {
                        ShowAlert("Недостаточно прав", "Нет прав на запись в папку игры.\n\nЗапустите лаунчер от имени администратора или перенесите его в папку вне Program Files.");
                        SetStatus("Недостаточно прав на запись.");
                        return;
                    }

                    libsManifest = await DownloadManifestAsync(LibsManifestUrl, _cts.Token);
                    clientManifest = await DownloadManifestAsync(ClientManifestUrl, _cts.Token);

                    // The copy share of progress is the full size of the source folder, taken
                    // before any clearing.
                    copyBytes = CalculateDirectorySize(sourceBuildPath);

                    if (resetContentBeforeInstall)
                    {
                        SetStatus("Очищается папка content");
                        await ClearDirectoryContentsAsync(targetPath, _cts.Token);
                    }

                    // Offsets chain as in the full install: with copy=800, libs=50 and client=30,
                    // the session total is 880, libraries report from 800 and the client from 850.
                    libsBytes = MissingRequiredLibraries(targetPath)
                        ? await CalculateManifestWorkBytesAsync(libsManifest, targetPath, _cts.Token)
                        : 0L;

                    clientBytes = await CalculateManifestWorkBytesAsync(clientManifest, targetPath, _cts.Token);

                    BeginInstallProgressSession(copyBytes + libsBytes + clientBytes);

                    SetStatus("Устанавливается игра");
                    // _isTransferActive is true only for the copy, and the finally block resets it
                    // even when the copy throws.
                    _isTransferActive = true;
                    try
                    {
                        await CopyDirectoryAsync(sourceBuildPath, targetPath, _cts.Token, UpdateProgressCopyEstimate);
                    }
                    finally
                    {
                        _isTransferActive = false;
                    }

                    await EnsureRequiredLibrariesAsync(
                        http,
                        _cts.Token,
                        libsManifest,
                        offset: copyBytes,
                        baseForHashCheck: targetPath);

                    await SyncManifestToDirectoryAsync(
                        clientManifest,
                        targetPath,
                        http,
                        _cts.Token,
                        isRepair ? "Проверяются файлы клиента" : "Устанавливается клиент",
                        forceBaseToSourceBuild: false,
                        byteBase: copyBytes + libsBytes);
                }
                else
                {
                    // Repair requires the marker file; without it the user is told nothing is
                    // installed.
                    if (!Directory.Exists(targetPath) || !System.IO.File.Exists(Path.Combine(targetPath, InstallMarkerFileName)))
                    {
                        ShowAlert("Клиент не установлен", "Установленные файлы игры не найдены.");
                        SetStatus("Файлы игры не найдены.");
                        return;
                    }

                    libsManifest   = await DownloadManifestAsync(LibsManifestUrl, _cts.Token);
                    clientManifest = await DownloadManifestAsync(ClientManifestUrl, _cts.Token);

                    libsBytes   = MissingRequiredLibraries(targetPath)
                        ? await CalculateManifestWorkBytesAsync(libsManifest, targetPath, _cts.Token)
                        : 0L;
                    clientBytes = await CalculateManifestWorkBytesAsync(clientManifest, targetPath, _cts.Token);

                    // Repair has no copy step, so libraries start at offset 0 and the client
                    // starts at libsBytes.
                    BeginInstallProgressSession(libsBytes + clientBytes);

                    await EnsureRequiredLibrariesAsync(
                        http,
                        _cts.Token,
                        libsManifest,
                        offset: 0,
                        baseForHashCheck: targetPath);

                    await SyncManifestToDirectoryAsync(
                        clientManifest,
                        targetPath,
                        http,
                        _cts.Token,
                        isRepair ? "Проверяются файлы клиента" : "Устанавливается клиент",
                        forceBaseToSourceBuild: false,
                        byteBase: libsBytes);
                }

                // For a fresh install the marker is written only after every step succeeded, so an
                // interrupted install leaves no marker behind.
                MarkInstalled(targetPath);
                SaveSettings(targetPath);
                _isInstalled = true;
                _needsUpdate = false;
                UpdatePrimaryButtonState();

                EndInstallProgressSession();
                // Progress is forced to 100 after the session ends, whatever the last reported
                // byte count was.
                UpdateProgress(100);
                SetProgressInfo(string.Empty);
                SetStatus(isRepair ? "Проверка завершена." : "Установка завершена.");
            }
            catch (OperationCanceledException)
            {
                SetStatus("Операция была отменена пользователем.");
                Log("CANCELLED");
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка установки.");
                Log("ERROR: " + ex);
                ShowErrorCode(ex, ErrorCodes.ClientDownloadFailed);
            }
            finally
            {
                EnableUi(true);
            }
        }

        /// <summary>
        /// Looks only directly in the folder for the fixed executable name; subfolders are not
        /// searched.
        /// </summary>
        private static bool IsValidSampFolder(string path)
        {
            return System.IO.File.Exists(Path.Combine(path, "samp.exe"));
        }

        /// <summary>
        /// Probes write access by creating and deleting a uniquely named temp file. Any exception,
        /// including a missing folder, yields false.
        /// </summary>
        private static bool CanWriteToFolder(string folder)
        {
            try
            {
                var test = Path.Combine(folder, $".__quavotix_write_test_{Guid.NewGuid():N}.tmp");
                System.IO.File.WriteAllText(test, "test", Encoding.UTF8);
                System.IO.File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends a trailing separator to both full paths, so C:\game\content2 is not treated as
        /// inside C:\game\content, while C:\game\content\x is. Any path error yields false.
        /// </summary>
        private static bool IsSameOrChildPath(string candidatePath, string parentPath)
        {
            try
            {
                var c = Path.GetFullPath(candidatePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var p = Path.GetFullPath(parentPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws unless the target resolves exactly to ContentRootDir and its last segment is
        /// named content; both conditions must hold before anything is deleted.
        /// </summary>
        private static void EnsureSafeContentDirectory(string targetDir)
        {
            var normalized = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var expected = Path.GetFullPath(ContentRootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(normalized), "content", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Защитная проверка не дала очистить папку: " + targetDir);
            }
        }

        /// <summary>
        /// Sets every file and directory under the path to Normal attributes, so that a read-only
        /// entry does not make the recursive delete fail. Directories are ordered by path length,
        /// longest first.
        /// </summary>
        private static void ResetAttributesRecursive(string path)
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.SetAttributes(path, FileAttributes.Normal);
                return;
            }

            if (!Directory.Exists(path))
                return;

            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                System.IO.File.SetAttributes(file, FileAttributes.Normal);

            foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                new DirectoryInfo(dir).Attributes = FileAttributes.Normal;

            new DirectoryInfo(path).Attributes = FileAttributes.Normal;
        }

        /// <summary>
        /// Empties the content folder but keeps the folder itself. The guard runs first, then the
        /// folder is recreated if missing. Top-level files are deleted before subfolders on a
        /// thread-pool thread. The token is checked before each entry, so a cancel can leave the
        /// folder partly cleared.
        /// </summary>
        private async Task ClearDirectoryContentsAsync(string targetDir, CancellationToken token)
        {
            EnsureSafeContentDirectory(targetDir);
            Directory.CreateDirectory(targetDir);

            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                foreach (var file in Directory.EnumerateFiles(targetDir))
                {
                    token.ThrowIfCancellationRequested();
                    System.IO.File.SetAttributes(file, FileAttributes.Normal);
                    System.IO.File.Delete(file);
                }

                foreach (var dir in Directory.EnumerateDirectories(targetDir))
                {
                    token.ThrowIfCancellationRequested();
                    ResetAttributesRecursive(dir);
                    Directory.Delete(dir, recursive: true);
                }
            }, token);
        }

        /// <summary>
        /// _isBusy mirrors the disabled state, so click handlers that check it return early while
        /// work runs.
        /// </summary>
        private void EnableUi(bool enabled)
        {
            _isBusy = !enabled;

            InstallButton.IsEnabled = enabled;
            CheckButton.IsEnabled = enabled;

            // Cancel is offered only while the UI is disabled and a download is in progress.
            CancelButton.IsEnabled = !enabled && _isDownloading;

            if (ModalBrowseButton != null) ModalBrowseButton.IsEnabled = enabled;
            if (ModalInstallButton != null) ModalInstallButton.IsEnabled = enabled;
            if (ModalCancelButton != null) ModalCancelButton.IsEnabled = enabled;

            if (UpdatePromptUpdateButton != null) UpdatePromptUpdateButton.IsEnabled = enabled;
            if (UpdatePromptLaterButton != null) UpdatePromptLaterButton.IsEnabled = enabled;
            if (UpdatePromptFullClientCheckBox != null) UpdatePromptFullClientCheckBox.IsEnabled = enabled;
            // The prompt's browse button stays disabled while its full-client option is checked,
            // since no folder is needed then.
            if (UpdatePromptBrowseButton != null) UpdatePromptBrowseButton.IsEnabled = enabled && (UpdatePromptFullClientCheckBox?.IsChecked != true);
        }

        /// <summary>
        /// Adds an ellipsis unless the text already ends with an ellipsis or with . ! or ?. For
        /// example, "Готово" becomes "Готово..." and "Ошибка." stays the same; blank or null text
        /// gives an empty string.
        /// </summary>
        private static string FormatStatusForUi(string? text)
        {
            var raw = (text ?? string.Empty).Trim();
            if (raw.Length == 0)
                return string.Empty;

            if (raw.EndsWith("...") || raw.EndsWith("…") || raw.EndsWith(".") || raw.EndsWith("!") || raw.EndsWith("?"))
                return raw;

            return raw + "...";
        }

        private void SetStatus(string text)
        {
            var ui = FormatStatusForUi(text);
            // The formatted text is marshalled through Dispatcher.Invoke, so SetStatus can be
            // called from thread-pool continuations as well as from the UI thread.
            Dispatcher.Invoke(() => StatusText.Text = ui);
        }
    }
}

/*
 * Drives the launcher window's news tiles, online-player badge, modal overlays, Windows autostart
 * and component installation. News JSON is fetched or passed in, parsed into four fixed slots with
 * images downloaded one by one, and the results replace the NewsItems collection in one dispatcher
 * call. Alert, confirm and drivers overlays share a single blur effect on MainRoot, so each closer
 * removes it only when no other overlay it checks is still visible. A confirm dialog stores its
 * action in _pendingConfirmAction, and ConfirmOk_Click reads and runs it. Exceptions are turned
 * into error codes by MapExceptionToCode and shown through ShowErrorCode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ObreRia;

public partial class MainWindow
{
    /// <summary>
    /// Takes the link from the bound NewsItem, and from the button's Tag only when that link is
    /// blank. A missing or unparsable link gets an informational alert, not an error code. Any
    /// other exception is logged and shown with the unknown error code.
    /// </summary>
    private void NewsTile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not System.Windows.Controls.Button b) return;

            // The null-conditional gives null when DataContext is not a NewsItem, so the Tag
            // fallback is tried.
            var link = (b.DataContext as NewsItem)?.Link;
            if (string.IsNullOrWhiteSpace(link))
                link = Convert.ToString(b.Tag);

            link = link?.Trim();
            if (string.IsNullOrWhiteSpace(link))
            {
                ShowAlert("Информация", "Ссылка для этой новости не задана.");
                return;
            }

            var url = link;
            if (!url.Contains("://", StringComparison.Ordinal))
                url = "https://" + url;

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                ShowAlert("Информация", "Некорректная ссылка для этой новости.");
                return;
            }

            // На Windows 7/некоторых конфигурациях UseShellExecute может возвращать ERROR_FILE_NOT_FOUND.
            // Делаем два способа, чтобы открывало всегда.
            try
            {
                // Only an exception from this start sends control to the cmd fallback. Neither
                // process is awaited.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                // The empty quoted string fills start's window-title argument, so the quoted URL
                // after it is opened as the target rather than taken as a title. An exception here
                // reaches the outer catch.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd",
                    Arguments = "/c start \"\" \"" + uri.AbsoluteUri + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }

            // Reached only after one of the two starts returned without throwing.
            Log("NEWS OPEN: " + uri.AbsoluteUri);

            // Убираем фокус с плитки (иначе визуально остаётся "активный" hover/focus).
            System.Windows.Input.Keyboard.ClearFocus();
            Focus();
        }
        catch (Exception ex)
        {
            Log("Новости: не удалось открыть ссылку — " + ex.Message);
            ShowErrorCode(ErrorCodes.Unknown);
        }
    }
    /// <summary>
    /// Fetches the news JSON from NewsApiUrl and fills four slots, each starting as a placeholder
    /// tile. An item writes to index slot-1, so a later item with the same slot number overwrites
    /// an earlier one. On any network, time-out or parse failure, control goes to the catch, which
    /// only logs. The tiles already shown stay as they are, because the collection is replaced only
    /// at the very end.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            // По умолчанию — 4 заглушки (чтобы всегда были плитки)
            var result = new NewsItem[4];
            for (int i = 0; i < 4; i++)
                result[i] = new NewsItem { Title = "Новостей нет!", Image = DefaultNewsImage };

            // A request that runs past six seconds surfaces as TaskCanceledException and lands in
            // the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var json = await http.GetStringAsync(NewsApiUrl);
            // Stored before parsing, so the trimmed response text is kept even when the parse
            // below throws.
            _lastApiJson = json.Trim();

            using var doc = JsonDocument.Parse(json);
            // A root with no "items" array leaves all four placeholders, and they still replace
            // the current tiles.
            if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) continue;

                    // GetInt returns 0 when no name yields an integer, so such items fail the
                    // range check. For example, "slot":"3" fills index 2, while "slot":5 is
                    // skipped.
                    int slot = GetInt(it, "slot", "Slot");
                    if (slot < 1 || slot > 4) continue;

                    // GetBool falls back to true, so an item with no readable flag is shown.
                    bool isActive = GetBool(it, "isActive", "is_active", "IsActive");
                    if (!isActive)
                    {
                        // An explicitly inactive item resets its slot, which also clears an
                        // earlier item in the same array that used that slot.
                        result[slot - 1] = new NewsItem { Title = "Новостей нет!", Image = DefaultNewsImage, Link = null };
                        continue;
                    }

                    var title = GetString(it, "title", "Title")?.Trim();
                    if (string.IsNullOrWhiteSpace(title))
                        title = "Новостей нет!";

                    var imagePath = GetString(it, "imageUrl", "image_url", "ImageUrl");
                    var linkUrl = GetString(it, "linkUrl", "link_url", "LinkUrl");

                    // Images are awaited one after another inside the loop, so the total wait
                    // grows with the number of items. A failed image falls back to the default
                    // picture and the item is kept.
                    var img = await TryLoadImageAsync(imagePath) ?? DefaultNewsImage;
                    // A blank link is stored as null, and NewsTile_Click then falls back to the
                    // button's Tag.
                    var link = string.IsNullOrWhiteSpace(linkUrl) ? null : linkUrl.Trim();

                    result[slot - 1] = new NewsItem { Title = title, Image = img, Link = link };
                }
            }

            // Обновляем UI из UI-потока
            Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs this body synchronously on the UI thread, so bindings see
                // the old four tiles swapped for the new four in one step.
                NewsItems.Clear();
                foreach (var n in result)
                    NewsItems.Add(n);
            });
        }
        catch (Exception ex)
        {
            // Only logged. No alert is shown and the existing tiles remain.
            Log("Новости: ошибка API — " + ex.Message);
        }
    }
    /// <summary>
    /// Applies the same slot, flag, title, image and link rules as LoadNewsAsync to a JSON string
    /// the caller supplies. It does no news request of its own and leaves _lastApiJson unchanged.
    /// Image downloads still go over the network, and a parse failure is logged with its own
    /// message.
    /// </summary>
    private async Task ApplyNewsFromApiJsonAsync(string json)
    {
        try
        {
            var result = new NewsItem[4];
            for (int i = 0; i < 4; i++)
                result[i] = new NewsItem { Title = "Новостей нет!", Image = DefaultNewsImage };

            // Malformed text throws here, before NewsItems is touched.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) continue;

                    int slot = GetInt(it, "slot", "Slot");
                    if (slot < 1 || slot > 4) continue;

                    bool isActive = GetBool(it, "isActive", "is_active", "IsActive");
                    if (!isActive)
                    {
                        result[slot - 1] = new NewsItem { Title = "Новостей нет!", Image = DefaultNewsImage, Link = null };
                        continue;
                    }

                    var title = GetString(it, "title", "Title")?.Trim();
                    if (string.IsNullOrWhiteSpace(title))
                        title = "Новостей нет!";

                    var imagePath = GetString(it, "imageUrl", "image_url", "ImageUrl");
                    var linkUrl = GetString(it, "linkUrl", "link_url", "LinkUrl");

                    var img = await TryLoadImageAsync(imagePath) ?? DefaultNewsImage;
                    var link = string.IsNullOrWhiteSpace(linkUrl) ? null : linkUrl.Trim();

                    result[slot - 1] = new NewsItem { Title = title, Image = img, Link = link };
                }
            }

            Dispatcher.Invoke(() =>
            {
                NewsItems.Clear();
                foreach (var n in result)
                    NewsItems.Add(n);
            });
        }
        catch (Exception ex)
        {
            Log("Новости: ошибка парсинга API — " + ex.Message);
        }
    }
    /// <summary>
    /// Tries the names in order and returns the first one whose value is a JSON string. A name
    /// holding another kind of value is skipped, so {"title":5,"Title":"A"} gives "A". The method
    /// returns null when no name matches.
    /// </summary>
    private static string? GetString(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            if (obj.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString();
        }
        return null;
    }

    /// <summary>
    /// Accepts a JSON number that fits Int32, or a string that int.TryParse accepts. For example,
    /// "slot":"2" gives 2, while 2.5 fails TryGetInt32 and the next name is tried. The method
    /// returns 0 when nothing matches, so callers cannot tell a missing value from a real 0.
    /// </summary>
    private static int GetInt(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            if (!obj.TryGetProperty(n, out var p)) continue;

            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i))
                return i;

            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var si))
                return si;
        }
        return 0;
    }
    
    /// <summary>
    /// Accepts JSON true/false, integers (any nonzero value is true), and the strings "1", "0",
    /// "true" and "false" in any case after trimming. A value it cannot read passes control to the
    /// next name. For example, {"isActive":"yes","is_active":0} gives false.
    /// </summary>
    private static bool GetBool(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            if (!obj.TryGetProperty(n, out var p)) continue;

            if (p.ValueKind == JsonValueKind.True) return true;
            if (p.ValueKind == JsonValueKind.False) return false;

            // For example, 2 gives true, while 1.5 fails TryGetInt32 and falls through to the next
            // name.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i))
                return i != 0;

            if (p.ValueKind == JsonValueKind.String)
            {
                var s = p.GetString()?.Trim();
                // An empty or whitespace string decides nothing, so the next name is tried.
                if (string.IsNullOrEmpty(s)) continue;
                if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            }
        }

        // если поле вдруг не пришло — считаем активной (чтобы новости не пропали)
        return true;
    }

    /// <summary>
    /// Returns null for a blank path, an unresolvable or non-http(s) address, or any download or
    /// decode failure. Callers substitute DefaultNewsImage for null.
    /// </summary>
    private static async Task<ImageSource?> TryLoadImageAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        try
        {
            var p = url.Trim();

            // Абсолютный URL — поддерживаем http/https
            Uri? uri = null;
            // A drive path such as "C:\x.png" also parses as absolute, as a file URI, and is then
            // rejected by the scheme check.
            if (Uri.TryCreate(p, UriKind.Absolute, out var abs))
            {
                uri = abs;
            }
            else
            {
                // Относительный путь — резолвим относительно API
                if (Uri.TryCreate(new Uri(NewsApiUrl), p, out var rel))
                    uri = rel;
            }

            // Только web URL
            if (uri is null) return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // Non-image bytes make EndInit throw, and the catch turns that into null.
            var bytes = await http.GetByteArrayAsync(uri);
            using var ms = new MemoryStream(bytes);

            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad makes EndInit read the whole stream at once, so the MemoryStream can be
            // disposed when the method returns. Freeze then makes the bitmap usable from any
            // thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shows "online / max" from OnlineApiUrl in the badge. Any failure is logged and shows a dash;
    /// callers do not await it, so it never throws.
    /// </summary>
    private async Task RefreshOnlinePlayersBadgeAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync(OnlineApiUrl));
            // A missing or non-numeric "online" or "max" shows as 0, so "{}" gives "Онлайн: 0 /
            // 0". The dash appears only when an exception is thrown. Setting the text after the
            // await needs the method to have started on the UI thread, because no dispatcher call
            // is made here.
            OnlinePlayersText.Text = $"Онлайн: {GetInt(doc.RootElement, "online")} / {GetInt(doc.RootElement, "max")}";
        }
        catch (Exception ex)
        {
            OnlinePlayersText.Text = "Онлайн: —";
            Log("Онлайн: ошибка API — " + ex.Message);
        }
    }


    /// <summary>
    /// Sets the texts, shows AlertModal and blurs MainRoot with radius 12. The previous effect is
    /// not saved, so CloseAlert decides whether to drop the blur by checking the other overlays.
    /// </summary>
    private void ShowAlert(string title, string message)
    {
        if (AlertTitleText is not null) AlertTitleText.Text = title;
        if (AlertMessageText is not null) AlertMessageText.Text = message;

        AlertModal.Visibility = Visibility.Visible;
        MainRoot.Effect = new BlurEffect { Radius = 12 };
    }

    /// <summary>
    /// Launcher exceptions keep their own code. Other exceptions are mapped by type, and only then
    /// by keywords in the message. The order matters: TaskCanceledException derives from
    /// OperationCanceledException, so the time-out check comes first and an HttpClient time-out gets
    /// "0x000302"; any other cancellation gets fallbackCode.
    /// </summary>
    private static string MapExceptionToCode(Exception ex, string fallbackCode)
    {
        if (ex is LauncherSystemException launcherSystem)
        {
            // A launcher exception with a blank code is reported as unknown.
            return !string.IsNullOrWhiteSpace(launcherSystem.Code)
                 ? launcherSystem.Code
                 : ErrorCodes.Unknown;
        }

        if (ex is TimeoutException || ex is TaskCanceledException)
            return ErrorCodes.NetworkTimeout;

        if (ex is OperationCanceledException)
            return string.IsNullOrWhiteSpace(fallbackCode) ? ErrorCodes.Unknown : fallbackCode;

        if (ex is UnauthorizedAccessException)
            return ErrorCodes.AccessDenied;

        if (ex is System.Text.Json.JsonException)
            return ErrorCodes.JsonParseFailed;

        if (ex is HttpRequestException || ex is System.Net.WebException || ex is SocketException)
            return ErrorCodes.NetworkRequestFailed;

        // This check comes before the keyword checks, so an IOException whose message mentions
        // "download" still maps to the file I/O code.
        if (ex is IOException)
            return ErrorCodes.FileIoFailed;

        // The keyword checks run on the lowercased message in this order. A message like "manifest
        // download failed" therefore maps to the manifest code, not the client download code.
        // "скач" matches Russian words such as "скачивание".
        var msg = (ex.Message ?? string.Empty).ToLowerInvariant();
        if (msg.Contains("manifest"))
            return ErrorCodes.ManifestDownloadFailed;
        if (msg.Contains("hash mismatch") || msg.Contains("sha") || msg.Contains("checksum"))
            return ErrorCodes.ClientCheckFailed;
        if (msg.Contains("download") || msg.Contains("скач"))
            return ErrorCodes.ClientDownloadFailed;

        return string.IsNullOrWhiteSpace(fallbackCode) ? ErrorCodes.Unknown : fallbackCode;
    }
    /// <summary>
    /// A blank code becomes unknown, and any other code is trimmed. Only the title from
    /// ErrorCatalog.Get is used, and the body shows the code itself.
    /// </summary>
    private void ShowErrorCode(string code)
    {
        var safeCode = string.IsNullOrWhiteSpace(code) ? ErrorCodes.Unknown : code.Trim();
        var (title, _) = ErrorCatalog.Get(safeCode);
        ShowAlert(title, $"Номер ошибки: {safeCode}");
    }

    /// <summary>
    /// Logs the full exception text, including its stack, before showing the mapped code. For a
    /// launcher exception with a blank Code, the log shows that blank code while the alert shows
    /// the unknown code.
    /// </summary>
    private void ShowErrorCode(Exception ex, string fallbackCode)
    {
        var code = MapExceptionToCode(ex, fallbackCode);
        if (ex is LauncherSystemException launcherSystem)
            Log($"ERROR {launcherSystem.Code}: {launcherSystem}");
        else
            Log("ERROR: " + ex);

        ShowErrorCode(code);
    }

        /// <summary>
        /// The blur is one effect on MainRoot shared by every overlay, so it is cleared only when
        /// none of the seven overlays listed below is visible. A new overlay needs adding to this
        /// list to keep its blur after an alert closes.
        /// </summary>
        private void CloseAlert()
    {
        AlertModal.Visibility = Visibility.Collapsed;

        // Вернуть эффект/размытие, если под алертом открыто другое модальное окно
        if (InstallModal.Visibility == Visibility.Visible ||
            LauncherSettingsModal.Visibility == Visibility.Visible ||
            UpdatePromptModal.Visibility == Visibility.Visible ||
            LauncherSelfUpdateModal.Visibility == Visibility.Visible ||
            NoInternetModal.Visibility == Visibility.Visible ||
            ConfirmModal.Visibility == Visibility.Visible ||
            DriversModal.Visibility == Visibility.Visible)
        {
            return;
        }

        MainRoot.Effect = null;
    }


    private void AlertOk_Click(object sender, RoutedEventArgs e)
    {
        CloseAlert();
    }
    
    /// <summary>
    /// Replaces any action still pending, so only the latest confirmed request runs.
    /// </summary>
    private void ShowConfirm(string title, string message, string okText, ConfirmAction action)
    {
        _pendingConfirmAction = action;

        if (ConfirmTitleText is not null) ConfirmTitleText.Text = title;
        if (ConfirmMessageText is not null) ConfirmMessageText.Text = message;
        if (ConfirmOkButton is not null) ConfirmOkButton.Content = okText;

        ConfirmModal.Visibility = Visibility.Visible;
        MainRoot.Effect = new BlurEffect { Radius = 12 };
    }

    /// <summary>
    /// Resets the pending action before hiding, so a later OK without a new ShowConfirm does
    /// nothing. The blur stays while any of the six overlays checked below is visible.
    /// </summary>
    private void CloseConfirm()
    {
        _pendingConfirmAction = ConfirmAction.None;
        ConfirmModal.Visibility = Visibility.Collapsed;

        // Вернуть размытие, если под подтверждением открыто другое модальное окно
        if (InstallModal.Visibility == Visibility.Visible ||
            LauncherSettingsModal.Visibility == Visibility.Visible ||
            AlertModal.Visibility == Visibility.Visible ||
            UpdatePromptModal.Visibility == Visibility.Visible ||
            LauncherSelfUpdateModal.Visibility == Visibility.Visible ||
            NoInternetModal.Visibility == Visibility.Visible)
        {
            return;
        }

        MainRoot.Effect = null;
    }

    /// <summary>
    /// The action is copied first because CloseConfirm resets _pendingConfirmAction to None.
    /// Without the copy, the switch would always see None. None, and any value without a case, does
    /// nothing.
    /// </summary>
    private async void ConfirmOk_Click(object sender, RoutedEventArgs e)
    {
        var action = _pendingConfirmAction;
        CloseConfirm();

        switch (action)
        {
            case ConfirmAction.RepairCheck:
                // The dialog is already closed here, so the long repair runs with the confirm
                // overlay hidden.
                await InstallOrRepairAsync(isRepair: true);
                break;

            case ConfirmAction.ResetLauncher:
                PerformResetLauncher();
                break;

            case ConfirmAction.EnableAutoStart:
                try
                {
                    SetAutoStartEnabled(true);
                    // Re-reads the registry, so the button label follows the value actually stored
                    // rather than the requested state.
                    UpdateAutoStartButton();
                    SaveSettings();
                    ShowAlert("Автозапуск включён", "Лаунчер добавлен в автозапуск Windows.");
                }
                catch (Exception ex)
                {
                    // Launcher exceptions show their own code. Any other exception, such as a
                    // registry access error, is shown as unknown and logged in full.
                    if (ex is LauncherSystemException launcherSystem)
                    {
                        Log($"AUTOSTART ERROR {launcherSystem.Code}: {launcherSystem.Message}");
                        ShowErrorCode(launcherSystem.Code);
                    }
                    else
                    {
                        Log("AUTOSTART ERROR: " + ex);
                        ShowErrorCode(ErrorCodes.Unknown);
                    }
                }
                break;

            case ConfirmAction.DisableAutoStart:
                try
                {
                    SetAutoStartEnabled(false);
                    UpdateAutoStartButton();
                    SaveSettings();
                    ShowAlert("Автозапуск отключён", "Лаунчер удалён из автозапуска Windows.");
                }
                catch (Exception ex)
                {
                    if (ex is LauncherSystemException launcherSystem)
                    {
                        Log($"AUTOSTART ERROR {launcherSystem.Code}: {launcherSystem.Message}");
                        ShowErrorCode(launcherSystem.Code);
                    }
                    else
                    {
                        Log("AUTOSTART ERROR: " + ex);
                        ShowErrorCode(ErrorCodes.Unknown);
                    }
                }
                break;

            case ConfirmAction.InstallDrivers:
                await InstallDriversAsync();
                break;
        }
    }

    private void ConfirmCancel_Click(object sender, RoutedEventArgs e)
    {
        CloseConfirm();
    }

    /// <summary>
    /// Any non-blank string under the value name counts as enabled, whatever path it holds. A
    /// failure to read the key gives false.
    /// </summary>
    private bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false);
            var val = key?.GetValue(AutoStartRegValueName) as string;
            return !string.IsNullOrWhiteSpace(val);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// CreateSubKey opens the Run key for writing, creating it if absent. Disabling deletes the
    /// value without failing when it is already gone. Registry exceptions are not caught here and
    /// reach the caller's catch.
    /// </summary>
    private void SetAutoStartEnabled(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        if (key is null)
            throw new LauncherSystemException(ErrorCodes.AutostartRegistryKeyOpenFailed, "Не удалось открыть ключ автозапуска.", null);

        if (!enabled)
        {
            key.DeleteValue(AutoStartRegValueName, throwOnMissingValue: false);
            return;
        }

        // A null main module or a path that no longer exists is reported with its own launcher
        // error code.
        var exe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            throw new LauncherSystemException(ErrorCodes.AutostartExePathNotResolved, "Не удалось определить путь к лаунчеру.", null);

        // В фоне, чтобы лончер стартовал незаметно
        key.SetValue(AutoStartRegValueName, $"\"{exe}\" --background");
    }

    /// <summary>
    /// The label offers the opposite of the current state, for example "Отключить автозапуск" while
    /// the value is present.
    /// </summary>
    private void UpdateAutoStartButton()
    {
        try
        {
            if (AutoStartButton is null) return;

            var enabled = IsAutoStartEnabled();
            AutoStartButton.Content = enabled ? "Отключить автозапуск" : "Включить автозапуск";
        }
        catch
        {
            // если кнопки нет — просто ничего не делаем
        }
    }


    /// <summary>
    /// Decides from the registry at click time, not from the button label. Nothing changes until
    /// the confirm dialog's OK is pressed.
    /// </summary>
    private void AutoStartButton_Click(object sender, RoutedEventArgs e)
    {
        var enabled = IsAutoStartEnabled();
        if (!enabled)
        {
            ShowConfirm(
                title: "Автозапуск",
                message: "Вы точно хотите включить автозапуск лаунчера вместе с Windows?",
                okText: "Включить",
                action: ConfirmAction.EnableAutoStart);
        }
        else
        {
            ShowConfirm(
                title: "Автозапуск",
                message: "Вы точно хотите отключить автозапуск лаунчера?",
                okText: "Отключить",
                action: ConfirmAction.DisableAutoStart);
        }
    }

    /// <summary>
    /// Ignored while _isBusy is set. Otherwise it only asks for confirmation, and ConfirmOk_Click
    /// then starts InstallDriversAsync.
    /// </summary>
    private async void InstallDriversButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;

        ShowConfirm(
            title: "Установка компонентов",
            message: "Подтвердите установку компонентов. Лаунчер установит необходимые компоненты — во время установки могут открываться окна установщиков.",
            okText: "Установить",
            action: ConfirmAction.InstallDrivers);
    }

    /// <summary>
    /// Runs every *.exe in the "libs" folder next to the launcher, one at a time. Each installer is
    /// awaited before the next one starts. If an installer cannot be started even in the fallback
    /// mode, its error is shown and the method returns without the completion alert.
    /// </summary>
    private async Task InstallDriversAsync()
    {
        var driversDir = Path.Combine(LauncherBaseDir, "libs");
        if (!Directory.Exists(driversDir))
        {
            Log("LIBS FOLDER MISSING");
            ShowErrorCode(ErrorCodes.LibsFolderNotFound);
            return;
        }

        // Names found in libs (matched in any case) are taken in this listed order first, with the
        // spelling from this list. The other installers follow sorted by name. For example,
        // "b.exe", "DXWEBSETUP.EXE" and "a.exe" become dxwebsetup.exe, a.exe, b.exe.
        var preferred = new[]
        {
            "dxwebsetup.exe",
            "vc_redist17.x64.exe",
            "vc_redist17.x86.exe",
            "vcredist_x86_2010.exe",
            "vcredist_x86_2013.exe",
            "vcredist_x86_2015.exe",
            "vcredist_x86.exe"
        };

        // GetFileName is typed as nullable, so blanks are filtered out and Cast narrows the result
        // to string.
        var all = Directory.GetFiles(driversDir, "*.exe", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Cast<string>()
            .ToArray();

        if (all.Length == 0)
        {
            Log("LIBS HAS NO INSTALLERS");
            ShowErrorCode(ErrorCodes.LibsNoInstallers);
            return;
        }

        // Сначала те, что знаем и которые реально есть, затем остальные по алфавиту
        var ordered = new System.Collections.Generic.List<string>();
        foreach (var p in preferred)
            if (all.Contains(p, StringComparer.OrdinalIgnoreCase))
                ordered.Add(p);

        ordered.AddRange(all.Where(a => !ordered.Contains(a, StringComparer.OrdinalIgnoreCase))
                                .OrderBy(a => a));

        // Сумма размера (для усреднённого прогресса — условно-точный процент завершения установки)
        var sizes = new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var f in ordered)
        {
            var fp = Path.Combine(driversDir, f);
            if (!File.Exists(fp)) continue;

            long sz = 0;
            try { sz = new FileInfo(fp).Length; } catch { }

            sizes[f] = sz;
            totalBytes += Math.Max(0, sz);
        }

        long doneBytes = 0;
        var watch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // The finally below also runs after the early return in the inner catch, so the UI and
            // the close button are re-enabled on every exit path.
            EnableUi(false);

            // Hides the settings overlay so the progress overlay is not shown on top of it.
            if (LauncherSettingsModal.Visibility == Visibility.Visible)
                LauncherSettingsModal.Visibility = Visibility.Collapsed;

            ShowDriversProgressModal();
            UpdateDriversProgressModal("Подготовка...", 0, totalBytes, null);

            SetStatus("Установка компонентов...");
            SetProgressInfo(string.Empty);
            UpdateProgress(0);

            for (int i = 0; i < ordered.Count; i++)
            {
                var fileName = ordered[i];
                var fullPath = Path.Combine(driversDir, fileName);
                if (!File.Exists(fullPath)) continue;

                // The main bar counts installers while the overlay counts bytes. With four
                // installers, the main bar shows 50 before the third one (i = 2). It is capped at
                // 99 so that 100 appears only after the loop.
                int pctBefore = (int)Math.Clamp((i * 100.0) / Math.Max(1, ordered.Count), 0, 99);
                UpdateProgress(pctBefore);

                SetProgressInfo($"{i + 1}/{ordered.Count}: {fileName}");
                // Nothing has finished before the first installer, so EstimateEta returns null and
                // no ETA is shown.
                var eta = EstimateEta(doneBytes, totalBytes, watch);
                UpdateDriversProgressModal($"{i + 1}/{ordered.Count}: {fileName}", doneBytes, totalBytes, eta);

                var args = GetSilentArgsForDriver(fileName);

                try
                {
                    // The runas verb asks for elevation. Declining the prompt also throws, so the
                    // fallback then starts the installer again without silent arguments and
                    // without runas.
                    var psi = new ProcessStartInfo
                    {
                        FileName = fullPath,
                        Arguments = args,
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    // Process.Start may return null with shell execute, and the loop then moves on
                    // without waiting. Progress advances after the process exits, whatever its
                    // exit code.
                    using var proc = Process.Start(psi);
                    if (proc != null)
                        await proc.WaitForExitAsync();
                }
                catch
                {
                    // Если не стартануло (например unsigned/не тот формат), пробуем без тихих параметров
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = fullPath,
                            UseShellExecute = true
                        };
                        using var proc = Process.Start(psi);
                        if (proc != null)
                            await proc.WaitForExitAsync();
                    }
                    catch (Exception ex2)
                    {
                        // A second start failure ends the whole run, and the remaining installers
                        // are skipped. A Win32Exception matches none of the mapped types, so it
                        // gets the drivers fallback code unless its message contains one of the
                        // keywords.
                        ShowErrorCode(ex2, ErrorCodes.DriversInstallFailed);
                        return;
                    }
                }

                // doneBytes grows by the file's weight and is capped at totalBytes.
                if (sizes.TryGetValue(fileName, out var grow))
                    doneBytes = Math.Min(totalBytes, doneBytes + Math.Max(0, grow));

                eta = EstimateEta(doneBytes, totalBytes, watch);
                UpdateDriversProgressModal($"Готово: {fileName}", doneBytes, totalBytes, eta);
            }

            UpdateProgress(100);
            SetProgressInfo(string.Empty);
            SetStatus("Готово.");
            // Forces a full bar and an ETA of zero seconds before the completion alert.
            UpdateDriversProgressModal("Готово.", totalBytes, totalBytes, 0);
            ShowAlert("Готово", "Установка компонентов завершена.");
        }
        catch (Exception ex)
        {
            ShowErrorCode(ex, ErrorCodes.DriversInstallFailed);
        }
        finally
        {
            Dispatcher.Invoke(() =>
            {
                if (DriversCloseButton is not null)
                    DriversCloseButton.IsEnabled = true;
            });

            EnableUi(true);
        }
    }

    /// <summary>
    /// Resets the title and the "Скрыть" button each time, then applies the shared blur. Nothing is
    /// shown if DriversModal is null.
    /// </summary>
    private void ShowDriversProgressModal()
    {
        Dispatcher.Invoke(() =>
        {
            if (DriversModal is null) return;
            DriversModal.Visibility = Visibility.Visible;

            if (DriversTitleText is not null) DriversTitleText.Text = "Установка компонентов";
            if (DriversCloseButton is not null)
            {
                DriversCloseButton.Content = "Скрыть";
                DriversCloseButton.IsEnabled = true;
            }

            MainRoot.Effect = new BlurEffect { Radius = 12 };
        });
    }

    /// <summary>
    /// Uses the average rate since the start: remaining bytes divided by done bytes over elapsed
    /// time. For example, 30 MB done in 60 s is 0.5 MB/s, so 20 MB left gives 40 s. It returns null
    /// when the total or the done bytes are zero, or when the rate is at most 1 byte/s. The 0.1 s
    /// floor keeps the division away from near-zero time.
    /// </summary>
    private static double? EstimateEta(long doneBytes, long totalBytes, System.Diagnostics.Stopwatch watch)
    {
        if (totalBytes <= 0) return null;

        var seconds = Math.Max(0.1, watch.Elapsed.TotalSeconds);
        if (doneBytes <= 0) return null;

        var speed = doneBytes / seconds; // bytes/sec
        if (speed <= 1) return null;

        var remaining = Math.Max(0, totalBytes - doneBytes);
        return remaining / speed;
    }

    /// <summary>
    /// Does nothing once the overlay is hidden, while the caller keeps calling it. The percentage
    /// uses banker's rounding: 1,536 of 4,096 bytes is 37.5 and becomes 38. The bar's Tag receives
    /// the combined overlay text.
    /// </summary>
    private void UpdateDriversProgressModal(string current, long doneBytes, long totalBytes, double? etaSec)
    {
        Dispatcher.Invoke(() =>
        {
            if (DriversModal is null || DriversModal.Visibility != Visibility.Visible) return;

            if (DriversCurrentText is not null) DriversCurrentText.Text = current;

            int pct = 0;
            if (totalBytes > 0)
            {
                pct = (int)Math.Round((doneBytes * 100.0) / totalBytes);
                pct = Math.Clamp(pct, 0, 100);
            }

            if (DriversProgressBar is not null)
            {
                SetProgressBarValueAnimated(DriversProgressBar, pct, true);
                DriversProgressBar.Tag = BuildDriversOverlayText(pct, doneBytes, totalBytes, etaSec);
            }

            if (DriversBytesText is not null)
                DriversBytesText.Text = BuildDriversBytesText(doneBytes, totalBytes);

            if (DriversEtaText is not null)
                DriversEtaText.Text = etaSec is null ? string.Empty : $"~{FormatEta(TimeSpan.FromSeconds(etaSec.Value))}";
        });
    }

    /// <summary>
    /// Empty when the total is unknown, so no bytes line is shown.
    /// </summary>
    private static string BuildDriversBytesText(long doneBytes, long totalBytes)
    {
        if (totalBytes <= 0) return string.Empty;
        return $"{FormatBytes(doneBytes)} / {FormatBytes(totalBytes)}";
    }

    /// <summary>
    /// For example, 50%, 1 MB of 2 MB and a 40 s ETA give "50% • 1.00 МБ/2.00 МБ • ~" plus the
    /// formatted ETA. The decimal separator follows the current culture.
    /// </summary>
    private static string BuildDriversOverlayText(int pct, long doneBytes, long totalBytes, double? etaSec)
    {
        if (totalBytes <= 0) return $"{pct}%";
        var eta = etaSec is null ? "" : $" • ~{FormatEta(TimeSpan.FromSeconds(etaSec.Value))}";
        return $"{pct}% • {FormatBytes(doneBytes)}/{FormatBytes(totalBytes)}{eta}";
    }

    /// <summary>
    /// Uses 1024-based units. For example, 512 gives "512 Б", 1,536 gives "1.5 КБ" and 1,048,576
    /// gives "1.00 МБ".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double KB = 1024.0;
        const double MB = 1024.0 * 1024.0;
        const double GB = 1024.0 * 1024.0 * 1024.0;

        if (bytes >= GB) return $"{(bytes / GB):0.00} ГБ";
        if (bytes >= MB) return $"{(bytes / MB):0.00} МБ";
        if (bytes >= KB) return $"{(bytes / KB):0.0} КБ";
        return $"{bytes} Б";
    }

    private void DriversClose_Click(object sender, RoutedEventArgs e)
    {
        Dispatcher.Invoke(CloseDriversModal);
    }

    /// <summary>
    /// Matches on the lowercased file name. dxwebsetup gets "/Q", any name containing vc_redist
    /// gets the quiet-install flags, and names starting with vcredist get "/q /norestart". For
    /// example, "VCREDIST_X86_2013.EXE" gets "/q /norestart". Any other installer starts with no
    /// arguments and shows its own interface.
    /// </summary>
    private static string GetSilentArgsForDriver(string fileName)
    {
        var f = fileName.ToLowerInvariant();

        if (f.Contains("dxwebsetup")) return "/Q"; // DirectX
        if (f.StartsWith("vc_redist") || f.Contains("vc_redist")) return "/install /quiet /norestart";
        if (f.StartsWith("vcredist")) return "/q /norestart"; // VC++ legacy
        return string.Empty;
    }
}

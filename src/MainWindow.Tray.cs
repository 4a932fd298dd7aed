/*
 * Handles the tray side of the window: hiding instead of closing, restoring from the tray, and
 * exiting with a guard against a running gta_sa process, along with the modals for those paths. It
 * also holds shared statics such as the settings file location and a UTF-8 encoding without a byte
 * order mark. It also contains a file logger, the launcher self-update download with its own
 * progress bar, and the settings and news data types. Closing is blocked until _exitRequested is
 * set, which ExitFromTray and GameRunning_CloseLauncher_Click do just before shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;

namespace ObreRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// UTF-8 without a byte order mark, used when writing the state file and the install
        /// marker.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Settings are kept in a folder under Documents, while the log goes to local application
        /// data, so the two end up in different folders.
        /// </summary>
        private static readonly string UserDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ObreRia");
        private static readonly string AppStateDir = UserDataRoot;
        private static readonly string AppStateFile = Path.Combine(AppStateDir, "state.json");
        private static readonly ImageSource DefaultNewsImage = new BitmapImage(new Uri("pack://application:,,,/assets/news_bg.jpg", UriKind.Absolute));

        private static void ApplyDarkTrayMenuTheme(Forms.ContextMenuStrip menu)
        {
            try
            {
                menu.BackColor = DrawingColor.FromArgb(18, 18, 18);
                menu.ForeColor = DrawingColor.Gainsboro;
                menu.ShowImageMargin = false;
                menu.RenderMode = Forms.ToolStripRenderMode.Professional;
                menu.Renderer = new Forms.ToolStripProfessionalRenderer(new DarkMenuColorTable());
                // Every item is recolored each time the menu opens, so items added after theming
                // still match the menu colors.
                menu.Opening += (_, __) =>
                {
                    foreach (Forms.ToolStripItem it in menu.Items)
                    {
                        it.BackColor = menu.BackColor;
                        it.ForeColor = menu.ForeColor;
                    }
                };
            }
            catch { }
        }

        private void RestoreFromTray()
        {
            Dispatcher.Invoke(() =>
            {
                // Switching Topmost on and then off brings the window in front of other windows
                // without leaving it pinned there.
                Show();
                WindowState = WindowState.Normal;
                Activate();
                Topmost = true;
                Topmost = false;
                Focus();
                if (_trayIcon != null) _trayIcon.Visible = true;
            });

            // Clears the cached response text before restarting the timer, and starts
            // RunResumeChecksAsync without awaiting it.
            _lastApiJson = null;
            StartLiveRefreshTimer();
            RunResumeChecksAsync();
        }

        private void ExitFromTray()
        {
            Dispatcher.Invoke(() =>
            {
                // While gta_sa is running, exit is refused: the window is restored and the
                // game-running modal is shown instead.
                if (TryGetGtaProcess(out _))
                {
                    RestoreFromTray();
                    ShowGameRunningExitModal();
                    return;
                }

                // _exitRequested has to be set before Shutdown so that Window_Closing lets the
                // close through instead of hiding to the tray.
                _exitRequested = true;
                // Errors from hiding or disposing the icon are ignored so that shutdown still
                // happens.
                try
                {
                    if (_trayIcon != null)
                    {
                        _trayIcon.Visible = false;
                        _trayIcon.Dispose();
                    }
                }
                catch { }

                System.Windows.Application.Current.Shutdown();
            });
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_exitRequested)
                return;

            // Any close that did not come through an exit path is cancelled and turned into hiding
            // to the tray.
            e.Cancel = true;
            HideToTray();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
        }

        private void Log(string line)
        {
            try
            {
                // The log folder name reuses AutoStartRegValueName; each line gets a local
                // timestamp, and any write error is ignored, so logging never throws.
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AutoStartRegValueName);
                Directory.CreateDirectory(logDir);
                var logPath = Path.Combine(logDir, "launcher.log");
                var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.AppendAllText(logPath, $"[{ts}] {line}{Environment.NewLine}");
            }
            catch { }
        }

        private void HideToTray()
        {
            // The refresh timer stops whenever the window hides; if Hide throws, it is retried
            // once on its own without touching the icon.
            StopLiveRefreshTimer();
            try
            {
                Hide();
                if (_trayIcon != null)
                    _trayIcon.Visible = true;
            }
            catch
            {
                try { Hide(); } catch { }
            }
        }

        private void ShowAlreadyOpenModal()
        {
            // Keyboard focus is cleared and the window itself is refocused, so no text box behind
            // the modal keeps focus.
            if (AlreadyOpenModal == null) return;
            AlreadyOpenModal.Visibility = Visibility.Visible;
            Keyboard.ClearFocus();
            Focus();
        }

        private void HideAlreadyOpenModal()
        {
            if (AlreadyOpenModal == null) return;
            AlreadyOpenModal.Visibility = Visibility.Collapsed;
            Keyboard.ClearFocus();
            Focus();
        }

        private void AlreadyOpen_Ok_Click(object sender, RoutedEventArgs e)
        {
            HideAlreadyOpenModal();
        }

        private void AlreadyOpen_CloseLauncher_Click(object sender, RoutedEventArgs e)
        {
            ExitFromTray();
        }

        private void ShowGameRunningExitModal()
        {
            if (GameRunningExitModal == null) return;
            GameRunningExitModal.Visibility = Visibility.Visible;
            Keyboard.ClearFocus();
            Focus();
        }

        private void HideGameRunningExitModal()
        {
            if (GameRunningExitModal == null) return;
            GameRunningExitModal.Visibility = Visibility.Collapsed;
            Keyboard.ClearFocus();
            Focus();
        }

        private static bool TryGetGtaProcess(out Process proc)
        {
            // proc is null whenever the method returns false; when several gta_sa processes exist,
            // the first one in the returned array is taken, and lookup errors count as not found.
            proc = null!;
            try
            {
                var procs = Process.GetProcessesByName("gta_sa");
                if (procs.Length > 0)
                {
                    proc = procs[0];
                    return true;
                }
            }
            catch { }
            return false;
        }

        private void GameRunning_Ok_Click(object sender, RoutedEventArgs e)
        {
            HideGameRunningExitModal();
        }

        private void GameRunning_CloseLauncher_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tries to kill each gta_sa together with its whole process tree, falling back to
                // killing just that process; failures are ignored and the exit goes ahead
                // regardless.
                foreach (var p in Process.GetProcessesByName("gta_sa"))
                {
                    try { p.Kill(entireProcessTree: true); }
                    catch
                    {
                        try { p.Kill(); } catch { }
                    }
                }
            }
            catch { }

            HideGameRunningExitModal();

            _exitRequested = true;
            try
            {
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                }
            }
            catch { }

            System.Windows.Application.Current.Shutdown();
        }

        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // The search is lazy and depth-first: each child is yielded before its own
            // descendants, and matches at any depth are included.
            if (depObj == null) yield break;

            var count = VisualTreeHelper.GetChildrenCount(depObj);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t)
                    yield return t;

                foreach (var sub in FindVisualChildren<T>(child))
                    yield return sub;
            }
        }
        private async Task DownloadLauncherSelfUpdateAsync(HttpClient http, string url, string targetPath, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("url is empty", nameof(url));

            if (string.IsNullOrWhiteSpace(targetPath))
                throw new ArgumentException("targetPath is empty", nameof(targetPath));

            await Dispatcher.InvokeAsync(() =>
            {
                if (LauncherSelfUpdateProgressBar != null)
                {
                    LauncherSelfUpdateProgressBar.Visibility = Visibility.Visible;
                    SetProgressBarValueAnimated(LauncherSelfUpdateProgressBar, 0, animate: false);
                    LauncherSelfUpdateProgressBar.IsIndeterminate = false;
                    LauncherSelfUpdateProgressBar.Tag = "Подготовка…";
                }
            }, DispatcherPriority.Input);

            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // Content-Length may be missing; without a positive length the bar switches to
            // indeterminate and the text shows only the bytes read so far.
            long? total = resp.Content.Headers.ContentLength;

            // Creates the target's folder first, falling back to the launcher's base directory
            // when GetDirectoryName returns null.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? LauncherBaseDir);

            await using var input = await resp.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

            var buffer = new byte[81920];
            long readTotal = 0;

            var sw = Stopwatch.StartNew();
            long lastUiBytes = 0;
            long lastUiMs = 0;

            if (!total.HasValue || total.Value <= 0)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (LauncherSelfUpdateProgressBar != null)
                    {
                        LauncherSelfUpdateProgressBar.IsIndeterminate = true;
                        LauncherSelfUpdateProgressBar.Tag = "Скачивание…";
                    }
                }, DispatcherPriority.Input);
            }

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                var n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                if (n <= 0) break;

                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                readTotal += n;

                var ms = sw.ElapsedMilliseconds;
                // The text updates at most every 100 ms, using unsmoothed speed over that
                // interval; for example, 500000 bytes in 0.1 s gives 5000000 B/s.
                if (ms - lastUiMs >= 100)
                {
                    var deltaSeconds = (ms - lastUiMs) / 1000.0;
                    lastUiMs = ms;

                    double? pct = null;
                    if (total.HasValue && total.Value > 0)
                        pct = (double)readTotal / total.Value * 100.0;

                    var deltaBytes = readTotal - lastUiBytes;
                    lastUiBytes = readTotal;

                    var speed = deltaBytes / deltaSeconds;

                    TimeSpan? eta = null;
                    // The remaining time appears only when the length is known and the speed is
                    // above 1 B/s; for example, 10 MB left at 2 MB/s gives 5 s, shown as 00:05.
                    if (total.HasValue && total.Value > 0 && speed > 1)
                    {
                        var remain = total.Value - readTotal;
                        eta = TimeSpan.FromSeconds(remain / speed);
                    }

                    var txt = total.HasValue && total.Value > 0
                        ? $"{pct:0}% • {FormatBytes(readTotal)} / {FormatBytes(total.Value)}{(eta == null ? "" : " • ETA " + FormatEta(eta.Value))}"
                        : $"{FormatBytes(readTotal)} • Скачивание…";

                    // Progress updates are queued at Background priority, below the Input priority
                    // used for the starting and finishing states.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (LauncherSelfUpdateProgressBar == null) return;

                        if (total.HasValue && total.Value > 0 && pct.HasValue)
                        {
                            // The percent is clamped to 0–100 because a body longer than the
                            // announced length would otherwise push it past 100.
                            SetProgressBarValueAnimated(
                                LauncherSelfUpdateProgressBar,
                                Math.Max(0, Math.Min(100, pct.Value)),
                                animate: true);
                        }

                        LauncherSelfUpdateProgressBar.Tag = txt;
                    }, DispatcherPriority.Background);
                }
            }

            // After the loop the bar is always set to 100% with the finished label, even when the
            // length was unknown.
            await Dispatcher.InvokeAsync(() =>
            {
                if (LauncherSelfUpdateProgressBar != null)
                {
                    LauncherSelfUpdateProgressBar.IsIndeterminate = false;
                    SetProgressBarValueAnimated(LauncherSelfUpdateProgressBar, 100, animate: true);
                    LauncherSelfUpdateProgressBar.Tag = "Готово";
                }
            }, DispatcherPriority.Input);
        }

        private static string FormatEta(TimeSpan ts)
        {
            // Durations of an hour or more show total hours, so 1 h 5 min 3 s gives 1:05:03;
            // shorter ones show mm:ss, such as 04:07.
            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}";
            return $"{ts.Minutes:00}:{ts.Seconds:00}";
        }

        /// <summary>
        /// Shape of state.json, written by SaveSettings and read by LoadSettings.
        /// </summary>
        private sealed class AppSettings
        {
            public string InstallPath { get; set; }
            public string SourceBuildPath { get; set; }
            public bool FullClientHintShown { get; set; }
            public bool PreferFullClient { get; set; }
            public string Nickname { get; set; }
            public bool AutoStartEnabled { get; set; }
        }

        /// <summary>
        /// A news list entry; a new item shows a no-news title and the bundled default image until
        /// its properties are replaced.
        /// </summary>
        public sealed class NewsItem
        {
            public string Link { get; set; }
            public string Title { get; set; } = "Новостей нет!";
            public ImageSource Image { get; set; } = MainWindow.DefaultNewsImage;
        }

        private sealed partial class TokenResponse
        {
            public bool ok { get; set; }
            public string token { get; set; }
            public int expires_in { get; set; }
        }
    }
}

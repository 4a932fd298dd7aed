/*
 * Downloads manifests and the files they list, copies and measures folders, and drives the shared
 * progress bars and speed text during installs. BeginInstallProgressSession starts a session and
 * fixes its byte total. UpdateProgressSession is then fed cumulative byte counts and limits how
 * often the UI updates. EndInstallProgressSession sets the total back to zero, so later updates
 * are ignored. The path helpers turn text box contents into an optional source build path; they
 * reject blank text, the full-client option label and the installed content folder itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace ObreRia;

public partial class MainWindow
{
    private static async Task<Manifest> DownloadManifestAsync(string url, CancellationToken token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var json = await http.GetStringAsync(url, token);

        Manifest? manifest = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(json))
                manifest = JsonSerializer.Deserialize<Manifest>(json);
        }
        catch (JsonException)
        {
        }

        // Empty text and malformed JSON both end here as ManifestDownloadFailed; HTTP errors and
        // timeouts from GetStringAsync are not caught and propagate unchanged.
        return manifest ?? throw new LauncherSystemException(ErrorCodes.ManifestDownloadFailed, "Не удалось прочитать manifest: " + url);
    }

    // Столько же байт продвигает DownloadFilesAsync: Math.Max(1, size) за каждый файл, скачанный или нет.
    private static Task<long> CalculateManifestWorkBytesAsync(Manifest manifest, string dir, CancellationToken token)
    {
        // Each file counts as at least one byte, so zero-size entries still add to the total; for
        // example, sizes 0, 500 and 2000 give 1 + 500 + 2000 = 2501.
        return Task.FromResult(manifest.files.Sum(f => Math.Max(1L, f.size)));
    }

    private Task SyncManifestToDirectoryAsync(Manifest manifest, string dir, HttpClient http, CancellationToken token, string statusPrefix, bool forceBaseToSourceBuild = false, long byteBase = 0)
    {
        return DownloadFilesAsync(manifest, dir, verifyOnly: false, token, byteBase, statusPrefix, http);
    }

    private Task EnsureRequiredLibrariesAsync(HttpClient http, CancellationToken token, Manifest libsManifest, long offset, string? baseForHashCheck = null)
    {
        var dir = baseForHashCheck ?? ContentRootDir;
        // Skips the download entirely when nothing required is missing from the chosen folder,
        // which defaults to the content root.
        if (!MissingRequiredLibraries(dir))
            return Task.CompletedTask;

        return DownloadFilesAsync(libsManifest, dir, verifyOnly: false, token, offset, "Устанавливаются библиотеки", http);
    }

    private async Task DownloadToFileAsync(HttpClient http, string url, string destPath, Action<long> bytesSoFar, CancellationToken token)
    {
        // _isDownloading is true only while this transfer runs; the finally block clears it even
        // after a cancellation or an HTTP error.
        _isDownloading = true;
        try
        {
            // With ResponseHeadersRead the body is streamed to disk in 81920-byte chunks, instead
            // of being buffered whole in memory before writing.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            resp.EnsureSuccessStatusCode();

            await using var input = await resp.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

            var buffer = new byte[81920];
            long total = 0;
            int n;
            while ((n = await input.ReadAsync(buffer, token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), token);
                total += n;
                // The callback receives the running total for this file, not the size of the last
                // chunk.
                bytesSoFar(total);
            }
        }
        finally
        {
            _isDownloading = false;
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    private static string BuildOfficialStageText(string prefix, string path)
    {
        return $"{prefix}: {Path.GetFileName(path)}";
    }

    private static long CalculateDirectorySize(string path)
    {
        return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
    }

    private static Task CopyDirectoryAsync(string source, string target, CancellationToken token, Action<long> progress)
    {
        return Task.Run(() =>
        {
            long copied = 0;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                // Rebuilds the relative folder layout under target, creating each parent folder
                // first, and overwrites any file already there.
                var dest = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
                copied += new FileInfo(file).Length;
                // Progress is reported as cumulative bytes after each whole file, so a single
                // large file reports nothing until its copy finishes.
                progress(copied);
            }
        }, token);
    }

    private void UpdateProgressCopyEstimate(long copiedBytes)
    {
        UpdateProgressSession(copiedBytes);
    }

    private void BeginInstallProgressSession(long totalBytes)
    {
        // Clamped to at least 1 so that a zero-byte job still has a positive total; this keeps
        // UpdateProgressSession active and its percentage division defined.
        _progressTotalBytes = Math.Max(1, totalBytes);
        _speedWatch.Restart();
        _speedLastBytes = 0;
        // MinValue marks that no UI update has happened yet, so the first update only sets a
        // baseline and does not compute a speed.
        _speedLastUiUpdateUtc = DateTime.MinValue;
        _smoothedBytesPerSec = 0;
        UpdateProgress(0);
    }

    private void UpdateProgressSession(long doneBytes)
    {
        var total = _progressTotalBytes;
        if (total <= 0) return;

        // Не чаще 4 раз в секунду, но последнее значение показываем всегда.
        var now = DateTime.UtcNow;
        if (doneBytes < total && now - _speedLastUiUpdateUtc < TimeSpan.FromMilliseconds(250)) return;

        var seconds = _speedWatch.Elapsed.TotalSeconds;
        // The stopwatch restarts on every update that is shown, so its elapsed time is always the
        // interval since the last shown update.
        _speedWatch.Restart();
        if (_speedLastUiUpdateUtc != DateTime.MinValue && seconds > 0)
        {
            // Speed is the bytes added since the last shown update divided by that interval,
            // blended 70/30 with the previous value; for example, a previous 1000 B/s and a new
            // 2000 B/s give 700 + 600 = 1300 B/s.
            var bytesPerSec = Math.Max(0, doneBytes - _speedLastBytes) / seconds;
            _smoothedBytesPerSec = _smoothedBytesPerSec <= 0 ? bytesPerSec : _smoothedBytesPerSec * 0.7 + bytesPerSec * 0.3;
        }

        _speedLastBytes = doneBytes;
        _speedLastUiUpdateUtc = now;

        UpdateProgress(Math.Min(100.0, doneBytes * 100.0 / total));

        var info = $"{FormatBytes(Math.Min(doneBytes, total))} / {FormatBytes(total)}";
        if (_smoothedBytesPerSec > 1)
            info += $" • {FormatBytes((long)_smoothedBytesPerSec)}/с • осталось {FormatEta(TimeSpan.FromSeconds(Math.Max(0, total - doneBytes) / _smoothedBytesPerSec))}";
        SetProgressInfo(info);
    }

    private void EndInstallProgressSession()
    {
        _progressTotalBytes = 0;
        _speedWatch.Reset();
    }

    private void UpdateProgress(double percent)
    {
        // Dispatcher.Invoke lets worker threads call this safely; the main bar and the
        // update-prompt bar are kept in step, and each shows the rounded percent through Tag.
        Dispatcher.Invoke(() =>
        {
            foreach (var bar in new[] { MainProgressBar, UpdatePromptProgressBar })
            {
                // A value of 0 is set directly with no animation, so a reset does not visibly
                // slide the bar back down.
                SetProgressBarValueAnimated(bar, percent, percent > 0);
                bar.Tag = $"{percent:0}%";
            }
        });
    }

    private void SetProgressInfo(string text)
    {
        Dispatcher.Invoke(() => ProgressInfoText.Text = text);
    }

    private static void SetProgressBarValueAnimated(ProgressBar bar, double value, bool animate)
    {
        if (!animate)
        {
            // The running animation must be removed first, because an active animation on Value
            // would keep overriding the value assigned here.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = value;
            return;
        }

        bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(200)));
    }

    private static void MarkInstalled(string dir)
    {
        File.WriteAllText(Path.Combine(dir, InstallMarkerFileName), LauncherDisplayVersion, Utf8NoBom);
    }

    private static string GetUpdatePromptFullClientText()
    {
        return "Полная версия (загрузка с сервера)";
    }

    private static string? NormalizeSourceBuildPath(string? path)
    {
        var p = path?.Trim();
        // Blank text, the full-client option label (compared ignoring case) and the content folder
        // all mean that no separate source build was picked.
        if (string.IsNullOrWhiteSpace(p) ||
            string.Equals(p, GetUpdatePromptFullClientText(), StringComparison.OrdinalIgnoreCase) ||
            IsInstalledContentPath(p))
            return null;

        return p;
    }

    private string? GetSelectedSourceBuildPath()
    {
        return NormalizeSourceBuildPath(PathTextBox?.Text);
    }

    private string? GetUpdatePromptSourceBuildPath()
    {
        return NormalizeSourceBuildPath(UpdatePromptSourcePathTextBox?.Text);
    }

    private static bool IsInstalledContentPath(string? path)
    {
        try
        {
            // Compares full paths with trailing separators removed and case ignored, so "content\"
            // and "content" match; path text that GetFullPath rejects throws and gives false.
            return !string.IsNullOrWhiteSpace(path) && string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(ContentRootDir)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void BindUiToInstalledContent()
    {
        PathTextBox.Text = ContentRootDir;
    }

    private void RefreshGamePathTextBoxes()
    {
        InstallGamePathTextBox.Text = ContentRootDir;
        LauncherGamePathTextBox.Text = ContentRootDir;
    }

    private void RefreshUpdatePromptGamePathText()
    {
        UpdatePromptGamePathText.Text = "Папка игры: " + ContentRootDir;
    }
}

/*
 * Declares data shapes for token errors, update info, news items and a file manifest, a dark
 * colour table for WinForms menus, and the actions a confirmation can stand for.
 * DownloadFilesAsync walks a manifest and checks each file under a target root by size, then by
 * SHA-256. It downloads and re-verifies each file that differs, and reports progress as a running
 * byte total added to a base the caller passes in. ProgressToScaleConverter turns a current and a
 * maximum value into a fraction between 0 and 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MsColor = System.Drawing.Color;
using MsForms = System.Windows.Forms;

namespace ObreRia
{
    public partial class MainWindow : System.Windows.Window
    {

        #region Models

        private sealed partial class TokenResponse
        {
            public string? error { get; set; }
        }

        private sealed class LauncherUpdateApiResponse
        {
            public string? latest_version { get; set; }
            public string? notes { get; set; }
            public string? setup_url { get; set; }
        }

        private sealed class NewsApiResponse
        {
            public NewsApiItem[]? Items { get; set; }
        }

        private sealed class NewsApiItem
        {
            public int Slot { get; set; }
            /// <summary>
            /// Starts as true, so an item counts as active unless its value is set to false.
            /// </summary>
            public bool IsActive { get; set; } = true;
            public string? Title { get; set; }
            public string? ImageUrl { get; set; }
            public string? LinkUrl { get; set; }
        }

        private sealed class Manifest
        {
            /// <summary>
            /// Joined to each file path by plain string concatenation in DownloadFilesAsync, so any
            /// separator between the two must already be part of this value.
            /// </summary>
            public string? baseUrl { get; set; } = "";
            public FileItem[] files { get; set; } = Array.Empty<FileItem>();
        }

        private sealed class FileItem
        {
            /// <summary>
            /// Relative path with forward slashes; it is turned into backslashes and must resolve
            /// under the target root, or the run throws.
            /// </summary>
            public string path { get; set; } = "";
            public string sha256 { get; set; } = "";
            public long size { get; set; }
        }

        /// <summary>
        /// Supplies fixed dark greys for the menu background, borders, hover highlight and
        /// separators; the image margin gradient uses the background colour at all three stops, so
        /// no lighter strip shows.
        /// </summary>
        private sealed class DarkMenuColorTable : MsForms.ProfessionalColorTable
        {
            private static readonly MsColor Bg = MsColor.FromArgb(18, 18, 18);
            private static readonly MsColor Hover = MsColor.FromArgb(34, 34, 34);
            private static readonly MsColor Border = MsColor.FromArgb(112, 112, 112);
            private static readonly MsColor Separator = MsColor.FromArgb(58, 58, 58);

            public override MsColor ToolStripDropDownBackground => Bg;
            public override MsColor ImageMarginGradientBegin => Bg;
            public override MsColor ImageMarginGradientMiddle => Bg;
            public override MsColor ImageMarginGradientEnd => Bg;

            public override MsColor MenuBorder => Border;
            public override MsColor ToolStripBorder => Border;
            public override MsColor MenuItemBorder => Border;
            public override MsColor MenuItemSelected => Hover;
            public override MsColor MenuItemSelectedGradientBegin => Hover;
            public override MsColor MenuItemSelectedGradientEnd => Hover;

            public override MsColor SeparatorDark => Separator;
            public override MsColor SeparatorLight => Separator;
        }

        private enum ConfirmAction
        {
            None,
            RepairCheck,
            ResetLauncher,
            EnableAutoStart,
            DisableAutoStart,
            InstallDrivers
        }
        #endregion

        #region Network
        /// <summary>
        /// Checks each manifest file against its size and SHA-256 hash under the target root and
        /// downloads the ones that differ; any invalid path, post-download hash mismatch or, in
        /// verify-only mode, missing or changed file throws and stops the run.
        /// </summary>
        private async Task DownloadFilesAsync(
            Manifest manifest,
            string targetRoot,
            bool verifyOnly,
            CancellationToken token,
            long stageBaseBytes,
            string statusPrefix,
            HttpClient http)
        {
            bool downloadedAny = false;
            // Sums the manifest sizes of the files already handled, so progress moves on whether a
            // file was downloaded or only verified.
            long doneBytes = 0;

            var rootFull = Path.GetFullPath(string.IsNullOrEmpty(targetRoot) ? "." : targetRoot);
            // The trailing separator keeps a sibling folder from passing the containment check:
            // with root C:\Game, C:\Game2\x fails against the prefix C:\Game\.
            var rootPrefix = Path.TrimEndingDirectorySeparator(rootFull) + Path.DirectorySeparatorChar;

            // Set before the try so the finally block always clears it, even when the run throws
            // or is cancelled.
            _isTransferActive = true;
            Dispatcher.Invoke(() => CancelButton.IsEnabled = true);

            try
            {
                foreach (var item in manifest.files)
                {
                    token.ThrowIfCancellationRequested();

                    var rel = item.path.Replace("/", "\\");
                    var destPath = Path.Combine(targetRoot, rel);
                    // destPath keeps the caller's form of the root for file access, while destFull
                    // is absolute for the containment check; a path such as ..\x resolves outside
                    // the root and is rejected.
                    var destFull = Path.GetFullPath(Path.Combine(rootFull, rel));
                    if (Path.IsPathRooted(rel) ||
                        !destFull.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Invalid path: " + item.path);
                    var destDir = Path.GetDirectoryName(destPath)!;
                    Directory.CreateDirectory(destDir);

                    // A missing file or a size mismatch skips hashing and goes straight to
                    // download.
                    bool sameSize = File.Exists(destPath) && new FileInfo(destPath).Length == item.size;
                    bool hashOk = false;

                    if (sameSize)
                    {
                        var localHash = await ComputeSha256Async(destPath, token);
                        hashOk = string.Equals(localHash, item.sha256, StringComparison.OrdinalIgnoreCase);
                    }

                    if (!hashOk)
                    {
                        // In verify-only mode the first missing or changed file fails the pass, so
                        // a damaged install is never taken as verified.
                        if (verifyOnly)
                            throw new Exception("Hash mismatch: " + item.path);

                        downloadedAny = true;
                        SetStatus(BuildOfficialStageText(statusPrefix, item.path));

                        await DownloadToFileAsync(
                            http,
                            manifest.baseUrl + item.path,
                            destPath,
                            bytesSoFar =>
                            {
                                // Overall position is the earlier stages, plus the finished files,
                                // plus this file so far: a base of 1000, 500 done and 200 received
                                // reports 1700.
                                UpdateProgressSession(stageBaseBytes + doneBytes + bytesSoFar);
                            },
                            token);

                        // The fresh copy is hashed again; a mismatch throws and leaves the
                        // downloaded file on disk.
                        var hashAfter = await ComputeSha256Async(destPath, token);
                        if (!string.Equals(hashAfter, item.sha256, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Hash mismatch: " + item.path);
                    }

                    // Math.Max makes an empty file still advance progress by one unit.
                    doneBytes += Math.Max(1, item.size);
                    UpdateProgressSession(stageBaseBytes + doneBytes);
                }
            }
            finally
            {
                _isTransferActive = false;

                Dispatcher.Invoke(() => CancelButton.IsEnabled = false);

                // Progress info is cleared only when nothing was fetched; otherwise it is left as
                // it is.
                if (!downloadedAny)
                    SetProgressInfo(string.Empty);
            }
        }
        #endregion
    }

    /// <summary>
    /// Maps a current value and a maximum, in that order, to a fraction for a scale binding.
    /// </summary>
    public sealed class ProgressToScaleConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Any input it can't use yields 0: fewer than two values, a non-positive maximum,
                // a NaN or infinite ratio, or a conversion error caught below.
                if (values == null || values.Length < 2) return 0d;

                double current = System.Convert.ToDouble(values[0], culture);
                double max = System.Convert.ToDouble(values[1], culture);
                if (max <= 0) return 0d;

                double ratio = current / max;
                if (double.IsNaN(ratio) || double.IsInfinity(ratio)) return 0d;
                // Clamped so that overshoot stays full: a current value of 150 against a maximum
                // of 100 gives 1.
                return System.Math.Clamp(ratio, 0d, 1d);
            }
            catch
            {
                return 0d;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The binding is one-way only, so converting back always throws.
            throw new NotSupportedException();
        }
    }
}

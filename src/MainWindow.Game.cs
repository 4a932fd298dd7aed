/*
 * Stores and reads the player nickname in the per-user registry value named below, launches
 * samp.exe from the game folder, and then waits for the gta_sa process to appear and exit while
 * the window sits in the tray. Nicknames are trimmed and then checked for length and whitespace
 * before they are returned. Launching throws LauncherSystemException with GameStartFailed when the
 * exe is missing or cannot start. Otherwise the method always ends by restoring the window from
 * the tray.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ObreRia;

public partial class MainWindow
{
    // Клиент SA-MP берёт ник игрока из HKCU\Software\SAMP, значение PlayerName.
    private const string SampRegistryKey = "Software\\SAMP";
    private const string SampPlayerNameValue = "PlayerName";

    /// <summary>
    /// Only trims the ends of the text; null stays null, so callers must check for null before
    /// calling IsValidNick.
    /// </summary>
    private static string? NormalizeNick(string? nick)
    {
        return nick?.Trim();
    }

    private static bool IsValidNick(string nick)
    {
        // Accepts 3 to 24 characters with no whitespace anywhere; for example "Player_1" passes,
        // while "ab" and "Player 1" fail.
        return nick.Length >= 3 && nick.Length <= 24 && !nick.Any(char.IsWhiteSpace);
    }

    private bool TryWriteSampNickname(string nick)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if it is absent, so the first write on a
            // fresh profile still succeeds; any error is logged and reported as false.
            using var key = Registry.CurrentUser.CreateSubKey(SampRegistryKey);
            key.SetValue(SampPlayerNameValue, nick);
            return true;
        }
        catch (Exception ex)
        {
            Log("SAMP NICK WRITE: " + ex.Message);
            return false;
        }
    }

    private string? TryReadSampNickname(string gtaPath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SampRegistryKey, false);
            var nick = NormalizeNick(key?.GetValue(SampPlayerNameValue) as string);
            // A stored value that fails IsValidNick is returned as null, the same as a missing key
            // or a non-string value.
            return nick != null && IsValidNick(nick) ? nick : null;
        }
        catch (Exception ex)
        {
            Log("SAMP NICK READ: " + ex.Message);
            return null;
        }
    }

    private async Task StartGameAndMonitorAsync(string gtaPath)
    {
        var sampExe = Path.Combine(gtaPath, "samp.exe");
        if (!File.Exists(sampExe))
            throw new LauncherSystemException(ErrorCodes.GameStartFailed, "Не найден samp.exe: " + sampExe);

        try
        {
            // The Process object is disposed at once because only the start matters here; the game
            // process is found later by its name.
            using var samp = Process.Start(new ProcessStartInfo
            {
                FileName = sampExe,
                WorkingDirectory = gtaPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            throw new LauncherSystemException(ErrorCodes.GameStartFailed, "Не удалось запустить samp.exe.", ex);
        }

        Log("GAME START: " + sampExe);
        SetStatus("Игра запущена.");
        HideToTray();

        // Ждём появления gta_sa не дольше двух минут, затем — его завершения.
        var waitUntil = DateTime.UtcNow.AddMinutes(2);
        Process gta;
        // Polls once a second and stops when the process is found or two minutes pass; on timeout
        // gta stays null, because TryGetGtaProcess sets it to null whenever it fails.
        while (!TryGetGtaProcess(out gta) && DateTime.UtcNow < waitUntil)
            await Task.Delay(1000);

        if (gta != null)
        {
            using (gta)
                await gta.WaitForExitAsync();
            SetStatus("Игра закрыта.");
        }
        else
        {
            SetStatus("Игра не запустилась.");
        }

        RestoreFromTray();
    }
}

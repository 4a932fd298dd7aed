/*
 * Turns error code strings into a Russian title and description for display to the user. The
 * lookup table is keyed by ErrorCodes constants and grouped by area. Get normalizes the incoming
 * code before the lookup. Blank and unknown codes both resolve to the same generic system-error
 * text.
 */
using System.Collections.Generic;

namespace ObreRia;

internal static class ErrorCatalog
{
    /// <summary>
    /// Holds the user-facing pair for one code; Get unpacks it into a tuple so callers never see
    /// this private type.
    /// </summary>
    private sealed record ErrorInfo(string Title, string Description);

    /// <summary>
    /// These index initializers assign through the indexer, so a repeated key would silently
    /// replace the earlier entry instead of throwing. The dictionary uses the default string
    /// comparer, which is ordinal and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, ErrorInfo> Map = new()
    {
        // INSTALL
        [ErrorCodes.LibsFolderNotFound] = new("Ошибка установки", "Не найдена папка 'libs' рядом с лаунчером. Переустановите лаунчер или распакуйте архив полностью."),
        [ErrorCodes.LibsNoInstallers] = new("Ошибка установки", "В папке 'libs' нет установщиков (.exe). Переустановите лаунчер или скачайте полный пакет."),

        // AUTOSTART
        [ErrorCodes.AutostartRegistryKeyOpenFailed] = new("Ошибка автозапуска", "Не удалось открыть раздел автозапуска в реестре Windows. Запустите лаунчер от имени администратора или проверьте права."),
        [ErrorCodes.AutostartExePathNotResolved] = new("Ошибка автозапуска", "Не удалось определить путь к файлу лаунчера. Попробуйте переустановить лаунчер."),

        // NETWORK
        [ErrorCodes.NetworkUnavailable] = new("Нет интернета", "Проверьте подключение к интернету и повторите попытку."),
        [ErrorCodes.NetworkRequestFailed] = new("Сетевая ошибка", "Не удалось выполнить сетевой запрос. Проверьте интернет/фаервол и повторите."),
        [ErrorCodes.NetworkTimeout] = new("Сетевая ошибка", "Сервер не ответил вовремя. Попробуйте снова через минуту."),

        // DATA / FILES
        [ErrorCodes.JsonParseFailed] = new("Ошибка данных", "Лаунчер получил некорректные данные от сервера. Попробуйте позже."),
        [ErrorCodes.FileIoFailed] = new("Ошибка файлов", "Не удалось прочитать/записать файлы. Проверьте диск и повторите."),
        [ErrorCodes.AccessDenied] = new("Нет доступа", "Недостаточно прав для записи в выбранную папку. Запустите лаунчер от имени администратора или выберите другую папку."),

        // UPDATE
        [ErrorCodes.ManifestDownloadFailed] = new("Ошибка обновления", "Не удалось получить список файлов (manifest). Проверьте интернет и повторите."),
        [ErrorCodes.ClientCheckFailed] = new("Ошибка проверки", "Не удалось проверить файлы клиента. Возможно, диск занят или файлы заблокированы."),
        [ErrorCodes.ClientDownloadFailed] = new("Ошибка загрузки", "Не удалось скачать файлы клиента. Проверьте интернет и свободное место на диске."),
        [ErrorCodes.FullClientInstallFailed] = new("Ошибка установки", "Не удалось установить полную версию клиента. Повторите попытку или отключите антивирус на время установки."),

        // GAME
        [ErrorCodes.GameStartFailed] = new("Ошибка запуска", "Не удалось запустить игру. Проверьте путь к GTA/SA:MP и повторите."),

        // SELF UPDATE
        [ErrorCodes.SelfUpdateRunnerFailed] = new("Ошибка обновления", "Не удалось запустить обновление лаунчера. Попробуйте скачать свежую версию вручную."),

        // OTHER
        [ErrorCodes.DriversInstallFailed] = new("Ошибка компонентов", "Не удалось установить системные компоненты. Попробуйте снова и подтвердите запрос UAC."),

        // FALLBACK
        [ErrorCodes.Unknown] = new("Системная ошибка", "Произошла непредвиденная ошибка. Скопируйте номер ошибки и отправьте его в поддержку.")
    };

    public static (string Title, string Description) Get(string? code)
    {
        // Null, empty and whitespace-only codes all take the Unknown entry from the map, so that
        // entry must stay present or this indexer throws KeyNotFoundException.
        if (string.IsNullOrWhiteSpace(code))
        {
            var fb = Map[ErrorCodes.Unknown];
            return (fb.Title, fb.Description);
        }

        // Only surrounding whitespace is removed: " X " finds the key "X", but a code differing in
        // letter case misses.
        if (!Map.TryGetValue(code.Trim(), out var info))
        {
            // Unmatched codes get literal strings equal to the Unknown entry's text; these are not
            // read from the map, so edits to that entry must be mirrored here.
            return ("Системная ошибка", "Произошла непредвиденная ошибка. Скопируйте номер ошибки и отправьте его в поддержку.");
        }

        return (info.Title, info.Description);
    }
}

using System.Collections.Generic;

namespace ObreRia;

internal static class ErrorCatalog
{
    /// <summary>
    /// Kept private; callers only ever get a plain tuple.
    /// </summary>
    private sealed record ErrorInfo(string Title, string Description);

    /// <summary>
    /// Keys are compared ordinally and case-sensitively. A lowercase "0xffffff" will not match. The
    /// indexer initializer lets a duplicate key silently overwrite the earlier entry instead of
    /// throwing.
    /// </summary>
    private static readonly Dictionary<string, ErrorInfo> Map = new()
    {
        // INSTALL
        ["0x000100"] = new("Ошибка установки", "Не найдена папка 'libs' рядом с лаунчером. Переустановите лаунчер или распакуйте архив полностью."),
        ["0x000101"] = new("Ошибка установки", "В папке 'libs' нет установщиков (.exe). Переустановите лаунчер или скачайте полный пакет."),

        // AUTOSTART
        ["0x000200"] = new("Ошибка автозапуска", "Не удалось открыть раздел автозапуска в реестре Windows. Запустите лаунчер от имени администратора или проверьте права."),
        ["0x000201"] = new("Ошибка автозапуска", "Не удалось определить путь к файлу лаунчера. Попробуйте переустановить лаунчер."),

        // NETWORK
        ["0x000300"] = new("Нет интернета", "Проверьте подключение к интернету и повторите попытку."),
        ["0x000301"] = new("Сетевая ошибка", "Не удалось выполнить сетевой запрос. Проверьте интернет/фаервол и повторите."),
        ["0x000302"] = new("Сетевая ошибка", "Сервер не ответил вовремя. Попробуйте снова через минуту."),

        // DATA / FILES
        ["0x000350"] = new("Ошибка данных", "Лаунчер получил некорректные данные от сервера. Попробуйте позже."),
        ["0x000360"] = new("Ошибка файлов", "Не удалось прочитать/записать файлы. Проверьте диск и повторите."),
        ["0x000361"] = new("Нет доступа", "Недостаточно прав для записи в выбранную папку. Запустите лаунчер от имени администратора или выберите другую папку."),

        // UPDATE
        ["0x000400"] = new("Ошибка обновления", "Не удалось получить список файлов (manifest). Проверьте интернет и повторите."),
        ["0x000401"] = new("Ошибка проверки", "Не удалось проверить файлы клиента. Возможно, диск занят или файлы заблокированы."),
        ["0x000402"] = new("Ошибка загрузки", "Не удалось скачать файлы клиента. Проверьте интернет и свободное место на диске."),
        ["0x000403"] = new("Ошибка установки", "Не удалось установить полную версию клиента. Повторите попытку или отключите антивирус на время установки."),

        // GAME
        ["0x000500"] = new("Ошибка запуска", "Не удалось запустить игру. Проверьте путь к GTA/SA:MP и повторите."),

        // SELF UPDATE
        ["0x000600"] = new("Ошибка обновления", "Не удалось запустить обновление лаунчера. Попробуйте скачать свежую версию вручную."),

        // OTHER
        ["0x000700"] = new("Ошибка компонентов", "Не удалось установить системные компоненты. Попробуйте снова и подтвердите запрос UAC."),

        // FALLBACK
        ["0xFFFFFF"] = new("Системная ошибка", "Произошла непредвиденная ошибка. Скопируйте номер ошибки и отправьте его в поддержку.")
    };

    public static (string Title, string Description) Get(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            // This entry must stay in Map, or blank input throws KeyNotFoundException.
            var fb = Map["0xFFFFFF"];
            return (fb.Title, fb.Description);
        }

        // Only surrounding whitespace is forgiven: " 0x000300 " matches, "0x300" does not.
        if (!Map.TryGetValue(code.Trim(), out var info))
        {
            // Duplicates the fallback text literally, so editing the "0xFFFFFF" entry alone
            // changes only the blank-input case.
            return ("Системная ошибка", "Произошла непредвиденная ошибка. Скопируйте номер ошибки и отправьте его в поддержку.");
        }

        return (info.Title, info.Description);
    }
}

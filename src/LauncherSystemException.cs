/*
 * Exception carrying an error code string alongside its message, suitable for ErrorCatalog.Get.
 */
using System;

namespace ObreRia;

internal sealed class LauncherSystemException : Exception
{
    public string Code { get; }

    public LauncherSystemException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }
}

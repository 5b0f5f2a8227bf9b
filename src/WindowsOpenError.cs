using System.ComponentModel;
using System.IO;

namespace NasDesk;

/// <summary>What a person is told when Windows could not open a NAS item.</summary>
internal static class WindowsOpenError
{
    /// <summary>The UiText key for the failure, and the Windows error code behind it (0 when there is none).</summary>
    internal static (string Key, int Code) Classify(Exception error)
    {
        // An HRESULT of the form 0x8007xxxx wraps a Windows error in its low 16 bits, e.g.
        // 0x80070005 gives 5; the unsigned shift keeps the negative HResult from sign-extending.
        int code = error is Win32Exception win32 ? win32.NativeErrorCode
            : error.HResult >>> 16 == 0x8007 ? error.HResult & 0xFFFF : 0;
        // The exception type decides first; the code is used only for other types, and an unlisted
        // code gives Failed.
        string key = error switch
        {
            TimeoutException => "Local.Open.TimedOut",
            UnauthorizedAccessException => "Local.Open.Denied",
            FileNotFoundException or DirectoryNotFoundException => "Local.Open.NotFound",
            _ => code switch
            {
                5 or 86 or 1326 => "Local.Open.Denied",
                2 or 3 or 53 or 67 or 161 or 1203 => "Local.Open.NotFound",
                121 or 258 or 1460 => "Local.Open.TimedOut",
                _ => "Local.Open.Failed",
            },
        };
        // The code is returned even when the type chose the key, so the details can still show it.
        return (key, code);
    }

    /// <summary>The details under the message: the Windows path tried and what Windows reported.</summary>
    internal static string FailureText(Exception error, string? target) =>
        UiText.Format("Local.Open.Detail", target ?? "—", error.Message, Classify(error).Code);
}

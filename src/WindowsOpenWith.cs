using System.Runtime.InteropServices;

namespace NasDesk;

/// <summary>The Windows "Open with" dialog for one file.</summary>
internal static class WindowsOpenWith
{
    /// <summary>
    /// Closing the dialog without a choice gives false, not an exception.
    /// </summary>
    private const int Cancelled = unchecked((int)0x800704C7); // HRESULT_FROM_WIN32(ERROR_CANCELLED)
    private const int AllowRegistration = 0x1, Execute = 0x4;

    /// <summary>
    /// Must match the shell's OPENASINFO layout; field order and types cannot change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        public string File;
        public string? Class;
        public int Flags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(IntPtr owner, ref OpenAsInfo info);

    /// <summary>Shows the dialog, which opens the file with the chosen app; false when no app was chosen.</summary>
    internal static bool Show(IntPtr owner, string path, CancellationToken ct)
    {
        // Checked once only: the dialog is modal and cannot be cancelled once shown.
        ct.ThrowIfCancellationRequested();
        var info = new OpenAsInfo { File = path, Flags = AllowRegistration | Execute };
        int result = SHOpenWithDialog(owner, ref info);
        if (result == Cancelled) return false;
        // Any other failure is thrown, so WindowsOpenError can read its Windows code.
        Marshal.ThrowExceptionForHR(result);
        return true;
    }
}

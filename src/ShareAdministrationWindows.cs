using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NasDesk;

/// <summary>What Windows itself says about a shared folder reached over the network: its properties
/// dialog and what the signed-in Windows account may do in it.</summary>
internal static class ShareAdministrationWindows
{
    private const uint FilePath = 0x2; // SHOP_FILEPATH

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SHObjectProperties(IntPtr owner, uint type, string name, string? page);

    /// <summary>Opens the Windows properties of the folder (the dialog runs on its own).</summary>
    internal static async Task ShowPropertiesAsync(IntPtr owner, string path, CancellationToken ct)
    {
        // Touching the folder's attributes off the UI thread makes an unreachable or missing path
        // fail or wait in the background before the shell is asked for its dialog.
        await Task.Run(() => new DirectoryInfo(path).Attributes, ct); // reach the server off the UI thread
        ct.ThrowIfCancellationRequested();
        // The call only reports true or false, so the Win32Exception takes its code from the last
        // error that SetLastError preserves.
        if (!SHObjectProperties(owner, FilePath, path, null)) throw new Win32Exception();
    }

    /// <summary>From the folder's access rules: whether this Windows account may list it,
    /// create files and folders in it and delete in it.</summary>
    internal static Task<string> InspectAsync(string path, CancellationToken ct) => Task.Run(() =>
    {
        var security = new DirectoryInfo(path).GetAccessControl();
        using var identity = WindowsIdentity.GetCurrent();
        // The account is the user's own SID plus every group SID of the token. A token with no
        // group list still counts the user.
        var account = new HashSet<IdentityReference>(identity.Groups ?? new IdentityReferenceCollection()) { identity.User! };
        FileSystemRights allowed = 0, denied = 0;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // InheritOnly rules reach only children, never this folder itself.
            if (!account.Contains(rule.IdentityReference) || rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)) continue;
            if (rule.AccessControlType == AccessControlType.Allow) allowed |= rule.FileSystemRights;
            else denied |= rule.FileSystemRights;
        }
        // A right counts as allowed only when every bit is allowed and no bit is denied, so a deny
        // wins whatever the rule order. ListDirectory allowed through one group and denied through
        // another reads as Denied.
        string Can(FileSystemRights rights) => ShareAdministrationText.Get((allowed & rights) == rights && (denied & rights) == 0 ? "Allowed" : "Denied");
        return string.Join(Environment.NewLine,
            ShareAdministrationText.Format("Field", ShareAdministrationText.Get("List"), Can(FileSystemRights.ListDirectory)),
            ShareAdministrationText.Format("Field", ShareAdministrationText.Get("CreateFile"), Can(FileSystemRights.CreateFiles)),
            ShareAdministrationText.Format("Field", ShareAdministrationText.Get("CreateFolder"), Can(FileSystemRights.CreateDirectories)),
            ShareAdministrationText.Format("Field", ShareAdministrationText.Get("Delete"), Can(FileSystemRights.DeleteSubdirectoriesAndFiles)));
    }, ct);
}

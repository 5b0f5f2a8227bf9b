/*
 * Exposes the busy flag, the folder that other parts of the application may show, and an activity
 * label with its change event. CurrentFolder returns "/" unless the displayed page belongs to the
 * current client's live session and no operation is running, so callers never receive a folder
 * from a stale or half-finished listing. SetActivity raises ActivityChanged only when the text
 * really changes.
 */
namespace NasDesk;

public sealed partial class FileBrowserView
{
    /// <summary>
    /// Set by Run and by the modal paths in OpenTools, OpenSelected and OpenInWindows; almost every
    /// entry point refuses to act while it is true.
    /// </summary>
    public bool Busy { get; private set; }

    public string CurrentFolder
    {
        get
        {
            if (activeClient != connection() || activeClient?.Session is null ||
                activeClient.Session != pageSession || Busy || page is null ||
                !available())
            {
                return "/";
            }
            return folder;
        }
    }

    /// <summary>
    /// Holds Run's label or the text reported by the tools window, and null while idle.
    /// </summary>
    public string ActivityText { get; private set; }

    public event EventHandler ActivityChanged;

    private void SetActivity(string value)
    {
        if (ActivityText == value) return;
        ActivityText = value;
        ActivityChanged?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Holds the column chooser menu, the map from each grid column to the server field it sorts and
 * toggles, and the current server-side sort that Load passes to every new listing.
 */
using System.Windows.Controls;

namespace NasDesk;

public sealed partial class FileBrowserView
{
    private readonly ContextMenu columnMenu = new();
    private readonly Dictionary<DataGridColumn, string> columnFields = new();
    private FileListSort sort = FileListSort.Default;
}

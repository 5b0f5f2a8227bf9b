/*
 * Keeps the share sidebar within bounds, hides it in narrow views and saves the width the user
 * picks with the splitter. The first width comes from settings, clamped to 96 to 1600 or
 * defaulting to 190. Every layout resize recomputes the column limits from that preferred width,
 * and a splitter drag or arrow-key move writes the new actual width back. SaveBrowserLayout is
 * also used by the column chooser and turns file errors into a warning in the status line.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace NasDesk;

public sealed partial class FileBrowserView
{
    private readonly ColumnDefinition shareColumn;
    private readonly Border sharePane;
    /// <summary>
    /// Preferred width; the column can be narrower than this when the view lacks room, but the
    /// preference itself stays unchanged.
    /// </summary>
    private double sidebarWidth;

    private void ConfigureSplitter(
        Grid layout, GridSplitter splitter, ColumnDefinition divider)
    {
        // For example a stored 50 becomes 96, while NaN, infinity, a missing value or a null
        // settings object give 190.
        sidebarWidth = settings?.FileSidebarWidth is { } width && double.IsFinite(width)
            ? Math.Clamp(width, 96d, 1600d) : 190d;
        AutomationProperties.SetName(splitter, ExplorerText.Get("ShareWidth"));
        splitter.ToolTip = ExplorerText.Get("ShareWidth");
        // DragCompleted covers mouse drags and KeyUp covers the arrow-key increments, so both ways
        // of resizing are saved.
        splitter.DragCompleted += (_, _) => PersistSidebarWidth();
        splitter.KeyUp += (_, e) =>
        {
            if (e.Key is Key.Left or Key.Right) PersistSidebarWidth();
        };
        // The collapse test reads the whole view's width, whereas the maximum is based on the
        // layout grid's width.
        layout.SizeChanged += (_, _) =>
        {
            bool collapsed = ActualWidth < 600;
            sharePane.Visibility = splitter.Visibility = collapsed
                ? Visibility.Collapsed : Visibility.Visible;
            divider.Width = new GridLength(collapsed ? 0 : 8);
            shareColumn.MinWidth = collapsed ? 0 : 96;
            // Leaves at least 275 for the divider and file pane: a 1000-wide layout allows up to
            // 725, and a 300-wide layout still allows 96, so the clamp below always has a minimum
            // no greater than its maximum.
            shareColumn.MaxWidth = collapsed ? 0
                : Math.Max(96d, layout.ActualWidth - 275d);
            shareColumn.Width = new GridLength(collapsed ? 0 :
                Math.Clamp(sidebarWidth, 96d, shareColumn.MaxWidth));
        };
    }

    private void PersistSidebarWidth()
    {
        // While collapsed the column is forced to zero, so its width is not a user choice and is
        // not saved.
        if (ActualWidth < 600) return;
        sidebarWidth = shareColumn.ActualWidth;
        // Without settings the new width still applies for the life of this view.
        if (settings is null) return;
        settings.FileSidebarWidth = sidebarWidth;
        SaveBrowserLayout();
    }

    /// <summary>
    /// Saves the browser layout; a failed save is reported without
    /// interrupting the browser.
    /// </summary>
    private void SaveBrowserLayout()
    {
        try
        {
            settings?.Save();
        }
        catch (Exception error) when (error is
            IOException or UnauthorizedAccessException)
        {
            message.Text = ExplorerText.Get("SaveFailed");
            message.Foreground = Theme.Warning;
        }
    }
}

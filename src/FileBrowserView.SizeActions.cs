/*
 * Provides the routed command that a folder's size cell invokes and starts one background size
 * measurement when it executes. The handler re-checks the CanExecute conditions registered in
 * CreateSizeColumn, because state can change between enabling the button and running the command;
 * only one measurement runs at a time, guarded by sizeWorkerRunning.
 */
using System.Linq;
using System.Windows.Input;

namespace NasDesk;

public sealed partial class FileBrowserView
{
    /// <summary>
    /// Static so the size cell template can reach it through x:Static.
    /// </summary>
    public static RoutedCommand MeasureFolderSize { get; } = new(
        nameof(MeasureFolderSize), typeof(FileBrowserView));

    private void MeasureSize(object sender, ExecutedRoutedEventArgs e)
    {
        // Marked handled even when rejected, so the command does not route further.
        e.Handled = true;
        // A row from an older listing, or a folder whose size is no longer needed, is ignored.
        if (sizeWorkerRunning || !CanMeasureSize() ||
            e.Parameter is not NasFile item || !item.NeedsDirectorySize ||
            listing is not { } view || !view.Rows.Contains(item) ||
            CaptureBinding() is not { } binding)
        {
            return;
        }
        // MeasureDirectoryAsync yields before doing any work, so sizeWorker is assigned before the
        // measurement runs, and the method's finally block resets these two fields.
        sizeWorkerRunning = true;
        sizeBinding = binding;
        sizeWorker = MeasureDirectoryAsync(view, item, binding, binding.Client.Session);
        // Re-queries CanExecute so every other folder's size button turns disabled while this
        // measurement runs.
        CommandManager.InvalidateRequerySuggested();
    }
}

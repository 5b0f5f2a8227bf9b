/*
 * Runs one folder-size measurement against the server and writes its progress and result into the
 * row it concerns, cancelling it as soon as the view, session, listing or column that requested it
 * changes. CanMeasureSize gates starting, UpdateDirectorySizeAvailability cancels a running
 * measurement once that gate closes, and MeasureDirectoryAsync binds the request to the listing,
 * client and session captured at start. Rows are records, so each update replaces the row in the
 * listing and carries its selection over. StopDirectorySizesAsync lets listing release and
 * disposal wait for the worker.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NasDesk;

public sealed partial class FileBrowserView
{
    private DataGridColumn sizeColumn;
    /// <summary>
    /// The binding of the running measurement; null while none runs.
    /// </summary>
    private FileOperationBinding sizeBinding;
    /// <summary>
    /// The cancellation source of the running measurement, used by UpdateDirectorySizeAvailability
    /// and StopDirectorySizesAsync; null while none runs.
    /// </summary>
    private CancellationTokenSource sizeCancellation;
    /// <summary>
    /// Starts as a completed task so StopDirectorySizesAsync can always be awaited.
    /// </summary>
    private Task sizeWorker = Task.CompletedTask;
    private bool sizeWorkerRunning;
    /// <summary>
    /// Only ever turned on, by a closing release, after which no measurement can start.
    /// </summary>
    private bool sizesClosed;
    /// <summary>
    /// Limit for a single measurement; expiry is reported as TimedOut rather than as cancelled.
    /// </summary>
    private TimeSpan directorySizeTimeout = TimeSpan.FromSeconds(60);

    private bool CanMeasureSize()
    {
        // Measuring needs a visible size column showing the current listing
        // of the active session.
        return !sizesClosed && IsVisible && !Busy && page is not null && listing is not null &&
            sizeColumn?.Visibility == Visibility.Visible &&
            ReferenceEquals(files.ItemsSource, listing.Rows) &&
            ReferenceEquals(activeClient, connection()) &&
            ReferenceEquals(pageSession, activeClient?.Session) &&
            activeClient?.Session is not null && available() &&
            activeClient.Supports("SYNO.FileStation.DirSize", 2);
    }

    /// <summary>
    /// Runs on visibility changes, column toggles and every UpdateActions, so any change that
    /// closes the gate also stops the running request.
    /// </summary>
    private void UpdateDirectorySizeAvailability()
    {
        if (!CanMeasureSize() || sizeBinding?.IsCurrent == false)
            sizeCancellation?.Cancel();
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task MeasureDirectoryAsync(
        FileListing view, NasFile item,
        FileOperationBinding binding, Session session)
    {
        // Let the command handler return before the measurement starts.
        await Task.Yield();
        // State can change during the yield; the finally block below has not been entered yet, so
        // the flags are reset here.
        if (!CanMeasureSize() || !binding.IsCurrent)
        {
            sizeBinding = null;
            sizeWorkerRunning = false;
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        // cancellation follows the view's lifetime and is what outside code cancels, timeout fires
        // after directorySizeTimeout, and request combines both; keeping them apart lets the catch
        // tell a timeout from a cancellation.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        using var timeout = new CancellationTokenSource(directorySizeTimeout);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation.Token, timeout.Token);
        // Cleared again in the finally block, before the using declarations dispose it.
        sizeCancellation = cancellation;
        // OwnsRows asks whether the rows still belong to this listing and session, which is enough
        // to reset the cell; Valid also requires the binding to be current before a result or
        // message is shown.
        bool OwnsRows() => !sizesClosed &&
            ReferenceEquals(listing, view) &&
            ReferenceEquals(activeClient, binding.Client) &&
            ReferenceEquals(binding.Client.Session, session) &&
            ReferenceEquals(pageSession, session);
        bool Valid() => OwnsRows() && binding.IsCurrent;
        // Stop as soon as the session this measurement started with is
        // replaced.
        var operations = new SessionOperations(
            binding.Client, () =>
            {
                if (!ReferenceEquals(binding.Client.Session, session))
                {
                    throw new DsmException(FileToolsText.Get("SessionChanged"), 106, null);
                }
            });
        try
        {
            if (!Valid() || !CanMeasureSize()) return;
            // Marks the cell as calculating, which triggers the template to hide the button.
            SetDirectorySize(view, item.Path, null, DirectorySizeState.Calculating);
            message.Text = ExplorerText.Format("MeasuringFolder", item.Name);
            message.Foreground = Theme.Muted;
            var tools = new FileToolsService(
                operations,
                () => Valid() && CanMeasureSize(), operations);
            long bytes = await tools.DirectorySizeAsync(item.Path, request.Token);
            // A result that arrives after cancellation is still treated as cancelled.
            request.Token.ThrowIfCancellationRequested();
            if (Valid())
            {
                SetDirectorySize(view, item.Path, bytes, DirectorySizeState.None);
                if (!Busy)
                    message.Text = ExplorerText.Format("MeasuredFolder", item.Name, Display.Bytes(bytes));
            }
            else if (OwnsRows())
                SetDirectorySize(view, item.Path, null, DirectorySizeState.None);
        }
        catch (OperationCanceledException)
        {
            if (!OwnsRows()) return;
            // Only the timeout firing on its own counts: hiding the view at 30 seconds cancels the
            // outer source and reports SizeCancelled, while no answer after 60 seconds reports
            // SizeTimedOut.
            bool timedOut = timeout.IsCancellationRequested && !cancellation.IsCancellationRequested;
            SetDirectorySize(view, item.Path, null,
                timedOut ? DirectorySizeState.TimedOut : DirectorySizeState.None);
            // Skipped while another operation runs so its own status text is not overwritten.
            if (!Busy && Valid())
                message.Text = ExplorerText.Get(timedOut ? "SizeTimedOut" : "SizeCancelled");
        }
        // Service and transport failures reset the size cell and report the
        // error; a busy service marks the folder for a later retry.
        catch (Exception error) when (error is DsmException or IOException or HttpRequestException or
            JsonException or InvalidOperationException or TimeoutException)
        {
            if (!OwnsRows()) return;
            // Error codes 105 and 407 put the cell into the Busy state; every other failure
            // returns it to None.
            bool busy = error is DsmException
            {
                Code: 105 or 407
            };
            SetDirectorySize(view, item.Path, null,
                busy ? DirectorySizeState.Busy : DirectorySizeState.None);
            if (!Busy && Valid())
            {
                message.Text = FileStation.ErrorText(error);
                message.Foreground = Theme.Warning;
            }
        }
        finally
        {
            sizeCancellation = null;
            sizeBinding = null;
            sizeWorkerRunning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void SetDirectorySize(
        FileListing view, string path, long? bytes, DirectorySizeState state)
    {
        // Rows are matched by path; a path missing from the listing leaves everything unchanged.
        int index = view.Rows.ToList().FindIndex(row => row.Path == path);
        if (index < 0) return;
        var old = view.Rows[index];
        var replacement = old with
        {
            Size = bytes,
            DirectorySizeState = state
        };
        // The grid's selection holds the old record instance, which is dropped when the row is
        // replaced, so the replacement is selected again to keep a multi-row selection intact.
        bool selected = files.SelectedItems.Contains(old);
        view.Rows[index] = replacement;
        if (selected && !files.SelectedItems.Contains(replacement))
            files.SelectedItems.Add(replacement);
    }

    /// <summary>
    /// A closing call disables measurement for good; the returned worker task lets the caller wait
    /// until the cell updates have finished.
    /// </summary>
    private Task StopDirectorySizesAsync(bool closing)
    {
        sizesClosed |= closing;
        sizeCancellation?.Cancel();
        return sizeWorker;
    }
}

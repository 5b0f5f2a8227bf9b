/*
 * Core of the browser: session tracking, folder loading and paging, drag and drop in both
 * directions, and the file operations. Each server-bound action captures a FileOperationBinding
 * that snapshots client, page and folder, then runs through RunBound and Run, which set Busy, own
 * the cancellation source and reload the folder after a successful change. Load opens listings,
 * LoadMore pages them as the grid scrolls, and RetireListingAsync disposes old ones while
 * ReleaseListingAsync waits for every pending disposal. UpdateActions recomputes the enabled state
 * of every control from session, selection and supported API versions after each state change.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NasDesk;

public sealed partial class FileBrowserView : UserControl, IDisposable
{
    /// <summary>
    /// The data stored under this format is the drag's token, which GetDropEffect compares with
    /// activeDrag to tell this view's drags from any other source.
    /// </summary>
    private const string InternalDropFormat = "NasBox.FileSelection";
    /// <summary>
    /// Token is a new Guid in the 32-digit form for each drag, so a stale data object from an
    /// earlier drag does not match.
    /// </summary>
    private sealed record NasDrag(
        FileOperationBinding Binding,
        NasFile[] Items,
        string Token);

    // Keep the authenticated hostname behind the injected lookup. The browser
    // uses it for strict hostname verification without reading a globally
    // selected profile whose session may differ from this active client.
    private readonly Func<string> authenticatedHostname;
    /// <summary>
    /// Set only while DoDragDrop is running for a drag started in this grid.
    /// </summary>
    private NasDrag activeDrag;
    /// <summary>
    /// Press position of a single click on a row; cleared on release and when a drag starts.
    /// </summary>
    private Point? dragStart;
    private NasFile[] pressedSelection;
    private DropOutline outline;
    /// <summary>
    /// Incremented on every press and release, so the asynchronous drag preparation can tell that
    /// the button went up or was pressed again in the meantime.
    /// </summary>
    private long dragGesture;

    private readonly FileCommandBar commandBar;
    private readonly FileLocationBar locationBar;
    private readonly Func<DsmClient> connection;
    private readonly Func<bool> available;
    private readonly Settings settings;
    private readonly Dictionary<string, Button> actions = new();
    /// <summary>
    /// Maps each share root path to its name; filled by LoadShares and used for share drop targets
    /// and automatic Windows path resolution.
    /// </summary>
    private readonly Dictionary<string, string> sharedRoots = new(StringComparer.Ordinal);
    private readonly FileNavigationHistory history = new();
    /// <summary>
    /// Cancelled only by a closing ReleaseListingAsync; every operation token and background read
    /// is linked to or taken from it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Linked source for the current Run; null while idle.
    /// </summary>
    private CancellationTokenSource operation;
    /// <summary>
    /// activeClient and activeSession are what ActivateAsync last reset for; pageSession is the
    /// session that loaded the current page, and the guards compare all three by reference to
    /// detect a switch or new login.
    /// </summary>
    private DsmClient activeClient;
    private Session activeSession;
    private Session pageSession;
    /// <summary>
    /// First page of the current listing; null while loading or after a reset, and most guards
    /// treat null as no usable folder.
    /// </summary>
    private FilePage page;
    private string folder = "/";
    private NasFile[] sharedEntries = Array.Empty<NasFile>();
    private FileListing listing;
    /// <summary>
    /// The listing Load is still opening; a later release sets this to null so that listing is
    /// discarded when it finishes instead of being published.
    /// </summary>
    private FileListing openingListing;
    /// <summary>
    /// Pending DisposeAsync tasks of retired listings, which ReleaseListingAsync waits for.
    /// </summary>
    private readonly HashSet<Task> listingCleanup = new();
    /// <summary>
    /// Keeps scroll events from starting a second page read while one is running.
    /// </summary>
    private bool readingPage;
    /// <summary>
    /// Stops scroll-triggered paging after a failed read until a read succeeds, for example through
    /// the retry button.
    /// </summary>
    private bool pageReadFailed;
    private bool initialized;
    /// <summary>
    /// OpenInWindows has no Run operation to cancel, so UpdateActions keeps the cancel button
    /// disabled while this is set.
    /// </summary>
    private bool openingLocal;

    /// <summary>
    /// Draws the drop highlight as an adorner; not hit-testable, so it never intercepts the drag
    /// events of the element below it.
    /// </summary>
    private sealed class DropOutline : Adorner
    {
        internal string Caption { get; }

        public DropOutline(UIElement element, string caption) : base(element)
        {
            IsHitTestVisible = false;
            Caption = caption;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            var bounds = new Rect(AdornedElement.RenderSize);
            // Shrinking by one keeps the 2-wide pen inside the element. The caption sits in the
            // top-right corner: with an element 200 wide and text 60 wide the bounds end at 199,
            // so the label starts at 124, is 74 wide and ends at 198.
            if (bounds.Width < 3 || bounds.Height < 3) return;
            bounds.Inflate(-1, -1);
            drawing.DrawRoundedRectangle(null, new Pen(Theme.Accent, 2), bounds, 3, 3);
            if (Caption is null) return;
            var text = new FormattedText(
                Caption,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                12,
                Theme.Text,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var label = new Rect(Math.Max(1, bounds.Right - text.Width - 15), 1, text.Width + 14, text.Height + 6);
            drawing.DrawRoundedRectangle(Theme.Card, new Pen(Theme.Accent, 1), label, 3, 3);
            drawing.DrawText(text, new Point(label.Left + 7, label.Top + 3));
        }
    }

    private void InstallFileDrop()
    {
        // Show a plain arrow over a captioned NAS drop target; other drags
        // keep their default cursors.
        files.GiveFeedback += (_, e) =>
        {
            if (activeDrag is null || outline?.Caption is null) return;
            e.UseDefaultCursors = false;
            Mouse.SetCursor(Cursors.Arrow);
            e.Handled = true;
        };
        // Stop an active NAS drag once its session binding is stale or the
        // view is closing; any other drag continues.
        files.PreviewQueryContinueDrag += (_, e) =>
        {
            if (activeDrag is null || activeDrag.Binding.IsCurrent && !lifetime.IsCancellationRequested)
                return;
            e.Action = DragAction.Cancel;
            e.Handled = true;
        };

        // A press on a button inside a cell gives no row, so it never starts a drag; ClickCount 1
        // keeps double-clicks from starting one either.
        files.PreviewMouseLeftButtonDown += (_, e) =>
        {
            dragGesture++;
            var row = e.OriginalSource is DependencyObject source
                ? Ancestor<Button>(source) is null ? RowAt(source) : null
                : null;
            dragStart = row is not null && e.ClickCount == 1
                ? e.GetPosition(files)
                : null;
            // Pressing an already selected row without modifiers keeps the
            // whole selection available for a drag.
            pressedSelection = row?.IsSelected == true
                && Keyboard.Modifiers == ModifierKeys.None
                    ? Selected
                    : null;
        };
        files.PreviewMouseLeftButtonUp += (_, _) =>
        {
            dragGesture++;
            dragStart = null;
            pressedSelection = null;
        };
        // Nothing happens until the pointer moves past the system drag distance on either axis;
        // dragStart is cleared at once so one press starts at most one drag.
        files.PreviewMouseMove += async (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed ||
                dragStart is not { } start) return;
            var current = e.GetPosition(files);
            if (Math.Abs(current.X - start.X) <
                SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - start.Y) <
                SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            dragStart = null;
            var items = pressedSelection ?? Selected;
            pressedSelection = null;
            var binding = CaptureBinding();
            if (binding is null || items.Length == 0) return;

            // Share roots, whose parent is "/", cannot be copied or moved on the server; such a
            // selection can only be dragged out as Windows paths.
            bool canTransfer = binding.Client.Supports("SYNO.FileStation.CopyMove", 3) &&
                items.All(f => FileStation.Parent(f.Path) != "/");
            // Captured before the await so the check below can see whether the press ended or was
            // repeated while paths were resolving.
            long gesture = dragGesture;
            var drag = new NasDrag(binding, items, Guid.NewGuid().ToString("N"));
            // Once the application owns a drag gesture, WPF/DataGrid editing
            // and other predecessor handlers must not also claim it.
            e.Handled = true;

            try
            {
                // Chat, mail and editor targets consume Windows FileDrop.
                // Add it only when the selected items resolve to unique
                // Windows paths.
                var data = new DataObject(InternalDropFormat, drag.Token);
                bool hasWindowsPaths = await TryAddWindowsFileDropAsync(
                    data, binding, items);
                // Also gives up when there is nothing to offer: no Windows paths and no server
                // transfer allowed.
                if (!binding.IsCurrent ||
                    gesture != dragGesture ||
                    Mouse.LeftButton != MouseButtonState.Pressed ||
                    (!hasWindowsPaths && !canTransfer))
                {
                    return;
                }

                activeDrag = drag;
                // DoDragDrop returns only after the drag ends. When Windows paths are included
                // only Copy is offered, so outside targets cannot move the NAS files.
                DragDrop.DoDragDrop(files, data,
                    hasWindowsPaths
                        ? DragDropEffects.Copy
                        : DragDropEffects.Copy | DragDropEffects.Move);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // The shell can fail a drag transiently; never leak this
                // event exception into the UI dispatcher.
                ShowDropError("DragUnavailable");
            }
            finally
            {
                // Cleared only when it is still this drag, so a newer drag's state is never wiped.
                if (ReferenceEquals(activeDrag, drag))
                {
                    activeDrag = null;
                    ClearOutline();
                }
            }
        };
        // A folder row is the target itself and gets the outline, a file row targets its parent
        // folder and outlines the whole grid, scrollbars and headers give no target, and empty
        // space targets the current folder.
        InstallDropTarget(files, e =>
        {
            var row = RowAt(e.OriginalSource);
            if (row?.Item is NasFile f)
            {
                return f.IsDirectory
                    ? (f.Path, row)
                    : (FileStation.Parent(f.Path), (UIElement)files);
            }
            if (e.OriginalSource is DependencyObject source &&
                (Ancestor<System.Windows.Controls.Primitives.ScrollBar>(source) is not null ||
                 Ancestor<System.Windows.Controls.Primitives.DataGridColumnHeader>(source) is not null))
            {
                return default;
            }
            return (folder, files);
        });
        InstallDropTarget(parentFolder,
            _ => (FileStation.Parent(folder), parentFolder));
    }

    /// <summary>
    /// ContainerFromElement returns the row whose content holds the element, or null outside any
    /// row.
    /// </summary>
    private DataGridRow RowAt(object source)
    {
        return source is DependencyObject node
            ? files.ContainerFromElement(node) as DataGridRow
            : null;
    }

    /// <summary>
    /// The share test runs at drop time because LoadShares can clear sharedRoots; a leftover button
    /// then gives no target.
    /// </summary>
    private void InstallShareDrop(Button button, string target)
    {
        InstallDropTarget(button, _ => sharedRoots.ContainsKey(target) ? (target, button) : default);
    }

    /// <summary>
    /// Preview handlers marked handled keep the grid's own drag handling out. Enter and over both
    /// recompute the effect and caption because the Ctrl key can change during a drag: Ctrl shows
    /// CopyHere, otherwise MoveHere.
    /// </summary>
    private void InstallDropTarget(
        UIElement element,
        Func<DragEventArgs, (string Path, UIElement Outline)> getTarget)
    {
        element.AllowDrop = true;
        element.PreviewDragEnter += (_, e) =>
        {
            e.Handled = true;
            var (path, outline) = getTarget(e);
            e.Effects = GetDropEffect(e, path);
            // Only an internal NAS drag shows a copy or move caption.
            string caption = activeDrag is null || e.Effects == DragDropEffects.None ? null
                : FileDropRules.Text.GetString(e.KeyStates.HasFlag(DragDropKeyStates.ControlKey) ? "CopyHere" : "MoveHere");
            SetOutline(e.Effects == DragDropEffects.None ? null : outline, caption);
        };
        element.PreviewDragOver += (_, e) =>
        {
            e.Handled = true;
            var (path, outline) = getTarget(e);
            e.Effects = GetDropEffect(e, path);
            string caption = activeDrag is null || e.Effects == DragDropEffects.None ? null
                : FileDropRules.Text.GetString(e.KeyStates.HasFlag(DragDropKeyStates.ControlKey) ? "CopyHere" : "MoveHere");
            SetOutline(e.Effects == DragDropEffects.None ? null : outline, caption);
        };
        element.PreviewDragLeave += (_, _) => ClearOutline();
        element.PreviewDrop += (_, e) =>
        {
            e.Handled = true;
            ClearOutline();
            var (path, _) = getTarget(e);
            // The assignment also reports the final effect back to the drag source.
            if ((e.Effects = GetDropEffect(e, path)) == DragDropEffects.None || path is null)
                return;
            try
            {
                if (activeDrag is { } drag)
                {
                    bool move = !e.KeyStates.HasFlag(DragDropKeyStates.ControlKey);
                    // Post the confirmation to the dispatcher so the drop
                    // finishes before a modal dialog appears.
                    _ = Dispatcher.InvokeAsync(() => ConfirmTransferAsync(
                        drag.Binding, drag.Items, path, move, false));
                    return;
                }
                // Drops from outside are accepted only as files whose paths all pass
                // FileDropRules.IsLocalFilePath; anything else gets a warning.
                var binding = CaptureBinding();
                if (binding is not null &&
                        e.Data.TryGetData<string[]>(DataFormats.FileDrop, false, out var paths) &&
                        paths is { Length: > 0 } &&
                        paths.All(FileDropRules.IsLocalFilePath))
                {
                    // Copy the dropped paths before the drag data is released.
                    var selection = paths.ToArray();
                    _ = Dispatcher.InvokeAsync(() => ConfirmLocalDropAsync(
                        binding, path, selection));
                    return;
                }
                e.Effects = DragDropEffects.None;
                ShowDropError("LocalFilesOnly");
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // A transient shell failure must not escape the WPF drop
                // event into the dispatcher's unexpected-error boundary.
                e.Effects = DragDropEffects.None;
                ShowDropError("DragUnavailable");
            }
        };
    }

    /// <summary>
    /// No target while busy, without a page, when unavailable, or when the client or session
    /// differs from the one that loaded the page. For an internal drag with Copy and Move allowed,
    /// no Ctrl gives Move and Ctrl gives Copy; a Copy-only drag stays Copy. Outside files give Copy
    /// when the upload API is available.
    /// </summary>
    private DragDropEffects GetDropEffect(DragEventArgs e, string path)
    {
        if (string.IsNullOrEmpty(path) || Busy || page is null ||
            !available() || activeClient?.Session is null ||
            connection() != activeClient || activeClient.Session != pageSession)
        {
            return DragDropEffects.None;
        }

        try
        {
            if (activeDrag is { } drag)
            {
                if (!drag.Binding.IsCurrent ||
                    !activeClient.Supports("SYNO.FileStation.CopyMove", 3) ||
                    !e.Data.TryGetData<string>(InternalDropFormat, false, out var token) ||
                    token != drag.Token ||
                    !FileDropRules.CanTransfer(drag.Items, path))
                {
                    return DragDropEffects.None;
                }
                var requested = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey)
                    ? DragDropEffects.Copy
                    : DragDropEffects.Move;
                return e.AllowedEffects == DragDropEffects.Copy
                    ? DragDropEffects.Copy
                    : e.AllowedEffects & requested;
            }
            if (activeClient.Supports("SYNO.FileStation.Upload", 2) &&
                e.Data.GetDataPresent(DataFormats.FileDrop, false))
            {
                // Local files are uploaded after an explicit confirmation.
                return e.AllowedEffects & DragDropEffects.Copy;
            }
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Reading the drag data can fail while its source is busy; the
            // target is then unavailable.
        }

        return DragDropEffects.None;
    }

    private async Task ConfirmTransferAsync(
        FileOperationBinding binding,
        NasFile[] items,
        string target,
        bool move,
        bool overwrite)
    {
        // The destination check uses the item paths captured when the drag or copy command
        // started.
        if (!binding.IsCurrent || Busy) return;
        if (!FileDropRules.CanTransfer(items, target))
        {
            message.Text = DesktopText.Get("FileStation.InvalidDestination");
            message.Foreground = Theme.Warning;
            return;
        }

        // At most eight paths are listed: with ten items the preview shows eight lines and a final
        // ellipsis.
        string preview = string.Join("\n",
            items.Take(8).Select(item => item.Path)) +
            (items.Length > 8 ? "\n…" : "");
        string confirmation = DesktopText.Format(
            "FileBrowserView.AffectedPaths",
            items.Length,
            preview,
            target,
            DesktopText.Get(overwrite
                ? "FileBrowserView.ReplaceExisting"
                : "FileBrowserView.StopOnConflict"));
        if (!UpdateConfirmationWindow.Ask(
            Owner,
            DesktopText.Get(move
                ? "FileBrowserView.ConfirmMove"
                : "FileBrowserView.ConfirmCopy"),
            binding.Client.Address.Authority + "\n" +
                confirmation,
            DesktopText.Get(move
                ? "FileBrowserView.MoveNow"
                : "FileBrowserView.CopyNow")))
        {
            return;
        }

        // Runs with the default refresh, so the folder reloads after a successful transfer.
        await RunBound(binding,
            DesktopText.Get(move
                ? "FileBrowserView.Moving"
                : "FileBrowserView.Copying"),
            ct => new FileStation(binding.Operations).CopyMoveAsync(
                items.Select(item => item.Path).ToArray(), target, move,
                overwrite, text => message.Text = text, ct));
    }

    private async Task ConfirmLocalDropAsync(
        FileOperationBinding binding,
        string target,
        string[] paths)
    {
        if (!binding.IsCurrent || Busy) return;
        // Dropping at the root level asks for a destination folder first, since upload and new
        // folder are disabled at "/".
        if (target == "/")
        {
            var picker = new FolderPicker(
                binding.Client,
                FileDropRules.Text.GetString("ChooseDestination"),
                false) { Owner = Owner };
            if (picker.ShowDialog() != true || picker.SelectedPath is null ||
                !binding.IsCurrent)
            {
                return;
            }
            target = picker.SelectedPath;
        }

        var entries = new List<DropUploadEntry>();
        // Scanning runs on the thread pool inside RunBound so Busy and cancel apply; refresh is
        // off because nothing changed on the server yet, and entries is replaced only when the
        // scan succeeds.
        if (!await RunBound(binding,
            FileDropRules.Text.GetString("ReadingSelection"),
            async ct =>
            {
                entries = await Task.Run(
                    () => LocalDropUpload.Prepare(paths, target, ct), ct);
            }, refresh: false) || !binding.IsCurrent)
        {
            return;
        }

        // Each dropped folder needs the create-folder API; the file count shown is entries minus
        // folders.
        int folders = entries.Count(entry => entry.IsDirectory);
        if (folders > 0 &&
            !binding.Client.Supports("SYNO.FileStation.CreateFolder", 2))
        {
            ShowDropError("CreateUnavailable");
            return;
        }

        message.Text = "";
        string counts = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            FileDropRules.Text.GetString("SelectionCounts"),
            entries.Count - folders,
            folders);
        string destination = binding.Client.Address.Authority + " · " + target;
        if (folders > 0)
            destination += "\n" + FileDropRules.Text.GetString("MergeFolders");
        var choice = new UploadConfirmation(destination, paths, counts)
        {
            Owner = Owner
        };
        if (choice.ShowDialog() != true) return;
        await RunBound(binding,
            DesktopText.Get("FileBrowserView.Uploading"),
            ct => LocalDropUpload.ExecuteAsync(entries,
                new FileStation(binding.Operations),
                async (entry, stream, token) =>
                {
                    // The binding is checked before and after each file, so a session change stops
                    // the upload between files.
                    binding.RequireCurrent();
                    await binding.Client.UploadFileCoreAsync(
                        entry.LocalPath, entry.Parent, choice.Overwrite,
                        UploadProgress(entry.Name), token, stream);
                    binding.RequireCurrent();
                },
                ct));
    }
    /// <summary>
    /// Each file gets its own progress object, which writes the file name and progress text into
    /// the status line.
    /// </summary>
    private Progress<TransferProgress> UploadProgress(string name)
        => new(p => message.Text = DesktopText.Format(
            "FileBrowserView.UploadProgress", name, p.Text));

    /// <summary>
    /// Files are uploaded one after another into the folder captured by Upload; a failure on one
    /// file ends the loop and Run reports it.
    /// </summary>
    private async Task ConfirmUploadAsync(
        FileOperationBinding binding, string target, string[] paths)
    {
        if (!binding.IsCurrent || Busy || paths.Length == 0 ||
            !binding.Client.Supports("SYNO.FileStation.Upload", 2))
            return;
        var names = paths.Select(p => Path.GetFileName(p)).ToArray();
        var choice = new UploadConfirmation(
            binding.Client.Address.Authority + " · " + target, names)
        {
            Owner = Owner
        };
        if (choice.ShowDialog() != true) return;
        await RunBound(binding,
            DesktopText.Get("FileBrowserView.Uploading"), async ct =>
        {
            foreach (var path in paths)
            {
                binding.RequireCurrent();
                await binding.Client.UploadFileAsync(path, target,
                    choice.Overwrite, UploadProgress(
                        Path.GetFileName(path)), ct);
                binding.RequireCurrent();
            }
        });
    }

    private void ShowDropError(string key)
    {
        message.Text = FileDropRules.Text.GetString(key);
        message.Foreground = Theme.Warning;
    }

    private void SetOutline(UIElement element, string caption)
    {
        // Nothing is rebuilt when the same element already shows the same caption, which avoids
        // redrawing on every drag-over event.
        if (outline?.AdornedElement == element && outline?.Caption == caption)
            return;
        ClearOutline();
        if (element is null) return;
        var layer = AdornerLayer.GetAdornerLayer(element);
        // Without an adorner layer above the element no outline is drawn.
        if (layer is null) return;
        outline = new DropOutline(element, caption);
        layer.Add(outline);
    }

    private void ClearOutline()
    {
        if (outline is null) return;
        AdornerLayer.GetAdornerLayer(outline.AdornedElement)?.Remove(outline);
        outline = null;
    }

    // Adds the selected items' Windows paths so shell and application
    // targets can consume a NAS drag.
    internal async Task<bool> TryAddWindowsFileDropAsync(
        DataObject data,
        FileOperationBinding binding,
        NasFile[] items)
    {
        // Returns true only when every item resolves to a distinct Windows path, compared without
        // case, so two NAS names that differ only in case give no file list.
        if (!binding.IsCurrent || items.Length == 0) return false;
        try
        {
            var paths = await ResolveExportPathsAsync(
                binding.Client.Address, items, lifetime.Token);
            if (!binding.IsCurrent ||
                paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                    paths.Length)
            {
                return false;
            }
            var collection = new System.Collections.Specialized.StringCollection();
            collection.AddRange(paths);
            data.SetFileDropList(collection);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception error) when (error is
            InvalidOperationException or DsmException or ArgumentException)
        {
            // Once the binding is stale the failure is dropped quietly.
            if (!binding.IsCurrent) return false;
            // Keep an internal drag available when the shell export cannot
            // be resolved.
            message.Text = error.Message;
            message.Foreground = Theme.Warning;
            return false;
        }
    }

    /// <summary>
    /// Without share mappings, paths are built automatically and their server part is replaced by
    /// the resolved server root. With mappings, each item is resolved through them, and each
    /// distinct host is checked once before the paths are returned.
    /// </summary>
    private async Task<string[]> ResolveExportPathsAsync(
        Uri address, NasFile[] items, CancellationToken ct)
    {
        string mappings = settings?.LocalShareMappings;
        if (string.IsNullOrWhiteSpace(mappings))
        {
            string host = settings?.LocalFileHost;
            string hostAddress = settings?.LocalFileHostAddress;
            var paths = items
                .Select(item => LocalFileAccess.BuildAutomaticPath(
                    item.Path, address, sharedRoots, host, hostAddress))
                .ToArray();
            string server = await WindowsFileHost.ResolveServerRootAsync(
                address, host, hostAddress, ct, authenticatedHostname?.Invoke());
            // The part after the host is kept: for \\srv\share\a.txt the search from index 2 finds
            // the backslash after srv, leaving \share\a.txt to append to the server root.
            return paths.Select(path => server + path[path.IndexOf('\\', 2)..])
                .ToArray();
        }

        string[] mapped = items
            .Select(item => LocalFileAccess.Resolve(
                item.Path, mappings, address, settings.LocalShareAddress))
            .ToArray();
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in mapped)
            hosts.Add(path[2..path.IndexOf('\\', 2)]);
        foreach (var mappedHost in hosts)
            await LocalFileAccess.EnsurePrivateHostAsync(mappedHost, ct);
        return mapped;
    }

    private void ConfigureColumns(DataTemplate nameTemplate, Panel tools)
    {
        // Without saved settings, type, size and modified are shown; name is always shown.
        string[] selected = settings?.FileColumns ?? new[] { "type", "size", "mtime" };
        AddColumn(new DataGridTemplateColumn
        {
            Header = DesktopText.Get("FileBrowserView.NameColumn"),
            CellTemplate = nameTemplate,
            SortMemberPath = "name",
            SortDirection = System.ComponentModel.ListSortDirection.Ascending,
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            MinWidth = 190
        }, "name");
        AddTextColumn(DesktopText.Get("FileBrowserView.TypeColumn"), "Kind", "type", 85);
        AddColumn(CreateSizeColumn(), "size");
        AddTextColumn(DesktopText.Get("FileBrowserView.ModifiedColumn"), "ModifiedText", "mtime", 150);
        AddTextColumn(ExplorerText.Get("Created"), "CreatedText", "crtime", 150);
        AddTextColumn(ExplorerText.Get("Accessed"), "AccessedText", "atime", 150);
        AddTextColumn(ExplorerText.Get("MetadataChanged"), "MetadataChangedText", "ctime", 160);
        // Column headers open the column chooser; the header style is based
        // on the current theme's header style.
        var headerStyle = new Style(
            typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
            files.TryFindResource(
                typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)) as
                Style);
        headerStyle.Setters.Add(new Setter(
            ContextMenuProperty, columnMenu));
        files.ColumnHeaderStyle = headerStyle;

        // The handler passed in does nothing; the Click handler added below opens the column menu
        // under the button.
        var choose = Theme.Button(ExplorerText.Get("Columns"),
            ExplorerText.Get("ColumnTip"), (_, _) => { });
        choose.Click += (_, _) =>
        {
            columnMenu.PlacementTarget = choose;
            columnMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            columnMenu.IsOpen = true;
        };
        tools.Children.Add(choose);
        files.ToolTip = ExplorerText.Get("SortTip");
        // Sorting reloads the folder with the chosen sort instead of
        // sorting only the loaded rows.
        files.Sorting += async (_, args) =>
        {
            // Handled stops the grid's local sort so only the server order applies.
            args.Handled = true;
            if (Busy || activeClient?.Session is null ||
                !columnFields.TryGetValue(args.Column, out var field))
            {
                return;
            }
            var previous = sort;
            // The same field toggles between ascending and descending; a new field starts
            // ascending. From name ascending, one click gives name descending, the next gives name
            // ascending again, and a click on size gives size ascending.
            sort = new FileListSort(field, field == previous.Field && !previous.Descending);
            if (!await Load())
            {
                sort = previous;   // A stale/refused request never becomes state.
                return;
            }
            // Sort arrows are moved only after the reload succeeds, so a refused sort leaves them
            // unchanged.
            foreach (var col in files.Columns)
            {
                col.SortDirection = col == args.Column
                    ? (sort.Descending
                        ? System.ComponentModel.ListSortDirection.Descending
                        : System.ComponentModel.ListSortDirection.Ascending)
                    : null;
            }
        };

        // Each column gets a checkable chooser item; StaysOpenOnClick lets several columns be
        // toggled in one opening, and the name item is disabled so it cannot be hidden.
        void AddColumn(DataGridColumn col, string field)
        {
            bool fixedName = field == "name";
            bool visible = fixedName || selected.Contains(field, StringComparer.Ordinal);
            col.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            files.Columns.Add(col);
            columnFields.Add(col, field);
            var item = new MenuItem
            {
                Header = col.Header,
                IsCheckable = true,
                IsChecked = visible,
                IsEnabled = !fixedName,
                StaysOpenOnClick = true
            };
            item.Click += (_, _) =>
            {
                col.Visibility = item.IsChecked
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Hiding the size column closes the measurement gate, which cancels a running
                // measurement.
                UpdateDirectorySizeAvailability();
                if (settings is null) return;
                // Saves the field names of all visible columns, which replaces the previous
                // choice.
                settings.FileColumns = columnFields
                    .Where(p => p.Key.Visibility == Visibility.Visible)
                    .Select(p => p.Value).ToArray();
                SaveBrowserLayout();
            };
            columnMenu.Items.Add(item);
        }

        // property is the bound display property of NasFile, while field is the server name used
        // for sorting and in the saved column list.
        void AddTextColumn(string header, string property, string field, int width)
        {
            AddColumn(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(property),
                SortMemberPath = field,
                Width = width
            }, field);
        }
    }

    /// <summary>
    /// Returns null while busy or when the page is not from the current session. The binding it
    /// returns stops being current as soon as the client, page, session or folder changes or the
    /// service becomes unavailable, so any reload makes older bindings stale.
    /// </summary>
    private FileOperationBinding CaptureBinding()
    {
        var client = activeClient;
        var currentPage = page;
        string currentFolder = folder;
        if (Busy || client?.Session is null || currentPage is null ||
            pageSession != client.Session || connection() != client ||
            !available())
        {
            return null;
        }
        return new FileOperationBinding(client, () =>
            activeClient == client && connection() == client &&
            page == currentPage && pageSession == client.Session &&
            folder == currentFolder && available());
    }

    /// <summary>
    /// A stale binding reports SessionChanged and returns false without starting Run; inside Run
    /// the binding is checked again before and after the action.
    /// </summary>
    private Task<bool> RunBound(
        FileOperationBinding binding,
        string label,
        Func<CancellationToken, Task> action,
        bool refresh = true)
    {
        if (!binding.IsCurrent)
        {
            message.Text = FileToolsText.Get("SessionChanged");
            message.Foreground = Theme.Warning;
            return Task.FromResult(false);
        }
        return Run(label, async ct =>
        {
            binding.RequireCurrent();
            await action(ct);
            binding.RequireCurrent();
        }, refresh);
    }

    /// <summary>
    /// A different client or session clears every piece of browser state and releases the old
    /// listings without waiting. The first activation with a live session loads the shares and then
    /// the root listing.
    /// </summary>
    public async Task ActivateAsync()
    {
        var client = connection();
        if (client != activeClient || client?.Session != activeSession)
        {
            _ = ReleaseListingAsync();
            activeClient = client;
            activeSession = client?.Session;
            initialized = false;
            folder = "/";
            sharedEntries = Array.Empty<NasFile>();
            page = null;
            pageSession = null;
            files.ItemsSource = null;
            shares.Children.Clear();
            sharedRoots.Clear();
            history.Reset();
            address.Text = "/";
            paging.Text = "";
            search.Clear();
            recursive.IsChecked = false;
            message.Text = selectionText.Text = "";
            ClearActionError();
        }
        if (!initialized && !Busy && available() && client?.Session is not null)
        {
            initialized = true;
            await LoadShares();
            // LoadShares sets initialized from its result, so a failed share load leaves it false
            // and the next activation tries again.
            if (initialized) await Load();
        }
        UpdateActions();
    }

    public void UpdateAvailability()
    {
        UpdateActions();
    }

    /// <summary>
    /// Navigates only when the client and session seen at the call are still the active ones after
    /// activation, so a switch during activation cancels the request.
    /// </summary>
    public async Task OpenFolderAsync(string path)
    {
        var requestedClient = connection();
        var session = requestedClient?.Session;
        await ActivateAsync();
        if (session is not null && requestedClient == activeClient &&
            session == requestedClient?.Session)
        {
            await Navigate(path);
        }
    }

    public Task OpenToolsAsync() => OpenTools(false);

    public Task OpenActivitiesAsync() => OpenTools(true);

    /// <summary>
    /// Sets Busy itself around the modal tools window instead of using Run. The Current check is
    /// passed to the window, and afterwards the view navigates to the folder the window asks for,
    /// or reloads when it reports changed files, but only while the same session is still current.
    /// </summary>
    private async Task OpenTools(bool showTasks)
    {
        if (Busy) return;
        await ActivateAsync();
        var client = activeClient;
        var session = client?.Session;
        bool Current() => connection() == client &&
            session == client.Session && available();
        if (Busy || client is null || session is null || !available()) return;
        if (!Current()) return;
        Busy = true;
        UpdateActions();
        var window = new FileToolsWindow(client, Current, folder, Selected,
            SetActivity, lifetime.Token, showTasks) { Owner = Owner };
        try
        {
            window.ShowDialog();
        }
        finally
        {
            SetActivity(null);
            Busy = false;
            UpdateActions();
        }
        if (!Current()) return;
        string target = window.NavigateTo;
        if (target is not null) await Navigate(target);
        else if (window.FilesChanged) await Load();
    }

    /// <summary>
    /// The binding checks only the client and availability because no page exists yet. Shares are
    /// read page by page: with 250 shares in pages of 100 the offsets are 0, 100 and 200, and the
    /// loop stops at 250.
    /// </summary>
    private async Task LoadShares()
    {
        if (activeClient?.Session is null || Busy || !available()) return;
        var loadingClient = activeClient;
        var binding = new FileOperationBinding(
            loadingClient,
            () => activeClient == loadingClient &&
                connection() == loadingClient && available());
        sharedRoots.Clear();
        sharedEntries = Array.Empty<NasFile>();
        shares.Children.Clear();
        initialized = await Run(DesktopText.Get("FileBrowserView.LoadingShares"), async ct =>
        {
            var station = new FileStation(binding.Operations);
            var top = new List<NasFile>();
            int shareOffset = 0;
            while (true)
            {
                var page = await station.ListAsync("/", shareOffset, "", ct);
                // A page at the wrong offset, or an empty page before the total is reached, throws
                // instead of looping forever.
                if (page.Offset != shareOffset ||
                    page.Files.Length == 0 && shareOffset < page.Total)
                {
                    throw new InvalidOperationException(
                        ExplorerText.Get("InvalidPage"));
                }
                top.AddRange(page.Files);
                shareOffset += page.Files.Length;
                if (shareOffset >= page.Total) break;
            }
            shares.Children.Clear();
            sharedRoots.Clear();
            foreach (var shareGroup in top.Where(
                entry => entry.IsDirectory && FileStation.Parent(entry.Path) == "/")
                .GroupBy(entry => entry.Path, StringComparer.Ordinal))
            {
                // Only a root path whose entries all carry one name becomes
                // a share root.
                if (shareGroup.Select(entry => entry.Name).Distinct(StringComparer.Ordinal).Count() == 1)
                    sharedRoots.Add(shareGroup.Key, shareGroup.First().Name);
            }
            var all = Theme.Button(
                DesktopText.Get("FileBrowserView.AllFolders"),
                DesktopText.Get("FileBrowserView.AllFoldersTip"),
                async (_, _) => await Navigate("/"));
            all.Margin = new Thickness(0, 0, 0, 8);
            shares.Children.Add(all);
            // Only entries whose name matches their root's name become buttons, one per path.
            sharedEntries = top.Where(f => sharedRoots.TryGetValue(f.Path, out var n) && n == f.Name)
                .DistinctBy(f => f.Path).ToArray();
            foreach (var entry in sharedEntries)
            {
                var button = Theme.Button(entry.Name, entry.Path,
                    async (_, _) => await Navigate(entry.Path));
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, 2, 0, 2);
                button.Padding = new Thickness(8, 9, 8, 9);
                button.Background = Brushes.Transparent;
                button.BorderThickness = new Thickness(0);
                shares.Children.Add(button);
                InstallShareDrop(button, entry.Path);
            }
        }, false);
    }

    /// <summary>
    /// Shares reload first; if that fails, the current listing is dropped and its rows cleared
    /// instead of reloaded.
    /// </summary>
    private async Task RefreshFolder()
    {
        if (Busy || !available() || activeClient?.Session is null) return;
        await LoadShares();
        if (initialized) await Load();
        else
        {
            var old = listing;
            listing = null;
            page = null;
            pageSession = null;
            files.ItemsSource = null;
            paging.Text = "";
            retryPage.Visibility = Visibility.Collapsed;
            if (old is not null) await RetireListingAsync(old);
            UpdateActions();
        }
    }

    /// <summary>
    /// A negative direction goes back and a positive one forward; with no target in that direction
    /// nothing happens.
    /// </summary>
    private Task GoHistory(int direction)
    {
        string path = direction < 0 ? history.BackTarget : history.ForwardTarget;
        return path is null ? Task.CompletedTask : Navigate(path, direction);
    }

    /// <summary>
    /// Invalid paths are rejected before any state changes. On a failed load the previous folder,
    /// search, page, rows, address and paging text are restored; if the client or session changed
    /// during the load nothing is restored or committed, because ActivateAsync has already reset
    /// the view.
    /// </summary>
    private async Task Navigate(string path, int direction = 0)
    {
        if (Busy || !available() || activeClient?.Session is null) return;
        try { FileStation.ValidatePath(path, true); }
        catch (Exception error)
        {
            // A malformed address must not leave half-applied navigation
            // state or start a remote request.
            message.Text = error.Message;
            return;
        }
        var previousFolder = folder;
        var previousSearch = search.Text;
        var previousRows = files.ItemsSource;
        var previousPage = page;
        var previousPaging = paging.Text;
        var navigatingClient = activeClient;
        var navigatingSession = navigatingClient!.Session;
        folder = path;
        // Folder changes always start unfiltered.
        search.Text = "";
        bool loaded = await Load();
        if (activeClient != navigatingClient ||
            navigatingClient.Session != navigatingSession)
        {
            return;
        }
        if (loaded) history.Commit(path, direction);
        else
        {
            folder = previousFolder;
            search.Text = previousSearch;
            page = previousPage;
            files.ItemsSource = previousRows;
            address.Text = folder;
            paging.Text = previousPaging;
        }
        UpdateActions();
    }

    /// <summary>
    /// The page and rows are cleared before loading so no action works on the old listing
    /// meanwhile. ownerOperations throws once the session is replaced mid-request, and the finished
    /// listing is published only if it is still the one being opened.
    /// </summary>
    private async Task<bool> Load()
    {
        if (Busy || lifetime.IsCancellationRequested || activeClient?.Session is null || !available()) { UpdateActions(); return false; }
        var loadingClient = activeClient;
        var loadingSession = loadingClient.Session;
        var binding = new FileOperationBinding(
            loadingClient,
            () => activeClient == loadingClient &&
                connection() == loadingClient && available());
        page = null;
        files.ItemsSource = null;
        address.Text = folder;
        paging.Text = "";
        pageReadFailed = false;
        retryPage.Visibility = Visibility.Collapsed;
        return await Run(DesktopText.Get("FileBrowserView.LoadingFolder"), async ct =>
        {
            var ownerOperations = new SessionOperations(
                loadingClient, () =>
            {
                if (loadingClient.Session != loadingSession)
                {
                    throw new DsmException(FileToolsText.Get(
                        "SessionChanged"), 106, null);
                }
            });
            var station = new FileStation(binding.Operations, ownerOperations);
            var view = new FileListing(station, folder, search.Text.Trim(),
                recursive.IsChecked == true, sharedEntries, sort);
            openingListing = view;
            try
            {
                var first = await view.ReadNextAsync(ct);
                ct.ThrowIfCancellationRequested();
                // Publish the rows only while this request still owns the
                // session and is the latest listing being opened.
                binding.RequireCurrent();
                // A release during the read clears openingListing, so a listing that finishes
                // afterwards is thrown away instead of shown.
                if (openingListing != view)
                    throw new OperationCanceledException(ct);
                var old = listing;
                listing = view;
                page = first;
                pageSession = loadingSession;
                files.ItemsSource = view.Rows;
                address.Text = folder;
                UpdatePageCount(view);
                // The previous listing is disposed in the background; it is no longer shown.
                if (old is not null) _ = RetireListingAsync(old);
            }
            catch
            {
                // The failed listing is disposed before the error goes on to Run, which reports
                // it.
                await RetireListingAsync(view);
                throw;
            }
            finally
            {
                if (openingListing == view)
                    openingListing = null;
            }
            // The root without subfolders shows RootSearchHint, a recursive search shows the index
            // hint, and any other load shows the time of the update.
            message.Text = folder == "/" && recursive.IsChecked != true
                ? ExplorerText.Get("RootSearchHint")
                : recursive.IsChecked == true && search.Text.Length > 0
                    ? DesktopText.Get("FileBrowserView.SearchIndexHint")
                    : DesktopText.Format("FileBrowserView.UpdatedAt", DateTime.Now.ToString("T", System.Globalization.CultureInfo.CurrentCulture));
        }, false);
    }

    /// <summary>
    /// Loads the next page once at most half a viewport, and at least 1, is left to scroll: with a
    /// 600-high viewport, 5000 scrollable and offset 4750, 250 remains and a page is read.
    /// </summary>
    private void OnFileScroll(object sender, ScrollChangedEventArgs e)
    {
        if (e.OriginalSource is not ScrollViewer viewer || pageReadFailed ||
            viewer.ViewportHeight <= 0 ||
            viewer.ScrollableHeight - viewer.VerticalOffset >
            Math.Max(1, viewer.ViewportHeight * 0.5))
        {
            return;
        }
        _ = LoadMore();
    }

    /// <summary>
    /// A total of zero shows the empty-folder text, or the empty-search text when a filter is set.
    /// </summary>
    private void UpdatePageCount(FileListing view)
        => paging.Text = view.Total == 0
            ? search.Text.Length == 0
                ? DesktopText.Get("FileBrowserView.EmptyFolder")
                : ExplorerText.Get("EmptySearch")
            : ExplorerText.Format("ItemsLoaded", view.Rows.Count, view.Total);

    /// <summary>
    /// Does not go through Run, so the view is not marked busy; readingPage allows one read at a
    /// time, and results or errors count only while the same listing and first page are still
    /// shown.
    /// </summary>
    private async Task LoadMore()
    {
        if (readingPage || Busy || page is null || listing is not { HasMore: true } view ||
            !available() || activeClient != connection() ||
            activeClient?.Session != pageSession)
        {
            return;
        }
        readingPage = true;
        retryPage.Visibility = Visibility.Collapsed;
        var initial = page;
        try
        {
            await view.ReadNextAsync(lifetime.Token);
            if (listing == view && page == initial)
            {
                pageReadFailed = false;
                UpdatePageCount(view);
            }
        }
        catch (Exception error)
        {
            if (!lifetime.IsCancellationRequested && listing == view && page == initial)
            {
                pageReadFailed = true;
                retryPage.Visibility = Visibility.Visible;
                message.Text = FileStation.ErrorText(error);
                message.Foreground = Theme.Warning;
            }
        }
        finally { readingPage = false; }
    }

    /// <summary>
    /// The order matters: every button is first enabled from the session and Busy, then individual
    /// rules overwrite that, and the API version checks narrow it further with &amp;=. Copy, for
    /// example, needs a live page, a non-empty selection entirely below the share roots and
    /// CopyMove version 3.
    /// </summary>
    private void UpdateActions()
    {
        bool authenticated = activeClient?.Session is not null &&
            activeClient == connection() && available();
        var selected = Selected;
        bool bound = authenticated && page is not null &&
            pageSession == activeClient?.Session;
        foreach (var button in actions.Values) button.IsEnabled = authenticated && !Busy;
        // Cancel is enabled only while Busy, except while a Windows open runs, which has no
        // cancellation source.
        actions["cancel"].IsEnabled = Busy && !openingLocal;
        actions["cancel"].Visibility = Busy ? Visibility.Visible : Visibility.Collapsed;
        // Upload and new folder are disabled at "/", which lists only shares.
        actions["upload"].IsEnabled = actions["new"].IsEnabled = authenticated && !Busy && folder != "/";
        actions["upload"].IsEnabled &= bound &&
            activeClient?.Supports("SYNO.FileStation.Upload", 2) == true;
        actions["new"].IsEnabled &= bound &&
            activeClient?.Supports("SYNO.FileStation.CreateFolder", 2) == true;
        actions["download"].IsEnabled = bound && !Busy && selected.Length == 1;
        bool insideShares = bound && selected.Length > 0 &&
            selected.All(f => FileStation.Parent(f.Path) != "/");
        foreach (var key in new[] { "copy", "move", "delete" })
            actions[key].IsEnabled = authenticated && !Busy && insideShares;
        actions["rename"].IsEnabled = authenticated && !Busy && insideShares &&
            selected.Length == 1;
        actions["download"].IsEnabled &= activeClient?.Supports("SYNO.FileStation.Download", 2) == true;
        // Images open in the built-in viewer, which needs the download API;
        // folders and other files open without it.
        actions["open"].IsEnabled = bound && !Busy && selected.Length == 1 &&
            (selected[0].IsDirectory || !ImagePreview.CanOpen(selected[0].Path) ||
             activeClient?.Supports("SYNO.FileStation.Download", 2) == true);
        // Opening in Windows resolves the single selected entry to a local
        // network path.
        actions["windows"].IsEnabled = actions["explorer"].IsEnabled = bound && !Busy && selected.Length == 1;
        actions["openWith"].IsEnabled = bound && !Busy && selected.Length == 1 &&
            !selected[0].IsDirectory;
        parentFolder.IsEnabled = authenticated && !Busy && folder != "/";
        actions["rename"].IsEnabled &= activeClient?.Supports("SYNO.FileStation.Rename", 2) == true;
        actions["delete"].IsEnabled &= activeClient?.Supports("SYNO.FileStation.Delete", 2) == true;
        actions["copy"].IsEnabled &= activeClient?.Supports("SYNO.FileStation.CopyMove", 3) == true;
        actions["move"].IsEnabled &= activeClient?.Supports("SYNO.FileStation.CopyMove", 3) == true;
        retryPage.IsEnabled = authenticated && !Busy;
        // The address box, search box and grid are disabled while busy so their state cannot
        // change under a running operation.
        address.IsEnabled = search.IsEnabled = files.IsEnabled = !Busy;
        locationBar.UpdatePath(folder,
            history.BackTarget is not null, history.ForwardTarget is not null);
        commandBar.Update(Busy, selected.Length);
        foreach (var control in navigationControls)
            control.IsEnabled = authenticated && !Busy;
        UpdateDirectorySizeAvailability();
    }

    /// <summary>
    /// One operation at a time: refuses while busy, links its token to the lifetime source, and
    /// always clears Busy and disposes the source in finally. Cancellation and errors only set the
    /// status text, so the result is just success or failure.
    /// </summary>
    private async Task<bool> Run(string label, Func<CancellationToken, Task> action, bool refresh = true)
    {
        if (Busy || activeClient?.Session is null || !available()) return false;
        ClearActionError();
        Busy = true;
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        UpdateActions();
        message.Foreground = Theme.Muted;
        message.Text = label;
        SetActivity(label);
        bool success = false;
        try
        {
            await action(operation.Token);
            success = true;
            if (refresh) message.Text = DesktopText.Get("FileBrowserView.OperationComplete");
        }
        catch (OperationCanceledException) { message.Text = refresh ? DesktopText.Get("FileBrowserView.ChangeCancelled") : DesktopText.Get("FileBrowserView.LoadCancelled"); }
        catch (Exception error) { message.Text = FileStation.ErrorText(error) + (refresh ? DesktopText.Get("FileBrowserView.RefreshBeforeRetry") : ""); message.Foreground = Theme.Warning; }
        finally
        {
            Busy = false;
            operation.Dispose();
            operation = null;
            SetActivity(null);
            UpdateActions();
        }
        // The reload runs after Busy is cleared, because Load refuses to start while busy.
        if (refresh && success) await Load();
        return success;
    }

    private async Task CreateFolder()
    {
        if (!actions["new"].IsEnabled) return;
        var binding = CaptureBinding();
        if (binding is null) return;
        // The destination is captured before the prompt; the binding then rejects the request if
        // the folder changes before it runs.
        string destination = folder;
        string name = TextPrompt.Ask(Owner, DesktopText.Get("FileBrowserView.CreateFolder"), DesktopText.Format("FileBrowserView.NewFolderIn", destination), "", DesktopText.Get("FileBrowserView.CreateFolder"));
        if (name is null) return;
        await RunBound(binding,
            DesktopText.Get("FileBrowserView.CreatingFolder"),
            ct => new FileStation(binding.Operations).CreateFolderAsync(
                destination, name, ct));
    }

    private async Task Rename()
    {
        var selected = Selected;
        if (!actions["rename"].IsEnabled) return;
        var binding = CaptureBinding();
        if (binding is null) return;
        string name = TextPrompt.Ask(Owner, DesktopText.Get("FileBrowserView.Rename"), selected[0].Path, selected[0].Name, DesktopText.Get("FileBrowserView.SaveName"));
        // A cancelled prompt or an unchanged name sends nothing to the server.
        if (name is null || name == selected[0].Name) return;
        await RunBound(binding,
            DesktopText.Get("FileBrowserView.Renaming"),
            ct => new FileStation(binding.Operations).RenameAsync(
                selected[0].Path, name, ct));
    }

    private async Task Delete()
    {
        var selected = Selected;
        if (!actions["delete"].IsEnabled) return;
        var binding = CaptureBinding();
        if (binding is null) return;
        // The confirmation lists at most eight paths, with an ellipsis when more are selected.
        if (!UpdateConfirmationWindow.Ask(Owner, DesktopText.Format("FileBrowserView.ConfirmDeleteTitle", selected.Length), DesktopText.Format("FileBrowserView.ConfirmDeleteMessage", string.Join("\n", selected.Take(8).Select(f => f.Path)) + (selected.Length > 8 ? "\n…" : "")), DesktopText.Get("FileBrowserView.DeleteSelected")))
            return;
        await RunBound(binding,
            DesktopText.Get("FileBrowserView.Deleting"),
            ct => new FileStation(binding.Operations).DeleteAsync(
                selected.Select(f => f.Path).ToArray(),
                s => message.Text = s, ct));
    }

    private async Task CopyMove(bool move)
    {
        var selected = Selected;
        if (!actions[move ? "move" : "copy"].IsEnabled) return;
        var binding = CaptureBinding();
        if (binding is null) return;
        var picker = new FolderPicker(
            binding.Client,
            move ? DesktopText.Get("FileBrowserView.DestinationForMove")
                 : DesktopText.Get("FileBrowserView.DestinationForCopy"),
            true) { Owner = Owner };
        // The picker's overwrite choice is passed on to the confirmation and the transfer.
        if (picker.ShowDialog() != true || picker.SelectedPath is null) return;
        // The confirmation rejects a destination the selection cannot be
        // moved or copied to.
        await ConfirmTransferAsync(
            binding, selected, picker.SelectedPath, move, picker.Overwrite);
    }

    private async Task Upload()
    {
        if (!actions["upload"].IsEnabled) return;
        var binding = CaptureBinding();
        if (binding is null) return;
        string destination = folder;
        var dialog = new OpenFileDialog { Multiselect = true, Title = DesktopText.Format("FileBrowserView.ChooseFiles", destination) };
        if (dialog.ShowDialog(Owner) != true) return;
        await ConfirmUploadAsync(binding, destination, dialog.FileNames);
    }

    /// <summary>
    /// A folder navigates, a file that is not an image opens in Windows, and an image opens the
    /// built-in viewer.
    /// </summary>
    private async Task OpenSelected()
    {
        if (Busy || !available() || activeClient?.Session is null ||
            Selected.Length != 1)
        {
            return;
        }

        var binding = CaptureBinding();
        if (binding is null) return;
        ClearActionError();
        var selected = Selected[0];
        if (selected.IsDirectory)
        {
            await Navigate(selected.Path);
            return;
        }
        if (!ImagePreview.CanOpen(selected.Path))
        {
            await OpenInWindows(false);
            return;
        }
        if (!actions["open"].IsEnabled) return;

        // The viewer pages through the image files of the current listing
        // in their listed order.
        var images = files.Items.Cast<NasFile>().Where(
            f => !f.IsDirectory && ImagePreview.CanOpen(f.Path)).ToArray();
        int start = Array.FindIndex(images, f => f.Path == selected.Path);
        if (start < 0) return;
        var imageClient = binding.Client;
        // The binding is checked around each download, so the viewer stops loading images once the
        // session or folder changes.
        async Task<PreviewPicture> DecodeImageAsync(
            NasFile file, CancellationToken token)
        {
            binding.RequireCurrent();
            byte[] bytes = await imageClient.ReadImageFileAsync(
                file.Path, file.Size, token);
            binding.RequireCurrent();
            return await ImagePreview.DecodeAsync(bytes, token);
        }
        async Task<bool> SaveOriginalAsync(
            NasFile file, Window owner, CancellationToken token)
        {
            var save = new SaveFileDialog
            {
                FileName = file.Name,
                Title = DesktopText.Get("FileBrowserView.SaveOriginalImage"),
                OverwritePrompt = true
            };
            if (save.ShowDialog(owner) != true) return false;
            binding.RequireCurrent();
            await imageClient.DownloadFileAsync(file.Path, save.FileName, true, null, token);
            binding.RequireCurrent();
            return true;
        }
        // Busy is set around the modal viewer so no other action starts while it is open.
        Busy = true; UpdateActions();
        try
        {
            new ImageViewerWindow(
                images, start, DecodeImageAsync, SaveOriginalAsync)
            { Owner = Owner }.ShowDialog();
        }
        finally { Busy = false; UpdateActions(); }
    }

    private async Task Download()
    {
        var selected = Selected;
        if (!actions["download"].IsEnabled) return;
        var binding = CaptureBinding();
        if (binding is null) return;
        var file = selected[0];
        // A folder is saved as a zip archive, and characters not allowed in local file names
        // become underscores.
        var save = new SaveFileDialog { FileName = SafeLocalName(file.Name) + (file.IsDirectory ? ".zip" : ""), Title = DesktopText.Get("FileBrowserView.SaveFromNas"), OverwritePrompt = true };
        if (save.ShowDialog(Owner) != true) return;
        // Do not use Run()'s global refresh here: a confirmed download
        // remains the same folder and must leave response/failure text
        // visible instead of being replaced by "Updated at ...".
        if (await RunBound(binding,
            DesktopText.Get("FileBrowserView.Downloading"),
            ct => binding.Client.DownloadFileAsync(
                file.Path, save.FileName, true,
                new Progress<TransferProgress>(p =>
                    message.Text = DesktopText.Format(
                        "FileBrowserView.DownloadProgress", file.Name, p.Text)),
                ct), refresh: false))
        {
            message.Text = DesktopText.Format("FileBrowserView.DownloadComplete", save.FileName);
        }
    }

    /// <summary>
    /// The selected entry is resolved to a local network path, then opened, shown in Explorer, or
    /// offered to an Open With chooser. InvalidOperationException messages are shown as they are,
    /// and any other failure is classified by ShowWindowsOpenError.
    /// </summary>
    private async Task OpenInWindows(
        bool showInExplorer, bool chooseApplication = false)
    {
        if (Busy || Selected.Length != 1) return;
        ClearActionError();
        if (!available() || activeClient?.Session is null)
        {
            message.Text = UiText.Get("Local.AutoSessionRequired");
            message.Foreground = Theme.Warning;
            return;
        }
        var binding = CaptureBinding();
        if (binding is null)
        {
            message.Text = FileToolsText.Get("SessionChanged");
            message.Foreground = Theme.Warning;
            return;
        }

        var selected = Selected[0];
        // A folder has no file association to choose an application for.
        if (chooseApplication && selected.IsDirectory) return;
        var resolvingClient = binding.Client;
        string target = null;
        openingLocal = true;
        Busy = true;
        UpdateActions();
        try
        {
            string path;
            if (string.IsNullOrWhiteSpace(settings?.LocalShareMappings))
            {
                path = await LocalFileAccess.ResolveAutomaticAsync(
                    selected.Path,
                    resolvingClient.Address,
                    sharedRoots,
                    lifetime.Token,
                    settings?.LocalFileHost,
                    settings?.LocalFileHostAddress,
                    authenticatedHostname?.Invoke());
            }
            else
            {
                path = await LocalFileAccess.ResolveMappedAsync(
                    selected.Path,
                    settings.LocalShareMappings,
                    resolvingClient.Address,
                    settings.LocalShareAddress,
                    lifetime.Token);
            }
            target = path;
            // Resolution can take a while, so the session is checked again before anything
            // launches.
            if (!binding.IsCurrent)
                throw new InvalidOperationException(
                    UiText.Get("Local.AutoSessionRequired"));
            bool opened = true;
            if (chooseApplication)
            {
                opened = WindowsOpenWith.Show(
                    new WindowInteropHelper(Owner).Handle,
                    path, lifetime.Token);
            }
            else
            {
                var info = showInExplorer
                    ? LocalFileAccess.CreateExplorerStartInfo(
                        path, selected.IsDirectory)
                    : LocalFileAccess.CreateOpenStartInfo(path);
                try
                {
                    await LocalFileAccess.LaunchAsync(info);
                }
                catch (System.ComponentModel.Win32Exception launch) when
                    (launch.NativeErrorCode == 1155 &&
                     !showInExplorer && !selected.IsDirectory)
                {
                    // No application is associated with the file; let the
                    // user choose one.
                    if (!binding.IsCurrent)
                        throw new InvalidOperationException(
                            UiText.Get("Local.AutoSessionRequired"));
                    opened = WindowsOpenWith.Show(
                        new WindowInteropHelper(Owner).Handle,
                        path, lifetime.Token);
                }
            }
            if (!opened)
            {
                message.Text = UiText.Get("Local.Open.Cancelled");
                message.Foreground = Theme.Muted;
                return;
            }
            message.Text = UiText.Format("Local.Opened", path);
            message.Foreground = Theme.Muted;
        }
        catch (InvalidOperationException error)
        {
            message.Text = error.Message;
            message.Foreground = Theme.Warning;
        }
        catch (Exception error)
        {
            ShowWindowsOpenError(error, target);
        }
        finally
        {
            openingLocal = false;
            Busy = false;
            UpdateActions();
        }
    }

    private void ClearActionError()
    {
        actionError.Text = "";
        actionError.Visibility = Visibility.Collapsed;
    }

    private void ShowWindowsOpenError(Exception error, string target)
    {
        message.Text = UiText.Get(WindowsOpenError.Classify(error).Key);
        message.Foreground = Theme.Warning;
        actionError.Text = WindowsOpenError.FailureText(error, target);
        actionError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// For example "a:b?.txt" becomes "a_b_.txt".
    /// </summary>
    private static string SafeLocalName(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// The dispose task stays in listingCleanup until it finishes, so ReleaseListingAsync can wait
    /// for it.
    /// </summary>
    private async Task RetireListingAsync(FileListing old)
    {
        var cleanup = old.DisposeAsync().AsTask();
        listingCleanup.Add(cleanup);
        try { await cleanup; }
        finally { listingCleanup.Remove(cleanup); }
    }

    // Releases the current listings; closing also cancels all work of this
    // view for good.
    internal async Task ReleaseListingAsync(bool closing = false)
    {
        // Measurements are cancelled first, then a closing release cancels the lifetime and the
        // running operation. Both listing fields are cleared before retirement so nothing
        // publishes into them, and the final waits cover earlier retirements, including those
        // started by Load.
        var sizesStopped = StopDirectorySizesAsync(closing);
        if (closing)
        {
            lifetime.Cancel();
            operation?.Cancel();
        }
        var retiredListing = listing;
        var retiredOpening = openingListing;
        listing = null;
        openingListing = null;
        if (retiredListing is not null)
            _ = RetireListingAsync(retiredListing);
        if (retiredOpening is not null)
            _ = RetireListingAsync(retiredOpening);
        // Wait for every listing retirement still in progress.
        await Task.WhenAll(listingCleanup.ToArray());
        await sizesStopped;
    }

    public void Dispose()
    {
        // ReleaseListingAsync cancels lifetime before its first await, so the cancellation is
        // requested before the source is disposed here; the release itself is not awaited.
        _ = ReleaseListingAsync(true);
        lifetime.Dispose();
    }
}

/*
 * Shows a list of image entries one at a time, loading each decoded preview through the supplied
 * load delegate and saving the original through the optional download delegate. Buttons and arrow
 * keys change index and call LoadCurrentAsync, which cancels any earlier load through the shared
 * pending source, so only the newest request may publish its picture. Zoom state (zoom, fit) is
 * turned into image size by ApplyZoom whenever the picture, the viewport size or the zoom changes,
 * and dragging pans the viewport. Closing sets closed, cancels all work and drops the picture, and
 * each async continuation checks closed before touching the UI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NasDesk;

/// <summary>
/// Full image viewer. The active image is loaded on demand. Download saves the
/// original file, never the decoded view.
/// </summary>
public sealed class ImageViewerWindow : Window
{
    /// <summary>
    /// Filled from a ToArray copy, so later changes to the caller's list cannot move the entry that
    /// index points at.
    /// </summary>
    private readonly IReadOnlyList<NasFile> entries;
    private readonly Func<NasFile, CancellationToken, Task<PreviewPicture>> load;
    private readonly Func<NasFile, Window, CancellationToken, Task<bool>>? download;
    /// <summary>
    /// Cancelled and disposed on Closed; every load token is linked to it and the download receives
    /// its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Stretch.Fill plus the Width and Height set by ApplyZoom make the image render at exactly
    /// pixel size times zoom.
    /// </summary>
    private readonly Image photo = new() { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer viewport;
    private readonly Grid stage;
    private readonly TextBlock title = Theme.Label("", 22);
    private readonly TextBlock subtitle = Theme.Label("", 11, Theme.Muted);
    private readonly TextBlock info = Theme.Label("", 12, Theme.Muted);
    private readonly TextBlock status = Theme.Label("", 16, Theme.Muted);
    private readonly TextBlock zoomLabel = Theme.Label("100 %", 12);
    private readonly Button previous;
    private readonly Button next;
    private readonly Button save;
    private readonly Button zoomIn;
    private readonly Button zoomOut;
    private readonly Button actual;
    private readonly Button fitButton;
    /// <summary>
    /// Source of the newest load; a finished load compares it by reference to learn whether it is
    /// still current.
    /// </summary>
    private CancellationTokenSource? pending;
    private PreviewPicture? picture;
    private int index;
    /// <summary>
    /// Scale factor: at 1 the image width in device-independent units equals its pixel width.
    /// </summary>
    private double zoom = 1;
    /// <summary>
    /// While true, ApplyZoom recomputes zoom from the viewport size; SetZoom clears it.
    /// </summary>
    private bool fit = true;
    private bool closed;
    private bool saving;
    /// <summary>
    /// Pointer position in viewport coordinates at drag start, null when no drag is active; dragX
    /// and dragY hold the scroll offsets at that moment.
    /// </summary>
    private Point? drag;
    private double dragX;
    private double dragY;

    public ImageViewerWindow(IReadOnlyList<NasFile> entries, int index, Func<NasFile, CancellationToken, Task<PreviewPicture>> load, Func<NasFile, Window, CancellationToken, Task<bool>>? download = null)
    {
        // Rejecting an empty list or an out-of-range start guarantees entries[index] is valid from
        // here on.
        if (entries.Count == 0 || index < 0 || index >= entries.Count)
        {
            throw new ArgumentException(DesktopText.Get("ImageViewerWindow.SelectImage"));
        }
        this.entries = entries.ToArray();
        this.index = index;
        this.load = load;
        this.download = download;
        Title = DesktopText.Get("ImageViewerWindow.ViewerTitle");
        Width = 1100;
        Height = 800;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        viewport = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Theme.Background
        };
        stage = new Grid();

        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new DockPanel { Margin = new Thickness(4, 0, 4, 16) };
        var close = Theme.Button(DesktopText.Get("ImageViewerWindow.Close"), DesktopText.Get("ImageViewerWindow.CloseTip"), (_, _) => Close());
        close.IsCancel = true;
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var titles = new StackPanel();
        titles.Children.Add(title);
        titles.Children.Add(subtitle);
        header.Children.Add(titles);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var controls = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        previous = Theme.Button("←", DesktopText.Get("ImageViewerWindow.PreviousImageTip"), async (_, _) => await MoveAsync(-1));
        next = Theme.Button("→", DesktopText.Get("ImageViewerWindow.NextImageTip"), async (_, _) => await MoveAsync(1));
        // Steps of 1.25 in either direction; SetZoom ignores them while no picture is shown and
        // clamps the result.
        zoomOut = Theme.Button("−", DesktopText.Get("ImageViewerWindow.ZoomOutTip"), (_, _) => SetZoom(zoom / 1.25));
        zoomIn = Theme.Button("+", DesktopText.Get("ImageViewerWindow.ZoomInTip"), (_, _) => SetZoom(zoom * 1.25));
        actual = Theme.Button("100 %", DesktopText.Get("ImageViewerWindow.ActualSizeTip"), (_, _) => SetZoom(1));
        // Turning fit back on lets ApplyZoom recompute zoom from the viewport instead of keeping
        // the manual value.
        fitButton = Theme.Button(DesktopText.Get("ImageViewerWindow.Fit"), DesktopText.Get("ImageViewerWindow.FitTip"), (_, _) => { fit = true; ApplyZoom(); });
        save = Theme.Button(DesktopText.Get("ImageViewerWindow.DownloadOriginal"), DesktopText.Get("ImageViewerWindow.DownloadOriginalTip"), async (_, _) => await SaveAsync());
        foreach (var element in new UIElement[] { previous, next, zoomOut, zoomLabel, zoomIn, actual, fitButton, save })
        {
            controls.Children.Add(element);
        }
        zoomLabel.Margin = new Thickness(12, 0, 8, 0);
        zoomLabel.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(controls);
        info.TextAlignment = TextAlignment.Center;
        info.Margin = new Thickness(0, 10, 0, 0);
        footer.Children.Add(info);
        var hint = Theme.Label(DesktopText.Get("ImageViewerWindow.NavigationTip"), 11, Theme.Muted);
        hint.TextAlignment = TextAlignment.Center;
        footer.Children.Add(hint);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        stage.Children.Add(photo);
        viewport.Content = stage;
        var viewer = new Grid();
        viewer.Children.Add(viewport);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(30);
        status.TextAlignment = TextAlignment.Center;
        // Not hit-testable, so clicks on the status text still reach the stage for dragging.
        status.IsHitTestVisible = false;
        viewer.Children.Add(status);
        root.Children.Add(new Border
        {
            Child = viewer,
            Background = viewport.Background,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true
        });
        Content = root;

        // Refits on resize; when fit is off the same zoom is reapplied, but the stage minimum size
        // still tracks the new viewport.
        viewport.SizeChanged += (_, _) => ApplyZoom();
        viewport.PreviewMouseWheel += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && picture != null)
            {
                // 0.8 is 1/1.25, so one notch in and one notch out return to the same zoom;
                // marking the event handled stops the ScrollViewer from scrolling.
                SetZoom(zoom * (e.Delta > 0 ? 1.25 : .8));
                e.Handled = true;
            }
        };
        stage.MouseLeftButtonDown += (_, e) =>
        {
            if (picture == null)
            {
                return;
            }
            // Measured against the viewport, not the stage, because the stage itself moves as
            // scrolling changes and would skew the delta.
            drag = e.GetPosition(viewport);
            dragX = viewport.HorizontalOffset;
            dragY = viewport.VerticalOffset;
            // Capture keeps MouseMove arriving while the pointer is outside the stage.
            stage.CaptureMouse();
            stage.Cursor = Cursors.Hand;
            e.Handled = true;
        };
        stage.MouseMove += (_, e) =>
        {
            if (drag is not { } start)
            {
                return;
            }
            var current = e.GetPosition(viewport);
            // New offset is the start offset minus the pointer movement: dragX 200, start.X 300,
            // current.X 350 gives 150, so the image follows the pointer.
            viewport.ScrollToHorizontalOffset(dragX + start.X - current.X);
            viewport.ScrollToVerticalOffset(dragY + start.Y - current.Y);
        };
        stage.MouseLeftButtonUp += (_, _) => { drag = null; stage.ReleaseMouseCapture(); stage.Cursor = Cursors.Arrow; };
        // Clears the drag when capture is lost without a button-up.
        stage.LostMouseCapture += (_, _) => { drag = null; stage.Cursor = Cursors.Arrow; };
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
            // Handled in the preview phase so the ScrollViewer never consumes the arrow keys for
            // scrolling.
            if (e.Key is Key.Left or Key.Right) { e.Handled = true; await MoveAsync(e.Key == Key.Left ? -1 : 1); return; }
            // Exact equality with Control means Ctrl+Shift or Ctrl+Alt combinations do not zoom.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus)
            {
                SetZoom(zoom * (e.Key is Key.Add or Key.OemPlus ? 1.25 : .8));
                e.Handled = true;
            }
        };
        // The first load waits for Loaded so the viewport has an actual size when fit is computed.
        Loaded += async (_, _) => await LoadCurrentAsync();
        Closed += (_, _) =>
        {
            closed = true;
            pending?.Cancel();
            lifetime.Cancel();
            lifetime.Dispose();
            photo.Source = null;
            picture = null;
        };
        // Before any picture exists, the zoom and fit buttons start disabled.
        UpdateButtons();
    }

    public async Task MoveAsync(int delta)
    {
        // Keys bypass the disabled buttons, so the range and saving checks are repeated here.
        if (closed || saving || index + delta < 0 || index + delta >= entries.Count)
        {
            return;
        }
        index += delta;
        await LoadCurrentAsync();
    }

    public async Task LoadCurrentAsync()
    {
        if (closed)
        {
            return;
        }
        // Cancels the previous load; its token is linked to lifetime, so closing also cancels this
        // one.
        pending?.Cancel();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        pending = cancellation;
        // Captures the index so every label and the loaded entry refer to the same item even if
        // index changes during the await.
        var selected = index;
        title.Text = entries[selected].Name;
        Title = NasDialogContext.Caption(this, DesktopText.Format("ImageViewerWindow.ImageTitle", entries[selected].Name));
        subtitle.Text = DesktopText.Format("ImageViewerWindow.ImagePosition", selected + 1, entries.Count, entries[selected].Path);
        // Dropping the old picture disables zoom controls and makes ApplyZoom a no-op until the
        // new one arrives.
        photo.Source = null;
        picture = null;
        status.Text = DesktopText.Get("ImageViewerWindow.LoadingImage");
        status.Foreground = Theme.Muted;
        info.Text = "";
        UpdateButtons();
        try
        {
            var current = await load(entries[selected], cancellation.Token);
            // Discards the result if the window closed, this load was cancelled, or a newer load
            // has replaced pending.
            if (closed || cancellation.IsCancellationRequested || pending != cancellation)
            {
                return;
            }
            picture = current;
            photo.Source = current.Bitmap;
            // Every newly shown image starts fitted to the viewport.
            fit = true;
            status.Text = "";
            info.Text = DesktopText.Format(
                "ImageViewerWindow.ImageDetails",
                current.OriginalWidth,
                current.OriginalHeight,
                Display.Bytes(entries[selected].Size),
                current.Reduced ? DesktopText.Get("ImageViewerWindow.OptimizedPreview") : "",
                current.Frames > 1 ? DesktopText.Format("ImageViewerWindow.FirstFrame", current.Frames) : "");
            ApplyZoom();
            viewport.ScrollToHome();
        }
        catch (OperationCanceledException)
        {
            // Only the current load reports cancellation, so a superseded load cannot overwrite
            // the status of its successor.
            if (!closed && pending == cancellation)
            {
                status.Text = DesktopText.Get("ImageViewerWindow.LoadCancelled");
            }
        }
        catch (Exception error)
        {
            if (!closed && pending == cancellation)
            {
                status.Text = ImagePreview.ErrorText(error);
                status.Foreground = Theme.Warning;
            }
        }
        finally
        {
            // pending is cleared only if it is still this load's source; the source itself is
            // disposed in every case.
            if (pending == cancellation)
            {
                pending = null;
            }
            cancellation.Dispose();
            if (!closed)
            {
                UpdateButtons();
            }
        }
    }

    public void SetZoom(double value)
    {
        if (picture == null)
        {
            return;
        }
        fit = false;
        // Limits zoom to the range 2 % to 800 %.
        zoom = Math.Clamp(value, .02, 8);
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        if (picture == null)
        {
            return;
        }
        // Subtracting 20 leaves a margin, and Max(1) keeps the divisors positive before layout,
        // when ActualWidth is 0.
        var availableWidth = Math.Max(1, viewport.ActualWidth - 20);
        var availableHeight = Math.Max(1, viewport.ActualHeight - 20);
        if (fit)
        {
            // Takes the smaller ratio, capped at 1 so small images are never enlarged: 4000×3000
            // pixels in 1020×700 gives min(0.255, 0.2333) = 0.2333, shown as 23 %.
            zoom = Math.Min(1, Math.Min(availableWidth / picture.Bitmap.PixelWidth, availableHeight / picture.Bitmap.PixelHeight));
        }
        photo.Width = picture.Bitmap.PixelWidth * zoom;
        photo.Height = picture.Bitmap.PixelHeight * zoom;
        // Keeping the stage at least viewport size lets the centered image sit in the middle when
        // it is smaller than the viewport.
        stage.MinWidth = availableWidth;
        stage.MinHeight = availableHeight;
        zoomLabel.Text = $"{Math.Round(zoom * 100)} %";
    }

    private void UpdateButtons()
    {
        previous.IsEnabled = !saving && index > 0;
        next.IsEnabled = !saving && index + 1 < entries.Count;
        actual.IsEnabled = fitButton.IsEnabled = picture != null;
        zoomOut.IsEnabled = zoomIn.IsEnabled = picture != null;
        // Saving does not depend on a loaded picture, so the original can be downloaded even after
        // a preview failed.
        save.IsEnabled = download != null && !saving;
    }

    private async Task SaveAsync()
    {
        if (saving || download == null)
        {
            return;
        }
        saving = true;
        UpdateButtons();
        // Restored when the download reports false, so a declined save leaves the earlier message
        // in place.
        var previousStatus = status.Text;
        status.Text = DesktopText.Get("ImageViewerWindow.DownloadingOriginal");
        status.Foreground = Theme.Muted;
        try
        {
            // The entry is read once at the start; navigation stays disabled until the download
            // finishes.
            var completed = await download(entries[index], this, lifetime.Token);
            if (!closed)
            {
                status.Text = completed ? DesktopText.Get("ImageViewerWindow.OriginalSaved") : previousStatus;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!closed)
            {
                status.Text = FileStation.ErrorText(error);
                status.Foreground = Theme.Warning;
            }
        }
        finally
        {
            // Reset on every path so the buttons become usable again after success, failure or
            // cancellation.
            saving = false;
            if (!closed)
            {
                UpdateButtons();
            }
        }
    }
}

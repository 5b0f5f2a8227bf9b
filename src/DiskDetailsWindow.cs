using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>One drive's health details and S.M.A.R.T. attributes, read through <see cref="DiskDetailsReader"/> when it opens.</summary>
public sealed class DiskDetailsWindow : Window
{
    public DiskDetailsWindow(IDsmOperations api, Disk disk)
    {
        Title = disk.Name;
        Width = 520;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, typeof(Window));
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Theme.Label(disk.Name, 20));
        panel.Children.Add(Theme.Label(disk.Model, 12, Theme.Muted));
        var status = Theme.Label(UiText.Get("Ops.Loading"), 12, Theme.Muted);
        panel.Children.Add(status);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var closing = new CancellationTokenSource();
        // Closing the window cancels the read, so a slow reply cannot update a window that has
        // already gone.
        Closed += (_, _) => closing.Cancel();
        Loaded += async (_, _) =>
        {
            try
            {
                var health = await DiskDetailsReader.ReadAsync(api, disk, closing.Token);
                status.Text = "";
                Add(DesktopText.Get("DiskDetails.PowerOn"), DiskDetailsReader.Hours(health.PowerOnHours));
                // The rows below are added only after the read succeeds, so a failed or cancelled
                // read leaves just the name, the model and the status line.
                Add(DesktopText.Get("DiskDetails.Uncorrectable"), DiskDetailsReader.Count(health.Uncorrectable));
                Add(DesktopText.Get("DiskDetails.Retries"), DiskDetailsReader.Count(health.Retries));
                Add(DesktopText.Get("DiskDetails.RemainingLife"), Display.Percent(health.RemainingLife));
                if (health.Attributes.Length > 0) panel.Children.Add(Theme.Label(DesktopText.Get("DiskDetails.Attributes"), 14));
                foreach (var row in health.Attributes)
                    Add(row.Id + "  " + row.Name, $"{row.Current} / {row.Worst} / {row.Threshold}  ·  {row.Raw}  ·  {row.Status}");
            }
            catch (Exception ex) when (!closing.IsCancellationRequested)
            {
                status.Text = ConnectionErrors.Friendly(ex);
                status.Foreground = Theme.Warning;
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        };

        // Each entry is a small muted label with a 10-pixel top gap, followed by its value in
        // larger type.
        void Add(string label, string value)
        {
            var line = Theme.Label(label, 11, Theme.Muted);
            line.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(line);
            panel.Children.Add(Theme.Label(value, 14));
        }
    }
}

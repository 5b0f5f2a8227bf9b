using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>
/// Lets the person choose a folder on the NAS, such as the destination of a copy: the chosen folder is the
/// one selected in the list, or else the folder shown.
/// </summary>
public sealed class FolderPicker : Window
{
    private readonly FileStation station;
    private readonly ListBox folders = new() { DisplayMemberPath = nameof(NasFile.Name), MinHeight = 240 };
    private readonly TextBlock location = Theme.Label("/", 13), status = Theme.Label("", 12, Theme.Muted);
    private readonly CheckBox overwrite = new() { Content = DesktopText.Get("FolderPicker.Overwrite"), Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button up, choose;
    private readonly CancellationTokenSource lifetime = new();
    private string current = "/";

    public FolderPicker(DsmClient client, string title, bool offerOverwrite)
    {
        station = new FileStation(client);
        Title = title;
        Width = 460;
        Height = 540;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, typeof(Window));

        var root = new DockPanel { Margin = new Thickness(18) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        up = FileChrome.Command("\uE74A", "", DesktopText.Get("FileChrome.UpTip"), async (_, _) => await ShowAsync(FileStation.Parent(current)), out _);
        up.Margin = new Thickness(0, 0, 8, 0);
        header.Children.Add(up);
        header.Children.Add(location);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        footer.Children.Add(status);
        if (offerOverwrite) footer.Children.Add(overwrite);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        string chooseText = DesktopText.Get("FolderPicker.Choose");
        choose = Theme.Button(chooseText, chooseText, (_, _) =>
        {
            // A selected folder wins over the folder being shown.
            SelectedPath = (folders.SelectedItem as NasFile)?.Path ?? current;
            DialogResult = true;
        });
        choose.IsDefault = true;
        var cancel = Theme.Button(DesktopText.Get("UpdateConfirmationWindow.Cancel"), DesktopText.Get("UpdateConfirmationWindow.CancelHint"), (_, _) => DialogResult = false);
        cancel.IsCancel = true;
        buttons.Children.Add(choose);
        buttons.Children.Add(cancel);
        footer.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(folders);
        Content = root;

        folders.SelectionChanged += (_, _) => UpdateButtons();
        folders.MouseDoubleClick += async (_, _) =>
        {
            if (folders.SelectedItem is NasFile folder) await ShowAsync(folder.Path);
        };
        Loaded += async (_, _) => await ShowAsync("/");
        Closed += (_, _) => lifetime.Cancel();
        UpdateButtons();
    }

    /// <summary>The chosen folder once the dialog has been confirmed.</summary>
    public string? SelectedPath { get; private set; }

    /// <summary>Whether items with the same name in the destination are to be replaced.</summary>
    public bool Overwrite => overwrite.IsChecked == true;

    private async Task ShowAsync(string path)
    {
        // All three controls stay disabled if the load ends by closing the window. Otherwise they
        // are re-enabled after the load, and the buttons follow UpdateButtons.
        folders.IsEnabled = up.IsEnabled = choose.IsEnabled = false;
        status.Text = DesktopText.Get("FileBrowserView.LoadingFolder");
        status.Foreground = Theme.Muted;
        try
        {
            var found = new List<NasFile>();
            for (int offset = 0; ;)
            {
                var page = await station.ListAsync(path, offset, "", lifetime.Token);
                found.AddRange(page.Files.Where(file => file.IsDirectory));
                offset += page.Files.Length;
                // The empty-page check ends the loop even when the reported total is more than the
                // pages actually deliver.
                if (page.Files.Length == 0 || offset >= page.Total) break;
            }
            // The shown folder changes only after every page has loaded. After an error, the
            // previous folder and its list remain.
            current = path;
            location.Text = path;
            folders.ItemsSource = found;
            status.Text = "";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // The window is closing, so no control is touched.
            return;
        }
        catch (Exception error)
        {
            status.Text = FileStation.ErrorText(error);
            status.Foreground = Theme.Warning;
        }
        folders.IsEnabled = true;
        UpdateButtons();
    }

    // The shared folders' level itself is no destination.
    private void UpdateButtons()
    {
        up.IsEnabled = current != "/";
        // At the root a folder must be selected before Choose is enabled. Below the root, the
        // shown folder itself can be chosen.
        choose.IsEnabled = current != "/" || folders.SelectedItem is not null;
    }
}

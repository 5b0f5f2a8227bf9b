using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>Asks before files are uploaded: shows where to and what, and whether same-named files are replaced.</summary>
public sealed class UploadConfirmation : Window
{
    private readonly CheckBox overwrite = new() { Content = DesktopText.Get("UploadConfirmation.Overwrite"), Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// Shows the destination, a preview of the item names, an optional counts line and the
    /// overwrite choice; the caller reads Overwrite after the dialog returns true.
    /// </summary>
    public UploadConfirmation(string destination, string[] items, string? counts = null)
    {
        Title = DesktopText.Get("UploadConfirmation.Title");
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Implicit styles match the exact type, so this subclass would otherwise not pick up the
        // Window style.
        SetResourceReference(StyleProperty, typeof(Window));

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Theme.Label(Title, 20));
        panel.Children.Add(Theme.Label(destination, 13, Theme.Muted));
        // Lists at most eight names so the height-sized window stays small; 12 items show 8 names
        // plus a "…" line.
        panel.Children.Add(Theme.Label(string.Join("\n", items.Take(8)) + (items.Length > 8 ? "\n…" : ""), 13));
        if (counts is not null) panel.Children.Add(Theme.Label(counts, 12, Theme.Muted));
        panel.Children.Add(overwrite);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        string uploadText = DesktopText.Get("UploadConfirmation.Upload");
        // Setting DialogResult closes a window shown with ShowDialog; Enter triggers upload and
        // Escape triggers cancel.
        var upload = Theme.Button(uploadText, uploadText, (_, _) => DialogResult = true);
        upload.IsDefault = true;
        var cancel = Theme.Button(DesktopText.Get("UpdateConfirmationWindow.Cancel"), DesktopText.Get("UpdateConfirmationWindow.CancelHint"), (_, _) => DialogResult = false);
        cancel.IsCancel = true;
        buttons.Children.Add(upload);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>Whether files with the same name on the NAS are to be replaced.</summary>
    public bool Overwrite => overwrite.IsChecked == true;
}

using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>
/// The file browser's command row. Commands that act on a selection are shown only while something is
/// selected, and Cancel only while an operation runs.
/// </summary>
public sealed class FileCommandBar : UserControl
{
    /// <summary>
    /// These keys must also be in the constructor's list, because Update indexes Buttons by them
    /// and a missing key throws KeyNotFoundException.
    /// </summary>
    private static readonly string[] SelectionCommands = ["open", "download", "copy", "move", "rename", "delete"];

    public FileCommandBar(Dictionary<string, Func<Task>> commands)
    {
        var row = new WrapPanel();
        foreach (var (key, glyph, text) in new[]
        {
            ("new", "\uE8F4", DesktopText.Get("FileBrowserView.CreateFolder")),
            ("upload", "\uE898", DesktopText.Get("FileCommandBar.Upload")),
            ("open", "\uE8E5", DesktopText.Get("FileBrowserView.Open")),
            ("download", "\uE896", DesktopText.Get("FileBrowserView.Download")),
            ("copy", "\uE8C8", DesktopText.Get("FileBrowserView.CopyTo")),
            ("move", "\uE8DE", DesktopText.Get("FileBrowserView.MoveTo")),
            ("rename", "\uE8AC", DesktopText.Get("FileBrowserView.Rename")),
            ("delete", "\uE74D", DesktopText.Get("FileBrowserView.Delete")),
            ("cancel", "\uE711", DesktopText.Get("UpdateConfirmationWindow.Cancel")),
        })
        {
            // The commands dictionary must hold every key in the list above; a missing one throws
            // KeyNotFoundException here.
            var command = commands[key];
            // The text serves as both the visible label and the tooltip.
            var button = FileChrome.Command(glyph, text, text, async (_, _) => await command(), out _);
            button.Margin = new Thickness(0, 0, 6, 6);
            Buttons[key] = button;
            row.Children.Add(button);
        }
        Content = row;
    }

    /// <summary>
    /// Keyed by the command keys above; the constructor fills it.
    /// </summary>
    public Dictionary<string, Button> Buttons { get; } = [];

    /// <summary>
    /// "new" and "upload" are never hidden here. A selected count of zero or less hides every
    /// selection command.
    /// </summary>
    public void Update(bool busy, int selected)
    {
        foreach (var key in SelectionCommands)
            Buttons[key].Visibility = selected > 0 ? Visibility.Visible : Visibility.Collapsed;
        Buttons["cancel"].Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>The small building blocks of the file browser's bars: glyph commands, input fields and menus.</summary>
public static class FileChrome
{
    /// <summary>A button with a Segoe glyph and an optional text; <paramref name="label"/> is that text.</summary>
    public static Button Command(string glyph, string text, string tip, RoutedEventHandler click, out TextBlock label)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Theme.Icon(glyph, 14));
        // With an empty text the label is collapsed, so a glyph-only button has no trailing 6px
        // gap.
        label = new TextBlock
        {
            Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible,
        };
        content.Children.Add(label);
        // Theme.Button gets no text because its content is replaced by the glyph-and-label panel
        // below.
        var button = Theme.Button("", tip, click);
        button.Content = content;
        button.Padding = new Thickness(10, 6, 10, 6);
        // A glyph-only button falls back to its tip, so screen readers always get a name.
        AutomationProperties.SetName(button, text.Length == 0 ? tip : text);
        return button;
    }

    /// <summary>The rounded frame of the address and search fields.</summary>
    public static Border Field(UIElement child) => new()
    {
        Child = child, Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8), Padding = new Thickness(2),
    };

    /// <summary>
    /// Only colours are set; items and placement are left to the caller.
    /// </summary>
    public static void StyleMenu(ContextMenu menu)
    {
        menu.Background = Theme.Card;
        menu.Foreground = Theme.Text;
        menu.BorderBrush = Theme.Line;
    }
}

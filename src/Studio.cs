/*
 * Builds shared WPF pieces styled from Theme: cards, pills, icon tiles, headings, labelled details
 * and status lines. TileGrid lays elements into equal columns whose count follows the available
 * width. Stats reuses it when wide and falls back to one stacked card below 520.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NasDesk;

public static class Studio
{
    public static Border Card(UIElement child, double padding = 22) => new()
    {
        Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(19),
        Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
        Margin = new Thickness(0, 0, 0, 14)
    };

    public static Border Pill(string text, Brush tone) => new()
    {
        Child = Theme.Label(text, 10, tone), Background = Theme.Selected,
        BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 3, 9, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 0, 6, 5)
    };

    public static Border IconTile(string glyph, Brush color, double size = 46)
    {
        // Glyph scales to 44% and corner radius to 29% of the tile, about 20 and 13 at the default
        // 46; hit testing is off so clicks reach the tile's container.
        var icon = Theme.Icon(glyph, size * .44);
        icon.Foreground = color;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border
        {
            Child = icon, Width = size, Height = size, CornerRadius = new CornerRadius(size * .29),
            Background = Theme.Selected, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        };
    }

    public static UIElement TileGrid(IEnumerable<UIElement> elements, double width, double minWidth = 300, int maxColumns = 3)
    {
        // The +14 covers the 14 gap between columns (7 per inner edge); width 950 with minWidth
        // 300 gives 964/314 = 3.07, so 3 columns, clamped to 1..maxColumns.
        var columns = Math.Clamp((int)((width + 14) / (minWidth + 14)), 1, maxColumns);
        var grid = new Grid();
        for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        var index = 0;
        foreach (var element in elements)
        {
            // A row is added when an element starts a new line; outer tiles get no margin on their
            // outside edge, so they align with the grid edges.
            if (index % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tile = new Border
            {
                Child = element,
                Margin = new Thickness(index % columns == 0 ? 0 : 7, 0, index % columns == columns - 1 ? 0 : 7, 0)
            };
            Grid.SetColumn(tile, index % columns);
            Grid.SetRow(tile, index / columns);
            grid.Children.Add(tile);
            index++;
        }
        return grid;
    }

    public static UIElement Stats(double width, params (string Value, string Label, Brush Color)[] items)
    {
        // Narrow widths switch to label-and-value rows inside one card.
        if (width < 520)
        {
            var values = new StackPanel();
            foreach (var (value, label, color) in items)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var name = Theme.Label(label, 11, Theme.Muted);
                name.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(name);
                var number = Theme.Label(value, 20, color);
                number.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(number, 1);
                row.Children.Add(number);
                values.Children.Add(row);
            }
            return Card(values, 16);
        }
        // Tiles need only 115 each and may take one column per item; width 600 with four items
        // gives 614/129 = 4.76, so all four share one row.
        return TileGrid(items.Select(item =>
        {
            var stack = new StackPanel();
            stack.Children.Add(Theme.Label(item.Value, 29, item.Color));
            stack.Children.Add(Theme.Label(item.Label, 11, Theme.Muted));
            var card = Card(stack, 16);
            card.Background = Theme.Card;
            return card;
        }), width, 115, items.Length);
    }

    /// <summary>
    /// A blank or whitespace value shows the localized not-provided text.
    /// </summary>
    public static UIElement Detail(string label, string value) => new StackPanel
    {
        Margin = new Thickness(0, 0, 0, 15),
        Children = { Theme.Label(label, 11, Theme.Muted),
            Theme.Label(string.IsNullOrWhiteSpace(value) ? DesktopText.Get("StudioVisuals.NotProvided") : value, 14) }
    };

    public static TextBlock Heading(string title)
    {
        var heading = Theme.Label(title, 18);
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 10, 0, 14);
        return heading;
    }

    public static UIElement CheckTime(ExtrasSnapshot? data, string error, bool stale)
    {
        var panel = new StackPanel();
        if (data is not null)
            panel.Children.Add(Theme.Label(DesktopText.Format("StudioVisuals.LastChecked", data.Checked.ToLongTimeString()), 10, Theme.Muted));
        // The warning shows the error if any, else the stale text; with neither only the time
        // appears, and with no data too the panel is empty.
        if (stale || error.Length > 0)
            panel.Children.Add(Theme.Label(error.Length > 0 ? error : DesktopText.Get("StudioVisuals.Stale"), 12, Theme.Warning));
        return panel;
    }
}

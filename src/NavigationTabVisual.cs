/*
 * Restyles a navigation button and rebuilds its content on each call. Width comes from the window
 * width, and colors come from the selection state. The content is an icon, with an update-count
 * badge when there are updates, above a title. Automation name, help text and tooltip are set to
 * match.
 */
using System.Globalization;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

internal static class NavigationTabVisual
{
    internal static void Update(Button button, string title, string glyph, bool selected, int updates, double windowWidth)
    {
        // The window width less 36, clamped so a narrow window never yields a negative width.
        var contentWidth = Math.Max(0, windowWidth - 36);
        // Below 570 each button takes a quarter of the content width, otherwise an eighth capped
        // at 74; the 2 removed matches the 1-unit margin per side. Example: 500 gives
        // floor(464/4)-2 = 114, and 800 gives min(74, 95-2) = 74.
        button.Width = windowWidth < 570 ? Math.Floor(contentWidth / 4) - 2 : Math.Min(74, Math.Floor(contentWidth / 8) - 2);
        button.Margin = new(1);
        button.Padding = new(1, 5, 1, 5);
        button.Background = selected ? Theme.Selected : System.Windows.Media.Brushes.Transparent;
        button.BorderBrush = Theme.Accent;
        // In high contrast, the selected tab also gets a 1-unit accent outline.
        button.BorderThickness = new(selected && Theme.IsHighContrast ? 1 : 0);
        button.Foreground = selected ? Theme.Accent : Theme.Muted;
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        AutomationProperties.SetName(button, title);

        StackPanel content = new();
        Grid iconHost = new() { Height = 22 };
        var icon = Theme.Icon(glyph, 18);
        // The icon takes the button's selected or muted foreground.
        icon.Foreground = button.Foreground;
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        iconHost.Children.Add(icon);

        var announcement = string.Empty;
        if (updates > 0)
        {
            // The update count picks a singular or plural text key.
            announcement = UiText.Format(updates == 1 ? "UpdateCountOne" : "UpdateCountMany", updates);
            TextBlock count = new()
            {
                Text = updates < 100 ? updates.ToString(CultureInfo.CurrentCulture) : "99+",
                FontSize = 9,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Theme.Warning,
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // In the shared Grid cell, the badge overlays the icon's top-right corner. Counts of
            // 100 or more show as "99+".
            Border badge = new()
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Height = 15,
                MinWidth = 15,
                Padding = new(2, 0, 2, 0),
                CornerRadius = new(7),
                Background = Theme.WarningSurface,
                BorderBrush = Theme.Warning,
                BorderThickness = new(1),
                Child = count
            };
            iconHost.Children.Add(badge);
        }

        // Help text is set even when empty, so a repeat call clears an earlier announcement.
        AutomationProperties.SetHelpText(button, announcement);
        button.ToolTip = updates > 0 ? title + Environment.NewLine + announcement : title;

        content.Children.Add(iconHost);
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            Foreground = button.Foreground,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new(0, 2, 0, 0)
        });
        // Replaces any content from an earlier call.
        button.Content = content;
    }
}

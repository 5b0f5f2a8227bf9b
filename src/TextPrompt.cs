using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>A small dialog that asks for one line of text, such as the name of a new folder.</summary>
public static class TextPrompt
{
    /// <summary>The text entered, or null when the dialog was cancelled.</summary>
    public static string? Ask(Window? owner, string title, string prompt, string initial, string accept)
    {
        var window = new Window
        {
            Title = title, Owner = owner, Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        var input = new TextBox { Text = initial, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 4, 0, 16) };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Theme.Label(prompt, 13));
        panel.Children.Add(input);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var confirm = Theme.Button(accept, accept, (_, _) => window.DialogResult = true);
        confirm.IsDefault = true;
        var cancel = Theme.Button(DesktopText.Get("UpdateConfirmationWindow.Cancel"), DesktopText.Get("UpdateConfirmationWindow.CancelHint"), (_, _) => window.DialogResult = false);
        cancel.IsCancel = true;
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        window.Content = panel;
        window.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };
        return window.ShowDialog() == true ? input.Text : null;
    }
}

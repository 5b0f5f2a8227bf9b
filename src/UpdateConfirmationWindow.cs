/*
 * Builds a modal dialog that asks the user to confirm an update action. A category and title sit
 * at the top, Cancel and a confirm button labelled by the caller sit at the bottom, and the
 * message scrolls in the space between. Ask shows the dialog over an owner window and returns true
 * only when the confirm button set DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

public sealed class UpdateConfirmationWindow : Window
{
    public UpdateConfirmationWindow(string title, string message, string action, string? category = null)
    {
        Title = DesktopText.Format("UpdateConfirmationWindow.Title", "NasBox");
        Width = 540; Height = 440; MinWidth = 420; MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var layout = new DockPanel { Margin = new Thickness(26), Background = Theme.Background };
        var header = new StackPanel();
        // A null category falls back to the localized default, and Ask never passes one.
        header.Children.Add(Theme.Label(category ?? DesktopText.Get("UpdateConfirmationWindow.Category"), 10, Theme.Accent));
        header.Children.Add(Theme.Label(title, 23));
        header.Margin = new Thickness(0, 0, 0, 16);
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);

        var actions = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        var cancel = Theme.Button(DesktopText.Get("UpdateConfirmationWindow.Cancel"), DesktopText.Get("UpdateConfirmationWindow.CancelHint"), (_, _) => DialogResult = false);
        // Cancel is both the cancel and the default button, so Escape and Enter both decline and
        // confirming takes an explicit click.
        cancel.IsCancel = true; cancel.IsDefault = true;
        var confirm = Theme.Button(action, DesktopText.Get("UpdateConfirmationWindow.ConfirmHint"), (_, _) => DialogResult = true);
        confirm.BorderBrush = Theme.Accent;
        actions.Children.Add(cancel);
        actions.Children.Add(confirm);
        DockPanel.SetDock(actions, Dock.Bottom);
        layout.Children.Add(actions);

        // The message is added last so that DockPanel fills the space left between the header and
        // the actions with it.
        layout.Children.Add(new ScrollViewer { Content = Theme.Label(message, 14, Theme.Muted), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;
    }

    public static bool Ask(Window owner, string title, string message, string action) =>
        new UpdateConfirmationWindow(title, message, action) { Owner = owner }.ShowDialog() == true;
}

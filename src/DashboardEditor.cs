/*
 * Builds a modal dialog in which the user picks which dashboard cards appear, sets their order and
 * chooses a widget shortcut. The `order` list and `selected` set are shared by local functions:
 * `Rebuild` redraws one row per id in `order`, arrow buttons reorder `order` and redraw, and
 * checkboxes add or remove ids in `selected`. `Accept` writes the picker's shortcut and the
 * checked ids, in list order, into `settings` and saves them. If saving fails it restores the
 * previous values and shows a message; otherwise it records which button accepted and sets
 * `DialogResult`.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

public sealed class DashboardEditor : Window
{
    /// <summary>
    /// Set only by a successful `Accept`: true when the picker's preview request triggered it,
    /// false for the save button.
    /// </summary>
    public bool ShowCompactShortcut { get; private set; }

    public DashboardEditor(Settings settings, DsmClient? client = null, string currentFolder = "/")
    {
        Title = UiText.Get("DashboardEditorTitle"); Width = 580; Height = 690; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var selected = DashboardLayout.Get(settings).ToHashSet();
        // Saved cards come first, then every catalog card not already listed. For example, saved
        // [b,a] and catalog [a,b,c] give [b,a,c].
        var order = DashboardLayout.Get(settings).Concat(DashboardLayout.Cards.Select(c => c.Id)).Distinct().ToList();
        var list = new StackPanel();
        var root = new DockPanel { Margin = new(24) };
        var heading = new StackPanel { Margin = new(0, 0, 0, 16) };
        heading.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.CustomizeHeading"), 24));
        heading.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.ModuleOrderHint"), 12, Theme.Muted));
        DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
        var feedback = Theme.Label("", 12, Theme.Warning);
        var picker = new WidgetShortcutPicker(settings, client, currentFolder);
        picker.PreviewRequested += () => Accept(showShortcut: true);
        var save = Theme.Button(UiText.Get("SaveOverview"), DesktopText.Get("DashboardHome.SaveModules"), (_, _) => Accept(showShortcut: false));
        save.Margin = new(0, 14, 0, 0);
        DockPanel.SetDock(save, Dock.Bottom);
        root.Children.Add(save);
        DockPanel.SetDock(feedback, Dock.Bottom); root.Children.Add(feedback);
        void Rebuild()
        {
            list.Children.Clear();
            foreach (var id in order.ToArray())
            {
                var card = DashboardLayout.Cards.First(c => c.Id == id);
                var row = new DockPanel { Margin = new(0, 4, 0, 4) };
                var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Clamping keeps a move at either end in place. With three cards, moving index 2
                // by +1 clamps to 2, so the card is removed and reinserted at the same spot. The
                // whole list is then rebuilt because every row's button states depend on its
                // position.
                void Move(int delta)
                {
                    var index = order.IndexOf(id);
                    var target = Math.Clamp(index + delta, 0, order.Count - 1);
                    order.RemoveAt(index); order.Insert(target, id); Rebuild();
                }
                var up = Theme.Button("↑", DesktopText.Format("DashboardHome.MoveUp", card.Title), (_, _) => Move(-1));
                // The first row cannot move up and the last row cannot move down.
                up.IsEnabled = order.IndexOf(id) > 0;
                var down = Theme.Button("↓", DesktopText.Format("DashboardHome.MoveDown", card.Title), (_, _) => Move(1));
                down.IsEnabled = order.IndexOf(id) < order.Count - 1;
                controls.Children.Add(up); controls.Children.Add(down);
                DockPanel.SetDock(controls, Dock.Right); row.Children.Add(controls);
                var text = new StackPanel();
                text.Children.Add(Theme.Label(card.Title, 15));
                text.Children.Add(Theme.Label(card.Description, 11, Theme.Muted));
                var check = new CheckBox { Content = text, IsChecked = selected.Contains(id), VerticalContentAlignment = VerticalAlignment.Center };
                // Checking only changes membership in `selected`, so an unchecked card keeps its
                // place in `order` and returns there if checked again.
                check.Checked += (_, _) => selected.Add(id);
                check.Unchecked += (_, _) => selected.Remove(id);
                row.Children.Add(check); list.Children.Add(Theme.Panel(row, new(14)));
            }
        }
        void Accept(bool showShortcut)
        {
            // The prior values are captured so that a failed save leaves the in-memory settings as
            // they were.
            var dashboard = settings.DashboardCards;
            var shortcut = settings.Shortcut;
            try
            {
                settings.Shortcut = picker.Selection(settings);
                // Ids are kept in `order` sequence and filtered by `selected`. For example, order
                // [b,a,c] with {c,b} checked stores [b,c].
                settings.DashboardCards = order.Where(selected.Contains).ToArray();
                settings.Save();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // The dialog stays open and only the feedback label changes, so the user can
                // retry.
                settings.DashboardCards = dashboard; settings.Shortcut = shortcut; feedback.Text = UiText.Get("Ops.SaveFailed");
                return;
            }
            // Setting `DialogResult` to true closes the window when it was opened with
            // `ShowDialog`.
            ShowCompactShortcut = showShortcut; DialogResult = true;
        }
        Rebuild();
        var scroll = new StackPanel();
        scroll.Children.Add(picker);
        scroll.Children.Add(list);
        // The scroll viewer is added last, so the `DockPanel` gives it the space left after the
        // heading, save button and feedback label are docked.
        root.Children.Add(new ScrollViewer { Content = scroll, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}

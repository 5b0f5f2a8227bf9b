/*
 * Builds a WPF navigation and search bar around caller-supplied address, search and checkbox
 * controls, routing clicks and key presses to the async callbacks given to the constructor. The
 * current path appears as clickable breadcrumbs; FocusAddress swaps them for the editable address
 * box and EndEdit swaps them back. The owner calls UpdatePath after navigation to set the path and
 * the back, forward and up states, and crumbs are rebuilt only when the path changes. Adapt reacts
 * to width: below 900 the search field stacks under the path, and below 600 the crumbs shrink to
 * the last segment.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NasDesk;

public sealed class FileLocationBar : UserControl
{
    private readonly TextBox address;
    private readonly TextBox search;
    private readonly CheckBox recursive;
    private readonly Func<string, Task> navigate;
    private readonly StackPanel crumbs = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer crumbScroll;
    private readonly TextBlock placeholder = new()
    {
        Foreground = Theme.Muted,
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(10, 0, 0, 0),
        IsHitTestVisible = false
    };
    private readonly Button back;
    private readonly Button forward;
    private readonly Button up;
    private readonly Button edit;
    private readonly Button clear;
    private readonly Grid layout = new();
    private readonly ColumnDefinition searchColumn = new();
    private readonly Border searchField;
    /// <summary>
    /// Remembered so Unloaded can remove the mouse handler from the same window it was added to.
    /// </summary>
    private Window? inputWindow;
    /// <summary>
    /// Starts empty so the constructor's UpdatePath("/") passes the change check and builds the
    /// first crumbs.
    /// </summary>
    private string path = "";
    /// <summary>
    /// True while the address box replaces the crumbs; Adapt reads it so it does not bring back the
    /// edit button mid-edit.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Holds the narrow state from the last Adapt, so crumbs are rebuilt only when it flips.
    /// </summary>
    private bool compact;

    public FileLocationBar(
        TextBox address,
        TextBox search,
        CheckBox recursive,
        Func<string, Task> navigate,
        Func<Task> goBack,
        Func<Task> goUp,
        Func<Task> refresh,
        Func<bool, Task> find,
        Func<Task>? goForward = null)
    {
        this.address = address;
        this.search = search;
        this.recursive = recursive;
        this.navigate = navigate;
        // Column 0 holds the path field and column 1 the search field; the three auto rows hold
        // the path, the stacked search field and the checkbox.
        layout.ColumnDefinitions.Add(new());
        layout.ColumnDefinitions.Add(searchColumn);
        for (var index = 0; index < 3; index++) layout.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var panel = new DockPanel();
        back = FileChrome.Command(
            "\uE72B",
            "",
            UiText.Get("Files.BackTip"),
            async (_, _) => await goBack(),
            out _);
        forward = FileChrome.Command(
            "\uE72A",
            "",
            UiText.Get("Files.ForwardTip"),
            async (_, _) =>
            {
                // Without a forward callback the button does nothing.
                if (goForward != null) await goForward();
            },
            out _);
        AutomationProperties.SetName(back, UiText.Get("Files.BackTip"));
        AutomationProperties.SetName(forward, UiText.Get("Files.ForwardTip"));
        up = FileChrome.Command("\uE74A", "", DesktopText.Get("FileChrome.UpTip"), async (_, _) => await goUp(), out _);
        var refreshButton = FileChrome.Command("\uE72C", "", DesktopText.Get("FileChrome.RefreshTip"), async (_, _) => await refresh(), out _);
        foreach (var command in new[] { back, forward, up, refreshButton })
        {
            command.Padding = new(8, 6, 8, 6);
            command.MinHeight = 34;
            panel.Children.Add(command);
        }
        // Docked right and added before the location grid, which as the DockPanel's last child
        // fills the remaining space.
        edit = FileChrome.Command("\uE70F", "", DesktopText.Get("FileChrome.EditPathTip"), (_, _) => FocusAddress(), out _);
        edit.Padding = new(7);
        DockPanel.SetDock(edit, Dock.Right);
        panel.Children.Add(edit);
        var location = new Grid();
        crumbScroll = new() { Content = crumbs, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        location.Children.Add(crumbScroll);
        // Hidden until FocusAddress, so the crumbs show first.
        address.Visibility = Visibility.Collapsed;
        address.Margin = new(4, 0, 0, 0);
        address.MinWidth = 0;
        address.Background = Brushes.Transparent;
        address.BorderThickness = new(0);
        address.Padding = new(8, 6, 8, 6);
        location.Children.Add(address);
        panel.Children.Add(location);
        address.KeyDown += OnAddressKeyDown;
        layout.Children.Add(FileChrome.Field(panel));

        var searchPanel = new DockPanel();
        var findButton = FileChrome.Command("\uE721", "", DesktopText.Get("FileChrome.FindTip"), async (_, _) => await find(false), out _);
        findButton.Padding = new(8);
        DockPanel.SetDock(findButton, Dock.Right);
        searchPanel.Children.Add(findButton);
        clear = FileChrome.Command("\uE711", "", DesktopText.Get("FileChrome.ClearSearch"), async (_, _) => await find(true), out _);
        clear.Padding = new(6);
        DockPanel.SetDock(clear, Dock.Right);
        searchPanel.Children.Add(clear);
        var searchInput = new Grid();
        search.Width = double.NaN;
        search.MinWidth = 0;
        search.Background = Brushes.Transparent;
        search.BorderThickness = new(0);
        search.Margin = new(0);
        search.Padding = new(10, 7, 0, 7);
        searchInput.Children.Add(search);
        // Added after the search box in the same cell so it draws on top; it ignores hit testing,
        // so clicks reach the box.
        searchInput.Children.Add(placeholder);
        searchPanel.Children.Add(searchInput);
        search.TextChanged += (_, _) => UpdatePlaceholder();
        search.IsKeyboardFocusWithinChanged += (_, _) => UpdatePlaceholder();
        Focusable = true;
        IsTabStop = false;
        Loaded += (_, _) =>
        {
            inputWindow = Window.GetWindow(this);
            // Registered with handledEventsToo set, so clicks that other controls mark as handled
            // still reach ReleaseSearchFocus; Loaded is used because the window is only known once
            // the bar is in one.
            inputWindow?.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(ReleaseSearchFocus), true);
        };
        Unloaded += (_, _) =>
        {
            // A new delegate for the same method and target compares equal, so this removes the
            // handler added on Loaded.
            inputWindow?.RemoveHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(ReleaseSearchFocus));
            inputWindow = null;
        };
        search.CaretBrush = Theme.Text;
        // Enter and Escape act like the find and clear buttons.
        search.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await find(false);
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                await find(true);
            }
        };
        AutomationProperties.SetName(address, DesktopText.Get("FileChrome.FileStationPath"));
        AutomationProperties.SetName(search, DesktopText.Get("FileChrome.SearchByName"));
        searchField = FileChrome.Field(searchPanel);
        layout.Children.Add(searchField);
        recursive.Content = DesktopText.Get("FileChrome.IncludeSubfolders");
        recursive.FontSize = 11;
        recursive.Foreground = Theme.Muted;
        recursive.Margin = new(0, 8, 2, 0);
        recursive.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetRow(recursive, 2);
        Grid.SetColumnSpan(recursive, 2);
        layout.Children.Add(recursive);
        Content = layout;

        SizeChanged += (_, _) => Adapt();
        UpdatePath("/", false);
        Adapt();
        // Hidden at first because the search text is empty; UpdatePlaceholder keeps it in step
        // after that.
        clear.Visibility = Visibility.Collapsed;
    }

    public void UpdatePath(string current, bool hasBack, bool hasForward = false)
    {
        back.IsEnabled = hasBack;
        forward.IsEnabled = hasForward;
        // Up is disabled only at the root.
        up.IsEnabled = current != "/";
        // The button states above are refreshed even when the path is unchanged.
        if (current == path) return;
        path = current;
        address.Text = path;
        address.ToolTip = path;
        RebuildCrumbs();
        // The hint names the last segment; for example "/media/music" gives "music".
        placeholder.Text = path == "/"
            ? ExplorerText.Get("SearchShares")
            : DesktopText.Format("FileChrome.SearchIn", path.Split('/').Last());
    }

    public void FocusAddress()
    {
        if (!IsEnabled) return;
        editing = true;
        address.Text = path;
        crumbScroll.Visibility = Visibility.Collapsed;
        address.Visibility = Visibility.Visible;
        edit.Visibility = Visibility.Collapsed;
        // Selecting everything lets typing replace the whole path.
        address.Focus();
        address.SelectAll();
    }

    public void FocusSearch()
    {
        if (!searchField.IsEnabled) return;
        search.Focus();
        search.SelectAll();
    }

    private void UpdatePlaceholder()
    {
        // The hint shows only while the search box is empty and unfocused.
        placeholder.Visibility = search.Text.Length == 0 && !search.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
        clear.Visibility = search.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ReleaseSearchFocus(object sender, MouseButtonEventArgs e)
    {
        // A click outside the focused search box moves focus to the bar itself, which is focusable
        // but not a tab stop, so the hint can return.
        if (!search.IsKeyboardFocusWithin || e.OriginalSource is not DependencyObject source) return;
        // Non-Visual sources, such as text content elements, count as outside the box.
        if (source == search || (source is Visual && search.IsAncestorOf(source))) return;
        Focus();
    }

    private async void OnAddressKeyDown(object _, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape restores the crumbs; the Enter check below then returns because the key
            // differs.
            EndEdit();
            e.Handled = true;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var requested = address.Text.Trim();
        await navigate(requested);
        // Edit mode ends only if navigation made UpdatePath set exactly the typed text, so a path
        // that fails or comes back in another form, such as "/a/" becoming "/a", keeps the box
        // open.
        if (path == requested) EndEdit();
    }

    private void EndEdit()
    {
        editing = false;
        // Discards any unsubmitted text.
        address.Text = path;
        address.Visibility = Visibility.Collapsed;
        crumbScroll.Visibility = Visibility.Visible;
        edit.Visibility = Visibility.Visible;
    }

    private void Adapt()
    {
        var stacked = ActualWidth < 900;
        var narrow = ActualWidth < 600;
        if (narrow != compact)
        {
            compact = narrow;
            RebuildCrumbs();
        }
        // When stacked, the search column collapses to zero and the field moves to row 1 under the
        // path; otherwise it takes a 300-wide second column.
        searchColumn.Width = new(stacked ? 0 : 300);
        Grid.SetColumn(searchField, stacked ? 0 : 1);
        Grid.SetRow(searchField, stacked ? 1 : 0);
        searchField.Margin = stacked ? new(0, 8, 0, 0) : new(12, 0, 0, 0);
        if (!editing) edit.Visibility = Visibility.Visible;
    }

    private void RebuildCrumbs()
    {
        crumbs.Children.Clear();
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Picks the first crumb shown: for "/a/b/c/d" the wide form shows b, c and d, and the
        // compact form only d.
        var first = compact ? Math.Max(0, parts.Length - 1) : Math.Max(0, parts.Length - 3);
        var shares = FileChrome.Command("\uE8B7", "", DesktopText.Get("FileChrome.AllSharedFolders"), async (_, _) => await navigate("/"), out _);
        shares.Padding = new(7);
        crumbs.Children.Add(shares);
        // At the root in the wide form a text label follows the shares button.
        if (parts.Length == 0 && !compact) crumbs.Children.Add(Theme.Label(DesktopText.Get("FileChrome.SharedFolders"), 12, Theme.Muted));
        for (var index = first; index < parts.Length; index++)
        {
            // Rebuilds the path up to this segment; for parts a, b, c and index 1 the target is
            // "/a/b".
            var target = "/" + string.Join('/', parts.Take(index + 1));
            var icon = Theme.Icon("\uE76C", 10);
            icon.Margin = new(2, 0, 2, 0);
            crumbs.Children.Add(icon);
            var button = Theme.Button(parts[index], target, async (_, _) => await navigate(target));
            button.Padding = new(7, 6, 7, 6);
            button.Margin = new(0);
            button.Background = Brushes.Transparent;
            button.BorderBrush = Brushes.Transparent;
            // Long names are trimmed with an ellipsis at 110 or 160 wide.
            button.Content = new TextBlock { Text = parts[index], TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = compact ? 110 : 160 };
            crumbs.Children.Add(button);
        }
        // Keeps the deepest crumb in view when the row overflows.
        crumbScroll?.ScrollToRightEnd();
    }
}

/*
 * Builds the browser's whole control tree in code and wires every input gesture to the operation
 * methods in the other parts of this partial class. The command bar, tool buttons, context menu,
 * keyboard shortcuts and mouse side buttons all call the same async methods (Navigate, GoHistory,
 * OpenSelected, CopyMove and the rest), so each entry point passes through the same Busy and
 * session guards. Buttons made here are stored by key in the actions dictionary, which
 * UpdateActions uses to enable or disable them in one place. The constructor ends with
 * ConfigureSplitter, InstallFileDrop and UpdateActions, because these read fields that are only
 * assigned earlier in the constructor.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace NasDesk;

public sealed partial class FileBrowserView
{
    /// <summary>
    /// Assigned in the constructor rather than in an initializer because its click handler calls
    /// the instance method Navigate; InstallFileDrop also registers it as a drop target for the
    /// parent folder.
    /// </summary>
    private readonly Button parentFolder;
    /// <summary>
    /// Shows the current folder; Load rewrites it, and Navigate puts the previous folder back into
    /// it when a load fails.
    /// </summary>
    private readonly TextBox address = new()
    {
        Margin = new Thickness(6, 0, 0, 0),
        MinWidth = 100
    };
    /// <summary>
    /// Load passes its trimmed text to each new FileListing as the filter, and Navigate empties it
    /// because a folder change always starts unfiltered.
    /// </summary>
    private readonly TextBox search = new()
    {
        Width = 220,
        Margin = new Thickness(0),
        ToolTip = DesktopText.Get("FileBrowserView.SearchHint")
    };
    /// <summary>
    /// Its checked state is passed to FileListing and also picks which status hint Load shows once
    /// a page arrives.
    /// </summary>
    private readonly CheckBox recursive = new()
    {
        Content = DesktopText.Get("FileBrowserView.IncludeSubfolders"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 10, 0)
    };
    /// <summary>
    /// Columns come from ConfigureColumns, and sorting reloads from the server instead of sorting
    /// rows in place. Extended full-row selection supplies the multi-item selections used by copy,
    /// move, delete and drag. The scroll position drives paging through OnFileScroll.
    /// </summary>
    private readonly DataGrid files = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Extended,
        SelectionUnit = DataGridSelectionUnit.FullRow,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        EnableRowVirtualization = true,
        EnableColumnVirtualization = true,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        RowHeight = 44,
        AlternationCount = 2
    };
    /// <summary>
    /// Filled by LoadShares with an all-folders button followed by one button per share root; it is
    /// in navigationControls, so it is disabled while busy.
    /// </summary>
    private readonly StackPanel shares = new();
    /// <summary>
    /// UpdateActions enables these only while a live session is present and no operation runs.
    /// </summary>
    private readonly List<UIElement> navigationControls = new();
    /// <summary>
    /// Main status line: Run, the drop handlers and the size measurement overwrite both its text
    /// and its colour.
    /// </summary>
    private readonly TextBlock message = Theme.Label(
        DesktopText.Get("FileBrowserView.SelectFiles"), 12, Theme.Muted);
    /// <summary>
    /// Stays collapsed until ShowWindowsOpenError fills it; ClearActionError hides it again at the
    /// start of each Run, OpenSelected and OpenInWindows call.
    /// </summary>
    private readonly TextBox actionError = new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        MaxHeight = 110,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 6, 0, 0)
    };
    private readonly TextBlock paging = Theme.Label("", 12, Theme.Muted);
    private readonly TextBlock selectionText = Theme.Label("", 11, Theme.Muted);
    /// <summary>
    /// Shown only after a LoadMore read fails; clicking it calls LoadMore again.
    /// </summary>
    private readonly Button retryPage;

    /// <summary>
    /// connection returns the client currently chosen by the application and is compared by
    /// reference with activeClient to detect a switch; available gates every remote action. A null
    /// settings object means widths and columns are not saved and Windows paths are resolved
    /// automatically.
    /// </summary>
    public FileBrowserView(
        Func<DsmClient> connection,
        Func<bool> available,
        Settings settings = null,
        Func<string> authenticatedHostname = null)
    {
        this.connection = connection;
        this.available = available;
        this.settings = settings;
        this.authenticatedHostname = authenticatedHostname;

        var root = new DockPanel();
        // UpdateActions looks buttons up by these key names in actions, which is filled from
        // commandBar.Buttons just below, so each key it indexes has to exist there.
        commandBar = new FileCommandBar(new Dictionary<string, Func<Task>>
        {
            ["new"] = CreateFolder,
            ["open"] = OpenSelected,
            ["upload"] = Upload,
            ["download"] = Download,
            ["copy"] = () => CopyMove(false),
            ["move"] = () => CopyMove(true),
            ["rename"] = Rename,
            ["delete"] = Delete,
            ["cancel"] = () =>
            {
                // operation exists only while Run is executing, so cancel does nothing when no Run
                // operation is in progress.
                operation?.Cancel();
                return Task.CompletedTask;
            }
        })
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        // Dictionary.Add throws on a repeated key; the buttons added later use the indexer
        // instead.
        foreach (var pair in commandBar.Buttons)
            actions.Add(pair.Key, pair.Value);
        DockPanel.SetDock(commandBar, Dock.Top);
        root.Children.Add(commandBar);

        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        var openWindows = Theme.Button(UiText.Get("Files.OpenWindows"),
            UiText.Get("Files.OpenWindowsTip"),
            async (_, _) => await OpenInWindows(false));
        var showExplorer = Theme.Button(UiText.Get("Files.ShowExplorer"),
            UiText.Get("Files.ShowExplorerTip"),
            async (_, _) => await OpenInWindows(true));
        var openWith = Theme.Button(UiText.Get("Files.OpenWith"),
            UiText.Get("Files.OpenWithTip"),
            async (_, _) => await OpenInWindows(false, true));
        // Registering the tool buttons in actions lets UpdateActions apply its single-selection
        // rules to them and disable them while busy.
        actions["openWith"] = openWith;
        actions["windows"] = openWindows;
        actions["explorer"] = showExplorer;
        tools.Children.Add(openWindows);
        tools.Children.Add(openWith);
        tools.Children.Add(showExplorer);
        var fileTools = Theme.Button(FileToolsText.Get("Title"),
            FileToolsText.Get("ToolsTip"),
            async (_, _) => await OpenToolsAsync());
        // The tools button has no rule of its own in UpdateActions, so it is enabled whenever a
        // session is live and nothing is busy.
        actions["tools"] = fileTools;
        tools.Children.Add(fileTools);
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);

        // Callbacks in order: go to a typed path, back, up to the parent, refresh, search,
        // forward.
        locationBar = new FileLocationBar(address, search, recursive,
            path => Navigate(path),
            () => GoHistory(-1),
            () => Navigate(FileStation.Parent(folder)),
            RefreshFolder,
            async clear =>
            {
                // Searching reloads the current folder through Load instead of Navigate, so no
                // history entry is committed; the flag empties the search box before the reload.
                if (Busy) return;
                if (clear) search.Text = "";
                await Load();
            },
            () => GoHistory(1))
        {
            Margin = new Thickness(0, 0, 0, 16)
        };
        navigationControls.Add(locationBar);
        navigationControls.Add(shares);
        DockPanel.SetDock(locationBar, Dock.Top);
        root.Children.Add(locationBar);

        // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey,
        // which is why the Alt shortcuts test SystemKey instead of Key.
        PreviewKeyDown += async (_, e) =>
        {
            if (Keyboard.Modifiers == ModifierKeys.Control &&
                e.Key == Key.L)
            {
                locationBar.FocusAddress();
                e.Handled = true;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control &&
                e.Key == Key.F)
            {
                locationBar.FocusSearch();
                e.Handled = true;
            }
            // The modifier test is an exact comparison, so Alt combined with another modifier does
            // not trigger these shortcuts.
            if (Keyboard.Modifiers == ModifierKeys.Alt &&
                e.SystemKey == Key.Up)
            {
                e.Handled = true;
                await Navigate(FileStation.Parent(folder));
            }
            if (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey is Key.Left or Key.Right)
            {
                e.Handled = true;
                await GoHistory(e.SystemKey == Key.Left ? -1 : 1);
            }
        };
        // The final true argument also delivers presses that a child control already marked as
        // handled, so the side buttons work anywhere in the view; XButton1 goes back and XButton2
        // goes forward.
        AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(async (_, e) =>
        {
            if (e.ChangedButton is MouseButton.XButton1 or MouseButton.XButton2)
            {
                e.Handled = true;
                await GoHistory(e.ChangedButton == MouseButton.XButton1 ? -1 : 1);
            }
        }), true);

        var status = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        status.Children.Add(message);
        status.Children.Add(actionError);
        status.Children.Add(selectionText);
        var pager = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Hidden until a page read fails; docked to the right of the paging text.
        retryPage = Theme.Button(ExplorerText.Get("Retry"), ExplorerText.Get("Retry"),
            async (_, _) => await LoadMore());
        retryPage.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(retryPage, Dock.Right);
        pager.Children.Add(retryPage);
        pager.Children.Add(paging);
        status.Children.Add(pager);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        // Three columns: the share sidebar at 190, an 8-wide divider holding the splitter, and the
        // file pane filling the rest. ConfigureSplitter later replaces the first two widths on
        // every resize.
        var layout = new Grid();
        shareColumn = new ColumnDefinition { Width = new GridLength(190) };
        layout.ColumnDefinitions.Add(shareColumn);
        var divider = new ColumnDefinition { Width = new GridLength(8) };
        layout.ColumnDefinitions.Add(divider);
        layout.ColumnDefinitions.Add(new ColumnDefinition());

        var sidebar = new DockPanel();
        var heading = Theme.Label(
            DesktopText.Get("FileBrowserView.SharedFoldersHeading"), 10, Theme.Muted);
        heading.Margin = new Thickness(4, 8, 0, 16);
        DockPanel.SetDock(heading, Dock.Top);
        sidebar.Children.Add(heading);
        sidebar.Children.Add(new ScrollViewer
        {
            Content = shares,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        sharePane = new Border
        {
            Child = sidebar,
            Background = Theme.Sidebar,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10)
        };
        layout.Children.Add(sharePane);

        // PreviousAndNext resizes the sidebar and file columns on either side of the divider;
        // KeyboardIncrement lets the arrow keys move it 10 units at a time, and ConfigureSplitter
        // saves the width after such a key press.
        var splitter = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            Background = Theme.Line,
            Margin = new Thickness(2, 5, 2, 5),
            KeyboardIncrement = 10,
            Focusable = true
        };
        Grid.SetColumn(splitter, 1);
        layout.Children.Add(splitter);

        // The glyph is replaced by the directory and image triggers; when both would apply, the
        // image trigger comes later and its setters win.
        var nameTemplate = (DataTemplate)XamlReader.Parse(
        """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Grid><Grid.ColumnDefinitions><ColumnDefinition Width="24" /><ColumnDefinition Width="*" /></Grid.ColumnDefinitions>
            <TextBlock x:Name="glyph" FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" Text="&#xE8A5;" Foreground="{DynamicResource NasBox.Muted}" FontSize="16" VerticalAlignment="Center" />
            <TextBlock Grid.Column="1" Text="{Binding Name}" TextTrimming="CharacterEllipsis" VerticalAlignment="Center" />
          </Grid>
          <DataTemplate.Triggers>
            <DataTrigger Binding="{Binding IsDirectory}" Value="True"><Setter TargetName="glyph" Property="Text" Value="&#xE8B7;" /><Setter TargetName="glyph" Property="Foreground" Value="{DynamicResource NasBox.Accent}" /></DataTrigger>
            <DataTrigger Binding="{Binding IsImage}" Value="True"><Setter TargetName="glyph" Property="Text" Value="&#xEB9F;" /><Setter TargetName="glyph" Property="Foreground" Value="{DynamicResource NasBox.Secondary}" /></DataTrigger>
          </DataTemplate.Triggers>
        </DataTemplate>
        """);
        // Also adds the column chooser button to the tools panel and registers the size command
        // binding through CreateSizeColumn.
        ConfigureColumns(nameTemplate, tools);

        // The grid's inner ScrollViewer raises ScrollChanged, which bubbles up to this handler;
        // OnFileScroll uses it to load the next page.
        files.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnFileScroll));
        files.SelectionChanged += (_, _) =>
        {
            // One selected row shows its full path, several show a count, and none clears the
            // text.
            selectionText.Text = files.SelectedItems.Count == 1 &&
                files.SelectedItem is NasFile f
                    ? f.Path
                    : files.SelectedItems.Count > 0
                        ? DesktopText.Format("FileBrowserView.SelectedCount", files.SelectedItems.Count)
                        : "";
            // Most buttons depend on the selection count, so they are recomputed on every
            // selection change.
            UpdateActions();
        };
        // Double-clicks on a button inside a cell, such as the folder-size button, or outside any
        // row, such as on a header or scrollbar, do not open anything.
        files.MouseDoubleClick += async (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source &&
                Ancestor<Button>(source) is null &&
                FindRow(source) is not null)
            {
                await OpenSelected();
            }
        };
        files.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // The same button test keeps Enter on a focused size button from also opening the
                // selected row.
                if (e.OriginalSource is DependencyObject source &&
                    Ancestor<Button>(source) is null)
                {
                    await OpenSelected();
                    e.Handled = true;
                }
            }
            // Rename, Delete and RefreshFolder each check their own enablement or Busy state, so
            // these keys are safe to press at any time.
            if (e.Key == Key.F2)
            {
                await Rename();
                e.Handled = true;
            }
            if (e.Key == Key.Delete)
            {
                await Delete();
                e.Handled = true;
            }
            if (e.Key == Key.F5)
            {
                await RefreshFolder();
                e.Handled = true;
            }
        };

        var menu = new ContextMenu();
        FileChrome.StyleMenu(menu);
        // Menu items are not disabled here; each target method checks its own preconditions before
        // doing anything.
        foreach (var (header, action) in new (string Header, Func<Task> Action)[]
        {
            (DesktopText.Get("FileBrowserView.Open"), OpenSelected),
            (UiText.Get("Files.OpenWindows"), () => OpenInWindows(false)),
            (UiText.Get("Files.OpenWith"), () => OpenInWindows(false, true)),
            (UiText.Get("Files.ShowExplorer"), () => OpenInWindows(true)),
            (DesktopText.Get("FileBrowserView.Download"), Download),
            (DesktopText.Get("FileBrowserView.Rename"), Rename),
            (DesktopText.Get("FileBrowserView.CopyTo"), () => CopyMove(false)),
            (DesktopText.Get("FileBrowserView.MoveTo"), () => CopyMove(true)),
            (DesktopText.Get("FileBrowserView.Delete"), Delete)
        })
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
        files.ContextMenu = menu;

        var filePane = new DockPanel();
        parentFolder = Theme.Button("..", UiText.Get("Files.ParentTip"),
            async (_, _) => await Navigate(FileStation.Parent(folder)));
        parentFolder.HorizontalContentAlignment = HorizontalAlignment.Left;
        parentFolder.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(parentFolder, Dock.Top);
        filePane.Children.Add(parentFolder);
        filePane.Children.Add(files);
        Grid.SetColumn(filePane, 2);
        layout.Children.Add(filePane);
        root.Children.Add(layout);
        Content = root;

        // ConfigureSplitter needs shareColumn and sharePane, InstallFileDrop needs parentFolder,
        // and the last UpdateActions disables everything that requires a session until
        // ActivateAsync runs.
        ConfigureSplitter(layout, splitter, divider);
        InstallFileDrop();
        UpdateActions();
    }

    /// <summary>
    /// Climbs visual parents until it reaches a DataGridRow and returns null at the top of the
    /// tree.
    /// </summary>
    private static DataGridRow FindRow(DependencyObject node)
    {
        while (node is not DataGridRow)
        {
            node = VisualTreeHelper.GetParent(node);
            if (node is null) return null;
        }
        return (DataGridRow)node;
    }

    /// <summary>
    /// Unlike FindRow, it switches to logical parents for elements that are not visuals, so it can
    /// also climb from text content; it returns the node itself when that is already a T, and null
    /// when no ancestor matches.
    /// </summary>
    private static T Ancestor<T>(DependencyObject node) where T : DependencyObject
    {
        while (node is not null and not T)
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        return node as T;
    }

    /// <summary>
    /// Null while the view is not hosted in a window.
    /// </summary>
    private Window Owner => Window.GetWindow(this);

    /// <summary>
    /// A new array on each read, so callers keep a stable snapshot even when the selection changes
    /// afterwards.
    /// </summary>
    private NasFile[] Selected => files.SelectedItems.Cast<NasFile>().ToArray();
}

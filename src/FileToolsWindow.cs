/*
 * A WPF dialog that offers file tools for the current folder or selection: favorites, directory
 * size, thumbnails, zip, extract and background tasks. The constructor creates a tab only for each
 * section whose API the service reports as supported. Each server call runs inside Execute, which
 * allows one job at a time, disables the controls and reports activity and errors on the status
 * line. ReadSection clears the content panel and rebuilds it for the chosen section. The caller
 * reads NavigateTo and FilesChanged after the window closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NasDesk;

internal sealed class FileToolsWindow : Window
{
    private readonly DsmClient client;
    private readonly FileToolsService service;
    /// <summary>
    /// Reports whether the caller's context is still current. It is checked before confirmations
    /// and work, and again after each await through EnsureCurrent.
    /// </summary>
    private readonly Func<bool> current;
    private readonly Action<string?> activity;
    private readonly string folder;
    private readonly NasFile[] selection;
    /// <summary>
    /// Linked to the caller's token, so cancellation from either side stops running work. The
    /// window cancels it on a deferred close and disposes it once closed.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly StackPanel content = new();
    private readonly WrapPanel navigation = new();
    private readonly TextBlock status = Theme.Label("", 13, Theme.Muted);
    private readonly Button refresh;
    private readonly string[] sections;
    /// <summary>
    /// The empty string when no section is supported.
    /// </summary>
    private string section;
    /// <summary>
    /// True while Execute runs. It blocks new jobs and makes Closing wait.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set when the user closes during a job. Execute's finally then closes the window.
    /// </summary>
    private bool closing;

    /// <summary>
    /// Set only by a favorite's OpenFolder button, just before the window closes.
    /// </summary>
    public string? NavigateTo { get; private set; }
    /// <summary>
    /// Set before a zip or extract starts, so a write that fails partway still reports a change.
    /// </summary>
    public bool FilesChanged { get; private set; }
    /// <summary>
    /// One selected item gives its path. No selection gives the folder, unless the folder is the
    /// root "/". Two or more items give null.
    /// </summary>
    private string? Target => selection.Length == 1 ? selection[0].Path
        : selection.Length == 0 && folder != "/" ? folder : null;
    /// <summary>
    /// Null when the single selected item is a file, so favorites and size act only on directories
    /// or the current folder.
    /// </summary>
    private string? DirectoryTarget => selection.Length == 1 && !selection[0].IsDirectory ? null : Target;

    public FileToolsWindow(DsmClient client, Func<bool> current, string folder, NasFile[] selection,
        Action<string?> activity, CancellationToken token, bool showTasks = false)
    {
        this.client = client;
        this.current = current;
        this.folder = folder;
        this.selection = selection;
        this.activity = activity;
        // The session is captured now. The check below throws if the client later holds a
        // different session object, so this window's calls never run under a newer login.
        Session? session = client.Session;
        var operations = new SessionOperations(client, () =>
        {
            if (session is null || !ReferenceEquals(client.Session, session))
                throw new DsmException(T("SessionChanged"), 106);
        });
        service = new FileToolsService(operations, current, operations);
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T("Title");
        Width = Math.Min(690, SystemParameters.WorkArea.Width);
        Height = Math.Min(610, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        var surface = new DockPanel { Margin = new Thickness(18) };
        var header = new StackPanel();
        header.Children.Add(Theme.Label(T("Title"), 23));
        // Shows Target, or the folder for an empty selection, or a count such as 3 selected items.
        header.Children.Add(Theme.Label(Target ?? (selection.Length == 0 ? folder : F("Selected", selection.Length)), 12, Theme.Muted));
        // Each section is kept only if its API meets the minimum version. Operations is kept if
        // any one of its four APIs qualifies.
        sections = new (string Name, bool Supported)[] { ("Favorites", service.Supports("Favorite", 2)),
            ("Operations", service.Supports("DirSize", 2) || service.Supports("Compress", 3) || service.Supports("Extract", 2) || service.Supports("Thumb", 2)),
            ("Tasks", service.Supports("BackgroundTask", 3)) }
            .Where(item => item.Supported).Select(item => item.Name).ToArray();
        // Tasks opens first only when it was requested and is supported. Otherwise the first
        // section opens, or the empty string when none exist.
        section = showTasks && sections.Contains("Tasks") ? "Tasks" : sections.FirstOrDefault() ?? "";
        foreach (string item in sections)
        {
            // Each handler captures its own item, because the foreach variable is fresh on each
            // pass.
            var tab = Theme.Button(T(item), T(item), async (_, _) => { section = item; await Reload(); });
            tab.Tag = item;
            tab.Margin = new Thickness(0, 5, 5, 5);
            navigation.Children.Add(tab);
        }
        header.Children.Add(navigation);
        DockPanel.SetDock(header, Dock.Top);
        surface.Children.Add(header);
        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(status);
        var buttons = new WrapPanel();
        refresh = Theme.Button(T("Refresh"), T("Refresh"), async (_, _) => await Reload());
        buttons.Children.Add(refresh);
        Button close = Theme.Button(T("Close"), T("Close"), (_, _) => Close());
        close.IsCancel = true;
        buttons.Children.Add(close);
        footer.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        surface.Children.Add(footer);
        surface.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = surface;
        Loaded += async (_, _) => await Reload();
        // A close during work is cancelled and deferred. Cancelling lifetime ends the job, and
        // Execute's finally calls Close again when busy is false.
        Closing += (_, args) =>
        {
            if (!busy) return;
            args.Cancel = true;
            closing = true;
            lifetime.Cancel();
        };
        Closed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
    }

    private static string T(string key) => FileToolsText.Get(key);
    private static string F(string key, params object[] values) => FileToolsText.Format(key, values);
    private void Note(string value, bool warning = false)
    {
        status.Text = value;
        status.Foreground = warning ? Theme.Warning : Theme.Muted;
    }
    private void Line(string value) => content.Children.Add(Theme.Label(value, 13));
    private static WrapPanel Row(StackPanel parent)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        parent.Children.Add(row);
        return row;
    }
    private void Button(Panel parent, string key, Func<Task> action, bool enabled = true)
    {
        var button = Theme.Button(T(key), T(key), async (_, _) => await action());
        button.Margin = new Thickness(0, 3, 5, 3);
        button.IsEnabled = enabled;
        parent.Children.Add(button);
    }
    private bool Confirm(string key, string message)
    {
        // Returns false without showing a dialog once the context is no longer current.
        if (!current()) return false;
        return new UpdateConfirmationWindow(T(key), message, T(key), T("Title"))
        { Owner = this }.ShowDialog() == true;
    }

    private async Task Execute(string key, Func<CancellationToken, Task> work, bool write = false)
    {
        // A second click while busy is dropped, not queued.
        if (busy || closing) return;
        if (!current())
        {
            content.Children.Clear();
            Note(T("SessionChanged"), true);
            return;
        }
        busy = true;
        content.IsEnabled = navigation.IsEnabled = refresh.IsEnabled = false;
        Note(T("Working"));
        activity(T(key));
        // Captured before the await so ConfirmChange gets the session that started the write.
        Session? ownerSession = client.Session;
        try
        {
            await work(lifetime.Token);
            if (write && current())
            {
                // Maps the button key to the API name. For example, "RemoveFavorite" becomes
                // "SYNO.FileStation.Favorite". Keys without a mapping confirm nothing.
                string? action = key switch
                {
                    "AddFavorite" or "RemoveFavorite" => "Favorite", "Zip" => "Compress",
                    "Extract" => "Extract", _ => null
                };
                if (action is not null) client.ConfirmChange(ownerSession, "SYNO.FileStation." + action, T(key));
            }
        }
        catch (Exception error)
        {
            // During a deferred close the error, usually the cancellation, is not shown.
            if (!closing)
            {
                // After a failed write or a lost context, the shown content may be stale, so it is
                // removed.
                if (write || !current()) content.Children.Clear();
                // A DsmException shows its detail code, or its code when that is null.
                // ArgumentException and InvalidOperationException, including EnsureCurrent's, show
                // their own message. Anything else shows a generic failure.
                string message = error is DsmException dsm
                    ? F("DsmError", dsm.DetailCode ?? dsm.Code)
                    : error is ArgumentException or InvalidOperationException
                        ? error.Message : T("Failed");
                Note(write ? F("CheckAfterWrite", message) : message, true);
            }
        }
        finally
        {
            busy = false;
            activity(null);
            content.IsEnabled = navigation.IsEnabled = true;
            // Refresh stays disabled when there are no sections, since there is nothing to reload.
            refresh.IsEnabled = sections.Length > 0;
            if (closing) Close();
        }
    }
    private Task Reload() => Execute("Refresh", async ct =>
    {
        await ReadSection(ct);
        // The status is cleared on success, or shows Unsupported when there is no section.
        Note(section.Length == 0 ? T("Unsupported") : "");
    });
    private async Task ReadSection(CancellationToken ct)
    {
        content.Children.Clear();
        // Highlights the tab whose Tag matches the current section.
        foreach (Button tab in navigation.Children)
            tab.Background = Equals(tab.Tag, section) ? Theme.Selected : Theme.ControlSurface;
        switch (section)
        {
            case "Favorites":
                await ShowFavorites(ct);
                break;
            case "Operations":
                ShowOperations();
                break;
            case "Tasks":
                var tasks = await service.BackgroundTasksAsync(ct);
                // The window may have been closed or the session changed during the await, so the
                // list is not drawn.
                EnsureCurrent();
                if (tasks.Count == 0) Line(T("NoTasks"));
                foreach (FileBackgroundTask task in tasks)
                    Line(F("TaskLine", task.Label, T(task.Finished switch { true => "Finished", false => "Running", null => "Unknown" }),
                        task.Finished == false && task.Progress is { } progress ? progress.ToString("P0", System.Globalization.CultureInfo.CurrentCulture) : ""));
                break;
        }
    }
    private void EnsureCurrent()
    {
        lifetime.Token.ThrowIfCancellationRequested();
        if (!current()) throw new InvalidOperationException(T("SessionChanged"));
    }
    private async Task ShowFavorites(CancellationToken ct)
    {
        var favorites = await service.FavoritesAsync(ct);
        EnsureCurrent();
        string? path = DirectoryTarget;
        // The add button appears only when there is a directory target that is not already a
        // favorite.
        if (path is not null && favorites.All(item => item.Path != path))
            Button(Row(content), "AddFavorite", () => ChangeFavorite(path, true));
        if (favorites.Count == 0) Line(T("NoFavorites"));
        foreach (FileFavorite item in favorites)
        {
            Line(F("FavoriteInfo", item.Name, item.Path));
            WrapPanel buttons = Row(content);
            // Enabled only for accessible favorites. It closes only while the context is still
            // current.
            Button(buttons, "OpenFolder", () =>
            {
                if (current())
                {
                    NavigateTo = item.Path;
                    Close();
                }
                return Task.CompletedTask;
            }, item.Accessible);
            Button(buttons, "RemoveFavorite", () => ChangeFavorite(item.Path, false));
        }
    }
    private async Task ChangeFavorite(string path, bool add)
    {
        string key = add ? "AddFavorite" : "RemoveFavorite";
        // The confirmation runs before Execute, which disables the controls.
        if (!Confirm(key, path)) return;
        await Execute(key, async token =>
        {
            await service.SetFavoriteAsync(path, add, token);
            // Re-reads the list inside the same job, so the view shows the change that was just
            // made.
            await ReadSection(token);
            Note(T("Confirmed"));
        }, true);
    }
    private void ShowOperations()
    {
        WrapPanel buttons = Row(content);
        if (service.Supports("DirSize", 2))
        {
            string? directory = DirectoryTarget;
            if (directory is not null) Button(buttons, "Size", () => Execute("Size", async token =>
            {
                long size = await service.DirectorySizeAsync(directory, token);
                EnsureCurrent();
                Note(F("SizeResult", directory, Display.Bytes(size), size), false);
            }));
        }
        // Thumbnails apply only to a single file, not a directory.
        if (service.Supports("Thumb", 2) && selection is { Length: 1 } && selection[0] is { IsDirectory: false } file)
            Button(buttons, "Thumbnail", () => Execute("Thumbnail", async ct =>
            {
                PreviewPicture picture = await client.ReadThumbnailAsync(file.Path, ct);
                EnsureCurrent();
                ShowPreview(picture, file.Name);
            }));
        // Needs a non-root folder and at least one selected item. That is why StartZip can read
        // selection[0] safely.
        if (service.Supports("Compress", 3) && folder != "/" && selection.Length > 0)
            Button(buttons, "Zip", StartZip);
        // Extracts the single selected file into the current folder.
        if (service.Supports("Extract", 2) && selection is { Length: 1 } && selection[0] is { IsDirectory: false } archive && folder != "/")
            Button(buttons, "Extract", async () =>
            {
                if (!Confirm("Extract", F("ExtractConfirm", archive.Path, folder))) return;
                await Execute("Extract", async ct =>
                {
                    FilesChanged = true;
                    await service.ExtractAsync(archive.Path, folder, ct);
                    EnsureCurrent();
                    Note(T("Confirmed"));
                }, true);
            });
        if (buttons.Children.Count == 0) Line(T("ChooseItems"));
    }
    private async Task StartZip()
    {
        // The default name comes from the first item. For example, "photos" becomes "photos.zip".
        // A cancelled prompt returns null.
        string? archiveName = TextPrompt.Ask(this, T("Zip"), T("ZipName"), selection[0].Name + ".zip", T("Continue"));
        if (archiveName is null) return;
        if (!archiveName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            Note(T("ZipName"), true);
            return;
        }
        string target;
        // An ArgumentException while building the child path is reported as a bad zip name.
        try { target = FileStation.Child(folder, archiveName); }
        catch (ArgumentException) { Note(T("ZipName"), true); return; }
        if (!Confirm("Zip", F("ZipConfirm", string.Join("\n", selection.Select(item => item.Path)), target)))
            return;
        await Execute("Zip", async ct =>
        {
            FilesChanged = true;
            await service.CompressAsync(selection.Select(item => item.Path).ToArray(), target, ct);
            EnsureCurrent();
            Note(T("Confirmed"));
        }, true);
    }
    private void ShowPreview(PreviewPicture picture, string name)
    {
        var image = new Image { Source = picture.Bitmap, Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        var dialog = new Window
        {
            Owner = this, Title = name, Content = image,
            Width = Math.Min(440, ActualWidth), Height = Math.Min(360, ActualHeight),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The preview is modal inside Execute, so busy stays true until it closes. Note("") then
        // clears the Working status.
        dialog.ShowDialog();
        Note("");
    }
}

/*
 * WPF window that lists paged items for each NasModule and runs confirmed actions on them through
 * PackageOperations. All remote work goes through RunAsync, which sets the busy flag, checks that
 * the client's session is still the one captured at construction, and turns any failure into
 * status text. Reads go through ReloadAsync and SetPage. Writes go through MutateAsync, which
 * applies the change and then lists the current page again. UpdateControls rebuilds the action
 * buttons after every state change. Closing the window cancels the lifetime token that every call
 * shares.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

public sealed class NasModulesWindow : Window
{
    private readonly DataGrid grid = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow };
    private readonly WrapPanel navigation = new(), actions = new();
    private readonly TextBox sourceUrl = new();
    private readonly TextBlock urlLabel = Theme.Label(NasModuleText.Get("Url"), 12, Theme.Muted);
    private readonly TextBlock status = Theme.Label("");
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Offsets of earlier pages, pushed only after a successful Next and popped only after a
    /// successful Previous.
    /// </summary>
    private readonly Stack<int> previousPages = new();
    private readonly DsmClient client; private readonly Session openingSession; private readonly PackageOperations operations;
    private readonly Button refresh, previous, next;
    /// <summary>
    /// page is null whenever no listing is confirmed, for example after an error, which disables
    /// Next.
    /// </summary>
    private NasModule selected; private int offset; private NasModulePage? page;
    /// <summary>
    /// confirmedRead is true only after a successful listing that no failure or unverified change
    /// has since undone; it gates the URL box, Create and all row actions.
    /// </summary>
    private bool busy, closed, confirmedRead;
    public NasModulesWindow(DsmClient client)
    {
        // The session is captured once; RequireSession is also handed to SessionOperations, so
        // later calls can test it against this session.
        this.client = client; openingSession = client.Session; operations = new PackageOperations(new SessionOperations(client, RequireSession));
        SetResourceReference(StyleProperty, typeof(Window));
        Title = NasModuleText.Get("Title"); Width = 800; Height = 590; MinWidth = 360; MinHeight = 340; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        DockPanel root = new() { Margin = new(20) };
        StackPanel header = new();
        header.Children.Add(Theme.Label(Title, 23));
        header.Children.Add(navigation);
        foreach (NasModule module in Enum.GetValues<NasModule>())
        {
            // Each module gets one button, and Tag keeps its module so SelectAsync can highlight
            // the selected one.
            Button button = Theme.Button(NasModuleText.Get(module.ToString()), NasModuleText.Get(module.ToString()), async (_, _) => await SelectAsync(module));
            button.Tag = module;
            navigation.Children.Add(button);
        }
        navigation.Margin = new(0, 10, 0, 12);
        AutomationProperties.SetName(sourceUrl, NasModuleText.Get("Url")); sourceUrl.MaxLength = 8192;
        header.Children.Add(urlLabel); header.Children.Add(sourceUrl);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        StackPanel footer = new() { Margin = new(0, 10, 0, 0) };
        footer.Children.Add(status); footer.Children.Add(actions);
        WrapPanel commands = new() { Margin = new(0, 5, 0, 0) };
        refresh = Command("Refresh", async () => await ReloadAsync(offset));
        // Peek first and Pop only if the reload succeeds, so a failed reload leaves the history
        // intact.
        previous = Command("Previous", async () => { var target = previousPages.Peek(); if (await ReloadAsync(target)) previousPages.Pop(); });
        // Offset is captured before the reload because SetPage overwrites it; from offset 0 with
        // 25 items, this loads 25 and pushes 0.
        next = Command("Next", async () => { var current = offset; if (page is not null && await ReloadAsync(offset + page.Items.Length)) previousPages.Push(current); });
        commands.Children.Add(refresh); commands.Children.Add(previous); commands.Children.Add(next); footer.Children.Add(commands);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        grid.Columns.Add(new DataGridTextColumn { Header = NasModuleText.Get("Name"), Binding = new System.Windows.Data.Binding("Name"), Width = new(2, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Binding = new System.Windows.Data.Binding("State"), Width = new(1, DataGridLengthUnitType.Star) });
        grid.SelectionChanged += (_, _) => UpdateControls(); sourceUrl.TextChanged += (_, _) => UpdateControls(); root.Children.Add(grid);
        // Loaded opens the first advertised module; if none is advertised, FirstOrDefault gives
        // the enum default, which SelectAsync reports as Unavailable. closed is set before
        // cancelling so pending continuations skip UI updates.
        Content = root; Loaded += async (_, _) => await SelectAsync(Enum.GetValues<NasModule>().FirstOrDefault(operations.Advertised)); Closed += (_, _) => { closed = true; lifetime.Cancel(); lifetime.Dispose(); };
    }

    /// <summary>
    /// Clicks are ignored while work runs or after closing; controls are refreshed once the action
    /// finishes.
    /// </summary>
    private Button Command(string key, Func<Task> action) => Theme.Button(NasModuleText.Get(key), NasModuleText.Get(key), async (_, _) => { if (!busy && !closed) { await action(); UpdateControls(); } });

    private async Task SelectAsync(NasModule module)
    {
        if (busy || closed) return;
        // Switching modules drops all paging state, the URL and the confirmed listing before
        // anything is loaded.
        selected = module; offset = 0; previousPages.Clear(); sourceUrl.Clear(); page = null; confirmedRead = false; grid.ItemsSource = null; grid.Columns[1].Header = NasModuleText.Get(module == NasModule.Recordings ? "Size" : "Status");
        foreach (Button button in navigation.Children) button.BorderBrush = Equals(button.Tag, selected) ? Theme.Accent : Theme.Line;
        // The URL box appears only for Downloads and only when creating a download is possible.
        bool creating = selected == NasModule.Downloads && operations.CanCreateDownload; sourceUrl.Visibility = urlLabel.Visibility = creating ? Visibility.Visible : Visibility.Collapsed;
        if (operations.Advertised(module)) await ReloadAsync(0);
        else { status.Text = NasModuleText.Get("Unavailable"); UpdateControls(); }
    }

    private async Task<bool> ReloadAsync(int target)
    {
        bool ok = false;
        await RunAsync(async () =>
        {
            // RequireSession after the await discards a result that arrives after the session
            // changed or the window closed, because the throw lands in RunAsync's catch.
            var result = await operations.ListAsync(selected, target, lifetime.Token); RequireSession(); SetPage(result, target); ok = true; status.Text = result.Items.Length == 0 ? NasModuleText.Get("Empty") : NasModuleText.Get("Read");
        });
        return ok;
    }

    private void RequireSession()
    {
        // Reference equality means any new session object counts as expired, even one with
        // identical contents.
        if (closed || openingSession is null || !ReferenceEquals(client.Session, openingSession)) throw new DsmException(NasModuleText.Get("Expired"), 106);
    }

    private void SetPage(NasModulePage result, int target)
    {
        // Recordings show a name formatted from both name and id, while other modules show the raw
        // name.
        page = result; offset = target; confirmedRead = true; grid.ItemsSource = result.Items.Select(row => new Entry(row, selected == NasModule.Recordings ? NasModuleText.Format("Recording", row.Name, row.Id) : row.Name, NasModuleText.State(selected, row))).ToArray();
    }

    private async Task RunAsync(Func<Task> work, bool writing = false)
    {
        // Returns without running the work if a run is already in progress or the window is
        // closed.
        if (busy || closed) return; busy = true; status.Text = NasModuleText.Get("Working"); UpdateControls();
        try { RequireSession(); await work(); }
        catch (Exception error)
        {
            if (!closed)
            {
                // Stale rows are cleared so no action targets them. Session expiry shows Expired;
                // code 0 and non-remote errors show Uncertain for writes, because the change may
                // have happened, and ReadFailed for reads; 105 shows Denied; other codes are shown
                // in Rejected.
                page = null; confirmedRead = false; grid.ItemsSource = null; status.Text = error is DsmException remote ? remote.SessionExpired ? NasModuleText.Get("Expired") : remote.Code switch { 0 => NasModuleText.Get(writing ? "Uncertain" : "ReadFailed"), 105 => NasModuleText.Get("Denied"), _ => NasModuleText.Format("Rejected", remote.Code) } : NasModuleText.Get(writing ? "Uncertain" : "ReadFailed");
            }
        }
        finally { busy = false; if (!closed) UpdateControls(); }
    }

    private void UpdateControls()
    {
        // Returns early until the buttons exist and after closing; valid requires idle state and
        // the original session.
        if (refresh is null || closed) return; bool valid = !busy && openingSession is not null && ReferenceEquals(client.Session, openingSession);
        navigation.IsEnabled = !busy; grid.IsEnabled = !busy; sourceUrl.IsEnabled = valid && confirmedRead; refresh.IsEnabled = valid && operations.Advertised(selected); previous.IsEnabled = valid && previousPages.Count > 0; next.IsEnabled = valid && page?.HasNext == true;
        // Action buttons are rebuilt on every call, so they always match the current selection.
        actions.Children.Clear();
        if (selected == NasModule.Downloads && operations.CanCreateDownload)
        {
            var create = Command("Create", CreateAsync); create.IsEnabled = valid && confirmedRead && PackageOperations.IsDownloadUrl(sourceUrl.Text); actions.Children.Add(create);
        }
        // Row actions need a selected Entry from a confirmed listing.
        if (grid.SelectedItem is not Entry entry || !confirmedRead) return;
        foreach (var action in Enum.GetValues<NasModuleAction>().Where(a => operations.Allows(selected, entry.Item, a)))
        {
            var command = Command(action.ToString(), () => ChangeAsync(entry, action)); command.IsEnabled = valid; actions.Children.Add(command);
        }
        if (selected == NasModule.Recordings) { var open = Command("OpenRecording", () => RecordingAsync(entry.Item)); open.IsEnabled = valid; actions.Children.Add(open); }
    }

    /// <summary>
    /// Only an explicit true from the dialog counts; false or null means cancel.
    /// </summary>
    private bool Confirm(string action, string message) => new UpdateConfirmationWindow(NasModuleText.Get(action), message, NasModuleText.Get(action), NasModuleText.Get(selected.ToString())) { Owner = this }.ShowDialog() == true;

    private async Task ChangeAsync(Entry entry, NasModuleAction action)
    {
        // The message key is built as Confirm. plus the action name, for example Confirm.Stop if
        // such an action exists.
        if (!Confirm(action.ToString(), NasModuleText.Format("Confirm." + action, entry.Name))) return;
        // Machines report the guest action API name to ConfirmChange, and every other module
        // reports the download task API name.
        await MutateAsync(selected == NasModule.Machines ? "SYNO.Virtualization.API.Guest.Action" : "SYNO.DownloadStation.Task", NasModuleText.Get(action.ToString()), ct => operations.ChangeAsync(selected, entry.Item, action, ct));
    }

    private async Task CreateAsync()
    {
        // The URL is checked again at click time, and the confirmation shows only its host.
        string url = sourceUrl.Text; if (!PackageOperations.IsDownloadUrl(url) || !Confirm("Create", NasModuleText.Format("Confirm.Create", new Uri(url).Host))) return;
        sourceUrl.Clear(); await MutateAsync("SYNO.DownloadStation.Task", NasModuleText.Get("Create"), ct => operations.CreateDownloadAsync(url, ct));
    }

    private Task MutateAsync(string api, string name, Func<CancellationToken, Task<bool>> change)
    {
        return RunAsync(async () =>
        {
            // ConfirmChange is called only when the change came back verified and the session is
            // still valid.
            bool verified = await change(lifetime.Token); RequireSession(); if (verified) client.ConfirmChange(openingSession, api, name);
            // The current offset is listed again so the grid reflects the change without moving
            // pages.
            try { var refreshed = await operations.ListAsync(selected, offset, lifetime.Token); RequireSession(); SetPage(refreshed, offset); }
            catch (Exception) when (!closed) { page = null; confirmedRead = false; grid.ItemsSource = null; status.Text = NasModuleText.Get(verified ? "VerifiedRefreshFailed" : "Uncertain"); return; }
            // This overrides the true set by SetPage: an unverified change leaves row actions
            // disabled until the next successful read.
            confirmedRead = verified; status.Text = NasModuleText.Get(verified ? "Verified" : "Uncertain");
        }, writing: true);
    }

    private async Task RecordingAsync(NasModuleItem item)
    {
        // The default file name is built from the item id, for example NasBox-7.mp4 for id 7.
        var save = new Microsoft.Win32.SaveFileDialog { DefaultExt = ".mp4", Filter = NasModuleText.Get("Mp4Filter"), FileName = "NasBox-" + item.Id + ".mp4", OverwritePrompt = true };
        // The dialog has already asked about overwriting, so an existing file here means the user
        // agreed.
        if (save.ShowDialog(this) != true) return; bool overwrite = File.Exists(save.FileName);
        await RunAsync(async () =>
        {
            // Reports that arrive after the run ends are dropped by the busy check.
            var progress = new Progress<TransferProgress>(p => { if (!closed && busy) status.Text = NasModuleText.Format("Receiving", p.Text); });
            // The player opens modally while busy is still true, so other commands stay blocked
            // until it closes.
            await client.SaveRecordingAsync(item.Id, save.FileName, overwrite, progress, lifetime.Token); RequireSession(); new NasModulePlayer(save.FileName) { Owner = this }.ShowDialog(); status.Text = NasModuleText.Get("Saved");
        });
    }

    /// <summary>
    /// Row wrapper whose Name and State properties feed the two grid column bindings.
    /// </summary>
    private sealed record Entry(NasModuleItem Item, string Name, string State);
}

/*
 * Lists available or installed NAS packages, lets the user install or remove one after a
 * confirmation dialog, and records each change attempt in a small journal file next to the profile
 * file. Every button runs its work through RunAsync, which blocks re-entry with a busy flag,
 * checks that the client still holds the session captured at construction, and turns failures into
 * a status message. While an unconfirmed receipt sits in the journal, the change button is
 * disabled until a reload verifies the receipt or the user resolves it. The confirmation dialog
 * passes the chosen install volume back into the service's change call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace NasDesk;

/// <summary>
/// One change attempt as stored in the journal; Remove selects the removal wording when the attempt
/// is reported as confirmed, and Attempt also names the temporary file.
/// </summary>
public sealed record PackageManagementReceipt(
    Guid Attempt, string Id, string Name, string Version, bool Remove);

public sealed class PackageManagementJournal(string profile)
{
    /// <summary>
    /// Static, so every journal instance in the process shares one lock, even across profiles.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// For example, a profile "a/b.json" gives "a/b.package.pending".
    /// </summary>
    readonly string path = Path.ChangeExtension(profile, ".package.pending");

    public PackageManagementReceipt? Read()
    {
        lock (Gate)
        {
            try
            {
                using var stream = File.OpenRead(path);
                // A file over 64 KiB is rejected before deserializing and surfaces as
                // InvalidDataException, like a malformed receipt.
                if (stream.Length > 64 * 1024) throw new InvalidDataException();
                var receipt = JsonSerializer.Deserialize<PackageManagementReceipt>(stream);
                // An empty Guid or a blank field counts as corrupt rather than absent; JSON syntax
                // errors escape as JsonException, which RunAsync also maps to the local-failure
                // message.
                if (receipt is null || receipt.Attempt == Guid.Empty ||
                    string.IsNullOrWhiteSpace(receipt.Id) ||
                    string.IsNullOrWhiteSpace(receipt.Version) ||
                    string.IsNullOrWhiteSpace(receipt.Name))
                    throw new InvalidDataException();
                return receipt;
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
    }

    /// <summary>
    /// Writes to a temporary file, flushes it, then moves it into place without overwriting, so
    /// readers never see a half-written receipt and a second reservation fails with IOException
    /// while one is pending.
    /// </summary>
    public void Reserve(PackageManagementReceipt receipt)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The attempt id keeps temporary files of different attempts apart, and CreateNew
            // fails if this one already exists.
            var temporary = path + "." + receipt.Attempt.ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, receipt);
                    // Flush(true) pushes the bytes to storage before the move makes the receipt
                    // visible.
                    stream.Flush(true);
                }
                // After a successful move the temporary file is gone and the finally delete does
                // nothing; after a failure it removes the leftover.
                File.Move(temporary, path, false);
            }
            finally { File.Delete(temporary); }
        }
    }

    public void Clear(PackageManagementReceipt receipt)
    {
        // Record equality compares all five fields, so a receipt from a newer attempt is left in
        // place; the lock is reentrant, so Read can take it again here.
        lock (Gate) { if (Read() == receipt) File.Delete(path); }
    }
}

public static class PackageManagementText
{
    static readonly ResourceManager Resources = new(
        "NasDesk.Resources.PackageManagement", typeof(PackageManagementText).Assembly);

    /// <summary>
    /// A missing key throws instead of returning null, so an absent string fails loudly.
    /// </summary>
    public static string Get(string key, CultureInfo? culture = null) =>
        Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture) ??
        throw new MissingManifestResourceException(key);

    /// <summary>
    /// Text is looked up by UI culture, while placeholder values such as counts are formatted with
    /// CurrentCulture.
    /// </summary>
    public static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);
}

public sealed class PackageManagementWindow : Window
{
    readonly DsmClient client;
    /// <summary>
    /// Captured once; Current compares the client's live session against it, so a changed session
    /// disables the window.
    /// </summary>
    readonly Session? ownerSession;
    readonly PackageManagement service;
    readonly PackageManagementJournal? journal;
    readonly DataGrid grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        SelectionUnit = DataGridSelectionUnit.FullRow,
        HeadersVisibility = DataGridHeadersVisibility.Column
    };
    readonly TextBlock status = Theme.Label("", 13, Theme.Muted);
    readonly Button available;
    readonly Button installed;
    readonly Button change;
    readonly Button refresh;
    readonly Button resolve;
    /// <summary>
    /// Cancelled when the window closes and passed to every service call.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// installedPage picks the list shown, busy blocks re-entry, closed is set by the Closed
    /// handler, and hasInventory is true only after a list loaded.
    /// </summary>
    bool installedPage, busy, closed, hasInventory;
    /// <summary>
    /// The last journal receipt not yet verified; while non-null, changes are disabled and Resolve
    /// is shown.
    /// </summary>
    PackageManagementReceipt? pending;

    public PackageManagementWindow(DsmClient client, Settings settings)
    {
        this.client = client;
        ownerSession = client.Session;
        var file = StorageHistory.ProfileFile(client, settings);
        // Without a profile file the journal stays null, Current is false, and every button except
        // Close stays disabled.
        if (file is not null) journal = new(file);
        service = new(new SessionOperations(client, RequireSession), journal, null);
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T("Title"); Width = 780; Height = 580;
        MinWidth = 360; MinHeight = 320; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new(18) };
        StackPanel top = new();
        top.Children.Add(Theme.Label(Title, 24, null));
        WrapPanel choices = new() { Margin = new(0, 6, 0, 8) };
        available = Theme.Button(T("Available"), T("Available"),
            async (_, _) => await SelectAsync(false));
        installed = Theme.Button(T("Installed"), T("Installed"),
            async (_, _) => await SelectAsync(true));
        choices.Children.Add(available); choices.Children.Add(installed);
        top.Children.Add(choices);
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        StackPanel bottom = new() { Margin = new(0, 10, 0, 0) };
        bottom.Children.Add(status);
        WrapPanel actions = new()
        {
            Margin = new(0, 6, 0, 0)
        };
        change = Theme.Button(T("Prepare"), T("Prepare"), async (_, _) => await RunAsync(ChangeAsync));
        resolve = Theme.Button(T("Resolve"), T("Resolve"), async (_, _) => await RunAsync(ResolveAsync));
        // Reloads whichever page is currently shown.
        refresh = Theme.Button(T("Refresh"), T("Refresh"), async (_, _) => await SelectAsync(installedPage));
        var close = Theme.Button(T("Close"), T("Close"), (_, _) => Close());
        close.IsCancel = true;
        actions.Children.Add(change); actions.Children.Add(resolve); actions.Children.Add(refresh);
        actions.Children.Add(close);
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = T("Name"), Binding = new Binding(nameof(PackageManagementItem.Name)),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star)
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = T("Version"), Binding = new Binding(nameof(PackageManagementItem.Version)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        AutomationProperties.SetName(grid, Title);
        grid.SelectionChanged += (_, _) => UpdateButtons();
        // Added last, so the DockPanel gives the grid the remaining space.
        root.Children.Add(grid);
        Content = root;
        Loaded += async (_, _) => await SelectAsync(false);
        // closed is set before cancelling so RunAsync skips UI updates for failures caused by
        // closing.
        Closed += (_, _) => { closed = true; lifetime.Cancel(); lifetime.Dispose(); };
        UpdateButtons();
    }

    static string T(string key) => PackageManagementText.Get(key);
    bool Current => !closed && ownerSession is not null && ownerSession == client.Session && journal is not null;
    void RequireSession() { if (!Current) throw new OperationCanceledException(T("Session")); }

    void UpdateButtons()
    {
        available.FontWeight = installedPage ? FontWeights.Normal : FontWeights.SemiBold;
        installed.FontWeight = installedPage ? FontWeights.SemiBold : FontWeights.Normal;
        // The page buttons and Refresh stay disabled while busy or when the session is no longer
        // current.
        available.IsEnabled = installed.IsEnabled = refresh.IsEnabled = Current && !busy;
        grid.IsEnabled = !busy;
        var text = T(installedPage ? "Remove" : "Prepare");
        change.Content = text; change.ToolTip = text; AutomationProperties.SetName(change, text);
        // A change needs a loaded list, no pending receipt, support for the current page, and a
        // selected row with a non-empty version.
        change.IsEnabled = !busy && Current && hasInventory && pending is null &&
            service.Supports(installedPage) && grid.SelectedItem is PackageManagementItem { Version.Length: > 0 };
        resolve.Visibility = pending is null ? Visibility.Collapsed : Visibility.Visible;
        resolve.IsEnabled = Current && !busy && hasInventory;
    }

    async Task RunAsync(Func<Task> work)
    {
        // Clicks during running work or after closing are ignored.
        if (busy || closed) return;
        busy = true; UpdateButtons();
        // Checking the session first makes a stale session fail with the Session message before
        // any work.
        try { RequireSession(); await work(); }
        catch (Exception exception)
        {
            if (!closed)
            {
                // Any failure drops the list so stale rows cannot be acted on.
                hasInventory = false; grid.ItemsSource = null;
                status.Foreground = Theme.Warning;
                // For example, a DsmException with Code 105 yields "DsmError" formatted with 105,
                // while Code 0 yields ReadFailed; a cancellation while the session is still
                // current also yields ReadFailed.
                var message = exception switch
                {
                    PackageManagementException typed => typed.Message,
                    DsmException { Code: not 0 } typed => PackageManagementText.Format("DsmError", typed.Code),
                    DsmException => T("ReadFailed"),
                    OperationCanceledException when !Current => T("Session"),
                    IOException or UnauthorizedAccessException or InvalidDataException => T("LocalFailed"),
                    _ => T("ReadFailed")
                };
                // Re-reads the journal so the status still reports an unconfirmed change; if that
                // read throws, pending keeps its earlier value and the message becomes
                // LocalFailed.
                try { pending = journal?.Read(); }
                catch (Exception journalFailure) when (journalFailure is IOException or UnauthorizedAccessException
                    or InvalidDataException or JsonException) { message = T("LocalFailed"); }
                status.Text = pending is null ? message :
                    message + " " + PackageManagementText.Format("Unconfirmed", pending.Name);
            }
        }
        finally { busy = false; if (!closed) UpdateButtons(); }
    }

    Task SelectAsync(bool installedList) => RunAsync(async () =>
    {
        installedPage = installedList;
        await ReloadAsync();
    });

    async Task ReloadAsync()
    {
        hasInventory = false; grid.ItemsSource = null;
        status.Foreground = Theme.Muted; status.Text = T("Busy");
        // Callers reach this only through RunAsync, whose session check requires a non-null
        // journal.
        pending = journal!.Read();
        string? verified = null;
        // A receipt the service verifies is dropped locally, and the status reports it as
        // confirmed instead of showing the count.
        if (pending is not null && await service.VerifyAsync(pending, lifetime.Token))
        {
            verified = Confirmed(pending); pending = null;
        }
        var items = await service.ListAsync(installedPage, lifetime.Token);
        // The session may have changed during the awaits, so it is checked again before showing
        // rows.
        RequireSession();
        grid.ItemsSource = items; hasInventory = true;
        // Precedence: verified message, then unconfirmed receipt, then empty list, then item
        // count.
        status.Text = verified ?? (pending is not null
            ? PackageManagementText.Format("Unconfirmed", pending.Name)
            : items.Length == 0 ? T("NotAvailable") : PackageManagementText.Format("Count", items.Length));
    }

    static string Confirmed(PackageManagementReceipt receipt) => receipt.Remove
        ? PackageManagementText.Format("ConfirmedRemove", receipt.Name)
        : PackageManagementText.Format("ConfirmedInstall", receipt.Name, receipt.Version);

    async Task ChangeAsync()
    {
        // Repeats the button's conditions, since the click may come from stale button state.
        if (!hasInventory || pending is not null || grid.SelectedItem is not PackageManagementItem selected) return;
        status.Text = T("Preparing");
        // The callback returns null when the dialog is dismissed, otherwise the chosen volume; the
        // session is checked before and after the modal dialog because it can change while the
        // dialog is open.
        var result = await service.ChangeAsync(selected, plan =>
        {
            RequireSession();
            PackageManagementConfirmation confirmation = new(plan, client.Address.Authority + " · " + ownerSession!.User) { Owner = this };
            if (confirmation.ShowDialog() != true) return null;
            RequireSession();
            status.Text = T("Checking");
            return confirmation.Volume;
        }, lifetime.Token);
        RequireSession();
        // Reloading first updates the grid and pending; the final status below then overwrites the
        // reload's text.
        await ReloadAsync();
        // true means confirmed, null means cancelled; any other result keeps the reload's status.
        if (result == true)
        {
            client.ConfirmChange(ownerSession!, selected.Installed
                ? "SYNO.Core.Package.Uninstallation" : "SYNO.Core.Package.Installation",
                T(selected.Installed ? "RemoveNow" : "InstallNow"));
            status.Text = selected.Installed
                ? PackageManagementText.Format("ConfirmedRemove", selected.Name)
                : PackageManagementText.Format("ConfirmedInstall", selected.Name, selected.Version);
        }
        else if (result is null) status.Text = T("Cancelled");
    }

    async Task ResolveAsync()
    {
        // Snapshot, because ReloadAsync reassigns pending.
        var receipt = pending;
        if (!hasInventory || receipt is null) return;
        // When the service cannot confirm the change, the user decides whether to discard the
        // receipt; the prompt defaults to No.
        if (!await service.VerifyAsync(receipt, lifetime.Token))
        {
            RequireSession();
            if (MessageBox.Show(this, PackageManagementText.Format("ResolvePrompt", receipt.Name),
                    NasDialogContext.Caption(this, T("Title")), MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            RequireSession();
            // Deletes the journal file only if it still holds this exact receipt.
            journal!.Clear(receipt);
            await ReloadAsync(); status.Text = T("Resolved");
        }
        else
        {
            // The reload verifies again and drops pending before the confirmed message replaces
            // its status.
            await ReloadAsync(); status.Text = Confirmed(receipt);
        }
    }
}

sealed class PackageManagementConfirmation : Window
{
    /// <summary>
    /// Stays empty until the confirm button sets it.
    /// </summary>
    public string Volume { get; private set; } = "";
    public PackageManagementConfirmation(PackageManagementPlan plan, string address)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        var item = plan.Item;
        var action = PackageManagementText.Get(item.Installed ? "RemoveNow" : "InstallNow");
        Title = PackageManagementText.Get("CheckingTitle");
        Width = 510; MinWidth = 350; Height = 330; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        DockPanel root = new() { Margin = new(20) };
        WrapPanel actions = new() { Margin = new(0, 15, 0, 0) };
        var cancel = Theme.Button(PackageManagementText.Get("Cancel"), PackageManagementText.Get("Cancel"),
            (_, _) => DialogResult = false);
        // Cancel is both default and cancel button, so Enter or Escape closes the dialog without a
        // change.
        cancel.IsCancel = true; cancel.IsDefault = true;
        actions.Children.Add(cancel);
        ComboBox select = new() { Margin = new(0, 6, 0, 0), MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var volume in plan.Volumes)
        {
            // Tag keeps the raw path, while "" and "/usr/local/packages" are shown with the
            // localized System label.
            select.Items.Add(new ComboBoxItem
            {
                Tag = volume,
                Content = volume is "" or "/usr/local/packages"
                    ? PackageManagementText.Get("System") : volume
            });
        }
        // The first volume is preselected; with no volumes, confirming leaves Volume empty.
        if (plan.Volumes.Length > 0) select.SelectedIndex = 0;
        var confirm = Theme.Button(action, action, (_, _) =>
        {
            // Setting DialogResult closes the dialog and makes ShowDialog return that value.
            Volume = select.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "";
            DialogResult = true;
        });
        actions.Children.Add(confirm);
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        StackPanel content = new();
        content.Children.Add(Theme.Label(action, 22, null));
        var text = Theme.Label(PackageManagementText.Format(
            item.Installed ? "ConfirmRemove" : "ConfirmInstall",
            item.Name, item.Id, item.Version, address), 14, null);
        text.Margin = new(0, 10, 0, 14); content.Children.Add(text);
        // The volume picker is shown only for installs.
        if (!item.Installed)
        {
            var label = PackageManagementText.Get("Volume");
            content.Children.Add(Theme.Label(label, 12, null));
            AutomationProperties.SetName(select, label);
            content.Children.Add(select);
        }
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}

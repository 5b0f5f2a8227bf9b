using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace NasDesk;

/// <summary>
/// The main window: signs in to the saved NAS, hosts the dashboard and opens every other window. It lives in the
/// notification area; closing it hides it there, and only the icon's Exit ends the program.
/// </summary>
public sealed class WidgetWindow : Window
{
    /// <summary>
    /// One full-window button per target, in this order.
    /// </summary>
    private static readonly ShortcutTarget[] OpenTargets = [ShortcutTarget.Overview, ShortcutTarget.Folder, ShortcutTarget.FileTools, ShortcutTarget.Health, ShortcutTarget.Modules, ShortcutTarget.Packages, ShortcutTarget.Administration];
    private readonly Settings settings;
    private readonly Forms.NotifyIcon tray = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock identity = Theme.Label("", 20), notice = Theme.Label("", 12, Theme.Warning);
    private readonly Button signInOut;
    private readonly DockPanel full = new() { Margin = new Thickness(18) };
    private readonly ContentControl body = new();
    private readonly NasApiProfile profile = new();
    private readonly FileBrowserView files;
    private DsmClient? client;
    private bool hideOnLoad, started, signingIn, exiting;

    // The dashboard: its element stays here while another view may take body, and its readings with it.
    private static readonly (DashboardTab Tab, string Title, string Glyph)[] Tabs =
    [
        (DashboardTab.Home, "DashboardTab.Home", "\uE80F"), (DashboardTab.Resources, "DashboardTab.Resources", "\uE9D9"),
        (DashboardTab.Ram, "DashboardTab.Ram", "\uE950"), (DashboardTab.Dsm, "DashboardTab.Dsm", "\uE770"),
        (DashboardTab.Disks, "DashboardTab.Disks", "\uEDA2"), (DashboardTab.Packages, "DashboardTab.Packages", "\uE7B8"),
        (DashboardTab.Services, "DashboardTab.Services", "\uE968"),
    ];
    private readonly DispatcherTimer readTimer = new();
    private readonly DockPanel dashboard = new();
    private readonly WrapPanel tabStrip = new() { Margin = new Thickness(0, 0, 0, 10) };
    private readonly ContentControl page = new();
    /// <summary>
    /// Graph series that timeline.Plot refills and DashboardView draws.
    /// </summary>
    private readonly List<double?> cpu = [], ram = [], rx = [], tx = [];
    private TelemetryTimeline timeline = new();
    private readonly AlertTracker alerts = new();
    private Snapshot? snapshot;
    private ExtrasSnapshot? extras;
    private string extrasError = "", readFailure = "";
    private DashboardTab tab;
    private bool stale, reading;
    private WidgetStatus? status;
    private bool updating;

    // The fleet strip over the saved NAS units, each card described by its last NasFleetMonitor reading.
    private readonly ContentControl fleetStrip = new();
    /// <summary>
    /// Keyed by address and user, so the same NAS under two users gets two readings.
    /// </summary>
    private readonly Dictionary<(string Address, string User), FleetReading> fleetReadings = [];
    private bool readingFleet;

    /// <summary>
    /// Runs once for the type. It registers a handler that attaches NasDialogContext to every
    /// Window in the process when it loads.
    /// </summary>
    static WidgetWindow() => EventManager.RegisterClassHandler(typeof(Window), LoadedEvent,
        new RoutedEventHandler((sender, _) => NasDialogContext.Attach((Window)sender)));

    public WidgetWindow(Settings settings, bool background, string autoStartWarning)
    {
        this.settings = settings;
        Title = ProductInfo.Name;
        SetResourceReference(StyleProperty, typeof(Window));
        (Left, Top, Width, Height) = (settings.Left, settings.Top, settings.Width, settings.Height);
        MinWidth = 240;
        MinHeight = 120;
        notice.Text = autoStartWarning;
        // The file browser takes the place of the main content; Overview brings that back.
        files = new FileBrowserView(() => client!, () => client?.Session is not null, settings, () => AuthenticatedHostname);
        // The tray tooltip names the running file activity, or only the product when there is
        // none.
        files.ActivityChanged += (_, _) => tray.Text = files.ActivityText is { } activity ? ProductInfo.Name + " · " + activity : ProductInfo.Name;

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(fleetStrip);
        header.Children.Add(identity);
        header.Children.Add(notice);
        var actions = new WrapPanel();
        // One button both signs in and signs out, depending on whether a client is held.
        signInOut = Command("", async () => await (client is null ? SignInAsync() : SignOutAsync()));
        actions.Children.Add(signInOut);
        foreach (var target in OpenTargets)
            actions.Children.Add(Command(WidgetShortcut.ActionName(target), () => Open(target)));
        actions.Children.Add(Command(UiText.Get("Fleet.Title"), () => _ = OpenFleetAsync()));
        actions.Children.Add(Command(UiText.Get("DashboardEditorTitle"), EditDashboard));
        actions.Children.Add(Command(UiText.Get("Ops.Preferences"), EditPreferences));
        actions.Children.Add(Command(DesktopText.Get("Support.Help"), () => new WidgetSupportWindow(false) { Owner = this }.ShowDialog()));
        actions.Children.Add(Command(DesktopText.Get("Support.About"), () => new WidgetSupportWindow(true) { Owner = this }.ShowDialog()));
        header.Children.Add(actions);
        DockPanel.SetDock(header, Dock.Top);
        full.Children.Add(header);
        DockPanel.SetDock(profile, Dock.Bottom);
        full.Children.Add(profile);
        full.Children.Add(body);
        DockPanel.SetDock(tabStrip, Dock.Top);
        dashboard.Children.Add(tabStrip);
        dashboard.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Overlapping ticks are harmless: ReadAsync returns at once while a reading is in
        // progress.
        readTimer.Tick += async (_, _) => await ReadAsync();
        // The dashboard is laid out for the window width, so it is rebuilt when the width changes,
        // but only while it is shown.
        SizeChanged += (_, e) => { if (e.WidthChanged && ReferenceEquals(body.Content, dashboard)) ShowDashboard(); };
        ApplyLock();
        ShowState();

        tray.Text = ProductInfo.Name;
        tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        tray.ContextMenuStrip = new Forms.ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add(UiText.Get("Ops.Show"), null, (_, _) => ShowFromTray());
        tray.ContextMenuStrip.Items.Add(UiText.Get("Ops.Exit"), null, (_, _) => Exit());
        tray.DoubleClick += (_, _) => ShowFromTray();
        tray.Visible = true;

        // Application.Run shows the window, so a background start hides it again once it is loaded.
        hideOnLoad = background;
        // A background start stays minimized and out of the taskbar, so it does not flash before
        // Loaded hides it.
        if (background) { WindowState = WindowState.Minimized; ShowInTaskbar = false; }
        Loaded += (_, _) =>
        {
            if (hideOnLoad)
            {
                // Cleared so a later Loaded does not hide the window again. The normal state is
                // restored for the next show.
                hideOnLoad = false;
                Hide();
                (WindowState, ShowInTaskbar) = (WindowState.Normal, true);
            }
            // Loaded can fire again after a hide and show; the session is resumed only once.
            if (started) return;
            started = true;
            _ = ResumeAsync();
        };
        // Before the first Loaded, ResumeAsync decides on sign-in instead.
        IsVisibleChanged += async (_, _) => { if (IsVisible && client is null && started) await SignInAsync(); };
        // A locked window snaps back to its saved place. Before loading, the constructor's own
        // placement passes through.
        LocationChanged += (_, _) => { if (settings.Locked && IsLoaded) (Left, Top) = (settings.Left, settings.Top); };
        Closing += OnClosing;
    }

    /// <summary>The signed-in NAS that owned dialogs name in their titles, when more than one NAS is saved.</summary>
    public string? DialogNasIdentity => client?.Session is not null && settings.OtherNas.Length > 0
        ? NasAccount.Capture(settings).DisplayName : null;

    // The signed-in NAS's own name, once its fleet card has read it.
    private string? AuthenticatedHostname => client?.Session is null ? null
        : fleetReadings.GetValueOrDefault((settings.Address, settings.User))?.Hostname;

    private Button Command(string text, Action run)
    {
        var button = Theme.Button(text, text, (_, _) => run());
        button.Margin = new Thickness(0, 0, 8, 8);
        return button;
    }

    // The remembered session of the saved account is used as it stands; DSM says when it has expired.
    // Without one, a visible window asks for a sign-in; a hidden one waits until it is shown.
    private async Task ResumeAsync(Session? held = null)
    {
        // A held session passed in by a switch wins over the remembered one.
        if ((held ?? settings.ReadSession()) is { } saved && NasAccount.Capture(settings, saved).GetSession() is { } session)
        {
            // Makes SignInAsync and SwitchAsync ignore calls while the resume runs.
            signingIn = true;
            var resumed = new DsmClient(settings.Address, settings.Fingerprint);
            try
            {
                await resumed.DiscoverAsync(lifetime.Token);
                resumed.Session = session;
                Use(resumed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !lifetime.IsCancellationRequested)
            {
                resumed.Dispose();
                notice.Text = ConnectionErrors.Friendly(ex);
            }
            finally { signingIn = false; }
        }
        // A visible window with no resumed client asks for a sign-in; a hidden one waits for
        // IsVisibleChanged.
        if (client is null && IsVisible) await SignInAsync();
    }

    private async Task SignInAsync(bool addNas = false)
    {
        if (signingIn) return;
        signingIn = true;
        try
        {
            // Ownerless while hidden, so the dialog can still show.
            var dialog = new ConnectionWindow(settings, client?.Session, addNas) { Owner = IsVisible ? this : null };
            if (dialog.ShowDialog() == true && dialog.ConnectedClient is { } connected)
            {
                // The old connection is dropped only after a new one succeeded. A cancelled dialog
                // keeps the current connection. The remembered session stays.
                await SignOutAsync(forget: false);
                Use(connected);
            }
        }
        finally { signingIn = false; }
    }

    private async Task SignOutAsync(bool forget = true)
    {
        if (client is not { } leaving) return;
        // Cleared first, so an in-flight ReadAsync sees client != owner and drops its results.
        client = null;
        readTimer.Stop();
        try
        {
            // A session the saved list still holds stays open for its fleet card and for switching back.
            if (!Array.Exists(settings.OtherNas, saved => saved.TemporarySession == leaving.Session))
                await leaving.LogoutAsync(lifetime.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            notice.Text = ConnectionErrors.Friendly(ex);
        }
        finally { leaving.Dispose(); }
        // Only an explicit sign-out forgets the remembered session. Sign-in and switching pass
        // forget: false.
        if (forget) Save(() => settings.StoreSession(null));
        ShowState();
    }

    private void Use(DsmClient connected)
    {
        client = connected;
        (snapshot, extras, extrasError, stale, timeline) = (null, null, "", false, new());
        timeline.Plot(DateTimeOffset.UtcNow, settings.Interval, cpu, ram, rx, tx);
        alerts.Reset();
        ShowState();
        readTimer.Interval = TimeSpan.FromSeconds(settings.Interval);
        readTimer.Start();
        // Reads at once instead of waiting a full interval for the first tick.
        _ = ReadAsync();
    }

    // One reading: system and storage with the updates and services, the Pro telemetry when due, then the alerts,
    // the dashboard and the storage history. A failed reading keeps the last one, marked stale.
    private async Task ReadAsync()
    {
        if (client is not { } owner || reading) return;
        // Fire-and-forget; ReadFleetAsync has its own guard against overlap.
        _ = ReadFleetAsync();
        reading = true;
        var expired = false;
        try
        {
            var system = MonitorReader.ReadAsync(owner, lifetime.Token, snapshot?.HighAvailability is not null);
            // Both reads start before either is awaited.
            var extrasRead = ExtrasReader.ReadAsync(owner, lifetime.Token);
            Exception? failure = null;
            Snapshot? read = null;
            ExtrasSnapshot? readExtras = null;
            try { read = await system; } catch (Exception ex) { failure = ex; }
            // A system failure takes precedence in the notice. The extras error is kept apart for
            // the dashboard.
            try { readExtras = await extrasRead; } catch (Exception ex) { failure ??= ex; extrasError = ConnectionErrors.Friendly(ex); }
            // The client changed or the program is exiting during the reads; the results are
            // dropped.
            if (client != owner || lifetime.IsCancellationRequested) return;
            if (failure is DsmException { SessionExpired: true })
            {
                readTimer.Stop();
                client = null;
                owner.Dispose();
                notice.Text = failure.Message;
                ShowState();
                // Sign-in is deferred to finally, after reading has been cleared.
                expired = true;
                return;
            }
            // readFailure remembers the failure text, so a later success clears only that text and
            // not another notice.
            if (failure is not null) notice.Text = readFailure = ConnectionErrors.Friendly(failure);
            else if (notice.Text == readFailure) notice.Text = "";
            // A failed system read keeps the last snapshot and marks it stale.
            stale = read is null;
            var now = DateTimeOffset.UtcNow;
            if (read is not null)
                timeline.Record(new TelemetryPoint(now.ToUnixTimeSeconds(), read.Cpu, read.Memory, read.TotalNetwork?.Receive, read.TotalNetwork?.Send));
            if (now >= timeline.NextRead)
            {
                // Advanced before the read, so a failing package read is retried only after
                // SampleSeconds, not on every tick.
                timeline.NextRead = now.AddSeconds(TelemetryDocument.SampleSeconds);
                try { timeline.ReplacePackage(await owner.ReadTelemetryAsync(lifetime.Token)); }
                catch (Exception ex) when (!lifetime.IsCancellationRequested) { timeline.RecordFailure(ex); }
                if (client != owner) return;
            }
            if ((read ?? snapshot) is { } latest)
                snapshot = latest with { PackageReading = timeline.UsesPackage(now) ? timeline.LatestPackage : null };
            timeline.Plot(now, settings.Interval, cpu, ram, rx, tx);
            if (readExtras is not null) (extras, extrasError) = (readExtras, "");
            if (settings.PendingUpdate is { } pending && pending.Address == owner.Address.AbsoluteUri && UpdateEngine.IsVerified(pending, read, readExtras))
                Save(() => { settings.PendingUpdate = null; settings.Save(); });
            // Evaluate runs on every fresh reading, even with notifications off. Only the balloon
            // depends on the setting.
            if (read is not null && alerts.Evaluate(read, settings).Length > 0 && settings.Notifications)
                tray.ShowBalloonTip(10_000, ProductInfo.Name, alerts.MostImportant!, Forms.ToolTipIcon.Warning);
            string[] updates = [];
            // Inside Save, so file errors become the save-failure notice and updates stays empty.
            if (readExtras is not null) Save(() => updates = UpdateAlerts.Evaluate(readExtras, settings, owner.Address.AbsoluteUri));
            if (updates.Length > 0 && settings.UpdateNotifications)
                tray.ShowBalloonTip(10_000, ProductInfo.Name, string.Join(Environment.NewLine, updates), Forms.ToolTipIcon.Info);
            if (ReferenceEquals(body.Content, dashboard)) ShowDashboard();
            if (settings.CompactMode)
            {
                // The compact window's status line: a running file job or backup, or the UPS on battery.
                try { status = await WidgetStatusReader.ReadAsync(new SessionOperations(owner, () => { if (client != owner) throw new OperationCanceledException(); }), lifetime.Token); }
                catch (Exception) when (!lifetime.IsCancellationRequested) { status = null; }
                // Checked again after the await; the client or the mode may have changed.
                if (client == owner && settings.CompactMode) ShowCompact();
            }
            // Only a fresh reading is added to the storage history.
            if (read is not null) await StorageHistory.RecordAsync(owner, settings, read, lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally
        {
            reading = false;
            // Reached after reading is false, so the sign-in cannot collide with this reading.
            if (expired && IsVisible) await SignInAsync();
        }
    }

    // Shows the dashboard in body, rebuilt for the chosen tab; a view that took body comes back through here.
    private void ShowDashboard()
    {
        // The saved width stands in until the window has been laid out.
        double width = ActualWidth > 0 ? ActualWidth : settings.Width;
        // Tab buttons are rebuilt each time, so the selection and badge counts follow the latest
        // extras.
        tabStrip.Children.Clear();
        foreach (var (target, title, glyph) in Tabs)
        {
            var button = new Button();
            button.Click += (_, _) => { tab = target; ShowDashboard(); };
            // The badge is the number of package updates for Packages, 1 when a DSM update exists,
            // and otherwise 0.
            NavigationTabVisual.Update(button, UiText.Get(title), glyph, target == tab, target == DashboardTab.Packages
                ? extras?.Packages.Length ?? 0 : target == DashboardTab.Dsm && extras?.DsmAvailable == true ? 1 : 0, width);
            tabStrip.Children.Add(button);
        }
        page.Content = DashboardView.Build(snapshot, settings, cpu, ram, rx, tx, width - 56, stale, extras, extrasError, tab,
            canUpdate: client is not null, updatePackage: package => _ = UpdateAsync(package), updateDsm: () => _ = UpdateAsync(null),
            changeService: service => _ = ChangeServiceAsync(service), openDsm: OpenDsm,
            openDisk: disk => { if (client is not null) new DiskDetailsWindow(client, disk) { Owner = this }.Show(); },
            diagnoseVolume: volume => { if (client is { Session: not null } owner) new SpaceDiagnosisWindow(owner, settings, () => client == owner, volume) { Owner = this }.Show(); },
            openStorage: health => Open(ShortcutTarget.Health, health));
        body.Content = dashboard;
    }

    private async Task ChangeServiceAsync(ServiceState service)
    {
        if (client is not { } owner) return;
        var controller = new ServiceController(owner);
        try
        {
            // A service not known to be enabled is enabled; an enabled one is disabled.
            var plan = await controller.PrepareAsync(service, service.Enabled != true, lifetime.Token);
            var title = DesktopText.Get(plan.Desired ? "AdministrationVisuals.EnablePrefix" : "AdministrationVisuals.DisablePrefix") + service.Name;
            // Declining returns before the re-read below.
            if (MessageBox.Show(this, plan.Desired ? plan.Definition.Description : plan.Definition.Consequence, title,
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            notice.Text = (await controller.ApplyAsync(plan, lifetime.Token)).Message;
        }
        catch (Exception ex) when (!lifetime.IsCancellationRequested)
        {
            notice.Text = ConnectionErrors.Friendly(ex);
        }
        await ReadAsync();
    }

    // A package upgrade (package) or the DSM update (null), confirmed first. Settings.PendingUpdate holds it from the moment
    // it is handed to DSM until the new version is seen: here for a package, at a later reading for DSM, which restarts.
    private async Task UpdateAsync(PackageUpdate? package)
    {
        // Only one update runs at a time. A declined confirmation returns with no re-read, and
        // finally still clears updating.
        if (client is not { } owner || updating) return;
        updating = true;
        var engine = new UpdateEngine(owner);
        // Passed as a callback, so the engine records the pending update at the moment it hands
        // the work to DSM.
        void Pending(string kind, string id, string version) =>
            Save(() => { settings.PendingUpdate = new(owner.Address.AbsoluteUri, kind, id, version, DateTime.Now); settings.Save(); });
        try
        {
            if (package is not null)
            {
                if (!UpdateConfirmationWindow.Ask(this, DesktopText.Format("Updates.ConfirmPackageTitle", package.Name), DesktopText.Format("Updates.ConfirmPackage",
                    package.Name, owner.Address.Authority, package.Installed, package.Available), DesktopText.Get("Updates.UpdateNow"))) return;
                await engine.UpdatePackageAsync(package, text => notice.Text = text, () => Pending("package", package.Id, package.Available), lifetime.Token);
                // A package update has finished here, so its pending record is cleared at once. A
                // DSM update stays pending until a reading verifies it.
                Save(() => { settings.PendingUpdate = null; settings.Save(); });
                notice.Text = DesktopText.Format("Updates.PackageUpdated", package.Name, package.Available);
            }
            else if (extras?.DsmAvailable == true && extras.DsmVersion is { Length: > 0 } version)
            {
                var plan = await engine.PrepareDsmAsync(version, text => notice.Text = text, lifetime.Token);
                notice.Text = "";
                if (!UpdateConfirmationWindow.Ask(this, DesktopText.Format("Updates.ConfirmDsmTitle", version), plan.Notice, DesktopText.Get("Updates.InstallDsm"))) return;
                await engine.StartDsmAsync(plan, () => Pending("dsm", "", version), lifetime.Token);
                notice.Text = DesktopText.Format("Updates.DsmStarted", version);
            }
        }
        catch (InstallationRejectedException ex)
        {
            // DSM refused the installation, so nothing is pending any more.
            Save(() => { settings.PendingUpdate = null; settings.Save(); });
            notice.Text = ex.Message;
        }
        catch (Exception ex) when (!lifetime.IsCancellationRequested)
        {
            notice.Text = ConnectionErrors.Friendly(ex);
        }
        finally { updating = false; }
        await ReadAsync();
    }

    private void OpenDsm()
    {
        // Falls back to the saved address when signed out.
        try { Process.Start(new ProcessStartInfo(client?.Address.AbsoluteUri ?? settings.Address) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { notice.Text = ex.Message; }
    }

    // Each saved NAS's card is read with its own pin and session, and refreshed alone as its reading comes.
    private async Task ReadFleetAsync()
    {
        // Repeated timer ticks do not start a second fleet read while one is running.
        if (readingFleet) return;
        readingFleet = true;
        try
        {
            // The current account comes first, with the live session. Accounts that fail IsValid
            // are skipped.
            await Task.WhenAll(settings.OtherNas.Prepend(NasAccount.Capture(settings, client?.Session)).Where(account => account.IsValid())
                .Select(async account =>
                {
                    fleetReadings[(account.Address, account.User)] = await NasFleetMonitor.ReadAsync(account, lifetime.Token);
                    if (fleetStrip.Content is FrameworkElement shown) FleetOverview.Refresh(shown, account);
                }));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { readingFleet = false; }
    }

    /// <summary>
    /// Without a reading yet, the card shows the waiting text.
    /// </summary>
    private string DescribeFleet(NasAccount account) =>
        fleetReadings.TryGetValue((account.Address, account.User), out var read) ? read.Display() : UiText.Get("WaitingForData");

    // The strip shows once more than one NAS is saved.
    private void ShowFleet() => fleetStrip.Content = settings.OtherNas.Length == 0 ? null
        : FleetOverview.Build(NasAccount.Capture(settings, client?.Session), settings.OtherNas, DescribeFleet, SwitchAsync,
            account => fleetReadings.GetValueOrDefault((account.Address, account.User))?.Hostname ?? "");

    private async Task OpenFleetAsync()
    {
        var fleet = new NasFleetWindow(settings, NasAccount.Capture(settings, client?.Session), DescribeFleet) { Owner = this };
        var chosen = fleet.ShowDialog() == true;
        // The strip is rebuilt even when the dialog was cancelled.
        ShowFleet();
        if (!chosen) return;
        // Any other confirmed choice opens sign-in, as a new NAS when Add was chosen.
        if (fleet.Choice == FleetChoice.UseSaved && fleet.Chosen is { } saved) await SwitchAsync(saved);
        else await SignInAsync(addNas: fleet.Choice == FleetChoice.Add);
    }

    // A saved NAS becomes the current one with its own settings; its held or remembered session resumes, else sign-in asks.
    private async Task SwitchAsync(NasAccount saved)
    {
        // Ignored while a sign-in or resume is running.
        if (signingIn) return;
        // The current session, null when signed out, goes to Select. A failure leaves the current
        // connection as it was.
        try { NasAccounts.Select(settings, saved, client?.Session!); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            notice.Text = ex is InvalidOperationException ? ex.Message : UiText.Get("Ops.SaveFailed");
            return;
        }
        // Not forgotten: SignOutAsync keeps a session that the saved list still holds.
        await SignOutAsync(forget: false);
        ShowState();
        await ResumeAsync(saved.GetSession());
    }

    private void ShowState()
    {
        ShowFleet();
        identity.Text = client?.Session is { } session ? new Uri(session.Address).Authority + " · " + session.User : ProductInfo.Name;
        signInOut.Content = client is null ? DesktopText.Get("ConnectionWindow.SignIn") : UiText.Get("Ops.SignOut");
        // Compact mode replaces the whole window content. Otherwise the full layout returns with a
        // sign-in hint or the dashboard.
        if (settings.CompactMode) ShowCompact();
        else
        {
            if (client is null) body.Content = Theme.Label(UiText.Get("Ops.SignIn"), 13, Theme.Muted);
            else ShowDashboard();
            Content = full;
        }
        files.UpdateAvailability();
        profile.SetSource(client);
    }

    // The compact window is one button for the chosen shortcut and one back to the full window.
    private void ShowCompact()
    {
        // Resolved each time, so a folder shortcut belonging to another account shows Overview.
        var target = WidgetShortcut.Resolve(settings.Shortcut, client, settings);
        var panel = new WrapPanel { Margin = new Thickness(12) };
        panel.Children.Add(Command(WidgetShortcut.ActionName(target), () => Open(target)));
        if (target != ShortcutTarget.Overview)
            panel.Children.Add(Command(UiText.Get("Overview"), () => Open(ShortcutTarget.Overview)));
        if (status?.RunningBackup is { } job)
            panel.Children.Add(Command(HealthOperationsText.Get("Backup") + ": " + job.Name, () => Open(ShortcutTarget.Health, backupJob: job.Id)));
        if (status?.FileJob is { } fileJob)
            panel.Children.Add(Command(fileJob, () => Open(ShortcutTarget.FileTools, activities: true)));
        if (status?.PowerWarning is { } power)
            panel.Children.Add(Theme.Label(power, 12, Theme.Muted));
        Content = panel;
        // Compact sizes to its buttons; returning to Overview sets the size back to Manual.
        SizeToContent = SizeToContent.WidthAndHeight;
    }

    private void Open(ShortcutTarget target, HealthPage health = HealthPage.History, int? backupJob = null, bool activities = false)
    {
        if (target == ShortcutTarget.Overview)
        {
            // Stored while still compact, so only the position is taken and the compact size never
            // replaces the full size.
            StorePlacement();
            settings.CompactMode = false;
            SizeToContent = SizeToContent.Manual;
            (Width, Height) = (settings.Width, settings.Height);
            Save(settings.Save);
            ShowState();
            return;
        }
        // Every other target needs a client; without one, sign-in is offered.
        if (client is null)
        {
            _ = SignInAsync();
            return;
        }
        if (target is ShortcutTarget.Folder or ShortcutTarget.FileTools)
        {
            // The compact shortcut opens its own folder; the full window's button the browser's current one.
            string folder = settings.CompactMode && settings.Shortcut?.Target == ShortcutTarget.Folder ? settings.Shortcut.Path : files.CurrentFolder;
            // The folder is chosen before leaving compact mode, because the browser lives in the
            // full window's body.
            if (settings.CompactMode) Open(ShortcutTarget.Overview);
            body.Content = files;
            _ = target == ShortcutTarget.Folder ? files.OpenFolderAsync(folder) : activities ? files.OpenActivitiesAsync() : files.OpenToolsAsync();
            return;
        }
        Window? window = target switch
        {
            ShortcutTarget.Modules => new NasModulesWindow(client),
            ShortcutTarget.Packages => new PackageManagementWindow(client, settings),
            ShortcutTarget.Administration => new NasAdministrationWindow(client, settings),
            ShortcutTarget.Health => new HealthOperationsWindow(client, settings),
            _ => null,
        };
        // A backup job to select takes precedence over the requested page.
        if (window is HealthOperationsWindow healthWindow)
        {
            if (backupJob is { } id) healthWindow.SelectBackupJob(id);
            else healthWindow.SelectPage(health);
        }
        // Overview, Folder and FileTools are handled above; anything else opens nothing.
        if (window is null) return;
        window.Owner = this;
        window.Show();
    }

    private void EditDashboard()
    {
        var editor = new DashboardEditor(settings, client, files.CurrentFolder) { Owner = this };
        if (editor.ShowDialog() != true) return;
        if (!editor.ShowCompactShortcut)
        {
            ShowState();
            return;
        }
        // Stored before CompactMode is set, so the full window's size is still saved.
        StorePlacement();
        settings.CompactMode = true;
        Save(settings.Save);
        ShowState();
    }

    private void EditPreferences()
    {
        if (new PreferencesWindow(settings, null, AuthenticatedHostname) { Owner = this }.ShowDialog() != true) return;
        Theme.Apply(Application.Current, settings.Appearance);
        // The new interval takes effect from the next tick.
        readTimer.Interval = TimeSpan.FromSeconds(settings.Interval);
        ApplyLock();
        ShowState();
    }

    // A locked window keeps its place and size.
    private void ApplyLock() => ResizeMode = settings.Locked ? ResizeMode.NoResize : ResizeMode.CanResize;

    private void StorePlacement()
    {
        // A minimized or maximized window would store the wrong bounds. A locked window keeps its
        // saved ones.
        if (WindowState != WindowState.Normal || settings.Locked) return;
        (settings.Left, settings.Top) = (Left, Top);
        if (!settings.CompactMode) (settings.Width, settings.Height) = (Width, Height);
    }

    private void Save(Action save)
    {
        // Only file and access errors are caught; they become a notice instead of an exception.
        try { save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            notice.Text = UiText.Get("Ops.SaveFailed");
        }
    }

    private void ShowFromTray()
    {
        Show();
        // The window may have been minimized since it was last shown.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Placement is saved on every close, even when the window only hides.
        StorePlacement();
        Save(settings.Save);
        if (exiting) return;
        e.Cancel = true;
        Hide();
    }

    private void Exit()
    {
        // Set before Close, so OnClosing lets the window close.
        exiting = true;
        Close();
        // Cancelled after closing, so in-flight reads and updates end silently. The tray icon is
        // then disposed, which removes it.
        lifetime.Cancel();
        tray.Dispose();
        files.Dispose();
        client?.Dispose();
        Application.Current.Shutdown();
    }
}

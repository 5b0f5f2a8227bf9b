/*
 * Builds the WPF element trees for every dashboard tab from a monitoring Snapshot, an
 * ExtrasSnapshot of updates, packages and services, and lists of recent CPU, memory and network
 * samples. Build is the entry point: it sends Home and Resources to their own builders, Ram to
 * RamView, and stacks the Dsm, storage, package or service sections for the other tabs. Each call
 * creates new elements instead of updating old ones, and Settings flags plus the available width
 * decide which sections appear and how many columns they use. The only state kept between calls is
 * the static ExpandedSections set, which Details and the home status row read and write so an
 * opened expander stays open after the view is rebuilt. The caller's callbacks are only attached
 * to button click handlers; none of them runs while the tree is being built.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NasDesk;

public static class DashboardView
{
    /// <summary>
    /// Each key is either a Details title or "overview:" plus a status-row item id, and a key is
    /// present while that expander is open. Because the set is static, it outlives every rebuilt
    /// tree. Because Details uses the title alone as its key, two Details expanders with the same
    /// title open and close together. HashSet.Add and Remove ignore existing and missing keys, so a
    /// repeated Expanded or Collapsed event leaves the set unchanged.
    /// </summary>
    private static readonly HashSet<string> ExpandedSections = [];

    /// <summary>
    /// Builds the Dsm tab body: an optional hero card with a stats row, then a split grid that
    /// holds the update card and the identity and hardware cards. ShowSystem controls the hero,
    /// identity and hardware parts, and ShowUpdates controls the update card. When only one of the
    /// two is on, everything shares a single column.
    /// </summary>
    private static UIElement DsmPage(Snapshot? data, Settings settings, ExtrasSnapshot? extras, string error, bool stale, double width, bool canUpdate, Action? updateDsm)
    {
        // Null when no address is configured. The connection badge and the Connection tile then
        // fall back to no badge and "—".
        string? address = settings.ConfiguredAddress?.Authority;
        // Looks a key up in the snapshot's System JSON and appends the suffix only when the text
        // is non-empty. For example, ram_size "8192" with suffix " MB" gives "8192 MB". A missing
        // snapshot, a missing key or an empty value all give the NotReported text with no suffix.
        string Value(string key, string suffix = "") => data is not null && Json.Text(data.System, key) is { Length: > 0 } text ? text + suffix : DesktopText.Get("AdministrationVisuals.NotReported");
        StackPanel root = new();
        if (settings.ShowSystem)
        {
            Grid header = new();
            header.ColumnDefinitions.Add(new());
            // The fixed 155-wide sculpture column exists only from width 500 up. The check at the
            // sculpture below uses the same threshold, so column 1 is never referenced when it
            // does not exist.
            if (width >= 500) header.ColumnDefinitions.Add(new ColumnDefinition { Width = new(155) });
            StackPanel text = new();
            text.Children.Add(Theme.Label("D I S K S T A T I O N   M A N A G E R", 10, Theme.Secondary));
            // The model name is 30 units high below width 450 and 40 units otherwise. It falls
            // back to a generic text when the snapshot is missing or its model is empty.
            text.Children.Add(Theme.Label(data?.Model is { Length: > 0 } model ? model : DesktopText.Get("AdministrationVisuals.YourDiskStation"), width < 450 ? 30 : 40));
            text.Children.Add(Theme.Label(Value("firmware_ver"), 15, Theme.Text));
            WrapPanel badges = new() { Margin = new(0, 15, 0, 0) };
            // The badge has three states: no snapshot gives a muted "waiting" pill, a stale
            // snapshot gives a warning pill, and fresh readings give a success pill. The stale
            // check only runs once data is non-null.
            badges.Children.Add(Studio.Pill(data is null ? DesktopText.Get("AdministrationVisuals.WaitingForConnection") : stale ? DesktopText.Get("AdministrationVisuals.StaleReadings") : DesktopText.Get("AdministrationVisuals.ConnectedToDsm"), data is null ? Theme.Muted : stale ? Theme.Warning : Theme.Success));
            if (address is not null) badges.Children.Add(Studio.Pill(address, Theme.Secondary));
            text.Children.Add(badges);
            header.Children.Add(text);
            if (width >= 500)
            {
                // The Viewbox scales the 100×114 sculpture up into a 133×150 box, so the drawing
                // keeps its proportions at the larger size.
                Viewbox sculpture = new() { Child = new NasSculpture { Width = 100, Height = 114 }, Width = 133, Height = 150, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(sculpture, 1);
                header.Children.Add(sculpture);
            }
            Border heroSurface = Studio.Card(header, 26);
            heroSurface.Background = Theme.Card;
            heroSurface.BorderBrush = Theme.Line;
            root.Children.Add(heroSurface);
            // Temperature, CPU core count and installed memory. The memory value goes through
            // Value with a " MB" suffix, so a missing reading shows the NotReported text rather
            // than a bare unit.
            root.Children.Add(Studio.Stats(width, (Display.Temperature(data?.Temperature), DesktopText.Get("AdministrationVisuals.SystemTemperature"), Theme.Warning), (Value("cpu_cores"), DesktopText.Get("AdministrationVisuals.CpuCores"), Theme.Accent), (Value("ram_size", " MB"), DesktopText.Get("AdministrationVisuals.InstalledMemory"), Theme.Secondary)));
        }
        Grid split = new();
        split.ColumnDefinitions.Add(new() { Width = new(1.1, GridUnitType.Star) });
        // A second column is used only when the window is at least 850 wide and both the system
        // and update sections are visible. With only one of them there would be nothing to place
        // beside it.
        bool detailColumn = width >= 850 && settings.ShowSystem && settings.ShowUpdates;
        if (detailColumn) split.ColumnDefinitions.Add(new());
        // The 14-unit right margin is the gutter between the two columns. It is dropped when there
        // is no second column, so the single column fills the full width.
        StackPanel infrastructure = new() { Margin = new(0, 0, detailColumn ? 14 : 0, 0) };
        split.Children.Add(infrastructure);
        // Without a detail column, updates is the same StackPanel as infrastructure. The update
        // card is added before the identity and hardware cards, so it then sits above them in one
        // stack.
        StackPanel updates = detailColumn ? new() : infrastructure;
        if (detailColumn) { Grid.SetColumn(updates, 1); split.Children.Add(updates); }

        if (settings.ShowUpdates)
        {
            DockPanel statusHeader = new();
            // DsmAvailable is a nullable bool read three ways: true gives the warning colour,
            // false gives the success colour, and null (status not yet known, or extras missing)
            // gives the muted colour. The caption and explanation labels below branch the same
            // way.
            Border status = Studio.IconTile(extras?.DsmAvailable == true ? "\uE896" : extras?.DsmAvailable == false ? "\uE73E" : "\uE9CE", extras?.DsmAvailable == true ? Theme.Warning : extras?.DsmAvailable == false ? Theme.Success : Theme.Muted, 54);
            status.Margin = new(0, 0, 14, 0);
            DockPanel.SetDock(status, Dock.Left);
            statusHeader.Children.Add(status);
            StackPanel captions = new();
            captions.Children.Add(Theme.Label(DesktopText.Get("AdministrationVisuals.DsmUpdate"), 9, Theme.Muted));
            captions.Children.Add(Theme.Label(extras?.DsmAvailable == true ? DesktopText.Get("AdministrationVisuals.UpdateAvailable") : extras?.DsmAvailable == false ? DesktopText.Get("AdministrationVisuals.NoUpdateReported") : DesktopText.Get("AdministrationVisuals.WaitingForStatus"), 21));
            statusHeader.Children.Add(captions);
            StackPanel stack = new();
            stack.Children.Add(statusHeader);
            if (extras?.DsmAvailable == true)
            {
                // This branch only runs when DsmAvailable is true, which already proves extras is
                // non-null, so extras can be dereferenced without a null check.
                TextBlock version = Theme.Label(extras.DsmVersion, 17, Theme.Warning);
                version.Margin = new(0, 19, 0, 4);
                stack.Children.Add(version);
            }
            TextBlock explanation = Theme.Label(extras?.DsmAvailable == true ? DesktopText.Get("AdministrationVisuals.PrepareUpdateExplanation") : extras?.DsmAvailable == false ? DesktopText.Get("AdministrationVisuals.NoUpdateLastCheck") : DesktopText.Get("AdministrationVisuals.WaitingForUpdateStatus"), 13, Theme.Muted);
            explanation.Margin = new(0, 16, 0, 12);
            stack.Children.Add(explanation);
            // The check failure text is shown whenever it is non-empty, whatever DsmAvailable is.
            // A failed check with no result therefore shows both the waiting text and the error.
            if (extras?.DsmError is string { Length: > 0 } dsmError) stack.Children.Add(Theme.Label(dsmError, 12, Theme.Warning));
            if (extras?.DsmAvailable == true)
            {
                // The click only forwards to updateDsm. Because of the null-conditional call, a
                // missing callback makes the click do nothing instead of throwing.
                Button prepare = Theme.Button(DesktopText.Get("AdministrationVisuals.DownloadAndCheck"), DesktopText.Get("AdministrationVisuals.PrepareDsm"), (_, _) => updateDsm?.Invoke());
                // The button is disabled while readings are stale, even when the caller allows
                // updates. An update is only offered from current status.
                prepare.IsEnabled = canUpdate && !stale;
                prepare.Margin = new(0, 5, 0, 12);
                prepare.BorderBrush = Theme.Accent;
                stack.Children.Add(prepare);
                stack.Children.Add(Theme.Label(DesktopText.Get("AdministrationVisuals.RestartDuringInstall"), 11, Theme.Warning));
            }
            // Adds the last-check line, which Studio.CheckTime builds from the extras snapshot,
            // the error text and the stale flag.
            stack.Children.Add(Studio.CheckTime(extras, error, stale));
            Border current = Studio.Card(stack, 24);
            current.Background = Theme.Card;
            current.BorderBrush = Theme.Line;
            updates.Children.Add(current);
        }
        if (settings.ShowSystem)
        {
            StackPanel identity = new();
            identity.Children.Add(Studio.Heading(DesktopText.Get("AdministrationVisuals.SystemIdentity")));
            // The tile grid gets about half the width when the detail column is shown, and nearly
            // all of it otherwise. For example, width 1000 with the detail column gives 1000/2−60
            // = 440, and width 700 without it gives 650. Uptime is taken from the snapshot
            // directly, so a missing value shows as an empty string rather than the NotReported
            // text.
            identity.Children.Add(Studio.TileGrid([Studio.Detail(DesktopText.Get("AdministrationVisuals.ServerName"), Value("hostname")), Studio.Detail(DesktopText.Get("AdministrationVisuals.Serial"), Value("serial")), Studio.Detail(DesktopText.Get("AdministrationVisuals.Uptime"), data?.Uptime ?? ""), Studio.Detail(DesktopText.Get("AdministrationVisuals.NasTime"), Value("time")), Studio.Detail(DesktopText.Get("AdministrationVisuals.TimeZone"), Value("time_zone")), Studio.Detail(DesktopText.Get("AdministrationVisuals.Connection"), address ?? "—")], detailColumn ? width / 2 - 60 : width - 50, 190, 2));
            infrastructure.Children.Add(Studio.Card(identity, 22));
            StackPanel hardware = new();
            hardware.Children.Add(Studio.Heading("Hardware"));
            // Hardware tiles use the same width rule as the identity grid. The clock speed gets a
            // " MHz" suffix only when it is reported.
            hardware.Children.Add(Studio.TileGrid([Studio.Detail(DesktopText.Get("AdministrationVisuals.CpuVendor"), Value("cpu_vendor")), Studio.Detail(DesktopText.Get("AdministrationVisuals.CpuFamily"), Value("cpu_family")), Studio.Detail(DesktopText.Get("AdministrationVisuals.CpuSeries"), Value("cpu_series")), Studio.Detail(DesktopText.Get("AdministrationVisuals.CpuFrequency"), Value("cpu_clock_speed", " MHz"))], detailColumn ? width / 2 - 60 : width - 50, 190, 2));
            infrastructure.Children.Add(Studio.Card(hardware, 22));
        }
        root.Children.Add(split);
        return root;
    }

    /// <summary>
    /// Builds the Services tab: a hero, counts of enabled, disabled and unknown services, a
    /// last-check line, cards grouped into two fixed protocol families, and a collapsible list of
    /// explanations. change and open are passed through to every card's button.
    /// </summary>
    private static UIElement ServicePage(ExtrasSnapshot? data, string error, bool stale, double width, bool canChange, Action<ServiceState> change, Action open)
    {
        StackPanel root = new();
        StackPanel header = new();
        // Narrow windows (below 450) get the shorter caption and a 25-unit title instead of 31.
        header.Children.Add(Theme.Label(width < 450 ? DesktopText.Get("AdministrationVisuals.DsmServices") : DesktopText.Get("AdministrationVisuals.ConnectionsProtocols"), 10, Theme.Secondary));
        header.Children.Add(Theme.Label(DesktopText.Get("AdministrationVisuals.NasConnections"), width < 450 ? 25 : 31));
        header.Children.Add(Theme.Label(DesktopText.Get("AdministrationVisuals.ManageServicesHint"), 12, Theme.Muted));
        Border hero = Studio.Card(header, 24);
        hero.Background = Theme.Card;
        hero.BorderBrush = Theme.Line;
        root.Children.Add(hero);
        // Without an extras snapshot only the hero and one line appear: the error if there is one,
        // otherwise the waiting text.
        if (data is null)
            root.Children.Add(Theme.Label(error.Length > 0 ? error : DesktopText.Get("AdministrationVisuals.AwaitServices"), 13, Theme.Muted));
        else
        {
            // Enabled is a nullable bool, so the three counts partition the list. Each service is
            // counted once as true, false or null. For example, five services with states true,
            // true, false, null, null give 2, 1 and 2.
            root.Children.Add(Studio.Stats(width, (data.Services.Count(s => s.Enabled == true).ToString(), DesktopText.Get("AdministrationVisuals.Enabled"), Theme.Success), (data.Services.Count(s => s.Enabled == false).ToString(), DesktopText.Get("AdministrationVisuals.Disabled"), Theme.Muted), (data.Services.Count(s => s.Enabled is null).ToString(), DesktopText.Get("AdministrationVisuals.UnknownState"), Theme.Warning)));
            root.Children.Add(Studio.CheckTime(data, error, stale));
            // Cards are grouped only for the names in these two fixed lists and appear in list
            // order. A service whose name is in neither list gets no card, but it can still appear
            // in the details list below.
            foreach ((string title, string[] names) in new[] { (DesktopText.Get("AdministrationVisuals.FileSharing"), new[] { "SMB", "NFS", "SFTP", "FTPS", "FTP", "AFP", "WebDAV" }), (DesktopText.Get("AdministrationVisuals.TerminalMonitoring"), new[] { "SSH", "Telnet", "SNMP" }) })
            {
                // The first service with each listed name is kept, and names the snapshot does not
                // report are dropped. For example, a snapshot with only SSH and SNMP leaves the
                // second group as [SSH, SNMP] in list order.
                ServiceState[] services = names.Select(name => data.Services.FirstOrDefault(s => s.Name == name)).Where(s => s is not null).Cast<ServiceState>().ToArray();
                // A group with no reported services adds neither a heading nor an empty grid.
                if (services.Length == 0) continue;
                root.Children.Add(Studio.Heading(title));
                // A toggle is enabled only when the caller allows changes, the readings are fresh
                // and the last extras fetch reported no error. Each card gets this combined flag
                // instead of the raw canChange.
                root.Children.Add(Studio.TileGrid(services.Select(s => ServiceCard(s, canChange && !stale && error.Length == 0, change, open)), width, 280, 3));
            }
            StackPanel details = new();
            // Lists every service that has an explanation or cannot be controlled from here. Each
            // line is "Name: " followed by the explanation and a space when present, then the
            // read-only reason when control is unsupported.
            foreach (ServiceState service in data.Services.Where(s => s.Explanation.Length > 0 || !s.ControlSupported)) details.Children.Add(Theme.Label($"{service.Name}: {(service.Explanation.Length > 0 ? service.Explanation + " " : "")}{(!service.ControlSupported ? ServiceCatalog.ReadOnlyReason(service.Name) : "")}", 12, Theme.Muted));
            root.Children.Add(Details(DesktopText.Get("AdministrationVisuals.StatusAndControls"), details));
        }
        return root;
    }

    /// <summary>
    /// Builds one service card in three rows: an identity header, a description and port block that
    /// stretches, and a bottom action that is either a live toggle or an open-in-browser button.
    /// </summary>
    private static UIElement ServiceCard(ServiceState service, bool canChange, Action<ServiceState> change, Action open)
    {
        ServiceDefinition? definition = ServiceCatalog.Find(service.Name);
        // The status text uses the same three-way colour, and a service with an unknown state
        // shows in the warning colour.
        Brush accent = service.Enabled == true ? Theme.Success : service.Enabled == false ? Theme.Muted : Theme.Warning;
        // MinHeight and the star-sized middle row push the action row to the bottom. Buttons then
        // line up across cards of different text lengths in the same grid row.
        Grid content = new() { MinHeight = 172 };
        content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new()); content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        DockPanel identity = new();
        // The icon is chosen from the service name in order: SSH or Telnet first, then any name
        // starting with "DSM", then SNMP, and a shared icon for everything else.
        string glyph = service.Name is "SSH" or "Telnet" ? "\uE756" : service.Name.StartsWith("DSM") ? "\uE774" : service.Name == "SNMP" ? "\uE9D9" : "\uE8B7";
        Border icon = Studio.IconTile(glyph, service.Enabled == true ? Theme.Success : Theme.Secondary, 42);
        icon.Margin = new(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);
        identity.Children.Add(icon);
        StackPanel names = new();
        names.Children.Add(Theme.Label(service.Name, 19));
        names.Children.Add(Theme.Label(service.Enabled == true ? DesktopText.Get("AdministrationVisuals.OnState") : service.Enabled == false ? DesktopText.Get("AdministrationVisuals.OffState") : DesktopText.Get("AdministrationVisuals.NoState"), 11, accent));
        identity.Children.Add(names);
        content.Children.Add(identity);
        StackPanel details = new() { Margin = new(0, 14, 0, 12) };
        // The catalog description wins. Without a catalog entry, a name-based fallback is used,
        // and any name not matched in the chain gets the last text in it.
        details.Children.Add(Theme.Label(definition?.Description ?? (service.Name == "AFP" ? DesktopText.Get("AdministrationVisuals.MacFileSharing") : service.Name == "SNMP" ? DesktopText.Get("AdministrationVisuals.SystemMonitoring") : service.Name == "WebDAV" ? DesktopText.Get("AdministrationVisuals.WebFileAccess") : service.Name == "DSM HTTPS" ? DesktopText.Get("AdministrationVisuals.DsmSecure") : DesktopText.Get("AdministrationVisuals.DsmHttp")), 12, Theme.Muted));
        // The port line is formatted with the reported port, or replaced by a no-port text when
        // the port is empty.
        details.Children.Add(Theme.Label(service.Port.Length > 0 ? DesktopText.Format("AdministrationVisuals.ServicePort", service.Port) : DesktopText.Get("AdministrationVisuals.NoPort"), 10, Theme.Muted));
        Grid.SetRow(details, 1); content.Children.Add(details);
        // The toggle needs three things: a catalog entry, control support and a known state.
        // Service.Enabled.Value below can be read directly because the null case has already been
        // excluded here.
        if (definition is not null && service.ControlSupported && service.Enabled is not null)
        {
            // The caption passed to Theme.Button is replaced a few lines down when Content is set
            // to the toggle panel. The tooltip built from the prefix and the service name remains.
            // The click hands the service to change and does not flip the state itself.
            Button action = Theme.Button(service.Enabled.Value ? DesktopText.Get("AdministrationVisuals.Disable") : DesktopText.Get("AdministrationVisuals.Enable"), DesktopText.Format("AdministrationVisuals.AfterConfirmation", (service.Enabled.Value ? DesktopText.Get("AdministrationVisuals.DisablePrefix") : DesktopText.Get("AdministrationVisuals.EnablePrefix")) + service.Name), (_, _) => change?.Invoke(service));
            DockPanel toggle = new();
            TextBlock toggleCaption = Theme.Label(service.Enabled.Value ? DesktopText.Get("AdministrationVisuals.Disable") : DesktopText.Get("AdministrationVisuals.Enable"), 12);
            DockPanel.SetDock(toggleCaption, Dock.Left);
            toggle.Children.Add(toggleCaption);
            // The switch is drawn with nested Borders. When the service is on, the track takes the
            // success colour and the 12-unit knob sits at the right. When it is off, the track
            // takes the line colour and the knob sits at the left.
            Border switchTrack = new() { Width = 32, Height = 18, CornerRadius = new(9), Background = service.Enabled.Value ? Theme.Success : Theme.Line, HorizontalAlignment = HorizontalAlignment.Right, Child = new Border { Width = 12, Height = 12, Margin = new(3), Background = service.Enabled.Value ? Theme.Card : Theme.Text, CornerRadius = new(6), HorizontalAlignment = service.Enabled.Value ? HorizontalAlignment.Right : HorizontalAlignment.Left } };
            toggle.Children.Add(switchTrack);
            action.Content = toggle;
            // Stretch lets the caption dock to the left and the switch align to the right across
            // the full button width.
            action.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            action.IsEnabled = canChange; action.Margin = new(0);
            Grid.SetRow(action, 2); content.Children.Add(action);
        }
        else
        {
            // The tooltip explains why the service is read-only, with the service's own
            // explanation in front when it has one.
            Button read = Theme.Button(DesktopText.Get("AdministrationVisuals.OpenDsm"), service.Explanation.Length > 0 ? $"{service.Explanation} {ServiceCatalog.ReadOnlyReason(service.Name)}" : ServiceCatalog.ReadOnlyReason(service.Name), (_, _) => open?.Invoke());
            // The button is disabled when no open callback was supplied. The click handler also
            // tolerates null.
            read.IsEnabled = open is not null;
            read.Margin = new(0);
            read.Foreground = Theme.Muted;
            read.Background = Brushes.Transparent;
            Grid.SetRow(read, 2); content.Children.Add(read);
        }
        Border card = Studio.Card(content, 20);
        card.BorderBrush = Theme.Line;
        return card;
    }

    /// <summary>
    /// Builds the Home tab. First comes the instrument panel for health, CPU, memory and network.
    /// Then comes a row of expandable summaries for storage, disks, temperature and updates, an
    /// optional cluster overview, and finally a grid with the remaining cards in the order
    /// DashboardLayout.Get returns.
    /// </summary>
    private static UIElement BuildHome(Snapshot? data, Settings settings, IReadOnlyList<double?> cpu, IReadOnlyList<double?> ram, IReadOnlyList<double?> rx, IReadOnlyList<double?> tx, double width, bool stale, ExtrasSnapshot? extras, string error)
    {
        // The MaxWidth of 1520 keeps very wide windows from stretching the cards past that width.
        // The other tabs cap at 1280.
        StackPanel root = new() { MaxWidth = 1520 };
        // The stale hint is only shown when data exists and carries no PackageReading. When
        // PackageReading is set, the instrument panel's status label reports the stale state
        // instead.
        if (stale && data is not null && data.PackageReading is null) root.Children.Add(Theme.Label(UiText.Get("DashboardStaleHint"), 12, Theme.Warning));
        string[] cards = DashboardLayout.Get(settings);
        // When the user has hidden every card, a single explanatory panel is returned and none of
        // the sections are built.
        if (cards.Length == 0)
        {
            StackPanel empty = new() { Margin = new(30) };
            empty.Children.Add(Theme.Label(UiText.Get("DashboardEmptyTitle"), 26));
            empty.Children.Add(Theme.Label(UiText.Get("DashboardEmptyHint"), 14, Theme.Muted));
            root.Children.Add(Theme.Panel(empty));
            return root;
        }
        root.Children.Add(BuildInstrumentPanel(data, cards, cpu, ram, rx, tx, width, stale));
        root.Children.Add(BuildStatusRow(data, settings, cards, cpu, ram, rx, tx, extras, error, width));
        // The cluster overview only appears when the health card is enabled and the snapshot
        // reports HighAvailability data.
        if (cards.Contains("health") && data?.HighAvailability is { } cluster) root.Children.Add(ClusterOverviewView.Build(cluster, width, stale));
        // The ids already rendered by the instrument panel or the status row are removed here. The
        // grid below therefore holds only the other cards, such as services and packages.
        cards = [.. cards.Where(id => id is not ("health" or "memory" or "cpu" or "network" or "storage" or "updates" or "disks"))];
        // For example, five remaining cards at width 800 give 2 columns. Card index 4 goes to row
        // 4/2 = 2, column 4%2 = 0, and three auto-height rows are created.
        int columns = width >= 1000 ? 3 : width >= 640 ? 2 : 1;
        // The −7 horizontal margin cancels the 7-unit side margins on the cards. The outer edges
        // of the first and last columns then line up with the sections above.
        Grid grid = new() { Margin = new(-7, 6, -7, 0) };
        for (int column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new());
        for (int index = 0; index < cards.Length; index++)
        {
            // A new row is added each time the index wraps to column 0. With zero cards left the
            // grid has columns but no rows.
            if (index % columns == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Border card = HomeCard(cards[index], data, cpu, ram, rx, tx, extras, error, settings);
            card.Margin = new(7, 0, 7, 14);
            card.MinHeight = 190;
            Grid.SetRow(card, index / columns);
            Grid.SetColumn(card, index % columns);
            grid.Children.Add(card);
        }
        root.Children.Add(grid);
        return root;
    }

    /// <summary>
    /// Builds the thin row of expanders under the instrument panel. Each item has an id, a label, a
    /// short value, the id of the HomeCard shown when it is expanded, and a colour. Items are
    /// collected in card order and then laid out in a grid of up to four columns.
    /// </summary>
    private static UIElement BuildStatusRow(Snapshot? data, Settings settings, string[] cards, IReadOnlyList<double?> cpu, IReadOnlyList<double?> ram, IReadOnlyList<double?> rx, IReadOnlyList<double?> tx, ExtrasSnapshot? extras, string error, double width)
    {
        List<(string Id, string Label, string Value, string Card, Brush Color)> items = [];
        foreach (string id in cards)
        {
            if (id == "storage")
            {
                int volumes = data?.Volumes.Length ?? 0;
                // For example, with no volumes the value is "—", with one volume it is that
                // volume's used percentage, and with three volumes it is the formatted count. The
                // null-forgiving access is only reached when the count is 1, which requires data
                // to be non-null.
                string value = volumes switch
                {
                    0 => "—",
                    1 => Display.Percent(data!.Volumes[0].Percent),
                    _ => UiText.Format("VolumeCountMany", volumes)
                };
                // A volume counts as a warning when its usage reaches the space threshold, or when
                // it reports a non-empty state that Display.Healthy rejects. A null Percent
                // compares false, so an unknown usage alone raises nothing.
                bool warning = data is not null && data.Volumes.Any(volume => volume.Percent >= settings.SpaceWarning || (volume.State.Length > 0 && !Display.Healthy(volume.State)));
                items.Add((id, UiText.Get("StorageLabel"), value, id, warning ? Theme.Warning : Theme.Muted));
            }
            // The disk summary comes either from an explicit disks card or from the health card
            // when no disks card is enabled. Either way, the item id and its expanded card are
            // both "disks", so at most one disk item is produced per card id.
            if (id == "disks" || (id == "health" && !cards.Contains("disks")))
            {
                string value = "—";
                bool warning = false;
                if (data is not null && data.Disks.Length > 0)
                {
                    // A disk counts once even if several conditions hold. Those conditions are an
                    // unhealthy non-empty state, an unhealthy non-empty SMART value, or a
                    // temperature at or above the warning setting. A null temperature compares
                    // false.
                    int warnings = data.Disks.Count(d => (d.State.Length > 0 && !Display.Healthy(d.State)) || (d.Smart.Length > 0 && !Display.Healthy(d.Smart)) || d.Temperature >= settings.DiskTemperatureWarning);
                    warning = warnings > 0;
                    // All disks must report both a state and a SMART value before "no known
                    // warnings" is claimed. Otherwise, with zero warnings, the value is Unknown.
                    // For example, three healthy disks where one has an empty SMART value show
                    // Unknown.
                    bool complete = data.Disks.All(d => d.State.Length > 0 && d.Smart.Length > 0);
                    value = warnings > 0 ? UiText.Format(warnings == 1 ? "DiskWarningCountOne" : "DiskWarningCountMany", warnings) : complete ? UiText.Get("NoKnownDiskWarnings") : UiText.Get("Unknown");
                }
                items.Add(("disks", UiText.Get("DiskHealthLabel"), value, "disks", warning ? Theme.Warning : Theme.Muted));
            }
            // The health card also adds a temperature item. It expands to the health card itself,
            // because the item id "temperature" is not a HomeCard id.
            if (id == "health") items.Add(("temperature", UiText.Get("TemperatureLabel"), Display.Temperature(data?.Temperature), "health", Theme.Muted));
            if (id == "updates")
            {
                // The count is trusted only when the extras fetch had no error, the package check
                // had no error and the Dsm update status is known. Otherwise the value shows "—".
                bool known = error.Length == 0 && extras is not null && extras.PackageError.Length == 0 && extras.DsmAvailable is not null;
                // The Dsm update counts as one extra pending update. For example, two package
                // updates plus an available Dsm release give 3 and select the plural text.
                int count = extras is null ? 0 : extras.Packages.Length + (extras.DsmAvailable == true ? 1 : 0);
                items.Add((id, UiText.Get("UpdatesLabel"), known ? UiText.Format(count == 1 ? "UpdateCountOne" : "UpdateCountMany", count) : "—", id, known && count > 0 ? Theme.Warning : Theme.Muted));
            }
        }
        string[] order = ["storage", "disks", "temperature", "updates"];
        // The fixed order only applies to the default layout, when DashboardCards is null. A
        // custom card list keeps the user's order. OrderBy is stable, so items with the same
        // position keep their collected order.
        if (settings.DashboardCards is null) items = [.. items.OrderBy(item => Array.IndexOf(order, item.Id))];
        // For example, width 500 gives 2 columns, so four items fill two rows.
        int columns = width >= 700 ? 4 : width >= 420 ? 2 : 1;
        Grid grid = new() { Margin = new(0, 14, 0, 12) };
        for (int column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new());
        for (int index = 0; index < items.Count; index++)
        {
            var item = items[index];
            if (index % columns == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            StackPanel header = new() { Margin = new(0, 0, 10, 0) };
            WrapPanel line = new();
            TextBlock label = Theme.Label(item.Label, 11, Theme.Muted);
            label.Margin = new(0, 2, 8, 2);
            line.Children.Add(label);
            line.Children.Add(Theme.Label(item.Value, 11, item.Color));
            header.Children.Add(line);
            // The "overview:" prefix keeps these keys separate from the Details titles stored in
            // the same set.
            string stateKey = "overview:" + item.Id;
            Expander expander = new()
            {
                Header = header,
                Content = HomeCard(item.Card, data, cpu, ram, rx, tx, extras, error, settings),
                IsExpanded = ExpandedSections.Contains(stateKey),
                Foreground = Theme.Muted,
                Margin = new(0, 0, 10, 0)
            };
            // These handlers record the open state, so the next rebuild restores IsExpanded from
            // the set.
            expander.Expanded += (_, _) => ExpandedSections.Add(stateKey);
            expander.Collapsed += (_, _) => ExpandedSections.Remove(stateKey);
            Grid.SetRow(expander, index / columns);
            Grid.SetColumn(expander, index % columns);
            grid.Children.Add(expander);
        }
        // The top divider is drawn only when the row has items. An empty row collapses to a bare
        // grid with its margin.
        return new Border { BorderBrush = Theme.Line, BorderThickness = new(0, items.Count > 0 ? 1 : 0, 0, 0), Child = grid };
    }

    /// <summary>
    /// Builds one home card: a heading from the DashboardLayout definition and a body chosen by id.
    /// The id must exist in DashboardLayout.Cards, because First throws when nothing matches. An id
    /// with no case below gets a card with only its heading.
    /// </summary>
    private static Border HomeCard(string id, Snapshot? data, IReadOnlyList<double?> cpu, IReadOnlyList<double?> ram, IReadOnlyList<double?> rx, IReadOnlyList<double?> tx, ExtrasSnapshot? extras, string error, Settings settings)
    {
        var definition = DashboardLayout.Cards.First(c => c.Id == id);
        StackPanel stack = new();
        TextBlock heading = Theme.Label(definition.Title, 14, Theme.Muted);
        heading.Margin = new(0, 0, 0, 18);
        stack.Children.Add(heading);
        // The accent is only read by the CPU and memory sparkline. Memory uses the secondary
        // colour, CPU uses the accent colour, and any other id gets the success colour unused.
        Brush accent = id == "memory" ? Theme.Secondary : id == "cpu" ? Theme.Accent : Theme.Success;
        switch (id)
        {
            case "health":
            {
                stack.Children.Add(Theme.Label(data?.Model is { Length: > 0 } model ? model : DesktopText.Get("DashboardHome.YourSynology"), 28));
                // The drive and volume counts come from the array lengths. With no snapshot, the
                // await text is shown instead.
                stack.Children.Add(Theme.Label(data is null ? DesktopText.Get("DashboardHome.AwaitReadings") : DesktopText.Format("DashboardHome.DriveVolumeCount", data.Disks.Length, data.Volumes.Length), 12, Theme.Muted));
                stack.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new(0, 18, 0, 14) });
                stack.Children.Add(Row(DesktopText.Get("DashboardHome.Temperature"), Display.Temperature(data?.Temperature)));
                stack.Children.Add(Row(DesktopText.Get("DashboardHome.Uptime"), data?.Uptime is { Length: > 0 } uptime ? uptime : "—"));
                break;
            }
            case "cpu":
            case "memory":
            {
                // Both metrics use one layout. The current value and the history list are picked
                // by id, and the sparkline is scaled to 100 because both are percentages.
                double? value = id == "cpu" ? data?.Cpu : data?.Memory;
                IReadOnlyList<double?> history = id == "cpu" ? cpu : ram;
                TextBlock percent = Theme.Label(Display.Percent(value), 44);
                percent.FontWeight = FontWeights.SemiBold;
                stack.Children.Add(percent);
                stack.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.InUseNow"), 12, Theme.Muted));
                stack.Children.Add(new Sparkline { Values = [.. history], Scale = 100, Stroke = accent, Height = 64, Margin = new(0, 18, 0, 4) });
                // Fewer than two samples cannot draw a trend, so the waiting text replaces the
                // sample count. Here the count includes null samples.
                stack.Children.Add(Theme.Label(history.Count < 2 ? DesktopText.Get("DashboardHome.AwaitHistory") : DesktopText.Format("DashboardHome.RecentSamples", history.Count), 10, Theme.Muted));
                break;
            }
            case "network":
            {
                stack.Children.Add(Row(DesktopText.Get("DashboardHome.Receiving"), Display.Bytes(data?.TotalNetwork?.Receive) + "/s", Theme.Success));
                stack.Children.Add(Row(DesktopText.Get("DashboardHome.Sending"), Display.Bytes(data?.TotalNetwork?.Send) + "/s", Theme.Secondary));
                Grid graph = new() { Height = 100, Margin = new(0, 22, 0, 0) };
                // Receive and send share one scale, the largest sample of either with null samples
                // counted as 0, but never below 1024. For example, peaks of 300 and 700 give 1024,
                // while a peak of 5,000,000 gives 5,000,000, so the two lines stay comparable.
                double scale = Math.Max(1024, rx.Concat(tx).Select(v => v ?? 0).DefaultIfEmpty(0).Max());
                graph.Children.Add(new Sparkline { Values = [.. rx], Scale = scale, Stroke = Theme.Success });
                graph.Children.Add(new Sparkline { Values = [.. tx], Scale = scale, Stroke = Theme.Secondary });
                stack.Children.Add(graph);
                stack.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.NasTraffic"), 10, Theme.Muted));
                break;
            }
            case "storage":
            {
                if (data is null || data.Volumes.Length == 0) stack.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.AwaitStorage"), 14, Theme.Muted));
                else
                {
                    // Only the first three volumes get a row and a bar. The line after the loop
                    // tells the user where to find the rest when there are more than three.
                    foreach (Volume volume in data.Volumes.Take(3))
                    {
                        stack.Children.Add(Row(FriendlyVolume(volume.Name), Display.Percent(volume.Percent)));
                        // An unknown percentage draws an empty bar. The warning colour is used
                        // only when a known percentage reaches SpaceWarning.
                        stack.Children.Add(new ProgressBar { Maximum = 100, Value = volume.Percent ?? 0, Height = 5, Foreground = volume.Percent >= settings.SpaceWarning ? Theme.Warning : Theme.Accent, Background = Theme.Line, BorderThickness = new(0), Margin = new(0, 7, 0, 6) });
                        stack.Children.Add(Theme.Label(DesktopText.Format("DashboardHome.UsedOfTotal", Display.Bytes(volume.Used), Display.Bytes(volume.Total)), 10, Theme.Muted));
                    }
                }
                if (data?.Volumes.Length > 3) stack.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.FindVolumes"), 10, Theme.Muted));
                break;
            }
            case "updates":
            {
                bool known = error.Length == 0 && extras is not null && extras.PackageError.Length == 0 && extras.DsmAvailable is not null;
                int count = extras is null ? 0 : extras.Packages.Length + (extras.DsmAvailable == true ? 1 : 0);
                // The large number shows "—" when the count is not trusted, using the same known
                // rule as the status row.
                stack.Children.Add(Theme.Label(known ? count.ToString() : "—", 44, count > 0 ? Theme.Warning : Theme.Text));
                stack.Children.Add(Theme.Label(known ? count == 0 ? DesktopText.Get("DashboardHome.NoCatalogUpdates") : DesktopText.Get("DashboardHome.UpdatesPending") : DesktopText.Get("DashboardHome.UpdatesUnknown"), 12, Theme.Muted));
                stack.Children.Add(new Border { Height = 18 });
                stack.Children.Add(Row("DSM", extras?.DsmAvailable == true ? DesktopText.Get("DashboardHome.NewVersion") : extras?.DsmAvailable == false ? DesktopText.Get("DashboardHome.NoneReported") : DesktopText.Get("DashboardHome.Unknown")));
                // The package row shows a count whenever the package check itself had no error. It
                // does not depend on the Dsm status, unlike the large number above.
                stack.Children.Add(Row(DesktopText.Get("DashboardHome.Packages"), extras is not null && extras.PackageError.Length == 0 ? DesktopText.Format("DashboardHome.UpdatesAvailable", extras.Packages.Length) : DesktopText.Get("DashboardHome.Unknown")));
                if (error.Length > 0) stack.Children.Add(Theme.Label(error, 10, Theme.Warning));
                break;
            }
            case "disks":
            {
                // Without a snapshot the card shows the waiting text and exits the switch early
                // with break.
                if (data is null)
                {
                    stack.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.AwaitDriveStatus"), 14, Theme.Muted));
                    break;
                }
                // Same warning rule as the status row: state, SMART or temperature. The bays below
                // are coloured from the state alone.
                int warnings = data.Disks.Count(d => (d.State.Length > 0 && !Display.Healthy(d.State)) || (d.Smart.Length > 0 && !Display.Healthy(d.Smart)) || d.Temperature >= settings.DiskTemperatureWarning);
                stack.Children.Add(Theme.Label(DesktopText.Format("DashboardHome.DriveCount", data.Disks.Length), 32));
                stack.Children.Add(Theme.Label(warnings > 0 ? DesktopText.Format("DashboardHome.WarningCount", warnings) : DesktopText.Get("DashboardHome.NoDriveWarnings"), 13, warnings > 0 ? Theme.Warning : Theme.Success));
                WrapPanel bays = new() { Margin = new(0, 20, 0, 0) };
                foreach (Disk disk in data.Disks)
                    bays.Children.Add(new Border { Width = 12, Height = 34, CornerRadius = new(4), Background = Display.Healthy(disk.State) ? Theme.Success : Theme.Warning, Margin = new(0, 0, 5, 5), ToolTip = disk.Name + " · " + Display.Temperature(disk.Temperature) });
                stack.Children.Add(bays);
                break;
            }
            case "services":
            {
                if (extras is null) stack.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.AwaitServiceStatus"), 14, Theme.Muted));
                else
                {
                    // The services card shows at most the first six services, in the order the
                    // extras snapshot lists them.
                    foreach (ServiceState service in extras.Services.Take(6))
                        stack.Children.Add(Row(service.Name, service.Enabled == true ? DesktopText.Get("DashboardHome.Enabled") : service.Enabled == false ? DesktopText.Get("DashboardHome.Off") : DesktopText.Get("DashboardHome.Unknown"), service.Enabled == true ? Theme.Success : Theme.Muted));
                }
                break;
            }
            case "packages":
            {
                // Packages count as loaded when extras exists and either lists some packages or
                // reported no error. A partial list that came with an error is still shown. Only
                // the case with neither packages nor success gives "—".
                bool loaded = extras is not null && (extras.AllPackages.Length > 0 || extras.PackageError.Length == 0);
                // The null-forgiving operator relies on loaded being true only when extras is
                // non-null.
                stack.Children.Add(Theme.Label(loaded ? extras!.InstalledPackages.ToString() : "—", 44));
                stack.Children.Add(Theme.Label(DesktopText.Get("DashboardHome.PackagesInstalled"), 13, Theme.Muted));
                if (loaded)
                {
                    stack.Children.Add(new Border { Height = 20 });
                    // Only the exact state strings "running" and "stopped" are counted. Packages
                    // in any other state appear in neither row.
                    stack.Children.Add(Row(DesktopText.Get("DashboardHome.Running"), extras!.AllPackages.Count(p => p.State == "running").ToString()));
                    stack.Children.Add(Row(DesktopText.Get("DashboardHome.Stopped"), extras.AllPackages.Count(p => p.State == "stopped").ToString()));
                }
                break;
            }
        }
        return new Border { Child = stack, Padding = new(20), Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new(1), CornerRadius = new(10) };
    }

    /// <summary>
    /// Chooses the view for a tab. Home, Resources and Ram return their own trees. Every other tab
    /// is built inside a root capped at 1280 wide, which carries a reconnect notice when stale and
    /// a hidden-tab message when nothing was added.
    /// </summary>
    public static UIElement Build(Snapshot? data, Settings settings, IReadOnlyList<double?> cpu, IReadOnlyList<double?> ram, IReadOnlyList<double?> rx, IReadOnlyList<double?> tx, double width, bool stale = false, ExtrasSnapshot? extras = null, string extrasError = "", DashboardTab tab = DashboardTab.Home, bool canUpdate = false, Action<PackageUpdate>? updatePackage = null, Action? updateDsm = null, Action<ServiceState>? changeService = null, Action? openDsm = null, Action<Disk>? openDisk = null, Action<Volume>? diagnoseVolume = null, Action<HealthPage>? openStorage = null)
    {
        if (tab == DashboardTab.Home) return BuildHome(data, settings, cpu, ram, rx, tx, width, stale, extras, extrasError);
        if (tab == DashboardTab.Resources) return BuildResources(data, settings, cpu, ram, rx, tx, width, stale, extras, extrasError);
        if (tab == DashboardTab.Ram) return RamView.Build(data, ram, settings, stale);
        StackPanel root = new() { MaxWidth = 1280 };
        if (stale) root.Children.Add(Theme.Label(MonitoringText.Get("ReconnectForStatus"), 12, Theme.Warning));
        switch (tab)
        {
            case DashboardTab.Dsm:
                if (settings.ShowSystem || settings.ShowUpdates)
                    root.Children.Add(DsmPage(data, settings, extras, extrasError, stale, width, canUpdate, updateDsm));
                break;
            case DashboardTab.Disks:
                // The storage navigation buttons always appear on the Disks tab, even before the
                // first snapshot. Each button is disabled when openStorage is null.
                root.Children.Add(StorageNavigation(openStorage));
                if (data is null) root.Children.Add(Surface(Theme.Label(MonitoringText.Get("DisksAfterConnection"), 14, Theme.Muted), 20));
                else
                {
                    if (settings.ShowStorage) root.Children.Add(Storage(data, settings, width, diagnoseVolume));
                    if (settings.ShowDisks) root.Children.Add(Disks(data, settings, width, openDisk));
                }
                break;
            case DashboardTab.Packages:
                if (settings.ShowPackages)
                {
                    // A new PackageBrowserView is created on every rebuild. The call passes
                    // through the extras snapshot, the error, the stale flag, whether updates are
                    // shown, the update permission, the width and the per-package update callback.
                    PackageBrowserView packages = new();
                    packages.Update(extras, extrasError, stale, true, settings.ShowUpdates, canUpdate, width, updatePackage);
                    root.Children.Add(packages);
                }
                break;
            case DashboardTab.Services:
                // The Services tab reuses canUpdate as its permission to change services.
                if (settings.ShowServices) root.Children.Add(ServicePage(extras, extrasError, stale, width, canUpdate, changeService!, openDsm!));
                break;
        }
        if (root.Children.Count == 0) root.Children.Add(Surface(Theme.Label(MonitoringText.Get("TabHidden"), 14, Theme.Muted), 20));
        return root;
    }
    /// <summary>
    /// Builds the Resources tab: an optional hero, a waiting panel when there is no snapshot, then
    /// CPU and memory meters, network traffic and a system panel. These are placed in one column,
    /// or in two from width 820 when both monitoring and network sections are visible. A panel of
    /// partial-access errors comes last.
    /// </summary>
    private static UIElement BuildResources(Snapshot? data, Settings settings, IReadOnlyList<double?> cpu, IReadOnlyList<double?> ram, IReadOnlyList<double?> rx, IReadOnlyList<double?> tx, double width, bool stale = false, ExtrasSnapshot? extras = null, string extrasError = "")
    {
        StackPanel root = new() { MaxWidth = 1280 };
        if (settings.ShowOverview) root.Children.Add(Hero(data, width, stale, settings.ShowSystem));
        if (data is null)
        {
            StackPanel waiting = Section(MonitoringText.Get("Ready"), MonitoringText.Get("ResourceOverview"));
            waiting.Children.Add(Theme.Label(MonitoringText.Get("ConnectToSeeResources"), 14, Theme.Muted));
            // The configured address is shown in full so the user can see which device is being
            // contacted.
            if (settings.ConfiguredAddress is not null) waiting.Children.Add(Theme.Label(settings.ConfiguredAddress.AbsoluteUri, 12, Theme.Accent));
            root.Children.Add(Surface(waiting, 20));
            return root;
        }

        // Any of CPU, memory or system counts as monitoring content for the left column.
        bool monitoring = settings.ShowCpu || settings.ShowMemory || settings.ShowSystem;
        bool network = settings.ShowNetwork;
        bool splitLayout = width >= 820 && monitoring && network;
        Grid grid = new();
        grid.ColumnDefinitions.Add(new());
        if (splitLayout) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(0.85, GridUnitType.Star) });
        StackPanel leftStack = new() { Margin = new(0, 0, splitLayout ? 14 : 0, 0) };
        // Without the split layout, rightStack is the same panel as leftStack. The network section
        // then follows the meters in one column.
        StackPanel rightStack = splitLayout ? new() : leftStack;
        grid.Children.Add(leftStack);
        if (splitLayout)
        {
            Grid.SetColumn(rightStack, 1);
            grid.Children.Add(rightStack);
        }

        Grid meters = new();
        meters.ColumnDefinitions.Add(new());
        // The meter grid has two columns only when both meters are shown.
        if (settings.ShowCpu && settings.ShowMemory) meters.ColumnDefinitions.Add(new());
        Border cpuMetric = Metric(UiText.Get("ProcessorHeading"), data.Cpu, cpu, Theme.Accent);
        cpuMetric.Margin = new(0, 0, 6, 14);
        Border memoryMetric = Metric(UiText.Get("MemoryHeading"), data.Memory, ram, Theme.Secondary);
        // The 6-unit inner margins give a 12-unit gutter between the meters. The memory meter's
        // left margin drops to 0 when it is alone.
        memoryMetric.Margin = new(settings.ShowCpu ? 6 : 0, 0, 0, 14);
        // Memory moves to column 1 only when the CPU meter takes column 0.
        Grid.SetColumn(memoryMetric, settings.ShowCpu ? 1 : 0);
        if (settings.ShowCpu)
        {
            // A lone CPU meter loses its right gutter so it fills the single column.
            if (!settings.ShowMemory) cpuMetric.Margin = new(0, 0, 0, 14);
            meters.Children.Add(cpuMetric);
        }
        if (settings.ShowMemory) meters.Children.Add(memoryMetric);
        if (settings.ShowCpu || settings.ShowMemory) leftStack.Children.Add(meters);

        if (settings.ShowNetwork) rightStack.Children.Add(Network(data, rx, tx));
        StackPanel systemPanel = Section(MonitoringText.Get("System"), MonitoringText.Get("Current"));
        systemPanel.Children.Add(Row(MonitoringText.Get("Uptime"), data.Uptime.Length > 0 ? data.Uptime : MonitoringText.Get("NotProvided")));
        // Temperature appears here only when the hero is hidden, so with the hero shown it is not
        // repeated.
        if (!settings.ShowOverview) systemPanel.Children.Add(Row(MonitoringText.Get("SystemTemp"), Display.Temperature(data.Temperature)));
        if (settings.ShowUpdates && extras is not null)
        {
            int updateCount = extras.Packages.Length + (extras.DsmAvailable == true ? 1 : 0);
            // The update row shows a count only when the Dsm status is known and the package check
            // succeeded. Otherwise it shows the partial-status text, in the warning colour in both
            // cases.
            string updateValue = extras.DsmAvailable is not null && extras.PackageError.Length == 0 ? UiText.Format(updateCount == 1 ? "UpdateCountOne" : "UpdateCountMany", updateCount) : MonitoringText.Get("PartialStatus");
            systemPanel.Children.Add(Row(UiText.Get("UpdatesLabel"), updateValue, Theme.Warning));
        }
        // The system panel is built every time but only added when ShowSystem is on.
        if (settings.ShowSystem) leftStack.Children.Add(Surface(systemPanel));
        root.Children.Add(grid);
        // When every module is hidden, this message keeps the tab from looking empty.
        if (!monitoring && !network && !settings.ShowOverview) root.Children.Add(Surface(Theme.Label(MonitoringText.Get("AllModulesHidden"), 14, Theme.Muted), 20));
        // Each partial-access error from the snapshot is shown as its own warning line in one
        // panel at the bottom.
        if (data.Errors.Count > 0)
        {
            StackPanel panel = Section(MonitoringText.Get("LimitedAccess"), MonitoringText.Get("PartialMetrics"));
            foreach (string text in data.Errors) panel.Children.Add(Theme.Label(text, 12, Theme.Warning));
            root.Children.Add(Surface(panel, 20));
        }
        return root;
    }

    /// <summary>
    /// Builds a standalone update card. It shows the Dsm update state, the pending package updates
    /// with optional per-package update buttons, how many installed packages were compared, and the
    /// last-check line.
    /// </summary>
    internal static Border Updates(ExtrasSnapshot? data, string error, bool stale, Action<PackageUpdate>? update = null)
    {
        StackPanel stack = Section(UiText.Get("UpdatesLabel").ToUpper(CultureInfo.CurrentUICulture), MonitoringText.Get("DsmAndPackages"));
        if (data is null)
        {
            // Without extras, the card shows the fetch error when there is one, otherwise a
            // waiting text.
            stack.Children.Add(Theme.Label(error.Length > 0 ? error : MonitoringText.Get("AwaitingDsm"), 12, Theme.Muted));
            return Surface(stack, 20);
        }
        stack.Children.Add(Row("DSM", data.DsmAvailable == true ? MonitoringText.Get("UpdateReady") : data.DsmAvailable == false ? MonitoringText.Get("NoUpdateReported") : UiText.Get("Unknown"), data.DsmAvailable == true ? Theme.Warning : Theme.Text));
        // The version line is only shown when an update is available and a version string was
        // reported.
        if (data.DsmVersion.Length > 0 && data.DsmAvailable == true) stack.Children.Add(Theme.Label(data.DsmVersion, 13, Theme.Accent));
        if (data.DsmError.Length > 0) stack.Children.Add(Theme.Label(data.DsmError, 11, Theme.Warning));
        // The package row shows Unknown after a package error. Otherwise it shows the singular or
        // plural count, in the warning colour when any package update exists.
        stack.Children.Add(Row(MonitoringText.Get("Packages"), data.PackageError.Length > 0 ? UiText.Get("Unknown") : UiText.Format(data.Packages.Length == 1 ? "UpdateCountOne" : "UpdateCountMany", data.Packages.Length), data.Packages.Length == 0 ? Theme.Text : Theme.Warning));
        foreach (PackageUpdate package in data.Packages)
        {
            stack.Children.Add(Theme.Label(package.Name, 13, Theme.Accent));
            stack.Children.Add(Theme.Label($"{package.Installed} → {package.Available}", 11, Theme.Muted));
            // The closure captures the foreach variable, which is fresh on each pass, so every
            // button updates its own package.
            if (update is not null) stack.Children.Add(Theme.Button(DesktopText.Get("DashboardHome.UpdatePackage"), DesktopText.Format("DashboardHome.UpdatePackageTip", package.Name, package.Available), (_, _) => update(package)));
        }
        if (data.PackageError.Length > 0) stack.Children.Add(Theme.Label(data.PackageError, 11, Theme.Warning));
        stack.Children.Add(Theme.Label(MonitoringText.Format("ComparedPackages", data.ComparedPackages, data.InstalledPackages), 11, Theme.Muted));
        // When fewer packages were compared than are installed, a note says some packages were not
        // checked.
        if (data.ComparedPackages < data.InstalledPackages)
            stack.Children.Add(Theme.Label(MonitoringText.Get("OtherPackages"), 11, Theme.Muted));
        AddCheckTime(stack, data, error, stale);
        return Surface(stack, 20);
    }

    private static void AddCheckTime(StackPanel stack, ExtrasSnapshot data, string error, bool stale)
    {
        // Either a stale snapshot or a fetch error marks the check time as outdated. The label
        // then uses the CheckedStale text and the warning colour.
        bool outdated = stale || error.Length > 0;
        stack.Children.Add(Theme.Label(MonitoringText.Format(outdated ? "CheckedStale" : "Checked", data.Checked), 10, outdated ? Theme.Warning : Theme.Muted));
        if (error.Length > 0) stack.Children.Add(Theme.Label(error, 11, Theme.Warning));
    }

    /// <summary>
    /// Builds the Resources hero: a text column, an optional 210-wide temperature column and a
    /// 110-wide sculpture column. The temperature column needs width 820 or more and
    /// showTemperature.
    /// </summary>
    private static Border Hero(Snapshot? data, double width, bool stale, bool showTemperature)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new());
        if (width >= 820 && showTemperature) grid.ColumnDefinitions.Add(new() { Width = new(210) });
        grid.ColumnDefinitions.Add(new() { Width = new(110) });
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Theme.Label(MonitoringText.Get("YourCloud"), 9, Theme.Accent));
        text.Children.Add(Theme.Label(data?.Model is { Length: > 0 } model ? model : "Synology", 32));
        // The drive and volume summary is shown when the snapshot has no PackageReading or has
        // storage JSON. A default JsonElement reports ValueKind Undefined, so a reading without
        // storage data skips the line.
        if (data is null) text.Children.Add(Theme.Label(MonitoringText.Get("WaitingConnection"), 12, Theme.Muted));
        else if (data.PackageReading is null || data.Storage.ValueKind != System.Text.Json.JsonValueKind.Undefined)
            text.Children.Add(Theme.Label(UiText.Format("DriveVolumeSummaryFormat", UiText.Format(data.Disks.Length == 1 ? "DriveCountOne" : "DriveCountMany", data.Disks.Length), UiText.Format(data.Volumes.Length == 1 ? "VolumeCountOne" : "VolumeCountMany", data.Volumes.Length)), 12, Theme.Muted));
        WrapPanel badges = new() { Margin = new(0, 12, 0, 0) };
        // The status has four cases: no data gives Disconnected, stale with a PackageReading gives
        // the Dsm-unavailable text, stale alone gives StaleReadings, and fresh data gives
        // DsmConnected.
        string status = data is null ? MonitoringText.Get("Disconnected") : stale && data.PackageReading is not null ? UiText.Get("Telemetry.DsmUnavailable") : MonitoringText.Get(stale ? "StaleReadings" : "DsmConnected");
        badges.Children.Add(Badge("●  " + status, data is null ? Theme.Muted : stale ? Theme.Warning : Theme.Accent));
        if (data is not null && showTemperature) badges.Children.Add(Badge(Display.Temperature(data.Temperature), Theme.Secondary));
        text.Children.Add(badges);
        grid.Children.Add(text);
        if (width >= 820 && showTemperature)
        {
            StackPanel temperature = new() { VerticalAlignment = VerticalAlignment.Center };
            temperature.Children.Add(Theme.Label(MonitoringText.Get("SystemTemp").ToUpper(CultureInfo.CurrentUICulture), 9, Theme.Muted));
            temperature.Children.Add(Theme.Label(Display.Temperature(data?.Temperature), 38, Theme.Text));
            temperature.Children.Add(Theme.Label(MonitoringText.Get("ViaDsm"), 11, Theme.Muted));
            Grid.SetColumn(temperature, 1);
            grid.Children.Add(temperature);
        }
        NasSculpture sculpture = new() { Width = 100, Height = 114, VerticalAlignment = VerticalAlignment.Center };
        // The sculpture always goes in the last column. That is index 2 when the temperature
        // column exists and index 1 otherwise.
        Grid.SetColumn(sculpture, grid.ColumnDefinitions.Count - 1);
        grid.Children.Add(sculpture);
        Border board = Surface(grid, 20);
        board.Padding = new(22);
        board.Background = Theme.Card;
        board.BorderBrush = Theme.Line;
        return board;
    }

    /// <summary>
    /// Builds one Resources meter: a title, a gauge of the current percentage, a 0–100 sparkline of
    /// the history, and a count line that shows a building message until there are two samples.
    /// </summary>
    private static Border Metric(string title, double? value, IReadOnlyList<double?> history, Brush color)
    {
        StackPanel stack = new();
        stack.Children.Add(Theme.Label(title, 10, Theme.Muted));
        stack.Children.Add(new Gauge { Value = value, Accent = color, Height = 112, Margin = new(0, 4, 0, 0) });
        stack.Children.Add(new Sparkline { Values = [.. history], Height = 28, Stroke = color, Scale = 100 });
        stack.Children.Add(Theme.Label(history.Count < 2 ? MonitoringText.Get("BuildingHistory") : MonitoringText.Format("RecentMeasurements", history.Count), 10, Theme.Muted));
        return Surface(stack, 16);
    }

    private static Border Network(Snapshot data, IReadOnlyList<double?> rx, IReadOnlyList<double?> tx)
    {
        StackPanel stack = Section(MonitoringText.Get("Traffic"), MonitoringText.Get("TrafficAtNas"));
        Grid stats = new(); stats.ColumnDefinitions.Add(new()); stats.ColumnDefinitions.Add(new());
        StackPanel receive = new(); receive.Children.Add(Theme.Label(MonitoringText.Get("Receiving"), 10, Theme.Accent)); receive.Children.Add(Theme.Label(Display.Bytes(data.TotalNetwork?.Receive) + "/s", 22));
        StackPanel send = new(); send.Children.Add(Theme.Label(MonitoringText.Get("Sending"), 10, Theme.Secondary)); send.Children.Add(Theme.Label(Display.Bytes(data.TotalNetwork?.Send) + "/s", 22));
        stats.Children.Add(receive); Grid.SetColumn(send, 1); stats.Children.Add(send); stack.Children.Add(stats);
        Grid graphGrid = new() { Height = 86, Margin = new(0, 16, 0, 10) };
        // The same shared scale as the home network card: the larger peak of receive and send,
        // with a floor of 1024. Both lines are drawn in one Grid so they overlay each other.
        double scale = Math.Max(1024, rx.Concat(tx).Select(v => v ?? 0).DefaultIfEmpty(0).Max());
        graphGrid.Children.Add(new Sparkline { Values = [.. rx], Scale = scale, Stroke = Theme.Accent });
        graphGrid.Children.Add(new Sparkline { Values = [.. tx], Scale = scale, Stroke = Theme.Secondary });
        stack.Children.Add(graphGrid);
        // A missing total reading gets an explicit note, while the graph still draws whatever
        // history exists.
        if (data.TotalNetwork is null) stack.Children.Add(Theme.Label(MonitoringText.Get("NoTotalTraffic"), 11, Theme.Muted));
        StackPanel connections = new();
        // Every interface except the one named "total" is listed with its receive and send rates.
        // The total is already shown above.
        foreach (Network item in data.Networks.Where(n => n.Name != "total")) connections.Children.Add(Theme.Label($"{item.Name}   ↓ {Display.Bytes(item.Receive)}/s   ↑ {Display.Bytes(item.Send)}/s", 11, Theme.Muted));
        stack.Children.Add(Details(MonitoringText.Get("NetworkConnections"), connections));
        return Surface(stack, 20);
    }

    /// <summary>
    /// Builds a collapsible section whose open state is stored in ExpandedSections under its title.
    /// A later rebuild with the same title reopens it.
    /// </summary>
    private static Expander Details(string title, UIElement content)
    {
        Expander expander = new() { Header = title, Content = content, IsExpanded = ExpandedSections.Contains(title) };
        expander.Foreground = Theme.Muted; expander.FontSize = 12; expander.Margin = new(0, 8, 0, 0);
        expander.Expanded += (_, _) => ExpandedSections.Add(title);
        expander.Collapsed += (_, _) => ExpandedSections.Remove(title);
        return expander;
    }

    /// <summary>
    /// Builds a label and value pair in a 1 : 1.3 star grid with the value right-aligned. A given
    /// colour applies to both texts. Otherwise the label is muted and the value uses the normal
    /// text colour.
    /// </summary>
    private static UIElement Row(string label, string value, Brush? color = null)
    {
        Grid grid = new() { Margin = new(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new() { Width = new(1.3, GridUnitType.Star) });
        grid.Children.Add(Theme.Label(label, 13, color ?? Theme.Muted));
        TextBlock text = Theme.Label(value, 13, color ?? Theme.Text); text.TextAlignment = TextAlignment.Right; text.Margin = new(10, 2, 0, 2);
        Grid.SetColumn(text, 1); grid.Children.Add(text); return grid;
    }

    /// <summary>
    /// Starts a section with a small accent eyebrow, an 18-unit title and a 10-unit spacer. Callers
    /// append their content to the returned panel.
    /// </summary>
    private static StackPanel Section(string eyebrow, string title)
    {
        StackPanel stack = new();
        stack.Children.Add(Theme.Label(eyebrow, 9, Theme.Accent));
        stack.Children.Add(Theme.Label(title, 18));
        stack.Children.Add(new Border { Height = 10 });
        return stack;
    }

    private static Border Badge(string text, Brush color) => new()
    {
        Background = Theme.Selected, BorderBrush = Theme.Line, BorderThickness = new(1), CornerRadius = new(6),
        Padding = new(8, 4, 8, 4), Margin = new(0, 0, 6, 0), Child = Theme.Label(text, 9, color)
    };

    /// <summary>
    /// The 14-unit bottom margin spaces stacked surfaces apart, and only the padding varies by
    /// caller.
    /// </summary>
    private static Border Surface(UIElement content, double padding = 20) => new()
    {
        Child = content, Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new(1),
        CornerRadius = new(15), Padding = new(padding), Margin = new(0, 0, 0, 14)
    };

    /// <summary>
    /// An empty state is muted because there is nothing to judge. A reported state is
    /// accent-coloured when Display.Healthy accepts it and warning-coloured otherwise.
    /// </summary>
    private static Brush StateBrush(string state) =>
        state.Length == 0 ? Theme.Muted : Display.Healthy(state) ? Theme.Accent : Theme.Warning;

    /// <summary>
    /// Sorts by the first run of digits in a name. For example, "Drive 12" gives 12, so it comes
    /// after "Drive 3". A name without digits, or with a number too large for int, gets
    /// int.MaxValue and sorts after all numbered names.
    /// </summary>
    private static int NaturalNumber(string name) => int.TryParse(Regex.Match(name, @"\d+").Value, out int value) ? value : int.MaxValue;

    /// <summary>
    /// Only a whole name of the form volume_ followed by digits, in any letter case, is replaced.
    /// For example, "volume_3" becomes the VolumeNumber text with "3", while "volume_3a" or "data"
    /// come back unchanged.
    /// </summary>
    public static string FriendlyVolume(string name) => Regex.Replace(name, @"^volume_(\d+)$", match => MonitoringText.Format("VolumeNumber", match.Groups[1].Value), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the lowercased value against known RAID and SHR spellings, with or without an
    /// underscore for the RAID levels. Unmatched values are returned as given, in their original
    /// case. An empty value gets the unknown-type text.
    /// </summary>
    public static string FriendlyRaid(string value) => value.ToLowerInvariant() switch
    {
        "raid_0" or "raid0" => "RAID 0",
        "raid_1" or "raid1" => "RAID 1",
        "raid_5" or "raid5" => "RAID 5",
        "raid_6" or "raid6" => "RAID 6",
        "raid10" or "raid_10" => "RAID 10",
        "shr_with_1_disk_protect" => MonitoringText.Get("ShrOne"),
        "shr_with_2_disks_protect" => MonitoringText.Get("ShrTwo"),
        "multiple" => MonitoringText.Get("MultipleVolumes"),
        "" => MonitoringText.Get("UnknownType"),
        _ => value
    };

    /// <summary>
    /// Builds the home instrument panel. Percent and rate readouts are split into a left and a
    /// right column around a central ring showing the model and connection status. The panel uses
    /// three columns from width 700, and below that the ring sits above the two readout columns.
    /// </summary>
    private static UIElement BuildInstrumentPanel(Snapshot? data, string[] cards, IReadOnlyList<double?> cpu, IReadOnlyList<double?> ram, IReadOnlyList<double?> rx, IReadOnlyList<double?> tx, double width, bool stale)
    {
        StackPanel root = new() { Margin = new(0, 8, 0, 12) };
        string[] panelCards = [.. cards.Where(id => id is "health" or "cpu" or "memory" or "network")];
        // When none of the four panel cards is enabled, a bare margin-only panel is returned
        // instead of an empty layout.
        if (panelCards.Length == 0) return root;

        bool splitLayout = width >= 700;
        Grid layout = new() { Margin = new(18, 8, 18, 8) };
        StackPanel leftColumn = new() { VerticalAlignment = VerticalAlignment.Center };
        StackPanel rightColumn = new() { VerticalAlignment = VerticalAlignment.Center };
        List<UIElement> readouts = [];
        // Readout values shrink from 28 to 22 below width 420.
        double valueSize = width < 420 ? 22 : 28;
        foreach (string id in panelCards)
        {
            if (id == "cpu") readouts.Add(InstrumentMetric(UiText.Get("ProcessorHeading"), Display.Percent(data?.Cpu), cpu, 100, valueSize));
            if (id == "memory") readouts.Add(InstrumentMetric(UiText.Get("MemoryHeading"), Display.Percent(data?.Memory), ram, 100, valueSize));
            if (id == "network")
            {
                // Network readouts use the same shared scale as the other traffic graphs, a floor
                // of 1024 and the larger peak of either direction.
                double networkScale = Math.Max(1024, rx.Concat(tx).Select(v => v ?? 0).DefaultIfEmpty(0).Max());
                readouts.Add(InstrumentMetric("↓ " + UiText.Get("ReceivingHeading"), TransferRate(data?.TotalNetwork?.Receive), rx, networkScale, valueSize));
                // The network card adds two readouts, one for receiving and one for sending. A
                // panel with CPU, memory and network therefore has four readouts.
                readouts.Add(InstrumentMetric("↑ " + UiText.Get("SendingHeading"), TransferRate(data?.TotalNetwork?.Send), tx, networkScale, valueSize));
            }
        }
        // The first half, rounded up, goes to the left column. For example, four readouts give
        // (4+1)/2 = 2 on each side, and three readouts give 2 left and 1 right.
        for (int index = 0; index < readouts.Count; index++) (index < (readouts.Count + 1) / 2 ? leftColumn : rightColumn).Children.Add(readouts[index]);

        StackPanel centerColumn = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(20, 0, 20, 0) };
        if (panelCards.Contains("health"))
        {
            // The ring is 204 square in the three-column layout and 166 in the stacked one. Two
            // concentric ellipses, 10 units apart, draw its outline.
            Grid instrument = new() { Width = splitLayout ? 204 : 166, Height = splitLayout ? 204 : 166, HorizontalAlignment = HorizontalAlignment.Center };
            instrument.Children.Add(new Ellipse { Stroke = Theme.Line, StrokeThickness = 1 });
            instrument.Children.Add(new Ellipse { Stroke = Theme.Line, StrokeThickness = 1, Margin = new(10) });
            StackPanel central = new() { VerticalAlignment = VerticalAlignment.Center };
            central.Children.Add(new NasSculpture { Width = 62, Height = 67, HorizontalAlignment = HorizontalAlignment.Center });
            TextBlock modelLabel = Theme.Label(data?.Model is { Length: > 0 } model ? model : UiText.Get("YourSynology"), 15);
            modelLabel.TextAlignment = TextAlignment.Center;
            central.Children.Add(modelLabel);
            // The key order matches the Resources hero status. The warning colour is only used
            // when a stale snapshot is present.
            TextBlock statusLabel = Theme.Label(UiText.Get(data is null ? "WaitingForConnection" : stale && data.PackageReading is not null ? "Telemetry.DsmUnavailable" : stale ? "StaleData" : "ConnectedToDsm"), 11, stale && data is not null ? Theme.Warning : Theme.Muted);
            statusLabel.TextAlignment = TextAlignment.Center;
            central.Children.Add(statusLabel);
            instrument.Children.Add(central);
            centerColumn.Children.Add(instrument);
        }

        // In the wide layout the centre column gets 1.15 star between two equal side columns. The
        // left column stays in the default column 0.
        if (splitLayout)
        {
            layout.ColumnDefinitions.Add(new());
            layout.ColumnDefinitions.Add(new() { Width = new(1.15, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new());
            Grid.SetColumn(centerColumn, 1); Grid.SetColumn(rightColumn, 2);
        }
        else
        {
            // In the narrow layout the ring spans both columns on row 0, and the readouts sit side
            // by side on row 1 with a 24-unit gap between them.
            layout.ColumnDefinitions.Add(new());
            layout.ColumnDefinitions.Add(new());
            layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Grid.SetColumnSpan(centerColumn, 2);
            Grid.SetRow(leftColumn, 1); Grid.SetRow(rightColumn, 1); Grid.SetColumn(rightColumn, 1);
            leftColumn.Margin = new(0, 0, 12, 0); rightColumn.Margin = new(12, 0, 0, 0);
        }
        layout.Children.Add(leftColumn); layout.Children.Add(centerColumn); layout.Children.Add(rightColumn);
        root.Children.Add(layout);
        return root;
    }

    /// <summary>
    /// A missing rate still shows its unit as "— B/s", so the readout keeps its shape.
    /// </summary>
    private static string TransferRate(double? bytes) => bytes is null ? "— B/s" : Display.Bytes(bytes) + "/s";

    private static UIElement InstrumentMetric(string title, string value, IReadOnlyList<double?> history, double scale, double valueSize)
    {
        StackPanel panel = new() { Margin = new(0, 8, 0, 8) };
        panel.Children.Add(Theme.Label(title, 11, Theme.Muted));
        panel.Children.Add(Theme.Label(value, valueSize));
        // Only non-null samples count. For example, a history of [null, 12, 15] gives 2, which
        // selects the plural text and draws a sparkline. A history of [null] gives 0 and the
        // waiting text.
        int measurements = history.Count(sample => sample is not null);
        panel.Children.Add(Theme.Label(measurements switch
        {
            0 => UiText.Get("WaitingForData"),
            1 => UiText.Format("LatestMeasurementOne", measurements),
            _ => UiText.Format("LatestMeasurementMany", measurements)
        }, 11, Theme.Muted));
        // A trend line needs at least two real samples. With fewer, a 1-unit divider takes its
        // place so the readouts stay aligned.
        if (measurements >= 2)
            panel.Children.Add(new Sparkline { Values = [.. history], Scale = scale, Stroke = Theme.Accent, Height = 28, Margin = new(0, 9, 0, 0) });
        else
            panel.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new(0, 12, 0, 0) });
        return panel;
    }

    /// <summary>
    /// Builds a bar of four buttons that open storage health pages. Each caption is a
    /// HealthOperationsText key, and each automation id is "StorageOpen" plus the page name, for
    /// example "StorageOpenBackup".
    /// </summary>
    private static Border StorageNavigation(Action<HealthPage>? open)
    {
        WrapPanel tabs = new() { Margin = new(0, 0, 0, 10) };
        (HealthPage Page, string Text)[] pages = [(HealthPage.Backup, "Backup"), (HealthPage.History, "History"), (HealthPage.Forecast, "Forecast"), (HealthPage.Ups, "Ups")];
        for (int i = 0; i < pages.Length; i++)
        {
            (HealthPage page, string caption) = pages[i];
            string text = HealthOperationsText.Get(caption);
            Button button = Theme.Button(text, text, (_, _) => open?.Invoke(page));
            button.IsEnabled = open is not null;
            button.Margin = new(0, 0, 8, 6);
            AutomationProperties.SetAutomationId(button, "StorageOpen" + page);
            tabs.Children.Add(button);
        }
        return new()
        {
            Child = tabs,
            BorderBrush = Theme.Line,
            BorderThickness = new(0, 0, 0, 1),
            Margin = new(0, 0, 0, 18)
        };
    }

    /// <summary>
    /// A missing size shows the NotProvided text instead of being formatted.
    /// </summary>
    private static string StorageBytes(double? value) => value is null ? MonitoringText.Get("NotProvided") : Display.Bytes(value);

    /// <summary>
    /// Builds the volumes section: one card per volume, sorted by name ignoring case, with a usage
    /// ring, used and free sizes, the RAID type with the total, and a space-diagnosis button. Pool
    /// states follow in a collapsible list when pools exist.
    /// </summary>
    private static Border Storage(Snapshot data, Settings settings, double width, Action<Volume>? diagnoseVolume = null)
    {
        StackPanel panel = Section(DesktopText.Get("StorageVisuals.Storage"), DesktopText.Get("StorageVisuals.YourVolumes"));
        int columns = width >= 700 ? 3 : width >= 480 ? 2 : 1;
        UniformGrid cards = new() { Columns = columns, Margin = new(-6, 4, -6, 0) };
        // The ring and legend sit side by side when each column gets at least 300 units, measured
        // on a width capped at 1280. For example, width 1000 with 3 columns gives 1000/3−12 ≈ 321,
        // so they sit side by side. Width 900 with 3 columns gives 288, so the legend stacks under
        // the ring.
        bool horizontal = Math.Min(width, 1280) / columns - 12 >= 300;
        Brush[] accents = [Theme.Accent, Theme.Secondary, Theme.Success];
        int colorIndex = 0;
        foreach (Volume volume in data.Volumes.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Warning volumes take the warning colour without advancing colorIndex, because the
            // conditional skips the else side. Only healthy volumes rotate through the three
            // accents.
            Brush accent = volume.Percent >= settings.SpaceWarning || (volume.State.Length > 0 && !Display.Healthy(volume.State)) ? Theme.Warning : accents[colorIndex++ % accents.Length];
            StackPanel content = new();
            DockPanel top = new();
            Border badge = Badge(Display.State(volume.State), StateBrush(volume.State));
            badge.Margin = new(8, 0, 0, 0);
            DockPanel.SetDock(badge, Dock.Right); top.Children.Add(badge);
            TextBlock title = Theme.Label(FriendlyVolume(volume.Name), 18); title.FontWeight = FontWeights.SemiBold; top.Children.Add(title);
            content.Children.Add(top);
            Grid visualization = new() { Margin = new(0, 12, 0, 0) };
            visualization.ColumnDefinitions.Add(new() { Width = horizontal ? new(122) : new GridLength(1, GridUnitType.Star) });
            if (horizontal) visualization.ColumnDefinitions.Add(new());
            else { visualization.RowDefinitions.Add(new()); visualization.RowDefinitions.Add(new() { Height = GridLength.Auto }); }
            CapacityRing ring = new() { Percent = volume.Percent, Accent = accent, Width = 122, Height = 122, HorizontalAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetName(ring, DesktopText.Format("StorageVisuals.VolumeUsed", FriendlyVolume(volume.Name), Display.Percent(volume.Percent)));
            visualization.Children.Add(ring);
            // Free space is Total minus Used, clamped at 0. It is null when either size is
            // missing, and the legend then shows NotProvided.
            double? free = volume.Total is { } total && volume.Used is { } used ? Math.Max(0, total - used) : null;
            Grid legend = new() { VerticalAlignment = VerticalAlignment.Center, Margin = horizontal ? new(20, 0, 0, 0) : new(0, 10, 0, 0) };
            if (horizontal) { legend.RowDefinitions.Add(new()); legend.RowDefinitions.Add(new()); } else { legend.ColumnDefinitions.Add(new()); legend.ColumnDefinitions.Add(new()); }
            // Adds one legend entry with a coloured dot, a label and a size. The column argument
            // becomes the row index when the layout is horizontal and the column index when it is
            // stacked, matching the legend grid's definitions above.
            void Size(string label, double? bytes, Brush dot, int column)
            {
                StackPanel item = new() { Margin = new(0, horizontal ? 5 : 0, 0, 0) };
                StackPanel row = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = horizontal ? HorizontalAlignment.Left : HorizontalAlignment.Center };
                row.Children.Add(new Border { Background = dot, Width = 7, Height = 7, CornerRadius = new(3.5), Margin = new(0, 0, 6, 0) });
                row.Children.Add(Theme.Label(label, 11, Theme.Muted));
                item.Children.Add(row);
                TextBlock value = Theme.Label(StorageBytes(bytes), bytes is null ? 12 : 15);
                value.TextAlignment = horizontal ? TextAlignment.Left : TextAlignment.Center;
                item.Children.Add(value);
                if (horizontal) Grid.SetRow(item, column); else Grid.SetColumn(item, column);
                legend.Children.Add(item);
            }
            Size(DesktopText.Get("StorageVisuals.Used"), volume.Used, accent, 0);
            Size(DesktopText.Get("StorageVisuals.Available"), free, Theme.Line, 1);
            if (horizontal) Grid.SetColumn(legend, 1); else Grid.SetRow(legend, 1);
            visualization.Children.Add(legend);
            content.Children.Add(visualization);
            content.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new(0, 16, 0, 12) });
            TextBlock capacity = Theme.Label($"{FriendlyRaid(volume.Raid)}  ·  {StorageBytes(volume.Total)}", 11, Theme.Muted);
            capacity.TextAlignment = TextAlignment.Center;
            content.Children.Add(capacity);
            string diagnoseText = SpaceDiagnosisText.Get("Title");
            string diagnoseTooltip = SpaceDiagnosisText.Format("OpenForVolume", FriendlyVolume(volume.Name));
            Button diagnose = Theme.Button(diagnoseText, diagnoseTooltip, (_, _) => diagnoseVolume?.Invoke(volume));
            diagnose.IsEnabled = diagnoseVolume is not null;
            diagnose.Margin = new(0, 9, 0, 0);
            diagnose.HorizontalAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetName(diagnose, diagnoseTooltip);
            AutomationProperties.SetAutomationId(diagnose, "SpaceDiagnosisOpen");
            content.Children.Add(diagnose);
            cards.Children.Add(new Border { Child = content, Padding = new(20), Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new(1), CornerRadius = new(18), Margin = new(6, 0, 6, 12) });
        }
        panel.Children.Add(cards);
        // The empty-volume note comes after the empty card grid, so the section still shows its
        // heading.
        if (data.Volumes.Length == 0) panel.Children.Add(Theme.Label(DesktopText.Get("StorageVisuals.NoVolumeData"), 12, Theme.Muted));
        if (data.Pools.Length > 0)
        {
            StackPanel pools = new();
            foreach (Pool pool in data.Pools) pools.Children.Add(Theme.Label(DesktopText.Format("StorageVisuals.PoolSummary", pool.Name, Display.State(pool.State), FriendlyRaid(pool.Raid)), 12, StateBrush(pool.State)));
            panel.Children.Add(Details(DesktopText.Get("StorageVisuals.StoragePools"), pools));
        }
        return new() { Child = panel, Margin = new(0, 0, 0, 16) };
    }

    /// <summary>
    /// Builds the drives section. Drives are grouped by enclosure, a header shows each group's
    /// count, and each drive card shows its temperature, capacity and health. A card becomes a
    /// button when openDisk is supplied, and a collapsible list of models and health follows.
    /// </summary>
    private static Border Disks(Snapshot data, Settings settings, double width, Action<Disk>? openDisk = null)
    {
        StackPanel panel = Section(DesktopText.Get("StorageVisuals.Drives"), DesktopText.Get("StorageVisuals.DriveOverview"));
        if (data.Disks.Length == 0) panel.Children.Add(Theme.Label(DesktopText.Get("StorageVisuals.NoDriveData"), 12, Theme.Muted));
        // The column count comes from the width in steps of 218, clamped to between 1 and 5. For
        // example, width 1000 gives (1000−40)/218 = 4.4, which rounds down to 4, and width 200
        // gives 0, raised to 1.
        int columns = Math.Clamp((int)((width - 40) / 218), 1, 5);
        // Groups appear in the order their first drive appears in the snapshot. An empty Container
        // forms its own group and is labelled as having no enclosure.
        foreach (IGrouping<string, Disk> group in data.Disks.GroupBy(d => d.Container))
        {
            DockPanel header = new() { Margin = new(0, 10, 0, 10) };
            TextBlock count = Theme.Label(DesktopText.Format("StorageVisuals.DriveCount", group.Count()), 11, Theme.Muted); DockPanel.SetDock(count, Dock.Right);
            header.Children.Add(count);
            TextBlock name = Theme.Label(group.Key.Length > 0 ? group.Key : DesktopText.Get("StorageVisuals.NoEnclosure"), 14);
            name.FontWeight = FontWeights.SemiBold; header.Children.Add(name);
            panel.Children.Add(header);
            UniformGrid disks = new() { Columns = columns, Margin = new(-5, 0, -5, 0) };
            // Non-M.2 drives sort first because false orders before true. Next comes the first
            // number in the name, and the full name breaks ties.
            foreach (Disk disk in group.OrderBy(d => IsM2(d.Name)).ThenBy(d => NaturalNumber(d.Name)).ThenBy(d => d.Name))
            {
                // Attention follows the same rule as the home warnings. Healthy additionally
                // requires both the state and SMART to pass Display.Healthy. A drive that is
                // neither, such as one with an empty SMART value, is muted and labelled partially
                // unknown.
                bool needsAttention = disk.Temperature >= settings.DiskTemperatureWarning || (disk.State.Length > 0 && !Display.Healthy(disk.State)) || (disk.Smart.Length > 0 && !Display.Healthy(disk.Smart));
                bool healthy = Display.Healthy(disk.State) && Display.Healthy(disk.Smart);
                Brush accent = needsAttention ? Theme.Warning : healthy ? Theme.Success : Theme.Muted;
                StackPanel content = new();
                DockPanel healthHeader = new();
                Border status = new() { Background = accent, Width = 6, Height = 6, CornerRadius = new(3), Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(status, Dock.Right);
                healthHeader.Children.Add(status);
                TextBlock diskName = Theme.Label(disk.Name, 12);
                diskName.FontWeight = FontWeights.SemiBold;
                healthHeader.Children.Add(diskName);
                content.Children.Add(healthHeader);
                Grid body = new() { Margin = new(0, 10, 0, 8) };
                body.ColumnDefinitions.Add(new() { Width = new(78) });
                body.ColumnDefinitions.Add(new());
                body.Children.Add(new DriveIllustration { IsM2 = IsM2(disk.Name), Accent = accent, Width = 72, Height = 78, HorizontalAlignment = HorizontalAlignment.Left });
                StackPanel readings = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 0, 0) };
                readings.Children.Add(Theme.Label(Display.Temperature(disk.Temperature), 23, needsAttention ? accent : Theme.Text));
                readings.Children.Add(Theme.Label(StorageBytes(disk.Capacity), 11, Theme.Muted));
                Grid.SetColumn(readings, 1);
                body.Children.Add(readings);
                content.Children.Add(body);
                content.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new(0, 0, 0, 9) });
                content.Children.Add(Theme.Label(needsAttention ? DesktopText.Get("StorageVisuals.NeedsAttention") : healthy ? DesktopText.Get("StorageVisuals.SmartNormal") : DesktopText.Get("StorageVisuals.PartiallyUnknown"), 10, accent));
                Border card = new()
                {
                    Child = content,
                    Padding = new(14),
                    Margin = new(5, 0, 5, 10),
                    CornerRadius = new(13),
                    BorderThickness = new(1),
                    BorderBrush = needsAttention ? Theme.Warning : Theme.Line,
                    Background = needsAttention ? Theme.WarningSurface : Theme.Card,
                    ToolTip = DesktopText.Format("StorageVisuals.DriveTooltip", disk.Name, disk.Model, Display.Bytes(disk.Capacity), Display.State(disk.State), Display.State(disk.Smart))
                };
                if (openDisk is not null)
                {
                    content.Children.Add(Theme.Label(DesktopText.Get("StorageVisuals.ShowDrive"), 11, Theme.Accent));
                    // The content panel is detached from the Border before it becomes the Button's
                    // content. A WPF element can have only one logical parent. The Border is then
                    // used only as a source for the padding, margin and colours copied below.
                    card.Child = null;
                    Button detail = Theme.Button("", DesktopText.Format("StorageVisuals.ShowDriveNamed", disk.Name), (_, _) => openDisk(disk));
                    detail.Content = content;
                    detail.Padding = card.Padding;
                    detail.Margin = card.Margin;
                    detail.Background = card.Background;
                    detail.BorderBrush = card.BorderBrush;
                    detail.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    disks.Children.Add(detail);
                }
                else
                {
                    // Without a click target, the plain card gets its tooltip text as its
                    // automation name so screen readers announce the drive details.
                    AutomationProperties.SetName(card, card.ToolTip.ToString());
                    disks.Children.Add(card);
                }
            }
            panel.Children.Add(disks);
        }
        StackPanel details = new();
        // The detail list sorts by container, then M.2 last, then the first number. Unlike the
        // cards, it does not break ties by name.
        foreach (Disk disk in data.Disks.OrderBy(d => d.Container).ThenBy(d => IsM2(d.Name)).ThenBy(d => NaturalNumber(d.Name)))
        {
            StackPanel item = new() { Margin = new(0, 8, 0, 6) };
            item.Children.Add(Row(disk.Name, Display.Temperature(disk.Temperature)));
            item.Children.Add(Theme.Label(disk.Model + " · " + StorageBytes(disk.Capacity), 11, Theme.Muted));
            item.Children.Add(Theme.Label(DesktopText.Format("StorageVisuals.DriveHealth", Display.State(disk.State), Display.State(disk.Smart)), 11, StateBrush(disk.State)));
            details.Children.Add(item);
        }
        panel.Children.Add(Details(DesktopText.Get("StorageVisuals.ModelsCapacityHealth"), details));
        return Surface(panel);
    }

    /// <summary>
    /// Any name starting with "M.2", ignoring case, counts as an M.2 drive for sorting and for the
    /// drive illustration.
    /// </summary>
    private static bool IsM2(string name) => name.StartsWith("M.2", StringComparison.OrdinalIgnoreCase);
}

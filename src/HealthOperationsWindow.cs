/*
 * Shows four health pages for a NAS session in a WPF window: local storage history, a forecast
 * built from that history, backup jobs with a detail and run panel, and UPS status. Page buttons
 * set `page` and call RefreshAsync, which cancels older loads, clears the view, checks session and
 * network, reads data and passes it to a Show method that builds the grid or panel. After every
 * await, Valid discards the result if a newer request, closing, a session change or lost network
 * has made it stale. SelectPage and SelectBackupJob only set state, which the next refresh (such
 * as the Loaded one) applies.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace NasDesk;

public sealed class HealthOperationsWindow : Window
{
    private readonly DsmClient client;
    private readonly Settings settings;
    /// <summary>
    /// Captured once; SameSession compares it by reference with the client's current session, so a
    /// new login object makes the window show the Login text instead of mixing sessions.
    /// </summary>
    private readonly Session? session;
    private readonly Func<bool> networkAvailable;
    private readonly Grid view = new();
    private readonly TextBlock info = Theme.Label("", 13, Theme.Muted);
    private readonly List<Button> pages = [];
    /// <summary>
    /// Cancellation sources for the current page read and the current job detail read; each method
    /// clears its own field only if no newer request replaced it.
    /// </summary>
    private CancellationTokenSource? load;
    private CancellationTokenSource? jobLoad;
    private int page;
    private const int ForecastPage = (int)HealthPage.Forecast;
    /// <summary>
    /// Kept across refreshes so the Backup page reselects the same job after Refresh.
    /// </summary>
    private int? selectedJobId;
    private bool closed;
    /// <summary>
    /// History and Forecast read a local file, so they skip the network check.
    /// </summary>
    private bool UsesLocalHistory => page is (int)HealthPage.History or ForecastPage;

    public HealthOperationsWindow(DsmClient client, Settings settings, Func<bool>? networkAvailable = null)
    {
        this.client = client;
        this.settings = settings;
        // Without a check supplied, the network is treated as always available.
        this.networkAvailable = networkAvailable ?? (() => true);
        session = client?.Session;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T("Window");
        Width = 850;
        Height = 580;
        MinWidth = 360;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(18) };
        var title = Theme.Label(Title, 24);
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        var nav = new WrapPanel { Margin = new(0, 12, 0, 12) };
        foreach (var item in new[] { ("History", (int)HealthPage.History), ("Backup", (int)HealthPage.Backup), ("Ups", (int)HealthPage.Ups), ("Forecast", ForecastPage) })
        {
            var (key, index) = item;
            var button = Theme.Button(T(key), T(key), async (_, _) =>
            {
                page = index;
                await RefreshAsync();
            });
            pages.Add(button);
            nav.Children.Add(button);
        }
        DockPanel.SetDock(nav, Dock.Top);
        root.Children.Add(nav);
        var commands = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) };
        commands.Children.Add(Theme.Button(T("Refresh"), T("Refresh"), async (_, _) => await RefreshAsync()));
        var close = Theme.Button(T("Close"), T("Close"), (_, _) => Close());
        close.IsCancel = true;
        commands.Children.Add(close);
        DockPanel.SetDock(commands, Dock.Bottom);
        root.Children.Add(commands);
        info.Margin = new(0, 2, 0, 10);
        DockPanel.SetDock(info, Dock.Top);
        root.Children.Add(info);
        root.Children.Add(view);
        Content = root;
        Loaded += async (_, _) => await RefreshAsync();
        // Setting `closed` and cancelling both loads lets pending awaits return without writing to
        // the closed window.
        Closed += (_, _) => { closed = true; load?.Cancel(); jobLoad?.Cancel(); };
    }
    /// <summary>
    /// Rejects values outside HealthPage but does not refresh.
    /// </summary>
    public void SelectPage(HealthPage selectedPage)
    {
        if (!Enum.IsDefined(selectedPage))
        {
            throw new ArgumentOutOfRangeException(nameof(selectedPage));
        }
        page = (int)selectedPage;
    }
    public void SelectBackupJob(int jobId)
    {
        selectedJobId = jobId;
        page = (int)HealthPage.Backup;
    }

    private static string T(string key) => HealthOperationsText.Get(key);
    private static string DateText(DateTime? date) => date?.ToString("g", CultureInfo.CurrentCulture) ?? T("Unknown");
    private bool SameSession => session is not null && ReferenceEquals(session, client?.Session);
    /// <summary>
    /// Cancels the previous page and job reads first, so late results from an earlier click fail
    /// Valid and are dropped; the new source is disposed when the method ends.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (closed) { return; }
        load?.Cancel();
        jobLoad?.Cancel();
        using var request = new CancellationTokenSource();
        load = request;
        for (var i = 0; i < pages.Count; i++) { pages[i].FontWeight = i == page ? FontWeights.Bold : FontWeights.Normal; }
        view.Children.Clear();
        info.Text = T("Loading");
        info.Foreground = Theme.Muted;
        try
        {
            // Checked before any read so nothing is shown for a session other than the one the
            // window opened with.
            if (!SameSession) { info.Text = T("Login"); return; }
            if (!UsesLocalHistory && !networkAvailable())
            {
                info.Text = T("Offline");
                return;
            }
            switch (page)
            {
                case (int)HealthPage.History:
                case ForecastPage:
                {
                    var historyFile = StorageHistory.ProfileFile(client, settings);
                    if (historyFile is null)
                    {
                        info.Text = T("Login");
                        return;
                    }
                    // One timestamp is shared by the read and the display so both use the same
                    // reference time.
                    var now = DateTimeOffset.Now;
                    var data = await StorageHistory.ReadAsync(historyFile, now, request.Token);
                    if (!Valid(request)) { return; }
                    if (page == ForecastPage) { ShowForecast(data, now); }
                    else { ShowHistory(data, now); }
                    // Runs after Show, so this warning replaces the hint text.
                    if (StorageHistory.LastWriteFailed(historyFile))
                    {
                        info.Foreground = Theme.Warning;
                        info.Text = T("WriteFailed");
                    }
                    break;
                }
                case (int)HealthPage.Backup:
                    var jobs = await BackupStatusReader.ListAsync(client, request.Token);
                    if (Valid(request)) { ShowJobs(jobs); }
                    break;
                default:
                    var ups = await BackupStatusReader.UpsAsync(client, request.Token);
                    if (Valid(request)) { ShowUps(ups); }
                    break;
            }
        }
        catch (Exception e) when (IsReadFailure(e))
        {
            if (!request.IsCancellationRequested && !closed)
            {
                info.Text = ErrorText(e);
                info.Foreground = Theme.Warning;
            }
        }
        finally
        {
            if (ReferenceEquals(load, request)) { load = null; }
        }
    }
    /// <summary>
    /// Order matters: cancellation or closing returns silently, a changed session clears the view
    /// and shows Login, and lost network clears it only for pages that need the server.
    /// </summary>
    private bool Valid(CancellationTokenSource request)
    {
        if (request.IsCancellationRequested || closed) { return false; }
        if (!SameSession)
        {
            view.Children.Clear();
            info.Text = T("Login");
            return false;
        }
        if (UsesLocalHistory || networkAvailable()) { return true; }
        view.Children.Clear();
        info.Text = T("Offline");
        return false;
    }
    private static bool IsReadFailure(Exception error) => error is
        IOException or InvalidDataException or UnauthorizedAccessException or
        HttpRequestException or JsonException or DsmException or
        OperationCanceledException or NotSupportedException or ObjectDisposedException;
    /// <summary>
    /// Session expiry is tested first, so an expired session shows Login even when its code is 105;
    /// other DSM codes are shown with their number.
    /// </summary>
    private static string ErrorText(Exception e) => e switch
    {
        DsmException dsm when dsm.SessionExpired => T("Login"),
        DsmException { Code: 105 } => T("Denied"),
        DsmException dsm => HealthOperationsText.Format("DsmError", dsm.Code),
        NotSupportedException => T("Unsupported"),
        IOException or JsonException or InvalidDataException => T("DataError"),
        _ => T("ReadError")
    };
    /// <summary>
    /// Columns cannot be sorted, so rows appear in the order they are supplied.
    /// </summary>
    private static DataGrid Table(string caption, params (string Header, string Path, double Width)[] columns)
    {
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
            EnableColumnVirtualization = true, EnableRowVirtualization = true };
        AutomationProperties.SetName(grid, T(caption));
        foreach (var (header, path, width) in columns)
        {
            grid.Columns.Add(new DataGridTextColumn { Header = T(header), Binding = new Binding(path),
                Width = width, CanUserSort = false });
        }
        return grid;
    }
    /// <summary>
    /// Groups points by volume and walks each group in time order; the change is this point's free
    /// space minus the previous point's, e.g. previous total 100 and used 40 (free 60), current
    /// total 100 and used 50 (free 50), giving −10. A volume's first point shows Unknown, and a
    /// time gap shows Gap instead of a difference.
    /// </summary>
    private void ShowHistory(StorageHistoryPoint[] points, DateTimeOffset now)
    {
        info.Text = T(points.Length == 0 ? "NoHistory" : "HistoryHint");
        if (points.Length == 0) { return; }
        var rows = new List<HistoryRow>();
        foreach (var volume in points.GroupBy(p => p.Volume))
        {
            StorageHistoryPoint? previous = null;
            foreach (var point in volume.OrderBy(p => p.Time))
            {
                var free = point.Total - point.Used;
                var change = previous is null ? T("Unknown") : StorageHistory.HasGap(
                    point.Time, previous.Time) ? T("Gap") : FormatChange(free - (previous.Total - previous.Used));
                rows.Add(new(point.Time.LocalDateTime.ToString("g", CultureInfo.CurrentCulture),
                    point.Volume, Display.Bytes(point.Used), Display.Bytes(free), change));
                previous = point;
            }
        }
        // Each group was built oldest first, so reversing puts the newest rows on top, with the
        // volume groups also in reverse order.
        rows.Reverse();
        // Compares now with the time of the first point returned by ReadAsync; if HasGap reports a
        // gap, a stale notice naming that time replaces the hint.
        if (StorageHistory.HasGap(now, points[0].Time))
        {
            info.Text = HealthOperationsText.Format("StaleHistory", points[0].Time.LocalDateTime);
        }
        var grid = Table("History", ("Time", nameof(HistoryRow.Time), 155), ("Volume", nameof(HistoryRow.Volume), 130),
            ("Used", nameof(HistoryRow.Used), 125), ("Free", nameof(HistoryRow.Free), 125),
            ("Change", nameof(HistoryRow.Delta), 160));
        grid.ItemsSource = rows;
        view.Children.Add(grid);
    }
    /// <summary>
    /// Positive values get "+", negative ones a minus sign, zero no sign; the size itself is
    /// formatted from the absolute value.
    /// </summary>
    private static string FormatChange(double bytes) =>
        (bytes > 0 ? "+" : bytes < 0 ? "−" : "") + Display.Bytes(Math.Abs(bytes));
    /// <summary>
    /// The hint names the warning threshold and the forecast window length; with no points only the
    /// NoHistory text is shown.
    /// </summary>
    private void ShowForecast(StorageHistoryPoint[] points, DateTimeOffset now)
    {
        info.Text = points.Length == 0 ? T("NoHistory") :
            HealthOperationsText.Format("ForecastHint", Display.Percent(settings.SpaceWarning), StorageForecast.WindowDays);
        if (points.Length != 0)
        {
            view.Children.Add(StorageForecastView.Build(
                StorageForecast.Calculate(points, now, settings.SpaceWarning), settings.SpaceWarning));
        }
    }
    /// <summary>
    /// Maps DSM result strings to localized text; an empty string becomes Unknown and any
    /// unrecognized value is shown raw through the DsmState format.
    /// </summary>
    private static string Result(string value) => value switch
    {
        "done" or "success" => T("Success"), "fail" or "failed" => T("Failure"), "partial" => T("Partial"),
        "none" => T("NoRun"), "cancel" or "interrupt" => T("Interrupted"), "backingup" => T("Running"),
        "" => T("Unknown"), _ => HealthOperationsText.Format("DsmState", value)
    };
    /// <summary>
    /// The detail pane is docked at the bottom and scrolls past 185 pixels, and the table fills the
    /// remaining space.
    /// </summary>
    private void ShowJobs(BackupJob[] jobs)
    {
        info.Text = T(jobs.Length == 0 ? "NoJobs" : "JobsHint");
        if (jobs.Length == 0) { return; }
        var detailPanel = new DockPanel();
        var details = new StackPanel { Margin = new(0, 10, 0, 0) };
        var detail = Theme.Label("");
        var commands = new ContentControl();
        details.Children.Add(detail);
        details.Children.Add(commands);
        var scrollView = new ScrollViewer { Content = details, MaxHeight = 185,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scrollView, Dock.Bottom);
        detailPanel.Children.Add(scrollView);
        var table = Table("Backup", ("Job", nameof(JobRow.Name), 240),
            ("LastResult", nameof(JobRow.Result), 150), ("LastSuccess", nameof(JobRow.LastSuccess), 190));
        table.ItemsSource = jobs.Select(j => new JobRow(j, j.Name, Result(j.Result), DateText(j.LastSuccess))).ToArray();
        // Attached before SelectedIndex is set below, so the initial selection also loads its
        // details.
        table.SelectionChanged += async (_, _) =>
        {
            if (table.SelectedItem is JobRow row)
            {
                selectedJobId = row.Job.Id;
                await JobDetailsAsync(row.Job, detail, commands);
            }
        };
        detailPanel.Children.Add(table);
        view.Children.Add(detailPanel);
        // Selects the remembered job, or the first one if none is remembered; if the remembered
        // job no longer exists, FindIndex returns −1 and nothing is selected.
        table.SelectedIndex = selectedJobId.HasValue ? Array.FindIndex(jobs, j => j.Id == selectedJobId.Value) : 0;
        if (table.SelectedItem is JobRow selected) { table.ScrollIntoView(selected); }
    }
    /// <summary>
    /// Uses its own cancellation source so switching jobs cancels only the detail read, while
    /// RefreshAsync cancels both reads.
    /// </summary>
    private async Task JobDetailsAsync(BackupJob job, TextBlock detail, ContentControl commands)
    {
        jobLoad?.Cancel();
        using var request = new CancellationTokenSource();
        jobLoad = request;
        detail.Text = T("Loading");
        commands.Content = null;
        try
        {
            // Checked before the read so a session that changed since the table was built loads
            // nothing.
            if (!Valid(request)) { return; }
            var full = await BackupStatusReader.ReadAsync(client, job, request.Token);
            if (!Valid(request)) { return; }
            detail.Text = HealthOperationsText.Format("JobDetails", full.Name, Result(full.Result),
                DateText(full.LastFinish), DateText(full.LastSuccess), DateText(full.Next));
            var historyFile = StorageHistory.ProfileFile(client, settings);
            if (historyFile is not null)
            {
                // The panel gets two live checks. The first is true only while the session
                // matches, the window is open and the network is up. The second is true when there
                // is no pending update or its address parses as an absolute URI different from the
                // client's address.
                commands.Content = new BackupRunPanel(this, client, historyFile, full, () => SameSession && !closed && networkAvailable(),
                    () => settings.PendingUpdate is not { } pending || Uri.TryCreate(
                        pending.Address, UriKind.Absolute, out var pendingAddress) &&
                        pendingAddress != client.Address);
            }
        }
        catch (Exception e) when (IsReadFailure(e))
        {
            if (!request.IsCancellationRequested && !closed) { detail.Text = ErrorText(e); }
        }
        finally
        {
            if (ReferenceEquals(jobLoad, request)) { jobLoad = null; }
        }
    }
    /// <summary>
    /// Only an explicit false for Enabled shows the disabled notice; any other value shows the
    /// status details.
    /// </summary>
    private void ShowUps(UpsStatus ups)
    {
        info.Text = HealthOperationsText.Format("ReadAt", DateTime.Now);
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        if (ups.Enabled == false) { panel.Children.Add(Theme.Label(T("UpsDisabled"), 16)); }
        else
        {
            var state = ups.State.Length > 0 ? ups.State : T("Unknown");
            // Low battery takes priority over on-battery when both flags are set.
            if (ups.LowBattery || ups.OnBattery) { panel.Children.Add(Theme.Label(T(ups.LowBattery ? "BatteryLow" : "OnBattery"), 16, Theme.Warning)); }
            panel.Children.Add(Theme.Label(HealthOperationsText.Format("UpsState", state), 16));
            panel.Children.Add(Theme.Label(ups.Charge is { } c ? HealthOperationsText.Format("UpsCharge", c) : T("NoCharge"),
                14, Theme.Muted));
        }
        view.Children.Add(Theme.Panel(panel));
    }
    /// <summary>
    /// Bound to grid columns by property name through nameof, so renaming a property updates its
    /// column binding too.
    /// </summary>
    private sealed record HistoryRow(string Time, string Volume, string Used, string Free, string Delta);
    private sealed record JobRow(BackupJob Job, string Name, string Result, string LastSuccess);
}

/*
 * Shows a read-only grid of NAS administration rows for one AdministrationPage at a time, and
 * offers container restarts, schedule history, scheduled-task toggling and manual resolution of
 * pending restart receipts. Every request goes through NasAdministration or ScheduleActivation,
 * which share one SessionOperations whose guard throws once the client's session differs from the
 * one captured at construction or the window has closed. The busy flag keeps operations from
 * overlapping, and UpdateButtons recomputes every button from busy, loadedRows, the page, the
 * selected row and the session. Before a restart request a receipt is persisted, and it stays
 * until a later listing shows a newer start time or the user resolves it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.Generic;
using System.IO;
using System.Windows.Automation;

namespace NasDesk;

public sealed partial class NasAdministrationWindow : Window
{
    /// <summary>
    /// ownerSession is captured once, and SameSession compares it by reference, so signing in again
    /// on the same client disables the window even for the same user.
    /// </summary>
    private readonly DsmClient client; private readonly Session? ownerSession; private readonly Settings settings;
    private readonly NasAdministration service;
    private readonly ScheduleActivation activation;
    private readonly WrapPanel navigation = new();
    private readonly DataGrid table = new() { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false, AutoGenerateColumns = false };
    private readonly TextBlock status = Theme.Label("", 12, Theme.Muted);
    private readonly Button refresh; private readonly Button action; private readonly Button resolve;
    private readonly Button schedule; private readonly Button toggleTask;
    /// <summary>
    /// Cancelled and disposed in the Closed handler, which aborts any request still awaiting this
    /// token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// busy is set while any request runs; writing only while a change is in flight, and it blocks
    /// closing; loadedRows is true only after ShowRows has filled the grid; closed is set once the
    /// window has closed.
    /// </summary>
    private AdministrationPage page; private bool busy, writing, closed, loadedRows;

    public NasAdministrationWindow(DsmClient client, Settings settings)
    {
        this.client = client; this.settings = settings; ownerSession = client.Session;
        // Guard handed to SessionOperations: it throws OperationCanceledException carrying the
        // sign-in text when the session no longer matches or the window has closed.
        SessionOperations operations = new(client, () =>
        {
            if (!SameSession || closed) throw new OperationCanceledException(T("SignIn"));
        });
        service = new NasAdministration(operations);
        activation = new(operations);
        SetResourceReference(StyleProperty, typeof(Window)); Title = T("Administration"); Width = 800; Height = 540;
        MinWidth = 370; MinHeight = 320; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new(18) }; Content = root;
        StackPanel tabs = new(); tabs.Children.Add(Theme.Label(Title, 24));
        foreach (AdministrationPage tab in Enum.GetValues<AdministrationPage>())
        {
            // The page changes before the refresh, so UpdateButtons relabels the columns even when
            // RefreshAsync returns early because a request is already running.
            Button button = Theme.Button(T(tab.ToString()), T(tab.ToString()), async (_, _) => { page = tab; await RefreshAsync(); });
            button.Tag = tab; navigation.Children.Add(button);
        }
        // The Shares and user-access buttons open modal dialogs only when idle and on the same
        // session. They have no Tag, so UpdateButtons never bolds them.
        navigation.Children.Add(Theme.Button(T("Shares"), T("Shares"), (_, _) =>
        { if (!busy && SameSession) new ShareAdministrationWindow(client, settings) { Owner = this }.ShowDialog(); }));
        string accessLabel = UserAccessText.Get(nameof(UserAccessWindow.Title));
        navigation.Children.Add(Theme.Button(accessLabel, accessLabel, (_, _) =>
        { if (!busy && SameSession) new UserAccessWindow(client) { Owner = this }.ShowDialog(); }));
        tabs.Children.Add(navigation); DockPanel.SetDock(tabs, Dock.Top); root.Children.Add(tabs);
        StackPanel bottom = new(); bottom.Children.Add(status); WrapPanel buttons = new();
        action = Theme.Button("", "", async (_, _) => await ActAsync()); buttons.Children.Add(action);
        schedule = Theme.Button(ScheduleManagementText.Get(nameof(ScheduleManagementWindow.Title)), ScheduleManagementText.Get(nameof(ScheduleManagementWindow.Title)), async (_, _) => await OpenScheduleAsync()); buttons.Children.Add(schedule);
        toggleTask = Theme.Button("", "", async (_, _) => await ChangeTaskStateAsync()); buttons.Children.Add(toggleTask);
        resolve = Theme.Button(T("Resolve"), T("Resolve"), (_, _) => ResolveManually()); buttons.Children.Add(resolve);
        refresh = Theme.Button(T("Refresh"), T("Refresh"), async (_, _) => await RefreshAsync()); buttons.Children.Add(refresh);
        var close = Theme.Button(T("Close"), T("Close"), (_, _) => Close()); close.IsCancel = true; buttons.Children.Add(close);
        bottom.Children.Add(buttons); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        // UpdateButtons relies on the State column being index 1 and the Detail column index 2;
        // only State gets the converter.
        foreach (var c in new[] { ("Name", "Name"), ("State", "State"), ("Detail", "Detail") })
        {
            DataGridTextColumn column = new() { Header = T(c.Item1) };
            column.Binding = new Binding(c.Item2) { Converter = c.Item1 == "State" ? new AdministrationStateConverter() : null };
            column.Width = new(1, DataGridLengthUnitType.Star); table.Columns.Add(column);
        }
        table.Margin = new(0, 10, 0, 8); table.SelectionChanged += (_, _) => UpdateButtons();
        AutomationProperties.SetName(table, Title); root.Children.Add(table);
        // The start page is the first enum value the service supports. If none is supported,
        // FirstOrDefault yields the enum's default value and RefreshAsync reports NotAdvertised.
        page = Enum.GetValues<AdministrationPage>().FirstOrDefault(service.Supports); UpdateButtons();
        Loaded += async (_, _) => await RefreshAsync();
        // Closing is refused while a change is being written, so the lifetime token is never
        // cancelled halfway through a write.
        Closing += (_, e) => { if (writing) e.Cancel = true; };
        Closed += (_, _) => { closed = true; lifetime.Cancel(); lifetime.Dispose(); };
    }

    /// <summary>
    /// A window opened with no session can never match, so every action stays disabled.
    /// </summary>
    private bool SameSession => ownerSession is not null && ReferenceEquals(ownerSession, client.Session);
    private static string T(string key) => UiText.Get("Ops." + key);
    /// <summary>
    /// Column 1 reads Start on the Calendar page and is hidden on Drive; column 2 is shown only for
    /// Containers, as Image, and for Schedule.
    /// </summary>
    private void UpdateButtons()
    {
        table.Columns[1].Header = T(page == AdministrationPage.Calendar ? "Start" : "State");
        table.Columns[1].Visibility = page == AdministrationPage.Drive ? Visibility.Collapsed : Visibility.Visible;
        table.Columns[2].Header = T(page == AdministrationPage.Containers ? "Image" : "Detail");
        table.Columns[2].Visibility = page is AdministrationPage.Containers or AdministrationPage.Schedule ? Visibility.Visible : Visibility.Collapsed;
        foreach (Button button in navigation.Children.OfType<Button>())
        {
            button.IsEnabled = SameSession && !busy;
            if (button.Tag is AdministrationPage tab) button.FontWeight = tab == page ? FontWeights.SemiBold : FontWeights.Normal;
        }
        refresh.IsEnabled = SameSession && !busy && service.Supports(page);
        AdministrationRow? selected = table.SelectedItem as AdministrationRow;
        schedule.Visibility = page == AdministrationPage.Schedule ? Visibility.Visible : Visibility.Collapsed;
        schedule.IsEnabled = !busy && loadedRows && SameSession && selected is not null;
        toggleTask.Visibility = page == AdministrationPage.Schedule ? Visibility.Visible : Visibility.Collapsed;
        // Toggling needs the activation service to be available and the selected row to carry an
        // Activation.
        toggleTask.IsEnabled = !busy && loadedRows && SameSession && activation.Available && selected?.Activation is not null;
        // The label offers the opposite of the current state; with no selection it reads
        // EnableTask.
        string taskState = selected?.Activation?.Enabled is true ? "DisableTask" : "EnableTask";
        string taskLabel = T(taskState);
        toggleTask.Content = toggleTask.ToolTip = taskLabel;
        AutomationProperties.SetName(toggleTask, taskLabel);
        action.Visibility = page is AdministrationPage.Containers or AdministrationPage.Schedule
            ? Visibility.Visible : Visibility.Collapsed;
        string label = T(page == AdministrationPage.Schedule ? "History" : "Restart");
        action.Content = action.ToolTip = label; AutomationProperties.SetName(action, label);
        // A receipt is looked up only for a selected container. While one exists, Resolve is shown
        // and Restart stays disabled, so a restart with an unconfirmed outcome cannot be repeated.
        ContainerRestartReceipt? receipt = page == AdministrationPage.Containers && selected is not null
            ? Receipt(selected) : null;
        resolve.Visibility = receipt is null ? Visibility.Collapsed : Visibility.Visible;
        resolve.IsEnabled = !busy && SameSession && loadedRows;
        // History needs version 1 of the task scheduler API advertised; Restart needs a
        // restartable container and no pending receipt.
        action.IsEnabled = !busy && loadedRows && SameSession && selected is not null &&
            (page == AdministrationPage.Schedule ? client.Supports("SYNO.Core.TaskScheduler", 1) :
            page == AdministrationPage.Containers && NasAdministration.CanRestart(selected) && receipt is null);
    }
    /// <summary>
    /// Receipts are keyed by the settings store, the client address, the session user and the row
    /// id.
    /// </summary>
    private ContainerRestartReceipt? Receipt(AdministrationRow row) => ownerSession is null ? null :
        ContainerRestartReceipt.Get(settings, client.Address, ownerSession.User, row.Id);
    private async Task OpenScheduleAsync()
    {
        if (!schedule.IsEnabled || !SameSession || table.SelectedItem is not AdministrationRow row) return;
        new ScheduleManagementWindow(client, row) { Owner = this }.ShowDialog();
        // Relists after the dialog closes, because it may have changed the schedule.
        if (!closed && SameSession) await RefreshAsync();
    }
    private async Task ChangeTaskStateAsync()
    {
        // Repeats the enabled checks because the state may have changed since the button was last
        // updated.
        if (!toggleTask.IsEnabled || !SameSession || table.SelectedItem is not AdministrationRow row ||
            row.Activation is not { } target) return;
        string message = UiText.Format(target.Enabled ? "Ops.DisableTaskConfirm" : "Ops.EnableTaskConfirm",
            target.Name, client.Address.Authority + " · " + ownerSession!.User);
        string label = T(target.Enabled ? "DisableTask" : "EnableTask");
        if (MessageBox.Show(this, message, NasDialogContext.Caption(this, label),
                MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel) != MessageBoxResult.OK
            || !SameSession || closed) return;
        // Clearing loadedRows keeps the selection-dependent buttons disabled while the old rows
        // stay visible.
        busy = writing = true; loadedRows = false; UpdateButtons(); status.Text = T("Working");
        try
        {
            IReadOnlyList<AdministrationRow>? rows = await activation.ChangeAsync(target, lifetime.Token);
            // With no rows returned, or with the session changed, the new state is unconfirmed, so
            // no change is recorded.
            if (rows is null || !SameSession) { status.Text = T("TaskStateUnknown"); return; }
            client.ConfirmChange(ownerSession!, "SYNO.Core.TaskScheduler", label);
            ShowRows(rows);
            // Reselects the row whose Activation equals the target with Enabled flipped. If the
            // listing does not show that state, nothing is selected.
            table.SelectedItem = rows.FirstOrDefault(candidate => candidate.Activation == target with { Enabled = !target.Enabled });
            status.Text = UiText.Format("Ops.TaskStateVerified", target.Name);
        }
        catch (Exception exception) when (ScheduleManagement.ExpectedFailure(exception))
        {
            // Maps a DsmException with a nonzero code to its code, an InvalidOperationException to
            // TargetChanged and anything else to TaskStateUnknown. Exceptions that ExpectedFailure
            // rejects are not caught.
            status.Text = exception is DsmException dsm && dsm.Code != 0 ? Error(exception) :
                exception is InvalidOperationException ? T("TargetChanged") : T("TaskStateUnknown");
        }
        finally { busy = writing = false; if (!closed) UpdateButtons(); }
    }
    private async Task ActAsync()
    {
        if (!action.IsEnabled || !SameSession || table.SelectedItem is not AdministrationRow row) return;
        // On the Schedule page the action is History: it fetches the last-run text into the status
        // line and writes nothing.
        if (page == AdministrationPage.Schedule)
        {
            busy = true; UpdateButtons(); status.Text = T("Loading");
            try { string lastRun = await service.LastRunAsync(row.Id, lifetime.Token); if (!closed && SameSession) status.Text = lastRun; }
            catch (Exception exception) when (!closed) { status.Text = Error(exception); }
            catch (Exception) when (closed) { }
            finally { busy = false; if (!closed) UpdateButtons(); }
            return;
        }
        // Non-null here, because the action is enabled only while SameSession holds, and that
        // requires a session.
        string user = ownerSession!.User;
        if (MessageBox.Show(this, UiText.Format("Ops.RestartConfirm", row.Name, client.Address.Authority + " · " + user),
                NasDialogContext.Caption(this, T("Restart")), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation,
                MessageBoxResult.Cancel) != MessageBoxResult.OK || !SameSession || closed) return;
        busy = writing = true; UpdateButtons(); status.Text = T("Working");
        // reserved turns true only once the callback has stored the receipt, and the catch uses it
        // to decide whether there is anything to release.
        bool reserved = false, restarted;
        try
        {
            // The callback passed to RestartAsync writes the receipt for this row and user before
            // recording that it did.
            restarted = await service.RestartAsync(row, lifetime.Token, () =>
            { ContainerRestartReceipt.Reserve(settings, client.Address, user, row); reserved = true; });
        }
        catch (Exception exception)
        {
            // A DSM refusal proves the container was not restarted, so its receipt need not wait.
            if (exception is DsmException { Code: not 0 } && reserved && Receipt(row) is { } refused)
                try { ContainerRestartReceipt.Release(settings, refused); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // IOException or UnauthorizedAccessException means receipt storage failed; an
            // InvalidOperationException shows its own message; everything else goes through Error.
            status.Text = exception is IOException or UnauthorizedAccessException ? T("SaveFailed")
                : exception is InvalidOperationException ? exception.Message : Error(exception);
            return;
        }
        finally { busy = writing = false; if (!closed) UpdateButtons(); }
        // The receipt stays until a listing shows the new start time (ShowRows); until then Resolve is offered.
        await RefreshAsync();
        // When the restart is not confirmed but its receipt survives the refresh, this message
        // replaces the row count.
        if (!restarted && Receipt(row) is not null) status.Text = T("RestartUnknown");
    }
    private void ResolveManually()
    {
        // Only acts when idle, on the same session, with rows loaded and a receipt present for the
        // selected row.
        if (busy || !SameSession || !loadedRows || table.SelectedItem is not AdministrationRow row
            || Receipt(row) is not { } receipt) return;
        // The receipt is fetched again after the prompt, and nothing is released if it changed or
        // vanished while the prompt was open.
        if (MessageBox.Show(this, UiText.Format("Ops.ResolveConfirm", row.Name), NasDialogContext.Caption(
            this, T("Resolve")), MessageBoxButton.OKCancel, MessageBoxImage.Warning,
            MessageBoxResult.Cancel) != MessageBoxResult.OK || !SameSession || closed || Receipt(row) != receipt)
            return;
        // If the release fails, the receipt stays and Resolve remains offered.
        try { ContainerRestartReceipt.Release(settings, receipt); status.Text = T("Resolved"); UpdateButtons(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { status.Text = T("SaveFailed"); }
    }
    private void ShowRows(IReadOnlyList<AdministrationRow> rows)
    {
        table.ItemsSource = rows;
        loadedRows = true;
        // A receipt is released only when the listing shows a strictly later start: a receipt from
        // 10:00 and a start of 10:02 release it and record the change, while an equal start keeps
        // it. An exception from Release reaches the caller's catch.
        if (page == AdministrationPage.Containers)
            foreach (AdministrationRow row in rows)
                if (Receipt(row) is { } receipt && NasAdministration.CanRestart(row) &&
                    row.Started is { } started && started > receipt.Started)
                {
                    ContainerRestartReceipt.Release(settings, receipt);
                    client.ConfirmChange(ownerSession!, "SYNO.Docker.Container", T("Restart"));
                }
        status.Text = rows.Count == 0 ? T("Empty") : UiText.Format("Ops.Rows", rows.Count);
    }
    private async Task RefreshAsync()
    {
        // Does nothing while another request runs or after close.
        if (busy || closed) return;
        loadedRows = false; table.ItemsSource = null;
        // With the session lost or the page unsupported, the grid stays empty and the status says
        // why.
        if (!SameSession || !service.Supports(page)) { status.Text = T(SameSession ? "NotAdvertised" : "SignIn"); UpdateButtons(); return; }
        busy = true; UpdateButtons(); status.Text = T("Loading");
        // Results are dropped if the window closed or the session changed during the await.
        try { IReadOnlyList<AdministrationRow> rows = await service.ListAsync(page, lifetime.Token); if (!closed && SameSession) ShowRows(rows); }
        catch (Exception exception) when (!closed) { status.Text = Error(exception); }
        catch (Exception) when (closed) { }
        finally { busy = false; if (!closed) UpdateButtons(); }
    }
    /// <summary>
    /// A DsmException with code 0 counts as a generic read failure.
    /// </summary>
    private static string Error(Exception e) => e is DsmException d && d.Code != 0 ? UiText.Format("Ops.DsmError", d.Code) : T("ReadFailed");
}

/*
 * Shows the NAS shares in a WPF window, with details for the selected one, and offers refresh,
 * share-management and group-membership dialogs, plus two actions that resolve a share to a local
 * path to inspect access or open its Windows properties dialog. Refresh, inspect and properties
 * run through RunAsync, which sets the busy flag, disables controls and turns failures into status
 * text. The session is captured at construction, and Current compares it with client.Session, so
 * work is refused or reported as a session error once the client has moved to another session.
 * Closing the window cancels the lifetime token, and any exception thrown after that is swallowed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace NasDesk;

public sealed class ShareAdministrationWindow : Window
{
    private readonly DsmClient client;
    private readonly Settings settings;
    /// <summary>
    /// Captured once; Current treats the window as stale as soon as client.Session differs from
    /// this reference.
    /// </summary>
    private readonly Session session;
    private readonly ShareAdministration service;
    /// <summary>
    /// RunAsync takes its token from here; the Closed handler cancels and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly ListBox shares = new()
    {
        DisplayMemberPath = "Name", Background = Theme.Card, Foreground = Theme.Text,
        BorderBrush = Theme.Line, Margin = new Thickness(0, 0, 14, 0)
    };
    private readonly TextBlock details = Theme.Label(""), access = Theme.Label(""), status = Theme.Label("", 13, Theme.Muted);
    private readonly Button reload, inspect, properties, manage, membership;
    /// <summary>
    /// True while RunAsync is running; it blocks a second run and disables the buttons and the
    /// share list.
    /// </summary>
    private bool busy;

    public ShareAdministrationWindow(DsmClient client, Settings settings)
    {
        this.client = client;
        this.settings = settings;
        session = client.Session;
        // The service receives the Current check as a delegate rather than a fixed session.
        service = new ShareAdministration(client, Current);
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T("Title"); WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Width = Math.Min(800, SystemParameters.WorkArea.Width); Height = Math.Min(620, SystemParameters.WorkArea.Height);
        var root = new DockPanel { Margin = new Thickness(18) };
        var title = Theme.Label(T("Title"), 23);
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        var controls = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        controls.Children.Add(status);
        var buttons = new WrapPanel();
        reload = Theme.Button(T("Refresh"), T("Refresh"), async (_, _) => await RefreshAsync());
        inspect = Theme.Button(T("Inspect"), T("Inspect"), async (_, _) => await WindowsAsync(false));
        properties = Theme.Button(T("Properties"), T("Properties"), async (_, _) => await WindowsAsync(true));
        manage = Theme.Button(ShareManagementText.Get("Manage"), ShareManagementText.Get("Manage"), async (_, _) =>
        {
            // This handler does not go through RunAsync, so it checks busy and the session itself,
            // and it refreshes after the dialog only if the session is still the same.
            if (busy || !Current()) return;
            new ShareManagementWindow(client, (shares.SelectedItem as ShareAdministrationItem)?.Name) { Owner = this }.ShowDialog();
            if (Current()) await RefreshAsync();
        });
        membership = Theme.Button(ShareManagementText.Get("Membership"), ShareManagementText.Get("Membership"), (_, _) =>
        { if (Current() && !busy) new GroupMembershipWindow(client) { Owner = this }.ShowDialog(); });
        var close = Theme.Button(T("Close"), T("Close"), (_, _) => Close()); close.IsCancel = true;
        foreach (var button in new[] { manage, membership, reload, inspect, properties, close })
        {
            button.Margin = new Thickness(0, 4, 6, 0);
            buttons.Children.Add(button);
        }
        controls.Children.Add(buttons);
        DockPanel.SetDock(controls, Dock.Bottom);
        root.Children.Add(controls);
        var content = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        System.Windows.Automation.AutomationProperties.SetName(shares, T("Title"));
        content.Children.Add(shares);
        var detailsPanel = new StackPanel();
        detailsPanel.Children.Add(details);
        var guide = Theme.Label(T("Guide"), 13, Theme.Muted);
        guide.Margin = new Thickness(0, 12, 0, 8);
        detailsPanel.Children.Add(guide);
        detailsPanel.Children.Add(access);
        var scroller = new ScrollViewer { Content = detailsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroller, 1);
        content.Children.Add(scroller);
        root.Children.Add(content);
        Content = root;
        shares.SelectionChanged += (_, _) => RenderSelection();
        // The first load waits until the window is loaded.
        Loaded += async (_, _) => await RefreshAsync();
        // Cancel comes before Dispose, so a pending RunAsync sees a cancelled token, skips its
        // error text and does not call SetEnabled.
        Closed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
        SetEnabled();
    }

    private static string T(string key) => ShareAdministrationText.Get(key);
    private static string F(string key, params object?[] args) => ShareAdministrationText.Format(key, args);
    /// <summary>
    /// Tri-state: null shows Unknown, not Denied.
    /// </summary>
    private static string Flag(bool? value) => value == true ? T("Allowed") : value == false ? T("Denied") : T("Unknown");
    /// <summary>
    /// A null session never counts as current, so every action stays disabled.
    /// </summary>
    private bool Current() => session is not null && session == client.Session;
    private void SetEnabled()
    {
        reload.IsEnabled = shares.IsEnabled = !busy && Current();
        // Manage needs version 1 of either the Share or the Group API, while membership needs both
        // Group and Group.Member.
        manage.IsEnabled = !busy && Current() && (client.Supports("SYNO.Core.Share", 1) || client.Supports("SYNO.Core.Group", 1));
        membership.IsEnabled = !busy && Current() && client.Supports("SYNO.Core.Group", 1) && client.Supports("SYNO.Core.Group.Member", 1);
        // Inspect and properties act on one share, so they stay off until an item is selected.
        inspect.IsEnabled = properties.IsEnabled = !busy && Current() && shares.SelectedItem is ShareAdministrationItem;
    }

    private void RenderSelection()
    {
        access.Text = ""; status.Text = "";
        if (shares.SelectedItem is not ShareAdministrationItem item) details.Text = "";
        else
        {
            // Any other value, including null, shows Unknown.
            var right = item.ShareRight switch { "RW" => T("ReadWrite"), "RO" => T("ReadOnly"), _ => T("Unknown") };
            var security = item.AclMode == true ? "Windows ACL" : item.AclMode == false ? "POSIX" : T("Unknown");
            // The empty string gives a blank line that separates the share properties from the
            // account line and the four permission flags.
            details.Text = string.Join(Environment.NewLine, item.Path,
                F("Field", T("Owner"), item.Owner.Length > 0 ? item.Owner : T("Unknown")),
                F("Field", T("Group"), item.Group.Length > 0 ? item.Group : T("Unknown")),
                F("Field", T("Mode"), security), F("Field", T("ShareRight"), right), "",
                F("DsmAccount", session?.User), F("Field", T("List"), Flag(item.Read)),
                F("Field", T("CreateFile"), Flag(item.Write)), F("Field", T("CreateFolder"), Flag(item.Append)),
                F("Field", T("Delete"), Flag(item.Delete)));
        }
        // Runs on every selection change, so inspect and properties follow the selection.
        SetEnabled();
    }

    private async Task RefreshAsync()
    {
        // Read before the list is cleared so the same share can be selected again after reload. It
        // is matched by Path; if that share is gone, the first item is chosen, and an empty list
        // leaves nothing selected and shows NoShares.
        var previous = (shares.SelectedItem as ShareAdministrationItem)?.Path;
        await RunAsync(async ct =>
        {
            // Clearing the source first removes the old items and selection while the load is in
            // progress.
            shares.ItemsSource = null;
            var loaded = await service.LoadAsync(ct);
            // Stops here if the window closed during the load, so the controls are not updated.
            ct.ThrowIfCancellationRequested();
            shares.ItemsSource = loaded;
            shares.SelectedItem = loaded.FirstOrDefault(item => item.Path == previous) ?? loaded.FirstOrDefault();
            status.Text = loaded.Count == 0 ? T("NoShares") : "";
        });
    }

    private async Task WindowsAsync(bool showProperties)
    {
        if (shares.SelectedItem is not ShareAdministrationItem item) return;
        await RunAsync(async ct =>
        {
            access.Text = "";
            // An empty mappings setting selects automatic resolution from the share path and name;
            // otherwise the configured mappings are used.
            var path = string.IsNullOrWhiteSpace(settings.LocalShareMappings)
                ? await LocalFileAccess.ResolveAutomaticAsync(
                    item.Path, client.Address,
                    new Dictionary<string, string> { [item.Path] = item.Name }, ct,
                    settings.LocalFileHost, settings.LocalFileHostAddress, null)
                : await LocalFileAccess.ResolveMappedAsync(
                    item.Path, settings.LocalShareMappings, client.Address,
                    settings.LocalShareAddress, ct);
            ct.ThrowIfCancellationRequested();
            // The session can change during the await, so it is checked again before any local
            // action.
            if (!Current()) throw new InvalidOperationException(T("Session"));
            if (showProperties)
            {
                // The window handle lets the native properties dialog be tied to this window.
                await ShareAdministrationWindows.ShowPropertiesAsync(new WindowInteropHelper(this).Handle, path, ct);
                ct.ThrowIfCancellationRequested();
                status.Text = F("Opened", path);
            }
            else
            {
                var result = await ShareAdministrationWindows.InspectAsync(path, ct);
                ct.ThrowIfCancellationRequested();
                // Checked again because the session may have changed while the inspection ran.
                if (!Current()) throw new InvalidOperationException(T("Session"));
                access.Text = result; status.Text = "";
            }
        });
    }

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A call made while another is running returns without doing anything.
        if (busy) return;
        // Taken before any await, so the catch filters test the same token that was passed to the
        // action.
        var ct = lifetime.Token;
        busy = true; SetEnabled();
        status.Text = T("Working"); status.Foreground = Theme.Muted;
        try
        {
            // Goes to the catch below, which reports the Session message.
            if (!Current()) throw new InvalidOperationException(T("Session"));
            await action(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // If the session changed, the list is emptied so that shares from the old session are
            // not left on screen.
            if (!Current())
            {
                shares.ItemsSource = null;
                status.Text = T("Session");
            }
            else
            {
                // Maps the error to text. For example, a DsmException with a null DetailCode
                // reports Code, and exceptions not listed show the generic Failed text.
                status.Text = ex switch
                {
                    DsmException error => F("DsmError", error.DetailCode ?? error.Code),
                    System.ComponentModel.Win32Exception windows => F("WindowsError", windows.NativeErrorCode, windows.Message),
                    UnauthorizedAccessException => T("AccessDenied"),
                    IOException or InvalidDataException or InvalidOperationException or NotSupportedException => ex.Message,
                    _ => T("Failed"),
                };
            }
            status.Foreground = Theme.Warning;
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        finally
        {
            busy = false;
            // After the window closes, the controls are left as they are.
            if (!ct.IsCancellationRequested) SetEnabled();
        }
    }
}

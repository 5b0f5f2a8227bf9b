using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>Shows what one local user may do on the NAS: the user's groups, the administration roles
/// granted to the user or those groups, and the user's access to each shared folder.</summary>
public sealed class UserAccessWindow : Window
{
    private readonly DsmClient client;
    private readonly Session? session;
    private readonly UserAccessReader reader;
    private readonly CancellationTokenSource lifetime = new();
    private readonly ComboBox users = new() { MinHeight = 30 };
    private readonly TextBlock details = Theme.Label("", 13);
    private readonly TextBlock status = Theme.Label("", 13, Theme.Muted);
    private readonly Button refresh;
    private bool busy, closed;

    public UserAccessWindow(DsmClient client)
    {
        this.client = client;
        session = client.Session;
        // The check throws cancellation once the window closes or the client's session is
        // replaced, so answers from an old session are discarded.
        reader = new(new SessionOperations(client, () => { if (!Current) throw new OperationCanceledException(); }), client.UsesJsonArguments);
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T(nameof(Title));
        Width = Math.Min(560, SystemParameters.WorkArea.Width);
        Height = Math.Min(600, SystemParameters.WorkArea.Height);
        MinWidth = 340; MinHeight = 320; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(18) };
        Content = root;
        var header = new StackPanel();
        header.Children.Add(Theme.Label(Title, 23));
        var label = Theme.Label(ShareManagementText.Get("User"), 13, Theme.Muted);
        label.Margin = new(0, 8, 0, 3);
        AutomationProperties.SetLabeledBy(users, label);
        header.Children.Add(label);
        header.Children.Add(users);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new StackPanel();
        footer.Children.Add(status);
        var actions = new WrapPanel();
        refresh = Theme.Button(ShareManagementText.Get("Refresh"), ShareManagementText.Get("Refresh"), async (_, _) => await LoadAsync());
        var close = Theme.Button(ShareManagementText.Get("Close"), ShareManagementText.Get("Close"), (_, _) => Close());
        close.IsCancel = true;
        foreach (var button in new[] { refresh, close })
        {
            button.Margin = new(0, 5, 6, 0);
            actions.Children.Add(button);
        }
        footer.Children.Add(actions);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        details.TextWrapping = TextWrapping.Wrap;
        details.Margin = new(0, 12, 0, 8);
        root.Children.Add(new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Selection changes made while loading are ignored; LoadAsync reads the selected user
        // itself.
        users.SelectionChanged += async (_, _) => { if (!busy) await ShowUserAsync(); };
        Loaded += async (_, _) => await LoadAsync();
        // closed is set before cancelling, so RunAsync's pending handlers skip touching the
        // controls.
        Closed += (_, _) => { closed = true; lifetime.Cancel(); lifetime.Dispose(); };
    }

    private static string T(string key) => UserAccessText.Get(key);
    private bool Current => !closed && session != null && ReferenceEquals(client.Session, session);

    private static string Right(ShareRight? right) => right is { } known ? ShareManagementText.Get(known.ToString()) : T("Unknown");

    private async Task LoadAsync() => await RunAsync(async ct =>
    {
        var previous = users.SelectedItem as string;
        users.ItemsSource = null;
        var loaded = await reader.UsersAsync(ct);
        users.ItemsSource = loaded;
        // Keeps the previous user if still listed, using a case-sensitive match; otherwise selects
        // the first, or none when the list is empty.
        users.SelectedItem = loaded.FirstOrDefault(name => name == previous) ?? loaded.FirstOrDefault();
        await ReadUserAsync(ct);
    });

    private async Task ShowUserAsync() => await RunAsync(ReadUserAsync);

    private async Task ReadUserAsync(CancellationToken ct)
    {
        details.Text = "";
        if (users.SelectedItem is not string user) return;
        var groups = await reader.GroupsAsync(user, ct);
        var grants = await reader.RolesAsync(user, groups, ct);
        // The role catalog is fetched only when there is something to label.
        var catalog = grants.Length > 0 ? await reader.RoleCatalogAsync(ct) : new Dictionary<string, UserRoleInfo>();
        var shares = await reader.SharesAsync(user, ct);
        var lines = new List<string> { UserAccessText.Format("Groups", groups.Length > 0 ? string.Join(", ", groups) : T("None")), "", T("Roles") };
        foreach (var grant in grants)
        {
            // Catalog entries always carry a title or description, so the fallback is non-null.
            // Role IDs missing from the catalog are shown raw.
            string role = catalog.TryGetValue(grant.RoleId, out var info) ? info.Title ?? info.Description! : grant.RoleId;
            lines.Add(grant.Group is null ? role : UserAccessText.Format("RoleThroughGroup", role, grant.Group));
        }
        if (grants.Length == 0) lines.Add(T("NoRoles"));
        lines.Add("");
        lines.Add(T("Shares"));
        lines.AddRange(shares.Select(share => UserAccessText.Format("Share", share.Name, Right(share.Direct), Right(share.Inherited))));
        details.Text = string.Join(Environment.NewLine, lines);
    }

    private async Task RunAsync(Func<CancellationToken, Task> read)
    {
        // Overlapping loads are dropped rather than queued.
        if (busy || closed) return;
        busy = true;
        users.IsEnabled = refresh.IsEnabled = false;
        status.Text = ShareManagementText.Get("Loading");
        try
        {
            await read(lifetime.Token);
            status.Text = "";
        }
        catch (Exception ex) when (!closed)
        {
            details.Text = "";
            // After a session change, the session message replaces whatever error the read
            // produced.
            status.Text = !Current ? ShareManagementText.Get("Session") : ex switch
            {
                DsmException { Code: not 0 } d => ShareManagementText.Format("DsmError", d.DetailCode ?? d.Code),
                InvalidDataException or NotSupportedException => ex.Message,
                _ => ShareManagementText.Get("Failed"),
            };
        }
        catch (Exception) when (closed) { }
        finally
        {
            busy = false;
            // Controls stay disabled once the session is no longer current.
            if (!closed) users.IsEnabled = refresh.IsEnabled = Current;
        }
    }
}

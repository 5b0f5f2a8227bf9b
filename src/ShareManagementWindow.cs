/*
 * Provides a dialog for three actions: creating a share, creating a group, or changing one
 * principal's right on an existing share. Each action goes through a ShareManagement service tied
 * to the client session captured at construction. Choosing a page rebuilds the field panel, and
 * LoadAsync then fetches what that page needs: volumes, groups, or shares followed by their
 * per-principal assignments. UpdateEnabled gates the submit button on session currency, the busy
 * and ready flags, and per-page input checks. ApplyAsync asks for confirmation, performs the write
 * while closing is blocked, reports the outcome, and rebinds assignments after an access change.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

public sealed class ShareManagementWindow : Window
{
    /// <summary>
    /// Values fill the action selector in declaration order, so NewShare at index 0 is the page
    /// shown first.
    /// </summary>
    private enum Page
    {
        NewShare,
        NewGroup,
        Access
    }

    private readonly DsmClient client;
    /// <summary>
    /// Every check compares the client's current session with this captured one, so a logout or
    /// re-login while the dialog is open disables it instead of acting under another session.
    /// </summary>
    private readonly Session? ownerSession;
    private readonly ShareManagement service;
    private readonly string? preferredShare;
    /// <summary>
    /// Cancelled and disposed when the window closes, so pending loads and writes see a cancelled
    /// token.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource lifetime = new();
    private readonly ComboBox page = new();
    private readonly ComboBox volumes = new();
    private readonly ComboBox shares = new();
    private readonly ComboBox kind = new();
    private readonly ComboBox principal = new();
    private readonly ComboBox desired = new();
    private readonly TextBox name = new();
    private readonly TextBlock currentRight = Theme.Label("", 13, Theme.Muted);
    private readonly TextBlock status = Theme.Label("", 13, Theme.Muted);
    private readonly StackPanel fields = new();
    private readonly Button submit;
    private readonly Button refresh;
    /// <summary>
    /// Set while any load or write runs; the selection handlers skip reloading while it is set, so
    /// ItemsSource changes made during a load do not start nested loads.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True only during the write in ApplyAsync; the Closing handler refuses to close while it is
    /// set.
    /// </summary>
    private bool writing;
    /// <summary>
    /// True once the current page's data loaded without error; submit stays disabled until then.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set in Closed so async continuations that finish later stop updating the UI.
    /// </summary>
    private bool closed;

    public ShareManagementWindow(DsmClient client, string? preferredShare = null)
    {
        this.client = client;
        ownerSession = client.Session;
        this.preferredShare = preferredShare;
        // The service is handed RequireSession, so it uses the same session-currency rule as the
        // window.
        service = new ShareManagement(new SessionOperations(client, RequireSession));
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T("Manage");
        // Capped to the work area so the window fits on small screens.
        Width = Math.Min(570, SystemParameters.WorkArea.Width);
        Height = Math.Min(600, SystemParameters.WorkArea.Height);
        MinWidth = 340;
        MinHeight = 320;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var heading = Theme.Label(Title, 23);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);

        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(status);
        var actions = new WrapPanel();
        footer.Children.Add(actions);
        submit = Theme.Button(T("Review"), T("Review"), async (_, _) => await ApplyAsync());
        refresh = Theme.Button(T("Refresh"), T("Refresh"), async (_, _) => await LoadAsync());
        var close = Theme.Button(T("Close"), T("Close"), (_, _) => Close());
        close.IsCancel = true;
        foreach (var button in new Button[] { submit, refresh, close })
        {
            button.Margin = new Thickness(0, 4, 6, 0);
            actions.Children.Add(button);
        }

        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var content = new StackPanel();
        AddField(content, "Action", page);
        content.Children.Add(fields);
        root.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        foreach (Page value in Enum.GetValues<Page>())
            page.Items.Add(Option(value, T(value.ToString())));
        foreach (SharePrincipal value in Enum.GetValues<SharePrincipal>())
            kind.Items.Add(Option(value, T(value.ToString())));
        foreach (var value in new[] { ShareRight.ReadOnly, ShareRight.ReadWrite, ShareRight.Deny, ShareRight.Unassigned })
            desired.Items.Add(Option(value, T(value.ToString())));
        // These initial selections are made before any SelectionChanged handler is attached, so
        // they trigger no load; the first load comes from Loaded.
        page.SelectedIndex = 0;
        kind.SelectedIndex = 0;
        shares.DisplayMemberPath = "Name";
        principal.DisplayMemberPath = "Name";
        Fields();
        UpdateEnabled();

        page.SelectionChanged += async (_, _) =>
        {
            if (!busy)
            {
                Fields();
                await LoadAsync();
            }
        };
        shares.SelectionChanged += async (_, _) =>
        {
            if (!busy) await LoadAssignmentsAsync();
        };
        kind.SelectionChanged += async (_, _) =>
        {
            if (!busy) await LoadAssignmentsAsync();
        };
        // Clearing the desired right stops a choice made for one principal from carrying over to
        // the next.
        principal.SelectionChanged += (_, _) =>
        {
            desired.SelectedIndex = -1;
            ShowRight();
            UpdateEnabled();
        };
        desired.SelectionChanged += (_, _) => UpdateEnabled();
        name.TextChanged += (_, _) => UpdateEnabled();
        volumes.SelectionChanged += (_, _) => UpdateEnabled();
        Loaded += async (_, _) => await LoadAsync();
        Closing += (_, e) =>
        {
            // Cancelling close mid-write keeps the token and UI alive until the outcome is
            // reported.
            if (writing) e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            closed = true;
            // Cancel comes before Dispose so awaiting operations observe cancellation rather than
            // a disposed source.
            lifetime.Cancel();
            lifetime.Dispose();
        };
    }

    private static string T(string key)
    {
        return ShareManagementText.Get(key, null);
    }

    private static string F(string key, params object[] args)
    {
        return ShareManagementText.Format(key, args);
    }

    /// <summary>
    /// False after close, when the client had no session at construction, or once the client's
    /// session differs from the captured one.
    /// </summary>
    private bool Current => !closed && ownerSession is not null && client.Session == ownerSession;

    private void RequireSession()
    {
        // The catch blocks show the session message instead of the exception text because Current
        // is false by then.
        if (!Current) throw new OperationCanceledException(T("Session"));
    }

    private static ComboBoxItem Option(object value, string label)
    {
        return new ComboBoxItem { Tag = value, Content = label };
    }

    private static void AddField(Panel parent, string key, Control input)
    {
        var label = Theme.Label(T(key), 13, Theme.Muted);
        label.Margin = new Thickness(0, 10, 0, 3);
        AutomationProperties.SetName(input, T(key));
        input.MinHeight = 30;
        input.HorizontalContentAlignment = HorizontalAlignment.Left;
        parent.Children.Add(label);
        parent.Children.Add(input);
    }

    /// <summary>
    /// Mode and Kind cast without null checks; both selectors get index 0 in the constructor and
    /// are never cleared. Desired is null whenever the desired selector has no selection.
    /// </summary>
    private Page Mode => (Page)(((ComboBoxItem)page.SelectedItem).Tag);
    private SharePrincipal Kind => (SharePrincipal)(((ComboBoxItem)kind.SelectedItem).Tag);
    private ShareRight? Desired => (desired.SelectedItem as ComboBoxItem)?.Tag as ShareRight?;

    private void Fields()
    {
        fields.Children.Clear();
        // The name is cleared on every page switch, so text typed for a share cannot be submitted
        // as a group name.
        name.Clear();
        switch (Mode)
        {
            case Page.NewShare:
            case Page.NewGroup:
                name.MaxLength = 64;
                AddField(fields, "Name", name);
                if (Mode == Page.NewShare) AddField(fields, "Volume", volumes);
                break;
            default:
                AddField(fields, "Share", shares);
                AddField(fields, "PrincipalType", kind);
                AddField(fields, "Principal", principal);
                fields.Children.Add(currentRight);
                AddField(fields, "Desired", desired);
                break;
        }
    }

    private void ShowRight()
    {
        currentRight.Text = principal.SelectedItem is ShareAssignment assignment
            ? F("Current", T(assignment.Right.ToString()))
            : "";
    }

    private void UpdateEnabled()
    {
        var enabled = Current && !busy;
        fields.IsEnabled = page.IsEnabled = refresh.IsEnabled = enabled;
        // On the access page the desired right must differ from the current one and the current
        // right must not be Custom. For example, current ReadOnly with desired ReadOnly leaves
        // submit disabled, and desired ReadWrite enables it.
        submit.IsEnabled = enabled && ready && Mode switch
        {
            Page.NewShare => ShareManagement.ValidNewName(name.Text, true) && volumes.SelectedItem is string,
            Page.NewGroup => ShareManagement.ValidNewName(name.Text, false),
            _ => shares.SelectedItem is ManagedShare { Uuid.Length: > 0 } &&
                principal.SelectedItem is ShareAssignment assignment &&
                assignment.Right != ShareRight.Custom &&
                Desired.HasValue && assignment.Right != Desired.Value
        };
    }

    private void Report(string message, bool warning = false)
    {
        status.Foreground = warning ? Theme.Warning : Theme.Muted;
        status.Text = message;
    }

    private static string Error(Exception error)
    {
        // A DsmException with a nonzero code shows its DetailCode, or the Code when DetailCode is
        // null. The listed exception types show their own message, and anything else, cancellation
        // included, gets the generic failure text.
        return error switch
        {
            DsmException { Code: not 0 } failure => F("DsmError", failure.DetailCode ?? failure.Code),
            NotSupportedException or ArgumentException or InvalidOperationException or InvalidDataException => error.Message,
            _ => T("Failed")
        };
    }

    private async Task LoadAsync()
    {
        if (busy || closed) return;
        busy = true;
        ready = false;
        UpdateEnabled();
        Report(T("Loading"));
        try
        {
            var ct = lifetime.Token;
            RequireSession();
            if (Mode == Page.NewShare)
            {
                var prior = volumes.SelectedItem as string;
                var items = await service.VolumesAsync(ct);
                volumes.ItemsSource = items;
                // Keeps the earlier volume if it is still listed; otherwise one is chosen
                // automatically only when exactly one exists. For example, two volumes and no
                // surviving prior selection leave nothing selected.
                volumes.SelectedItem = items.Contains(prior) ? prior
                    : items.Length == 1 ? items[0] : null;
                Report(items.Length == 0 ? T("NoVolume")
                    : T("ShareDefaults"));
                ready = items.Length > 0;
                return;
            }
            if (Mode == Page.NewGroup)
            {
                // The page becomes ready once this lookup completes without throwing.
                await service.GroupsAsync(ct);
                ready = true;
                Report(T("GroupHelp"));
                return;
            }

            // Thrown here so Error reports the localized message for unsupported servers.
            if (!service.RightsSupported) throw new NotSupportedException(T("Unsupported"));
            // Keeps the previously selected share across refreshes; on the first load, when
            // nothing is selected, the constructor's preferred share is tried.
            var previous = (shares.SelectedItem as ManagedShare)?.Name ?? preferredShare;
            // Shares with an empty Uuid are dropped, matching the Uuid requirement in
            // UpdateEnabled.
            var available = (await service.SharesAsync(ct)).Where(s => s.Uuid.Length > 0).ToArray();
            shares.ItemsSource = available;
            shares.SelectedItem = available.FirstOrDefault(s => s.Name == previous) ?? available.FirstOrDefault();
            await BindAssignmentsAsync(ct);
        }
        catch (Exception error)
        {
            // After close the window is gone, so the error is dropped rather than shown.
            if (!closed)
            {
                Report(Current ? Error(error) : T("Session"), true);
            }
        }
        finally
        {
            busy = false;
            if (!closed) UpdateEnabled();
        }
    }

    private async Task LoadAssignmentsAsync()
    {
        if (busy || closed) return;
        busy = true;
        ready = false;
        UpdateEnabled();
        try
        {
            Report(T("Loading"));
            await BindAssignmentsAsync(lifetime.Token);
        }
        catch (Exception error)
        {
            if (!closed)
            {
                Report(Current ? Error(error) : T("Session"), true);
            }
        }
        finally
        {
            busy = false;
            if (!closed) UpdateEnabled();
        }
    }

    private async Task BindAssignmentsAsync(System.Threading.CancellationToken ct)
    {
        // Clears the principals first, so a failed fetch does not leave the previous share's
        // assignments on screen.
        principal.ItemsSource = null;
        desired.SelectedIndex = -1;
        if (shares.SelectedItem is not ManagedShare selected)
        {
            Report(T("NoShare"));
            return;
        }
        var assignments = await service.AssignmentsAsync(selected, Kind, ct);
        principal.ItemsSource = assignments;
        // No principal is preselected, so the user must pick one before a desired right applies.
        principal.SelectedIndex = -1;
        Report(assignments.Length > 0 ? T("AccessHelp") : T("NoIdentity"));
        ready = true;
    }

    private async Task ApplyAsync()
    {
        // Guards against a second click arriving after a load has started but before the button is
        // disabled.
        if (!submit.IsEnabled || busy) return;
        // Inputs are captured before the modal prompt, so the write uses exactly what the
        // confirmation described.
        var mode = Mode;
        var target = name.Text;
        var volume = volumes.SelectedItem as string;
        var folder = shares.SelectedItem as ManagedShare;
        var who = principal.SelectedItem as ShareAssignment;
        var rights = Desired;
        var principalKind = Kind;
        var details = mode switch
        {
            Page.NewShare => F("ConfirmShare", target, volume),
            Page.NewGroup => F("ConfirmGroup", target),
            _ => F("ConfirmRight", folder!.Name, T(principalKind.ToString()),
                who!.Name, T(who.Right.ToString()), T(rights!.Value.ToString()))
        };
        var message = F("Context", client.Address.Authority, ownerSession!.User, details);
        // No is the default answer. Current is checked again because the session may change while
        // the prompt is open.
        if (MessageBox.Show(this, message, T(mode.ToString()), MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes || !Current)
        {
            return;
        }

        busy = writing = true;
        ready = false;
        UpdateEnabled();
        Report(T("Working"));
        try
        {
            var ct = lifetime.Token;
            var applied = mode switch
            {
                Page.NewShare => await service.CreateShareAsync(target, volume, ct),
                Page.NewGroup => await service.CreateGroupAsync(target, ct),
                _ => await service.SetRightAsync(folder!, principalKind, who!, rights!.Value, ct)
            };
            // A false result or a lost session leaves the outcome unconfirmed, so a warning is
            // shown instead of success.
            if (applied && Current)
            {
                client.ConfirmChange(ownerSession!,
                    mode == Page.NewShare ? "SYNO.Core.Share" :
                    mode == Page.NewGroup ? "SYNO.Core.Group" : "SYNO.Core.Share.Permission",
                    T(mode.ToString()));
                // An access change rebinds assignments so the list shows the new right; the create
                // pages clear the name so the same name is not resubmitted.
                if (mode == Page.Access)
                    await BindAssignmentsAsync(ct);
                else
                    name.Clear();
                ready = true;
                Report(F("Verified", mode == Page.Access ? folder!.Name + " · " + who!.Name : target));
            }
            else
            {
                Report(T("Unknown"), true);
            }
        }
        catch (Exception error)
        {
            // After a lost session this shows the unknown-outcome text, not the session text used
            // by loads, because the write may already have been sent.
            Report(Current ? Error(error) : T("Unknown"), true);
        }
        finally
        {
            busy = writing = false;
            if (!closed) UpdateEnabled();
        }
    }
}

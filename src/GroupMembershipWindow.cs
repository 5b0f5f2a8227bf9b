/*
 * Shows the accounts of a chosen NAS group as members or nonmembers, and adds or removes one
 * account at a time through ShareManagement. LoadAsync fills the group list and then
 * ReadGroupAsync fills listing, which ShowFilter splits by the filter choice. UpdateEnabled
 * recomputes every control's state after each change. The busy flag lets only one load or write
 * run at a time, and writing keeps the window open during a write. Every step also requires the
 * client to still hold the session captured at construction.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

public sealed class GroupMembershipWindow : Window
{
    readonly DsmClient client;
    readonly ComboBox groups = new() { DisplayMemberPath = nameof(ManagedGroup.Name) };
    readonly ComboBox filter = new();
    readonly ListBox accounts = new() { DisplayMemberPath = nameof(GroupAccount.Name), Background = Theme.Card, Foreground = Theme.Text, BorderBrush = Theme.Line, Margin = new(0, 6, 0, 6) };
    readonly TextBlock summary = Theme.Label("", 13, Theme.Muted);
    readonly TextBlock status = Theme.Label("", 13, Theme.Muted);
    readonly Button change, refresh;
    readonly Session? session;
    readonly ShareManagement service;
    readonly CancellationTokenSource lifetime = new();
    GroupAccount[] listing = [];
    bool busy, writing, closed;
    public GroupMembershipWindow(DsmClient client)
    {
        this.client = client;
        session = client.Session;
        // The guard throws OperationCanceledException once the window is closed or the client's
        // session is replaced, so service calls stop instead of running under another login.
        service = new(new SessionOperations(client, () => { if (!Current) throw new OperationCanceledException(); }));
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T("Membership");
        Width = Math.Min(530, SystemParameters.WorkArea.Width);
        Height = Math.Min(530, SystemParameters.WorkArea.Height);
        MinWidth = 340;
        MinHeight = 330;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel { Margin = new(18) };
        Content = panel;
        var header = new StackPanel();
        header.Children.Add(Theme.Label(Title, 23));
        AddChoice(header, groups, T("Group"));
        AddChoice(header, filter, T("AccountList"));
        filter.Items.Add(T("Members"));
        filter.Items.Add(T("Nonmembers"));
        filter.SelectedIndex = 0;
        header.Children.Add(summary);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        var footer = new StackPanel();
        footer.Children.Add(status);
        var actions = new WrapPanel();
        change = Theme.Button("", "", async (_, _) => await ChangeAsync());
        refresh = Theme.Button(T("Refresh"), T("Refresh"), async (_, _) => await LoadAsync(true));
        var close = Theme.Button(T("Close"), T("Close"), (_, _) => Close());
        close.IsCancel = true;
        foreach (var button in new[] { change, refresh, close })
        {
            button.Margin = new(0, 5, 6, 0);
            actions.Children.Add(button);
        }
        footer.Children.Add(actions);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        AutomationProperties.SetName(accounts, T("User"));
        panel.Children.Add(accounts);
        // Selection changes raised while busy, such as LoadAsync swapping ItemsSource, are ignored
        // so they don't start a nested load.
        groups.SelectionChanged += async (_, _) => { if (!busy) await LoadAsync(false); };
        filter.SelectionChanged += (_, _) => ShowFilter();
        accounts.SelectionChanged += (_, _) => UpdateEnabled();
        Loaded += async (_, _) => await LoadAsync(true);
        // Closing is cancelled while a membership write is in flight, so the window stays open
        // until the outcome is shown.
        Closing += (_, e) => { if (writing) e.Cancel = true; };
        // closed is set before cancelling, so catch and finally blocks resuming after cancellation
        // leave the controls alone.
        Closed += (_, _) => { closed = true; lifetime.Cancel(); lifetime.Dispose(); };
        UpdateEnabled();
    }
    static string T(string key) => ShareManagementText.Get(key);
    /// <summary>
    /// Reference equality means a new login, even for the same user, makes the window inert; a null
    /// session at construction is never current.
    /// </summary>
    bool Current => !closed && session != null && ReferenceEquals(client.Session, session);
    static void AddChoice(Panel parent, ComboBox choice, string label)
    {
        var text = Theme.Label(label, 13, Theme.Muted);
        text.Margin = new(0, 8, 0, 3);
        AutomationProperties.SetLabeledBy(choice, text);
        choice.MinHeight = 30;
        parent.Children.Add(text);
        parent.Children.Add(choice);
    }
    void UpdateEnabled()
    {
        bool enabled = Current && !busy;
        groups.IsEnabled = filter.IsEnabled = accounts.IsEnabled = refresh.IsEnabled = enabled;
        // Index 0 lists members, so the button removes; any other choice lists nonmembers, so it
        // adds.
        string operation = T(filter.SelectedIndex == 0 ? "RemoveMember" : "AddMember");
        // When CanChangeMembership refuses this pairing for the signed-in user, the button stays
        // disabled, but its tooltip still shows so the refusal is explained.
        bool protectedAdmin = groups.SelectedItem is ManagedGroup group && accounts.SelectedItem is GroupAccount user && !ShareManagement.CanChangeMembership(group, user.Name, session?.User ?? "");
        change.Content = operation;
        AutomationProperties.SetName(change, operation);
        change.ToolTip = protectedAdmin ? T("ProtectedMember") : operation;
        ToolTipService.SetShowOnDisabled(change, protectedAdmin);
        change.IsEnabled = enabled && accounts.SelectedItem is GroupAccount && !protectedAdmin;
    }
    void ShowFilter()
    {
        // The selection is reset so the button never acts on an account that the new filter hides.
        accounts.ItemsSource = listing.Where(a => a.IsMember == (filter.SelectedIndex == 0)).ToArray();
        accounts.SelectedIndex = -1;
        UpdateEnabled();
    }
    /// <summary>
    /// Used before every load and write so stale rows can't be selected while the call runs.
    /// </summary>
    void ClearAccounts() { listing = []; summary.Text = ""; ShowFilter(); }
    async Task ReadGroupAsync(CancellationToken ct)
    {
        // An empty group list leaves no selection, so the list stays empty with the NoGroup
        // message.
        if (groups.SelectedItem is not ManagedGroup group) { status.Text = T("NoGroup"); return; }
        listing = await service.MembershipAsync(group, ct);
        int members = listing.Count(a => a.IsMember);
        // For example, 12 accounts with 3 members formats MembersCount with 3 and 9.
        summary.Text = ShareManagementText.Format("MembersCount", members, listing.Length - members);
        status.Text = "";
        ShowFilter();
    }
    /// <summary>
    /// After the session is lost, every error reads as Session. DSM codes prefer DetailCode. The
    /// three listed exception types show their own message, and anything else gets generic text.
    /// </summary>
    string Error(Exception ex) => !Current ? T("Session") : ex switch
    {
        DsmException { Code: not 0 } d => ShareManagementText.Format("DsmError", d.DetailCode ?? d.Code),
        InvalidDataException or InvalidOperationException or NotSupportedException => ex.Message,
        _ => T("Failed")
    };
    async Task LoadAsync(bool reloadGroups)
    {
        if (busy || closed) return;
        busy = true;
        ClearAccounts();
        status.Text = T("Loading");
        try
        {
            if (reloadGroups)
            {
                // The earlier group is reselected only if a loaded group matches both Id and Name;
                // otherwise the first group is chosen, or none if the list is empty.
                var previous = groups.SelectedItem as ManagedGroup;
                groups.ItemsSource = null;
                var loaded = await service.GroupsAsync(lifetime.Token);
                groups.ItemsSource = loaded;
                groups.SelectedItem = loaded.FirstOrDefault(g => g.Id == previous?.Id && g.Name == previous?.Name)
                    ?? loaded.FirstOrDefault();
            }
            await ReadGroupAsync(lifetime.Token);
        }
        catch (Exception ex) { if (!closed) status.Text = Error(ex); }
        finally
        {
            busy = false;
            // Controls are re-enabled here because busy has just been cleared.
            if (!closed) UpdateEnabled();
        }
    }
    async Task ChangeAsync()
    {
        // Does nothing unless the button is enabled, the session is current and both a group and
        // an account are selected.
        if (!change.IsEnabled || !Current || groups.SelectedItem is not ManagedGroup group || accounts.SelectedItem is not GroupAccount user) return;
        string action = ShareManagementText.Format(user.IsMember ? "ConfirmRemoveMember" : "ConfirmAddMember", user.Name, group.Name);
        string message = ShareManagementText.Format("Context", client.Address.Authority, session!.User, action);
        // No is the default answer, and the session is checked again because it may have changed
        // while the prompt was open.
        if (MessageBox.Show(this, message, T("Membership"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes || !Current) return;
        busy = writing = true;
        ClearAccounts();
        status.Text = T("Working");
        // A failure after the session changed is reported as Unknown rather than as an error,
        // because the write may already have taken effect.
        try
        {
            // A false result means the outcome couldn't be established, so confirmation and reload
            // are skipped.
            if (!await service.ChangeMembershipAsync(group, user, session.User, lifetime.Token))
            {
                status.Text = T("Unknown");
                return;
            }
            client.ConfirmChange(session, "SYNO.Core.Group.Member", T("Membership"));
            string verified = ShareManagementText.Format("Verified", group.Name + " · " + user.Name);
            // If the reload fails, the verified line stays and the error is appended below it.
            try
            {
                await ReadGroupAsync(lifetime.Token);
                status.Text = verified;
            }
            catch (Exception refreshEx)
            {
                status.Text = verified + Environment.NewLine + Error(refreshEx);
            }
        }
        catch (Exception ex) { if (!closed) status.Text = Current ? Error(ex) : T("Unknown"); }
        finally
        {
            // Both flags clear together, so closing and new loads become possible again.
            busy = writing = false;
            if (!closed) UpdateEnabled();
        }
    }
}

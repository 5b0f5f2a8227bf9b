using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace NasDesk;

/// <summary>
/// The main window: signs in to the saved NAS, hosts the dashboard and opens every other window. It lives in the
/// notification area; closing it hides it there, and only the icon's Exit ends the program.
/// </summary>
public sealed class WidgetWindow : Window
{
    private static readonly ShortcutTarget[] OpenTargets = [ShortcutTarget.Overview, ShortcutTarget.Folder, ShortcutTarget.FileTools, ShortcutTarget.Packages];
    private readonly Settings settings;
    private readonly Forms.NotifyIcon tray = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock identity = Theme.Label("", 20), notice = Theme.Label("", 12, Theme.Warning);
    private readonly Button signInOut;
    private readonly DockPanel full = new() { Margin = new Thickness(18) };
    private readonly ContentControl body = new();
    private readonly FileBrowserView files;
    private DsmClient? client;
    private bool hideOnLoad, started, signingIn, exiting;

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
        files = new FileBrowserView(() => client!, () => client?.Session is not null, settings, () => null);
        files.ActivityChanged += (_, _) => tray.Text = files.ActivityText is { } activity ? ProductInfo.Name + " · " + activity : ProductInfo.Name;

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(identity);
        header.Children.Add(notice);
        var actions = new WrapPanel();
        signInOut = Command("", async () => await (client is null ? SignInAsync() : SignOutAsync()));
        actions.Children.Add(signInOut);
        foreach (var target in OpenTargets)
            actions.Children.Add(Command(WidgetShortcut.ActionName(target), () => Open(target)));
        actions.Children.Add(Command(UiText.Get("DashboardEditorTitle"), EditDashboard));
        actions.Children.Add(Command(UiText.Get("Ops.Preferences"), EditPreferences));
        actions.Children.Add(Command(DesktopText.Get("Support.Help"), () => new WidgetSupportWindow(false) { Owner = this }.ShowDialog()));
        actions.Children.Add(Command(DesktopText.Get("Support.About"), () => new WidgetSupportWindow(true) { Owner = this }.ShowDialog()));
        header.Children.Add(actions);
        DockPanel.SetDock(header, Dock.Top);
        full.Children.Add(header);
        full.Children.Add(body);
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
        if (background) { WindowState = WindowState.Minimized; ShowInTaskbar = false; }
        Loaded += (_, _) =>
        {
            if (hideOnLoad)
            {
                hideOnLoad = false;
                Hide();
                (WindowState, ShowInTaskbar) = (WindowState.Normal, true);
            }
            if (started) return;
            started = true;
            _ = ResumeAsync();
        };
        IsVisibleChanged += async (_, _) => { if (IsVisible && client is null && started) await SignInAsync(); };
        LocationChanged += (_, _) => { if (settings.Locked && IsLoaded) (Left, Top) = (settings.Left, settings.Top); };
        Closing += OnClosing;
    }

    /// <summary>The signed-in NAS that owned dialogs name in their titles, when more than one NAS is saved.</summary>
    public string? DialogNasIdentity => client?.Session is not null && settings.OtherNas.Length > 0
        ? NasAccount.Capture(settings).DisplayName : null;

    private Button Command(string text, Action run)
    {
        var button = Theme.Button(text, text, (_, _) => run());
        button.Margin = new Thickness(0, 0, 8, 8);
        return button;
    }

    // The remembered session of the saved account is used as it stands; DSM says when it has expired.
    // Without one, a visible window asks for a sign-in; a hidden one waits until it is shown.
    private async Task ResumeAsync()
    {
        if (settings.ReadSession() is { } saved && NasAccount.Capture(settings, saved).GetSession() is { } session)
        {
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
                notice.Text = ConnectionWindow.Friendly(ex);
            }
            finally { signingIn = false; }
        }
        if (client is null && IsVisible) await SignInAsync();
    }

    private async Task SignInAsync(bool addNas = false)
    {
        if (signingIn) return;
        signingIn = true;
        try
        {
            var dialog = new ConnectionWindow(settings, client?.Session, addNas) { Owner = IsVisible ? this : null };
            if (dialog.ShowDialog() == true && dialog.ConnectedClient is { } connected)
            {
                await SignOutAsync(forget: false);
                Use(connected);
            }
        }
        finally { signingIn = false; }
    }

    private async Task SignOutAsync(bool forget = true)
    {
        if (client is not { } leaving) return;
        client = null;
        try
        {
            await leaving.LogoutAsync(lifetime.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            notice.Text = ConnectionWindow.Friendly(ex);
        }
        finally { leaving.Dispose(); }
        if (forget) Save(() => settings.StoreSession(null));
        ShowState();
    }

    private void Use(DsmClient connected)
    {
        client = connected;
        ShowState();
    }

    private void ShowState()
    {
        identity.Text = client?.Session is { } session ? new Uri(session.Address).Authority + " · " + session.User : ProductInfo.Name;
        signInOut.Content = client is null ? DesktopText.Get("ConnectionWindow.SignIn") : UiText.Get("Ops.SignOut");
        if (settings.CompactMode) ShowCompact();
        else
        {
            body.Content = Theme.Label(UiText.Get(client is null ? "Ops.SignIn" : "WaitingForData"), 13, Theme.Muted);
            Content = full;
        }
        files.UpdateAvailability();
    }

    // The compact window is one button for the chosen shortcut and one back to the full window.
    private void ShowCompact()
    {
        var target = WidgetShortcut.Resolve(settings.Shortcut, client, settings);
        var panel = new WrapPanel { Margin = new Thickness(12) };
        panel.Children.Add(Command(WidgetShortcut.ActionName(target), () => Open(target)));
        if (target != ShortcutTarget.Overview)
            panel.Children.Add(Command(UiText.Get("Overview"), () => Open(ShortcutTarget.Overview)));
        Content = panel;
        SizeToContent = SizeToContent.WidthAndHeight;
    }

    private void Open(ShortcutTarget target)
    {
        if (target == ShortcutTarget.Overview)
        {
            StorePlacement();
            settings.CompactMode = false;
            SizeToContent = SizeToContent.Manual;
            (Width, Height) = (settings.Width, settings.Height);
            Save(settings.Save);
            ShowState();
            return;
        }
        if (client is null)
        {
            _ = SignInAsync();
            return;
        }
        if (target is ShortcutTarget.Folder or ShortcutTarget.FileTools)
        {
            // The compact shortcut opens its own folder; the full window's button the browser's current one.
            string folder = settings.CompactMode && settings.Shortcut?.Target == ShortcutTarget.Folder ? settings.Shortcut.Path : files.CurrentFolder;
            if (settings.CompactMode) Open(ShortcutTarget.Overview);
            body.Content = files;
            _ = target == ShortcutTarget.Folder ? files.OpenFolderAsync(folder) : files.OpenToolsAsync();
            return;
        }
        Window? window = target switch
        {
            ShortcutTarget.Packages => new PackageManagementWindow(client, settings),
            _ => null,
        };
        if (window is null) return;
        window.Owner = this;
        window.Show();
    }

    private void EditDashboard()
    {
        var editor = new DashboardEditor(settings, client, files.CurrentFolder) { Owner = this };
        if (editor.ShowDialog() != true || !editor.ShowCompactShortcut) return;
        StorePlacement();
        settings.CompactMode = true;
        Save(settings.Save);
        ShowState();
    }

    private void EditPreferences()
    {
        if (new PreferencesWindow(settings) { Owner = this }.ShowDialog() != true) return;
        Theme.Apply(Application.Current, settings.Appearance);
        ApplyLock();
        ShowState();
    }

    // A locked window keeps its place and size.
    private void ApplyLock() => ResizeMode = settings.Locked ? ResizeMode.NoResize : ResizeMode.CanResize;

    private void StorePlacement()
    {
        if (WindowState != WindowState.Normal || settings.Locked) return;
        (settings.Left, settings.Top) = (Left, Top);
        if (!settings.CompactMode) (settings.Width, settings.Height) = (Width, Height);
    }

    private void Save(Action save)
    {
        try { save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            notice.Text = UiText.Get("Ops.SaveFailed");
        }
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        StorePlacement();
        Save(settings.Save);
        if (exiting) return;
        e.Cancel = true;
        Hide();
    }

    private void Exit()
    {
        exiting = true;
        Close();
        lifetime.Cancel();
        tray.Dispose();
        files.Dispose();
        client?.Dispose();
        Application.Current.Shutdown();
    }
}

/*
 * Lets the user choose which view a small shortcut window opens, reads a combined status snapshot
 * from the NAS, and shows a help or about window with an update check. A folder shortcut is tied
 * to an account: Create binds it to the address, user and fingerprint of the current session.
 * Resolve rebuilds the shortcut from the live connection and compares it by record equality, so a
 * stale folder shortcut falls back to Overview. The picker preselects the resolved target and
 * hands the chosen item back through Create. The status reader starts three optional queries
 * concurrently and treats any unsupported or failing provider as unknown.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>The explicit target opened by the small NasBox shortcut window.</summary>
public sealed record WidgetShortcut(
    ShortcutTarget Target,
    string Address,
    string User,
    string Fingerprint,
    string Path)
{
    /// <summary>
    /// Construct a shortcut from the currently authenticated connection.
    /// Only folder shortcuts keep an immutable folder snapshot.
    /// </summary>
    public static WidgetShortcut? Create(
        ShortcutTarget target,
        DsmClient? client,
        Settings settings,
        string? path = null)
    {
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(target))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }
        // Overview is stored as null, and Resolve maps null back to Overview.
        if (target == ShortcutTarget.Overview)
        {
            return null;
        }
        // Non-folder shortcuts carry no account binding, so the empty strings make record equality
        // depend on Target alone.
        if (target != ShortcutTarget.Folder)
        {
            return new WidgetShortcut(target, "", "", "", "");
        }
        var session = client?.Session;
        // A folder shortcut needs a session that matches the client's absolute URI, the configured
        // address and the configured user, plus a nonblank fingerprint; anything else asks the
        // user to sign in.
        if (session == null || string.IsNullOrWhiteSpace(settings.Fingerprint)
            || session.Address != client!.Address.AbsoluteUri
            || !LocalFileAccess.MatchesAddress(client.Address, settings.Address)
            || session.User != settings.User)
        {
            throw new InvalidOperationException(UiText.Get("Ops.SignIn"));
        }
        // A null path is turned into an empty string before validation.
        return new WidgetShortcut(
            target,
            session.Address,
            session.User,
            settings.Fingerprint,
            FileStation.ValidatePath(path ?? "", false));
    }

    /// <summary>Resolve a shortcut against the signed-in account, with overview as safe fallback.</summary>
    public static ShortcutTarget Resolve(WidgetShortcut? choice, DsmClient? client, Settings settings)
    {
        // A missing choice or an undefined stored value falls back to Overview.
        if (choice == null || !Enum.IsDefined(choice.Target))
        {
            return ShortcutTarget.Overview;
        }
        if (choice.Target != ShortcutTarget.Folder)
        {
            return choice.Target;
        }
        try
        {
            // Record equality compares all five fields. If the stored shortcut has fingerprint "A"
            // but settings now hold "B", the rebuilt shortcut differs and the result is Overview.
            return Create(
                ShortcutTarget.Folder,
                client,
                settings,
                choice.Path) == choice
                ? ShortcutTarget.Folder
                : ShortcutTarget.Overview;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return ShortcutTarget.Overview;
        }
    }

    /// <summary>
    /// Values with no case here, Overview among them, get the generic overview label.
    /// </summary>
    internal static string ActionName(ShortcutTarget target) => target switch
    {
        ShortcutTarget.Folder => UiText.Get("Ops.Folder"),
        ShortcutTarget.FileTools => UiText.Get("Ops.FileTools"),
        ShortcutTarget.Health => UiText.Get("Ops.Health"),
        ShortcutTarget.Modules => UiText.Get("Ops.Modules"),
        ShortcutTarget.Packages => PackageManagementText.Get("Title"),
        ShortcutTarget.Administration => UiText.Get("Ops.Administration"),
        _ => UiText.Get("Overview"),
    };
}

/// <summary>
/// Panel with the shortcut combo box and a preview button; the owner reads the chosen value through
/// Selection.
/// </summary>
internal sealed class WidgetShortcutPicker : StackPanel
{
    private readonly ComboBox choices = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// The item selected at construction, which Selection uses to tell whether the user changed
    /// anything.
    /// </summary>
    private readonly ComboBoxItem? initial;
    private readonly DsmClient? client;

    internal event Action? PreviewRequested;

    internal WidgetShortcutPicker(Settings settings, DsmClient? client, string folder)
    {
        this.client = client;
        var label = UiText.Get("Ops.WidgetShortcut");
        Children.Add(Theme.Label(label, 16));
        // Account name is shown only when other NAS entries exist and the captured account is
        // valid.
        if (settings.OtherNas.Length != 0 && NasAccount.Capture(settings) is { } account && account.IsValid())
        {
            Children.Add(Theme.Label(account.DisplayName, 12, Theme.Muted));
        }
        Children.Add(Theme.Label(UiText.Get("Ops.WidgetShortcutHelp"), 12, Theme.Muted));
        AutomationProperties.SetName(choices, label);
        AutomationProperties.SetAutomationId(choices, "WidgetShortcutChoice");
        choices.Margin = new Thickness(0, 6, 0, 6);
        Children.Add(choices);

        var current = WidgetShortcut.Resolve(settings.Shortcut, client, settings);
        foreach (var target in Enum.GetValues<ShortcutTarget>())
        {
            if (target != ShortcutTarget.Folder)
            {
                Add(target);
                continue;
            }
            // Folder can yield up to two items: the stored folder, when the resolved target is
            // Folder, and the folder being browsed. Stored "/docs" while browsing "/media" gives
            // two items; browsing "/docs" gives one.
            var storedFolder = current == target ? settings.Shortcut?.Path : null;
            if (storedFolder != null)
            {
                Add(target, storedFolder);
            }
            // The browsed folder is offered only while signed in and when it is not the root or
            // empty.
            if (client?.Session != null && folder is not ("/" or "") && folder != storedFolder)
            {
                Add(target, folder);
            }
        }
        // Read after every item is added, since Add sets the selection as it goes.
        initial = (ComboBoxItem?)choices.SelectedItem;

        var preview = Theme.Button(
            UiText.Get("Ops.ShowShortcut"),
            UiText.Get("Ops.ShowShortcut"),
            (_, _) => PreviewRequested?.Invoke());
        preview.HorizontalAlignment = HorizontalAlignment.Left;
        preview.Margin = new Thickness(0, 0, 0, 12);
        Children.Add(preview);

        // The Tag tuple (target, path) is what Selection reads back. An item is preselected when
        // it matches the resolved target and, for folders, the stored path.
        void Add(ShortcutTarget target, string? path = null)
        {
            var title = path == null ? WidgetShortcut.ActionName(target) : UiText.Format("Ops.FolderChoice", path);
            var item = new ComboBoxItem { Content = title, ToolTip = title, Tag = (target, path) };
            choices.Items.Add(item);
            if (target == current && (path == null || path == settings.Shortcut?.Path))
            {
                choices.SelectedItem = item;
            }
        }
    }

    /// <summary>
    /// Returns the stored shortcut unchanged if the selection was not touched, so a stored folder
    /// is not rebuilt and cannot throw while signed out. Otherwise Create may return null for
    /// Overview or throw when a folder is chosen without a matching session.
    /// </summary>
    internal WidgetShortcut? Selection(Settings settings)
    {
        if (initial == choices.SelectedItem)
        {
            return settings.Shortcut;
        }
        // Assumes an item is selected; every item's Tag holds the tuple set in Add.
        var (target, path) = ((ShortcutTarget Target, string? Path))((ComboBoxItem)choices.SelectedItem!).Tag!;
        return WidgetShortcut.Create(target, client, settings, path);
    }
}

/// <summary>One explicit status read. Unrelated provider failures remain unknown.</summary>
public sealed record WidgetStatus(string? FileJob, BackupJob? RunningBackup, string? PowerWarning);

public static class WidgetStatusReader
{
    public static async Task<WidgetStatus> ReadAsync(IDsmOperations api, CancellationToken ct)
    {
        // Returns null when the API at that version is unsupported or the query raises
        // DsmException. Other exceptions propagate.
        async Task<T?> Optional<T>(string name, int version, Func<Task<T>> query) where T : class
        {
            if (!api.Supports(name, version))
            {
                return null;
            }
            try
            {
                return await query();
            }
            catch (DsmException)
            {
                // Missing permission or unavailable provider: do not invent a status.
                return null;
            }
        }

        // None of the three tasks is awaited here, so they run concurrently until WhenAll.
        var file = Optional("SYNO.FileStation.BackgroundTask", 3, async () =>
            (await new FileToolsService(api).BackgroundTasksAsync(ct))
            .FirstOrDefault(job => job.Finished == false)?.Label);
        var backup = Optional("SYNO.Backup.Task", 1, async () =>
            (await BackupStatusReader.ListAsync(api, ct))
            .FirstOrDefault(job => job.ConfirmedId && job.Activity == "backingup"));
        var power = Optional("SYNO.Core.ExternalDevice.UPS", 1, () => BackupStatusReader.UpsAsync(api, ct));
        await Task.WhenAll(file, backup, power);
        // The tasks have completed by now, so these awaits only take their results.
        var ups = await power;
        return new WidgetStatus(
            await file,
            await backup,
            ups?.LowBattery == true ? HealthOperationsText.Get("BatteryLow")
                : ups?.OnBattery == true ? HealthOperationsText.Get("OnBattery")
                : null);
    }
}

internal sealed class WidgetSupportWindow : Window
{
    /// <summary>
    /// With about set, shows the product name, company, version and update controls; otherwise
    /// shows three help texts.
    /// </summary>
    internal WidgetSupportWindow(bool about)
    {
        Title = DesktopText.Get(about ? "Support.About" : "Support.Help");
        Width = 370;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, typeof(Window));
        var content = new StackPanel { Margin = new Thickness(24) };
        if (about)
        {
            // Company comes from the assembly attribute; if it is missing, an empty label is
            // shown.
            var company = typeof(ProductInfo).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false)
                .OfType<System.Reflection.AssemblyCompanyAttribute>()
                .FirstOrDefault()?.Company;
            content.Children.Add(Theme.Label("NasBox", 24));
            content.Children.Add(Theme.Label(company ?? "", 13));
            content.Children.Add(Theme.Label(
                DesktopText.Format("Support.Version", ProductInfo.Version), 13, Theme.Muted));
            AddUpdateControls(content);
        }
        else
        {
            content.Children.Add(Theme.Label(Title, 24));
            content.Children.Add(Theme.Label(DesktopText.Get("Support.Profiles"), 13));
            content.Children.Add(Theme.Label(DesktopText.Get("Support.Dashboard"), 13));
            content.Children.Add(Theme.Label(DesktopText.Get("Support.Tray"), 13));
        }
        var close = Theme.Button(UiText.Get("Ops.Close"), UiText.Get("Ops.Close"), (_, _) => Close());
        // IsCancel lets Escape close the window.
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 16, 0, 0);
        content.Children.Add(close);
        Content = content;
    }

    private void AddUpdateControls(StackPanel content)
    {
        var check = DesktopText.Get("Support.CheckUpdates");
        var open = DesktopText.Get("Support.OpenDownloads");
        var status = Theme.Label("", 13, Theme.Muted);
        // Opens the download page through the shell. If launching fails, the message goes to the
        // status label instead of throwing.
        var download = Theme.Button(open, open, (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(NasBoxUpdates.DownloadPage.AbsoluteUri)
                {
                    UseShellExecute = true,
                })?.Dispose();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                || ex is InvalidOperationException)
            {
                status.Text = DesktopText.Get("Support.DownloadPageFailed");
            }
        });
        download.HorizontalAlignment = HorizontalAlignment.Left;
        // Stays hidden until a check reports a newer version.
        download.Visibility = Visibility.Collapsed;
        // Holds the token source of the check in progress, so that closing the window cancels it.
        CancellationTokenSource? pending = null;
        Closed += (_, _) => pending?.Cancel();
        var button = Theme.Button(check, check, async (sender, _) =>
        {
            var caller = (Button)sender;
            caller.IsEnabled = false;
            download.Visibility = Visibility.Collapsed;
            status.Text = DesktopText.Get("Support.CheckingUpdates");
            // Each click gets its own source, which is disposed when the handler finishes.
            using var request = new CancellationTokenSource();
            try
            {
                pending = request;
                var version = await NasBoxUpdates.CheckAsync(request.Token);
                // The window was closed during the check, so the result is dropped.
                if (request.IsCancellationRequested)
                {
                    return;
                }
                // A null version means no update is available.
                status.Text = version == null
                    ? DesktopText.Get("Support.NoUpdate")
                    : DesktopText.Format("Support.UpdateAvailable", version);
                download.Visibility = version == null ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                or JsonException or OperationCanceledException)
            {
                // A failure caused by closing the window stays silent; OperationCanceledException
                // is caught for this case.
                if (!request.IsCancellationRequested)
                {
                    status.Text = DesktopText.Get("Support.UpdateCheckFailed");
                }
            }
            finally
            {
                pending = null;
                // The button is re-enabled only when the check was not cancelled by closing the
                // window.
                if (!request.IsCancellationRequested)
                {
                    caller.IsEnabled = true;
                }
            }
        });
        button.Margin = new Thickness(0, 12, 0, 0);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(button);
        content.Children.Add(status);
        content.Children.Add(download);
    }
}

using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>A glance at one NAS as shown by a fleet card: its state, when it
/// was read, CPU, memory and hostname. Failed probes leave the numbers null.</summary>
/// <param name="Hostname">The NAS's network name, or null when that call
/// failed or answered nothing printable.</param>
public sealed record FleetReading(FleetState State, DateTimeOffset At,
    double? Cpu = null, double? Memory = null, string? Hostname = null)
{
    /// <summary>The network figures from the same utilization read.</summary>
    public Network? TotalNetwork { get; init; }

    /// <summary>The one-line account fragment a card shows: the utilization
    /// sample with its reading time, or the state's own "not now" phrase.
    /// Hostname is the caller's business, not this line's.</summary>
    public string Display() => State == FleetState.Measured
        ? UiText.Format("Fleet.Sample", DisplayPercent(Cpu), DisplayPercent(Memory), At.ToLocalTime().ToString("t"))
        : UiText.Get("Fleet." + State);

    /// <summary>A dash for a figure the NAS did not supply — the same "not
    /// now" reading, not a fabricated 0 %.</summary>
    private static string DisplayPercent(double? value) =>
        value is double v ? v.ToString("0.#", CultureInfo.CurrentCulture) + " %" : "—";
}

/// <summary>One silent read of a NAS's condition for a fleet card: CPU and
/// memory, and optionally its hostname. Failures other than cancellation
/// come back as a state, not as an exception.</summary>
public static class NasFleetMonitor
{
    /// <param name="readHostname">Whether to also read the NAS's hostname.</param>
    public static async Task<FleetReading> ReadAsync(NasAccount account,
        CancellationToken ct, bool readHostname = true)
    {
        // Any failure except cancellation becomes an Unreachable reading. Cancellation still
        // propagates to the caller.
        try
        {
            await using DsmClient client = new(account.Address, account.Fingerprint) { Session = account.GetSession() };
            DsmClient.Result utilization = await client.GetAsync(
                "SYNO.Core.System", 1, "utilization", false, ct).ConfigureAwait(false);
            // Both flags must hold. A failure whose state claims Measured is reported as
            // NoResponse, so a failed read never looks like a sample.
            if (!utilization.Ok || !utilization.Success)
                return new FleetReading(
                    utilization.State is FleetState s && s != FleetState.Measured ? s : FleetState.NoResponse, DateTimeOffset.UtcNow);
            JsonElement data = Json.Child(utilization.Root, "data");
            // The hostname is read only after utilization succeeded. A hostname call that answers
            // badly gives null, but one that throws makes the whole reading Unreachable.
            string? host = readHostname ? await ReadNetworkHostnameAsync(client, ct).ConfigureAwait(false) : null;
            // At is stored in UTC. Display converts it to local time when the card shows it.
            return new FleetReading(FleetState.Measured, DateTimeOffset.UtcNow,
                Display.ValidPercent(Json.Number(Json.Child(data, "cpu"), "user_load")),
                Display.ValidPercent(Json.Number(Json.Child(data, "memory"), "real_usage")), host)
            {
                TotalNetwork = Json.NetworkTotal(data)
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failed readings carry no figures, only the state and the time of the attempt.
            return new FleetReading(FleetState.Unreachable, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>The NAS's network name, or null when the call fails or the
    /// answer is not a printable name of 1–255 characters.</summary>
    internal static async Task<string?> ReadNetworkHostnameAsync(DsmClient client, CancellationToken ct)
    {
        DsmClient.Result info = await client.GetAsync(
            "SYNO.Core.System", 1, "server_name", false, ct).ConfigureAwait(false);
        return info.Ok && info.Success ? ReadHostname(Json.Child(info.Root, "data")) : null;
    }

    internal static string? ReadHostname(JsonElement system)
    {
        JsonElement value = Json.Child(system, "hostname");
        // A number, null or missing hostname gives null rather than its text form.
        if (value.ValueKind != JsonValueKind.String) return null;
        string? host = value.GetString()?.Trim();
        // Trimming comes first, so "  nas01 " becomes "nas01". A name with an embedded tab is
        // rejected, as is one of 256 characters.
        return host is { Length: > 0 and <= 255 }
            && !host.Any(char.IsControl)
            ? host : null;
    }
}

/// <summary>The fleet switcher: all saved NAS accounts with their
/// description, "use" to sign in to one, "add" to set up another, "forget"
/// to remove a saved one.</summary>
public sealed class NasFleetWindow : Window
{
    private readonly Button use;
    private readonly Button forget;
    private readonly Settings settings;
    private readonly NasAccount current;
    private readonly Func<NasAccount, string> describe;

    public NasFleetWindow(Settings settings, NasAccount current, Func<NasAccount, string> describe)
    {
        this.settings = settings;
        this.current = current;
        this.describe = describe;
        Title = UiText.Get("Fleet.Title");
        Width = 570;
        Height = 460;
        MinWidth = 350;
        MinHeight = 295;
        SetResourceReference(StyleProperty, typeof(Window));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(18) };
        Content = root;
        TextBlock heading = Theme.Label(Title, 23);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        StackPanel bottom = new();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        // status and list are field initializers, so they already exist here even though they are
        // declared further down.
        bottom.Children.Add(status);
        WrapPanel buttons = new() { Margin = new Thickness(0, 8, 0, 0) };
        bottom.Children.Add(buttons);
        // The caption is left empty here because UpdateButtons sets it from the selection.
        use = Theme.Button("", "", (_, _) => Choose());
        use.IsDefault = true;
        buttons.Children.Add(use);
        buttons.Children.Add(Theme.Button(UiText.Get("Fleet.Add"), UiText.Get("Fleet.Add"),
            (_, _) => { Choice = FleetChoice.Add; DialogResult = true; }));
        forget = Theme.Button(UiText.Get("Fleet.Forget"), UiText.Get("Fleet.Forget"), (_, _) => Forget());
        buttons.Children.Add(forget);
        Button close = Theme.Button(UiText.Get("Ops.Close"), UiText.Get("Ops.Close"), (_, _) => Close());
        // Esc and Close end the dialog without a result, so Choice keeps its default.
        close.IsCancel = true;
        buttons.Children.Add(close);
        list.Margin = new Thickness(0, 12, 0, 0);
        AutomationProperties.SetName(list, Title);
        root.Children.Add(list);
        list.SelectionChanged += (_, _) => UpdateButtons();
        // Only a double-click that lands on an item chooses. A double-click on blank space or the
        // scrollbar does nothing.
        list.MouseDoubleClick += (_, e) => { if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem) Choose(); };
        // This must run last, since UpdateButtons uses the use and forget buttons.
        Refresh();
    }

    /// <summary>What the window decided; Chosen the account, unless Add.</summary>
    public FleetChoice Choice { get; private set; }

    /// <summary>The account chosen in the switcher, unless
    /// <see cref="Choice"/> is Add.</summary>
    public NasAccount? Chosen { get; private set; }

    private readonly ListBox list = new();
    private readonly TextBlock status = Theme.Label("", 12, Theme.Warning);

    /// <summary>Fills the list with the active account first, then the saved
    /// ones.</summary>
    private void Refresh()
    {
        list.Items.Clear();
        // When the active account is valid it is always row 0, which is selected first.
        if (current.IsValid()) Add(current, true);
        foreach (NasAccount account in settings.OtherNas) Add(account, false);
        list.SelectedIndex = list.Items.Count == 0 ? -1 : 0;
        UpdateButtons();
    }

    private NasAccount? Selected => (list.SelectedItem as ListBoxItem)?.Tag as NasAccount;

    private void UpdateButtons()
    {
        // The active login offers sign in again. Any other saved account offers use.
        string action = UiText.Get(Selected?.SameLogin(current) == true ? "Fleet.SignIn" : "Fleet.Use");
        use.Content = action;
        use.ToolTip = action;
        AutomationProperties.SetName(use, action);
        use.IsEnabled = Selected is not null;
        // The active login can never be forgotten from here.
        forget.IsEnabled = Selected is { } account && !account.SameLogin(current);
    }

    private void Choose()
    {
        NasAccount? account = Selected;
        if (account is null) return;
        Choice = account.SameLogin(current) ? FleetChoice.SignIn : FleetChoice.UseSaved;
        Chosen = account;
        DialogResult = true;
    }

    private void Forget()
    {
        NasAccount? account = Selected;
        // The button state is checked again here, so the active login is never removed.
        if (account is null || account.SameLogin(current)) return;
        // The prompt defaults to No, so Enter does not delete.
        if (MessageBox.Show(this, UiText.Format("Fleet.ForgetConfirm", account.DisplayName), Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The list refreshes only after the save succeeded. On a file error it keeps its rows and
        // the status line reports the failure.
        try { NasAccounts.Forget(settings, account); Refresh(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = UiText.Get("Ops.SaveFailed");
        }
    }

    private void Add(NasAccount account, bool active)
    {
        StackPanel panel = new() { Margin = new Thickness(4) };
        panel.Children.Add(Theme.Label(active ? UiText.Format("Fleet.Selected", account.DisplayName) : account.DisplayName, 14));
        panel.Children.Add(Theme.Label(describe(account), 12, Theme.Muted));
        // Tag carries the account that Selected reads back.
        list.Items.Add(new ListBoxItem { Content = panel, Tag = account });
    }
}

/// <summary>Playback of one downloaded Surveillance Station clip in a modal
/// dialog with play and pause; MediaElement plays the local file directly.</summary>
internal sealed class NasModulePlayer : Window
{
    public NasModulePlayer(string file)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Path.GetFileName(file);
        Width = 760;
        Height = 510;
        MinWidth = 320;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Manual lets the Play and Pause buttons drive playback.
        MediaElement media = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close };
        DockPanel root = new() { Margin = new Thickness(16) };
        Content = root;
        WrapPanel controls = new();
        controls.Children.Add(Theme.Button(NasModuleText.Get("Play"), NasModuleText.Get("Play"), (_, _) => media.Play()));
        controls.Children.Add(Theme.Button(NasModuleText.Get("Pause"), NasModuleText.Get("Pause"), (_, _) => media.Pause()));
        TextBlock error = Theme.Label("", 13, Theme.Warning);
        DockPanel.SetDock(controls, Dock.Bottom);
        root.Children.Add(controls);
        DockPanel.SetDock(error, Dock.Bottom);
        root.Children.Add(error);
        root.Children.Add(media);
        // A clip that cannot be decoded shows a message, and the window stays open.
        media.MediaFailed += (_, _) => error.Text = NasModuleText.Get("Codec");
        // The source is set on Loaded, so playback starts once the window is shown.
        Loaded += (_, _) => { media.Source = new Uri(file); media.Play(); };
        // Closing the media stops playback together with the window.
        Closed += (_, _) => media.Close();
    }
}

/// <summary>Localized text for the NAS starting-point modules.</summary>
public static class NasModuleText
{
    private static readonly System.Resources.ResourceManager Resources =
        new("NasDesk.Resources.NasModules", typeof(NasModuleText).Assembly);

    /// <summary>The text for <paramref name="key"/> in the launch language.
    /// A missing key is a defect, not text to invent.</summary>
    public static string Get(string key) =>
        Resources.GetString(key, CultureInfo.CurrentUICulture) ?? throw new System.Resources.MissingManifestResourceException(key);

    /// <summary>
    /// Text comes from the UI culture, but numbers and dates inside it format with the current
    /// culture.
    /// </summary>
    public static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);

    /// <summary>What a row's condition reads as here: a recording's size, or
    /// the localized word for a camera's or service's state. A state without
    /// its own text reads as "unknown".</summary>
    public static string State(NasModule module, NasModuleItem row)
    {
        if (module == NasModule.Recordings)
            return row.Size is { } bytes ? Display.Bytes(bytes) : Get("Unknown");
        // Cameras and services key their states into separate resource
        // namespaces ("Camera.*" vs "State.*").
        string prefix = module == NasModule.Cameras ? "Camera." : "State.";
        // A camera state "x" looks up "Camera.x" first. A blank state falls back to "Unknown", and
        // any other unmatched state to "State.unknown". Get throws if that fallback key is itself
        // missing.
        return Resources.GetString(prefix + row.State, CultureInfo.CurrentUICulture)
            ?? Get(string.IsNullOrWhiteSpace(row.State) ? "Unknown" : "State.unknown");
    }
}

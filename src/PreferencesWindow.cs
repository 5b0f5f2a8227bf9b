/*
 * Builds the preferences dialog entirely in code from the values in a Settings instance and keeps
 * references to each input control so that Save can read them back later. The constructor adds
 * sections to a single scrolling StackPanel in order: language, theme, local file access, general
 * switches, per-module page toggles and monitoring thresholds. A fixed footer holds the error
 * label and Save button. The embedded WindowsFileAccessSettings control is disposed when the
 * window closes, and while it reports busy it disables both the form and Save.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;
/// <summary>Desktop app preferences.</summary>
public sealed partial class PreferencesWindow : Window
{
    /// <summary>
    /// General on/off switches, each seeded from the matching Settings flag. rebindLocal starts
    /// unchecked and is shown only when the local share address no longer matches the configured
    /// address.
    /// </summary>
    private readonly CheckBox startup, notify, locked, updateNotify, remember, rebindLocal;
    /// <summary>
    /// Maps fixed module keys such as "cpu" or "disks" to their checkbox. Keys must be unique
    /// because Dictionary.Add throws on a repeated key.
    /// </summary>
    private readonly Dictionary<string, CheckBox> moduleChoices;
    /// <summary>
    /// One radio button per AppearanceMode, all in the "Appearance" group, so at most one is
    /// checked at a time.
    /// </summary>
    private readonly Dictionary<AppearanceMode, RadioButton> themeChoices;
    private readonly ComboBox language;
    private readonly WindowsFileAccessSettings windowsFiles;
    private readonly StackPanel root;
    private readonly TextBox localMappings, interval, space, temperature;
    private readonly TextBlock error;
    private readonly Button save;
    private readonly Settings settings;
    /// <summary>
    /// Action stored for applying the auto-start setting. The public constructor passes
    /// settings.ApplyAutoStart.
    /// </summary>
    private readonly Action applyAutoStart;

    /// <summary>Shows the preference form initialized from <paramref name="settings"/>.</summary>
    /// <param name="windowsAccessAvailable">Optional capability probe for the local Windows module.</param>
    /// <param name="authenticatedHostname">Hostname already authenticated for this instance, if any.</param>
    public PreferencesWindow(Settings settings, Func<bool>? windowsAccessAvailable = null,
                             string? authenticatedHostname = null)
        : this(settings, windowsAccessAvailable, settings.ApplyAutoStart, authenticatedHostname) { }

    /// <summary>
    /// Takes the auto-start action as a parameter instead of always using settings.ApplyAutoStart,
    /// so callers can supply a different action.
    /// </summary>
    internal PreferencesWindow(Settings settings, Func<bool>? windowsAccessAvailable,
                               Action applyAutoStart, string? authenticatedHostname = null)
    {
        this.settings = settings;
        this.applyAutoStart = applyAutoStart;
        Title = PreferencesText.Format("Title", ProductInfo.Name);
        Width = 560; Height = 790;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        root = new StackPanel { Margin = new Thickness(26) };
        root.Children.Add(Theme.Label(PreferencesText.Get("Heading"), 25));
        root.Children.Add(Theme.Label(PreferencesText.Get("LocalOnly"), 12, Theme.Muted));

        root.Children.Add(Theme.Label(PreferencesText.Get("Language"), 19, Theme.Accent));
        language = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 165 };
        AutomationProperties.SetName(language, PreferencesText.Get("Language"));
        AutomationProperties.SetAutomationId(language, "DisplayLanguage");
        var restartNote = PreferencesText.Get("LanguageRestart");
        AutomationProperties.SetHelpText(language, restartNote);
        // Each item's Tag holds the language code and its Content holds the localized label. If
        // settings.DisplayLanguage matches none of the three codes, the box starts with nothing
        // selected.
        foreach ((string code, string labelKey) in new[]
        {
            (AppLanguage.FollowWindows, "LanguageSystem"), ("da", "Danish"), ("en", "English")
        })
        {
            ComboBoxItem item = new() { Content = PreferencesText.Get(labelKey), Tag = code };
            language.Items.Add(item);
            if (code == settings.DisplayLanguage) language.SelectedItem = item;
        }
        root.Children.Add(language); root.Children.Add(Theme.Label(restartNote, 12, Theme.Muted));

        root.Children.Add(Theme.Label(UiText.Get("ThemeLabel"), 19, Theme.Accent));
        themeChoices = [];
        // The radio button whose mode equals settings.Appearance starts checked. An Appearance
        // value outside these three leaves all of them unchecked.
        foreach ((AppearanceMode mode, string key) in new[]
        {
            (AppearanceMode.Light, "ThemeLight"),
            (AppearanceMode.Dark, "ThemeDark"),
            (AppearanceMode.System, "ThemeSystem")
        })
        {
            RadioButton choice = new()
            {
                Content = UiText.Get(key),
                Foreground = Theme.Text,
                GroupName = "Appearance",
                IsChecked = settings.Appearance == mode,
                Margin = new Thickness(0, 5, 0, 5)
            };
            themeChoices.Add(mode, choice);
            root.Children.Add(choice);
        }

        root.Children.Add(Theme.Label(UiText.Get("LocalFilesLabel"), 19, Theme.Accent));
        NasAccount account = NasAccount.Capture(settings);
        // The selected-NAS note appears only when other NAS entries exist and the captured account
        // is valid, since the choice only matters when there is more than one.
        if (settings.OtherNas.Length > 0 && account.IsValid())
            root.Children.Add(Theme.Label(UiText.Format("Fleet.Selected", account.DisplayName), 12, Theme.Muted));
        root.Children.Add(Theme.Label(UiText.Get("LocalAutomaticDescription"), 12, Theme.Muted));
        windowsFiles = new WindowsFileAccessSettings(settings, windowsAccessAvailable, authenticatedHostname);
        root.Children.Add(windowsFiles);
        // Releases the file-access control when the window closes, whichever way it is closed.
        Closed += (_, _) => windowsFiles.Dispose();
        // The mapping editor and rebind option are disabled until an address has been configured,
        // because they only apply to a configured NAS.
        StackPanel localConnectionOptions = new()
        {
            IsEnabled = settings.ConfiguredAddress is not null
        };
        localConnectionOptions.Children.Add(
            Theme.Label(UiText.Get("LocalShareMappingsDescription"), 12, Theme.Muted));
        localMappings = new() { Text = settings.LocalShareMappings, AcceptsReturn = true, Height = 100,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap };
        AutomationProperties.SetName(localMappings, UiText.Get("LocalShareMappingsLabel"));
        localConnectionOptions.Children.Add(localMappings);
        // Visible only when mappings exist, a configured address exists, and that address does not
        // match the address the local share was set up for. For example, a NAS moved to a new
        // address would show this box.
        rebindLocal = new() { Content = UiText.Get("LocalRebind"), IsChecked = false,
            Visibility = settings.LocalShareMappings.Length > 0 &&
                         settings.ConfiguredAddress is Uri configured &&
                         !LocalFileAccess.MatchesAddress(configured, settings.LocalShareAddress)
                ? Visibility.Visible : Visibility.Collapsed };
        localConnectionOptions.Children.Add(rebindLocal);
        // These options go inside the file-access control's advanced area, not directly into root.
        windowsFiles.AdvancedOptions.Children.Add(localConnectionOptions);

        startup = new() { Content = PreferencesText.Get("Start"), IsChecked = settings.AutoStart };
        notify = new() { Content = PreferencesText.Get("Notify"), IsChecked = settings.Notifications };
        locked = new() { Content = PreferencesText.Get("Locked"), IsChecked = settings.Locked };
        remember = new() { Content = PreferencesText.Get("Remember"), IsChecked = settings.RememberSession };
        root.Children.Add(startup);
        root.Children.Add(Theme.Label(PreferencesText.Get("StartHelp"), 12, Theme.Muted));
        root.Children.Add(notify);
        root.Children.Add(locked);
        root.Children.Add(remember);
        updateNotify = new() { Content = PreferencesText.Get("NotifyUpdates"),
                               IsChecked = settings.UpdateNotifications };
        root.Children.Add(updateNotify);

        root.Children.Add(Theme.Label(PreferencesText.Get("DetailPages"), 19, Theme.Accent));
        root.Children.Add(Theme.Label(UiText.Get("ModuleSettingsHint"), 12, Theme.Muted));
        // Insertion order decides the order the checkboxes appear on screen. Each call adds the
        // checkbox both to the dictionary and to root.
        moduleChoices = [];
        AddModuleChoice("overview", PreferencesText.Get("OverviewModule"), settings.ShowOverview);
        AddModuleChoice("cpu", "CPU", settings.ShowCpu);
        AddModuleChoice("memory", PreferencesText.Get("MemoryModule"), settings.ShowMemory);
        AddModuleChoice("storage", PreferencesText.Get("StorageModule"), settings.ShowStorage);
        AddModuleChoice("disks", PreferencesText.Get("DisksModule"), settings.ShowDisks);
        AddModuleChoice("network", PreferencesText.Get("NetworkModule"), settings.ShowNetwork);
        AddModuleChoice("system", PreferencesText.Get("SystemModule"), settings.ShowSystem);
        AddModuleChoice("updates", PreferencesText.Get("UpdatesModule"), settings.ShowUpdates);
        AddModuleChoice("services", PreferencesText.Get("ServicesModule"), settings.ShowServices);
        AddModuleChoice("packages", PreferencesText.Get("PackagesModule"), settings.ShowPackages);

        root.Children.Add(Theme.Label(PreferencesText.Get("Monitoring"), 19, Theme.Accent));
        root.Children.Add(Theme.Label(PreferencesText.Get("Interval"), 13));
        // Threshold values are displayed using the current culture's number format, so any parsing
        // of these boxes must use the same culture.
        interval = new() { Text = settings.Interval.ToString(CultureInfo.CurrentCulture) };
        root.Children.Add(interval);
        root.Children.Add(Theme.Label(PreferencesText.Get("SpaceLimit"), 13));
        space = new() { Text = settings.SpaceWarning.ToString(CultureInfo.CurrentCulture) };
        root.Children.Add(space);
        root.Children.Add(Theme.Label(PreferencesText.Get("TemperatureLimit"), 13));
        temperature = new() { Text = settings.DiskTemperatureWarning.ToString(CultureInfo.CurrentCulture) };
        root.Children.Add(temperature);
        root.Children.Add(Theme.Label(PreferencesText.Get("ThresholdHelp"), 12, Theme.Muted));
        // Starts empty and is placed in the footer, so validation messages stay visible without
        // scrolling.
        error = Theme.Label("", 12, Theme.Warning);
        save = Theme.Button(PreferencesText.Get("Save"), PreferencesText.Get("SaveTip"), Save);
        AutomationProperties.SetAutomationId(save, "SavePreferences");
        // While the file-access control is busy, the whole form is disabled, including that
        // control itself, along with Save. This prevents saving or editing mid-operation.
        windowsFiles.BusyChanged += busy =>
        {
            root.IsEnabled = !busy;
            save.IsEnabled = !busy;
        };

        DockPanel layout = new() { Background = Theme.Background };
        StackPanel footer = new() { Margin = new Thickness(26, 8, 26, 20) };
        footer.Children.Add(error); footer.Children.Add(save);
        // The footer is docked before the ScrollViewer is added. The ScrollViewer, as the last
        // child, fills the remaining space, so the footer stays on screen while the form scrolls.
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        layout.Children.Add(new ScrollViewer
        {
            Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = layout;
    }

    /// <summary>
    /// Registers the checkbox under key and appends it to root at the current position. A duplicate
    /// key throws before the checkbox is added to the form.
    /// </summary>
    private void AddModuleChoice(string key, string label, bool selected)
    {
        CheckBox checkBox = new() { Content = label, IsChecked = selected };
        moduleChoices.Add(key, checkBox);
        root.Children.Add(checkBox);
    }
}

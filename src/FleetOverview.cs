/*
 * Shows the given accounts as a wrapping strip of selectable tabs, one per valid account, and
 * keeps the tab of the current account highlighted. Build creates the strip: the constructor sorts
 * the accounts, creates a tab for each through AddTab, and fills in each tab's texts through
 * UpdateReadings. Clicking another tab does not move the highlight; it hands that account to the
 * select callback. Refresh later rewrites the texts of one tab or of all tabs. FleetTabPanel lays
 * the tabs out in equal-width columns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Markup;

namespace NasDesk;

// Top-strip tabs grow to the full width instead of crowding the location.
internal sealed class FleetOverview : ListBox
{
    /// <summary>
    /// Parsed once and shared by every instance, so each strip uses the same FleetTabPanel layout.
    /// </summary>
    private static readonly ItemsPanelTemplate TabLayout = (ItemsPanelTemplate)XamlReader.Parse(
        "<ItemsPanelTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
        "                    xmlns:local=\"clr-namespace:NasDesk;assembly=NasBox\">\n" +
        "  <local:FleetTabPanel/>\n" +
        "</ItemsPanelTemplate>");
    /// <summary>
    /// Resource keys are resolved at runtime through DynamicResource. When the tab is selected, the
    /// template shows the accent bar and accent border. When keyboard focus is inside the tab, it
    /// shows an inner focus ring.
    /// </summary>
    private static readonly ControlTemplate DeviceTab = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
        "                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ListBoxItem\">\n" +
        "  <Border x:Name=\"face\" CornerRadius=\"8\" Background=\"{DynamicResource NasBox.Card}\"\n" +
        "          BorderBrush=\"{DynamicResource NasBox.Line}\" BorderThickness=\"1\">\n" +
        "    <Grid>\n" +
        "      <Border x:Name=\"indicator\" Visibility=\"Collapsed\" HorizontalAlignment=\"Left\"\n" +
        "              Width=\"3\" Height=\"22\" CornerRadius=\"1.5\" Background=\"{DynamicResource NasBox.Accent}\"/>\n" +
        "      <ContentPresenter Margin=\"{TemplateBinding Padding}\" VerticalAlignment=\"Center\"\n" +
        "                        HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\"/>\n" +
        "      <Border x:Name=\"focus\" Margin=\"2\" CornerRadius=\"6\" IsHitTestVisible=\"False\"/>\n" +
        "    </Grid>\n" +
        "  </Border>\n" +
        "  <ControlTemplate.Triggers>\n" +
        "    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"face\" Property=\"Background\" Value=\"{DynamicResource NasBox.Hover}\"/></Trigger>\n" +
        "    <Trigger Property=\"IsSelected\" Value=\"True\">\n" +
        "      <Setter TargetName=\"face\" Property=\"Background\" Value=\"{DynamicResource NasBox.Selected}\"/>\n" +
        "      <Setter TargetName=\"face\" Property=\"BorderBrush\" Value=\"{DynamicResource NasBox.Accent}\"/>\n" +
        "      <Setter TargetName=\"indicator\" Property=\"Visibility\" Value=\"Visible\"/>\n" +
        "    </Trigger>\n" +
        "    <Trigger Property=\"IsKeyboardFocusWithin\" Value=\"True\">\n" +
        "      <Setter TargetName=\"focus\" Property=\"BorderThickness\" Value=\"1\"/>\n" +
        "      <Setter TargetName=\"focus\" Property=\"BorderBrush\" Value=\"{DynamicResource NasBox.Accent}\"/>\n" +
        "    </Trigger>\n" +
        "  </ControlTemplate.Triggers>\n" +
        "</ControlTemplate>");

    /// <summary>
    /// Keeps a reference to each tab's text blocks and its parsed authority, so UpdateReadings can
    /// rewrite the texts without searching the visual tree.
    /// </summary>
    private sealed record ProfileTab(
        NasAccount Account, string Authority, ListBoxItem Item,
        TextBlock Name, TextBlock Subtitle, TextBlock Reading);

    private readonly Func<NasAccount, string> describe;
    private readonly Func<NasAccount, string> hostName;
    private readonly ListBoxItem activeTab;
    private readonly List<ProfileTab> tabs = new();

    private FleetOverview(
        NasAccount current, IReadOnlyList<NasAccount> others,
        Func<NasAccount, string> describe, Func<NasAccount, Task> select, Func<NasAccount, string> hostName)
    {
        this.describe = describe;
        this.hostName = hostName;
        // Applies the themed default ListBox style through a resource reference, so the style
        // follows theme changes.
        SetResourceReference(StyleProperty, typeof(ListBox));
        AutomationProperties.SetName(this, UiText.Get("Fleet.Title"));
        // Lets the strip receive mouse input when it sits inside the window chrome area.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(this, true);
        ItemsPanel = TabLayout;
        SelectionMode = SelectionMode.Single;
        IsSynchronizedWithCurrentItem = false;
        Background = Theme.Background;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        MaxHeight = 145;
        // With the horizontal scrollbar disabled, the panel is measured at a finite width, so tabs
        // wrap into rows. Rows beyond MaxHeight scroll vertically, by pixel rather than by item.
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(this, ScrollBarVisibility.Auto);
        ScrollViewer.SetCanContentScroll(this, false);

        // The current account is prepended so that it takes part in the same filtering and
        // sorting. Tabs are sorted by host authority and then by user name, case-insensitively,
        // with an ordinal comparison breaking ties such as "Admin" and "admin".
        foreach (var account in others.Prepend(current).Where(account => account.IsValid())
                     .OrderBy(account => new Uri(account.Address).Authority, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(account => account.User, StringComparer.OrdinalIgnoreCase).ThenBy(account => account.User, StringComparer.Ordinal))
        {
            // If more than one account matches the current login, the last tab in sort order
            // becomes activeTab.
            bool active = account.SameLogin(current);
            var item = AddTab(account, active);
            if (active) activeTab = item;
        }
        UpdateReadings();
        SelectedItem = activeTab;
        // Reveal the current tab after the layout pass so a long strip cannot hide it.
        if (activeTab is not null)
            Loaded += RevealActiveTab;

        // Setting SelectedItem back to activeTab fires this handler again. That second call
        // returns immediately because the item equals activeTab, so the highlight stays on the
        // current account and only the clicked account is passed to select.
        SelectionChanged += async (_, _) =>
        {
            if (SelectedItem is not ListBoxItem item || item == activeTab) return;
            SelectedItem = activeTab;
            await select((NasAccount)item.Tag!);
        };
    }

    private void RevealActiveTab(object? sender, RoutedEventArgs args)
    {
        // Unsubscribes at once, so the scroll happens only on the first Loaded and not each time
        // the strip is reattached.
        Loaded -= RevealActiveTab;
        ScrollIntoView(activeTab!);
    }

    private ListBoxItem AddTab(NasAccount account, bool active)
    {
        var handle = new Border
        {
            Width = 34, Height = 30,
            Background = Theme.ControlSurface,
            BorderBrush = active ? Theme.Accent : Theme.Muted,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new NasSculpture { IsTabIcon = true },
        };
        // The first column sizes to the icon, and the second column takes the remaining width for
        // the three text lines.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.Children.Add(handle);
        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        var name = SingleLine(14, active ? Theme.Accent : Theme.Text);
        name.FontWeight = FontWeights.SemiBold;
        var subtitle = SingleLine(11, Theme.Muted);
        var reading = SingleLine(11, Theme.Muted);
        text.Children.Add(name);
        text.Children.Add(subtitle);
        text.Children.Add(reading);
        Grid.SetColumn(text, 1);
        content.Children.Add(text);
        var item = new ListBoxItem
        {
            Content = content,
            Tag = account,
            Template = DeviceTab,
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(10, 4, 9, 4),
            Margin = new Thickness(0, 0, 5, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        tabs.Add(new ProfileTab(account, new Uri(account.Address).Authority, item, name, subtitle, reading));
        Items.Add(item);
        return item;
    }

    /// <summary>
    /// Text stays on one line and is cut with an ellipsis, so narrow tabs keep a fixed height.
    /// </summary>
    private static TextBlock SingleLine(double size, Brush brush) =>
        new() { FontSize = size, Foreground = brush, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// When changed is null, every tab is refreshed. Otherwise only tabs whose login matches
    /// changed are refreshed.
    /// </summary>
    private void UpdateReadings(NasAccount? changed = null)
    {
        AutomationProperties.SetName(this, UiText.Get("Fleet.Title"));
        foreach (var (account, authority, item, name, subtitle, reading) in tabs)
        {
            if (changed is not null && !account.SameLogin(changed)) continue;
            // hostName may be null because Build defaults it. Without a host name, the tab shows
            // the authority with the user name beneath it instead of the host with the display
            // name.
            var host = hostName?.Invoke(account);
            bool hasHost = !string.IsNullOrWhiteSpace(host);
            var title = hasHost ? host! : authority;
            var second = hasHost ? account.DisplayName : account.User;
            var windowTitle = hasHost
                ? UiText.Format("Fleet.WindowTitle", title, account.DisplayName)
                : account.DisplayName;
            // Only the current tab's spoken name is wrapped in the "selected" text.
            var announcement = item == activeTab ? UiText.Format("Fleet.Selected", windowTitle) : windowTitle;
            var state = describe(account);
            // Writes happen only when a shown value or the spoken name differs, so unchanged tabs
            // keep their values.
            if (name.Text != title || subtitle.Text != second || reading.Text != state || AutomationProperties.GetName(item) != announcement)
            {
                name.Text = title;
                subtitle.Text = second;
                reading.Text = state;
                item.ToolTip = announcement + Environment.NewLine + state;
                AutomationProperties.SetName(item, announcement);
                AutomationProperties.SetHelpText(item, state);
            }
        }
    }

    /// <summary>
    /// The constructor is private, so callers obtain the strip only as a FrameworkElement through
    /// this method.
    /// </summary>
    public static FrameworkElement Build(
        NasAccount current, IReadOnlyList<NasAccount> others,
        Func<NasAccount, string> describe, Func<NasAccount, Task> select, Func<NasAccount, string> hostName = null) =>
        new FleetOverview(current, others, describe, select, hostName);

    // Only the desk that actually moved changes names, state, and announcement.
    public static void Refresh(FrameworkElement view, NasAccount changed = null)
    {
        // Views that are not a FleetOverview are ignored.
        if (view is FleetOverview fleet) fleet.UpdateReadings(changed);
    }
}

// A stable wrapped layout fills the same surface as multi-row fleets.
public sealed class FleetTabPanel : WrapPanel
{
    /// <summary>
    /// Picks a column count from the available width and gives every column the same ItemWidth. For
    /// example, a width of 800 with 5 tabs gives floor(800/246) = 3 columns, each 266.67 wide. With
    /// 2 tabs, 800/2 = 400 is capped at 340.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Under unbounded width the panel assumes 340, which gives one column of width 340.
        double width = double.IsFinite(availableSize.Width) ? availableSize.Width : 340;
        double columns = Math.Max(1, Math.Min(InternalChildren.Count, Math.Floor(width / 246.0)));
        ItemWidth = Math.Min(340.0, width / columns);
        return base.MeasureOverride(availableSize);
    }
}

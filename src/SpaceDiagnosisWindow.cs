/*
 * Shows a dialog that reads a NAS volume's capacity and usage breakdown, measures shared folders,
 * inspects and empties a share's recycle bin, and compares free space against a saved baseline.
 * Every network step goes through RunAsync, which allows one request at a time, owns its
 * cancellation source, turns failures into a footer message and re-renders afterwards. Reads store
 * their results in window fields such as volume, diagnosis, sizes, preview, reclamation and the
 * report state. RenderPage rebuilds the scrolling content for the selected tab from those fields.
 * Emptying a bin saves a fresh baseline first, runs the empty, then rereads the volume so the
 * Change tab can show the net difference.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Globalization;
using Diagnostics = System.Diagnostics;
using Threading = System.Threading;

namespace NasDesk;

/// <summary>
/// Fields are read and written from UI event handlers and from operations awaited inside RunAsync,
/// whose continuations resume on the window's dispatcher because no other context is requested.
/// </summary>
sealed class SpaceDiagnosisWindow : System.Windows.Window {
  readonly DsmClient client;
  readonly Settings settings;
  readonly Volume requestedVolume;
  readonly FileOperationBinding binding;
  readonly SpaceDiagnosisService service;
  readonly SpaceRecycleBin recycle;
  readonly string? profile;
  readonly string account;
  readonly System.Windows.Controls.ComboBox volumes = new() {
    DisplayMemberPath = nameof(SpaceVolume.Path),
    MinWidth = 125
  };
  readonly System.Windows.Controls.ComboBox shares = new() {
    DisplayMemberPath = nameof(ManagedShare.Name)
  };
  readonly System.Windows.Controls.TextBlock note = Theme.Label(
    "", 12, Theme.Muted);
  readonly System.Windows.Controls.StackPanel content = new() {
    Margin = new Thickness(0, 0, 8, 0)
  };
  readonly System.Windows.Controls.WrapPanel tabs = new();
  readonly System.Windows.Controls.ScrollViewer scroller = new() {
    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
  };
  readonly System.Windows.Controls.Button refresh;
  readonly System.Windows.Controls.Button cancel;
  readonly System.Windows.Threading.DispatcherTimer timer = new() {
    Interval = TimeSpan.FromSeconds(30)
  };
  /// <summary>
  /// Measured size per share for the Shares tab, where a null value is shown as unknown. Shares
  /// already present are skipped on a rescan. The map is cleared whenever the volume or diagnosis
  /// is reset, and an emptied share's entry is removed.
  /// </summary>
  readonly Dictionary<ManagedShare, long?> sizes = [];
  /// <summary>
  /// Cancellation source of the operation running in RunAsync. A non-null value means busy, which
  /// makes further RunAsync calls return at once and makes the follow timer skip its tick.
  /// </summary>
  Threading.CancellationTokenSource? request;
  SpaceVolume? volume;
  SpaceDiagnosis? diagnosis;
  DateTimeOffset? breakdownReadAt;
  SpaceReclaimInfo? reclamation;
  DateTimeOffset? reclaimSample;
  /// <summary>
  /// Saved free-space baseline for the current volume, loaded from SpaceBaselineStore or set by
  /// SaveBeforeAsync, and compared with the current measurement on the Change tab.
  /// </summary>
  SpaceBaseline? before;
  /// <summary>
  /// The latest bin inspection, shown only while it belongs to the share selected in the bin
  /// picker.
  /// </summary>
  SpaceRecyclePreview? preview;
  /// <summary>
  /// The preview whose empty was sent. It stays set while the outcome needs verification, and while
  /// it names a share the Empty button for that share stays disabled.
  /// </summary>
  SpaceRecyclePreview? submitted;
  long? binBytes;
  /// <summary>
  /// writing marks an empty in progress: it blocks closing and hides the cancel button. following
  /// drives the 30-second rereads. internalSelection silences the combo box handlers while code
  /// changes their items or selection.
  /// </summary>
  bool closed, writing, following, internalSelection;
  enum Page { Usage, Shares, Change }
  Page page = Page.Usage;
  SpaceAnalyzerProfile[]? reportProfiles;
  SpaceAnalyzerProfile? reportProfile;
  SpaceAnalyzerReport? selectedReport;
  /// <summary>
  /// reportsOpen keeps the expander's state across renders, because RenderPage creates a new
  /// expander each time. reportsListed separates "never listed" from a listing that returned null
  /// or no profiles.
  /// </summary>
  bool reportsOpen, reportsListed;

  internal SpaceDiagnosisWindow(DsmClient client, Settings settings,
      Func<bool> isProfileCurrent, Volume? requestedVolume = null) {
    this.client = client;
    this.settings = settings;
    this.requestedVolume = requestedVolume;
    // The binding counts as current only while this window is open and the caller's profile check
    // passes. Reads check it through RequireCurrent or IsCurrent before using their results.
    binding = new FileOperationBinding(client, () =>
      !closed && isProfileCurrent());
    service = new SpaceDiagnosisService(
      binding.Operations, binding.Client.UsesJsonArguments);
    // CanWrite is handed over as a delegate, so it is evaluated each time it is called and not
    // once at construction.
    recycle = new SpaceRecycleBin(binding, CanWrite);
    // The profile key may be null. In that case no baseline is read, and saving is disabled.
    profile = SpaceBaselineStore.ProfileKey(client, settings);
    account = client.Session.User;
    Title = T("Title");
    SetResourceReference(StyleProperty, typeof(Window));
    // Width and height are clamped to the work area so the window fits on small screens.
    Width = Math.Min(800, SystemParameters.WorkArea.Width);
    Height = Math.Min(745, SystemParameters.WorkArea.Height);
    MinWidth = 340; MinHeight = 360;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ShowInTaskbar = false;
    var root = new DockPanel { Margin = new Thickness(18, 15, 18, 12) };
    Content = root;
    var header = new StackPanel();
    DockPanel.SetDock(header, Dock.Top);
    root.Children.Add(header);
    header.Children.Add(Theme.Label(Title, 23));
    header.Children.Add(Theme.Label(F("Context",
      client.Address.Authority, account), 12, Theme.Muted));
    var picker = new System.Windows.Controls.WrapPanel {
      Margin = new Thickness(0, 9, 0, 5) };
    header.Children.Add(picker);
    var volumeLabel = Theme.Label(T("Volume"), 13, Theme.Muted);
    volumeLabel.Margin = new Thickness(0, 4, 8, 2);
    picker.Children.Add(volumeLabel);
    AutomationProperties.SetLabeledBy(volumes, volumeLabel);
    picker.Children.Add(volumes);
    refresh = ActionButton("Refresh", async (_, _) =>
      await RunAsync(ReloadAsync));
    picker.Children.Add(refresh);
    // Each Page value gets one button whose Tag holds the page, so RenderPage can highlight the
    // active tab. The loop variable is captured per iteration, so each handler switches to its own
    // page.
    foreach (var tab in Enum.GetValues<Page>()) {
      var button = ActionButton(tab.ToString(), (_, _) => {
        page = tab; RenderPage(); scroller.ScrollToTop();
      });
      button.Tag = tab;
      tabs.Children.Add(button);
    }
    header.Children.Add(tabs);
    header.Children.Add(Divider());

    var footer = new StackPanel();
    DockPanel.SetDock(footer, Dock.Bottom);
    root.Children.Add(footer);
    footer.Children.Add(Divider());
    footer.Children.Add(note);
    var buttons = new System.Windows.Controls.WrapPanel();
    footer.Children.Add(buttons);
    // Cancel only signals the running token. RunAsync shows "Cancelled" when the operation then
    // throws for that token.
    cancel = ActionButton("CancelRead", (_, _) => request?.Cancel());
    buttons.Children.Add(cancel);
    var close = ActionButton("Close", (_, _) => Close());
    // IsCancel lets Escape close the window. The Closing handler still refuses while an empty is
    // being written.
    close.IsCancel = true;
    buttons.Children.Add(close);
    scroller.Content = content;
    root.Children.Add(scroller);
    // A volume chosen by the user resets all per-volume state before its diagnosis is read.
    // Selections set by code are ignored through internalSelection.
    volumes.SelectionChanged += async (_, _) => {
      if (!internalSelection &&
          volumes.SelectedItem is SpaceVolume next) {
        ResetVolume(next);
        await RunAsync(ReadDiagnosisAsync);
      }
    };
    // Changing the bin share discards the previous inspection, so counts and sizes are never shown
    // against a different share.
    shares.SelectionChanged += (_, _) => {
      if (!internalSelection) {
        preview = null;
        binBytes = null;
        RenderPage();
      }
    };
    // A tick rereads only when following is on, no request is running, a volume is selected and
    // the session is current. Ticks that fail these checks are dropped, not queued.
    timer.Tick += async (_, _) => {
      if (following && request is null && volume is not null &&
          binding.IsCurrent)
        await RunAsync(ReadLatestAsync);
    };
    Loaded += async (_, _) => await RunAsync(ReloadAsync);
    // Closing is refused while an empty is being written, so the window stays open until that
    // attempt finishes.
    Closing += (_, e) => { if (writing) e.Cancel = true; };
    // closed is set first, which makes the binding stop counting as current and makes RunAsync
    // skip UI updates. Then the timer stops and any running read is cancelled.
    Closed += (_, _) => {
      closed = true; timer.Stop(); request?.Cancel();
    };
    // Until Loaded runs ReloadAsync, this first render shows only the "select a volume" line.
    RenderPage();
  }

  static string T(string key) => SpaceDiagnosisText.Get(key);
  static string F(string key, params object?[] values) =>
    SpaceDiagnosisText.Format(key, values);

  /// <summary>
  /// Writes are allowed when no pending update is set, or when the pending address parses as an
  /// absolute URI that differs from this client's address. An address that fails to parse, or one
  /// equal to this server, blocks writes.
  /// </summary>
  bool CanWrite() =>
    settings.PendingUpdate is not { } pending ||
    Uri.TryCreate(pending.Address, UriKind.Absolute,
      out var target) && target != client.Address;

  static System.Windows.Controls.Border Divider() =>
    new() { Height = 1, Background = Theme.Line,
      Margin = new Thickness(0, 7, 0, 7) };

  static System.Windows.Controls.Button ActionButton(
      string key, RoutedEventHandler handler) {
    var text = T(key);
    var button = Theme.Button(text, text, handler);
    button.Margin = new Thickness(0, 2, 6, 2);
    return button;
  }

  /// <summary>
  /// Runs one operation at a time and returns at once if the window is closed or another request is
  /// active. Errors are reported in the footer rather than rethrown. The outer finally disposes the
  /// token source after the inner finally has cleared request.
  /// </summary>
  async Task RunAsync(Func<Threading.CancellationToken, Task> operation) {
    if (closed || request is not null) return;
    using var own = new Threading.CancellationTokenSource();
    try {
      request = own;
      Status(T("Reading"));
      SetEnabled();
      try {
        binding.RequireCurrent();
        await operation(own.Token);
      } catch (OperationCanceledException)
          when (own.IsCancellationRequested) {
        if (!closed) Status(T("Cancelled"));
      } catch (Exception error) {
        // A lost session, or one of the listed DSM error codes, drops the shown breakdown so stale
        // figures are not kept on screen.
        if (!binding.IsCurrent || error is DsmException {
            Code: 105 or 106 or 107 or 119 }) {
          diagnosis = null; breakdownReadAt = null;
        }
        // A stale session gets the session message, and local I/O, access and JSON errors get the
        // generic read-failure text. Any other error is described by FileStation.ErrorText.
        if (!closed) Status(!binding.IsCurrent
          ? T("Session")
          : error is IOException or UnauthorizedAccessException
            or JsonException
            ? T("ReadFailed") : FileStation.ErrorText(error), true);
      } finally {
        // writing is cleared here, so controls come back even when an empty ends with an
        // exception.
        request = null; writing = false;
        if (!closed) RenderPage();
      }
    } finally { own?.Dispose(); }
  }

  void Status(string message, bool warning = false) {
    note.Foreground = warning ? Theme.Warning : Theme.Muted;
    note.Text = message;
  }

  /// <summary>
  /// Controls that start work need both an idle window and a current session. Tabs need only
  /// idleness, so cached results stay viewable after the session goes stale. Cancel appears only
  /// for reads, not while writing.
  /// </summary>
  void SetEnabled() {
    var idle = request is null && binding.IsCurrent;
    refresh.IsEnabled = volumes.IsEnabled = idle;
    content.IsEnabled = idle;
    tabs.IsEnabled = request is null;
    cancel.Visibility = request is not null && !writing
      ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Clears every result tied to the previous volume, stops following and empties the share list.
  /// The list is emptied under internalSelection so its handler does not run.
  /// </summary>
  void ResetVolume(SpaceVolume next) {
    volume = next;
    diagnosis = null;
    breakdownReadAt = null;
    reclamation = null;
    reclaimSample = null;
    before = null;
    sizes.Clear();
    ResetReports();
    preview = submitted = null;
    binBytes = null;
    following = false;
    timer.Stop();
    internalSelection = true;
    shares.ItemsSource = null;
    internalSelection = false;
    RenderPage();
  }

  /// <summary>
  /// Rereads the volume list and keeps the selected volume if an entry equal by SameVolume is still
  /// listed. If the selection changed, per-volume state is reset. When nothing matches, it reports
  /// NoVolumes or VolumeChanged and stops. Otherwise it goes on to read the diagnosis.
  /// </summary>
  async Task ReloadAsync(Threading.CancellationToken ct) {
    var old = volume;
    var read = await service.ReadVolumesAsync(ct);
    ct.ThrowIfCancellationRequested();
    binding.RequireCurrent();
    var next = read.FirstOrDefault(v => SameVolume(v, old));
    // With no volume selected, as on the first load, InitialVolume decides, honouring the volume
    // requested by the caller.
    if (old is null) next = InitialVolume(read, requestedVolume);
    internalSelection = true;
    volumes.ItemsSource = read;
    volumes.SelectedItem = next;
    internalSelection = false;
    if (!SameVolume(old, next)) ResetVolume(next!);
    else volume = next;
    if (next is null) {
      Status(T(read.Length == 0 ? "NoVolumes" : "VolumeChanged"),
        true);
      return;
    }
    await ReadDiagnosisAsync(ct);
  }

  /// <summary>
  /// Clears old results, loads the saved baseline, and reads usage and the share list. It keeps the
  /// previous share selection when that share is still listed. For btrfs or an unnamed file system
  /// it also reads the reclamation status.
  /// </summary>
  async Task ReadDiagnosisAsync(Threading.CancellationToken ct) {
    var target = volume; if (target is null) return;
    diagnosis = null;
    breakdownReadAt = null;
    reclamation = null;
    reclaimSample = null;
    sizes.Clear(); preview = null; binBytes = null;
    ResetReports();
    var selected = shares.SelectedItem as ManagedShare;
    internalSelection = true;
    shares.ItemsSource = null;
    internalSelection = false;
    // A failed baseline read does not stop the diagnosis. The warning is shown only after the rest
    // succeeds, replacing the "Reading" status.
    var baselineFailed = false;
    if (profile is not null && !string.IsNullOrEmpty(target.Identity)) {
      try {
        before = await SpaceBaselineStore.ReadAsync(
          profile, target.Identity, ct);
      } catch (Exception ex) when (
          ex is IOException or UnauthorizedAccessException or
            InvalidDataException) {
        before = null;
        baselineFailed = true;
      }
    }
    var read = await service.DiagnoseAsync(target, ct);
    ct.ThrowIfCancellationRequested();
    binding.RequireCurrent();
    diagnosis = read;
    // The breakdown time is recorded only when usage is reported available and at least one
    // category has a size.
    if (read.Status == SpaceUsageStatus.Available &&
        read.Usage.Any(item => item.Bytes is not null))
      breakdownReadAt = DateTimeOffset.UtcNow;
    internalSelection = true;
    shares.ItemsSource = read.Shares;
    // Keeps the previously selected share if an equal one is listed. Otherwise it takes the first
    // share, or none when the list is empty.
    shares.SelectedItem = read.Shares.FirstOrDefault(s =>
      s == selected) ?? read.Shares.FirstOrDefault();
    internalSelection = false;
    // An empty file system name is treated like btrfs, so reclamation is read even when the type
    // is not reported.
    if (target.FileSystem is "" or "btrfs") {
      reclamation = await SpaceReclamation.ReadAsync(
        binding.Operations, ct);
      reclaimSample = DateTimeOffset.UtcNow;
    }
    ct.ThrowIfCancellationRequested();
    binding.RequireCurrent();
    Status(baselineFailed ? T("BaselineFailed") : "",
      baselineFailed);
  }

  /// <summary>
  /// Volumes match only when both exist and their identity, path and id all agree. Two nulls do not
  /// match, so ReloadAsync treats a first selection as a change.
  /// </summary>
  static bool SameVolume(SpaceVolume? a, SpaceVolume? b) =>
    a is not null && b is not null && a.Identity == b.Identity &&
    a.Path == b.Path && a.Id == b.Id;

  /// <summary>
  /// With no request the first volume wins. Otherwise the request needs at least one non-empty
  /// field, each non-empty field must match, and exactly one volume may match. For example, a
  /// request with only a path that two volumes share yields two matches and returns null.
  /// </summary>
  internal static SpaceVolume? InitialVolume(
      SpaceVolume[] items, Volume? requested) {
    if (requested is null) return items.FirstOrDefault();
    var matches = items.Where(v =>
      (requested.Uuid.Length != 0 || requested.Path.Length != 0 ||
        requested.Name.Length != 0) &&
      (requested.Uuid.Length == 0 || requested.Uuid == v.Identity) &&
      (requested.Path.Length == 0 || requested.Path == v.Path) &&
      (requested.Name.Length == 0 || requested.Name == v.Id)).Take(2)
      .ToArray();
    // Search snippets and old configured settings may be stale. Never jump the
    // non-destructive diagnosis window to an arbitrary volume after a rename.
    return matches.Length == 1 ? matches[0] : null;
  }

  /// <summary>
  /// Rereads the volume list and replaces volume with the entry equal to it, so capacity and sample
  /// time are current. If the volume is gone or changed, it clears the selection and state and
  /// throws, which RunAsync reports.
  /// </summary>
  async Task<SpaceVolume> FreshAsync(Threading.CancellationToken ct) {
    var items = await service.ReadVolumesAsync(ct);
    ct.ThrowIfCancellationRequested();
    binding.RequireCurrent();
    var next = items.SingleOrDefault(v => SameVolume(v, volume));
    if (next is null) {
      internalSelection = true;
      volumes.SelectedIndex = -1;
      internalSelection = false;
      ResetVolume(null!);
      throw new InvalidOperationException(T("VolumeChanged"));
    }
    return volume = next;
  }

  /// <summary>
  /// A baseline needs a non-empty identity plus known total and free sizes. Otherwise the result is
  /// null, which disables saving and comparing.
  /// </summary>
  static SpaceBaseline? ToMeasurement(SpaceVolume? v) =>
    v is not { Identity.Length: > 0, Total: { } total,
      Free: { } free }
      ? null
      : new SpaceBaseline(v.Identity, total, free, v.Time);

  /// <summary>
  /// The baseline comes from a freshly reread volume, not the cached one, so the saved free space
  /// matches the moment of saving. It is stored before the field is set.
  /// </summary>
  async Task SaveBeforeAsync(Threading.CancellationToken ct) {
    var volume = await FreshAsync(ct);
    if (profile is null || ToMeasurement(volume) is not { } measurement)
      throw new InvalidOperationException(T("MeasurementMissing"));
    await SpaceBaselineStore.SaveAsync(profile, measurement, ct);
    ct.ThrowIfCancellationRequested();
    binding.RequireCurrent();
    before = measurement;
    Status(T("BaselineSaved"));
  }

  /// <summary>
  /// Used by the follow timer, by "Measure again" and, through FreshAsync, by every path that needs
  /// current capacity. It clears the "Reading" status.
  /// </summary>
  async Task ReadLatestAsync(Threading.CancellationToken ct) {
    await FreshAsync(ct);
    Status("");
  }

  // DSM opens Storage Manager through `/webman/index.cgi?launchApp=<app>`.
  void OpenStorageManager() {
    if (!binding.IsCurrent) return;
    var uri = new Uri(client.Address,
      "/webman/index.cgi?launchApp=SYNO.SDS.StorageManager.Instance");
    try {
      using var process = Diagnostics.Process.Start(new Diagnostics.ProcessStartInfo(
        uri.AbsoluteUri) { UseShellExecute = true });
    } catch (Exception) { Status(T("OpenDsmFailed"), true); }
  }

  /// <summary>
  /// Reports are read for a particular volume path, so this runs whenever the volume or the
  /// diagnosis is reset.
  /// </summary>
  void ResetReports() {
    reportProfiles = null;
    selectedReport = null;
    reportProfile = null;
    reportsOpen = reportsListed = false;
  }

  /// <summary>
  /// Before any listing, or after a listing that returned null or no profiles, it shows a List
  /// button, with an explanation after a failed or empty listing. Once profiles exist, it shows a
  /// profile picker, a Read button and details of the last report read.
  /// </summary>
  void AddReportSection() {
    var panel = new StackPanel { Margin = new Thickness(12, 4, 0, 6) };
    panel.Children.Add(Theme.Label(T("FolderReportHint"), 13, Theme.Muted));
    if (!reportsListed || reportProfiles is not { Length: > 0 }) {
      if (reportsListed)
        panel.Children.Add(Theme.Label(T(reportProfiles is null
          ? "ReportUnavailable" : "NoReportProfiles"), 13, Theme.Muted));
      var list = ActionButton("ListReports",
        async (_, _) => await RunAsync(ListReportsAsync));
      list.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      panel.Children.Add(list);
    } else {
      var profileLabel = Theme.Label(T("ReportProfile"), 12, Theme.Muted);
      panel.Children.Add(profileLabel);
      var profiles = new System.Windows.Controls.ComboBox {
        DisplayMemberPath = nameof(SpaceAnalyzerProfile.Name),
        ItemsSource = reportProfiles,
        SelectedItem = reportProfile };
      AutomationProperties.SetLabeledBy(profiles, profileLabel);
      panel.Children.Add(profiles);
      // Choosing another profile discards the shown report, which belonged to the previous
      // profile.
      profiles.SelectionChanged += (_, _) => {
        reportProfile = profiles.SelectedItem as SpaceAnalyzerProfile;
        selectedReport = null;
        RenderPage();
      };
      var read = ActionButton("ReadReport",
        async (_, _) => await RunAsync(ReadReportAsync));
      read.IsEnabled = reportProfile is not null;
      read.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      panel.Children.Add(read);
      if (selectedReport is { } report) {
        // Ready has three states, and null is shown as unknown rather than treated as not ready.
        panel.Children.Add(Theme.Label(T(report.Ready switch {
          true => "ReportReady",
          false => "ReportNotReady",
          null => "ReportUnknown"
        }), 13));
        // "G" shows date and time. "d" shows the short date only, used when the report carries no
        // time of day.
        if (report.NasTime is { } time)
          panel.Children.Add(Theme.Label(F("ReportTime", time.ToString(
            report.IncludesTime ? "G" : "d", CultureInfo.CurrentCulture)),
            13, Theme.Muted));
        panel.Children.Add(Theme.Label(F("ReportScope",
          NameList(report.ReportedShares)), 13, Theme.Muted));
        panel.Children.Add(Theme.Label(F("VolumeMatches", volume!.Path,
          NameList(report.VolumeMatches)), 13, Theme.Muted));
      }
    }
    // The expander is recreated on each render, and reportsOpen restores whether it was expanded.
    var expander = new System.Windows.Controls.Expander {
      Header = T("Reports"), Content = panel, IsExpanded = reportsOpen,
      Foreground = Theme.Text, Margin = new Thickness(0, 9, 0, 4) };
    expander.Expanded += (_, _) => reportsOpen = true;
    expander.Collapsed += (_, _) => reportsOpen = false;
    content.Children.Add(expander);
  }

  /// <summary>
  /// A null result means reports are unavailable, while an empty array means no profiles.
  /// AddReportSection shows different text for each. The first profile is selected.
  /// </summary>
  async Task ListReportsAsync(Threading.CancellationToken ct) {
    var read = await new SpaceAnalyzerReports(binding).ListAsync(ct);
    ct.ThrowIfCancellationRequested();
    binding.RequireCurrent();
    reportProfiles = read;
    reportsListed = true;
    reportProfile = read?.FirstOrDefault();
    selectedReport = null;
    Status("");
  }

  /// <summary>
  /// Does nothing without a volume and a chosen profile. The diagnosis shares are passed only when
  /// the share list is known; otherwise null is passed.
  /// </summary>
  async Task ReadReportAsync(Threading.CancellationToken ct) {
    if (volume is not { } target || reportProfile is not { } chosen) return;
    selectedReport = null;
    var report = await new SpaceAnalyzerReports(binding).ReadAsync(chosen,
      target.Path, diagnosis?.SharesKnown == true ? diagnosis.Shares : null,
      ct);
    ct.ThrowIfCancellationRequested();
    binding.RequireCurrent();
    selectedReport = report;
    Status("");
  }

  /// <summary>
  /// Rebuilds the whole content from the window's fields after each state change. Controls created
  /// here keep nothing that is not written back to a field. It ends with SetEnabled so the new
  /// content follows the busy state.
  /// </summary>
  void RenderPage() {
    content.Children.Clear();
    foreach (var item in tabs.Children.OfType<System.Windows.Controls.Button>()) {
      if (Equals(item.Tag, page)) {
        item.Background = Theme.Selected;
        item.BorderBrush = Theme.Accent;
        item.FontWeight = FontWeights.SemiBold;
      } else {
        item.ClearValue(System.Windows.Controls.Button.BackgroundProperty);
        item.ClearValue(System.Windows.Controls.Button.BorderBrushProperty);
        item.FontWeight = FontWeights.Normal;
      }
    }
    if (volume is null) Line(T("SelectVolume"));
    else switch (page) {
      case Page.Usage: ShowUsage(); break;
      case Page.Shares: ShowShares(); break;
      default: ShowChange(); break;
    }
    SetEnabled();
  }

  static string Timestamp(DateTimeOffset time) =>
    time.LocalDateTime.ToString("G", CultureInfo.CurrentCulture);

  /// <summary>
  /// A null size is shown with the "Unknown" text.
  /// </summary>
  static string Bytes(long? value) =>
    value is { } bytes ? Display.Bytes(bytes) : T("Unknown");

  void Line(string text, bool prominent = false) =>
    content.Children.Add(Theme.Label(text,
      prominent ? 17 : 13, prominent ? Theme.Text : Theme.Muted));

  void Heading(string text) => content.Children.Add(Studio.Heading(text));

  System.Windows.Controls.WrapPanel ActionRow() {
    var row = new System.Windows.Controls.WrapPanel {
      Margin = new Thickness(0, 5, 0, 4) };
    content.Children.Add(row);
    return row;
  }

  /// <summary>
  /// Adds a two-column row with the label on the left and the value right-aligned. The label column
  /// gets a 1.2 star share against 1 for the value.
  /// </summary>
  void Reading(string label, string value,
      System.Windows.Media.Brush? color = null) {
    var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
    grid.ColumnDefinitions.Add(new ColumnDefinition {
      Width = new GridLength(1.2, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.Children.Add(Theme.Label(label, 13, Theme.Text));
    var text = Theme.Label(value, 14, color ?? Theme.Text);
    text.TextAlignment = TextAlignment.Right;
    text.Margin = new Thickness(8, 2, 0, 2);
    Grid.SetColumn(text, 1);
    grid.Children.Add(text);
    content.Children.Add(grid);
  }

  void ShowUsage() {
    var current = volume!;
    Heading(T("Capacity"));
    Reading(T("Used"), Bytes(current.Used));
    Reading(T("Free"), Bytes(current.Free), Theme.Accent);
    // The bar is drawn only when the total is positive and the used size is known, so its maximum
    // is never zero.
    if (current.Total is { } capacity && capacity > 0 &&
        current.Used is { } used) {
      var bar = new System.Windows.Controls.ProgressBar {
        Maximum = capacity, Value = used, Height = 5,
        Foreground = Theme.Accent, Background = Theme.Line,
        BorderThickness = new Thickness(0),
        Margin = new Thickness(0, 3, 0, 4) };
      AutomationProperties.SetName(bar, T("Capacity"));
      content.Children.Add(bar);
    }
    Line(F("Sample", Timestamp(current.Time)));
    content.Children.Add(Divider());
    Heading(T("Breakdown"));
    // When no category has a size, the message follows the status: Disabled, Calculating, or
    // unknown for anything else, including no diagnosis at all.
    if (diagnosis is null || diagnosis.Usage.All(item => item.Bytes is null)) {
      Line(T(diagnosis?.Status switch {
        SpaceUsageStatus.Disabled => "BreakdownDisabled",
        SpaceUsageStatus.Calculating => "BreakdownCalculating",
        _ => "BreakdownUnknown"
      }));
    } else {
      if (breakdownReadAt is { } readAt)
        Line(F("BreakdownRead", Timestamp(readAt)));
      // Sorting descending on a nullable size puts categories with unknown size last, because the
      // default comparer ranks null below every number.
      foreach (var item in diagnosis.Usage.OrderByDescending(
          item => item.Bytes)) {
        Reading(SpaceDiagnosisText.Category(item.Key), Bytes(item.Bytes));
      }
    }
    // Extra hints appear only for the Snapshots and Drive categories, and only when their size is
    // above zero.
    foreach (var item in diagnosis?.Usage.Where(
      item => item.Bytes is > 0).OrderByDescending(item => item.Bytes) ??
      Enumerable.Empty<SpaceUsage>())
      if (item.Key is "Snapshots" or "Drive")
        Line(T(item.Key + "Hint"));
    var row = ActionRow();
    row.Children.Add(ActionButton("ViewShares",
      (_, _) => SelectPage(Page.Shares)));
    row.Children.Add(ActionButton("OpenDsm",
      (_, _) => OpenStorageManager()));
    // A mounted but unrecognised filesystem should stay inspectable. Hide only
    // the space-reclamation status we cannot interpret accurately.
    if (current.FileSystem is "" or "btrfs") {
      // The reclamation row appears only when a state was read.
      if (reclamation?.State is { } state) {
        Reading(T("Reclamation"), ReclaimLabel(state));
        if (reclaimSample is { } readAt)
          Line(F("ReclaimSample", Timestamp(readAt)));
      }
      Line(T("ScrubHint"));
    }
    AddReportSection();
  }

  void SelectPage(Page next) {
    page = next;
    RenderPage();
    scroller.ScrollToTop();
  }

  /// <summary>
  /// Compares the saved baseline with the current volume measurement and offers saving a new
  /// baseline, remeasuring and timed following. For btrfs or an unnamed file system it also shows
  /// the reclamation details.
  /// </summary>
  void ShowChange() {
    Heading(T("MeasuredChange"));
    var current = ToMeasurement(volume);
    // A single before/now same-volume comparison cannot prove that deletion caused
    // the increase. Keep the difference neutral: it may equally be a download,
    // a Synology task, protection retention settling, or a concurrent user.
    if (before is not null) {
      // NetChange may return null. A positive change uses the Gain text, and a negative one uses
      // Loss with the sign removed, so a change of -500 is shown as Loss with Bytes(500).
      var delta = current is null ? null :
        SpaceBaselineStore.NetChange(before, current);
      string text;
      if (delta is { } change)
        text = change > 0 ? F("Gain", Bytes(change))
          : change < 0 ? F("Loss", Bytes(-change))
          : T("Unchanged");
      else text = current?.TotalBytes != before.TotalBytes ||
          current?.MeasuredAt != before.MeasuredAt
        ? T("NotComparable") : T("AwaitNext");
      Line(text, true);
      Reading(F("BeforeAt", Timestamp(before.MeasuredAt)),
        Bytes(before.FreeBytes));
    } else Line(T(current is null || profile is null
      ? "MeasurementMissing" : "BeforeHint"));
    Reading(F("NowAt", Timestamp(volume!.Time)), Bytes(volume!.Free),
      Theme.Accent);
    Line(T("NetHint"));
    var row = ActionRow();
    var save = ActionButton(before is null ? "SaveBefore" : "NewBefore",
      async (_, _) => await RunAsync(SaveBeforeAsync));
    // Saving needs a measurable volume and a profile key to store it under.
    save.IsEnabled = current is not null && profile is not null;
    row.Children.Add(save);
    row.Children.Add(ActionButton("MeasureAgain",
      async (_, _) => await RunAsync(ReadLatestAsync)));
    // The checkbox is recreated on each render, so its state lives in following. It is enabled
    // only once a baseline exists, because following without one has nothing to compare against.
    var follow = new System.Windows.Controls.CheckBox {
      Content = T("Follow"), IsChecked = following, IsEnabled = before is not null,
      Foreground = Theme.Text, Margin = new Thickness(0, 5, 0, 7) };
    follow.Checked += (_, _) => { following = true; timer.Start(); };
    follow.Unchecked += (_, _) => { following = false; timer.Stop(); };
    content.Children.Add(follow);
    // The reclamation section is shown only for btrfs or an unnamed file system, matching the
    // condition under which it was read.
    if (volume.FileSystem is not ("" or "btrfs")) return;
    content.Children.Add(Divider());
    Heading(T("Reclamation"));
    var info = reclamation;
    if (info?.State is { } raw)
      Reading(T("State"), ReclaimLabel(raw));
    else Line(T("ReclaimUnknown"));
    if (info?.DelayedUntil is { } until)
      Reading(T("DelayedUntil"), Timestamp(until));
    if (info?.PendingSubvolumes is { } pending)
      Reading(T("PendingSubvolumes"), pending.ToString("N0", CultureInfo.CurrentCulture));
    if (info?.ScheduledHours is { } hours)
      Reading(T("Schedule"), F("ScheduledHours", hours));
    if (reclaimSample is { } sample)
      Line(F("ReclaimSample", Timestamp(sample)));
    Line(T("ReclaimHint"));
  }

  /// <summary>
  /// Known states map to translated labels, and any other state string is shown exactly as
  /// received.
  /// </summary>
  static string ReclaimLabel(string raw) => raw switch {
    "running" => T("Running"),
    "idle" => T("Idle"),
    "delay" => T("Delayed"),
    "pause" => T("Paused"),
    _ => raw
  };

  /// <summary>
  /// Lists measured share sizes and a picker for the share whose recycle bin is inspected, emptied
  /// and verified. Without a known share list it shows only a notice.
  /// </summary>
  void ShowShares() {
    Heading(T("Shares"));
    if (diagnosis?.SharesKnown != true) {
      Line(T("SharesUnknown")); return;
    }
    if (diagnosis.Shares.Length == 0) { Line(T("NoShares")); return; }
    Line(T("FolderHint"));
    ActionRow().Children.Add(ActionButton("MeasureShares", async (_, _) =>
      await RunAsync(ScanSharesAsync)));
    // Largest sizes come first, and ties, including all unknown sizes, are ordered by name
    // ignoring case.
    foreach (var item in sizes.OrderByDescending(item => item.Value)
        .ThenBy(item => item.Key.Name, StringComparer.CurrentCultureIgnoreCase))
      Reading(item.Key.Name, Bytes(item.Value));
    content.Children.Add(Divider());
    var binHeading = Studio.Heading(T("Bin"));
    // The same shares combo box is added again on each render. That works because content.Children
    // was cleared first, which detaches it from its previous parent.
    AutomationProperties.SetLabeledBy(shares, binHeading);
    content.Children.Add(binHeading);
    content.Children.Add(shares);
    if (shares.SelectedItem is not ManagedShare share) return;
    if (!recycle.CanInspect(share)) {
      Line(T("BinUnavailable")); return;
    }
    ActionRow().Children.Add(ActionButton("InspectBin", async (_, _) =>
      await RunAsync(ct => InspectBinAsync(share, ct))));
    // The inspection is shown only when it belongs to the selected share.
    if (preview?.Share == share) {
      Line(F("BinCount", preview.Path, preview.Total), true);
      Reading(T("FolderSize"), Bytes(binBytes));
      if (preview.Names.Count > 0)
        Line(string.Join(Environment.NewLine, preview.Names));
      // The name list may be shorter than the total. For example, 20 names out of a total of 135
      // adds the line saying 20 of 135 are shown.
      if (preview.Total > preview.Names.Count)
        Line(F("PreviewLimited", preview.Names.Count, preview.Total));
      if (preview.Total > 0) {
        var button = ActionButton("EmptyBin",
          async (_, _) => await ConfirmEmptyAsync());
        // Emptying needs write permission, a profile key and a measurable volume for the baseline,
        // the bin's consent, and no unfinished attempt on this share.
        button.IsEnabled = CanWrite() && profile is not null &&
          ToMeasurement(volume) is not null && recycle.CanEmpty(preview) &&
          submitted?.Share != share;
        if (!CanWrite()) {
          button.ToolTip = UiText.Get("Ops.Pending");
          System.Windows.Controls.ToolTipService.SetShowOnDisabled(
            button, true);
        }
        ActionRow().Children.Add(button);
      }
    }
    // Verify stays available while an empty sent for this share still awaits a final result.
    if (submitted?.Share == share)
      ActionRow().Children.Add(ActionButton("VerifyBin",
        async (_, _) => await RunAsync(VerifyBinAsync)));
  }

  /// <summary>
  /// Measures shares one at a time and skips those already measured. It re-renders after each share
  /// so sizes appear as they arrive. A cancel between shares keeps the sizes already read.
  /// </summary>
  async Task ScanSharesAsync(Threading.CancellationToken ct) {
    foreach (var share in diagnosis?.Shares ?? [])
      if (!sizes.ContainsKey(share)) {
        ct.ThrowIfCancellationRequested();
        binding.RequireCurrent();
        sizes[share] = await service.MeasureAsync(volume!, share, false, ct);
        RenderPage();
      }
  }

  /// <summary>
  /// Clears the old inspection first, so a failure leaves nothing stale. When the bin holds no
  /// items, the size is recorded as 0 without another measurement.
  /// </summary>
  async Task InspectBinAsync(ManagedShare share,
      Threading.CancellationToken ct) {
    preview = null; binBytes = null;
    preview = await recycle.InspectAsync(share, ct);
    if (preview.Total == 0) {
      binBytes = 0;
      Status("");
      return;
    }
    binBytes = await service.MeasureAsync(volume!, share, true, ct);
    Status("");
  }

  /// <summary>
  /// This runs outside RunAsync until the dialog is confirmed, so it checks write permission, busy
  /// state and duplicate attempts itself. The dialog names the bin path, volume, server, account
  /// and item count.
  /// </summary>
  async Task ConfirmEmptyAsync() {
    var target = preview;
    if (!CanWrite()) {
      Status(UiText.Get("Ops.Pending"), true);
      return;
    }
    if (target is null || request is not null || volume is null ||
        submitted?.Share == target.Share || !recycle.CanEmpty(target)) return;
    var message = F("ConfirmEmpty", target.Path, volume.Path,
      client.Address.Authority, account, target.Total);
    var dialog = new UpdateConfirmationWindow(T("EmptyBin"),
      message, T("EmptyConfirmed"), T("Bin")) {
      Owner = this, MinWidth = 335,
      Width = Math.Min(500, ActualWidth) };
    if (dialog.ShowDialog() == true && binding.IsCurrent)
      await RunAsync(async ct => {
        // Write permission is checked again inside the operation, because settings may change
        // while the dialog is open.
        if (!CanWrite())
          throw new InvalidOperationException(UiText.Get("Ops.Pending"));
        // The baseline is saved right before the empty, and if saving fails the empty is never
        // sent because the exception ends the operation.
        await SaveBeforeAsync(ct);
        writing = true;
        SetEnabled();
        Status(T("Emptying"));
        // submitted is set before the request, so the duplicate guard covers the attempt while it
        // is in flight.
        submitted = target;
        SpaceRecycleResult result;
        try { result = await recycle.EmptyAsync(target, ct); }
        finally { CompleteAttempt(target); }
        await AfterBinAsync(result, ct);
      });
  }

  /// <summary>
  /// Drops the inspection, bin size and the share's measured size, which the empty made outdated.
  /// </summary>
  void CompleteAttempt(SpaceRecyclePreview target) {
    preview = null; binBytes = null; sizes.Remove(target.Share);
    // An uncertain outcome keeps the duplicate-request guard until verified.
    if (!target.NeedsVerification) submitted = null;
  }

  /// <summary>
  /// Rechecks the bin named by the last unconfirmed empty and reports the result the same way as
  /// the empty itself.
  /// </summary>
  async Task VerifyBinAsync(Threading.CancellationToken ct) {
    if (submitted is null) return;
    var result = await recycle.VerifyAsync(submitted, ct);
    await AfterBinAsync(result, ct);
  }

  /// <summary>
  /// Empty or Cleaned counts as clean. Pending and Rejected become "BinRemaining", and any other
  /// result becomes "BinUnknown", which keeps submitted so Verify stays available. The volume is
  /// then reread for the Change tab.
  /// </summary>
  async Task AfterBinAsync(SpaceRecycleResult result,
      Threading.CancellationToken ct) {
    var clean = result is SpaceRecycleResult.Empty or SpaceRecycleResult.Cleaned;
    // A verification's answer is final: the bin is clean, or it still holds items and can be inspected again.
    if (clean || result == SpaceRecycleResult.Rejected) {
      submitted = null; preview = null; binBytes = null;
    }
    var outcome = T(clean ? "BinEmpty" : result switch {
      SpaceRecycleResult.Pending or SpaceRecycleResult.Rejected => "BinRemaining",
      _ => "BinUnknown"
    });
    try {
      await FreshAsync(ct);
      Status(outcome, !clean);
    } catch (Exception error) when (
        error is not OperationCanceledException && binding.IsCurrent) {
      Status(outcome + " " + T("AfterFailed"), true);
    }
    // Switches to the Change tab without rendering, because RunAsync's finally block re-renders
    // afterwards.
    page = Page.Change;
    scroller.ScrollToTop();
  }

  /// <summary>
  /// A null list gives "Unknown" and an empty one gives "NoMatches". Otherwise the names are joined
  /// with commas.
  /// </summary>
  internal static string NameList(string[]? names) =>
    names is null ? T("Unknown")
      : names.Length == 0 ? T("NoMatches")
      : string.Join(", ", names);
}

/*
 * Reads and changes the start time of one DSM scheduled task through the TaskScheduler API, and
 * wraps that in a small WPF dialog. ScheduleManagement.ReadAsync first confirms the task is still
 * listed, then fetches it with "get" version 4 and validates every field through
 * ScheduleManagementFormat before building a ScheduleTaskTime. ChangeAsync re-reads the task,
 * checks that nothing drifted, sends "set" with the edited schedule, and then reads once more to
 * verify the result. The window loads the task when it opens and enables Save only for a valid new
 * time. It asks for confirmation before writing, and whenever the session changes or a read or
 * write fails it falls back to a link into DSM's Task Scheduler.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

public sealed class ScheduleManagement
{
    /// <summary>
    /// API name used for both the get and set requests, and passed to ConfirmChange by the window
    /// after a verified write.
    /// </summary>
    public const string Api = "SYNO.Core.TaskScheduler";

    /// <summary>
    /// Every request goes through this object. The window supplies one built with a callback that
    /// throws OperationCanceledException once the dialog's session is no longer current.
    /// </summary>
    private readonly IDsmOperations api;

    public ScheduleManagement(IDsmOperations api) => this.api = api;

    /// <summary>
    /// Both versions must be reported as supported, although reads and writes here only use version
    /// 4.
    /// </summary>
    public bool Available => api.Supports(Api, 4) && api.Supports(Api, 3);

    /// <summary>
    /// Builds a link on the validated NAS address that opens Admin Center at the Task Scheduler
    /// page; launchParam carries the URL-encoded "fn=..." value.
    /// </summary>
    public static Uri DsmPage(Uri nasAddress) =>
        new(DsmClient.ValidateAddress(nasAddress.AbsoluteUri),
            "/webman/index.cgi?launchApp=SYNO.SDS.AdminCenter.Application" +
            "&launchParam=fn%3DSYNO.SDS.AdminCenter.TaskScheduler.Main");

    /// <summary>
    /// Order of checks: missing API gives NotSupportedException, and a task no longer listed gives
    /// InvalidOperationException with the "Changed" text. Mismatched identity fields or non-boolean
    /// flags give InvalidDataException, and an editable owner of root gives NotSupportedException.
    /// Only a fully validated response becomes a ScheduleTaskTime.
    /// </summary>
    public async Task<ScheduleTaskTime> ReadAsync(
        ScheduleTaskTarget target, CancellationToken ct)
    {
        if (!Available) throw new NotSupportedException();
        var rows = await new NasAdministration(api)
            .ListAsync(AdministrationPage.Schedule, ct);
        // The target is compared with == against each listed task, so a task that was deleted or
        // whose listed identity changed is reported as changed before any get is sent.
        if (!rows.Any(r => r.ScheduleTask == target))
            throw new InvalidOperationException(
                ScheduleManagementText.Get("Changed"));
        var values = new Dictionary<string, string>
        {
            ["id"] = target.Id.ToString(CultureInfo.InvariantCulture),
            ["real_owner"] = target.RealOwner,
        };
        // The get request is keyed by both id and real_owner, the same pair that the set request
        // sends.
        var data = await api.RequestAsync(Api, "get", 4, values, ct);
        var id = Json.Child(data, "id");
        var enabled = Json.Child(data, "enable");
        var owner = Json.Child(data, "owner");
        // The response must echo exactly the target's id, name, real_owner and type. The owner
        // must be a non-blank string and enable a JSON boolean; anything else rejects the whole
        // read.
        if (id.ValueKind is not JsonValueKind.Number || !id.TryGetInt32(out var actual)
            || actual != target.Id || Json.Text(data, "name") != target.Name
            || Json.Text(data, "real_owner") != target.RealOwner
            || Json.Text(data, "type") != target.Type
            || owner.ValueKind is not JsonValueKind.String
            || string.IsNullOrWhiteSpace(owner.GetString())
            || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException();
        var nameAccess = Json.Child(data, "can_edit_name");
        var ownerAccess = Json.Child(data, "can_edit_owner");
        if (nameAccess.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || ownerAccess.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException();
        // Tasks whose editable owner is root never reach the editor, because the read fails and
        // the window shows only the DSM fallback.
        if (ownerAccess.GetBoolean() && owner.GetString() == "root")
            throw new NotSupportedException();
        // Custom tasks keep extra as null, so ChangeAsync sends no extra field for them. Clone
        // lets the element outlive the response it came from.
        JsonElement? extra = null;
        if (target.Type != "custom")
        {
            var candidate = Json.Child(data, "extra");
            if (!ScheduleManagementFormat.ValidExtra(target.Type, candidate))
                throw new InvalidDataException();
            extra = candidate.Clone();
        }
        // The schedule goes through ScheduleManagementFormat.Read, which throws on any unexpected
        // field or value and returns only the fields that are sent back.
        return new ScheduleTaskTime(
            target, owner.GetString()!, enabled.GetBoolean(),
            nameAccess.GetBoolean(), ownerAccess.GetBoolean(),
            ScheduleManagementFormat.Read(Json.Child(data, "schedule")), extra);
    }

    /// <summary>
    /// Returns true only when the read after the write matches the expected state. It returns false
    /// if cancellation arrives after the write or if that verification read fails with an expected
    /// failure. The new time must differ from the loaded start and pass Allows, otherwise
    /// ArgumentOutOfRangeException is thrown.
    /// </summary>
    public async Task<bool> ChangeAsync(
        ScheduleTaskTime original, TimeOnly next, CancellationToken ct)
    {
        if (next == original.Start || !original.Allows(next))
            throw new ArgumentOutOfRangeException(nameof(next));

        // Re-reading right before the write catches edits made elsewhere since the dialog loaded.
        // Any mismatch with the originally loaded schedule aborts without writing.
        var fresh = await ReadAsync(original.Target, ct);
        if (!original.Matches(fresh, original.Schedule))
            throw new InvalidOperationException(
                ScheduleManagementText.Get("Changed"));
        // The edited schedule is both the value sent and the value the verification read must
        // show.
        var changed = fresh.WithTime(next);
        var values = new Dictionary<string, string>
        {
            ["id"] = fresh.Target.Id.ToString(CultureInfo.InvariantCulture),
            ["real_owner"] = fresh.Target.RealOwner,
            ["enable"] = fresh.Enabled ? "true" : "false",
            ["schedule"] = changed.ToJsonString(),
        };
        // Name and owner are included only when the NAS reports them as editable.
        if (fresh.NameEditable) values.Add("name", fresh.Target.Name);
        if (fresh.OwnerEditable) values.Add("owner", fresh.Owner);
        if (fresh.Extra is { } extra)
            values.Add("extra", extra.GetRawText());
        // This is the last point where cancellation can stop the request before the write is sent.
        ct.ThrowIfCancellationRequested();
        try
        {
            await api.RequestAsync(Api, "set", 4, values, ct);
        }
        catch (DsmException error) when (error.Code is >= 102 and <= 107 or 119)
        {
            throw;
        }
        catch (Exception error) when (ExpectedFailure(error))
        {
        }
        // After cancellation no verification is attempted, so the outcome is reported as
        // unverified.
        if (ct.IsCancellationRequested) return false;
        // A NAS can commit the write and still expose a dropped connection or an
        // unusable follow-up response. Reconcile once so the caller remains the
        // dialog owner and can reveal the verified result.
        try
        {
            // Keeps the pre-write state so Matches can compare the re-read task against it, with
            // the changed schedule as the expected schedule.
            var before = fresh;
            fresh = await ReadAsync(fresh.Target, ct);
            return before.Matches(fresh, changed);
        }
        catch (Exception error) when (ExpectedFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// These exception types are treated as an ordinary failed operation by both the service and
    /// the window; any other type propagates. OperationCanceledException is included, so
    /// stale-session and closing cancellations take the same path.
    /// </summary>
    internal static bool ExpectedFailure(Exception error) =>
        error
            is DsmException or IOException or InvalidDataException
            or HttpRequestException or JsonException or OperationCanceledException
            or InvalidOperationException or NotSupportedException;
}

/// <summary>
/// Validators that accept only closed, known shapes of schedule and task-type extra data.
/// </summary>
internal static class ScheduleManagementFormat
{
    /// <summary>
    /// True only for an object whose property names all appear in names, each at most once, because
    /// Remove returns false for an unknown or repeated name. Missing names are allowed. Example:
    /// names {a, b} with an object containing a twice fails on the second a.
    /// </summary>
    private static bool KnownFields(JsonElement data, params string[] names)
    {
        if (data.ValueKind is not JsonValueKind.Object) return false;
        var remaining = new HashSet<string>(names, StringComparer.Ordinal);
        return data.EnumerateObject().All(p => remaining.Remove(p.Name));
    }

    /// <summary>
    /// True only for a JSON number that fits Int32 and lies within min..max inclusive; callers use
    /// value only when the result is true.
    /// </summary>
    private static bool Number(JsonElement data, string key, int min, int max, out int value)
    {
        value = 0;
        var v = Json.Child(data, key);
        return v.ValueKind is JsonValueKind.Number && v.TryGetInt32(out value)
            && value >= min && value <= max;
    }

    /// <summary>
    /// Returns a fresh object with only the fields that are sent back. version is always dropped,
    /// and of date and week_day only the one matching date_type is kept.
    /// </summary>
    public static JsonObject Read(JsonElement data)
    {
        string[] required =
            ["date", "date_type", "week_day", "repeat_date", "monthly_week",
             "hour", "minute", "repeat_hour", "repeat_min", "last_work_hour",
             "repeat_hour_store_config", "repeat_min_store_config", "version"];
        // Cross-field rules: repeat_min must be one of 0, 1, 5, 10, 15, 20 or 30, and minute and
        // hour repetition cannot both be set. When either repeats, the start hour cannot exceed
        // last_work_hour. Example: hour 22 with last_work_hour 20 and repeat_hour 2 is rejected.
        if (!KnownFields(data, required)
            || !Number(data, "date_type", 0, 1, out var type)
            || !Number(data, "repeat_date", 0, 1003, out var repeatDate)
            || !Number(data, "hour", 0, 23, out var hour)
            || !Number(data, "minute", 0, 59, out var minute)
            || !Number(data, "repeat_hour", 0, 23, out var repeatHour)
            || !Number(data, "repeat_min", 0, 30, out var repeatMinute)
            || !Number(data, "last_work_hour", 0, 23, out var lastHour)
            || repeatMinute is not (0 or 1 or 5 or 10 or 15 or 20 or 30)
            || repeatMinute > 0 && repeatHour > 0
            || (repeatMinute > 0 || repeatHour > 0) && hour > lastHour)
            throw new InvalidDataException();
        // monthly_week must be an array of ordinal names; an empty array passes.
        var monthlyWeek = Json.Child(data, "monthly_week");
        if (monthlyWeek.ValueKind is not JsonValueKind.Array
            || !monthlyWeek.EnumerateArray().All(w =>
                w.ValueKind is JsonValueKind.String && w.GetString()
                    is "first" or "second" or "third" or "fourth" or "fifth" or "last"))
            throw new InvalidDataException();
        var result = new JsonObject
        {
            ["date_type"] = type,
            ["repeat_date"] = repeatDate,
            ["monthly_week"] = JsonNode.Parse(monthlyWeek.GetRawText()),
            ["hour"] = hour,
            ["minute"] = minute,
            ["repeat_hour"] = repeatHour,
            ["repeat_min"] = repeatMinute,
            ["last_work_hour"] = lastHour,
        };
        (string Key, int Max)[] storeLists =
        [
            ("repeat_hour_store_config", 23),
            ("repeat_min_store_config", 59),
        ];
        // Both store lists are optional. When present, each must be an array of integers from 1 to
        // its max, and it is copied unchanged.
        foreach (var (key, max) in storeLists)
        {
            var list = Json.Child(data, key);
            if (list.ValueKind is JsonValueKind.Undefined) continue;
            if (list.ValueKind is not JsonValueKind.Array
                || !list.EnumerateArray().All(v =>
                    v.ValueKind is JsonValueKind.Number && v.TryGetInt32(out var n)
                        && n >= 1 && n <= max))
                throw new InvalidDataException();
            result[key] = JsonNode.Parse(list.GetRawText());
        }
        // Weekly form: repeat_date must be 1001 to 1003 and week_day a comma list of distinct
        // single digits 0 to 6. "1,3,5" passes, "1,1" fails on Distinct, and an empty text fails
        // because Split yields one empty part.
        if (type == 0)
        {
            var day = Json.Text(data, "week_day");
            var parts = day.Split(',');
            if (repeatDate is < 1001 or > 1003
                || !parts.All(d => d.Length == 1 && d[0] is >= '0' and <= '6')
                || parts.Distinct().Count() != parts.Length)
                throw new InvalidDataException();
            result["week_day"] = day;
        }
        else
        {
            // Date form: repeat_date must be 0 to 3 or 5, and date must parse as year/month/day,
            // with unpadded month and day accepted.
            var date = Json.Text(data, "date");
            if (repeatDate is not (>= 0 and <= 3 or 5)
                || !DateOnly.TryParseExact(
                    date, "yyyy/M/d", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
                throw new InvalidDataException();
            result["date"] = date;
        }
        return result;
    }

    /// <summary>
    /// Validates extra per task type. Any type other than beep, service or recycle returns false,
    /// so ReadAsync rejects every non-custom task outside these three.
    /// </summary>
    public static bool ValidExtra(string type, JsonElement extra)
    {
        return type switch
        {
            "beep" when KnownFields(extra, ["beep_duration"])
                && int.TryParse(Json.Text(extra, "beep_duration"),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var duration)
                => duration is >= 1 and <= 600,
            "service" when
                KnownFields(extra, ["action", "services"])
                && Json.Text(extra, "action") is "start" or "stop"
                && Json.Child(extra, "services") is { ValueKind: JsonValueKind.Array } list
                && list.GetArrayLength() > 0
                && list.EnumerateArray().All(ValidService)
                => true,
            "recycle" when KnownFields(extra, ["clean_share_policy", "clean_file_policy"])
                && ValidShares(Json.Child(extra, "clean_share_policy"))
                && ValidPolicy(Json.Child(extra, "clean_file_policy"))
                => true,
            _ => false,
        };
    }

    /// <summary>
    /// A service entry needs a boolean enable, a type of service or package, and a non-empty string
    /// id made only of ASCII letters, digits, '-', '.' or '_'.
    /// </summary>
    private static bool ValidService(JsonElement item)
    {
        if (!KnownFields(item, ["id", "type", "enable"])
            || Json.Child(item, "enable").ValueKind
                is not (JsonValueKind.True or JsonValueKind.False)
            || Json.Text(item, "type") is not ("service" or "package")
            || Json.Child(item, "id").ValueKind is not JsonValueKind.String)
            return false;
        var id = Json.Text(item, "id");
        return id is { Length: > 0 } && id.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    /// <summary>
    /// Without a shares field, clean_all must be true. With shares, clean_all must be boolean and
    /// shares an array, which must be non-empty unless clean_all is true. Each name must be
    /// non-empty, not "." or "..", and free of control characters and slashes.
    /// </summary>
    private static bool ValidShares(JsonElement item)
    {
        if (!KnownFields(item, ["clean_all", "shares"])) return false;
        var all = Json.Child(item, "clean_all").ValueKind;
        var shares = Json.Child(item, "shares");
        if (shares.ValueKind is JsonValueKind.Undefined)
            return all is JsonValueKind.True;
        return all is JsonValueKind.True or JsonValueKind.False
            && shares.ValueKind is JsonValueKind.Array
            && (all is JsonValueKind.True || shares.GetArrayLength() > 0)
            && shares.EnumerateArray().All(value =>
            {
                var name = value.ValueKind is JsonValueKind.String
                    ? value.GetString() : null;
                return name is { Length: > 0 } && name is not ("." or "..")
                    && !name.Any(c => char.IsControl(c) || c is '/' or '\\');
            });
    }

    /// <summary>
    /// The allowed fields depend on the policy kind. time and size must be non-negative Int32
    /// values and sort_type 0 or 1; an unknown kind fails.
    /// </summary>
    private static bool ValidPolicy(JsonElement item)
    {
        var kind = Json.Text(item, "policy");
        return kind switch
        {
            "clean_all" => KnownFields(item, ["policy"]),
            "time" => KnownFields(item, ["policy", "time"])
                && Number(item, "time", 0, int.MaxValue, out _),
            "size" => KnownFields(item, ["policy", "size", "sort_type"])
                && Number(item, "size", 0, int.MaxValue, out _)
                && Number(item, "sort_type", 0, 1, out _),
            _ => false,
        };
    }
}

/// <summary>
/// Looks up strings in the ScheduleManagement resources of this assembly, using the current UI
/// culture unless one is given.
/// </summary>
public static class ScheduleManagementText
{
    private static readonly System.Resources.ResourceManager Resources =
        new("NasDesk.Resources.ScheduleManagement",
            typeof(ScheduleManagementText).Assembly);

    /// <summary>
    /// A missing key throws MissingManifestResourceException instead of returning null.
    /// </summary>
    public static string Get(string key, CultureInfo? culture = null) =>
        Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture)
            ?? throw new System.Resources.MissingManifestResourceException(key);

    /// <summary>
    /// Formats the looked-up pattern with the current culture; the number of placeholders in each
    /// resource must match the values passed.
    /// </summary>
    public static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);
}

/// <summary>
/// Dialog that edits one task's start time. It hides the editor until a read succeeds, blocks
/// closing while a write is pending, and drops to the DSM link whenever editing is no longer
/// possible.
/// </summary>
public sealed class ScheduleManagementWindow : Window
{
    private readonly DsmClient client;
    private readonly Session? session;
    private readonly ScheduleManagement service;
    private readonly AdministrationRow row;
    /// <summary>
    /// Passed to every service call, then cancelled and disposed when the window closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly StackPanel editor = new();
    private readonly TextBox time = new()
    {
        Width = 88, MaxLength = 5,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    private readonly TextBlock current = Theme.Label("", 13, null);
    private readonly TextBlock status = Theme.Label("", 13, Theme.Muted);
    private readonly Button save;
    private readonly Button open;
    /// <summary>
    /// The loaded task state. It is null whenever editing is not possible, which also keeps Save
    /// disabled.
    /// </summary>
    private ScheduleTaskTime? original;
    /// <summary>
    /// Set for the whole save, so closing, saving again and opening DSM are all refused meanwhile.
    /// </summary>
    private bool writing;
    private bool closed;

    /// <summary>
    /// True only after ChangeAsync confirmed the new time by reading it back.
    /// </summary>
    internal bool Verified { get; private set; }

    public ScheduleManagementWindow(DsmClient client, AdministrationRow row)
    {
        this.client = client;
        this.row = row;
        session = client.Session;
        // Before each request this callback makes the request fail with OperationCanceledException
        // if the dialog closed or the client's session changed.
        service = new ScheduleManagement(new SessionOperations(client, () =>
        {
            if (Current) return;
            throw new OperationCanceledException();
        }));
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T(nameof(Title));
        Width = 480; Height = 380;
        MinWidth = 350; MinHeight = 280;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        save = Theme.Button(T("Save"), T("Save"),
            async (_, _) => await SaveAsync());
        open = Theme.Button(T(nameof(OpenDsm)), T(nameof(OpenDsm)),
            (_, _) => OpenDsm());
        var close = Theme.Button(T(nameof(Close)), T(nameof(Close)),
            (_, _) => Close());
        close.IsCancel = true;
        actions.Children.Add(save);
        actions.Children.Add(open);
        actions.Children.Add(close);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var stack = new StackPanel();
        stack.Children.Add(Theme.Label(row.Name, 22, null));
        stack.Children.Add(Theme.Label(ConnectionName, 13, Theme.Muted));
        editor.Margin = new Thickness(0, 16, 0, 10);
        editor.Children.Add(current);
        var timeLabel = Theme.Label(T("NewTime"), 13, null);
        timeLabel.Margin = new Thickness(0, 8, 0, 4);
        System.Windows.Automation.AutomationProperties.SetLabeledBy(time, timeLabel);
        editor.Children.Add(timeLabel);
        editor.Children.Add(time);
        stack.Children.Add(editor);
        stack.Children.Add(status);
        root.Children.Add(new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        time.TextChanged += (_, _) => UpdateSave();
        // Nothing is editable until LoadAsync presents a successfully read task.
        editor.Visibility = save.Visibility = open.Visibility = Visibility.Collapsed;
        status.Text = T("Loading");
        Loaded += async (_, _) => await LoadAsync();
        // While writing, closing is refused so the lifetime token cannot be cancelled in the
        // middle of a write.
        Closing += (_, e) =>
        {
            if (writing) e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            lifetime.Dispose();
        };
    }

    private static string T(string key) =>
        ScheduleManagementText.Get(key);

    private string ConnectionName =>
        session is null ? client.Address.Authority
            : client.Address.Authority + " · " + session.User;

    /// <summary>
    /// Current only while the window is open and the client still holds the same session object it
    /// had at construction. A reconnect or sign-out makes every later step fall back.
    /// </summary>
    private bool Current => !closed && session is not null
        && ReferenceEquals(session, client.Session);

    /// <summary>
    /// 24-hour invariant format, so 7:05 becomes "07:05".
    /// </summary>
    private static string Clock(TimeOnly value) =>
        value.ToString("HH':'mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Applies the same conditions ChangeAsync enforces: exact HH:mm text, a value different from
    /// the loaded start, and acceptance by Allows.
    /// </summary>
    private bool TryInput(out TimeOnly value) =>
        TimeOnly.TryParseExact(
            time.Text, "HH':'mm", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out value)
        && original is not null
        && value != original.Start
        && original.Allows(value);

    private void UpdateSave()
    {
        save.IsEnabled = !writing && Current && TryInput(out _);
    }

    /// <summary>
    /// Drops the loaded state and hides the editor. The DSM link appears only while the session is
    /// still current; otherwise only the session message is shown.
    /// </summary>
    private void Fallback(string reason)
    {
        original = null;
        editor.Visibility = save.Visibility = Visibility.Collapsed;
        open.Visibility = Current ? Visibility.Visible : Visibility.Collapsed;
        status.Text = Current ? reason + Environment.NewLine + T("DsmRoute")
            : T(nameof(Session));
    }

    /// <summary>
    /// Without a current session, the API, or a schedule target on the row, nothing is requested.
    /// </summary>
    private async Task LoadAsync()
    {
        if (!Current || !service.Available || row.ScheduleTask is not { } target)
        {
            Fallback(T("Unsupported"));
            return;
        }
        try
        {
            var value = await service.ReadAsync(target, lifetime.Token);
            if (!Current)
            {
                Fallback(T(nameof(Session)));
                return;
            }
            Present(value);
        }
        catch (Exception error) when (ScheduleManagement.ExpectedFailure(error))
        {
            // After closing, the UI is left untouched.
            if (closed) return;
            // DSM errors with a non-zero code show that code; every other expected failure shows
            // the generic read message.
            Fallback(error is DsmException { Code: not 0 and var code }
                ? ScheduleManagementText.Format("Refused", code)
                : T("CannotRead"));
        }
    }

    private void Present(ScheduleTaskTime value)
    {
        original = value;
        current.Text = ScheduleManagementText.Format(
            "CurrentTime", Clock(value.Start));
        time.Text = Clock(value.Start);
        editor.Visibility = save.Visibility = Visibility.Visible;
        open.Visibility = Visibility.Collapsed;
        status.Text = T("Format");
        UpdateSave();
        time.Focus();
        time.SelectAll();
    }

    /// <summary>
    /// Writes only after an explicit Yes, with No as the default button.
    /// </summary>
    private async Task SaveAsync()
    {
        if (writing || !Current || original is not { } before || !TryInput(out var next))
            return;
        var message = ScheduleManagementText.Format(
            "Confirm", row.Name, ConnectionName,
            Clock(before.Start), Clock(next));
        var choice = MessageBox.Show(
            this, message, T(nameof(Title)),
            MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No);
        // Current is checked again after the modal box, since the session may have changed while
        // it was open.
        if (choice != MessageBoxResult.Yes || !Current) return;
        writing = true;
        time.IsEnabled = false;
        UpdateSave();
        status.Text = T("Working");
        try
        {
            // A false result means the write may or may not have been applied, so the dialog
            // reports the outcome as unknown rather than as failed.
            Verified = await service.ChangeAsync(before, next, lifetime.Token);
            if (Verified && Current)
            {
                // The client is told about the change only after a verified write, using the
                // session this dialog started with.
                client.ConfirmChange(
                    session!, ScheduleManagement.Api, T(nameof(Title)));
                status.Text = ScheduleManagementText.Format(nameof(Verified), Clock(next));
                original = null;
                save.Visibility = editor.Visibility = Visibility.Collapsed;
            }
            else
                Fallback(T("Unknown"));
        }
        catch (Exception error) when (ScheduleManagement.ExpectedFailure(error))
        {
            // Failures include the drift check before the write, which is why non-DSM errors show
            // the "Changed" text.
            Fallback(error is DsmException { Code: not 0 and var code }
                ? ScheduleManagementText.Format("Refused", code)
                : T("Changed"));
        }
        finally
        {
            // Resets only the writing flag and the Save state; the time box stays disabled after a
            // save attempt.
            writing = false;
            UpdateSave();
        }
    }

    /// <summary>
    /// Ignored while a write is pending or once the session is stale.
    /// </summary>
    private void OpenDsm()
    {
        if (!Current || writing) return;
        try
        {
            // Shell execution opens the link with the system's default handler, and the returned
            // process object is disposed straight away.
            Process.Start(new ProcessStartInfo(
                ScheduleManagement.DsmPage(client.Address).AbsoluteUri)
            { UseShellExecute = true })?.Dispose();
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception
            or InvalidOperationException or DsmException)
        {
            status.Text = T("BrowserFailed");
        }
    }
}

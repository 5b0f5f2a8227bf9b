/*
 * Reads DSM administration lists (containers, projects, scheduled tasks, a week of calendar events
 * and Drive team folders) into AdministrationRow values, and restarts containers. Contract maps
 * each page to one DSM API name and version. ListAsync checks that the server advertises that API,
 * requests "list", pages through containers and tasks 100 rows at a time, and hands each JSON item
 * to Parse. RestartAsync calls ListAsync before the request to confirm the container is unchanged,
 * and afterwards to look for a newer start time as proof that the restart happened. Responses with
 * an unexpected shape raise InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace NasDesk;

/// <summary>
/// Started is set only for containers, and only when DSM gives a usable start time; Detail holds
/// the container image or a task's next run.
/// </summary>
public sealed record AdministrationRow(
    string Id, string Name, string State, string Detail, DateTimeOffset? Started = null)
{
    /// <summary>Native DSM trigger values for a user task.</summary>
    public ScheduleTaskTarget? ScheduleTask { get; init; }

    /// <summary>Native DSM on and off action values for a task.</summary>
    public ScheduleActivationTarget? Activation { get; init; }
}

/// <summary>
/// DSM administration lists and container restarts for a signed-in NAS.
/// </summary>
public sealed class NasAdministration
{
    private readonly IDsmOperations api;

    public NasAdministration(IDsmOperations api)
    {
        this.api = api;
    }

    /// <summary>
    /// Any page outside these five throws, so Supports and ListAsync throw for it too.
    /// </summary>
    private static (string Name, int Version) Contract(AdministrationPage page) =>
        page switch
        {
            AdministrationPage.Containers => ("SYNO.Docker.Container", 1),
            AdministrationPage.Projects => ("SYNO.Docker.Project", 1),
            AdministrationPage.Schedule => ("SYNO.Core.TaskScheduler", 3),
            AdministrationPage.Calendar => ("SYNO.Cal.Event", 5),
            AdministrationPage.Drive => ("SYNO.SynologyDrive.TeamFolders", 1),
            _ => throw new ArgumentOutOfRangeException(nameof(page)),
        };

    public bool Supports(AdministrationPage page)
    {
        var (name, version) = Contract(page);
        return api.Supports(name, version);
    }

    /// <summary>
    /// Throws InvalidDataException unless the child has exactly the requested kind, so callers can
    /// enumerate or read it without further checks.
    /// </summary>
    private static JsonElement Require(JsonElement data, string field, JsonValueKind kind)
    {
        var value = Json.Child(data, field);
        if (value.ValueKind != kind)
        {
            throw new InvalidDataException();
        }

        return value;
    }

    /// <summary>
    /// Identifiers and names must be non-empty even when DSM omits the property.
    /// </summary>
    private static string Required(JsonElement item, string field)
    {
        var value = Json.Text(item, field);
        // Null and empty text both fail the pattern and throw.
        return value is { Length: > 0 } ? value : throw new InvalidDataException();
    }

    private static string TextOrUnknown(string value)
    {
        return value.Length > 0 ? value : UiText.Get("Ops.Unknown");
    }

    public async Task<IReadOnlyList<AdministrationRow>> ListAsync(
        AdministrationPage page, CancellationToken ct)
    {
        if (!Supports(page))
        {
            throw new InvalidOperationException(UiText.Get("Ops.NotAdvertised"));
        }

        var (name, version) = Contract(page);
        var args = new Dictionary<string, string>();
        if (page == AdministrationPage.Containers)
        {
            args["type"] = "all";
        }
        if (page == AdministrationPage.Calendar)
        {
            // Events are requested for a window from now to seven days ahead, as Unix seconds in
            // invariant format.
            var now = DateTimeOffset.Now;
            args["start"] = now.ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
            args["end"] = now.AddDays(7).ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
        }

        var result = new List<AdministrationRow>();
        // Ids are compared ordinally across all pages, so a row that DSM repeats between pages
        // counts as bad data instead of appearing twice; calendar rows are exempt.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        IEnumerable<JsonElement> items;
        int total, previous;
        do
        {
            ct.ThrowIfCancellationRequested();
            // The offset is the number of rows already collected, so a total of 250 gives requests
            // at offsets 0, 100 and 200.
            if (page is AdministrationPage.Containers or AdministrationPage.Schedule)
            {
                args["offset"] = result.Count.ToString(CultureInfo.InvariantCulture);
                args["limit"] = "100";
            }
            var data = await api.RequestAsync(name, "list", version, new(args), ct);

            // Projects arrive as one object whose property values are the projects; every other
            // page has an array under its own field, and any other shape throws.
            items = page == AdministrationPage.Projects
                ? data.ValueKind == JsonValueKind.Object
                    ? data.EnumerateObject().Select(p => p.Value)
                    : throw new InvalidDataException()
                : Require(data, page switch
                {
                    AdministrationPage.Containers => "containers",
                    AdministrationPage.Schedule => "tasks",
                    AdministrationPage.Calendar => "list",
                    _ => "items",
                }, JsonValueKind.Array).EnumerateArray();
            previous = result.Count;
            foreach (JsonElement item in items)
            {
                var row = Parse(page, item);
                if (page != AdministrationPage.Calendar && !seen.Add(row.Id))
                {
                    throw new InvalidDataException();
                }
                result.Add(row);
            }
            if (page is not (AdministrationPage.Containers or AdministrationPage.Schedule))
            {
                break;
            }
            total = Require(data, "total", JsonValueKind.Number).GetInt32();
            // Throws on a negative total, on more rows than the total, or on a page that added
            // nothing while rows are still missing; the last case prevents an endless loop, e.g.
            // total 250 with an empty second page leaves 100 rows unchanged.
            if (total < 0 || result.Count > total
                || (result.Count < total && result.Count == previous))
            {
                throw new InvalidDataException();
            }
        }
        while (result.Count != total);
        return result;
    }

    private static AdministrationRow Parse(AdministrationPage page, JsonElement item)
    {
        if (page == AdministrationPage.Containers)
        {
            // Times without an offset are read as UTC, and years up to 1970 count as unknown; a
            // null start later makes CanRestart false.
            var rawStarted = Json.Text(Json.Child(item, "State"), "StartedAt");
            DateTimeOffset? started =
                DateTimeOffset.TryParse(rawStarted, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed)
                    && parsed.Year > 1970
                        ? parsed
                        : null;
            return new(
                Required(item, "id"),
                Required(item, "name"),
                TextOrUnknown(Json.Text(item, "status")),
                Json.Text(item, "image"),
                started);
        }
        if (page == AdministrationPage.Projects)
        {
            return new(
                Required(item, "id"),
                Required(item, "name"),
                TextOrUnknown(Json.Text(item, "status")),
                "");
        }
        if (page == AdministrationPage.Schedule)
        {
            // A task's enable flag may be true, false or absent, and each case maps to its own
            // label.
            var enable = ExtrasReader.Boolean(item, "enable");
            // The next trigger is shown in the current culture only if it matches yyyy-MM-dd HH:mm
            // exactly; otherwise the raw text is shown, or the unknown label when it is empty.
            var next = Json.Text(item, "next_trigger_time");
            return new(
                Required(item, "id"),
                Required(item, "name"),
                UiText.Get(enable switch
                {
                    true => "Ops.Enabled",
                    false => "Ops.Disabled",
                    null => "Ops.Unknown",
                }),
                DateTime.TryParseExact(next, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime local)
                        ? UiText.Format("Ops.NextRun", local.ToString("g", CultureInfo.CurrentCulture))
                        : TextOrUnknown(next))
            {
                ScheduleTask = ScheduleTaskTarget.FromList(item),
                Activation = ScheduleActivationTarget.FromList(item),
            };
        }
        // Team folders are keyed by file_id and carry no state or detail.
        if (page == AdministrationPage.Drive)
        {
            return new(Required(item, "file_id"), Required(item, "name"), "", "");
        }

        // Items of any remaining page are read as calendar events; an all-day event takes its date
        // from dtstart_string in yyyyMMdd form and shows no time.
        var when = "";
        if (ExtrasReader.Boolean(item, "is_all_day") == true)
        {
            if (DateOnly.TryParseExact(Json.Text(item, "dtstart_string"), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day))
            {
                when = day.ToString("d", CultureInfo.CurrentCulture);
            }
        }
        else if (Json.Number(item, "dtstart") is double seconds and >= 0 and <= 253402300799d)
        {
            // The check above keeps seconds between 0 and 253402300799, the largest value
            // FromUnixTimeSeconds accepts, so this cannot throw; other values leave the time
            // unknown.
            DateTimeOffset instant = DateTimeOffset.FromUnixTimeSeconds((long)seconds);
            when = instant.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
        }
        return new(
            Required(item, "evt_id"),
            TextOrUnknown(Json.Text(item, "summary")),
            TextOrUnknown(when),
            "");
    }

    public async Task<string> LastRunAsync(string id, CancellationToken ct)
    {
        // Needs version 1 of the scheduler API advertised and an id of plain digits, since
        // NumberStyles.None rejects signs, spaces and separators.
        if (!api.Supports("SYNO.Core.TaskScheduler", 1)
            || !int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            throw new InvalidDataException();
        }

        var data = await api.RequestAsync(
            "SYNO.Core.TaskScheduler", "get_history_status_list", 1,
            new() { ["id"] = id }, ct);
        if (data.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException();
        }

        // The entry with the largest timestamp counts as the latest run; an empty array yields a
        // default element whose kind is Undefined.
        var latest = data.EnumerateArray()
            .OrderByDescending(x => Json.Number(x, "timestamp"))
            .FirstOrDefault();
        if (latest.ValueKind == JsonValueKind.Undefined)
        {
            return UiText.Get("Ops.NoHistory");
        }

        return UiText.Format("Ops.LastRun",
            TextOrUnknown(Json.Text(latest, "stop_time")),
            TextOrUnknown(Json.Text(latest, "exit_type")),
            TextOrUnknown(Json.Text(latest, "exit_code")));
    }

    /// <summary>
    /// Only a running container with a known start time, a full 64-hex id
    /// and a plain name can be restarted.
    /// </summary>
    public static bool CanRestart(AdministrationRow row) =>
        row.Started is not null && row.State.Equals("running", StringComparison.OrdinalIgnoreCase)
        && row.Id.Length == 64 && row.Id.All(char.IsAsciiHexDigit)
        && row.Name.Length > 0
        && row.Name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Reconfirms by identifier and observed start time. The restart needs
    /// the name, so it is not repeated after DSM accepted the request.
    /// Re-checks for a changed container start time each time it polls.
    /// </summary>
    public async Task<bool> RestartAsync(
        AdministrationRow selected, CancellationToken ct, Action? reserve = null)
    {
        if (!CanRestart(selected))
        {
            throw new InvalidOperationException(UiText.Get("Ops.TargetChanged"));
        }

        // A fresh listing must show the same id, name and start time, so a container that was
        // renamed or restarted after the row was listed is refused.
        AdministrationRow? current = (await ListAsync(AdministrationPage.Containers, ct))
            .SingleOrDefault(r => r.Id == selected.Id);
        if (current is null || current.Name != selected.Name
            || current.Started != selected.Started || !CanRestart(current))
        {
            throw new InvalidOperationException(UiText.Get("Ops.TargetChanged"));
        }

        ct.ThrowIfCancellationRequested();
        // reserve runs only after every check has passed, right before the request, and not at all
        // if cancellation was already requested.
        reserve?.Invoke();

        // DSM can apply a restart before its response reaches the
        // client. A genuine DSM failure remains an error; a lost response is
        // instead confirmed by the container's observable start time.
        try
        {
            await api.RequestAsync(
                "SYNO.Docker.Container", "restart", 1,
                new() { ["name"] = selected.Name }, ct);
        }
        catch (DsmException exception) when (exception.Code != 0)
        {
            throw;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }

        // Polls up to three times, first at once and then two seconds apart; success needs the
        // same id and name with a start time later than the selected one.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            try
            {
                AdministrationRow? refreshed = (await ListAsync(
                    AdministrationPage.Containers, ct))
                    .SingleOrDefault(r => r.Id == selected.Id);
                if (refreshed is not null && refreshed.Name == selected.Name
                    && refreshed.Started > selected.Started && CanRestart(refreshed))
                {
                    return true;
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A failed listing ends polling and reports false; once cancellation is requested
                // the exception propagates instead.
                break;
            }
        }

        // false means the restart was not observed, not that DSM refused it.
        return false;
    }
}

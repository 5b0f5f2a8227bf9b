// Part of the stand-in DSM (see StandInDsm.cs): administration. Docker containers and projects, the Task
// Scheduler, calendar events, Drive team folders, SYNO.Core.Share over the shared folders of Files.cs, local
// users and groups with their members, per-share rights and administration roles. All in memory; each write
// changes what the next read answers.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DsmStandIn;

/// <summary>A Docker container of the stand-in; a restart makes it running and moves StartedAt to now.</summary>
public sealed class StandInContainer
{
    public string Id { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public required string Name { get; init; }
    public required string Image { get; init; }
    public string Status { get; set; } = "running";
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow.AddHours(-1);
}

/// <summary>A Task Scheduler task: its list row, its schedule and extra as DSM's get answers them, and its runs.</summary>
public sealed class StandInTask
{
    public required int Id { get; init; }
    public required string Name { get; set; }
    public required string Type { get; init; }
    public string Owner { get; set; } = "root";
    public string RealOwner { get; init; } = "root";
    public bool Enabled { get; set; } = true;
    public bool CanEdit { get; init; } = true;
    public bool CanEditName { get; init; } = true;
    public bool CanEditOwner { get; init; }
    public required JsonObject Schedule { get; set; }
    public JsonNode? Extra { get; set; }
    public List<object> Runs { get; } = [];
}

public sealed partial class StandInDsm
{
    private const string TaskApi = "SYNO.Core.TaskScheduler";
    private readonly Dictionary<string, (string Uuid, bool RecycleBin, bool AdminOnly)> shareInfo = new(StringComparer.Ordinal);
    private readonly List<string> localUsers = [];
    private readonly SortedDictionary<string, (long Gid, string Description, HashSet<string> Members)> groups = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Share, string Kind, string Name), string> rights = [];
    private readonly Dictionary<string, string[]> userRoles = new(StringComparer.OrdinalIgnoreCase), groupRoles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> teamFolders = ["photos"];
    private readonly List<(string Id, string Summary, DateTimeOffset Start, bool AllDay)> events = [];
    private readonly object adminLock = new();

    /// <summary>The Docker containers; the project "webstack" holds them all.</summary>
    public List<StandInContainer> Containers { get; } = [new() { Name = "web", Image = "nginx:1.27" },
        new() { Name = "db", Image = "postgres:16", Status = "exited", StartedAt = DateTimeOffset.UtcNow.AddDays(-1) }];

    /// <summary>The scheduled tasks by id.</summary>
    public SortedDictionary<int, StandInTask> Tasks { get; } = [];

    private void AddAdmin()
    {
        localUsers.AddRange([User, "anna", "bob", "guest"]);
        groups["administrators"] = (101, "System default admin group", [User]);
        groups["users"] = (100, "System default group", []);
        groups["family"] = (65536, "", ["anna"]);
        rights[("photos", "local_user", "anna")] = "ro";
        rights[("home", "local_group", "administrators")] = "rw";
        userRoles["anna"] = ["file_service"];
        groupRoles["family"] = ["backup_manager"];
        var today = DateTimeOffset.Now.Date;
        events.Add(("1001", "Replace drive 2", new DateTimeOffset(today.AddDays(1).AddHours(9)), false));
        events.Add(("1002", "Team day", new DateTimeOffset(today.AddDays(2)), true));
        events.Add(("1003", "Yearly check", new DateTimeOffset(today.AddDays(30)), false));
        Tasks[1] = new StandInTask
        {
            Id = 1, Name = "Evening beep", Type = "beep", Owner = User, RealOwner = User, CanEditOwner = true,
            Schedule = Schedule(0, 1001, 21, 0), Extra = new JsonObject { ["beep_duration"] = 60 },
        };
        Tasks[1].Runs.Add(new { timestamp = 1_700_000_000, stop_time = "2023-11-14 22:13", exit_type = "normal", exit_code = 0 });
        Tasks[1].Runs.Add(new { timestamp = 1_700_086_400, stop_time = "2023-11-15 22:13", exit_type = "stop", exit_code = 1 });
        Tasks[2] = new StandInTask
        {
            Id = 2, Name = "Empty recycle bins", Type = "recycle", Enabled = false, Schedule = Schedule(1, 0, 3, 15),
            Extra = JsonNode.Parse("""{"clean_share_policy":{"clean_all":true},"clean_file_policy":{"policy":"clean_all"}}"""),
        };
        Tasks[3] = new StandInTask { Id = 3, Name = "Auto block cleanup", Type = "event_script", CanEdit = false, CanEditName = false, Schedule = Schedule(0, 1001, 4, 0) };

        Api("SYNO.Docker.Container", 1, 1);
        On("SYNO.Docker.Container", "list", call =>
        {
            lock (adminLock)
            {
                var (page, _, total) = Page(Containers.Where(c => call.Args.GetValueOrDefault("type") != "running" || c.Status == "running").ToArray(), call);
                return new
                {
                    containers = page.Select(c => new { id = c.Id, name = c.Name, image = c.Image, status = c.Status, State = new { Status = c.Status, StartedAt = c.StartedAt.ToString("O") } }).ToArray(),
                    total,
                };
            }
        });
        On("SYNO.Docker.Container", "restart", call =>
        {
            lock (adminLock)
            {
                var container = Containers.FirstOrDefault(c => c.Name == call.Args.GetValueOrDefault("name")) ?? throw new DsmError(1001);
                (container.Status, container.StartedAt) = ("running", DateTimeOffset.UtcNow);
                return null;
            }
        });
        Api("SYNO.Docker.Project", 1, 1);
        On("SYNO.Docker.Project", "list", _ =>
        {
            lock (adminLock)
            {
                const string id = "5a1b0c7e-0d3f-4f6e-8a77-2f1c0e9b4d21";
                return new Dictionary<string, object> { [id] = new { id, name = "webstack", status = Containers.Any(c => c.Status == "running") ? "RUNNING" : "STOPPED" } };
            }
        });

        Api(TaskApi, 1, 4);
        On(TaskApi, "list", call =>
        {
            lock (adminLock)
            {
                var (page, _, total) = Page(Tasks.Values.ToArray(), call);
                return new
                {
                    tasks = page.Select(t => new
                    {
                        id = t.Id, name = t.Name, type = t.Type, owner = t.Owner, real_owner = t.RealOwner, enable = t.Enabled,
                        can_edit = t.CanEdit, next_trigger_time = NextRun(t.Schedule),
                    }).ToArray(),
                    total,
                };
            }
        });
        On(TaskApi, "get", call =>
        {
            lock (adminLock)
            {
                var t = FindTask(call.Args.GetValueOrDefault("id"), call.Args.GetValueOrDefault("real_owner"));
                var data = new Dictionary<string, object?>
                {
                    ["id"] = t.Id, ["name"] = t.Name, ["type"] = t.Type, ["owner"] = t.Owner, ["real_owner"] = t.RealOwner,
                    ["enable"] = t.Enabled, ["can_edit_name"] = t.CanEditName, ["can_edit_owner"] = t.CanEditOwner, ["schedule"] = t.Schedule,
                };
                if (t.Extra is not null) data["extra"] = t.Extra;
                return JsonSerializer.SerializeToElement(data);
            }
        });
        On(TaskApi, "set", call =>
        {
            lock (adminLock)
            {
                var t = FindTask(call.Args.GetValueOrDefault("id"), call.Args.GetValueOrDefault("real_owner"));
                if (!t.CanEdit) throw new DsmError(105);
                t.Schedule = Parse(call, "schedule") as JsonObject ?? throw new DsmError(101);
                t.Enabled = call.Args.GetValueOrDefault("enable") == "true";
                if (call.Args.TryGetValue("name", out var name)) t.Name = name;
                if (call.Args.TryGetValue("owner", out var owner)) t.Owner = owner;
                if (call.Args.ContainsKey("extra")) t.Extra = Parse(call, "extra");
                return null;
            }
        });
        On(TaskApi, "set_enable", call =>
        {
            lock (adminLock)
            {
                foreach (var item in (Parse(call, "status") as JsonArray ?? throw new DsmError(101)).OfType<JsonObject>())
                {
                    var t = FindTask(item["id"]?.ToJsonString(), (string?)item["owner"]);
                    if (!t.CanEdit) throw new DsmError(105);
                    t.Enabled = (bool?)item["enable"] ?? throw new DsmError(101);
                }
                return null;
            }
        });
        On(TaskApi, "get_history_status_list", call =>
        {
            lock (adminLock)
                return Tasks.TryGetValue(int.TryParse(call.Args.GetValueOrDefault("id"), out int id) ? id : 0, out var t) ? t.Runs.ToArray() : throw new DsmError(4800);
        });

        Api("SYNO.Cal.Event", 1, 5);
        On("SYNO.Cal.Event", "list", call =>
        {
            long from = long.TryParse(call.Args.GetValueOrDefault("start"), out long s) ? s : long.MinValue;
            long to = long.TryParse(call.Args.GetValueOrDefault("end"), out long e) ? e : long.MaxValue;
            var list = events.Where(v => v.Start.ToUnixTimeSeconds() is var at && at >= from && at <= to).Select(v => v.AllDay
                ? (object)new { evt_id = v.Id, summary = v.Summary, is_all_day = true, dtstart_string = v.Start.ToString("yyyyMMdd", CultureInfo.InvariantCulture) }
                : new { evt_id = v.Id, summary = v.Summary, is_all_day = false, dtstart = v.Start.ToUnixTimeSeconds() }).ToArray();
            return new { list, total = list.Length };
        });
        Api("SYNO.SynologyDrive.TeamFolders", 1, 1);
        On("SYNO.SynologyDrive.TeamFolders", "list", _ =>
        {
            lock (adminLock)
            {
                var items = Shares.Keys.Where(teamFolders.Contains).Order().Select(name => new { file_id = Info(name).Uuid, name }).ToArray();
                return new { items, total = items.Length };
            }
        });

        Api("SYNO.Core.Share", 1, 1);
        On("SYNO.Core.Share", "list", _ =>
        {
            lock (adminLock)
            {
                var list = Shares.Values.OrderBy(s => s.Name, StringComparer.Ordinal).Select(s => new
                {
                    name = s.Name, vol_path = s.Volume, uuid = Info(s.Name).Uuid,
                    enable_recycle_bin = Info(s.Name).RecycleBin, recycle_bin_admin_only = Info(s.Name).AdminOnly,
                }).ToArray();
                return new { shares = list, total = list.Length };
            }
        });
        On("SYNO.Core.Share", "get", call =>
        {
            lock (adminLock)
            {
                var share = Shares.GetValueOrDefault(One(call, "name")) ?? throw new DsmError(402);
                var (uuid, recycleBin, adminOnly) = Info(share.Name);
                return new { name = share.Name, vol_path = share.Volume, uuid, encryption = 0, enable_recycle_bin = recycleBin, recycle_bin_admin_only = adminOnly };
            }
        });
        On("SYNO.Core.Share", "create", call =>
        {
            lock (adminLock)
            {
                string name = One(call, "name");
                var info = Parse(call, "shareinfo");
                string volume = (string?)info?["vol_path"] ?? "";
                if ((string?)info?["name"] != name || name.Length is 0 or > 32 || name.IndexOfAny(['/', '\\']) >= 0) throw new DsmError(3300);
                if (Shares.Keys.Contains(name, StringComparer.OrdinalIgnoreCase)) throw new DsmError(3301);
                if (!Volumes.Any(v => "/volume" + v.Number == volume)) throw new DsmError(3302);
                AddShare(name, volume);
                shareInfo[name] = (Guid.NewGuid().ToString(), (bool?)info?["enable_recycle_bin"] ?? false, (bool?)info?["recycle_bin_admin_only"] ?? false);
                return null;
            }
        });

        Api("SYNO.Core.Group", 1, 1);
        On("SYNO.Core.Group", "list", call =>
        {
            lock (adminLock)
            {
                var (page, offset, total) = Page(groups.Select(g => new { name = g.Key, gid = g.Value.Gid, description = g.Value.Description }).ToArray(), call);
                return new { groups = page, offset, total };
            }
        });
        On("SYNO.Core.Group", "create", call =>
        {
            lock (adminLock)
            {
                string name = One(call, "name");
                if (name.Length is 0 or > 32 || groups.ContainsKey(name)) throw new DsmError(3201);
                groups[name] = (groups.Values.Max(g => g.Gid) + 1, "", []);
                return null;
            }
        });
        Api("SYNO.Core.Group.Member", 1, 1);
        On("SYNO.Core.Group.Member", "list", call =>
        {
            lock (adminLock)
            {
                var members = Members(One(call, "group"));
                bool inGroup = call.Args.GetValueOrDefault("ingroup") != "false";
                // As DSM does, the built-in accounts are listed on the non-member page as well, members or not.
                var users = localUsers.Where(u => members.Contains(u) == inGroup || !inGroup && u is "admin" or "guest").Select(name => new { name }).ToArray();
                return new { users, total = users.Length };
            }
        });
        On("SYNO.Core.Group.Member", "change", call =>
        {
            lock (adminLock)
            {
                string group = One(call, "group");
                var members = Members(group);
                string[] add = Strings(call, "add_member"), remove = Strings(call, "remove_member");
                if (group.Equals("users", StringComparison.OrdinalIgnoreCase) || add.Concat(remove).Any(u => !localUsers.Contains(u))) throw new DsmError(3202);
                members.UnionWith(add);
                members.ExceptWith(remove);
                return null;
            }
        });

        Api("SYNO.Core.Share.Permission", 1, 1, json: true);
        On("SYNO.Core.Share.Permission", "list", call =>
        {
            lock (adminLock)
            {
                string share = ExistingShare(One(call, "name")), kind = Kind(call);
                var (page, offset, total) = Page(Principals(kind).Select(name => Flags(name, rights.GetValueOrDefault((share, kind, name)))).ToArray(), call);
                return new { items = page, offset, total };
            }
        });
        On("SYNO.Core.Share.Permission", "set", call =>
        {
            lock (adminLock)
            {
                string share = ExistingShare(One(call, "name")), kind = Kind(call);
                foreach (var entry in (Parse(call, "permissions") as JsonArray ?? throw new DsmError(101)).OfType<JsonObject>())
                {
                    string name = (string?)entry["name"] ?? "";
                    if (!Principals(kind).Contains(name)) throw new DsmError(3204);
                    string? right = (bool?)entry["is_deny"] == true ? "na" : (bool?)entry["is_writable"] == true ? "rw" : (bool?)entry["is_readonly"] == true ? "ro" : null;
                    if (right is null) rights.Remove((share, kind, name));
                    else rights[(share, kind, name)] = right;
                }
                return null;
            }
        });
        On("SYNO.Core.Share.Permission", "list_by_user", call =>
        {
            lock (adminLock)
            {
                string user = One(call, "name");
                if (!localUsers.Contains(user)) throw new DsmError(3204);
                var memberOf = groups.Keys.Where(g => Members(g).Contains(user)).ToArray();
                var shares = Shares.Keys.Order(StringComparer.Ordinal).Select(share =>
                {
                    var inherited = memberOf.Select(g => rights.GetValueOrDefault((share, "local_group", g))).ToArray();
                    string inherit = inherited.Contains("na") ? "na" : inherited.Contains("rw") ? "rw" : inherited.Contains("ro") ? "ro" : "-";
                    var row = Flags(share, rights.GetValueOrDefault((share, "local_user", user)));
                    row["inherit"] = inherit;
                    return row;
                }).ToArray();
                return new { shares, total = shares.Length };
            }
        });

        Api("SYNO.Core.User", 1, 1, json: true);
        On("SYNO.Core.User", "list", call =>
        {
            lock (adminLock)
            {
                var (page, offset, total) = Page(localUsers.Select(name => new { name }).ToArray(), call);
                return new { users = page, offset, total };
            }
        });
        Api("SYNO.Core.User.Group", 1, 1, json: true);
        On("SYNO.Core.User.Group", "get", call =>
        {
            lock (adminLock)
            {
                string user = One(call, "name");
                return localUsers.Contains(user) ? new { groups = groups.Keys.Where(g => Members(g).Contains(user)).ToArray() } : throw new DsmError(3204);
            }
        });
        Api("SYNO.Core.ActionPriv", 1, 1);
        On("SYNO.Core.ActionPriv", "preview", _ =>
        {
            lock (adminLock)
            {
                return new
                {
                    user = userRoles.Select(r => new { name = r.Key, priv_id = r.Value }).ToArray(),
                    group = groupRoles.Select(r => new { name = r.Key, priv_id = r.Value }).ToArray(),
                };
            }
        });
        Api("SYNO.Core.ActionPriv.Role", 1, 1);
        On("SYNO.Core.ActionPriv.Role", "list", _ => new
        {
            roles = new[]
            {
                new { priv_id = "file_service", title = "File services manager", desc = "Manages SMB, AFP and NFS." },
                new { priv_id = "backup_manager", title = "Backup manager", desc = "Manages backup tasks." },
            },
        });
    }

    private (string Uuid, bool RecycleBin, bool AdminOnly) Info(string share) =>
        shareInfo.TryGetValue(share, out var info) ? info : shareInfo[share] = (Guid.NewGuid().ToString(), true, true);

    private string ExistingShare(string name) => Shares.ContainsKey(name) ? name : throw new DsmError(402);

    private static string Kind(DsmCall call) => One(call, "user_group_type") is var kind && kind is "local_user" or "local_group" ? kind : throw new DsmError(101);

    private IEnumerable<string> Principals(string kind) => kind == "local_user" ? localUsers : groups.Keys;

    // The "users" group holds every local user.
    private HashSet<string> Members(string group) =>
        !groups.TryGetValue(group, out var found) ? throw new DsmError(3203)
        : group.Equals("users", StringComparison.OrdinalIgnoreCase) ? [.. localUsers] : found.Members;

    private static Dictionary<string, object> Flags(string name, string? right) => new()
    {
        ["name"] = name, ["is_custom"] = false, ["is_readonly"] = right == "ro", ["is_writable"] = right == "rw", ["is_deny"] = right == "na",
    };

    private StandInTask FindTask(string? id, string? realOwner) =>
        int.TryParse(id, out int number) && Tasks.TryGetValue(number, out var task) && task.RealOwner == realOwner ? task : throw new DsmError(4800);

    private static JsonNode? Parse(DsmCall call, string key)
    {
        try
        {
            return JsonNode.Parse(call.Args.GetValueOrDefault(key) ?? throw new DsmError(101));
        }
        catch (JsonException)
        {
            throw new DsmError(101);
        }
    }

    private static JsonObject Schedule(int dateType, int repeatDate, int hour, int minute)
    {
        var schedule = new JsonObject
        {
            ["date_type"] = dateType, ["repeat_date"] = repeatDate, ["monthly_week"] = new JsonArray(), ["hour"] = hour, ["minute"] = minute,
            ["repeat_hour"] = 0, ["repeat_min"] = 0, ["last_work_hour"] = hour,
        };
        if (dateType == 0) schedule["week_day"] = "0,1,2,3,4,5,6";
        else schedule["date"] = DateTime.Today.AddDays(1).ToString("yyyy/M/d", CultureInfo.InvariantCulture);
        return schedule;
    }

    // The next start after now: a weekly schedule on its week days, a one-off on its date.
    private static string NextRun(JsonObject schedule)
    {
        var time = new TimeSpan((int?)schedule["hour"] ?? 0, (int?)schedule["minute"] ?? 0, 0);
        DateTime next;
        if ((int?)schedule["date_type"] == 1)
            next = DateTime.TryParseExact((string?)schedule["date"], "yyyy/M/d", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day + time : DateTime.MinValue;
        else
        {
            var days = ((string?)schedule["week_day"] ?? "").Split(',');
            next = Enumerable.Range(0, 8).Select(n => DateTime.Today.AddDays(n) + time)
                .FirstOrDefault(at => at > DateTime.Now && days.Contains(((int)at.DayOfWeek).ToString(CultureInfo.InvariantCulture)));
        }
        return next == default ? "" : next.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}

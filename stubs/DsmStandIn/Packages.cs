// Part of the stand-in DSM (StandInDsm.cs): Package Center's writes (the checks and queues before them, the
// package download tasks, install, upgrade, uninstall), the DSM update (download, checks, start), Download Station
// tasks, Virtual Machine Manager guests and Surveillance Station cameras and recordings. Dashboard.cs serves the
// package lists and the update check; the writes here change what they answer next.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DsmStandIn;

public sealed partial class StandInDsm
{
    /// <summary>For each package, the packages it needs; removing a needed one takes its dependents with it.</summary>
    internal readonly Dictionary<string, string[]> PackageNeeds = new() { ["TextEditor"] = ["SynologyPhotos"] };

    // Package downloads by task id: the package, its catalog version, the file and how often its status was read.
    private readonly Dictionary<string, (string Id, string Version, string File, int Polls)> packageDownloads = [];

    /// <summary>The DSM update's progress on the NAS: none, downloading or ready_upgrade.</summary>
    internal string DsmUpgradeStatus = "none";

    internal readonly List<ModuleRow> DownloadTasks =
    [
        new("dbid_1", "ubuntu-24.04.iso", "downloading", "https://releases.ubuntu.com/24.04/ubuntu-24.04.iso"),
        new("dbid_2", "holiday-photos.zip", "paused", "https://files.example/holiday-photos.zip"),
    ];

    internal readonly List<ModuleRow> Guests = [new("4f1c2a9e-vm1", "Windows 11", "running"), new("77b0d3c4-vm2", "Debian", "shutdown")];

    internal readonly List<ModuleRow> Cameras = [new("1", "Front door", "1"), new("2", "Garage", "3")];

    internal readonly List<ModuleRow> Recordings = [new("101", "Front door", ""), new("102", "Garage", "")];

    private void AddPackages()
    {
        const string Core = "SYNO.Core.Package", Install = "SYNO.Core.Package.Installation";
        On(Core, "feasibility_check", call =>
        {
            bool installing = call.Args.GetValueOrDefault("type") == "install_check";
            foreach (string id in Strings(call.Args.GetValueOrDefault("packages", "[]")))
                if (installing ? Catalog(id) is null : Installed(id) is null) throw new DsmError(4501);
            return null;
        });
        On(Core, "get_queue", call => new
        {
            steps = Objects(call.Args.GetValueOrDefault("operations", "[]"))
                .SelectMany(o => new[] { Field(o, "id") }.Concat(Dependents(Field(o, "id"))))
                .Select(id => new { pkg = id, operation = "uninstall" }),
        });

        Api("SYNO.Core.Package.Eula", 1, 1);
        On("SYNO.Core.Package.Eula", "check", call => new { has_eula = !(Catalog(call.Args.GetValueOrDefault("package", "")) ?? throw new DsmError(4501)).Silent });

        Api(Install, 1, 2);
        On(Install, "get_queue", call =>
        {
            var wanted = Objects(call.Args.GetValueOrDefault("pkgs", "[]")).Select(o => Field(o, "id")).ToArray();
            var missing = wanted.Concat(wanted.SelectMany(id => PackageNeeds.GetValueOrDefault(id, []))).Distinct()
                .Where(id => Installed(id) is null || wanted.Contains(id)).ToArray();
            return new
            {
                non_exist_pkgs = missing.Where(id => Catalog(id) is null), conflicted_pkgs = Array.Empty<string>(),
                broken_pkgs = Array.Empty<string>(), paused_pkgs = Array.Empty<string>(), replaced_pkgs = Array.Empty<string>(),
                queue = missing.Where(id => Catalog(id) is not null).Select(id => new { pkg = id, operation = "install" }),
                cause_pausing_pkgs = Array.Empty<string>(),
            };
        });
        On(Install, "install", call => call.Args.ContainsKey("path") ? PackageInstall(call, false) : PackageDownload(call));
        On(Install, "upgrade", call => call.Args.ContainsKey("path") ? PackageInstall(call, true) : PackageDownload(call));
        On(Install, "status", call =>
        {
            string task = call.Args.GetValueOrDefault("task_id", "");
            var download = packageDownloads.GetValueOrDefault(task);
            if (download.Id is null) throw new DsmError(4501);
            packageDownloads[task] = download with { Polls = download.Polls + 1 };
            // Completion here depends only on how many times status has been read. The first read
            // answers progress 0.5 and unfinished, and every later read answers 1 and finished. A
            // real DSM reports the progress of an actual transfer.
            return new { id = download.Id, success = true, finished = download.Polls > 0, progress = download.Polls > 0 ? 1 : 0.5 };
        });
        On(Install, "check", call => new
        {
            is_occupied = false,
            volume_path = Catalog(call.Args.GetValueOrDefault("id", "")) is null ? throw new DsmError(4501) : "/volume1",
        });
        Api(Install + ".Download", 1, 1);
        On(Install + ".Download", "check", call =>
        {
            var download = packageDownloads.GetValueOrDefault(call.Args.GetValueOrDefault("taskid", ""));
            if (download.Id is null || download.Polls == 0) throw new DsmError(4501);
            return new
            {
                id = download.Id, version = download.Version, filename = download.File, install_reboot = false, codesign_error = 0,
                install_type = "", install_on_cold_storage = false, install_pages = Array.Empty<object>(),
            };
        });
        Api("SYNO.Core.Package.Setting", 1, 1);
        On("SYNO.Core.Package.Setting", "get", _ => new { volume_list = Volumes.Select(v => new { mount_point = "/volume" + v.Number }) });
        Api("SYNO.Core.Package.Uninstallation", 1, 1);
        On("SYNO.Core.Package.Uninstallation", "uninstall", call =>
        {
            var package = Installed(call.Args.GetValueOrDefault("id", "")) ?? throw new DsmError(4501);
            foreach (string id in Dependents(package.Id).Append(package.Id)) InstalledPackages.Remove(Installed(id)!);
            return null;
        });

        AddDsmUpgrade();
        AddModules();
    }

    // Step 1 of an install or upgrade: the NAS fetches the catalog's file; the offer's fields must be the catalog's.
    private object PackageDownload(DsmCall call)
    {
        var offer = Catalog(call.Args.GetValueOrDefault("name", "")) ?? throw new DsmError(4501);
        bool upgrading = call.Method == "upgrade";
        if (Installed(offer.Id) is not null != upgrading || call.Args.GetValueOrDefault("url") != Link(offer)
            || call.Args.GetValueOrDefault("checksum") != Md5(offer) || call.Args.GetValueOrDefault("filesize") != Size(offer).ToString())
            throw new DsmError(4502);
        string task = "@SYNOPKG_DOWNLOAD_" + offer.Id;
        // No file is fetched here. The task only records a made-up path under /volume1/@tmp, which
        // PackageInstall later matches. A real DSM downloads the package file.
        packageDownloads[task] = (offer.Id, offer.Version, $"/volume1/@tmp/synopkg/download.{NewId()[..8]}/{task}", 0);
        return new { taskid = task, progress = 0 };
    }

    // Step 2: the downloaded file goes onto a volume, and the package is listed (or has its new version).
    private object? PackageInstall(DsmCall call, bool upgrading)
    {
        var (task, download) = packageDownloads.FirstOrDefault(d => d.Value.File == call.Args.GetValueOrDefault("path"));
        string volume = call.Args.GetValueOrDefault("volume_path", "");
        if (task is null || !Volumes.Any(v => "/volume" + v.Number == volume) || Installed(download.Id) is not null != upgrading)
            throw new DsmError(4502);
        packageDownloads.Remove(task);
        string state = call.Args.GetValueOrDefault("installrunpackage") == "true" ? "running" : "stop";
        if (Installed(download.Id) is { } package) (package.Version, package.State) = (download.Version, state);
        else InstalledPackages.Add(new() { Id = download.Id, Name = Catalog(download.Id)!.Name, Version = download.Version, State = state });
        return null;
    }

    /// <summary>A catalog entry as Package.Server list gives it, with the offer the installer checks.</summary>
    private Dictionary<string, object> CatalogEntry(StandInPackage p) => new()
    {
        ["id"] = p.Id, ["dname"] = p.Name, ["version"] = p.Version, ["silent_install"] = p.Silent, ["type"] = 0,
        ["link"] = Link(p), ["md5"] = Md5(p), ["size"] = Size(p).ToString(),
    };

    /// <summary>An installed package's additional fields, those the list's "additional" asks for.</summary>
    private Dictionary<string, object?> PackageAdditional(StandInPackage p, string additional)
    {
        var fields = new Dictionary<string, object?> { ["status"] = p.State };
        // The path always names /volume1, whichever volume_path the install chose. A real DSM
        // reports the package's folder on the volume it sits on.
        if (additional.Contains("installed_info")) fields["installed_info"] = new { path = "/volume1/@appstore/" + p.Id };
        if (additional.Contains("ctl_uninstall"))
        {
            var running = Dependents(p.Id).Where(id => Installed(id)?.State == "running").ToDictionary(id => id, id => Installed(id)!.Version);
            (fields["ctl_uninstall"], fields["beta"], fields["is_uninstall_pages"], fields["dsm_apps"]) = (true, false, false, "SYNO.SDS." + p.Id);
            fields["dependent_packages"] = running.Count == 0 ? null : running;
        }
        return fields;
    }

    private static string Link(StandInPackage p) => $"https://packages.example/spk/{p.Id}/{p.Version}/{p.Id}-{p.Version}.spk";
    /// <summary>
    /// The checksum is the MD5 of the link text, not of any package file. It only has to match what
    /// CatalogEntry lists and PackageDownload compares.
    /// </summary>
    private static string Md5(StandInPackage p) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(Link(p))));
    /// <summary>
    /// The size is made up from the id's length: "TextEditor" has 10 characters, giving 1,000,000 +
    /// 40,960 = 1,040,960 bytes. Unlike in a real catalog entry, no file of that size exists.
    /// </summary>
    private static long Size(StandInPackage p) => 1_000_000 + p.Id.Length * 4096;
    private StandInPackage? Installed(string id) => InstalledPackages.FirstOrDefault(p => p.Id == id);
    private StandInPackage? Catalog(string id) => CatalogPackages.FirstOrDefault(p => p.Id == id);

    // The installed packages that need this one, directly or through another.
    private IEnumerable<string> Dependents(string id) => InstalledPackages
        .Where(p => PackageNeeds.GetValueOrDefault(p.Id, []).Contains(id))
        .SelectMany(p => Dependents(p.Id).Prepend(p.Id)).Distinct();

    private static string[] Strings(string json) => JsonSerializer.Deserialize<string[]>(json) ?? [];
    private static JsonElement[] Objects(string json) => JsonSerializer.Deserialize<JsonElement[]>(json) ?? [];
    private static string Field(JsonElement o, string key) => o.TryGetProperty(key, out var v) ? v.ToString() : "";

    private void AddDsmUpgrade()
    {
        const string Upgrade = "SYNO.Core.Upgrade";
        object Patch(DsmRelease next) => new
        {
            buildnumber = next.Build, smallfixnumber = next.Nano,
            upgradetype = DsmVersion.EndsWith("-" + next.Build, StringComparison.Ordinal) ? "smallupdate" : "dsm",
            unique = $"synology_{Model}_{next.Build}_{next.Nano}",
        };
        DsmRelease Ready() => DsmUpdate is { } next && DsmUpgradeStatus == "ready_upgrade" ? next : throw new DsmError(4600);

        Api(Upgrade, 1, 1);
        On(Upgrade, "basic_status", _ => DsmUpdate is { } next
            ? new { allow_upgrade = true, status = DsmUpgradeStatus, target = "update", patch_info = Patch(next) }
            : new { allow_upgrade = true, status = "none", target = "", patch_info = (object)new { } });
        On(Upgrade, "status", _ => new
        {
            check_type = "none", poweroff = new { check_msg = Array.Empty<string>() }, upgrade = new { check_msg = Array.Empty<string>() },
        });
        On(Upgrade, "check_having_upgradeable_drives", _ => false);
        On(Upgrade, "start", call =>
        {
            var next = Ready();
            if (call.Args.GetValueOrDefault("type") != "server") throw new DsmError(4600);
            (DsmVersion, DsmNano, DsmUpdate, DsmUpgradeStatus) = (next.Version, next.Nano, null, "none");
            return null;
        });
        Api(Upgrade + ".Server.Download", 1, 2);
        On(Upgrade + ".Server.Download", "start", _ =>
        {
            DsmUpgradeStatus = DsmUpdate is null ? throw new DsmError(4600) : "downloading";
            return null;
        });
        On(Upgrade + ".Server.Download", "progress", _ =>
        {
            // The first progress read after a download start reports it finished, and progress is
            // always 100. A real DSM downloads the update over time.
            if (DsmUpgradeStatus == "downloading") DsmUpgradeStatus = "ready_upgrade";
            return new { status = DsmUpgradeStatus == "ready_upgrade" ? "finished" : "none", progress = 100 };
        });
        Api(Upgrade + ".PreCheck", 1, 2);
        On(Upgrade + ".PreCheck", "start", _ => new
        {
            eulacheck = false, precheck = true,
            precheck_info = new { can_continue = true, leading_note = "<b>Before updating</b>", message = $"DSM {Ready().Version} restarts the NAS." },
        });
    }

    private void AddModules()
    {
        const string Tasks = "SYNO.DownloadStation.Task", Guest = "SYNO.Virtualization.API.Guest";
        object TaskRow(ModuleRow t, bool detail) => detail
            ? new { id = t.Id, title = t.Name, status = t.State, additional = (object)new { detail = new { uri = t.Source } } }
            : new { id = t.Id, title = t.Name, status = t.State, additional = (object)new { } };
        IEnumerable<ModuleRow> Page(List<ModuleRow> rows, DsmCall call)
        {
            int limit = int.Parse(call.Args.GetValueOrDefault("limit", "-1"));
            return rows.Skip(int.Parse(call.Args.GetValueOrDefault("offset", "0"))).Take(limit < 0 ? int.MaxValue : limit);
        }
        ModuleRow Find(List<ModuleRow> rows, string id) => rows.FirstOrDefault(r => r.Id == id) ?? throw new DsmError(404);
        object Set(List<ModuleRow> rows, string ids, Func<ModuleRow, string?> state) => ids.Split(',').Select(id =>
        {
            var row = Find(rows, id);
            string? next = state(row);
            if (next is not null) rows[rows.IndexOf(row)] = row with { State = next };
            return new { id, error = next is null ? 405 : 0 };
        }).ToArray();

        Api(Tasks, 1, 3);
        On(Tasks, "list", call => new
        {
            tasks = Page(DownloadTasks, call).Select(t => TaskRow(t, call.Args.GetValueOrDefault("additional", "").Contains("detail"))).ToArray(),
            offset = int.Parse(call.Args.GetValueOrDefault("offset", "0")), total = DownloadTasks.Count,
        });
        On(Tasks, "getinfo", call => new { tasks = call.Args.GetValueOrDefault("id", "").Split(',').Select(id => TaskRow(Find(DownloadTasks, id), true)).ToArray() });
        On(Tasks, "create", call =>
        {
            if (call.Version < 3 || !Uri.TryCreate(call.Args.GetValueOrDefault("uri"), UriKind.Absolute, out var uri)) throw new DsmError(101);
            DownloadTasks.Add(new("dbid_" + (DownloadTasks.Count + 1) + "_" + NewId()[..4], Path.GetFileName(uri.AbsolutePath) is { Length: > 0 } name ? name : uri.Host, "waiting", uri.OriginalString));
            return null;
        });
        On(Tasks, "pause", call => Set(DownloadTasks, call.Args.GetValueOrDefault("id", ""), t => t.State is "waiting" or "downloading" or "seeding" ? "paused" : null));
        On(Tasks, "resume", call => Set(DownloadTasks, call.Args.GetValueOrDefault("id", ""), t => t.State == "paused" ? "waiting" : null));

        Api(Guest, 1, 1);
        On(Guest, "list", _ => new { guests = Guests.Select(g => new { guest_id = g.Id, guest_name = g.Name, status = g.State }).ToArray() });
        On(Guest, "get", call =>
        {
            var g = Find(Guests, call.Args.GetValueOrDefault("guest_id", ""));
            return new { guest_id = g.Id, guest_name = g.Name, status = g.State };
        });
        Api(Guest + ".Action", 1, 1);
        foreach (var (method, from, to) in new[] { ("poweron", "shutdown", "running"), ("shutdown", "running", "shutdown") })
            On(Guest + ".Action", method, call =>
            {
                Set(Guests, call.Args.GetValueOrDefault("guest_id", ""), g => g.State == from ? to : throw new DsmError(901));
                return null;
            });

        Api("SYNO.SurveillanceStation.Camera", 1, 9);
        On("SYNO.SurveillanceStation.Camera", "List", call => new
        {
            cameras = Page(Cameras, call).Select(c => new { id = int.Parse(c.Id), newName = c.Name, status = int.Parse(c.State) }).ToArray(),
            total = Cameras.Count,
        });
        Api("SYNO.SurveillanceStation.Recording", 1, 6);
        On("SYNO.SurveillanceStation.Recording", "List", call => new
        {
            recordings = Page(Recordings, call).Select(r => new { id = int.Parse(r.Id), cameraName = r.Name, sizeByte = Clip(r.Id).Length }).ToArray(),
            total = Recordings.Count,
        });
        On("SYNO.SurveillanceStation.Recording", "Download", call => Results.Bytes(Clip(Find(Recordings, call.Args.GetValueOrDefault("id", "")).Id), "video/mp4"));
    }

    /// <summary>A recording's body: an MP4 file's "ftyp" box and an "mdat" box of bytes made from its id.</summary>
    internal static byte[] Clip(string id)
    {
        // The body is a 24-byte ftyp box plus an mdat box holding the id's SHA-256 repeated 8
        // times, which is 256 bytes. The mdat size is then 8 + 256 = 264, and the whole body is
        // 288 bytes. It has no moov box or footage, unlike a real recording.
        byte[] data = [.. Enumerable.Repeat(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 8).SelectMany(b => b)], mdat = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(mdat, mdat.Length + data.Length);
        "mdat"u8.CopyTo(mdat.AsSpan(4));
        return [0, 0, 0, 24, .. "ftypisom"u8.ToArray(), 0, 0, 2, 0, .. "isommp41"u8.ToArray(), .. mdat, .. data];
    }

    /// <summary>A Download Station task, a virtual machine, a camera or a recording: its id, name, state and source URL.</summary>
    internal sealed record ModuleRow(string Id, string Name, string State, string Source = "");
}

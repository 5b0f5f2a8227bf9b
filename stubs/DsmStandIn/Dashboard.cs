// Part of the stand-in DSM (StandInDsm.cs): what the dashboard reads. System info and utilization, storage
// (load_info and the Core volume list), the DSM update check, the installed packages and the catalog, the
// services (get and set), the HA pair and drive health. Every reply is made from the state below, so a change
// to it (a service set, a test turning a disk unhealthy) shows in the next read.
using System.Text.Json;

namespace DsmStandIn;

public sealed partial class StandInDsm
{
    private readonly DateTime started = DateTime.Now.AddHours(-300);

    // Identity, hardware and load.
    internal string Model = "DS920+", HostName = "nasbox", Serial = "2030ABN123456", TimeZone = "Copenhagen";
    internal string DsmVersion = "7.2.1-69057", CpuVendor = "INTEL", CpuFamily = "Celeron", CpuSeries = "J4125";
    internal int DsmNano = 5, CpuCores = 4, CpuClock = 2000, RamMegabytes = 8192;
    /// <summary>
    /// CPU loads and the temperature are plain fields that change only when code sets them, unlike
    /// DSM, whose utilization and temperature figures follow the live hardware.
    /// </summary>
    internal double SystemTemperature = 41, CpuUser = 7, CpuSystem = 3, CpuOther = 1;
    internal long AvailableKiB = 5_242_880, CachedKiB = 2_097_152, SwapKiB = 4_194_304, AvailableSwapKiB = 4_000_000;
    internal readonly List<NetworkPort> Network = [new("eth0", 1_250_000, 310_000), new("eth1", 20_000, 4_000)];

    /// <summary>The DSM update the upgrade server offers; null when DSM is current.</summary>
    internal DsmRelease? DsmUpdate = new("7.2.2-72806", 72806, 0);

    /// <summary>The drives load_info lists.</summary>
    public List<StandInDisk> Disks { get; } =
    [
        new() { Id = "sata1", Name = "Drive 1" }, new() { Id = "sata2", Name = "Drive 2", Temperature = 38 },
    ];

    /// <summary>The volumes load_info and SYNO.Core.Storage.Volume list.</summary>
    public List<StandInVolume> Volumes { get; } =
    [
        new() { Number = 1, Total = 7_000_000_000_000, Used = 2_800_000_000_000, Uuid = "2b1f6e54-7f0e-4f6f-9a52-b8a4a57a1c01" },
    ];

    internal readonly List<(string Id, string Status, string Raid)> Pools = [("reuse_1", "normal", "shr_with_1_disk_protect")];

    /// <summary>The installed packages; State is running or stop.</summary>
    internal readonly List<StandInPackage> InstalledPackages =
    [
        new() { Id = "SynologyPhotos", Name = "Synology Photos", Version = "1.6.2-0720" },
        new() { Id = "HyperBackup", Name = "Hyper Backup", Version = "4.1.0-3718" },
        new() { Id = "TextEditor", Name = "Text Editor", Version = "2.0.1-0084", State = "stop" },
    ];

    /// <summary>The Package Center catalog.</summary>
    internal readonly List<StandInPackage> CatalogPackages =
    [
        new() { Id = "SynologyPhotos", Name = "Synology Photos", Version = "1.7.0-0795" },
        new() { Id = "HyperBackup", Name = "Hyper Backup", Version = "4.1.0-3718" },
        new() { Id = "TextEditor", Name = "Text Editor", Version = "2.0.1-0084" },
        new() { Id = "ContainerManager", Name = "Container Manager", Version = "24.0.2-1535" },
        new() { Id = "SurveillanceStation", Name = "Surveillance Station", Version = "9.2.0-11289", Silent = false },
    ];

    /// <summary>Each service API's settings, as get answers them and set changes them.</summary>
    internal readonly Dictionary<string, Dictionary<string, object>> Services = new()
    {
        ["SYNO.Core.Terminal"] = new() { ["enable_ssh"] = true, ["enable_telnet"] = false, ["ssh_port"] = 22, ["forbid_console"] = false },
        ["SYNO.Core.FileServ.FTP"] = new()
        {
            ["enable_ftp"] = false, ["enable_ftps"] = false, ["portnum"] = 21, ["timeout"] = 300, ["custom_port_range"] = false,
            ["custom_port"] = "55536:55899", ["use_ext_ip"] = false, ["ext_ip"] = "", ["enable_fxp"] = false,
            ["enable_ascii"] = false, ["utf8_mode"] = 1, ["modify_time_std"] = "utc",
        },
        ["SYNO.Core.FileServ.FTP.SFTP"] = new() { ["enable"] = false, ["portnum"] = 22 },
        ["SYNO.Core.FileServ.SMB"] = new() { ["enable_samba"] = true },
        ["SYNO.Core.FileServ.NFS"] = new() { ["enable_nfs"] = false, ["enable_nfs_v4"] = false, ["enabled_minor_ver"] = 0 },
        ["SYNO.Core.FileServ.AFP"] = new() { ["enable_afp"] = false },
        ["SYNO.Core.SNMP"] = new() { ["enable_snmp"] = false },
    };

    /// <summary>When set, SYNO.SHA.Panel.Overview answers an active/passive pair of this NAS and a peer.</summary>
    public bool Clustered { get; set; }

    private void AddDashboard()
    {
        Api("SYNO.Core.System", 1, 3);
        On("SYNO.Core.System", "info", _ => new
        {
            model = Model, firmware_ver = $"DSM {DsmVersion}" + (DsmNano > 0 ? $" Update {DsmNano}" : ""), sys_temp = SystemTemperature,
            up_time = $"{(int)(DateTime.Now - started).TotalHours}:{DateTime.Now - started:mm\\:ss}", hostname = HostName,
            serial = Serial, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), time_zone = TimeZone,
            cpu_cores = CpuCores.ToString(), cpu_vendor = CpuVendor, cpu_family = CpuFamily, cpu_series = CpuSeries,
            cpu_clock_speed = CpuClock, ram_size = RamMegabytes,
        });
        Api("SYNO.Core.System.Utilization", 1, 1);
        On("SYNO.Core.System.Utilization", "get", _ => Utilization());
        Api("SYNO.Storage.CGI.Storage", 1, 1);
        On("SYNO.Storage.CGI.Storage", "load_info", _ => new
        {
            disks = Disks.Select(d => new
            {
                id = d.Id, name = d.Name, model = d.Model, status = d.Status, smart_status = d.Smart, temp = d.Temperature,
                size_total = d.SizeBytes.ToString(), container = new { str = Model }, device = "/dev/" + d.Id,
            }),
            volumes = Volumes.Select(v => new
            {
                id = "volume_" + v.Number, status = v.Status, device_type = v.Raid, vol_path = "/volume" + v.Number, uuid = v.Uuid,
                size = new { total = v.Total.ToString(), used = v.Used.ToString() },
            }),
            storagePools = Pools.Select(p => new { id = p.Id, status = p.Status, raid_type = p.Raid }),
        });
        Api("SYNO.Core.Storage.Volume", 1, 1);
        On("SYNO.Core.Storage.Volume", "list", _ => new
        {
            volumes = Volumes.Select(v => new
            {
                volume_id = v.Number, volume_path = "/volume" + v.Number,
                size_total_byte = v.Total.ToString(), size_free_byte = (v.Total - v.Used).ToString(),
            }),
        });

        Api("SYNO.Core.Upgrade.Server", 1, 3);
        On("SYNO.Core.Upgrade.Server", "check", _ => new
        {
            update = DsmUpdate is { } next
                ? new { available = true, version = next.Version, version_details = new { buildnumber = next.Build, nano = next.Nano } }
                : (object)new { available = false },
        });
        Api("SYNO.Core.Package", 1, 2);
        On("SYNO.Core.Package", "list", call =>
        {
            string additional = call.Args.GetValueOrDefault("additional", "");
            var packages = InstalledPackages.Select(p => new Dictionary<string, object>
            {
                ["id"] = p.Id, ["name"] = p.Name, ["version"] = p.Version,
                ["additional"] = PackageAdditional(p, additional),
            }).ToArray();
            return new { packages, total = packages.Length };
        });
        Api("SYNO.Core.Package.Server", 1, 2);
        On("SYNO.Core.Package.Server", "list", _ => new
        {
            packages = CatalogPackages.Select(CatalogEntry),
            total = CatalogPackages.Count,
        });

        foreach (var (api, version) in new[] { ("SYNO.Core.Terminal", 3), ("SYNO.Core.FileServ.FTP", 3), ("SYNO.Core.FileServ.FTP.SFTP", 1),
            ("SYNO.Core.FileServ.SMB", 3), ("SYNO.Core.FileServ.NFS", 3), ("SYNO.Core.FileServ.AFP", 1), ("SYNO.Core.SNMP", 1) })
        {
            Api(api, 1, version);
            On(api, "get", call => { lock (Services) return new Dictionary<string, object>(Services[api]); });
            On(api, "set", call =>
            {
                lock (Services)
                {
                    foreach (var key in Services[api].Keys.Where(call.Args.ContainsKey).ToArray())
                        Services[api][key] = Setting(call.Args[key]);
                }
                return null;
            });
        }

        Api("SYNO.SHA.Panel.Overview", 1, 1);
        On("SYNO.SHA.Panel.Overview", "load", _ => Clustered ? (object)new
        {
            // The HA addresses, heartbeat figures and peer names are fixed or derived from
            // HostName rather than read from a second node, and the pair always reports healthy
            // and online.
            ha = new { status = "healthy", host = HostName + "-ha", ha_ip_main = "192.0.2.10", login_node = "lnode",
                heartbeat = new { status = "normal", speed = 1000, latency = 250 } },
            lnode = new { hostname = HostName, ip = "192.0.2.11", role = "active", status = "online" },
            rnode = new { hostname = HostName + "-2", ip = "192.0.2.12", role = "passive", status = "online" },
        } : new { ha = new { status = "standalone" } });
        Api("SYNO.SHA.Util", 1, 1);
        On("SYNO.SHA.Util", "send_remote_webapi", call => Clustered
            && handlers.TryGetValue((call.Args.GetValueOrDefault("remote_api", ""), call.Args.GetValueOrDefault("remote_method", "")), out var remote)
            ? remote(call) : throw new DsmError(102));

        Api("SYNO.Storage.CGI.Smart", 1, 1);
        On("SYNO.Storage.CGI.Smart", "get_health_info", call =>
        {
            var disk = Disks.FirstOrDefault(d => Setting(call.Args.GetValueOrDefault("device", "")) as string == "/dev/" + d.Id)
                ?? throw new DsmError(101);
            // SMART data is built from the Smart field alone: "normal" gives a raw reallocated
            // count of 0, any other value gives 120 (so remain_life 70 and unc 12), and the other
            // attributes are fixed, whereas DSM reports the drive's actual SMART table.
            string status = disk.Smart == "normal" ? "OK" : "FAILING";
            int reallocated = disk.Smart == "normal" ? 0 : 120;
            return new
            {
                healthInfo = new
                {
                    overview = new { poweron = disk.PowerOnHours, unc = reallocated / 10, retry = 0, remain_life = new { value = 100 - reallocated / 4, trustable = true } },
                    smartInfo = new[]
                    {
                        new { id = "5", name = "Reallocated_Sector_Ct", current = (100 - reallocated / 4).ToString(), worst = "100", threshold = "10", raw = reallocated.ToString(), status },
                        new { id = "9", name = "Power_On_Hours", current = "90", worst = "90", threshold = "0", raw = disk.PowerOnHours.ToString(), status = "OK" },
                        new { id = "194", name = "Temperature_Celsius", current = "64", worst = "55", threshold = "0", raw = disk.Temperature.ToString(), status = "OK" },
                    },
                },
            };
        });
    }

    private object Utilization()
    {
        long size = RamMegabytes * 1024L;
        return new
        {
            cpu = new { user_load = CpuUser, system_load = CpuSystem, other_load = CpuOther },
            memory = new
            {
                real_usage = Math.Round(100.0 * (size - AvailableKiB) / size), memory_size = size, avail_real = AvailableKiB,
                cached = CachedKiB, total_swap = SwapKiB, avail_swap = AvailableSwapKiB,
            },
            network = Network.Select(n => new { device = n.Device, rx = n.Received, tx = n.Sent })
                .Append(new { device = "total", rx = Network.Sum(n => n.Received), tx = Network.Sum(n => n.Sent) }),
        };
    }

    // A set value as DSM reads it: JSON (true, 21, "text") or, failing that, the plain text.
    private static object Setting(string text)
    {
        try
        {
            var value = JsonSerializer.Deserialize<JsonElement>(text);
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => value.TryGetInt64(out long whole) ? whole : value.GetDouble(),
                JsonValueKind.String => value.GetString()!,
                _ => text,
            };
        }
        catch (JsonException)
        {
            return text;
        }
    }

    /// <summary>A drive: Status and Smart are "normal" while it is healthy.</summary>
    public sealed class StandInDisk
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public string Model { get; init; } = "ST4000VN008-2DR166";
        public string Status { get; set; } = "normal";
        public string Smart { get; set; } = "normal";
        public double Temperature { get; set; } = 36;
        public long SizeBytes { get; init; } = 4_000_787_030_016;
        public long PowerOnHours { get; set; } = 12_345;
    }

    /// <summary>A volume, /volume{Number}, with its size in bytes.</summary>
    public sealed class StandInVolume
    {
        public required int Number { get; init; }
        public string Status { get; set; } = "normal";
        public string Raid { get; init; } = "shr_with_1_disk_protect";
        public long Total { get; set; }
        public long Used { get; set; }
        public string Uuid { get; init; } = "";
    }

    /// <summary>An installed or catalog package.</summary>
    internal sealed class StandInPackage
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required string Version { get; set; }
        public string State { get; set; } = "running";
        public bool Silent { get; init; } = true;
    }

    internal sealed record NetworkPort(string Device, long Received, long Sent);

    internal sealed record DsmRelease(string Version, int Build, int Nano);
}

/*
 * Wraps one reading of a NAS as raw JSON sections (system, utilization, storage) plus collected
 * error strings, and derives typed values from them on each property access. Nothing is cached, so
 * each read re-walks the JSON. A package reading, when set, supplies CPU, RAM and network totals
 * in place of the JSON, and supplemental volumes replace the volumes parsed from storage.
 */
using System.Text.Json;

namespace NasDesk;

public sealed record Pool(string Name, string State, string Raid);
public sealed record Network(string Name, double? Receive, double? Send);

public sealed record Snapshot(
    DateTime Time, JsonElement System, JsonElement Utilization,
    JsonElement Storage, IReadOnlyList<string> Errors)
{
    public HaCluster? HighAvailability { get; set; }
    internal TelemetryPoint? PackageReading { get; init; }
    internal Volume[]? SupplementalVolumes { get; set; }

    // null = DSM returned no value (no data); 0.0 = read and 0%.
    public double? Cpu
    {
        get
        {
            // Any non-null PackageReading wins here, even when its Cpu is null, because the var
            // pattern matches every value.
            if (PackageReading is { Cpu: var independent }) return independent;
            var cpu = Json.Child(Utilization, "cpu");
            var userLoad = Json.Number(cpu, "user_load");
            var systemLoad = Json.Number(cpu, "system_load");
            var otherLoad = Json.Number(cpu, "other_load");
            // All three loads must be present. For example, 60 + 30 + 20 = 110 is clamped to 100.
            return userLoad is null || systemLoad is null || otherLoad is null
                ? null
                : Math.Clamp(userLoad.Value + systemLoad.Value + otherLoad.Value, 0, 100);
        }
    }
    JsonElement MemoryFields => Json.Child(Utilization, "memory");

    // real_usage = effective RAM use; out of range gives null = no data.
    public double? Memory
    {
        get
        {
            if (PackageReading is { Ram: var independent }) return independent;
            // A value outside 0 to 100, such as 101, gives null rather than being clamped as CPU
            // is.
            return Json.Number(MemoryFields, "real_usage") is double v
                && v is >= 0 and <= 100 ? v : null;
        }
    }

    public double? InstalledMemoryBytes => MemoryBytes("memory_size");
    public double? AvailableMemoryBytes => MemoryBytes("avail_real");
    public double? CachedMemoryBytes => MemoryBytes("cached");
    public double? TotalSwapBytes => MemoryBytes("total_swap");
    public double? AvailableSwapBytes => MemoryBytes("avail_swap");

    double? MemoryBytes(string key)
    {
        var kiloBytes = Json.Number(MemoryFields, key);
        // Values are in kilobytes. NaN fails both comparisons, and the upper bound keeps the
        // times-1024 step from overflowing to infinity, so 8,388,608 becomes 8,589,934,592 bytes.
        if (kiloBytes is not { } value || !(value >= 0 && value <= double.MaxValue / 1024))
            return null;
        return value * 1024;
    }

    public double? Temperature => Positive(Json.Number(System, "sys_temp"));
    public string? Model => Json.Text(System, "model");
    public string? Uptime => Json.Text(System, "up_time");

    /// <summary>
    /// The raw disk element is kept in Details so callers can reach fields not mapped here.
    /// </summary>
    public Disk[] Disks => [.. Json.Array(Storage, "disks").Select(d => new Disk(
        First(Json.Text(d, "name"), Json.Text(d, "id")),
        Json.Text(d, "model"),
        Json.Text(d, "status"), Json.Text(d, "smart_status"),
        Positive(Json.Number(d, "temp")),
        Positive(Json.Number(d, "size_total")),
        Json.Text(Json.Child(d, "container"), "str"))
    {
        Details = d
    })];
    public Volume[] Volumes => SupplementalVolumes ?? StorageVolumeReadings.ParseStorageManager(Storage);
    public Pool[] Pools => [.. Json.Array(Storage, "storagePools").Select(p => new Pool(
    First(Json.Text(p, "name"), Json.Text(p, "id")),
    Json.Text(p, "status"),
    First(Json.Text(p, "raid_type"), Json.Text(p, "raidType"))
    ))];
    public Network[] Networks => [.. Json.Array(Utilization, "network").Select(n => new Network(
    Json.Text(n, "device"), Json.Number(n, "rx"), Json.Number(n, "tx")))];
    // The summed row where device == "total".
    public Network? TotalNetwork => PackageReading is { } package
        ? new("total", package.Received, package.Sent)
        : Json.NetworkTotal(Utilization);

    /// <summary>
    /// Zero, negative and missing values all become null, so a 0 temperature reads as no data.
    /// </summary>
    static double? Positive(double? value) => value is > 0 ? value : null;
    /// <summary>
    /// An empty name falls back to the id, and then to the UiText string for "Unknown".
    /// </summary>
    static string First(string a, string b) =>
    a.Length > 0 ? a : (b.Length > 0 ? b : UiText.Get("Unknown"));
}

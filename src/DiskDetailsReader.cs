/*
 * Fetches a disk's SMART health data from a DSM API and turns it into display values. `ReadAsync`
 * checks API support and the device path, requests the health info, and passes the JSON to
 * `Parse`. `Parse` wraps the overview object and attribute rows in a `DiskHealth` stamped with the
 * read time. `DiskHealth` exposes overview numbers only when they fall in valid ranges, and
 * `Hours` and `Count` format them with a fallback text when absent. `DesktopText` supplies the
 * localized strings.
 */
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.Json;

namespace NasDesk;

/// <summary>Desktop shell text resources. Owns this assembly's desktop-specific UI strings.</summary>
internal static class DesktopText
{
    private static readonly ResourceManager Strings = new("NasDesk.Resources.Desktop", typeof(DesktopText).Assembly);

    /// <summary>
    /// A missing key throws instead of returning null, so every key used here must exist in the
    /// resource set.
    /// </summary>
    internal static string Get(string key) => Strings.GetString(key, CultureInfo.CurrentUICulture) ?? throw new MissingManifestResourceException(key);

    /// <summary>
    /// Text is looked up by UI culture, but numbers inside it are formatted by the current culture.
    /// </summary>
    internal static string Format(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, Get(key), values);
}

public sealed record SmartAttribute(string Id, string Name, string Current, string Worst, string Threshold, string Raw, string Status);

public sealed record DiskHealth(DateTime ReadAt, JsonElement Overview, SmartAttribute[] Attributes)
{
    public double? PowerOnHours => NonNegative(Json.Number(Overview, "poweron"));
    public double? Uncorrectable => NonNegative(Json.Number(Overview, "unc"));
    public double? Retries => NonNegative(Json.Number(Overview, "retry"));
    public double? RemainingLife
    {
        get
        {
            var life = Json.Child(Overview, "remain_life");
            var value = Json.Number(life, "value");
            // A value counts only when the node marks it trustable and it lies within 0–100. For
            // example, 120 or an untrusted 80 both give null.
            return ExtrasReader.Boolean(life, "trustable") is true && value is >= 0 and <= 100 ? value : null;
        }
    }

    /// <summary>
    /// `&gt;= 0` already rejects NaN and negatives; `IsFinite` additionally rejects positive
    /// infinity.
    /// </summary>
    private static double? NonNegative(double? value) => value is >= 0 && double.IsFinite(value.Value) ? value : null;
}

/// <summary>Reads DSM disk details through the health API. Vendor field names remain isolated in this parser.</summary>
public static class DiskDetailsReader
{
    public static async Task<DiskHealth> ReadAsync(IDsmOperations api, Disk disk, CancellationToken ct)
    {
        if (!api.Supports("SYNO.Storage.CGI.Smart", 1))
        {
            throw new InvalidOperationException(DesktopText.Get("DiskDetails.HealthDetailsUnavailable"));
        }
        var device = disk.Device;
        // The device must be `/dev/` followed by at least one ASCII letter, digit, underscore or
        // hyphen. For example, `/dev/sda` passes, while `/dev/` and `/dev/sd a` are rejected.
        if (!device.StartsWith("/dev/", StringComparison.Ordinal) || device.Length <= 5
            || device[5..].Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-'))
        {
            throw new InvalidOperationException(DesktopText.Get("DiskDetails.MissingUniqueDevicePath"));
        }
        // The device is sent JSON-serialized, so `/dev/sda` travels as the quoted string
        // "/dev/sda".
        var response = await api.RequestAsync("SYNO.Storage.CGI.Smart", "get_health_info", 1, new()
        {
            ["device"] = JsonSerializer.Serialize(device)
        }, ct);
        return Parse(response, DateTime.Now);
    }

    public static DiskHealth Parse(JsonElement response, DateTime time)
    {
        var health = Json.Child(response, "healthInfo");
        if (health.ValueKind is not JsonValueKind.Object) throw new InvalidDataException(DesktopText.Get("DiskDetails.UnrecognizedHealthDetails"));
        var overview = Json.Child(health, "overview");
        var rows = Json.Child(health, "smartInfo");
        // This rejects the response only when both parts are unusable; an overview without rows,
        // or rows without an overview, still parses.
        if (overview.ValueKind is not JsonValueKind.Object && rows.ValueKind is not JsonValueKind.Array) throw new InvalidDataException(DesktopText.Get("DiskDetails.EmptyHealthResponse"));
        return new(time, overview, Json.Array(health, "smartInfo").Select(row => new SmartAttribute(
            Json.Text(row, "id"), Json.Text(row, "name"), Json.Text(row, "current"), Json.Text(row, "worst"), Json.Text(row, "threshold"), Json.Text(row, "raw"), Json.Text(row, "status"))).ToArray());
    }

    /// <summary>
    /// The singular text is used only for exactly 1.
    /// </summary>
    public static string Hours(double? value) => value is not null
        ? DesktopText.Format(value == 1 ? "DiskDetails.OneHour" : "DiskDetails.Hours", Count(value))
        : DesktopText.Get("DiskDetails.NotProvided");

    /// <summary>
    /// `N0` rounds and groups digits. For example, 12345.6 becomes "12,346" under en-US.
    /// </summary>
    public static string Count(double? value) => value?.ToString("N0", CultureInfo.CurrentCulture) ?? DesktopText.Get("DiskDetails.NotProvided");
}

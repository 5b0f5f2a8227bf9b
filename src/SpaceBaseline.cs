/*
 * Persists one capacity snapshot per volume in a folder keyed by profile, with the volume id
 * hashed into the file name. It compares two snapshots into a free-space delta only when both
 * describe the same volume and size in time order. Saves write a uniquely named staged file and
 * move it over the destination. Reads treat a missing file or folder as no snapshot and turn
 * malformed contents into InvalidDataException. Separately, a report reader lists Space Analyzer
 * profiles, picks a profile's newest ready history entry, fetches that analysis's shares and
 * intersects them with the shares on one volume.
 */
namespace NasDesk;

// Stores a per-volume capacity snapshot for a resolved NAS and account, then reports net free-space change
// against that snapshot.

using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The store accepts a snapshot only when TotalBytes is positive, FreeBytes is within 0..TotalBytes
/// and MeasuredAt is after the Unix epoch.
/// </summary>
internal sealed record SpaceBaseline(string VolumeId, long TotalBytes, long FreeBytes, DateTimeOffset MeasuredAt);

internal static class SpaceBaselineStore
{
    // Same resolved profile file that storage history uses. A missing profile returns null.
    internal static string ProfileKey(DsmClient client, Settings settings)
    {
        string file = StorageHistory.ProfileFile(client, settings);
        // FilePath rejects any key that is not exactly 64 hex digits, so a profile file with
        // another name shape fails later with ArgumentException.
        return file == null ? null : Path.GetFileNameWithoutExtension(file);
    }

    private static string FilePath(string profileKey, string volumeId)
    {
        // A bad profile key and a bad volume id both raise the same ArgumentException.
        if (profileKey.Length != 64 || !profileKey.All(char.IsAsciiHexDigit)
            || string.IsNullOrWhiteSpace(volumeId) || volumeId.Length > 1024)
            throw new ArgumentException(nameof(volumeId));
        // Hashing gives 64 uppercase hex characters, so a volume id containing slashes, such as
        // /volume1, still maps to one flat file name of fixed length.
        string volumeHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(volumeId)));
        // Uppercasing makes lower- and upper-case spellings of the same key share one folder.
        return Path.Combine(Settings.Folder, "space-baselines", profileKey.ToUpperInvariant(), volumeHash + ".json");
    }

    /// <summary>
    /// Example: total 1000 with free 1000 passes, free 1001 fails, and a MeasuredAt equal to the
    /// epoch fails.
    /// </summary>
    private static bool Valid(SpaceBaseline value) =>
        value.TotalBytes > 0 && value.FreeBytes >= 0 && value.FreeBytes <= value.TotalBytes
        && value.MeasuredAt > DateTimeOffset.UnixEpoch;

    // Positive means more free space in the later snapshot. Invalid values, a different volume, a size change
    // or impossible ordering returns null rather than inventing a result.
    internal static long? NetChange(SpaceBaseline before, SpaceBaseline latest) => Valid(before) && Valid(latest)
        && !string.IsNullOrWhiteSpace(before.VolumeId) && before.VolumeId == latest.VolumeId
        && before.TotalBytes == latest.TotalBytes && latest.MeasuredAt > before.MeasuredAt
        ? latest.FreeBytes - before.FreeBytes : null;

    /// <summary>
    /// Returns null only when the file or its folder is absent. Oversized, mismatched, invalid or
    /// unparsable contents throw InvalidDataException.
    /// </summary>
    internal static async Task<SpaceBaseline> ReadAsync(string profileKey, string volumeId, CancellationToken ct)
    {
        string file = FilePath(profileKey, volumeId);
        // Argument validation in FilePath runs first, so bad arguments throw ArgumentException
        // even when the token is already cancelled.
        ct.ThrowIfCancellationRequested();
        try
        {
            // Delete sharing lets the destination be replaced or removed while this read holds it
            // open.
            await using FileStream input = new(file, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous);
            // Files over 16 KiB are treated as corrupt without being deserialized.
            if (input.Length > 16 * 1024) throw new InvalidDataException();
            SpaceBaseline value = await JsonSerializer.DeserializeAsync<SpaceBaseline>(input, cancellationToken: ct)
                .ConfigureAwait(false);
            // A file whose stored VolumeId differs from the requested one is rejected, just as a
            // null or invalid snapshot is.
            return value is null || value.VolumeId != volumeId || !Valid(value) ? throw new InvalidDataException() : value;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (JsonException exception)
        {
            // Callers see one exception type for corrupt contents, with the JSON error kept as the
            // inner exception.
            throw new InvalidDataException(null, exception);
        }
    }

    internal static async Task SaveAsync(string profileKey, SpaceBaseline baseline, CancellationToken ct)
    {
        // An invalid snapshot is rejected before any folder or file is created.
        if (!Valid(baseline)) throw new InvalidDataException();
        string destination = FilePath(profileKey, baseline.VolumeId);
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // The GUID suffix gives each save its own staged file beside the destination, so
        // concurrent saves do not collide before the move.
        string staged = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (FileStream output = new(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(output, baseline, cancellationToken: ct).ConfigureAwait(false);
            // Cancellation after writing still leaves any previous snapshot untouched, because the
            // move has not happened.
            ct.ThrowIfCancellationRequested();
            // Overwrite is true, so an existing snapshot for the volume is replaced in one move.
            File.Move(staged, destination, true);
        }
        finally
        {
            // After a successful move the staged path no longer exists. After a failure this
            // removes the partial file.
            File.Delete(staged);
        }
    }
}

/// <summary>
/// Ready is null when a response could not be interpreted, false when no history entry is ready,
/// and true when one was chosen. The share arrays stay null unless the share listing was read.
/// </summary>
internal sealed record SpaceAnalyzerReport(bool? Ready, DateTime? NasTime = null,
    bool IncludesTime = false, string[] ReportedShares = null, string[] VolumeMatches = null);

internal sealed class SpaceAnalyzerReports
{
    private const string Profiles = "SYNO.Core.Report";
    private const string History = "SYNO.Core.Report.History";
    private const string Details = "SYNO.Core.Report.Util";
    private const string DateFormat = "yyyy-MM-dd";
    private const string TimestampFormat = "yyyy-MM-dd_HH-mm-ss";

    private IDsmOperations operations;
    /// <summary>
    /// Decides per endpoint whether string arguments must be sent JSON-encoded, that is, quoted.
    /// </summary>
    private Func<string, bool> usesJson;
    public SpaceAnalyzerReports(IDsmOperations operations, Func<string, bool> usesJson)
    {
        this.operations = operations;
        this.usesJson = usesJson;
    }

    public SpaceAnalyzerReports(FileOperationBinding binding) : this(binding.Operations, binding.Client.UsesJsonArguments)
    {
    }

    private Task<JsonElement> ReadDataAsync(string endpoint, string method,
        Dictionary<string, string> args, CancellationToken ct)
        => operations.ReadDataAsync(endpoint, method, ClientInterference.Background, args, ct);
    /// <summary>
    /// Yields null for a non-string, a blank value, or any value containing a control character.
    /// </summary>
    private static string Text(JsonElement row, string field)
    {
        JsonElement element = Json.Child(row, field);
        string value = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        return value is not null && !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl) ? value : null;
    }

    public async Task<SpaceAnalyzerProfile[]> ListAsync(CancellationToken ct)
    {
        JsonElement data = await ReadDataAsync(Profiles, "list", new(), ct);
        JsonElement reports = Json.Child(data, "reports");
        if (reports.ValueKind != JsonValueKind.Array) return null;
        JsonElement total = Json.Child(data, "total");
        // Total is optional, but when present it must be an int equal to the array length,
        // otherwise the whole list is rejected.
        if (total.ValueKind != JsonValueKind.Undefined && (total.ValueKind != JsonValueKind.Number
            || !total.TryGetInt32(out int count) || count != reports.GetArrayLength())) return null;
        List<SpaceAnalyzerProfile> profiles = [];
        HashSet<string> identifiers = new(StringComparer.Ordinal);
        foreach (JsonElement row in reports.EnumerateArray())
        {
            JsonElement idElement = Json.Child(row, "id");
            // A numeric id such as 3 is kept as its raw text "3" and flagged, so ReadAsync sends
            // it unquoted.
            bool numeric = idElement.ValueKind == JsonValueKind.Number && idElement.TryGetInt64(out _);
            string id = numeric ? idElement.GetRawText() : Text(row, "id");
            // A missing or duplicate id, or a missing name, rejects the entire list.
            if (id is null || !identifiers.Add(id)) return null;
            string name = Text(row, "profile_name");
            if (name is null) return null;
            profiles.Add(new(id, name) { NumericId = numeric });
        }
        return [.. profiles.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public async Task<SpaceAnalyzerReport> ReadAsync(SpaceAnalyzerProfile profile, string volumePath,
        IReadOnlyCollection<ManagedShare> currentShares, CancellationToken ct)
    {
        // On a JSON endpoint a string id abc is sent as "abc" with quotes, while a numeric id is
        // always sent as is.
        string ProfileArgument(string endpoint) => !profile.NumericId && usesJson(endpoint)
            ? JsonSerializer.Serialize(profile.Id) : profile.Id;
        JsonElement histories = Json.Child(await ReadDataAsync(History, "get",
            new() { ["id"] = ProfileArgument(History) }, ct), "histories");
        if (histories.ValueKind != JsonValueKind.Array) return new(null);

        SpaceAnalyzerReport latest = new(false);
        foreach (JsonElement history in histories.EnumerateArray())
        {
            JsonValueKind readyKind = Json.Child(history, "is_analyzer_ready").ValueKind;
            // Entries not yet ready are skipped. Any other readiness value, or a missing time,
            // invalidates the whole answer.
            if (readyKind == JsonValueKind.False) continue;
            if (readyKind != JsonValueKind.True || Text(history, "time") is not { } rawTime)
                return new(null);
            // An underscore selects the timestamp format, otherwise the value must match the
            // date-only format.
            bool includesTime = rawTime.Contains('_');
            if (!DateTime.TryParseExact(rawTime,
                includesTime ? TimestampFormat : DateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
                return new(null);
            // Later times win. A date-only entry parses to midnight, so it ties with a timed entry
            // at 00-00-00, and the timed entry then wins.
            bool replace = latest.NasTime is null || time > latest.NasTime.Value
                || time == latest.NasTime.Value && includesTime && !latest.IncludesTime;
            if (replace) latest = new(true, time, includesTime);
        }
        // With no ready entry this returns Ready false without calling the share endpoint.
        if (latest.NasTime is null) return latest;

        // Formatting back with the parsed format reproduces the spelling the history used, which
        // the share call expects.
        string name = latest.NasTime.Value.ToString(latest.IncludesTime ? TimestampFormat : DateFormat, CultureInfo.InvariantCulture);
        JsonElement analyses = Json.Child(await ReadDataAsync(Details, "list_share", new()
        {
            ["profile_name"] = usesJson(Details) ? JsonSerializer.Serialize(profile.Name) : profile.Name,
            ["time"] = usesJson(Details) ? JsonSerializer.Serialize(name) : name
        }, ct), "analyses");
        if (analyses.ValueKind != JsonValueKind.Array) return latest;

        HashSet<string> shares = new(StringComparer.Ordinal);
        foreach (JsonElement item in analyses.EnumerateArray())
        {
            string share = Text(item, "name");
            // One blank, dot or slash-containing name abandons the share listing and returns the
            // report without shares.
            if (share is null || share is "." or ".." || share.IndexOfAny(['/', '\\']) >= 0) return latest;
            shares.Add(share);
        }
        string[] reported = [.. shares.Order(StringComparer.CurrentCultureIgnoreCase)];
        // Shares match only by exact Volume string. A null currentShares leaves VolumeMatches null
        // while ReportedShares is still filled.
        HashSet<string> volumeShares = currentShares?.Where(s => s.Volume == volumePath).Select(s => s.Name)
            .ToHashSet(StringComparer.Ordinal);
        return latest with { ReportedShares = reported,
            VolumeMatches = volumeShares is null ? null : [.. reported.Where(volumeShares.Contains)] };
    }
}

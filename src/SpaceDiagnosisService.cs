/*
 * Reads the NAS's volume list and, for one chosen volume, gathers a per-category space-usage
 * breakdown and the shares stored on it, or measures one share or its #recycle folder. Every
 * request goes through Read, which checks cancellation and API support first. The volume and share
 * lists each try a primary API and switch to a second one when the first fails in a way
 * SectionUnavailable accepts. DiagnoseAsync and MeasureAsync read the volume again, and for
 * measuring the share list, before and after their work, and throw the Changed error unless the
 * target is still present.
 */
namespace NasDesk;

using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

sealed class SpaceDiagnosisService(IDsmOperations api, Func<string, bool>? usesJsonArguments = null)
{
    /// <summary>
    /// Fixed order of the usage report: Key is the category_name expected in the reply and Label is
    /// what SpaceUsage receives; ReadUsage emits one entry per row here, then "Other".
    /// </summary>
    static readonly (string Key, string Label)[] Categories =
    [
        ("share", "SharedFolders"),
        ("lun", "Luns"),
        ("drive", "Drive"),
        ("c2share", "HybridShare"),
        ("petaspace", "PetaSpace"),
        ("snapshot", "Snapshots"),
    ];
    const string UsageApi = "SYNO.Storage.CGI.Volume";
    const string CoreVolumeApi = "SYNO.Core.Storage.Volume";
    const string FileListApi = "SYNO.FileStation.List";
    static InvalidDataException Invalid() =>
        new(ShareManagementText.Get("InvalidData"));

    static InvalidOperationException Changed() =>
        new(ShareManagementText.Get("Changed"));

    static NotSupportedException Unsupported() =>
        new(ShareManagementText.Get("Unsupported"));

    /// <summary>
    /// Separates failures that mean only one section is unavailable, so callers fall back or
    /// degrade, from failures that must propagate. A cancelled caller token always propagates, as
    /// does an expired session; an OperationCanceledException while the token is still live counts
    /// as unavailable.
    /// </summary>
    static bool SectionUnavailable(Exception e, CancellationToken ct) =>
        !ct.IsCancellationRequested &&
        (e is DsmException { SessionExpired: false }
             or OperationCanceledException
             or NotSupportedException
             or InvalidDataException
             or HttpRequestException
             or JsonException);

    /// <summary>
    /// Checking support before calling turns a missing API into NotSupportedException, which
    /// SectionUnavailable accepts, so the fallbacks can take over.
    /// </summary>
    Task<JsonElement> Read(
        string name, string method, int version,
        Dictionary<string, string> args,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!api.Supports(name, version)) throw Unsupported();
        return api.RequestAsync(name, method, version, args, ct);
    }

    internal async Task<SpaceVolume[]> ReadVolumesAsync(CancellationToken ct)
    {
        try
        {
            var raw = await Read(
                "SYNO.Storage.CGI.Storage", "load_info", 1, new(),
                ct);
            // The payload may be wrapped in a "data" object or sit at the top level; whichever is
            // an object is parsed.
            var inner = Json.Child(raw, "data");
            var root = inner.ValueKind == JsonValueKind.Object
                ? inner : raw;
            return ParseVolumes(root, false);
        }
        catch (Exception e) when (
            SectionUnavailable(e, ct) && api.Supports(CoreVolumeApi, 1))
        {
            // Fallback source with different field names; it is sent as one request with offset 0
            // and limit -1, and no further pages are read.
            var raw = await Read(
                CoreVolumeApi, "list", 1,
                new()
                {
                    ["location"] = "internal",
                    ["offset"] = "0",
                    ["limit"] = "-1",
                },
                ct);
            return ParseVolumes(raw, true);
        }
    }

    /// <summary>
    /// The two sources name fields differently, and control-panel rows carry no uuid, so their
    /// identity stays empty. Rows without a path are skipped, while a bad path or a duplicate
    /// rejects the whole list.
    /// </summary>
    static SpaceVolume[] ParseVolumes(
        JsonElement data, bool fromControlPanel)
    {
        var rows = Json.Child(data, "volumes");
        if (rows.ValueKind != JsonValueKind.Array) throw Invalid();
        var checkedAt = DateTimeOffset.UtcNow;
        var volumes = new List<SpaceVolume>();
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        var seenIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            var path = Json.Text(
                row, fromControlPanel ? "volume_path" : "vol_path");
            var id = Json.Text(
                row, fromControlPanel ? "volume_id" : "id");
            var identity = fromControlPanel
                ? "" : Json.Text(row, "uuid");
            if (path.Length == 0) continue;
            try { FileStation.ValidatePath(path, false); }
            catch (ArgumentException) { throw Invalid(); }
            // Unusable identities are cleared to empty, so they take no part in the duplicate
            // check below.
            if (identity.Length > 1024 ||
                identity.Any(char.IsControl) ||
                string.IsNullOrWhiteSpace(identity) ||
                Guid.TryParse(identity, out var guid) &&
                guid == Guid.Empty)
                identity = "";
            // A repeated path, or a repeated non-empty identity, makes the volume list ambiguous
            // and is rejected.
            if (!seenPaths.Add(path) ||
                identity.Length != 0 &&
                !seenIdentities.Add(identity))
                throw Invalid();
            var size = Json.Child(row, "size");
            var total = fromControlPanel
                ? Bytes(row, "size_total_byte")
                : Bytes(size, "total");
            // Control-panel rows report free rather than used space: total 1000 and free 300 give
            // used 700; if either is missing, used is null.
            var used = fromControlPanel
                ? total is { } reportedTotal &&
                  Bytes(row, "size_free_byte") is { } free
                    ? reportedTotal - free : (long?)null
                : Bytes(size, "used");
            // A non-positive total counts as unknown. Used is dropped when the total is unknown,
            // when used is negative (free above total in the control-panel case) or when it
            // exceeds the total, e.g. total 1000 and used 1200.
            if (total is <= 0) total = null;
            if (total is not { } capacity ||
                used is < 0 || used is { } value &&
                value > capacity)
                used = null;
            volumes.Add(new(id, path, identity, used, total, checkedAt)
            {
                FileSystem = Json.Text(row, "fs_type"),
            });
        }
        return [.. volumes];
    }

    /// <summary>
    /// Usage and shares are read concurrently between two volume checks. A failure in either
    /// section degrades the result instead of failing it: usage becomes a status, and shares become
    /// an empty list with a false flag.
    /// </summary>
    internal async Task<SpaceDiagnosis> DiagnoseAsync(
        SpaceVolume volume, CancellationToken ct)
    {
        await RequireVolumeAsync(volume, ct);
        var usageTask = UsageAsync();
        var sharesTask = SharesAsync();
        await Task.WhenAll(usageTask, sharesTask);
        await RequireVolumeAsync(volume, ct);
        ct.ThrowIfCancellationRequested();
        var (usageResult, usageStatus) = await usageTask;
        var (shares, shareStatus) = await sharesTask;
        return new(usageResult, shares, shareStatus, usageStatus);

        async Task<(SpaceUsage[], SpaceUsageStatus)> UsageAsync()
        {
            // Usage is requested only when the file system is unknown (empty) or btrfs; other
            // volumes fall through to ReadUsage with an empty reply.
            if (volume.FileSystem is "" or "btrfs")
                try
                {
                    // The path is sent raw only when the callback exists and returns false;
                    // otherwise it is JSON-encoded as a quoted string.
                    var path = usesJsonArguments?.Invoke(UsageApi) == false
                        ? volume.Path
                        : JsonSerializer.Serialize(volume.Path);
                    var raw = await Read(
                        UsageApi, "get_space_usage", 1,
                        new() { ["volume_path"] = path },
                        ct);
                    return ReadUsage(raw, volume.Path);
                }
                catch (Exception e) when (SectionUnavailable(e, ct))
                {
                }
            return ReadUsage(default, volume.Path);
        }

        async Task<(ManagedShare[], bool)> SharesAsync()
        {
            try
            {
                return (await ReadSharesAsync(volume.Path, ct), true);
            }
            catch (Exception e) when (SectionUnavailable(e, ct))
            {
                return ([], false);
            }
        }
    }

    /// <summary>
    /// A volume matches only when id, path and identity are all equal, so a different volume
    /// remounted at the same path fails the check.
    /// </summary>
    async Task RequireVolumeAsync(SpaceVolume target, CancellationToken ct)
    {
        if ((await ReadVolumesAsync(ct)).Any(v =>
            v.Id == target.Id && v.Path == target.Path &&
            v.Identity == target.Identity)) return;
        throw Changed();
    }

    internal async Task<long> MeasureAsync(
        SpaceVolume volume, ManagedShare share, bool recycle,
        CancellationToken ct)
    {
        // The share must belong to this volume; the size comes from "/name", or from
        // "/name/#recycle" when recycle is set.
        if (share.Volume != volume.Path) throw Changed();
        var root = "/" + FileStation.ValidateName(share.Name);
        var path = recycle
            ? FileStation.Child(root, "#recycle")
            : root;
        await CheckShareAsync();
        var size = await new FileToolsService(api)
            .DirectorySizeAsync(path, ct);
        await CheckShareAsync();
        return size;

        async Task CheckShareAsync()
        {
            await RequireVolumeAsync(volume, ct);
            // Relies on ManagedShare equality, so a share whose fields changed between the two
            // checks counts as changed.
            if ((await ReadSharesAsync(volume.Path, ct))
                .Contains(share)) return;
            throw Changed();
        }
    }

    /// <summary>
    /// Returns only the shares on volumePath, sorted by name using a case-insensitive comparison in
    /// the current culture; one share with a blank volume rejects the whole primary list.
    /// </summary>
    async Task<ManagedShare[]> ReadSharesAsync(
        string volumePath, CancellationToken ct)
    {
        try
        {
            var all = await new ShareManagement(api).SharesAsync(ct);
            if (all.Any(s => string.IsNullOrWhiteSpace(s.Volume)))
                throw Invalid();
            return [..all
                .Where(s => s.Volume == volumePath)
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
        catch (Exception e) when (
            SectionUnavailable(e, ct) && api.Supports(FileListApi, 2))
        {
            // Fallback: pages through the share list and keeps shares whose real path lies on this
            // volume.
            var shares = new List<ManagedShare>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            long? expected = null;
            long offset = 0;
            do
            {
                var raw = await Read(
                    FileListApi, "list_share", 2,
                    new()
                    {
                        ["offset"] = offset.ToString(
                            CultureInfo.InvariantCulture),
                        ["limit"] = FileStation.PageSize.ToString(CultureInfo.InvariantCulture),
                        ["additional"] = "[\"real_path\"]",
                    },
                    ct);
                var total = Bytes(raw, "total");
                var rows = Json.Child(raw, "shares");
                // Each page must report a total that stays the same across pages, echo the
                // requested offset and hold no more rows than remain. It may be empty only once
                // every row has been read, which keeps the loop from spinning. With total 5 and
                // offset 3, at most 2 rows are accepted.
                if (total is null ||
                    expected != null && total != expected ||
                    Bytes(raw, "offset") != offset ||
                    rows.ValueKind != JsonValueKind.Array ||
                    rows.GetArrayLength() > total - offset ||
                    rows.GetArrayLength() == 0 && offset < total)
                    throw Invalid();
                expected = total;
                foreach (var row in rows.EnumerateArray())
                {
                    var name = Json.Text(row, "name");
                    try { FileStation.ValidateName(name); }
                    catch (ArgumentException) { throw Invalid(); }
                    if (!seen.Add(name)) throw Invalid();
                    var real = Json.Text(
                        Json.Child(row, "additional"), "real_path");
                    if (string.IsNullOrWhiteSpace(real)) throw Invalid();
                    // With volumePath "/volume1" and name "docs", a row is kept only for path
                    // "/docs" and real_path "/volume1/docs"; the third constructor argument is
                    // left empty.
                    if (Json.Text(row, "path") == "/" + name &&
                        real == volumePath + "/" + name)
                        shares.Add(new(name, volumePath, ""));
                }
                // Advances by the rows received and stops once the reported total is reached; a
                // total of 0 ends after the first page.
                offset += rows.GetArrayLength();
            } while (offset < expected);
            return [.. shares.OrderBy(
                s => s.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, whitespace or separators, so negative,
    /// malformed and overflowing values all yield null.
    /// </summary>
    static long? Bytes(JsonElement row, string field) =>
        long.TryParse(
            Json.Text(row, field),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;

    /// <summary>
    /// The reply must echo the same volume_path, otherwise the status is Unavailable; "enabled"
    /// counts as Available only when error_code is exactly 0.
    /// </summary>
    internal static (SpaceUsage[], SpaceUsageStatus) ReadUsage(
        JsonElement reply, string path)
    {
        var status =
            Json.Text(reply, "volume_path") != path
                ? SpaceUsageStatus.Unavailable
                : Json.Text(reply, "status") switch
                {
                    "disabled" or "disabling" =>
                        SpaceUsageStatus.Disabled,
                    "enabling" => SpaceUsageStatus.Calculating,
                    "enabled" when Bytes(reply, "error_code") is 0 =>
                        SpaceUsageStatus.Available,
                    _ => SpaceUsageStatus.Unavailable,
                };
        var categories = Json.Child(reply, "categories");
        if (status == SpaceUsageStatus.Available &&
            categories.ValueKind != JsonValueKind.Array)
            status = SpaceUsageStatus.Unavailable;
        // A category listed twice gets a null size rather than one of two conflicting values.
        var reported = new Dictionary<string, long?>(StringComparer.Ordinal);
        if (status == SpaceUsageStatus.Available)
            foreach (var row in categories.EnumerateArray())
            {
                var key = Json.Text(row, "category_name");
                if (!reported.TryAdd(key, Bytes(row, "size")))
                    reported[key] = null;
            }
        // Categories missing from the reply, or every category when the status is not Available,
        // get null.
        var list = Categories.Select(c => new SpaceUsage(
            c.Label, reported.GetValueOrDefault(c.Key))).ToList();
        var total = Bytes(reply, "total_size");
        var free = Bytes(reply, "free_size");
        long? other = null;
        // Other is used space (total minus free) minus every listed category, and it is null if
        // any category is unknown or larger than what remains. Total 1000 and free 400 give 600;
        // six known categories summing to 500 leave Other at 100.
        if (total is > 0 && free is >= 0 && free <= total)
        {
            other = total - free;
            foreach (var item in list)
            {
                if (item.Bytes is not { } b || b > other)
                {
                    other = null;
                    break;
                }
                other -= b;
            }
        }
        list.Add(new("Other", other));
        return ([.. list], status);
    }
}

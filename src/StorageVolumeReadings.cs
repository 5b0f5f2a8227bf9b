/*
 * Reads per-volume storage usage from the storage manager reply and fills volumes that lack a
 * usable size from a second volume listing. SupplementAsync parses the primary rows, queries the
 * listing, parses it with ParseControlPanel and passes both to Merge. A null result means the
 * caller keeps what it has: nothing was missing, the listing failed, or nothing could be filled.
 */
using System.IO;
using System.Text.Json;

namespace NasDesk;

internal static class StorageVolumeReadings
{
    internal const string CoreApi = "SYNO.Core.Storage.Volume";

    internal static Volume[] ParseStorageManager(JsonElement storage) => Json.Array(storage, "volumes")
        .Select(row =>
        {
            var size = Json.Child(row, "size");
            var total = Json.Number(size, "total");
            var used = Json.Number(size, "used");
            // A total that is absent or not positive becomes null, and used is kept only within
            // 0..total; used 150 with total 100 leaves used null.
            if (total is not > 0)
                total = null;
            if (total is null || used is null or < 0 || used > total)
                used = null;

            return new Volume(Json.Text(row, "id"), Json.Text(row, "status"), Json.Text(row, "device_type"), used, total)
            {
                Path = Json.Text(row, "vol_path"),
                Uuid = Json.Text(row, "uuid")
            };
        })
        .ToArray();

    internal static async Task<Volume[]?> SupplementAsync(IDsmOperations api, JsonElement storage, CancellationToken ct)
    {
        var original = ParseStorageManager(storage);
        // When every volume already has a percentage, no second request is made.
        if (original.All(volume => volume.Percent is not null)) return null;

        bool hasRows;
        Volume[] supplement;
        try
        {
            var data = await api.CallAsync(CoreApi, 1, "list", new Dictionary<string, string?>(),
                new[] { "id", "vol_path", "size_total_byte", "size_free_byte" }, ct);
            supplement = ParseControlPanel(data);
            hasRows = Json.Array(data, "volumes").Any();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }

        return Merge(original, supplement, hasRows);
    }

    private static Volume[] ParseControlPanel(JsonElement data)
    {
        // A non-array list, an invalid path or a repeated path rejects the whole reply, while rows
        // with bad sizes are skipped; used is total minus free, so 1000 and 250 give 750.
        if (Json.Child(data, "volumes").ValueKind != JsonValueKind.Array)
            throw new InvalidDataException();
        var paths = new HashSet<string>(StringComparer.Ordinal);
        var volumes = new List<Volume>();
        foreach (var row in Json.Child(data, "volumes").EnumerateArray())
        {
            var path = Json.Text(row, "volume_path");
            if (path.Length == 0) continue;
            try { FileStation.ValidatePath(path, false); }
            catch (ArgumentException ex) { throw new InvalidDataException("Invalid volume path.", ex); }
            if (!paths.Add(path)) throw new InvalidDataException();
            var total = Json.Number(row, "size_total_byte");
            var free = Json.Number(row, "size_free_byte");
            if (total is not > 0 || free is null or < 0 || free > total) continue;
            volumes.Add(new Volume(Json.Text(row, "volume_id"), "", "", total - free, total) { Path = path });
        }
        return volumes.ToArray();
    }

    private static Volume[]? Merge(Volume[] original, Volume[] supplement, bool hasRows)
    {
        if (!hasRows) return supplement.Length == 0 ? null : supplement;
        // Paths shared by several original volumes are ambiguous, so those volumes stay untouched.
        var duplicatePaths = original.GroupBy(volume => volume.Path, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key).ToHashSet(StringComparer.Ordinal);

        var changed = false;
        var merged = original.Select(volume =>
        {
            if (volume.Percent is not null || volume.Path.Length == 0 || duplicatePaths.Contains(volume.Path))
                return volume;
            // At most one match exists because ParseControlPanel rejects repeated paths.
            var usage = supplement.SingleOrDefault(candidate => candidate.Path == volume.Path);
            if (usage is null) return volume;
            changed = true;
            return volume with { Used = usage.Used, Total = usage.Total, Uuid = "" };
        }).ToArray();
        // Null when no volume gained a size.
        return changed ? merged : null;
    }
}

/*
 * Starts the system, utilisation and storage reads together, lends the utilisation result to the
 * high-availability reader, then builds a Snapshot once all of them finish. The session in use at
 * the start is the owner: if the client's session changes before supplementation ends, the read is
 * cancelled rather than mixing data from two logins. Ordinary DSM failures become error strings in
 * the snapshot, while an expired session propagates.
 */
using System.Text.Json;

namespace NasDesk;

/// <summary>Reads one coherent set of DSM system readings.</summary>
public static class MonitorReader
{
    /// <summary>Obtains system information, utilisation, and storage in parallel.</summary>
    public static async Task<Snapshot> ReadAsync(DsmClient client, CancellationToken ct,
        bool previouslyClustered = false)
    {
        Task<(JsonElement Data, string? Error)>[] tasks =
        [
            Read("SYNO.Core.System", "info", 3),
            Read("SYNO.Core.System.Utilization", "get", 1),
            Read("SYNO.Storage.CGI.Storage", "load_info", 1)
        ];
        // Captured before any await so that a later change of login can be detected.
        Session? owner = client.Session;
        Task<(JsonElement Data, string? Error)[]> all = Task.WhenAll(tasks);
        // Reuses the pending utilisation read, so the high-availability reader needs no second
        // request.
        Task<JsonElement> utilizationTask = ReadUtilizationAsync();
        Task<HaCluster?> haTask = HighAvailabilityReader.ReadAsync(client, utilizationTask,
            previouslyClustered, ct);
        await Task.WhenAll(all, utilizationTask, haTask);
        (JsonElement Data, string? Error)[] results = await all;
        JsonElement storage = results[2].Data;
        // Accepts the storage result either wrapped in a "data" object or bare.
        if (Json.Child(storage, "data").ValueKind == JsonValueKind.Object)
            storage = Json.Child(storage, "data");
        Volume[]? volumes = owner is not null
            ? await StorageVolumeReadings.SupplementAsync(new SessionOperations(client, EnsureCurrent), storage, ct)
            : null;
        if (owner is not null) EnsureCurrent();
        IEnumerable<(JsonElement Data, string? Error)> failed = results.Where(
            static result => result.Error is not null);
        Snapshot snapshot = new(DateTime.Now, results[0].Data, results[1].Data,
            storage, failed.Select(static result => result.Error!).ToArray());
        snapshot.HighAvailability = owner is not null && owner == client.Session
            ? await haTask
            : null;
        snapshot.SupplementalVolumes = volumes;
        return snapshot;

        async Task<(JsonElement Data, string? Error)> Read(string api, string method, int version)
        {
            // A failed read yields a default JsonElement, whose kind is Undefined, beside an "api:
            // message" error.
            try { return (await client.ReadAsync(api, method, version, ct), null); }
            catch (DsmException ex) when (!ex.SessionExpired) { return (default,
                api + ": " + ex.Message); }
        }

        async Task<JsonElement> ReadUtilizationAsync()
        {
            return (await tasks[1]).Data;
        }

        void EnsureCurrent()
        {
            if (owner is null || owner != client.Session)
                throw new OperationCanceledException(ct);
        }
    }
}

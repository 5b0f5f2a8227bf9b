/*
 * Reads the backup and update health of one DSM device and returns a single reading that stays
 * within one deadline. ReadAsync starts the backup and update reads in parallel on a shared
 * deadline token. It then overlays the backup results onto the update reading. Each request goes
 * through the generic ReadAsync, which turns library errors and deadline expiry into
 * FleetHealthState values. A caller cancellation is still rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NasDesk;

/// <summary>One backup job together with the state of its last read.</summary>
internal sealed record FleetBackupJob(BackupJob Job, FleetHealthState State);

/// <summary>Backup, DSM and package health of one device at one time.</summary>
internal sealed record FleetHealthReading(
    DateTimeOffset Checked,
    FleetHealthState BackupsState,
    FleetBackupJob[] Backups,
    FleetHealthState DsmState,
    bool? DsmAvailable,
    string DsmVersion,
    FleetHealthState PackagesState,
    PackageUpdate[] Updates,
    int Installed,
    int Compared)
{
    /// <summary>
    /// Every section gets the same state, with no jobs or updates and zero counts, and DsmAvailable
    /// is null.
    /// </summary>
    internal static FleetHealthReading Empty(FleetHealthState state, DateTimeOffset at) =>
        new(at, state, Array.Empty<FleetBackupJob>(), state, null, "", state, Array.Empty<PackageUpdate>(), 0, 0);
}

/// <summary>Reads backup and update health of one device within a time limit.</summary>
internal sealed class FleetHealthReader
{
    private readonly IDsmOperations _api;
    /// <summary>
    /// Maps an endpoint name to the version to request; null or a non-positive value marks the
    /// endpoint as unsupported.
    /// </summary>
    private readonly Func<string, int?> _latestVersion;
    /// <summary>
    /// When null, ReadAsync uses a 30-second limit.
    /// </summary>
    private readonly TimeSpan? _timeout;

    public FleetHealthReader(IDsmOperations api, Func<string, int?> latestVersion, TimeSpan? timeout = null)
    {
        _api = api;
        _latestVersion = latestVersion;
        _timeout = timeout;
    }

    internal async Task<FleetHealthReading> ReadAsync(CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_timeout ?? TimeSpan.FromSeconds(30));
        Task<(FleetHealthState, FleetBackupJob[])> backupTask = BackupsAsync(deadline.Token, ct);
        Task<FleetHealthReading> updateTask = UpdatesAsync(deadline.Token, ct);
        // The backup and update reads share the deadline, so a slow backup listing shortens the
        // time left for the update requests.
        await Task.WhenAll(backupTask, updateTask);
        // A caller cancellation that arrives after the last read has finished still surfaces here
        // instead of a result being returned.
        ct.ThrowIfCancellationRequested();
        (FleetHealthState, FleetBackupJob[]) backup = await backupTask;
        // UpdatesAsync fills the backup fields with a Waiting placeholder, and this
        // with-expression replaces them.
        return (await updateTask) with { BackupsState = backup.Item1, Backups = backup.Item2 };
    }

    /// <summary>
    /// The three requests run one after another, so a late request can find the deadline already
    /// passed and become Unavailable.
    /// </summary>
    private async Task<FleetHealthReading> UpdatesAsync(CancellationToken deadline, CancellationToken ct)
    {
        (FleetHealthState, JsonElement) upgrade = await ReadLatestAsync("SYNO.Core.Upgrade.Server", "check", new Dictionary<string, string>(), deadline, ct);
        (FleetHealthState, JsonElement) installed = await ReadLatestAsync("SYNO.Core.Package", "list", new Dictionary<string, string> { ["additional"] = "[\"status\",\"installed_info\"]" }, deadline, ct);
        (FleetHealthState, JsonElement) catalog = await ReadLatestAsync("SYNO.Core.Package.Server", "list", new Dictionary<string, string> { ["blforcereload"] = "false", ["blloadothers"] = "false" }, deadline, ct);
        // A failed installed-package read outranks the catalog's state, so the catalog's state
        // counts only when the installed read is Ready.
        FleetHealthState packagesState = installed.Item1 != FleetHealthState.Ready ? installed.Item1 : catalog.Item1;
        // Data that read fine is still Invalid if either list has no packages array, or has a row
        // with an empty or duplicate id.
        if (packagesState == FleetHealthState.Ready && (!PackageList(installed.Item2) || !PackageList(catalog.Item2)))
        {
            packagesState = FleetHealthState.Invalid;
        }
        ExtrasSnapshot extras = ExtrasReader.Parse(DateTime.Now, new Dictionary<string, ExtraResult>
        {
            ["upgrade"] = new ExtraResult(upgrade.Item2, ""),
            ["installed"] = new ExtraResult(installed.Item2, ""),
            ["catalog"] = new ExtraResult(catalog.Item2, "")
        });
        // A Ready upgrade read becomes Invalid when the parser could not work out whether a DSM
        // update is available. Other upgrade states pass through unchanged.
        FleetHealthState dsmState = upgrade.Item1 != FleetHealthState.Ready || extras.DsmAvailable.HasValue
            ? upgrade.Item1
            : FleetHealthState.Invalid;
        // Updates are reported only when the package state is Ready, but the installed and
        // compared counts are always passed on.
        return new FleetHealthReading(
            DateTimeOffset.UtcNow,
            FleetHealthState.Waiting,
            Array.Empty<FleetBackupJob>(),
            dsmState,
            extras.DsmAvailable,
            extras.DsmVersion,
            packagesState,
            packagesState == FleetHealthState.Ready ? extras.Packages : Array.Empty<PackageUpdate>(),
            extras.InstalledPackages,
            extras.ComparedPackages);
    }

    private async Task<(FleetHealthState, FleetBackupJob[])> BackupsAsync(CancellationToken deadline, CancellationToken ct)
    {
        (FleetHealthState, BackupJob[]) list = await ReadAsync(() => BackupStatusReader.ListAsync(_api, deadline), deadline, ct);
        if (list.Item1 != FleetHealthState.Ready)
        {
            return (list.Item1, Array.Empty<FleetBackupJob>());
        }
        List<FleetBackupJob> jobs = new();
        foreach (BackupJob job in list.Item2)
        {
            // A job that already has a last success is accepted without a second request. Any
            // other job gets a detail read. If that read fails, the listed job is kept and tagged
            // with the failure state.
            if (job.LastSuccess.HasValue)
            {
                jobs.Add(new FleetBackupJob(job, FleetHealthState.Ready));
            }
            else
            {
                (FleetHealthState, BackupJob) detail = await ReadAsync(() => BackupStatusReader.ReadAsync(_api, job, deadline), deadline, ct);
                jobs.Add(new FleetBackupJob(detail.Item1 == FleetHealthState.Ready ? detail.Item2 : job, detail.Item1));
            }
        }
        // The listing state stays Ready even when some detail reads failed; those failures show
        // only on the individual jobs.
        return (FleetHealthState.Ready, jobs.ToArray());
    }

    private async Task<(FleetHealthState, JsonElement)> ReadLatestAsync(string endpoint, string method, Dictionary<string, string> arguments, CancellationToken deadline, CancellationToken ct)
    {
        // Returns Unsupported without sending a request when the version is missing or not
        // positive, or when the API reports that it does not support it.
        if (_latestVersion(endpoint) is not int latest || latest <= 0 || !_api.Supports(endpoint, latest))
        {
            return (FleetHealthState.Unsupported, default);
        }
        return await ReadAsync(() => _api.RequestAsync(endpoint, method, latest, arguments, deadline), deadline, ct);
    }

    private static async Task<(FleetHealthState, T)> ReadAsync<T>(Func<Task<T>> read, CancellationToken deadline, CancellationToken ct)
    {
        // A caller cancellation is rethrown, never turned into a state.
        ct.ThrowIfCancellationRequested();
        // A deadline that has already passed skips the request and returns Unavailable.
        if (deadline.IsCancellationRequested)
        {
            return (FleetHealthState.Unavailable, default!);
        }
        try
        {
            T value = await read().WaitAsync(deadline);
            ct.ThrowIfCancellationRequested();
            // A read that finishes just as the deadline expires is still reported as Unavailable,
            // not as Ready.
            deadline.ThrowIfCancellationRequested();
            return (FleetHealthState.Ready, value);
        }
        catch (DsmException e) when (!e.SessionExpired)
        {
            return (e.Code == 105 ? FleetHealthState.Denied : FleetHealthState.Failed, default!);
        }
        catch (NotSupportedException)
        {
            return (FleetHealthState.Unsupported, default!);
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            return (FleetHealthState.Invalid, default!);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            return (FleetHealthState.Unavailable, default!);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (FleetHealthState.Unavailable, default!);
        }
    }

    private static bool PackageList(JsonElement data)
    {
        JsonElement packages = Json.Child(data, "packages");
        if (packages.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        // Ids are compared ordinally, so ids that differ only in case count as distinct. An empty
        // packages array passes.
        HashSet<string> seen = new(StringComparer.Ordinal);
        return packages.EnumerateArray().All(row =>
        {
            string? id = Json.Text(row, "id");
            return !string.IsNullOrEmpty(id) && seen.Add(id);
        });
    }
}

/// <summary>Fleet health of one account.</summary>
internal sealed record FleetHealthRow(
    NasAccount Account,
    string Hostname,
    FleetHealthReading Reading,
    FleetHealthState? Problem = null,
    DateTimeOffset? Attempted = null);

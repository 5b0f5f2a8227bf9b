using System.IO;
using DsmStandIn;

namespace NasDesk.Tests;

// Storage and health as SpaceDiagnosisWindow and HealthOperationsWindow join them: space usage, shares, recycle bins,
// the before/after baseline, Storage Analyzer reports, backups, the UPS and the storage forecast. Baselines, pending
// backups and storage history are files under Settings.Folder.
[Collection(nameof(DataFolder))]
public class StorageTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private static async Task<(SpaceDiagnosisService, SpaceVolume)> DiagnosisAsync(FileOperationBinding binding)
    {
        // The service is built from the binding's operations and from whether the client sends
        // JSON arguments. It then picks /volume1, failing unless exactly one volume has that path.
        var service = new SpaceDiagnosisService(binding.Operations, binding.Client.UsesJsonArguments);
        return (service, (await service.ReadVolumesAsync(None)).Single(v => v.Path == "/volume1"));
    }

    [Fact]
    public async Task AVolumesSpaceUsageComesByCategoryWithItsSpaceReclamation()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        // The binding is given a callback that always answers true.
        var binding = new FileOperationBinding(client, () => true);
        var (service, volume) = await DiagnosisAsync(binding);
        var diagnosis = await service.DiagnoseAsync(volume, None);
        Assert.Equal(SpaceUsageStatus.Available, diagnosis.Status);
        // Categories come in a fixed order. A null byte count becomes -1, so a missing figure
        // fails the comparison instead of passing as 0.
        Assert.Equal([("SharedFolders", 2_650_000_000_000), ("Luns", 0), ("Drive", 0), ("HybridShare", 0), ("PetaSpace", 0),
            ("Snapshots", 150_000_000_000), ("Other", 0)], diagnosis.Usage.Select(u => (u.Key, u.Bytes ?? -1)));
        Assert.Equal(["home", "photos"], diagnosis.Shares.Select(s => s.Name));
        var reclaim = await SpaceReclamation.ReadAsync(binding.Operations, None);
        // Space reclamation is idle with no pending subvolumes and a 28-hour schedule.
        Assert.Equal(("idle", 0L, 28), (reclaim.State, reclaim.PendingSubvolumes, reclaim.ScheduledHours));
    }

    [Fact]
    public async Task TheSharesOfAVolumeAreMeasured()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var (service, volume) = await DiagnosisAsync(new FileOperationBinding(client, () => true));
        foreach (var share in (await service.DiagnoseAsync(volume, None)).Shares)
            Assert.Equal(Directory.EnumerateFiles(nas.LocalPath("/" + share.Name), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length),
                await service.MeasureAsync(volume, share, false, None));
    }

    [Fact]
    public async Task ARecycleBinIsInspectedEmptiedAndVerifiedAndTheBaselineShowsTheSpaceItFreed()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var binding = new FileOperationBinding(client, () => true);
        var (service, volume) = await DiagnosisAsync(binding);
        var photos = (await service.DiagnoseAsync(volume, None)).Shares.Single(s => s.Name == "photos");
        var bin = new SpaceRecycleBin(binding, () => true);
        var preview = await bin.InspectAsync(photos, None);
        // The preview shows the photos recycle bin path with two entries, one folder and one file,
        // in the order given below.
        Assert.Equal(("/photos/#recycle", 2), (preview.Path, preview.Total));
        Assert.Equal(["2023", "IMG_0001.jpg"], preview.Names);
        // With the flag set, the measure gives 12,288 bytes, the same amount the baseline later
        // shows as freed.
        Assert.Equal(12_288, await service.MeasureAsync(volume, photos, true, None));

        string profile = SpaceBaselineStore.ProfileKey(client, For(nas));
        // The baseline is saved before emptying, keyed by profile and volume identity, and records
        // total, free space and reading time.
        await SpaceBaselineStore.SaveAsync(profile, new(volume.Identity, volume.Total!.Value, volume.Free!.Value, volume.Time), None);
        Assert.Equal(SpaceRecycleResult.Empty, await bin.EmptyAsync(preview, None));
        // The same preview cannot be emptied a second time.
        Assert.False(bin.CanEmpty(preview));
        Assert.Equal(SpaceRecycleResult.Cleaned, await bin.VerifyAsync(preview, None));
        Assert.Empty(Directory.EnumerateFileSystemEntries(nas.LocalPath("/photos/#recycle")));

        var after = (await service.ReadVolumesAsync(None)).Single(v => v.Path == "/volume1");
        var before = await SpaceBaselineStore.ReadAsync(profile, volume.Identity, None);
        // NetChange compares the saved baseline with the new reading and gives the 12,288 bytes
        // freed by emptying the bin.
        Assert.Equal(12_288, SpaceBaselineStore.NetChange(before, new(after.Identity, after.Total!.Value, after.Free!.Value, after.Time)));
        // Emptying the bin leaves space reclamation running on the NAS.
        Assert.True((await SpaceReclamation.ReadAsync(binding.Operations, None)).Running);
    }

    [Fact]
    public async Task TheAnalyzersLatestReadyReportNamesItsShares()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var binding = new FileOperationBinding(client, () => true);
        var reports = new SpaceAnalyzerReports(binding);
        var profile = Assert.Single(await reports.ListAsync(None));
        Assert.Equal(("1", "Weekly usage"), (profile.Id, profile.Name));
        var (service, volume) = await DiagnosisAsync(binding);
        var report = await reports.ReadAsync(profile, "/volume1", (await service.DiagnoseAsync(volume, None)).Shares, None);
        // The report is ready, dated today in NAS time, and carries no time of day.
        Assert.Equal((true, DateTime.Today, false), (report.Ready, report.NasTime, report.IncludesTime));
        Assert.Equal(["home", "photos"], report.ReportedShares);
        Assert.Equal(["home", "photos"], report.VolumeMatches);
    }

    [Fact]
    public async Task ABackupRunNowIsFollowedToItsEndAndItsPendingMarkerCleared()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        // Pending markers are kept in the profile file for this NAS and account, under the
        // temporary DataFolder.
        var run = new BackupRun(client, StorageHistory.ProfileFile(client, For(nas))!);
        var job = await BackupStatusReader.ReadAsync(client, (await BackupStatusReader.ListAsync(client, None))[0], None);
        Assert.True(BackupRun.CanStart(job));
        await run.StartAsync(job, () => true, None);
        var pending = await run.ReadPendingAsync(job.Id, None);
        // Starting a run writes a pending marker holding the job id and the job's previous end
        // time.
        Assert.Equal((job.Id, job.LastFinish), (pending!.JobId, pending.PreviousEnd));
        Assert.Equal(BackupRunState.Running, await run.CheckAsync(pending, None));
        // Polls up to 50 times at 100 ms intervals, about five seconds, and returns the first
        // state that is not Running. It returns Running if the run has not ended by then.
        async Task<BackupRunState> EndAsync(PendingBackup pending)
        {
            var state = BackupRunState.Running;
            for (int i = 0; i < 50 && state == BackupRunState.Running; i++)
            {
                await Task.Delay(100);
                state = await run.CheckAsync(pending, None);
            }
            return state;
        }
        Assert.Equal(BackupRunState.Successful, await EndAsync(pending));
        // Clearing removes the marker, so no pending run is read back for the job.
        await run.ClearAsync(pending, None);
        Assert.Null(await run.ReadPendingAsync(job.Id, None));
        job = await BackupStatusReader.ReadAsync(client, job, None);
        Assert.True(BackupRun.CanStart(job));

        // A run that ends with a checksum failure is acknowledged, and the job can run again.
        nas.BackupResult = "cksum_failed";
        await run.StartAsync(job, () => true, None);
        pending = await run.ReadPendingAsync(job.Id, None);
        Assert.NotEqual(BackupRunState.Running, await EndAsync(pending!)); // Failed, or Unknown if it ends in the first run's minute
        // Acknowledging a failed run returns a job state that can start again, and it removes the
        // pending marker.
        Assert.True(BackupRun.CanStart(await run.AcknowledgeAsync(pending!, () => true, None)));
        Assert.Null(await run.ReadPendingAsync(job.Id, None));
    }

    [Fact]
    public async Task TheUpsIsReadAndItsBatteryFlagsShow()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var ups = await BackupStatusReader.UpsAsync(client, None);
        Assert.Equal((true, "OL", 100, false), (ups.Enabled, ups.State, ups.Charge, ups.OnBattery));
        (nas.UpsStatus, nas.UpsCharge) = ("OB LB", 18);
        ups = await BackupStatusReader.UpsAsync(client, None);
        Assert.Equal((true, true, 18), (ups.OnBattery, ups.LowBattery, ups.Charge));
    }

    [Fact]
    public async Task RecordedStorageHistoryGivesEachVolumeItsForecast()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var settings = For(nas);
        // Volume 2 is added once and never changes, so it shows no growth.
        nas.Volumes.Add(new() { Number = 2, Total = 4_000_000_000_000, Used = 1_000_000_000_000, Uuid = "7c0d1b3e-2a44-4b8e-9f51-0d6b2f1e9a02" });
        var now = DateTime.Now;
        for (int day = 7; day >= 0; day--)
        {
            if (day == 2)
                nas.Volumes.Add(new() { Number = 3, Total = 2_000_000_000_000, Used = 100_000_000_000, Uuid = "a3f5c2d1-6b7e-4c8d-9e0f-1a2b3c4d5e03" });
            // Volume 1 grows by 50,000,000,000 bytes for each day that passes, from 2.8 TB seven
            // days ago.
            nas.Volumes[0].Used = 2_800_000_000_000 + (7 - day) * 50_000_000_000L;
            // Each reading is back-dated by its day count plus one minute, so the last one is a
            // minute before now.
            await StorageHistory.RecordAsync(client, settings, await MonitorReader.ReadAsync(client, None) with { Time = now.AddDays(-day).AddMinutes(-1) }, None);
        }
        var points = await StorageHistory.ReadAsync(StorageHistory.ProfileFile(client, settings)!, DateTimeOffset.Now, None);
        var forecasts = StorageForecast.Calculate(points, DateTimeOffset.Now, settings.SpaceWarning);
        Assert.Equal([("volume_1", ForecastState.Estimate), ("volume_2", ForecastState.NoGrowth), ("volume_3", ForecastState.Collecting)],
            forecasts.Select(f => (f.Latest.Volume, f.State)));
        // The growth rate must be within 1,000,000 bytes of 50 GB a day.
        Assert.InRange(forecasts[0].BytesPerDay!.Value, 49_999_000_000, 50_001_000_000);
        Assert.InRange(forecasts[0].ThresholdTime!.Value, DateTimeOffset.Now.AddDays(62), DateTimeOffset.Now.AddDays(64));
    }

    [Fact]
    public async Task ARunningBackupCannotStartAgainShowsInTheStatusAndADisabledRecycleBinIsNotInspected()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        // A one-minute run keeps the backup running for the rest of the test.
        nas.BackupDuration = TimeSpan.FromMinutes(1);
        using var client = await SignedIn(nas);
        var run = new BackupRun(client, StorageHistory.ProfileFile(client, For(nas))!);
        var job = await BackupStatusReader.ReadAsync(client, (await BackupStatusReader.ListAsync(client, None))[1], None);
        await run.StartAsync(job, () => true, None);
        // A second start of a running job is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => run.StartAsync(job, () => true, None));
        Assert.False(BackupRun.CanStart(await BackupStatusReader.ReadAsync(client, job, None)));
        // The compact window's status line names the running backup and a UPS on battery.
        nas.UpsStatus = "OB";
        var status = await WidgetStatusReader.ReadAsync(new SessionOperations(client, () => { }), None);
        // No file job is running, and the power warning is the on-battery text.
        Assert.Equal((job.Id, null, HealthOperationsText.Get("OnBattery")), (status.RunningBackup?.Id, status.FileJob, status.PowerWarning));

        var binding = new FileOperationBinding(client, () => true);
        var (service, volume) = await DiagnosisAsync(binding);
        var photos = (await service.DiagnoseAsync(volume, None)).Shares.Single(s => s.Name == "photos");
        var bin = new SpaceRecycleBin(binding, () => true);
        var preview = await bin.InspectAsync(photos, None);
        // The recycle bin is disabled after the preview was taken, so both emptying and a new
        // inspection throw. The two entries stay on disk.
        nas.SetRecycleBin("photos", false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => bin.EmptyAsync(preview, None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => bin.InspectAsync(photos, None));
        Assert.Equal(2, Directory.EnumerateFileSystemEntries(nas.LocalPath("/photos/#recycle")).Count());
    }
}

/*
 * Each test starts its own StandInDsm, signs in, and then checks every change by listing again
 * instead of trusting the return value. The tests that use the Package Center journal create a
 * DataFolder first, so the journal file is written under a fresh temporary Settings.Folder.
 * Refusal tests pass a confirm callback that throws, which proves the refusal comes before any
 * question to the user.
 */
using System.IO;
using DsmStandIn;

namespace NasDesk.Tests;

// Package Center (PackageManagement as PackageManagementWindow joins it, with its journal under Settings.Folder), the
// dashboard's package and DSM updates (UpdateEngine), and the NAS modules (PackageOperations, DsmClient.SaveRecordingAsync).
[Collection(nameof(DataFolder))]
public class PackagesTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// This is passed wherever the services take a wait step, and it completes at once so the tests
    /// do not pause.
    /// </summary>
    private static readonly Func<CancellationToken, Task> NoWait = _ => Task.CompletedTask;

    // The window's service: the journal beside the storage history of this NAS and account.
    private static (PackageManagement Service, PackageManagementJournal Journal) PackageCenter(StandInDsm nas, DsmClient client)
    {
        var settings = For(nas);
        // The journal path comes from StorageHistory.ProfileFile for this NAS and account. The !
        // asserts that a path was produced.
        var journal = new PackageManagementJournal(StorageHistory.ProfileFile(client, settings)!);
        return (new PackageManagement(new SessionOperations(client, () => { }), journal, NoWait), journal);
    }

    [Fact]
    public async Task InstallingACatalogPackageAsksForItsVolumeAndIsVerifiedInTheInventory()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var (service, journal) = PackageCenter(nas, client);
        // ListAsync(false) returns the catalog offers and ListAsync(true) the installed packages,
        // as the later assertions show.
        var offer = (await service.ListAsync(false, None)).Single(p => p.Id == "ContainerManager");

        // A confirm callback that returns null cancels the change. ChangeAsync then gives null,
        // leaves no journal entry, and installs nothing.
        Assert.Null(await service.ChangeAsync(offer, _ => null, None));
        Assert.Null(journal.Read());
        Assert.DoesNotContain(await service.ListAsync(true, None), p => p.Id == "ContainerManager");

        PackageManagementPlan? shown = null;
        // The callback captures the plan and confirms by choosing its first volume. ChangeAsync
        // returns true once the change is seen in the inventory.
        Assert.True(await service.ChangeAsync(offer, plan => (shown = plan).Volumes[0], None));
        Assert.Equal(["/volume1"], shown!.Volumes);
        Assert.Contains(new PackageManagementItem("ContainerManager", "Container Manager", "24.0.2-1535", true), await service.ListAsync(true, None));
        Assert.DoesNotContain(await service.ListAsync(false, None), p => p.Id == "ContainerManager");
        // After a verified change the journal reads back empty again.
        Assert.Null(journal.Read());
    }

    [Fact]
    public async Task RemovingAnInstalledPackageTakesItOffTheInventory()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var (service, journal) = PackageCenter(nas, client);
        var installed = (await service.ListAsync(true, None)).Single(p => p.Id == "HyperBackup");
        // A removal plan offers no volumes. The callback answers "" to confirm it, and null for
        // any plan with volumes, which would cancel.
        Assert.True(await service.ChangeAsync(installed, plan => plan.Volumes.Length == 0 ? "" : null, None));
        Assert.DoesNotContain(await service.ListAsync(true, None), p => p.Id == "HyperBackup");
        Assert.Null(journal.Read());
    }

    [Fact]
    public async Task PackageCenterRefusesAWizardOfferAQueuedDependentAChangedListAndABadId()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var (service, journal) = PackageCenter(nas, client);
        // This throws if Package Center ever asks for confirmation, so each refusal must happen
        // before the plan is shown.
        string? Never(PackageManagementPlan plan) => throw new InvalidOperationException("asked to confirm");
        async Task Refused(PackageManagementItem item, string key) =>
            Assert.Equal(PackageManagementText.Get(key), (await Assert.ThrowsAsync<PackageManagementException>(() => service.ChangeAsync(item, Never, None))).Message);

        // The catalog says Surveillance Station installs only through its wizard.
        await Refused((await service.ListAsync(false, None)).Single(p => p.Id == "SurveillanceStation"), "Wizard");
        // Text Editor needs Synology Photos: the list names no running dependent, but DSM's removal queue takes both.
        var photos = (await service.ListAsync(true, None)).Single(p => p.Id == "SynologyPhotos");
        await Refused(photos, "Dependencies");
        // Same package, but with a version that differs from the installed one, as a stale list
        // row would have.
        await Refused(photos with { Version = "1.5.0-0001" }, "Changed");
        // An id with path characters is refused as an invalid list entry.
        await Refused(photos with { Id = "../SynologyPhotos" }, "InvalidList");
        // After all four refusals, Synology Photos is still installed with its listed version
        // unchanged.
        Assert.Contains(photos, await service.ListAsync(true, None));
        Assert.Null(journal.Read());
    }

    [Fact]
    public async Task APackageUpdateFromTheDashboardInstallsTheCatalogVersionAndIsSeenByTheNextReading()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var update = Assert.Single((await ExtrasReader.ReadAsync(client, None)).Packages);
        var reports = new List<string>();
        PendingUpdate? pending = null;
        // The reports list collects the progress messages. The callback records a PendingUpdate,
        // which is later checked with IsVerified.
        await new UpdateEngine(client, NoWait).UpdatePackageAsync(update, reports.Add,
            () => pending = new(client.Address.AbsoluteUri, "package", update.Id, update.Available, DateTime.Now), None);

        Assert.NotNull(pending);
        Assert.Contains(DesktopText.Format("Updates.StartingPackageUpdate", "Synology Photos"), reports);
        var extras = await ExtrasReader.ReadAsync(client, None);
        Assert.Empty(extras.Packages);
        // After the update, the package runs at the catalog's version, and the update list above
        // is empty.
        Assert.Equal(("1.7.0-0795", "running"), extras.AllPackages.Where(p => p.Id == "SynologyPhotos").Select(p => (p.Version, p.State)).Single());
        Assert.True(UpdateEngine.IsVerified(pending, null, extras));

        // The catalog no longer offers anything newer: a second run of the same update is refused before any download.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateEngine(client, NoWait).UpdatePackageAsync(update, _ => { }, () => { }, None));
        Assert.Equal(DesktopText.Get("Updates.InstalledVersionChanged"), again.Message);
    }

    [Fact]
    public async Task ADsmUpdateIsDownloadedCheckedAndStartedAndItsVersionIsSeenAfterwards()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var engine = new UpdateEngine(client, NoWait);
        var version = (await ExtrasReader.ReadAsync(client, None)).DsmVersion;
        // The pending record has kind "dsm", an empty id, and the DSM version read before the
        // update.
        var pending = new PendingUpdate(client.Address.AbsoluteUri, "dsm", "", version, DateTime.Now);
        // Before the update starts, the monitor reading does not verify the pending DSM update.
        Assert.False(UpdateEngine.IsVerified(pending, await MonitorReader.ReadAsync(client, None), null));

        var plan = await engine.PrepareDsmAsync(version, _ => { }, None);
        Assert.StartsWith(DesktopText.Get("Updates.DsmRestartWarning"), plan.Notice);
        // The plan notice starts with the restart warning and ends by naming the target DSM
        // version.
        Assert.EndsWith("DSM 7.2.2-72806 restarts the NAS.", plan.Notice);
        var started = false;
        await engine.StartDsmAsync(plan, () => started = true, None);
        Assert.True(started);
        Assert.True(UpdateEngine.IsVerified(pending, await MonitorReader.ReadAsync(client, None), null));
        // The "?? true" makes a missing DsmAvailable fail the assertion, just as true would.
        Assert.False((await ExtrasReader.ReadAsync(client, None)).DsmAvailable ?? true);
        // The update is gone: starting the same plan again is refused by the status check.
        Assert.Equal(DesktopText.Get("Updates.DsmStatusChanged"),
            (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartDsmAsync(plan, () => { }, None))).Message);
    }

    [Fact]
    public async Task DownloadsPauseAndResumeAndMachinesShutDownAndStartEachReadBack()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var modules = new PackageOperations(client);
        // Reads page 0 of a module's list and picks the row with the given id, failing unless
        // exactly one matches.
        async Task<NasModuleItem> Row(NasModule module, string id) => (await modules.ListAsync(module, 0, None)).Items.Single(i => i.Id == id);

        var task = await Row(NasModule.Downloads, "dbid_1");
        // The task is still downloading, so Resume is not offered for it.
        Assert.False(modules.Allows(NasModule.Downloads, task, NasModuleAction.Resume));
        Assert.True(await modules.ChangeAsync(NasModule.Downloads, task, NasModuleAction.Pause, None));
        Assert.Equal("paused", (task = await Row(NasModule.Downloads, "dbid_1")).State);
        Assert.True(await modules.ChangeAsync(NasModule.Downloads, task, NasModuleAction.Resume, None));
        // A resumed task comes back as "waiting", not "downloading".
        Assert.Equal("waiting", (await Row(NasModule.Downloads, "dbid_1")).State);

        var machine = await Row(NasModule.Machines, "4f1c2a9e-vm1");
        Assert.True(await modules.ChangeAsync(NasModule.Machines, machine, NasModuleAction.Shutdown, None));
        Assert.Equal("shutdown", (machine = await Row(NasModule.Machines, "4f1c2a9e-vm1")).State);
        Assert.True(await modules.ChangeAsync(NasModule.Machines, machine, NasModuleAction.Start, None));
        Assert.Equal("running", (await Row(NasModule.Machines, "4f1c2a9e-vm1")).State);

        // A stale row: DSM refuses to start a running machine, and nothing changes.
        Assert.Equal(901, (await Assert.ThrowsAsync<DsmException>(() => modules.ChangeAsync(NasModule.Machines, machine, NasModuleAction.Start, None))).Code);
    }

    [Fact]
    public async Task ADownloadFromAUrlIsCreatedAndConfirmedByTheTaskList()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var modules = new PackageOperations(client);
        Assert.True(modules.CanCreateDownload);
        Assert.True(await modules.CreateDownloadAsync("https://mirror.example/debian-12.iso", None));
        var rows = (await modules.ListAsync(NasModule.Downloads, 0, None)).Items;
        Assert.Equal(3, rows.Length);
        Assert.Equal(("debian-12.iso", "waiting"), (rows[2].Name, rows[2].State));
        // A file: URL is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => modules.CreateDownloadAsync("file:///etc/passwd", None));
    }

    [Fact]
    public async Task ARecordingIsSavedAsItsMp4File()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var recording = (await new PackageOperations(client).ListAsync(NasModule.Recordings, 0, None)).Items[0];
        Assert.Equal(("101", "Front door"), (recording.Id, recording.Name));
        // A fresh temporary folder keeps the saved file apart, and the finally block deletes it
        // whatever the outcome.
        var folder = Directory.CreateTempSubdirectory("nasbox-recording-");
        try
        {
            var file = Path.Combine(folder.FullName, "clip.mp4");
            await client.SaveRecordingAsync(recording.Id, file, false, null, None);
            var saved = await File.ReadAllBytesAsync(file);
            Assert.Equal(recording.Size, (long)saved.Length);
            // Bytes 4 to 8 of an MP4 file hold the "ftyp" box type, so this checks the download is
            // an MP4 and not an error page.
            Assert.Equal("ftyp"u8.ToArray(), saved[4..8]);
            // Only the target file is left in the folder, so no partial or temporary file remains
            // beside it.
            Assert.Equal(new[] { file }, Directory.GetFiles(folder.FullName));
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public async Task AnIdThatIsNotValidIsRefusedBeforeAnythingIsSent()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var modules = new PackageOperations(client);
        // A comma-joined id would address two tasks at once. Allows rejects it, and ChangeAsync
        // throws.
        var bad = new NasModuleItem("dbid_1,dbid_2", "two tasks", "downloading");
        Assert.False(modules.Allows(NasModule.Downloads, bad, NasModuleAction.Pause));
        await Assert.ThrowsAsync<InvalidOperationException>(() => modules.ChangeAsync(NasModule.Downloads, bad, NasModuleAction.Pause, None));
        // A recording id containing a path segment is refused before any request is made.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SaveRecordingAsync("101/../1", Path.Combine(Path.GetTempPath(), "x.mp4"), false, null, None));
        // dbid_1 is still "downloading", which shows the refused pause never reached the NAS.
        Assert.Equal("downloading", (await modules.ListAsync(NasModule.Downloads, 0, None)).Items.Single(row => row.Id == "dbid_1").State);
    }
}

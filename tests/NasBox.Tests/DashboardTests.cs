using DsmStandIn;
using Microsoft.AspNetCore.Http;

namespace NasDesk.Tests;

// The main window's readings as WidgetWindow joins them: MonitorReader and ExtrasReader, the alerts, the services,
// the storage history and the telemetry timeline. UpdateAlerts and StorageHistory write under Settings.Folder.
[Collection(nameof(DataFolder))]
public class DashboardTests
{
    /// <summary>
    /// Shorthand so every call can pass None instead of CancellationToken.None.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task AReadingGivesCpuMemoryNetworkDisksVolumesAndPools()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var reading = await MonitorReader.ReadAsync(client, None);
        Assert.Empty(reading.Errors);
        // Installed memory is 8192 MiB expressed in bytes.
        Assert.Equal(("DS920+", 11d, 38d, 8192d * 1024 * 1024), (reading.Model, reading.Cpu, reading.Memory, reading.InstalledMemoryBytes));
        Assert.Equal(new Network("total", 1_270_000, 314_000), reading.TotalNetwork);
        Assert.Equal(["Drive 1", "Drive 2"], reading.Disks.Select(disk => disk.Name));
        Assert.Equal(("normal", "/dev/sata2", 38d), (reading.Disks[1].Smart, reading.Disks[1].Device, reading.Disks[1].Temperature));
        var volume = Assert.Single(reading.Volumes);
        Assert.Equal(("volume_1", 40d, "/volume1"), (volume.Name, volume.Percent, volume.Path));
        Assert.Equal(new Pool("reuse_1", "normal", "shr_with_1_disk_protect"), Assert.Single(reading.Pools));
        // Without Clustered the HA section is null.
        Assert.Null(reading.HighAvailability);
    }

    [Fact]
    public async Task AnHaClusterReplyGivesBothNodesAndTheHeartbeat()
    {
        await using var nas = await StandInDsm.StartAsync();
        // Must be set before reading, so the monitor reply includes the cluster data.
        nas.Clustered = true;
        using var client = await SignedIn(nas);
        var cluster = (await MonitorReader.ReadAsync(client, None)).HighAvailability;
        Assert.Equal(new HaCluster("nasbox-ha", "192.0.2.10", HaHealth.Healthy, new HaNode("nasbox", "192.0.2.11", 10, 38),
            new HaNode("nasbox-2", "192.0.2.12", 10, 38), HaHealth.Healthy, 1000, 0.25), cluster);
    }

    [Fact]
    public async Task AnExpiredSessionFailsTheWholeReadingSoTheWindowSignsInAgain()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        client.Session = client.Session! with { Sid = "expired" };
        Assert.True((await Assert.ThrowsAsync<DsmException>(() => MonitorReader.ReadAsync(client, None))).SessionExpired);
        Assert.True((await Assert.ThrowsAsync<DsmException>(() => ExtrasReader.ReadAsync(client, None))).SessionExpired);
    }

    [Fact]
    public async Task TheExtrasGiveDsmAndPackageUpdatesAndServicesAndEachUpdateIsAnnouncedOnce()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var extras = await ExtrasReader.ReadAsync(client, None);
        Assert.Equal((true, "7.2.2-72806", ""), (extras.DsmAvailable, extras.DsmVersion, extras.DsmError));
        Assert.Equal(new PackageUpdate("SynologyPhotos", "Synology Photos", "1.6.2-0720", "1.7.0-0795"), Assert.Single(extras.Packages));
        Assert.Equal((3, 3, ""), (extras.InstalledPackages, extras.ComparedPackages, extras.PackageError));
        Assert.Equal("stopped", extras.AllPackages.Single(package => package.Id == "TextEditor").State);
        var states = extras.Services.ToDictionary(service => service.Name);
        Assert.Equal((true, "22", true), (states["SSH"].Enabled, states["SSH"].Port, states["SSH"].ControlSupported));
        Assert.Equal((false, true), (states["NFS"].Enabled, states["NFS"].ControlSupported));
        Assert.Equal((false, false), (states["SNMP"].Enabled, states["SNMP"].ControlSupported));
        Assert.Null(states["WebDAV"].Enabled);

        var settings = new Settings();
        // A new Settings has announced nothing, so both the DSM and the package update are new.
        Assert.Equal(2, UpdateAlerts.Evaluate(extras, settings, client.Address.AbsoluteUri).Length);
        // Settings.Load sees what the first Evaluate recorded under the DataFolder, so the same
        // updates are not announced again.
        Assert.Empty(UpdateAlerts.Evaluate(await ExtrasReader.ReadAsync(client, None), Settings.Load(), client.Address.AbsoluteUri));
    }

    [Fact]
    public async Task AnUnhealthyDiskOrAFullVolumeIsReportedOnceAndTheBalloonNamesTheNewProblem()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var alerts = new AlertTracker();
        var settings = new Settings();
        // A healthy NAS gives no alerts on the first reading.
        Assert.Empty(alerts.Evaluate(await MonitorReader.ReadAsync(client, None), settings));

        nas.Disks[1].Status = "crashed";
        // Only the problem that is new on this reading is returned.
        Assert.Equal(["Drive 2: Crashed"], alerts.Evaluate(await MonitorReader.ReadAsync(client, None), settings));
        Assert.Equal("Drive 2: Crashed", alerts.MostImportant);

        // Total / 100 * SpaceWarning sets used space to exactly the warning share. The message
        // shows 90 %, the default threshold.
        nas.Volumes[0].Used = nas.Volumes[0].Total / 100 * settings.SpaceWarning;
        // The drive is still crashed, but only the volume is returned as new.
        Assert.Equal(["volume_1 is 90 % full"], alerts.Evaluate(await MonitorReader.ReadAsync(client, None), settings));
        Assert.Equal("volume_1 is 90 % full", alerts.MostImportant);
        Assert.Empty(alerts.Evaluate(await MonitorReader.ReadAsync(client, None), settings));
        // Repeated problems are not reported again, and MostImportant clears when nothing new
        // appears.
        Assert.Null(alerts.MostImportant);
    }

    [Fact]
    public async Task SwitchingAServiceIsSentReadBackAndKeepsItsOtherSettings()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var ssh = (await ExtrasReader.ReadAsync(client, None)).Services.Single(service => service.Name == "SSH");
        // The second argument is a callback that does nothing here.
        var controller = new ServiceController(client, _ => Task.CompletedTask);
        var result = await controller.ApplyAsync(await controller.PrepareAsync(ssh, false, None), None);
        Assert.Equal(new ServiceChangeResult(true, false, DesktopText.Format("ServiceControl.Changed", "SSH",
            DesktopText.Get("AdministrationVisuals.OffState"))), result);
        var states = (await ExtrasReader.ReadAsync(client, None)).Services.ToDictionary(service => service.Name);
        // The port stays 22 and Telnet stays off, so switching SSH kept the other settings.
        Assert.Equal((false, "22", false), (states["SSH"].Enabled, states["SSH"].Port, states["Telnet"].Enabled));

        // The card still shows SSH on, but the NAS now says off: the change is refused until it is read again.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.PrepareAsync(ssh, false, None));
        Assert.Equal(DesktopText.Get("ServiceControl.ReviewChangedState"), stale.Message);
    }

    [Fact]
    public async Task ADrivesHealthDetailsAreReadByItsDevice()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        // The device's SMART state is changed before the reading, so the attribute with id 5
        // reports FAILING.
        nas.Disks[0].Smart = "failing";
        var health = await DiskDetailsReader.ReadAsync(client, (await MonitorReader.ReadAsync(client, None)).Disks[0], None);
        Assert.Equal((12_345d, 12d, 70d), (health.PowerOnHours, health.Uncorrectable, health.RemainingLife));
        Assert.Equal(("5", "FAILING"), (health.Attributes[0].Id, health.Attributes[0].Status));
    }

    [Fact]
    public async Task StorageHistoryKeepsOnePointPerVolumePerHour()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var settings = For(nas);
        // Starts two hours before the current hour, so all three times, the last at 65 minutes,
        // lie in the past.
        var hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour - 2);
        var first = await MonitorReader.ReadAsync(client, None);
        await StorageHistory.RecordAsync(client, settings, first with { Time = hour.AddMinutes(5) }, None);
        // Adds 1 TB between the first reading and the later two.
        nas.Volumes[0].Used += 1_000_000_000_000;
        var second = await MonitorReader.ReadAsync(client, None);
        await StorageHistory.RecordAsync(client, settings, second with { Time = hour.AddMinutes(50) }, None);
        // The 50-minute time shares the first hour with the 5-minute one, while 65 minutes falls
        // in the next hour.
        await StorageHistory.RecordAsync(client, settings, second with { Time = hour.AddMinutes(65) }, None);
        var points = await StorageHistory.ReadAsync(StorageHistory.ProfileFile(client, settings)!, DateTimeOffset.Now, None);
        // The first hour kept its earlier 2.8 TB point rather than the 3.8 TB of the 50-minute
        // reading. The later hour's 3.8 TB comes first, so the list is newest first.
        Assert.Equal([3_800_000_000_000d, 2_800_000_000_000d], points.Select(point => point.Used));
        Assert.All(points, point => Assert.Equal(("volume_1", "2b1f6e54-7f0e-4f6f-9a52-b8a4a57a1c01"), (point.Volume, point.VolumeUuid)));
    }

    [Fact]
    public async Task TheHistoriesComeFromTheReadingsWhileTheProTelemetryIsRefusedWithoutTheMakersKey()
    {
        await using var nas = await StandInDsm.StartAsync();
        nas.Api("SYNO.FileStation.Download", 1, 2);
        // Serves a telemetry file for the download call so that the client finds a package file to
        // read.
        nas.On("SYNO.FileStation.Download", "download", _ => Results.Text(
            $$"""{"schema":1,"samples":[{"ts":{{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}},"cpu":5,"ram":6,"rx":7,"tx":8}]}""", "application/json"));
        using var client = await SignedIn(nas);
        var timeline = new TelemetryTimeline();
        var now = DateTimeOffset.UtcNow;
        // Two readings 15 seconds apart fill the timeline at that spacing.
        foreach (var seconds in new[] { -15, 0 })
        {
            var reading = await MonitorReader.ReadAsync(client, None);
            timeline.Record(new TelemetryPoint(now.ToUnixTimeSeconds() + seconds, reading.Cpu, reading.Memory,
                reading.TotalNetwork?.Receive, reading.TotalNetwork?.Send));
        }
        // The failure is recorded instead of thrown, and the state becomes InvalidFile.
        try { timeline.ReplacePackage(await client.ReadTelemetryAsync(None)); }
        catch (Exception ex) { timeline.RecordFailure(ex); }
        Assert.Equal(TelemetryReadState.InvalidFile, timeline.ReadStatus(now).State);

        List<double?> cpu = [], ram = [], rx = [], tx = [];
        // Plotting with a 15-second step yields one value per recorded reading.
        timeline.Plot(now, 15, cpu, ram, rx, tx);
        Assert.Equal([11d, 11d], cpu);
        // tx holds TotalNetwork.Send, 314,000, and not the package's value.
        Assert.Equal([314_000d, 314_000d], tx);
    }

    [Fact]
    public void ANewInstallShowsTheDefaultCardsAndAnEmptyChoiceShowsNone()
    {
        Assert.Equal(["health", "cpu", "memory", "network", "storage", "updates"], DashboardLayout.Get(new Settings()));
        // An explicit empty choice means no cards, not the default set.
        Assert.Empty(DashboardLayout.Get(new Settings { DashboardCards = [] }));
    }

    [Fact]
    public async Task TheEditorsChoiceComesBackInItsOrderAndTheFolderShortcutOpensOnlyForItsAccount()
    {
        using var folder = new DataFolder();
        await using var nas = await StandInDsm.StartAsync();
        await using var other = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        using var otherClient = await SignedIn(other);
        var settings = For(nas);
        settings.Shortcut = WidgetShortcut.Create(ShortcutTarget.Folder, client, settings, "/docs/reports")!;
        settings.DashboardCards = ["storage", "cpu", "disks"];
        settings.Save();

        var saved = Settings.Load();
        Assert.Equal(["storage", "cpu", "disks"], DashboardLayout.Get(saved));
        Assert.Equal(ShortcutTarget.Folder, WidgetShortcut.Resolve(saved.Shortcut, client, saved));
        // The other client's account falls back to Overview.
        Assert.Equal(ShortcutTarget.Overview, WidgetShortcut.Resolve(saved.Shortcut, otherClient, saved));
    }
}

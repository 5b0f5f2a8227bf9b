// Part of the stand-in DSM (see StandInDsm.cs): storage and health. A volume's space usage by category and its
// btrfs space reclamation, the shares' recycle bins (real `#recycle` folders inside the shares of Files.cs, emptied
// through SYNO.Core.RecycleBin, which frees their bytes on the volume), Storage Analyzer reports, running a Hyper
// Backup task of Fleet.cs (it runs for BackupDuration, then ends with BackupResult) and the UPS.
using System.Text.Json;

namespace DsmStandIn;

public sealed partial class StandInDsm
{
    // Snapshot bytes per volume number; the rest of a volume's used space is its shared folders.
    private readonly Dictionary<int, long> snapshotBytes = new() { [1] = 150_000_000_000 };
    private DateTime reclaimUntil; // btrfs reclaims freed space until then
    private readonly bool[] reclaimHours = [.. Enumerable.Range(0, 168).Select(hour => hour % 24 is >= 1 and < 5)];
    private readonly List<(int Id, string Name, string[] Shares, List<(string Time, bool Ready)> Runs)> reports = [];

    /// <summary>How long a started backup runs before it ends with BackupResult.</summary>
    public TimeSpan BackupDuration { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>The result a backup run ends with: "done", or a failure such as "cksum_failed".</summary>
    public string BackupResult { get; set; } = "done";

    /// <summary>The UPS's status flags as DSM gives them ("OL", "OB", "OB LB") and its charge in percent.</summary>
    public string UpsStatus { get; set; } = "OL";

    /// <summary>The UPS battery charge, 0 to 100.</summary>
    public int UpsCharge { get; set; } = 100;

    /// <summary>Turns a share's recycle bin on or off, as SYNO.Core.Share get then reports it.</summary>
    public void SetRecycleBin(string share, bool enabled)
    {
        lock (adminLock) shareInfo[share] = Info(share) with { RecycleBin = enabled };
    }

    private void AddStorage()
    {
        string bin = Directory.CreateDirectory(Path.Combine(LocalPath("/photos"), "#recycle", "2023")).Parent!.FullName;
        File.WriteAllBytes(Path.Combine(bin, "IMG_0001.jpg"), new byte[4096]);
        File.WriteAllBytes(Path.Combine(bin, "2023", "IMG_0002.jpg"), new byte[8192]);
        var today = DateTime.Today;
        reports.Add((1, "Weekly usage", ["photos", "home"], [(today.AddHours(-21).ToString("yyyy-MM-dd_HH-mm-ss"), true),
            (today.ToString("yyyy-MM-dd"), true), (DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), false)]));

        Api("SYNO.Storage.CGI.Volume", 1, 1);
        On("SYNO.Storage.CGI.Volume", "get_space_usage", call =>
        {
            string path = One(call, "volume_path");
            var volume = Volumes.FirstOrDefault(v => "/volume" + v.Number == path) ?? throw new DsmError(101);
            long snapshots = snapshotBytes.GetValueOrDefault(volume.Number);
            var sizes = new Dictionary<string, long>
            {
                ["share"] = volume.Used - snapshots, ["lun"] = 0, ["drive"] = 0, ["c2share"] = 0, ["petaspace"] = 0, ["snapshot"] = snapshots,
            };
            return new
            {
                volume_path = path, status = "enabled", error_code = 0, total_size = volume.Total, free_size = volume.Total - volume.Used,
                categories = sizes.Select(pair => new { category_name = pair.Key, size = pair.Value }),
            };
        });
        Api("SYNO.Storage.CGI.SpaceReclaim", 1, 1);
        On("SYNO.Storage.CGI.SpaceReclaim", "get_space_reclaim_status", _ => DateTime.UtcNow < reclaimUntil
            ? new { state = "running", num_subvolume_remain = 1, delay_end_time = 0 }
            : new { state = "idle", num_subvolume_remain = 0, delay_end_time = 0 });
        On("SYNO.Storage.CGI.SpaceReclaim", "get_space_reclaim_schedule", _ => new
        {
            schedule_table = string.Concat(reclaimHours.Select(on => on ? '1' : '0')),
        });

        // Emptying a bin deletes its contents and frees their bytes on the share's volume; btrfs then reclaims them.
        Api("SYNO.Core.RecycleBin", 1, 1, json: true);
        On("SYNO.Core.RecycleBin", "start", call =>
        {
            lock (adminLock)
            {
                var share = Shares.GetValueOrDefault(One(call, "id")) ?? throw new DsmError(402);
                if (!Info(share.Name).RecycleBin) throw new DsmError(101);
                var folder = new DirectoryInfo(LocalPath("/" + share.Name + "/#recycle"));
                if (!folder.Exists) return new { is_cleaning = false };
                long freed = folder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
                foreach (var item in folder.EnumerateFileSystemInfos())
                {
                    if (item is DirectoryInfo directory) directory.Delete(true);
                    else item.Delete();
                }
                if (Volumes.FirstOrDefault(v => "/volume" + v.Number == share.Volume) is { } volume) volume.Used -= freed;
                reclaimUntil = DateTime.UtcNow.AddMinutes(1);
                return new { is_cleaning = false };
            }
        });

        Api("SYNO.Core.Report", 1, 1);
        On("SYNO.Core.Report", "list", _ => new { reports = reports.Select(r => new { id = r.Id, profile_name = r.Name }), total = reports.Count });
        Api("SYNO.Core.Report.History", 1, 1);
        On("SYNO.Core.Report.History", "get", call => new
        {
            histories = reports.FirstOrDefault(r => r.Id.ToString() == One(call, "id")).Runs?.Select(run => new { time = run.Time, is_analyzer_ready = run.Ready })
                ?? throw new DsmError(101),
        });
        Api("SYNO.Core.Report.Util", 1, 1);
        On("SYNO.Core.Report.Util", "list_share", call =>
        {
            var report = reports.FirstOrDefault(r => r.Name == One(call, "profile_name"));
            if (report.Runs?.Contains((One(call, "time"), true)) != true) throw new DsmError(101);
            return new { analyses = report.Shares.Select(name => new { name }) };
        });

        On("SYNO.Backup.Task", "backup", call =>
        {
            Administrator(call);
            lock (BackupJobs)
            {
                var job = BackupJobs.FirstOrDefault(j => j.Id.ToString() == call.Args.GetValueOrDefault("task_id")) ?? throw new DsmError(101);
                if (job.State != "backupable" || job.Status != "none") throw new DsmError(4401);
                job.Status = "backingup";
                _ = Task.Delay(BackupDuration).ContinueWith(_ =>
                {
                    lock (BackupJobs) (job.Status, job.LastResult, job.LastEnd, job.LastSuccess) = ("none", BackupResult, DateTime.Now, BackupResult == "done" ? DateTime.Now : job.LastSuccess);
                });
                return null;
            }
        });

        Api("SYNO.Core.ExternalDevice.UPS", 1, 1);
        On("SYNO.Core.ExternalDevice.UPS", "get", _ => new
        {
            enable = true, status = UpsStatus, charge = UpsCharge, mode = "USB", usb_ups_connect = true,
        });
    }
}

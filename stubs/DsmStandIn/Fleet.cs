// Part of the stand-in DSM (StandInDsm.cs): what the fleet reads beyond the dashboard's calls. A fleet card's
// SYNO.Core.System utilization and server_name, SYNO.DSM.Info in the catalogue (LAN discovery's query.cgi
// confirmation looks for it), and fleet health's SYNO.Backup.Task list and status over the backup jobs below,
// which another part may change (running a backup). Hyper Backup answers only the administrator: 105 otherwise.
namespace DsmStandIn;

public sealed partial class StandInDsm
{
    /// <summary>The backup tasks SYNO.Backup.Task lists; times are NAS local time.</summary>
    internal readonly List<StandInBackupJob> BackupJobs =
    [
        new() { Id = 1, Name = "Photos to USB", LastResult = "done", LastEnd = DateTime.Today.AddHours(-3), Next = DateTime.Today.AddHours(21) },
        new() { Id = 2, Name = "Documents to C2", LastResult = "fail", LastEnd = DateTime.Today.AddHours(-2),
            LastSuccess = DateTime.Today.AddDays(-2).AddHours(-2), Next = DateTime.Today.AddHours(22) },
    ];

    private void AddFleet()
    {
        On("SYNO.Core.System", "utilization", _ => Utilization());
        On("SYNO.Core.System", "server_name", _ => new { hostname = HostName });
        Api("SYNO.DSM.Info", 1, 2);
        Api("SYNO.Backup.Task", 1, 1);
        On("SYNO.Backup.Task", "list", call =>
        {
            Administrator(call);
            lock (BackupJobs)
            {
                var rows = BackupJobs.Select(job => BackupRow(job, call)).ToArray();
                return new { task_list = rows, total = rows.Length };
            }
        });
        On("SYNO.Backup.Task", "status", call =>
        {
            Administrator(call);
            lock (BackupJobs)
            {
                return BackupRow(BackupJobs.FirstOrDefault(job => job.Id.ToString() == call.Args.GetValueOrDefault("task_id"))
                    ?? throw new DsmError(101), call);
            }
        });
    }

    private static void Administrator(DsmCall call)
    {
        if (call.User != "admin") throw new DsmError(105);
    }

    // A task as list and status give it: the times and result only when "additional" asks for them.
    private static Dictionary<string, object> BackupRow(StandInBackupJob job, DsmCall call)
    {
        string additional = call.Args.GetValueOrDefault("additional", "");
        var row = new Dictionary<string, object> { ["task_id"] = job.Id, ["name"] = job.Name, ["state"] = job.State, ["status"] = job.Status };
        static string Time(DateTime? time) => time?.ToString("yyyy/MM/dd HH:mm") ?? "";
        if (additional.Contains("last_bkp_time")) row["last_bkp_end_time"] = Time(job.LastEnd);
        if (additional.Contains("last_bkp_result")) row["last_bkp_result"] = job.LastResult;
        if (additional.Contains("next_bkp_time")) row["next_bkp_time"] = Time(job.Next);
        if (additional.Contains("last_bkp_success_version")) row["last_bkp_success_time"] = Time(job.LastSuccess);
        return row;
    }

    /// <summary>A Hyper Backup task: State "backupable", Status "none" when idle or "backingup" while it runs.</summary>
    internal sealed class StandInBackupJob
    {
        public required int Id { get; init; }
        public required string Name { get; init; }
        public string State { get; set; } = "backupable";
        public string Status { get; set; } = "none";
        public string LastResult { get; set; } = "";
        public DateTime? LastEnd { get; set; }
        public DateTime? LastSuccess { get; set; }
        public DateTime? Next { get; set; }
    }
}

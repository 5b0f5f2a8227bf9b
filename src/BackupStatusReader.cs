/*
 * Reads backup task and UPS state from a NAS through an IDsmOperations client and turns the JSON
 * replies into immutable records. ListAsync fetches every task, checks ids, names and the declared
 * total, then builds each job with FromData. ReadAsync refreshes one job with the status method,
 * keeping the id and name it was given. UpsAsync reads the UPS settings and blanks the state
 * whenever the device looks disabled, unknown or disconnected. Each method first checks API
 * support and throws InvalidDataException on malformed replies.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;

namespace NasDesk;

public sealed record BackupJob(int Id, string Name, string Result, DateTime? LastFinish, DateTime? LastSuccess, DateTime? Next) { public string State {get;init;}=""; public string Activity {get;init;}=""; public bool ConfirmedId {get;init;} }
/// <summary>
/// OnBattery and LowBattery are true only when the UPS is enabled and the space-separated state
/// holds the exact token, so "OB LB" sets both while "ob" sets neither.
/// </summary>
public sealed record UpsStatus(bool? Enabled,string State,int? Charge) { public bool OnBattery=>FlagsContain("OB"); public bool LowBattery=>FlagsContain("LB"); private bool FlagsContain(string flag)=>Enabled==true&&State.Split(' ',StringSplitOptions.RemoveEmptyEntries).Contains(flag,StringComparer.Ordinal); }
public static class BackupStatusReader
{
    public const string BackupApi="SYNO.Backup.Task", UpsApi="SYNO.Core.ExternalDevice.UPS";
    public static async Task<BackupJob[]> ListAsync(IDsmOperations api,CancellationToken ct)
    {
        if(!api.Supports(BackupApi,1))throw new NotSupportedException();
        var data=await api.RequestAsync(BackupApi,"list",1,new(){["additional"]="[\"last_bkp_time\",\"last_bkp_result\"]"},ct); var tasks=Json.Child(data,"task_list");
        if(tasks.ValueKind!=JsonValueKind.Array)throw new InvalidDataException();
        var jobs=new List<BackupJob>();var seen=new HashSet<int>();
        foreach(var item in tasks.EnumerateArray())
        {
            // NumberStyles.None accepts only plain digits, so signs and spaces fail; a duplicate
            // id or a blank name rejects the whole list.
            if(!int.TryParse(Json.Text(item,"task_id"),NumberStyles.None,CultureInfo.InvariantCulture,out var id)||!seen.Add(id)||string.IsNullOrWhiteSpace(Json.Text(item,"name")))throw new InvalidDataException();
            jobs.Add(FromData(id,Json.Text(item,"name"),item));
        }
        // The total is optional, but when present it must equal the number of parsed jobs, so a
        // total of 3 with two tasks throws.
        var total=Json.Number(data,"total");if(total is {} declared&&declared!=jobs.Count)throw new InvalidDataException();return jobs.ToArray();
    }
    public static async Task<BackupJob> ReadAsync(IDsmOperations api,BackupJob job,CancellationToken ct)
    {
        if(!api.Supports(BackupApi,1))throw new NotSupportedException();
        var data=await api.RequestAsync(BackupApi,"status",1,new(){["task_id"]=job.Id.ToString(CultureInfo.InvariantCulture),["blOnline"]="false",["additional"]="[\"last_bkp_time\",\"last_bkp_result\",\"next_bkp_time\",\"last_bkp_success_version\"]"},ct);
        if(data.ValueKind!=JsonValueKind.Object)throw new InvalidDataException();
        // A reply without task_id is accepted, while one whose task_id is not the requested id is
        // rejected.
        if(Json.Child(data,"task_id").ValueKind!=JsonValueKind.Undefined&&Json.Number(data,"task_id")!=job.Id)throw new InvalidDataException();
        return FromData(job.Id,job.Name,data);
    }
    private static DateTime? NasTime(JsonElement item,string key)=>DateTime.TryParseExact(Json.Text(item,key),["yyyy/MM/dd HH:mm:ss","yyyy/MM/dd HH:mm","yyyy-MM-dd HH:mm:ss","yyyy-MM-dd HH:mm"],CultureInfo.InvariantCulture,DateTimeStyles.None,out var time)?time:null;
    private static BackupJob FromData(int id,string name,JsonElement item)
    {
        var result=Json.Text(item,"last_bkp_result");var finish=NasTime(item,"last_bkp_end_time");var success=NasTime(item,"last_bkp_success_time");
        // When no success time is given, a "done" or "success" result lets the finish time serve
        // as the last success.
        if(success is null&&(result=="done"||result=="success"))success=finish;
        return new(id,name,result,finish,success,NasTime(item,"next_bkp_time")){State=Json.Text(item,"state"),Activity=Json.Text(item,"status"),ConfirmedId=Json.Number(item,"task_id")==id};
    }
    public static async Task<UpsStatus> UpsAsync(IDsmOperations api,CancellationToken ct)
    {
        if(!api.Supports(UpsApi,1))throw new NotSupportedException();
        var data=await api.RequestAsync(UpsApi,"get",1,new(),ct);
        if(data.ValueKind!=JsonValueKind.Object)throw new InvalidDataException();
        bool? enabled=Json.Child(data,"enable").ValueKind==JsonValueKind.True?true:Json.Child(data,"enable").ValueKind==JsonValueKind.False?false:null;
        var state=Json.Text(data,"status").Trim();var raw=Json.Number(data,"charge");
        // In these cases the state becomes empty and the charge null, so OnBattery and LowBattery
        // both report false.
        if(enabled!=true||state.Length==0||state.Equals("unknown",StringComparison.OrdinalIgnoreCase)||state.Equals("none",StringComparison.OrdinalIgnoreCase)||(Json.Text(data,"mode").Equals("USB",StringComparison.OrdinalIgnoreCase)&&Json.Child(data,"usb_ups_connect").ValueKind==JsonValueKind.False))return new(enabled,"",null);
        // The charge is kept only as a whole number from 0 to 100: 87 stays, while 87.5 or 120
        // become null.
        return new(enabled,state,raw is>=0and<=100&&raw==Math.Truncate(raw.Value)?(int)raw.Value:null);
    }
}

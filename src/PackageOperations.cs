/*
 * Lists and changes items on a NAS across four package modules through an injected request
 * interface. Contract maps each module to an API name, version and the response field holding its
 * rows, and listing and changes first check that the interface supports that pair. ListAsync turns
 * one page of rows into items, and Allows decides which state changes an item may take.
 * ChangeAsync and CreateDownloadAsync send one request, then poll every two seconds until the
 * result reads back, giving up after 31 reads. JobIdsAsync walks every download page to collect
 * task ids.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace NasDesk;

public sealed record NasModuleItem(
 string Id,
 string Name,
 string State,
 long? Size=null);

public sealed record NasModulePage(
 NasModuleItem[] Items,
 bool HasNext);

public sealed class PackageOperations
{
 IDsmOperations api;
 public const string DownloadApi = "SYNO.DownloadStation.Task";
 public const string MachineApi = "SYNO.Virtualization.API.Guest";
 public const string MachineActionApi = "SYNO.Virtualization.API.Guest.Action";
 public const string CameraApi = "SYNO.SurveillanceStation.Camera";
 public const string RecordingApi = "SYNO.SurveillanceStation.Recording";
 public const int PageSize = 50;
 const int VerifyAttempts = 30;

 public PackageOperations(IDsmOperations api) { this.api = api; }

 /// <summary>
 /// Any module outside the four throws rather than falling back to a default API.
 /// </summary>
 static(string Api,int Version,string Field) Contract(NasModule module)=>module switch
 {
  NasModule.Downloads=>(DownloadApi,1,"tasks"),
  NasModule.Machines=>(MachineApi,1,"guests"),
  NasModule.Cameras=>(CameraApi,9,"cameras"),
  NasModule.Recordings=>(RecordingApi,6,"recordings"),
  _=>throw new ArgumentOutOfRangeException(nameof(module)),
 };

 public bool Advertised(NasModule module)
 {
  var c=Contract(module);
  return api.Supports(c.Api,c.Version);
 }

 public bool CanCreateDownload=>api.Supports(DownloadApi,3);

 static JsonElement ArrayField(JsonElement data, string field)
 {
  var items=Json.Child(data,field);
  if(items.ValueKind!=JsonValueKind.Array)throw new InvalidDataException();
  return items;
 }

 public async Task<NasModulePage> ListAsync(NasModule module,int offset,CancellationToken ct)
 {
  if(!Advertised(module)||offset<0)throw new InvalidOperationException();
  var c=Contract(module);
  var args=new Dictionary<string,string>();
  // The machine list gets no paging arguments, so it is treated as a single page and HasNext is
  // always false for it.
  if(module!=NasModule.Machines)
  {
   args["offset"]=offset.ToString(CultureInfo.InvariantCulture);
   args["limit"]=PageSize.ToString(CultureInfo.InvariantCulture);
  }
  if(module==NasModule.Cameras)
  {
   args["blPrivilege"]="true";
   args["privCamType"]="1";
   args["basic"]="true";
  }
  var method=module switch
  {
   NasModule.Cameras or NasModule.Recordings=>"List",
   _=>"list",
  };
  var raw=await api.RequestAsync(c.Api,method,c.Version,args,ct);
  var rows=ArrayField(raw,c.Field);
  var result=rows.EnumerateArray().Select(row=>Parse(module,row)).ToArray();
  // Some task versions omit `total`; a PageSize row therefore means that
  // the next query must ask whether another row exists.
  var total=Json.Number(raw,"total");
  // With offset 50, 50 rows and total 120, 100 < 120 gives true. Without total, a full page of 50
  // gives true; if the next page then comes back empty, the zero-length check ends paging.
  var next=module==NasModule.Machines?false
   :result.Length!=0&&(total is{}value?(long)offset+result.Length<value:result.Length==PageSize);
  return new NasModulePage(result,next);
 }

 static NasModuleItem Parse(NasModule module,JsonElement row)
 {
  var idField=module==NasModule.Machines?"guest_id":"id";
  var id=Json.Text(row,idField);
  if(!IsSingleId(id))throw new InvalidDataException();
  var state=Json.Text(row,"status");
  var name=module switch
  {
   NasModule.Downloads=>Json.Text(row,"title"),
   NasModule.Machines=>Json.Text(row,"guest_name"),
   NasModule.Cameras=>Json.Text(row,"name") is{Length:>0}v?v:Json.Text(row,"newName"),
   NasModule.Recordings=>Json.Text(row,"cameraName"),
   _=>throw new ArgumentOutOfRangeException(nameof(module)),
  };
  // NumberStyles.None accepts only plain digits, so a sign, spaces or an overflowing value leave
  // the size null.
  long? size=long.TryParse(Json.Text(row,"sizeByte"),NumberStyles.None,
   CultureInfo.InvariantCulture,out var bytes)?bytes:null;
  // An empty name falls back to the id, so every item shows some label.
  return new NasModuleItem(id,name.Length>0?name:id,state,size);
 }

 /// <summary>
 /// Allows 1 to 128 ASCII letters, digits, '-', '.' or '_', which keeps separators such as commas
 /// and spaces out of an id.
 /// </summary>
 static bool IsSingleId(string id) => id.Length is >0 and <=128 &&
  id.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='.'||c=='_');

 // Deliberately an allow-list. Any unknown/not-applicable state maps to no
 // direct-change operation, whether DSM later rejects or ignores it.
 public bool Allows(NasModule module,NasModuleItem item,NasModuleAction action)
 {
  // Returns false instead of throwing, so callers can use it to enable or disable actions.
  if(!Advertised(module)||!IsSingleId(item.Id))return false;
  return module switch
  {
   NasModule.Downloads=>action switch
   {
    NasModuleAction.Pause=>item.State is "waiting" or "downloading" or "seeding",
    NasModuleAction.Resume=>item.State=="paused",
    _=>false,
   },
   NasModule.Machines=>action switch
   {
    NasModuleAction.Start=>api.Supports(MachineActionApi,1)&&item.State=="shutdown",
    NasModuleAction.Shutdown=>api.Supports(MachineActionApi,1)&&item.State=="running",
    _=>false,
   },
   _=>false,
  };
 }

 // Pauses or resumes a download, or starts or shuts down a machine; true once the item reads back in the state the
 // action leads to, false when it has not got there after a while.
 public async Task<bool> ChangeAsync(NasModule module,NasModuleItem item,NasModuleAction action,CancellationToken ct)
 {
  if(!Allows(module,item,action))throw new InvalidOperationException();
  if(module==NasModule.Machines)
   await api.RequestAsync(MachineActionApi,action==NasModuleAction.Start?"poweron":"shutdown",1,new(){["guest_id"]=item.Id},ct);
  else
   await api.RequestAsync(DownloadApi,action==NasModuleAction.Pause?"pause":"resume",1,new(){["id"]=item.Id},ct);
  // Attempt 0 reads immediately. After the read at attempt 30 the method returns false, so there
  // are 31 reads with 30 two-second delays between them.
  for(int attempt=0;;attempt++)
  {
   var state=(await ReadTargetAsync(module,item.Id,ct)).State;
   if(action switch
   {
    NasModuleAction.Pause=>state=="paused",
    NasModuleAction.Resume=>state is "waiting" or "downloading" or "seeding" or "finished",
    NasModuleAction.Start=>state=="running",
    _=>state=="shutdown",
   })return true;
   if(attempt==VerifyAttempts)return false;
   await Task.Delay(TimeSpan.FromSeconds(2),ct);
  }
 }

 // A new download task from a URL; true once a task for that URL is listed that was not there before.
 public async Task<bool> CreateDownloadAsync(string url,CancellationToken ct)
 {
  if(!CanCreateDownload||!IsDownloadUrl(url))throw new InvalidOperationException();
  // Passing a null URL returns every task id, which serves as the snapshot to compare against.
  var before=await JobIdsAsync(null,ct);
  await api.RequestAsync(DownloadApi,"create",3,new(){["uri"]=url},ct);
  for(int attempt=0;;attempt++)
  {
   // Only ids for this URL that were absent before count, so an older task with the same URL does
   // not satisfy the check.
   if((await JobIdsAsync(url,ct)).Except(before).Any())return true;
   if(attempt==VerifyAttempts)return false;
   await Task.Delay(TimeSpan.FromSeconds(2),ct);
  }
 }

 async Task<NasModuleItem> ReadTargetAsync(NasModule module,string id,CancellationToken ct)
 {
  // A machine is fetched with a single get and parsed as if it were a list row. A different id in
  // the reply throws.
  if(module==NasModule.Machines)
  {
   var info=await api.RequestAsync(MachineApi,"get",1,new(){["guest_id"]=id},ct);
   var machine=Parse(module,info);
   if(machine.Id!=id)throw new InvalidDataException();
   return machine;
  }
  var raw=await api.RequestAsync(DownloadApi,"getinfo",1,new(){["id"]=id},ct);
  var tasks=ArrayField(raw,"tasks");
  // The reply must hold exactly one task, and its id must match the one requested.
  if(tasks.GetArrayLength()!=1)throw new InvalidDataException();
  var task=Parse(module,tasks[0]);
  if(task.Id!=id)throw new InvalidDataException();
  return task;
 }

 // DSM download URLs are bounded single text values.
 public static bool IsDownloadUrl(string url)=>url.Length is >0 and <=8192
  && !url.Any(c=>char.IsWhiteSpace(c)||char.IsControl(c)||c is ','or'\\')
  && Uri.TryCreate(url,UriKind.Absolute,out var parsed)
  && parsed.Scheme is "http"or"https"
  && parsed.UserInfo.Length==0
  && parsed.Host.Length>0
  && parsed.Fragment.Length==0;

 async Task<HashSet<string>> JobIdsAsync(string? url,CancellationToken ct)
 {
  var matches=new HashSet<string>(StringComparer.Ordinal);
  var seen=new HashSet<string>(StringComparer.Ordinal);
  int offset=0;
  for(;;)
  {
   // Pages hold 100 rows. Detail is requested only when matching against a URL.
   var args=new Dictionary<string,string>{["offset"]=offset.ToString(CultureInfo.InvariantCulture),
    ["limit"]="100"};
   if(url!=null)args["additional"]="detail";
   var raw=await api.RequestAsync(DownloadApi,"list",1,args,ct);
   var rows=ArrayField(raw,"tasks");
   // A missing or out-of-range total throws. An empty page before total is reached also throws,
   // which keeps the loop from spinning forever.
   var total=Json.Number(raw,"total")??throw new InvalidDataException();
   if(total<0||total>int.MaxValue||
    (rows.GetArrayLength()==0&&offset<total))
    throw new InvalidDataException();
   foreach(var row in rows.EnumerateArray())
   {
    var id=Json.Text(row,"id");
    // An id repeated across pages throws instead of being counted twice.
    if(!IsSingleId(id)||!seen.Add(id))throw new InvalidDataException();
    var detail=Json.Child(Json.Child(row,"additional"),"detail");
    if(Json.Text(detail,"uri")==url)matches.Add(id);
   }
   // checked makes an overflowing offset throw rather than wrap around.
   offset=checked(offset+rows.GetArrayLength());
   if(offset>=total)break;
  }
  return url is null?seen:matches;
 }
}

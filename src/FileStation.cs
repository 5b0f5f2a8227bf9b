/*
 * Wraps the DSM File Station web API: each request goes through Call, which checks the API version
 * against DsmApi before sending. Paths and names are validated locally before use, and list or
 * array arguments are JSON-encoded into string fields. Listing responses are parsed into FilePage
 * and NasFile values. Copy, move and delete run as server tasks that are polled until finished.
 * Search stop and clean requests can go to a second IDsmOperations session.
 */
using System.Globalization;
using System.Text.Json;
namespace NasDesk;
public sealed class FileStation(IDsmOperations api,IDsmOperations? searchCleanup=null)
{readonly IDsmOperations DsmApi=api;
 readonly IDsmOperations? SearchCleanupApi=searchCleanup;
 /// <summary>
 /// PageSize is sent as the limit of every listing request, so one page holds at most 200 entries.
 /// </summary>
 public const int PageSize=200;      const string Prefix="SYNO.FileStation.";
 public bool Supports(string name,int version=2)=>DsmApi.Supports(Prefix+name,version);
 /// <summary>
 /// Throws before any network traffic if the API and version are not supported; the name is
 /// prefixed here, so callers pass short names such as "List".
 /// </summary>
 Task<JsonElement> Call(string name,string method,Dictionary<string,string> arguments,CancellationToken ct,int version=2)
 {if(!Supports(name,version))throw new InvalidOperationException(DesktopText.Format("FileStation.UnsupportedOperation",name));
  return DsmApi.RequestAsync(Prefix+name,method,version,arguments,ct);}
 /// <summary>
 /// "/" passes only with allowRoot; otherwise its trailing slash rejects it.
 /// </summary>
 public static string ValidatePath(string value,bool allowRoot=false)
 {if(value=="/" && allowRoot)return value;
  // The Split check rejects empty, "." and ".." segments, e.g. "/home//a" splits to "", "home",
  // "", "a", and the third piece is empty.
  if(string.IsNullOrWhiteSpace(value)||value[0]!='/'||value.EndsWith('/')||value.Contains('\\')||value.Any(char.IsControl)||value.Split('/').Skip(1).Any(p=>p is ""or "."or ".."))throw new ArgumentException(DesktopText.Get("FileStation.InvalidPath"));
  return value;}
 public static string ValidateName(string name)
 {if(string.IsNullOrWhiteSpace(name)||name is "."or ".."||name.IndexOfAny(['/','\\'])>=0||name.Any(char.IsControl))throw new ArgumentException(DesktopText.Get("FileStation.InvalidName"));return name;}
 /// <summary>
 /// "/home/a" gives "/home", while "/home" (slash at index 0) and a slashless string give "/".
 /// </summary>
 public static string Parent(string path)
 {var slash=path.LastIndexOf('/');return slash<=0?"/":path[..slash];}
 /// <summary>
 /// A path directly under "/" is a share root, so this rejects "/home" but accepts "/home/a".
 /// </summary>
 public static void RequireChild(string path){ValidatePath(path);if(Parent(path)=="/")throw new InvalidOperationException(DesktopText.Get("FileStation.ShareRootProtected"));}
 public static string Child(string parent,string name)=>ValidatePath(parent)+"/"+ValidateName(name);
 static string Encode(object value)=>JsonSerializer.Serialize(value);
 public Task<FilePage> ListAsync(string folder,int offset,string pattern,CancellationToken ct)=>ListAsync(folder,offset,pattern,FileListSort.Default,ct);
 internal async Task<FilePage> ListAsync(string folder,int offset,string pattern,FileListSort sort,CancellationToken ct)
 {ValidatePath(folder,allowRoot:true);
  // The root lists shares, which get no size field and ignore pattern; any other folder lists its
  // contents.
  var methodName=folder=="/" ? "list_share":"list";
  var request=new Dictionary<string,string>{["offset"]=Math.Max(0,offset).ToString(CultureInfo.InvariantCulture),["limit"]=PageSize.ToString(),["sort_by"]=sort.Field,["sort_direction"]=sort.Direction,["additional"]=folder=="/" ? "[\"time\",\"perm\"]":"[\"size\",\"time\",\"perm\"]"};
  if(folder!="/"){request["folder_path"]=Encode(folder);if(pattern.Length>0)request["pattern"]=Encode(pattern);}
  return ParsePage(await Call("List",methodName,request,ct,2),folder=="/"?"shares":"files");}
 /// <summary>
 /// NumberStyles.None accepts only plain digits, so a signed or decimal total counts as an invalid
 /// listing.
 /// </summary>
 public static FilePage ParsePage(JsonElement data,string key="files")
 {if(Json.Child(data,key).ValueKind!=JsonValueKind.Array|| !int.TryParse(Json.Text(data,"total"),NumberStyles.None,CultureInfo.InvariantCulture,out int total))throw new InvalidOperationException(DesktopText.Get("FileStation.InvalidListing"));
  // A missing offset defaults to 0, but an offset that is present and not plain digits fails the
  // same way as a bad total.
  var offset=Json.Child(data,"offset").ValueKind==JsonValueKind.Undefined ? 0:int.TryParse(Json.Text(data,"offset"),NumberStyles.None,CultureInfo.InvariantCulture,out int parsed)?parsed:throw new InvalidOperationException(DesktopText.Get("FileStation.InvalidListing"));
  return new FilePage(Json.Array(data,key).Select(ParseFile).ToArray(),total,offset);}
 public static NasFile ParseFile(JsonElement item)
 {var path=ValidatePath(Json.Text(item,"path"));var info=Json.Child(item,"additional");var time=Json.Child(info,"time");
  // The bounds are the range FromUnixTimeSeconds accepts, so out-of-range or unparsable stamps
  // become null instead of throwing.
  DateTimeOffset? Stamp(string key)=>long.TryParse(Json.Text(time,key),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out long value)&&value>=-62_135_596_800L&&value<=253_402_300_799L ? DateTimeOffset.FromUnixTimeSeconds(value):null;
  // Only an explicit true marks a directory; a missing or false isdir is treated as a file, and
  // directories never get a size.
  var directory=ExtrasReader.Boolean(item,"isdir")==true;
  return new(Json.Text(item,"name"),path,directory,directory?null:FileBytes(info),Stamp("mtime")){Created=Stamp("crtime"),Accessed=Stamp("atime"),MetadataChanged=Stamp("ctime")};}
 static long? FileBytes(JsonElement additional)=>long.TryParse(Json.Text(additional,"size"),NumberStyles.None,CultureInfo.InvariantCulture,out long bytes) ? bytes:null;
 /// <summary>
 /// Fills in missing file sizes with one getinfo request, replacing affected array elements in
 /// place via with-copies.
 /// </summary>
 internal async Task CompleteFileSizesAsync(NasFile[] entries,CancellationToken ct)
 {var missing=entries.Where(file=>!file.IsDirectory&&file.Size is null).Select(file=>file.Path).ToHashSet(StringComparer.Ordinal);
  if(missing.Count==0||!Supports("List"))return;
  JsonElement data;
  try{data=await Call("List","getinfo",new Dictionary<string,string>{["path"]=Encode(missing),["additional"]="[\"size\"]"},ct);}
  // An entry may disappear or become unreadable between the listing and this
  // optional size pass. Keep the already-listed page rather than failing it.
  catch(DsmException ex) when(ex.Code is 104 or 105 or 407 or 408 or 1000) {return;}
  var sizes=new Dictionary<string,long>(StringComparer.Ordinal);
  foreach(var item in Json.Array(data,"files"))
  {var path=Json.Text(item,"path");
   // Only paths that were asked for and that the reply marks as files are accepted, so unrelated
   // items in the reply are ignored.
   if(missing.Contains(path)&&ExtrasReader.Boolean(item,"isdir")==false&&FileBytes(Json.Child(item,"additional")) is long bytes)sizes[path]=bytes;}
  for(int i=0;i<entries.Length;i++)if(entries[i].Size is null && !entries[i].IsDirectory && sizes.TryGetValue(entries[i].Path,out long bytes))entries[i]=entries[i] with{Size=bytes};}
 public async Task<FilePage> SearchAsync(string folder,string pattern,int offset,CancellationToken ct)
 {ValidatePath(folder);if(string.IsNullOrWhiteSpace(pattern))return await ListAsync(folder,offset,"",ct);
  await using var results=await StartSearchAsync([folder],pattern,ct);return await results.ReadAsync(offset,FileListSort.Default,ct);}
 internal async Task<FileSearchResults> StartSearchAsync(string[] roots,string pattern,CancellationToken ct)
 {if(roots.Length==0)throw new ArgumentException(nameof(roots));
  foreach(var item in roots)ValidatePath(item);
  var data=await Call("Search","start",new Dictionary<string,string>{["folder_path"]=Encode(roots),["pattern"]=Encode(pattern),["recursive"]="true"},ct);
  // Cleanup is deliberately a separate DSM session when available.
  return new FileSearchResults(TaskId(data),(method,args,token)=>(method is "stop"or"clean") && SearchCleanupApi is not null
   ? SearchCleanupApi.RequestAsync("SYNO.FileStation.Search",method,2,args,token)
   : Call("Search",method,args,token));}
 public async Task<string> CreateFolderAsync(string parent,string name,CancellationToken ct)
 {var expected=Child(parent,name);
  var data=await Call("CreateFolder","create",new Dictionary<string,string>{["folder_path"]=Encode(new[]{parent}),["name"]=Encode(new[]{name}),["force_parent"]="false"},ct);
  // Success requires the reply to list exactly the expected path; a reply without it is treated as
  // unconfirmed even if no error was raised.
  if(!Json.Array(data,"folders").Any(f=>Json.Text(f,"path")==expected))throw new InvalidOperationException(DesktopText.Get("FileStation.CreateUnconfirmed"));
  return expected;}
 public async Task RenameAsync(string path,string name,CancellationToken ct)
 {RequireChild(path);var target=Child(Parent(path),name);
  var data=await Call("Rename","rename",new Dictionary<string,string>{["path"]=Encode(new[]{path}),["name"]=Encode(new[]{name})},ct);
  if(!Json.Array(data,"files").Any(f=>Json.Text(f,"path")==target))throw new InvalidOperationException(DesktopText.Get("FileStation.RenameUnconfirmed"));}
 public Task CopyMoveAsync(string[] paths,string destination,bool move,bool overwrite,Action<string> report,CancellationToken ct)
 {ValidatePath(destination);ValidateSelection(paths);
  // A destination equal to a source, inside it, or equal to its current parent is refused; for
  // source "/s/a", both "/s/a/b" and "/s" fail.
  foreach(var source in paths)if(destination==source||destination.StartsWith(source+"/",StringComparison.Ordinal)||Parent(source)==destination)throw new InvalidOperationException(DesktopText.Get("FileStation.InvalidDestination"));
  // CopyMove runs at API version 3, and overwrite is sent only when true.
  var args=new Dictionary<string,string>{["path"]=Encode(paths),["dest_folder_path"]=Encode(destination),["remove_src"]=move?"true":"false",["accurate_progress"]="true"};if(overwrite)args["overwrite"]="true";return RunTask("CopyMove",3,args,report,ct);}
 public Task DeleteAsync(string[] paths,Action<string> report,CancellationToken ct){ValidateSelection(paths);return RunTask("Delete",2,new Dictionary<string,string>{["path"]=Encode(paths),["recursive"]="true",["accurate_progress"]="true"},report,ct);}
 static void ValidateSelection(string[] paths){if(paths.Length==0)throw new ArgumentException(DesktopText.Get("FileStation.NothingSelected"));foreach(var path in paths)RequireChild(path);}
 static string TaskId(JsonElement data){var id=Json.Text(data,"taskid");return id is {Length:>0}?id:throw new InvalidOperationException(DesktopText.Get("FileStation.TaskIdMissing"));}
 /// <summary>
 /// Polls once a second for at most 7200 polls, about two hours plus request time, then throws
 /// TimeoutException. A progress of 0.456 is reported as "46" after scaling and clamping.
 /// </summary>
 async Task RunTask(string apiName,int version,Dictionary<string,string> arguments,Action<string> report,CancellationToken ct)
 {var taskId=TaskId(await Call(apiName,"start",arguments,ct,version));
  try
  {for(int i=0;i<7200;i++)
   {var status=await Call(apiName,"status",new Dictionary<string,string>{["taskid"]=Encode(taskId)},ct,version);if(ExtrasReader.Boolean(status,"finished")==true)return;
    report.Invoke(Json.Number(status,"progress") is double progress?DesktopText.Format("FileStation.TaskProgress",Math.Clamp(progress*100,0,100).ToString("0")):DesktopText.Get("FileStation.TaskRunning"));
    await Task.Delay(1000,ct);}
   throw new TimeoutException(DesktopText.Get("FileStation.TaskStillRunning"));}
  catch(OperationCanceledException) when(ct.IsCancellationRequested)
  {using var stop=new CancellationTokenSource(TimeSpan.FromSeconds(8));try{await Call(apiName,"stop",new Dictionary<string,string>{["taskid"]=Encode(taskId)},stop.Token,version);}catch(Exception){}
   throw;}}
 /// <summary>
 /// For code 1000 with a detail code, the detail picks the message. For example, 1000/408 shows
 /// "1000/408" with the missing-item text. Exceptions other than DsmException go to
 /// ConnectionErrors.Friendly.
 /// </summary>
 public static string ErrorText(Exception e)=>e is DsmException ex? DesktopText.Format("FileStation.ActionRejected",ex.Code,ex.DetailCode is null?"":"/"+ex.DetailCode,(ex.Code==1000&&ex.DetailCode is int detail?detail:ex.Code) switch{105 or 407=>DesktopText.Get("FileStation.AccessDenied"),408=>DesktopText.Get("FileStation.ItemMissing"),414 or 1003 or 1805=>DesktopText.Get("FileStation.NameConflict"),106 or 107 or 119=>DesktopText.Get("FileStation.SignInAgain"),1000=>DesktopText.Get("FileStation.ItemsFailed"),_=>DesktopText.Get("FileStation.CheckPath")}):ConnectionErrors.Friendly(e);
}
public sealed record FileBackgroundTask(string Id,string Api,bool?Finished,double?Progress)
{
 /// <summary>
 /// Maps the full API name to a text key; any API not listed, including a short name without the
 /// prefix, falls back to TaskOther.
 /// </summary>
 public string Label=>FileToolsText.Get(Api switch
 {
  "SYNO.FileStation.CopyMove"=>"TaskCopy",
  "SYNO.FileStation.Delete"=>"TaskDelete",
  "SYNO.FileStation.Extract"=>"TaskExtract",
  "SYNO.FileStation.Compress"=>"TaskZip",
  _=>"TaskOther"
 });
}
public sealed record FileFavorite(string Name,string Path,bool Accessible);

/*
 * Installs Package Center catalog packages on a Synology DSM system, or removes installed ones,
 * through IDsmOperations, and refuses any case that would need the interactive wizard. ChangeAsync
 * drives the flow. An install runs CheckOffer, DownloadAsync and InspectDownload in that order,
 * each feeding the next: the offer's source, then the download task id, then the staged path and
 * the volumes. A removal runs CheckRemoval instead. The caller's confirm callback then picks a
 * volume or declines, a receipt is reserved in the journal before the change request, and
 * VerifyAsync polls the installed inventory until it sees the change.
 */
using System.Text.Json;

namespace NasDesk;

/// <summary>Documented Package Center operations with bounded Synology execution.</summary>
public sealed class PackageManagement
{
    private readonly IDsmOperations api; private readonly PackageManagementJournal journal;
    /// <summary>
    /// Optional wait between polls; when null, Pause waits two seconds instead.
    /// </summary>
    private readonly Func<CancellationToken, Task>? pause;
    private const string Core="SYNO.Core.Package", Catalog="SYNO.Core.Package.Server", Install="SYNO.Core.Package.Installation",
        Remove="SYNO.Core.Package.Uninstallation", Download="SYNO.Core.Package.Installation.Download";
    public PackageManagement(IDsmOperations api, PackageManagementJournal journal, Func<CancellationToken,Task>? pause=null)
    { this.api=api; this.journal=journal; this.pause=pause; }
    /// <summary>
    /// Core v2 is needed for both paths. A removal needs only Uninstallation v1, while an install
    /// needs every API the install path calls, including Installation v2 for the check in
    /// InspectDownload.
    /// </summary>
    public bool Supports(bool installed) => api.Supports(Core,2)&&(installed?api.Supports(Remove,1):api.Supports(Catalog,2)&&
        api.Supports(Install,1)&&api.Supports(Install,2)&&api.Supports(Download,1)&&api.Supports("SYNO.Core.Package.Eula",1));

    public async Task<PackageManagementItem[]> ListAsync(bool installed,CancellationToken ct)
    {
        // Catalog entries whose id is already in the installed inventory are dropped, so a package
        // shows in only one of the two lists.
        var inventory=await ReadList(true,ct); var packages=installed?inventory.Values:(await ReadList(false,ct)).Values.Where(p=>!inventory.ContainsKey(Json.Text(p,"id")));
        return packages.Select(p=>Item(p,installed)).OrderBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    public async Task<bool> VerifyAsync(PackageManagementReceipt receipt,CancellationToken ct)
    {
        var exists=(await ReadList(true,ct)).TryGetValue(receipt.Id,out var live);
        // A removal is done once the id is gone. An install is done only when the id is present
        // with the receipt's version and in state running or stopped; any other state keeps it
        // pending.
        bool done=receipt.Remove?!exists:exists&&Json.Text(live!,"version")==receipt.Version&&PackageState.Read(live) is "running" or "stopped";
        // The journal is cleared only on success, so an unconfirmed receipt stays pending for a
        // later check.
        if(done)journal.Clear(receipt);return done;
    }
    /// <summary>Installs a catalog package or removes an installed one after the person confirms the plan:
    /// true once the change is seen in the inventory, false when it is not seen yet (the journal keeps it
    /// pending), null when the person declined.</summary>
    public async Task<bool?> ChangeAsync(PackageManagementItem selected,Func<PackageManagementPlan,string?> confirm,CancellationToken ct)
    {
        Require(SafeId(selected.Id),"InvalidList");
        string? apps=null;Stage? stage=null;
        if(selected.Installed)apps=await CheckRemoval(selected,ct);
        else stage=await InspectDownload(selected,await DownloadAsync(selected,await CheckOffer(selected,ct),ct),ct);
        // For a removal the plan carries no volumes. Confirm returns null to decline, otherwise
        // the chosen volume.
        var volume=confirm(new(selected,stage?.Volumes??[]));
        if(volume is null)return null;
        // Only for installs must the answer be one of the staged volumes; a removal accepts any
        // non-null answer.
        Require(stage is null||stage.Volumes.Contains(volume),"NoVolume");
        var receipt=new PackageManagementReceipt(Guid.NewGuid(),selected.Id,selected.Name,selected.Version,selected.Installed);
        // The receipt is reserved before the change request, so a failure after the request still
        // leaves a pending record that VerifyAsync can resolve.
        journal.Reserve(receipt);
        if(stage is null)await Call(Remove,"uninstall",1,new(){["id"]=selected.Id,["dsm_apps"]=apps!},ct);
        else await Call(Install,"install",1,new(){["type"]="0",["check_codesign"]="true",["force"]="false",["installrunpackage"]="true",
            ["path"]=stage.Path,["volume_path"]=volume,["extra_values"]=JsonSerializer.Serialize("{}")},ct);
        // Up to 30 checks with a pause after each miss; at the default two-second pause that is
        // about a minute before returning false.
        for(int i=0;i<30;i++){if(await VerifyAsync(receipt,ct))return true;await Pause(ct);}
        return false;
    }
    // Never automate EULA acceptance; silent_install is the Wizard boundary.
    private async Task<Source> CheckOffer(PackageManagementItem selected,CancellationToken ct)
    {
        // Both lists are read again. The offer is refused if the package is now installed, has
        // left the catalog, or no longer equals the selected item as built by Item.
        if((await ReadList(true,ct)).ContainsKey(selected.Id)||!(await ReadList(false,ct)).TryGetValue(selected.Id,out var live)||Item(live,false)!=selected) throw new PackageManagementException("Changed");
        // Requires silent_install to be true and type to be absent or 0.
        if(ExtrasReader.Boolean(live,"silent_install")!=true||Json.Child(live,"type").ValueKind!=JsonValueKind.Undefined&&Json.Number(live,"type")!=0) throw new PackageManagementException("Wizard");
        var url=Json.Text(live,"link");var sum=Json.Text(live,"md5");var size=Json.Text(live,"size");
        // The link must be absolute HTTPS without user info, md5 must be 32 hex characters, and
        // size must be plain positive digits: "1048576" passes, while "-5" and "1,024" fail.
        if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length!=0||sum.Length!=32
            ||!sum.All(char.IsAsciiHexDigit)||!long.TryParse(size,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var bytes)||bytes<=0) throw new PackageManagementException("InvalidOffer");
        await Call(Core,"feasibility_check",1,new(){["type"]="install_check",["packages"]=JsonSerializer.Serialize(new[]{selected.Id})},ct);
        // has_eula must be explicitly false; true or a missing value both count as needing the
        // wizard.
        if(ExtrasReader.Boolean(await Call("SYNO.Core.Package.Eula","check",1,new(){["package"]=selected.Id},ct),"has_eula")!=false) throw new PackageManagementException("Wizard");
        var queue=await Call(Install,"get_queue",1,new(){["pkgs"]=JsonSerializer.Serialize(new[]{new{id=selected.Id,operation="install",version=selected.Version,beta=false}})},ct);
        try{UpdateEngine.ValidatePackageQueue(queue,selected.Id);}catch(InvalidOperationException){throw new PackageManagementException("Dependencies");}
        var pausing=Json.Child(queue,"cause_pausing_pkgs");
        // cause_pausing_pkgs passes only when absent, an empty array or an empty object; anything
        // else, including JSON null, is refused.
        if(pausing.ValueKind != JsonValueKind.Undefined && !(pausing.ValueKind==JsonValueKind.Array&&pausing.GetArrayLength()==0)
            &&!(pausing.ValueKind==JsonValueKind.Object&&!pausing.EnumerateObject().Any())) throw new PackageManagementException("Dependencies");
        return new(url,sum,size);
    }
    private async Task<string> DownloadAsync(PackageManagementItem selected,Source source,CancellationToken ct)
    {
        var response=await Call(Install,"install",1,new(){["operation"]="install",["type"]="0",["blqinst"]="false",["is_syno"]="true",
            ["beta"]="false",["url"]=source.Url,["name"]=selected.Id,["checksum"]=source.Checksum,["filesize"]=source.Size},ct);
        // The task id must match exactly; for id "Foo" it is "@SYNOPKG_DOWNLOAD_Foo". The same
        // name must later end the staged path in CleanDownloadPath.
        var task=Json.Text(response,"taskid");if(task!="@SYNOPKG_DOWNLOAD_"+selected.Id) throw new PackageManagementException("DownloadFailed");
        // Up to 300 status polls, about ten minutes at the default pause.
        for(int i=0;i<300;i++)
        {
            var status=await Call(Install,"status",1,new(){["task_id"]=task},ct);
            // Every status must echo this id and report success as true; any other answer aborts
            // at once rather than waiting.
            if(Json.Text(status,"id")!=selected.Id||ExtrasReader.Boolean(status,"success")!=true) throw new PackageManagementException("DownloadFailed");
            if(ExtrasReader.Boolean(status,"finished")==true)return task;await Pause(ct);
        }throw new PackageManagementException("DownloadFailed");
    }
    private async Task<Stage> InspectDownload(PackageManagementItem selected,string task,CancellationToken ct)
    {
        var summary=await Call(Download,"check",1,new(){["taskid"]=task},ct);
        // install_reboot must be explicitly false.
        if(ExtrasReader.Boolean(summary,"install_reboot")!=false)throw new PackageManagementException("Wizard");
        try{UpdateEngine.ValidateDownloadedPackage(summary,new(selected.Id,selected.Name,"",selected.Version));}catch(InvalidOperationException){throw new PackageManagementException("Wizard");}
        var path=Json.Text(summary,"filename");var type=Json.Child(summary,"install_type");
        var cold=ExtrasReader.Boolean(summary,"install_on_cold_storage");
        // The staged path must have the expected shape, install_type must be a string, and
        // install_on_cold_storage must be a boolean. The type must be either empty or a system
        // install type.
        if(!CleanDownloadPath(path,selected.Id)||type.ValueKind!=JsonValueKind.String||cold is null
            ||type.GetString()!=""&&!UpdateEngine.IsSystemInstallType(type.GetString())) throw new PackageManagementException("InvalidOffer");
        var check=await Call(Install,"check",2,new(){["id"]=selected.Id,["install_type"]=type.GetString()!,
            ["install_on_cold_storage"]=cold.Value?"true":"false",["blCheckDep"]="false",["breakpkgs"]="null",["replacepkgs"]="null"},ct);
        // is_occupied must be explicitly false.
        if(ExtrasReader.Boolean(check,"is_occupied")!=false) throw new PackageManagementException("Dependencies");
        var preferred=Json.Text(check,"volume_path");
        if(UpdateEngine.IsSystemInstallType(type.GetString()))
        {
            // For system install types there is no real choice: the preferred value must be empty
            // or "/usr/local/packages" and is the only option, so confirm must return exactly that
            // string.
            if(preferred is not ("" or "/usr/local/packages")) throw new PackageManagementException("NoVolume");
            return new(path,[preferred]);
        }
        // Uses the check's own volume_list when present, otherwise asks Package.Setting, including
        // cold storage when the package allows it.
        var storage=Json.Child(check,"volume_list").ValueKind!=JsonValueKind.Undefined?check:(await Call("SYNO.Core.Package.Setting","get",1,
            new(){["option"]=cold.Value?"include_cold_storage":""},ct));
        // Keeps only /volumeN mount points, without duplicates.
        var volumes=Json.Array(storage,"volume_list").Select(v=>Json.Text(v,"mount_point")).Where(SafeVolume).Distinct().ToArray();
        if(volumes.Length==0)throw new PackageManagementException("NoVolume");
        // The preferred volume moves to the front and the rest keep their order because the sort
        // is stable: ["/volume1","/volume2"] with "/volume2" preferred gives
        // ["/volume2","/volume1"].
        return new(path,volumes.OrderByDescending(v=>v==preferred).ToArray());
    }
    private async Task<string> CheckRemoval(PackageManagementItem selected,CancellationToken ct)
    {
        if(!(await ReadList(true,ct)).TryGetValue(selected.Id,out var live)||Item(live,true)!=selected) throw new PackageManagementException("Changed");
        var additional=Json.Child(live,"additional");
        // ctl_uninstall is accepted as boolean true or the text "yes", and the state must be
        // stopped or running.
        if(ExtrasReader.Boolean(additional,"ctl_uninstall")!=true&&Json.Text(additional,"ctl_uninstall")!="yes"
            ||PackageState.Read(live)is not("stopped" or "running")) throw new PackageManagementException("Protected");
        if(ExtrasReader.Boolean(additional,"is_uninstall_pages")!=false)throw new PackageManagementException("Wizard");
        var dependents=Json.Child(additional,"dependent_packages");
        // dependent_packages must be JSON null or an empty object; an absent value is refused too.
        if(dependents.ValueKind!=JsonValueKind.Null&&!(dependents.ValueKind==JsonValueKind.Object&&!dependents.EnumerateObject().Any()))
            throw new PackageManagementException("Dependencies");
        // dsm_apps must be a string because it is passed unchanged to the uninstall call.
        var apps=Json.Child(additional,"dsm_apps");if(apps.ValueKind!=JsonValueKind.String)throw new PackageManagementException("InvalidList");
        var queue=await Call(Core,"get_queue",1,new(){["operations"]=JsonSerializer.Serialize(new[]
            {new{id=selected.Id,version=selected.Version,beta=ExtrasReader.Boolean(additional,"beta")==true,operation="uninstall"}})},ct);
        var steps=Json.Array(queue,"steps").ToArray();
        // The queue must hold exactly one step, this package's own uninstall; any other shape is
        // treated as a dependency problem.
        if(steps.Length!=1||Json.Text(steps[0],"pkg")!=selected.Id||Json.Text(steps[0],"operation")!="uninstall") throw new PackageManagementException("Dependencies");
        await Call(Core,"feasibility_check",1,new(){["type"]="uninstall_check",["packages"]=JsonSerializer.Serialize(new[]{selected.Id})},ct);
        return apps.GetString()!;
    }
    /// <summary>
    /// An injected pause fully replaces the two-second delay; the token cancels either one.
    /// </summary>
    private async Task Pause(CancellationToken ct){if(pause is not null){await pause(ct);return;}await Task.Delay(TimeSpan.FromSeconds(2),ct);}
    private async Task<Dictionary<string,JsonElement>> ReadList(bool installed,CancellationToken ct)
    {
        // The installed listing asks for the extra fields that CheckRemoval and VerifyAsync read.
        var response=installed
            ?await Call(Core,"list",2,new(){["ignore_hidden"]="false",["additional"]="[\"status\",\"beta\",\"ctl_uninstall\",\"dependent_packages\",\"is_uninstall_pages\",\"dsm_apps\"]"},ct)
            :await Call(Catalog,"list",2,new(){["blforcereload"]="false",["blloadothers"]="false"},ct);
        var packages=Json.Child(response,"packages");Require(packages.ValueKind==JsonValueKind.Array,"InvalidList");
        // When total is present it must equal the array length; a mismatch rejects the whole list.
        var total=Json.Child(response,"total");if(total.ValueKind!=JsonValueKind.Undefined)Require(Json.Number(response,"total")==packages.GetArrayLength(),"InvalidList");
        var map=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
        // A blank id or a duplicate id rejects the whole list rather than skipping the entry.
        foreach(var p in packages.EnumerateArray()){var id=Json.Text(p,"id");Require(!string.IsNullOrWhiteSpace(id)&&map.TryAdd(id,p),"InvalidList");}
        return map;
    }
    private static PackageManagementItem Item(JsonElement p,bool installed)
    {var id=Json.Text(p,"id");var name=Json.Text(p,installed?"name":"dname");return new(id,name.Length==0?id:name,Json.Text(p,"version"),installed);}
    /// <summary>
    /// Allows 1 to 250 characters, starting with an ASCII letter or digit, then letters, digits,
    /// '-', '.', '_' or space: "Node.js_v20" passes, while "-x" and "a/b" fail.
    /// </summary>
    private static bool SafeId(string id)=>id.Length is > 0 and <=250&&char.IsAsciiLetterOrDigit(id[0])&&id.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'_'or' ');
    /// <summary>
    /// "/volume" must be followed only by digits forming a positive integer: "/volume1" passes,
    /// while "/volume0", "/volume" and "/volume1/x" fail.
    /// </summary>
    private static bool SafeVolume(string path)=>path.StartsWith("/volume",StringComparison.Ordinal)&&
        int.TryParse(path.AsSpan(7),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var i)&&i>0;
    private static bool CleanDownloadPath(string path,string id)
    {
        // Accepts exactly "/volumeN/@tmp/synopkg/download.<suffix>/@SYNOPKG_DOWNLOAD_<id>", with a
        // non-empty suffix of letters, digits, '-', '.' or '_'. The leading slash makes the first
        // of the six split parts empty.
        var parts=path.Split('/');return parts.Length==6&&parts[0].Length==0&&SafeVolume("/"+parts[1])&&parts[2]=="@tmp"
            &&parts[3]=="synopkg"&&parts[4].StartsWith("download.",StringComparison.Ordinal)&&parts[4].Length>9
            &&parts[4].All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'_')&&parts[5]=="@SYNOPKG_DOWNLOAD_"+id;
    }
    private static void Require(bool ok,string reason){if(!ok)throw new PackageManagementException(reason);}
    /// <summary>
    /// Support is checked on every call, so an unsupported API fails with "Unsupported" before any
    /// request is sent.
    /// </summary>
    private Task<JsonElement> Call(string name,string method,int version,Dictionary<string,string> args,CancellationToken ct)
    {Require(api.Supports(name,version),"Unsupported");return api.RequestAsync(name,method,version,args,ct);}
    /// <summary>
    /// Source carries the offer's link, md5 and size text unchanged. Stage carries the staged file
    /// path and the volume choices, with the preferred one first.
    /// </summary>
    private sealed record Source(string Url,string Checksum,string Size);private sealed record Stage(string Path,string[] Volumes);
}

/*
 * Runs package and DSM updates on the NAS through version-checked API calls, re-reading live state
 * before each risky step so that a stale selection is refused. For a package, PreparePackageAsync
 * builds a plan from the installed list, the catalog and the install queue. UpdatePackageAsync
 * then has the NAS download the file, PrepareDownloadedPackageAsync checks it and picks the
 * volume, and the install runs before the installed version is polled. For DSM, PrepareDsmAsync
 * downloads the update and runs Preflight, and StartDsmAsync starts it only if the patch identity
 * and the preflight notice still match the plan. Failed checks throw InvalidOperationException
 * with localized text, and IsVerified later compares a recorded update with fresh data.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NasDesk;

public sealed class UpdateEngine
{
    /// <summary>
    /// Every request goes through Call, which first checks that the API name and version are
    /// supported.
    /// </summary>
    private readonly IDsmOperations api;
    /// <summary>
    /// Optional wait between polls; when null, Pause falls back to a fixed three-second delay.
    /// </summary>
    private readonly Func<CancellationToken, Task>? delay;
    private const string Package = "SYNO.Core.Package";
    private const string Install = "SYNO.Core.Package.Installation";
    /// <summary>
    /// Also used as a prefix: Upgrade + ".Server" and Upgrade + ".Server.Download" name the related
    /// APIs.
    /// </summary>
    private const string Upgrade = "SYNO.Core.Upgrade";
    public UpdateEngine(IDsmOperations api, Func<CancellationToken, Task>? delay = null) { this.api = api; this.delay = delay; }
    /// <summary>
    /// With the default wait, the 300-attempt download loops allow about 15 minutes of pauses and
    /// the 100-attempt verification loop about 5 minutes, not counting request time.
    /// </summary>
    private Task Pause(CancellationToken ct) => delay?.Invoke(ct) ?? Task.Delay(TimeSpan.FromSeconds(3), ct);
    private Task<JsonElement> Call(string name, string method, int version, CancellationToken ct, Dictionary<string, string>? args = null)
    {
        // An unsupported API is reported with this localized message before any request is sent.
        if (!api.Supports(name, version)) throw new InvalidOperationException(DesktopText.Get("Updates.UpdateMethodUnavailable"));
        return api.RequestAsync(name, method, version, args ?? new(), ct);
    }
    /// <summary>
    /// Asks for the status and installed_info extras, which the running-state check and the
    /// install-path reads depend on.
    /// </summary>
    private Task<JsonElement> Installed(CancellationToken ct) => Call(Package, "list", 2, ct,
        new() { ["additional"] = """["status","installed_info"]""" });
    private static void Require(bool condition, string reason)
    { if (!condition) throw new InvalidOperationException(reason); }
    /// <summary>
    /// Returns default(JsonElement), whose ValueKind is Undefined, when no package has the id.
    /// </summary>
    private static JsonElement Find(JsonElement data, string id) =>
        Json.Array(data, "packages").FirstOrDefault(p => Json.Text(p, "id") == id);
    /// <summary>
    /// Only non-empty arrays, objects with at least one property, non-blank strings and true count
    /// as content; [], {}, "  ", false, numbers and null all count as empty.
    /// </summary>
    private static bool HasContent(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.GetArrayLength() > 0,
        JsonValueKind.Object => value.EnumerateObject().Any(),
        JsonValueKind.String => !string.IsNullOrWhiteSpace(value.GetString()),
        JsonValueKind.True => true,
        _ => false
    };

    /// <summary>
    /// Swaps each tag for a space, decodes entities, then trims:
    /// "&lt;b&gt;Hi&lt;/b&gt;&amp;amp;you" becomes "Hi &amp;you".
    /// </summary>
    public static string PlainText(string html) =>
        WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]*>", " ")).Trim();

    /// <summary>
    /// Re-checks the user's selection against live NAS data and returns the download details plus
    /// the state and path needed to detect later changes; any mismatch throws before anything is
    /// downloaded.
    /// </summary>
    public async Task<PackageUpdatePlan> PreparePackageAsync(PackageUpdate selected, CancellationToken ct)
    {
        var installed = Find(await Installed(ct), selected.Id);
        // The installed version must still be the one the selection was made from, otherwise the
        // selection is stale.
        Require(Json.Text(installed, "version") == selected.Installed, DesktopText.Get("Updates.InstalledVersionChanged"));
        var state = PackageState.Read(installed);
        // Only running or stopped packages proceed; an empty state gets its own message.
        Require(state is "running" or "stopped",
            state.Length == 0 ? DesktopText.Get("Updates.MissingRunningState") : DesktopText.Format("Updates.StateDisallowsUpdate", state, "NasBox"));
        var catalog = await Call("SYNO.Core.Package.Server", "list", 2, ct,
            new() { ["blforcereload"] = "true", ["blloadothers"] = "false" });
        // The forced reload fetches a fresh catalog; a reply without a packages array is refused
        // rather than read as a missing package.
        Require(Json.Child(catalog, "packages").ValueKind == JsonValueKind.Array, DesktopText.Get("Updates.UnrecognizedCatalog"));
        var candidate = Find(catalog, selected.Id);
        // The catalog must still offer exactly the selected version, and that version must compare
        // newer than the installed one.
        Require(Json.Text(candidate, "version") == selected.Available &&
                ExtrasReader.CompareVersions(selected.Available, selected.Installed) > 0,
            DesktopText.Get("Updates.CatalogChanged"));
        var url = Json.Text(candidate, "link");
        var checksum = Json.Text(candidate, "md5");
        var size = Json.Text(candidate, "size");
        Require(Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl) && parsedUrl.Scheme == Uri.UriSchemeHttps &&
                parsedUrl.UserInfo.Length == 0 &&
                Regex.IsMatch(checksum, "^[0-9a-fA-F]{32}$") && long.TryParse(size, out var byteSize) && byteSize > 0,
            DesktopText.Get("Updates.IncompleteDownloadDetails"));
        // The reply is not read; the call only has to complete without throwing.
        await Call(Package, "feasibility_check", 1, ct, new()
        {
            ["type"] = "install_check",
            ["packages"] = JsonSerializer.Serialize(new[] { selected.Id })
        });
        // The licence check runs only where the EULA API exists; has_eula must be explicitly
        // false, so a missing value also blocks.
        if (api.Supports("SYNO.Core.Package.Eula", 1))
            Require(ExtrasReader.Boolean(await Call("SYNO.Core.Package.Eula", "check", 1, ct,
                new() { ["package"] = selected.Id }), "has_eula") is false, DesktopText.Get("Updates.LicenseNeedsReview"));
        // Asks for the queue that an install of this one package at the selected version would
        // produce; ValidatePackageQueue then rejects any extra work.
        var queue = await Call(Install, "get_queue", 1, ct, new()
        {
            ["pkgs"] = JsonSerializer.Serialize(new[] { new { id = selected.Id, operation = "install",
                version = selected.Available, blsfchecked = false } })
        });
        ValidatePackageQueue(queue, selected.Id);
        // Path of the current install, later used to choose and confirm the target volume.
        var installPath = Json.Text(Json.Child(Json.Child(installed, "additional"), "installed_info"), "path");
        return new(state, url, checksum, size, installPath);
    }
    /// <summary>
    /// Accepts a queue reply only when every blocker list is present and empty and the queue holds
    /// a single entry for this id.
    /// </summary>
    public static void ValidatePackageQueue(JsonElement queue, string id)
    {
        foreach (var blocker in new[] { "non_exist_pkgs", "conflicted_pkgs", "broken_pkgs", "paused_pkgs", "replaced_pkgs" })
        {
            var value = Json.Child(queue, blocker);
            // A missing key fails too, because its ValueKind is not Array.
            Require(value.ValueKind == JsonValueKind.Array && !Json.Array(queue, blocker).Any(),
                DesktopText.Get("Updates.PackageDependencies"));
        }
        var items = Json.Array(queue, "queue").ToArray();
        // The operation may be missing or "install"; any other operation, or a second queued
        // package, throws.
        Require(items.Length == 1 && Json.Text(items[0], "pkg") == id &&
                Json.Text(items[0], "operation") is "" or "install",
            DesktopText.Get("Updates.UnexpectedPlan"));
    }
    /// <summary>
    /// Runs the whole package update: plan, NAS-side download, file and volume checks, a last
    /// comparison with the live install, then the install request and a wait for the new version.
    /// report receives progress text; beforeInstall runs once, after every check has passed and
    /// just before the install request.
    /// </summary>
    public async Task UpdatePackageAsync(PackageUpdate selected, Action<string> report, Action beforeInstall, CancellationToken ct)
    {
        report(DesktopText.Format("Updates.CheckingInventory", selected.Name));
        var plan = await PreparePackageAsync(selected, ct);
        report(DesktopText.Format("Updates.DownloadingToNas", selected.Name));
        var dl = await Call(Install, "upgrade", 1, ct, new()
        {
            ["operation"] = "upgrade", ["type"] = "0", ["blqinst"] = "false",
            ["url"] = plan.DownloadUrl, ["name"] = selected.Id,
            ["checksum"] = plan.Checksum, ["filesize"] = plan.FileSize
        });
        // A missing progress passes, since comparing null with 0 is false; only a negative value
        // means the download was refused.
        Require(!(Json.Number(dl, "progress") < 0), DesktopText.Get("Updates.DownloadRejected"));
        var task = Json.Text(dl, "taskid");
        Require(task.Length > 0, DesktopText.Get("Updates.MissingDownloadId"));
        var finished = false;
        // Polls up to 300 times, pausing only after unfinished replies.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var status = await Call(Install, "status", 1, ct, new() { ["task_id"] = task });
            // Only an explicit success of false aborts; a missing flag keeps polling.
            Require(ExtrasReader.Boolean(status, "success") is not false, DesktopText.Get("Updates.PackageDownloadFailed"));
            finished = ExtrasReader.Boolean(status, "finished") == true;
            if (finished) break;
            // Progress is read as a fraction: 0.42 is shown as " 42 %", clamped to 0–100, and the
            // suffix is omitted when progress is absent.
            report(DesktopText.Format("Updates.DownloadingProgress", selected.Name,
                Json.Number(status, "progress") is { } p ? " " + Math.Clamp(p * 100, 0, 100).ToString("0") + " %" : ""));
            await Pause(ct);
        }
        Require(finished, DesktopText.Get("Updates.PackageDownloadTimeout"));
        report(DesktopText.Get("Updates.CheckingFileAndVolume"));
        // Returns the downloaded file path and the volume to install to.
        var installation = await PrepareDownloadedPackageAsync(selected, plan, task, ct);
        var currentPackage = Find(await Installed(ct), selected.Id);
        // The download can take minutes, so version, running state and install path are compared
        // with the plan again; any difference aborts before installing.
        Require(Json.Text(currentPackage, "version") == selected.Installed &&
                PackageState.Read(currentPackage) == plan.State &&
                Json.Text(Json.Child(Json.Child(currentPackage, "additional"), "installed_info"), "path") == plan.InstalledPath,
            DesktopText.Get("Updates.PackageChangedDuringDownload"));
        report(DesktopText.Format("Updates.StartingPackageUpdate", selected.Name));
        beforeInstall();
        try
        {
            // This second upgrade call installs the downloaded file with codesign checking;
            // installrunpackage is true only when the package was running at planning time.
            await Call(Install, "upgrade", 1, ct, new()
            {
                ["type"] = "0",
                ["check_codesign"] = "true",
                ["force"] = "false",
                ["installrunpackage"] = plan.State == "running" ? "true" : "false",
                ["path"] = installation.FilePath,
                ["volume_path"] = installation.VolumePath,
                ["extra_values"] = JsonSerializer.Serialize("{}")
            });
        }
        catch (DsmException dsmFailure) when (dsmFailure.Code > 0)
        {
            // Only DSM errors with a positive code are wrapped as a rejection; other failures
            // propagate unchanged.
            throw new InstallationRejectedException(dsmFailure);
        }
        report(DesktopText.Get("Updates.VerifyingInstalledVersion"));
        // Returns only once the installed list reports the new version; after 100 pauses the
        // update counts as unconfirmed.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            await Pause(ct);
            if (Json.Text(Find(await Installed(ct), selected.Id), "version") == selected.Available) return;
        }
        throw new InvalidOperationException(DesktopText.Get("Updates.UpdateUnconfirmed"));
    }

    /// <summary>
    /// Validates the NAS-side download and decides the target volume. System install types must
    /// stay in the system package tree; other types must install to the same /volumeN the package
    /// already uses, and that volume must appear once in the reported volume list.
    /// </summary>
    public async Task<PackageInstallationPlan> PrepareDownloadedPackageAsync(PackageUpdate selected,
        PackageUpdatePlan plan, string task, CancellationToken ct)
    {
        var file = await Call("SYNO.Core.Package.Installation.Download", "check", 1, ct, new() { ["taskid"] = task });
        ValidateDownloadedPackage(file, selected);
        var path = Json.Text(file, "filename");
        // Rejects relative paths, trailing slashes, backslashes, control characters and . or ..
        // segments.
        Require(IsNasPath(path), DesktopText.Get("Updates.InvalidDownloadedPath"));
        // An empty installation type is accepted. Any non-empty type must name a
        // system volume, and the cold storage flag must be present.
        var installType = Json.Text(file, "install_type");
        var coldStorage = ExtrasReader.Boolean(file, "install_on_cold_storage");
        // install_type must be a JSON string and the cold storage flag must have a value, which
        // the coldStorage.Value reads below depend on.
        Require(Json.Child(file, "install_type").ValueKind == JsonValueKind.String && coldStorage is not null &&
                (installType.Length == 0 || IsSystemInstallType(installType)),
            DesktopText.Get("Updates.MissingInstallationType"));
        var selection = await Call(Install, "check", 2, ct, new()
        {
            ["id"] = selected.Id,
            ["install_type"] = installType,
            ["install_on_cold_storage"] = coldStorage.Value ? "true" : "false",
            ["blCheckDep"] = "false",
            ["breakpkgs"] = "null",
            ["replacepkgs"] = "null"
        });
        // is_occupied must be explicitly false; a missing value is treated as busy.
        Require(ExtrasReader.Boolean(selection, "is_occupied") is false, DesktopText.Get("Updates.InstallationBusyOrUnknown"));
        var volume = Json.Text(selection, "volume_path");
        if (IsSystemInstallType(installType))
        {
            // For system targets, confirm that the reply names no volume (or the
            // system package volume) and that the package currently lives under
            // the system package tree.
            Require((volume.Length == 0 || volume == "/usr/local/packages") && IsNasPath(plan.InstalledPath) &&
                    plan.InstalledPath.StartsWith("/usr/local/packages/@appstore/", StringComparison.Ordinal),
                DesktopText.Get("Updates.UnconfirmedVolume"));
            // Keeps the reply's volume, which may be empty, for the system install.
            return new(path, volume);
        }
        // Takes the volume prefix of the current install: "/volume2/@appstore/App" gives
        // "/volume2", while "/volume0/..." or a path outside a volume gives "" and fails below.
        var installedVolume = IsNasPath(plan.InstalledPath)
            ? Regex.Match(plan.InstalledPath, @"^(/volume[1-9][0-9]*)/").Groups[1].Value : "";
        Require(installedVolume.Length > 0 && (volume.Length == 0 || volume == installedVolume),
            DesktopText.Get("Updates.DifferentVolume"));
        // From here the installed volume is used, even when the reply named none.
        volume = installedVolume;
        // Uses the volume list from the check reply when it has one; otherwise it asks the package
        // settings, including cold storage volumes when the file targets them.
        var volumeReply = Json.Child(selection, "volume_list").ValueKind != JsonValueKind.Undefined
            ? selection
            : await Call("SYNO.Core.Package.Setting", "get", 1, ct,
                new() { ["option"] = coldStorage.Value ? "include_cold_storage" : "" });
        // Exactly one mount point must match; no match and duplicate matches both fail.
        Require(Json.Child(volumeReply, "volume_list").ValueKind == JsonValueKind.Array &&
                Json.Array(volumeReply, "volume_list").Count(v => Json.Text(v, "mount_point") == volume) == 1,
            DesktopText.Get("Updates.UnconfirmedVolume"));
        return new(path, volume);
    }
    internal static bool IsSystemInstallType(string type) => type is "system" or "system_hidden";
    /// <summary>
    /// For example "/volume1/a.spk" passes, while "/", "/a/", "a/b" and "/a/../b" fail.
    /// </summary>
    private static bool IsNasPath(string value) => value.Length > 1 && value.StartsWith('/') && !value.EndsWith('/') &&
        !value.Contains('\\') && !value.Any(char.IsControl) &&
        value.Split('/').All(segment => segment is not ("." or ".."));
    /// <summary>
    /// Confirms that the downloaded file is the selected package and version and needs no
    /// interactive step; the top-level reply and its additional object are checked for the same
    /// flags.
    /// </summary>
    public static void ValidateDownloadedPackage(JsonElement file, PackageUpdate selected)
    {
        Require(Json.Text(file, "id") == selected.Id && Json.Text(file, "version") == selected.Available,
            DesktopText.Get("Updates.DifferentPackage"));
        // A missing codesign_error passes; any positive code rejects the file.
        Require(!(Json.Number(file, "codesign_error") > 0), DesktopText.Get("Updates.SignatureRejected"));
        foreach (var value in new[] { file, Json.Child(file, "additional") })
        {
            // Installs that need a reboot, wizard pages, or packages broken or replaced are
            // refused.
            Require(ExtrasReader.Boolean(value, "install_reboot") is not true, DesktopText.Get("Updates.RebootRequired"));
            foreach (var blocker in new[] { "install_pages", "upgrade_pages", "break_pkgs", "replace_pkgs" })
                Require(!HasContent(Json.Child(value, blocker)), DesktopText.Get("Updates.PackageWizardRequired"));
        }
    }
    /// <summary>
    /// Confirms the offered DSM update is still the selected version and makes sure its file is
    /// downloaded, starting or following the download as needed. It then matches the downloaded
    /// patch to the offered build and runs Preflight. The returned plan carries the patch identity
    /// and notice that StartDsmAsync compares later.
    /// </summary>
    public async Task<DsmUpdatePlan> PrepareDsmAsync(string selectedVersion, Action<string> report, CancellationToken ct)
    {
        report(DesktopText.Get("Updates.CheckingDsmVersion"));
        var checkReply = await Call(Upgrade + ".Server", "check", 3, ct, new()
        {
            ["user_reading"] = "true",
            ["need_auto_smallupdate"] = "true",
            ["need_promotion"] = "false"
        });
        var update = Json.Child(checkReply, "update");
        // available must be explicitly true, and the version text must equal the selection
        // exactly.
        Require(ExtrasReader.Boolean(update, "available") is true && Json.Text(update, "version") == selectedVersion,
            DesktopText.Get("Updates.DsmUpdateChanged"));
        var details = Json.Child(update, "version_details");
        // Both numbers are needed to match the downloaded patch later.
        Require(Json.Number(details, "buildnumber") is not null && Json.Number(details, "nano") is not null,
            DesktopText.Get("Updates.UnclearDsmVersion"));
        var current = await Call(Upgrade, "basic_status", 1, ct);
        Require(ExtrasReader.Boolean(current, "allow_upgrade") is true, DesktopText.Get("Updates.UpgradeNotAllowed"));
        var status = Json.Text(current, "status");
        // "none" means nothing is downloaded yet, "downloading" is followed by polling, and
        // "ready_upgrade" skips the loop; any other status counts as busy.
        Require(status is "none" or "ready_upgrade" or "downloading", DesktopText.Get("Updates.DsmBusy"));
        // A download that is running or ready must be for the update target.
        if (status != "none") Require(Json.Text(current, "target") == "update", DesktopText.Get("Updates.AnotherDownload"));
        if (status == "none")
            await Call(Upgrade + ".Server.Download", "start", 2, ct, new()
            {
                ["target"] = "update",
                ["need_auto_smallupdate"] = "true"
            });
        var ready = status == "ready_upgrade";
        // When the status was already ready_upgrade, the loop never runs and current still holds
        // the first basic_status reply.
        for (var attempt = 0; !ready && attempt < 300; attempt++)
        {
            report(DesktopText.Get("Updates.DownloadingDsm"));
            await Pause(ct);
            status = Json.Text(await Call(Upgrade + ".Server.Download", "progress", 2, ct,
                new() { ["need_download_target"] = "true" }), "status");
            // Both the download state and the target are checked on every round, so a switched
            // target aborts mid-download.
            Require(status is not ("failed" or "stopped"), DesktopText.Get("Updates.DsmDownloadFailed"));
            current = await Call(Upgrade, "basic_status", 1, ct);
            Require(Json.Text(current, "target") == "update",
                DesktopText.Get("Updates.DsmDownloadTargetChanged"));
            ready = Json.Text(current, "status") == "ready_upgrade";
        }
        Require(ready, DesktopText.Get("Updates.DsmDownloadTimeout"));
        var patch = Json.Child(current, "patch_info");
        // The downloaded patch must carry the offered numbers; build 100 with nano 2 requires
        // buildnumber 100 and smallfixnumber 2.
        Require(Json.Number(patch, "buildnumber") == Json.Number(details, "buildnumber") &&
                Json.Number(patch, "smallfixnumber") == Json.Number(details, "nano"), DesktopText.Get("Updates.DsmFileMismatch"));
        var notice = await Preflight(patch, ct);
        return new(selectedVersion, PatchIdentity(patch), notice);
    }
    /// <summary>
    /// Joins four patch fields; buildnumber 100, smallfixnumber 2, upgradetype dsm and unique u1
    /// give "100|2|dsm|u1".
    /// </summary>
    private static string PatchIdentity(JsonElement patch) => string.Join("|",
        new[] { "buildnumber", "smallfixnumber", "upgradetype", "unique" }.Select(k => Json.Text(patch, k)));
    /// <summary>
    /// Runs the checks that must pass before DSM can start and returns the warning text for the
    /// user. StartDsmAsync reruns it and requires identical text, so any change in the precheck
    /// message blocks the start.
    /// </summary>
    private async Task<string> Preflight(JsonElement patch, CancellationToken ct)
    {
        var kind = Json.Text(patch, "upgradetype");
        Require(kind is "dsm" or "smallupdate", DesktopText.Get("Updates.UnknownDsmUpdateType"));
        ValidateFeasibility(await Call(Upgrade, "status", 1, ct, new() { ["feasibility_check"] = "true" }));
        var drives = await Call(Upgrade, "check_having_upgradeable_drives", 1, ct, new()
        {
            ["upgrade_to"] = JsonSerializer.Serialize(new
            {
                buildnumber = Json.Number(patch, "buildnumber"),
                smallfixnumber = Json.Number(patch, "smallfixnumber")
            })
        });
        // Any reply other than false or null stops the update.
        Require(drives.ValueKind is JsonValueKind.False or JsonValueKind.Null,
            DesktopText.Get("Updates.DriveFirmwareCheck"));
        var notice = DesktopText.Get("Updates.DsmRestartWarning");
        if (kind == "dsm")
        {
            // An English UI sends "enu"; every other culture sends "dan".
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "enu" : "dan";
            var precheck = await Call("SYNO.Core.Upgrade.PreCheck", "start", 2, ct,
                new() { ["type"] = "server", ["lang"] = language });
            Require(ExtrasReader.Boolean(precheck, "eulacheck") is not true, DesktopText.Get("Updates.DsmLicenseRequired"));
            // Only when precheck is true is there a verdict to read, and can_continue must then be
            // explicitly true.
            if (ExtrasReader.Boolean(precheck, "precheck") == true)
            {
                var result = Json.Child(precheck, "precheck_info");
                Require(ExtrasReader.Boolean(result, "can_continue") == true,
                    DesktopText.Format("Updates.PrecheckBlocked", PlainText(Json.Text(result, "message"))));
                // The leading note and message are appended to the warning with tags stripped.
                notice += "\n\n" + PlainText(Json.Text(result, "leading_note") + " " + Json.Text(result, "message"));
            }
        }
        return notice;
    }
    /// <summary>
    /// Accepts a status reply only when no further check type is pending and neither the poweroff
    /// nor the upgrade section lists check messages.
    /// </summary>
    public static void ValidateFeasibility(JsonElement status)
    {
        Require(status.ValueKind == JsonValueKind.Object, DesktopText.Get("Updates.UnknownPrecheckReply"));
        var check = Json.Text(status, "check_type");
        // An empty or "none" check_type passes; any other value is named in the error.
        Require(check is "" or "none", DesktopText.Format("Updates.MoreChecksRequired", check));
        foreach (var section in new[] { "poweroff", "upgrade" })
            Require(!HasContent(Json.Child(Json.Child(status, section), "check_msg")), DesktopText.Get("Updates.ActiveTasks"));
    }
    /// <summary>
    /// Starts the prepared DSM update only if the downloaded patch, its readiness and the preflight
    /// outcome are unchanged since PrepareDsmAsync.
    /// </summary>
    public async Task StartDsmAsync(DsmUpdatePlan plan, Action beforeInstall, CancellationToken ct)
    {
        var status = await Call(Upgrade, "basic_status", 1, ct);
        var patch = Json.Child(status, "patch_info");
        Require(ExtrasReader.Boolean(status, "allow_upgrade") is true && Json.Text(status, "status") == "ready_upgrade" &&
                Json.Text(status, "target") == "update" && PatchIdentity(patch) == plan.PatchIdentity,
            DesktopText.Get("Updates.DsmStatusChanged"));
        // Preflight repeats its requests here, and its text must equal plan.Notice.
        Require(await Preflight(patch, ct) == plan.Notice, DesktopText.Get("Updates.DsmPrecheckChanged"));
        // Runs only after every check has passed, just before the start request.
        beforeInstall();
        try
        {
            await Call(Upgrade, "start", 1, ct, new() { ["type"] = "server", ["force"] = "true" });
        }
        catch (DsmException dsmFailure) when (dsmFailure.Code > 0)
        {
            // As with the package install, only positive DSM error codes become
            // InstallationRejectedException.
            throw new InstallationRejectedException(dsmFailure);
        }
    }
    /// <summary>
    /// A pending update with no version never counts as verified. Packages are matched by id and
    /// exact version in extras; every other kind compares firmware_ver with the version after
    /// normalization.
    /// </summary>
    public static bool IsVerified(PendingUpdate pending, Snapshot? snapshot, ExtrasSnapshot? extras)
    {
        if (pending.Version.Length == 0) return false;
        return pending.Kind == "package"
            ? extras is not null && extras.AllPackages.Any(p => p.Id == pending.Id && p.Version == pending.Version)
            : snapshot is not null && NormalizeDsm(Json.Text(snapshot.System, "firmware_ver")) == NormalizeDsm(pending.Version);
    }
    /// <summary>
    /// Drops a leading "DSM" and whitespace, ignoring case, then trims, so "dsm 7.2" and "7.2"
    /// compare equal.
    /// </summary>
    private static string NormalizeDsm(string version) =>
        Regex.Replace(version, @"^DSM\s+", "", RegexOptions.IgnoreCase).Trim();
}

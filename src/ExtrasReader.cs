/*
 * Reads a fixed set of DSM update, package and file-service endpoints concurrently and turns them
 * into an ExtrasSnapshot. ReadAsync starts ten reads with at most three in flight and converts
 * each ordinary failure into an error string rather than an exception. It then hands the keyed
 * results to Parse and marks which services can be controlled. Parse falls back to messages for
 * missing keys or fields, and uses CompareVersions to decide whether a catalog version is newer.
 * UpdateAlerts keeps the announced version keys in settings, so each update is reported once per
 * address.
 */
using System.Net.Http;
using System.Text.Json;

namespace NasDesk;

/// <summary>Runs the read-only calls for deferred controls concurrently, with one malformed probe never blanking the dashboard.</summary>
public static class ExtrasReader
{
    public static async Task<ExtrasSnapshot> ReadAsync(DsmClient client, CancellationToken ct)
    {
        // Caps concurrent requests at three; all reads are awaited before the using scope disposes
        // the semaphore.
        using var gate = new SemaphoreSlim(3);
        async Task<ExtraResult> Read(string api, string method = "get", Dictionary<string, string>? arguments = null)
        {
            // Waiting sits outside the try, so a cancellation while queued never reaches the
            // finally and never releases a slot it did not take.
            await gate.WaitAsync(ct);
            try
            {
                // An empty error string marks success throughout Parse.
                return new ExtraResult(await client.ReadLatestAsync(api, method, arguments, ct), "");
            }
            catch (DsmException e) when (!e.SessionExpired)
            {
                // Session expiry is not caught here, so it escapes and fails the whole WhenAll;
                // codes of 400 or more get a localized rejection, lower ones keep the exception
                // message.
                return new ExtraResult(default, e.Code >= 400 ?
                    DesktopText.Format("DsmExtras.ReadRejected", e.Code) : e.Message);
            }
            catch (Exception e) when (e is HttpRequestException or JsonException)
            {
                return new ExtraResult(default, ConnectionErrors.Friendly(e));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Matches only cancellations not requested by the caller, such as an inner
                // timeout; caller cancellation still propagates.
                return new ExtraResult(default, DesktopText.Get("DsmExtras.RequestTimedOut"));
            }
            finally { gate.Release(); }
        }
        // Each Read call starts as the dictionary is built, and the gate throttles them from that
        // point.
        var calls = new Dictionary<string, Task<ExtraResult>>
        {
            ["upgrade"] = Read("SYNO.Core.Upgrade.Server", "check"),
            ["installed"] = Read("SYNO.Core.Package", "list", new()
            {
                ["additional"] = """["status","installed_info"]"""
            }),
            ["catalog"] = Read("SYNO.Core.Package.Server", "list", new()
            {
                ["blforcereload"] = "false",
                ["blloadothers"] = "false"
            }),
            ["terminal"] = Read("SYNO.Core.Terminal", "get"),
            ["ftp"] = Read("SYNO.Core.FileServ.FTP", "get"),
            ["sftp"] = Read("SYNO.Core.FileServ.FTP.SFTP", "get"),
            ["smb"] = Read("SYNO.Core.FileServ.SMB", "get"),
            ["nfs"] = Read("SYNO.Core.FileServ.NFS", "get"),
            ["afp"] = Read("SYNO.Core.FileServ.AFP", "get"),
            ["snmp"] = Read("SYNO.Core.SNMP", "get"),
        };
        await Task.WhenAll(calls.Values);
        // Reading Result cannot block because every task has already completed.
        var results = calls.ToDictionary(p => p.Key, p => p.Value.Result);
        var snapshot = Parse(DateTime.Now, results);
        return snapshot with
        {
            Services = snapshot.Services.Select(s =>
            {
                // Copies each service so setting ControlSupported leaves the element of the parsed
                // snapshot untouched.
                var service = s with { };
                // Only services with a known state and no explanation are checked; WebDAV, with a
                // null state, keeps its default.
                if (s.Enabled != null && s.Explanation.Length == 0)
                {
                    // A name missing from ServiceCatalog yields false rather than skipping the
                    // capability check.
                    var known = ServiceCatalog.Find(s.Name);
                    service.ControlSupported = known != null &&
                        client.Supports(known.Api, known.Version);
                }
                return service;
            }).ToArray()
        };
    }

    /// <summary>Classifies DSM payloads without trusting keys that are absent in supported firmware variants.</summary>
    public static ExtrasSnapshot Parse(DateTime time,
        IReadOnlyDictionary<string, ExtraResult> results)
    {
        // Lets Parse accept a partial dictionary: an absent key reads as a not-retrieved error
        // with default data.
        ExtraResult Result(string key) => results.TryGetValue(key, out var result) ? result :
            new ExtraResult(default, DesktopText.Get("DsmExtras.NotRetrieved"));
        ServiceState Service(string name, string key, string enabledField, string? portField = null)
        {
            var payload = Result(key);
            var enabled = Boolean(payload.Data, enabledField);
            var port = portField == null ? "" : Json.Text(payload.Data, portField);
            // A read error takes precedence over a missing enabled field; the port is empty when
            // no port field is given.
            return new(name, enabled, port, payload.Error.Length > 0 ? payload.Error :
                enabled == null ? DesktopText.Get("DsmExtras.MissingEnabledStatus") : "");
        }

        var upgradeResult = Result("upgrade");
        var upgrade = Json.Child(upgradeResult.Data, "update");
        // The update object may be nested under "update" or sit at the top level of the payload.
        if (upgrade.ValueKind != JsonValueKind.Object) upgrade = upgradeResult.Data;
        var availability = Boolean(upgrade, "available");
        var upgradeError = upgradeResult.Error.Length > 0 ? upgradeResult.Error :
            availability == null ? DesktopText.Get("DsmExtras.UnrecognizedUpdateStatus") : "";

        var installedResult = Result("installed");
        var catalogResult = Result("catalog");
        var installed = Json.Array(installedResult.Data, "packages").ToArray();
        // Duplicate catalog ids keep their first entry.
        var candidates = Json.Array(catalogResult.Data, "packages")
            .GroupBy(p => Json.Text(p, "id"))
            .ToDictionary(g => g.Key, g => g.First());
        var packages = new List<PackageUpdate>();
        var checkedPackages = 0;
        foreach (var pkg in installed)
        {
            var id = Json.Text(pkg, "id");
            // Installed packages with no id or no catalog entry are neither compared nor counted.
            if (id.Length == 0 || !candidates.TryGetValue(id, out var candidate)) continue;
            var installedVersion = Json.Text(pkg, "version");
            var availableVersion = Json.Text(candidate, "version");
            // Example: available "7.0.1-1234" against installed "7.0.1-1200" compares 1234 with
            // 1200 and returns 1, so the package is listed.
            var comparison = CompareVersions(availableVersion, installedVersion);
            // Versions that cannot be compared are left out of checkedPackages.
            if (comparison == null) continue;
            checkedPackages++;
            if (comparison > 0) packages.Add(new(id,
                Json.Text(pkg, "name") is { Length: > 0 } value ? value : id,
                installedVersion, availableVersion));
        }
        var problems = string.Join(" ", new[] { installedResult.Error, catalogResult.Error }
            .Where(e => e.Length > 0));
        // Missing package arrays are reported only when no read error already explains them.
        if (problems.Length == 0 && (Json.Child(installedResult.Data, "packages").ValueKind != JsonValueKind.Array ||
            Json.Child(catalogResult.Data, "packages").ValueKind != JsonValueKind.Array))
            problems = DesktopText.Get("DsmExtras.MissingPackageLists");
        // SSH and Telnet share the terminal payload, and FTP and FTPS share the ftp payload and
        // its port field.
        var services = new List<ServiceState>
        {
            Service("SSH", "terminal", "enable_ssh", "ssh_port"),
            Service("Telnet", "terminal", "enable_telnet"),
            Service("FTP", "ftp", "enable_ftp", "portnum"),
            Service("FTPS", "ftp", "enable_ftps", "portnum"),
            Service("SFTP", "sftp", "enable", "portnum"),
            Service("SMB", "smb", "enable_samba"),
            Service("NFS", "nfs", "enable_nfs"),
            Service("AFP", "afp", "enable_afp"),
            Service("SNMP", "snmp", "enable_snmp"),
            new("WebDAV", null, "",
                DesktopText.Get("DsmExtras.WebDavUnsupported")),
        };
        return new ExtrasSnapshot(time, availability, Json.Text(upgrade, "version"),
            upgradeError, packages.OrderBy(p => p.Name).ToArray(), installed.Length, checkedPackages, problems,
            services.ToArray())
        {
            DsmUpdate = upgrade.ValueKind == JsonValueKind.Object ? upgrade.Clone() : null,
            AllPackages = installed.Select(p =>
            {
                var id = Json.Text(p, "id");
                var version = Json.Text(p, "version");
                var available = candidates.TryGetValue(id, out var candidate)
                    ? Json.Text(candidate, "version") : "";
                // A package with no catalog version compares as null, so it gets an empty
                // Available and is flagged as not comparable.
                var comparison = CompareVersions(available, version);
                return new InstalledPackage(id, Json.Text(p, "name") is { Length: > 0 } name ? name : id,
                    version, PackageState.Read(p), comparison > 0 ? available : "", comparison != null);
            }).OrderByDescending(p => p.Available.Length > 0).ThenBy(p => p.Name).ToArray()
        };
    }

    /// <summary>
    /// Accepts JSON booleans or strings that bool.TryParse reads, such as "False"; numbers, absent
    /// keys and other values give null.
    /// </summary>
    public static bool? Boolean(JsonElement data, string key) =>
        Json.Child(data, key).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(
                Json.Child(data, key).GetString(), out var value) => value,
            _ => null
        };

    /// <summary>Numerically compares all-numeric DSM versions; returns null when either version is empty or not purely numeric.</summary>
    public static int? CompareVersions(string left, string right)
    {
        // Runs before the equality check, so two empty versions give null, not 0.
        if (left.Length == 0 || right.Length == 0) return null;
        // Identical strings compare equal even when not numeric, e.g. "beta" against "beta" gives
        // 0.
        if (left == right) return 0;
        if (!System.Text.RegularExpressions.Regex.IsMatch(left, @"^\d+(?:[.\-]\d+)*$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(right, @"^\d+(?:[.\-]\d+)*$")) return null;
        // BigInteger keeps long build numbers from overflowing.
        var leftParts = System.Text.RegularExpressions.Regex.Split(left, @"[.\-]")
            .Select(v => System.Numerics.BigInteger.Parse(v, System.Globalization.
                CultureInfo.InvariantCulture)).ToArray();
        var rightParts = System.Text.RegularExpressions.Regex.Split(right, @"[.\-]")
            .Select(v => System.Numerics.BigInteger.Parse(v, System.Globalization.
                CultureInfo.InvariantCulture)).ToArray();
        // Missing trailing parts count as zero: "7.2" equals "7.2.0", and "7.2.1" against "7.2"
        // returns 1; "7-2" also equals "7.2".
        for (var i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
        {
            var l = i < leftParts.Length ? leftParts[i] : System.Numerics.BigInteger.Zero;
            var r = i < rightParts.Length ? rightParts[i] : System.Numerics.BigInteger.Zero;
            var comparison = l.CompareTo(r);
            if (comparison != 0) return comparison;
        }
        return 0;
    }
}

/// <summary>Announces each exact version pair once per NAS.</summary>
public static class UpdateAlerts
{
    public static string[] Evaluate(ExtrasSnapshot data, Settings settings, string address)
    {
        // Keys are prefixed with the address, so the same version on another NAS is announced
        // again.
        var seen = (settings.AnnouncedUpdates ?? []).ToHashSet();
        var messages = new List<string>();
        void Add(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, which suppresses the repeat
            // message.
            if (seen.Add(address + "|" + key)) messages.Add(message);
        }
        // Only a definite true announces; an unknown availability is silent, and an empty version
        // still forms the key "dsm:".
        if (data.DsmAvailable == true)
            Add("dsm:" + data.DsmVersion,
                DesktopText.Format("DsmExtras.UpdateAvailable",
                    data.DsmVersion.Length > 0 ? ": " + data.DsmVersion : "."));
        foreach (var package in data.Packages)
            Add("pkg:" + package.Id + ":" + package.Available, package.Name + ": " + package.Available);
        if (messages.Count > 0)
        {
            // Stores at most 500 keys and saves only when something new was announced.
            settings.AnnouncedUpdates = seen.TakeLast(500).ToArray();
            settings.Save();
        }
        return messages.ToArray();
    }
}

using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace NasDesk;

/// <summary>Reads the optional NAS Active-Passive pair.</summary>
public static class HighAvailabilityReader
{
    internal const string OverviewApi = "SYNO.SHA.Panel.Overview";
    internal const string PeerApi = "SYNO.SHA.Util";
    const string UtilizationApi = "SYNO.Core.System.Utilization";

    /// <summary>Reads <c>SYNO.SHA.Panel.Overview.load</c> version 1; null means there is no cluster to show.</summary>
    /// <remarks>A NAS that has previously shown cluster data remains in cluster context when a read fails; a detected single NAS returns null
    /// and consequently removes that panel instead of showing a false status.</remarks>
    internal static async Task<HaCluster?> ReadAsync(DsmClient api, Task<JsonElement> localMeasurement, bool previouslyClustered, CancellationToken ct)
    {
        var owner = api.Session;
        if (owner is null || !api.Supports(OverviewApi, 1)) return null;
        var overview = await ReadOptional(api, OverviewApi, "load", new Dictionary<string, string>(), ct);
        var ha = Json.Child(overview, "ha");
        var clusterStatus = Text(ha, "status");
        var left = Json.Child(overview, "lnode");
        var right = Json.Child(overview, "rnode");
        if (overview.ValueKind != JsonValueKind.Object) return previouslyClustered ? Unavailable() : null;
        if (clusterStatus == "standalone") return null;
        var name = Text(ha, "host");
        var address = Text(ha, "ha_ip_main");
        // DSM currently uses slot-oriented role names. Values that deviate from that contract, including both "active", are discarded rather than guessed.
        var active = UniqueRole(left, right, "active");
        var passive = UniqueRole(left, right, "passive");
        var clusterHealth = ClusterHealth(clusterStatus);
        if (clusterHealth == HaHealth.Unknown && (name.Length == 0 && address.Length == 0 || (active is null && passive is null)))
            return previouslyClustered ? Unavailable() : null;
        var loginNode = Text(ha, "login_node");
        var loginState = Text(loginNode == "lnode" ? left : loginNode == "rnode" ? right : default, "status");
        var peer = loginNode == "lnode" ? right : loginNode == "rnode" ? left : default;
        if (loginState is "offline" or "none") return Unavailable();
        var local = await localMeasurement;
        JsonElement remote = default;
        // Roles must still be decisive, and the incoming owner generation must remain current, before any proxied resource request is built.
        if (!ReferenceEquals(owner, api.Session)) return null;
        if (active is not null || passive is not null)
        {
            if (IsPresent(peer) && Text(peer, "status") != "offline" && api.Supports(PeerApi, 1)
                && api.Supports(UtilizationApi, 1))
            {
                // Some releases forward the top-level argument names as already-encoded strings. A peer failure leaves local HA data available.
                var jsonPeerArguments = api.UsesJsonArguments(PeerApi);
                remote = await ReadOptional(api, PeerApi, "send_remote_webapi", new Dictionary<string, string>
                {
                    ["remote_api"] = Form(UtilizationApi, jsonPeerArguments),
                    ["remote_method"] = Form("get", jsonPeerArguments),
                    ["remote_version"] = "1",
                    ["remote_params"] = "{\"type\":\"current\",\"resource\":[\"cpu\",\"memory\"]}",
                }, ct);
            }
        }
        var heartbeat = Json.Child(ha, "heartbeat");
        var health = Text(heartbeat, "status") switch { "normal" => HaHealth.Healthy, "abnormal" => HaHealth.Abnormal, "disconnected" => HaHealth.Disconnected, _ => HaHealth.Unknown };
        // A definitively offline passive member is the authoritative disconnected state.
        if (passive is { } passiveSide && Text(passiveSide ? left : right, "status") == "offline") health = HaHealth.Disconnected;
        return new HaCluster(name, address, clusterHealth, Node(active, left, right, loginNode, local, remote), Node(passive, left, right, loginNode, local, remote), health,
            health == HaHealth.Healthy ? Nonnegative(Json.Number(heartbeat, "speed")) : null, health == HaHealth.Healthy && Nonnegative(Json.Number(heartbeat, "latency")) is { } latency ? latency / 1000 : null);
    }

    /// <summary>An unavailable HA round must not erase the last authenticated cluster layout.</summary>
    static HaCluster Unavailable() => new("", "", HaHealth.Unknown, null, null, HaHealth.Unknown, null, null);

    static bool IsPresent(JsonElement node) => node.ValueKind == JsonValueKind.Object && Text(node, "status") != "none";

    static bool? UniqueRole(JsonElement left, JsonElement right, string role)
    {
        bool leftRole = IsPresent(left) && Text(left, "role") == role, rightRole = IsPresent(right) && Text(right, "role") == role;
        return leftRole != rightRole ? leftRole : null;
    }

    static string Text(JsonElement owner, string key)
    {
        var child = Json.Child(owner, key);
        return child.ValueKind == JsonValueKind.String ? child.GetString()?.Trim() ?? "" : "";
    }

    static double? Nonnegative(double? number) => number is >= 0 ? number : null;
    static double? Percent(double? number) => number is >= 0 and <= 100 ? number : null;

    static HaNode? Node(bool? isLeft, JsonElement left, JsonElement right, string loginNode,
        JsonElement localMeasurement, JsonElement remoteMeasurement)
    {
        if (isLeft is not { } nodeLeft) return null;
        var raw = nodeLeft ? left : right;
        // CPU and memory belong to the authenticated DSM Server, not necessarily to the member named active.
        JsonElement measurement = loginNode is "lnode" or "rnode" && Text(raw, "status") != "offline" ? nodeLeft == (loginNode == "lnode") ? localMeasurement : remoteMeasurement : default;
        var cpu = Json.Child(measurement, "cpu");
        var user = Percent(Json.Number(cpu, "user_load"));
        var system = Percent(Json.Number(cpu, "system_load"));
        return new HaNode(Text(raw, "hostname"), Text(raw, "ip"), Percent(user is { } userValue && system is { } systemValue ? userValue + systemValue : null), Percent(Json.Number(Json.Child(measurement, "memory"), "real_usage")));
    }

    static HaHealth ClusterHealth(string status) => status switch
    {
        "healthy" or "normal" => HaHealth.Healthy,
        "warning" => HaHealth.Warning,
        "critical" or "error" => HaHealth.Critical,
        "processing" => HaHealth.Processing,
        "upgrading" => HaHealth.Updating,
        _ => HaHealth.Unknown,
    };

    /// <summary>Optional HA members are display data, not grounds for rejecting the NAS whose authenticated opposite side supplied them.</summary>
    static async Task<JsonElement> ReadOptional(IDsmOperations api, string name, string method, Dictionary<string, string> arguments, CancellationToken ct)
    {
        try { return await api.RequestAsync(name, method, 1, arguments, ct); }
        catch (Exception error) when (error is DsmException or HttpRequestException or IOException or JsonException) { return default; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return default; }
    }

    /// <summary>Encodes one DSM form field for nested calls whose HTTP transport serializes primitive values as JSON.</summary>
    static string Form(string value, bool json) => json ? JsonSerializer.Serialize(value) : value;
}

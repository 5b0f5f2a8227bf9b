/*
 * Wraps DsmClient so that each of the three request kinds runs through Checked. Checked tests the
 * caller's token and runs requireSession before the request, then runs requireSession again after
 * the request returns. Supports passes straight to the client with neither check. The owner
 * supplies requireSession.
 */
using System.Text.Json;

namespace NasDesk;

/// <summary>Runs low-level API calls over a live session and checks before and after each attempt.</summary>
internal sealed class SessionOperations : IDsmOperations
{
    private readonly DsmClient client;
    private readonly Action requireSession;

    public SessionOperations(DsmClient client, Action requireSession)
    {
        this.client = client;
        this.requireSession = requireSession;
    }

    public bool Supports(string api, int version) => client.Supports(api, version);

    public Task<JsonElement> RequestAsync(
        string api, string method, int version, Dictionary<string, string> arguments, CancellationToken ct) =>
        Checked(() => client.RequestAsync(api, method, version, arguments, ct), ct);

    public Task<JsonElement> CallAsync(string api, int version, string method,
        Dictionary<string, string?> arguments, string[] additional, CancellationToken ct) =>
        Checked(() => client.CallAsync(api, version, method, arguments, additional, ct), ct);

    public Task<JsonElement> ReadDataAsync(string api, string method, ClientInterference interference,
        Dictionary<string, string> arguments, CancellationToken ct) =>
        Checked(() => client.ReadDataAsync(api, method, interference, arguments, ct), ct);

    /// <summary>
    /// If the call throws, the second requireSession is skipped and the exception propagates. The
    /// result is returned only after both checks have run.
    /// </summary>
    private async Task<JsonElement> Checked(Func<Task<JsonElement>> call, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        requireSession();
        var result = await call();
        requireSession();
        return result;
    }
}

using System.Text.Json;

namespace NasDesk;

/// <summary>The DSM calls a service makes; each returns the reply's data.</summary>
public interface IDsmOperations
{
    bool Supports(string api, int version);
    Task<JsonElement> RequestAsync(string api, string method, int version, Dictionary<string, string> arguments, CancellationToken ct);
    Task<JsonElement> CallAsync(string api, int version, string method, Dictionary<string, string?> arguments, string[] additional, CancellationToken ct);
    Task<JsonElement> ReadDataAsync(string api, string method, ClientInterference interference, Dictionary<string, string> arguments, CancellationToken ct);
}

using System.Globalization;
using System.Text.Json;

namespace NasDesk;

/// <summary>A running FileStation search: pages of its results, and stop and clean when disposed.</summary>
internal sealed class FileSearchResults(
    string taskId, Func<string, Dictionary<string, string>, CancellationToken, Task<JsonElement>> call) : IAsyncDisposable
{
    /// <summary>
    /// Built fresh on every use because ReadAsync adds paging keys to it. The task id is sent
    /// JSON-encoded, as a quoted string.
    /// </summary>
    private Dictionary<string, string> TaskArguments => new() { ["taskid"] = JsonSerializer.Serialize(taskId) };

    /// <summary>The page at offset once DSM has finished searching.</summary>
    internal async Task<FilePage> ReadAsync(int offset, FileListSort sort, CancellationToken ct)
    {
        // At 7200 polls one second apart, reading gives up after about two hours.
        for (var attempt = 0; attempt < 7200; attempt++)
        {
            var arguments = TaskArguments;
            arguments["offset"] = Math.Max(0, offset).ToString(CultureInfo.InvariantCulture);
            arguments["limit"] = FileStation.PageSize.ToString(CultureInfo.InvariantCulture);
            arguments["sort_by"] = sort.Field;
            arguments["sort_direction"] = sort.Direction;
            arguments["additional"] = "[\"size\",\"time\",\"perm\"]";
            var data = await call("list", arguments, ct);
            if (ExtrasReader.Boolean(data, "finished") == true)
                return FileStation.ParsePage(data);
            await Task.Delay(1000, ct);
        }
        throw new TimeoutException(DesktopText.Get("FileStation.TaskStillRunning"));
    }

    public async ValueTask DisposeAsync()
    {
        // Cleanup has its own eight-second budget because the caller's token may already be
        // cancelled when the results are disposed.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            await call("stop", TaskArguments, stop.Token);
            await call("clean", TaskArguments, stop.Token);
        }
        catch (Exception)
        {
            // DSM drops finished searches itself; a failed cleanup must not hide the results.
        }
    }
}

/*
 * Wraps the "SYNO.FileStation." web API calls for favorites, background tasks, folder size, zip
 * compression and extraction. Every request goes through Call, which checks cancellation, the
 * optional session-still-current callback and API version support before passing the request to
 * api. List reads paged results 100 rows at a time and checks each page against the offset and
 * total in the reply. Folder size, compression and extraction go through FollowAsync, which starts
 * a task and polls its status once a second until it finishes.
 */
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace NasDesk;

public sealed class FileToolsService
{
    private readonly IDsmOperations api;
    /// <summary>
    /// When supplied and it returns false, every Call throws before sending, so no request goes out
    /// on a changed session.
    /// </summary>
    private readonly Func<bool>? sessionCurrent;
    /// <summary>
    /// Used only to stop an unfinished DirSize task; when null, the stop goes through Call and its
    /// checks.
    /// </summary>
    private readonly IDsmOperations? directorySizeCleanup;
    private const string Prefix = "SYNO.FileStation.";
    public FileToolsService(IDsmOperations api, Func<bool>? sessionCurrent = null, IDsmOperations? directorySizeCleanup = null) { this.api = api; this.sessionCurrent = sessionCurrent; this.directorySizeCleanup = directorySizeCleanup; }
    public bool Supports(string name, int version) => api.Supports(Prefix + name, version);
    private Task<JsonElement> Call(string name, int version, string method, Dictionary<string, string> args, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); if (sessionCurrent?.Invoke() == false) throw new InvalidOperationException(FileToolsText.Get("SessionChanged"));
        if (!Supports(name, version)) throw new InvalidOperationException(FileToolsText.Get("Unsupported"));
        return api.RequestAsync(Prefix + name, method, version, args, ct);
    }
    private static string Encode(object value) => JsonSerializer.Serialize(value);
    private static InvalidOperationException InvalidReply() => new(FileToolsText.Get("InvalidReply"));
    private static string Required(JsonElement data, string key)
        { var v = Json.Child(data, key); if (v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString())) throw InvalidReply(); return v.GetString()!; }
    private async Task<List<T>> List<T>(string name, int version, string key, Func<JsonElement, T> parse, CancellationToken ct)
    {
        // The running row count doubles as the next request offset: with total 250, requests go
        // out at offsets 0, 100 and 200, and the method returns when the count reaches 250.
        var rows = new List<T>();
        while (true)
        {
            var data = await Call(name, version, "list", new() { ["offset"] = rows.Count.ToString(CultureInfo.InvariantCulture), ["limit"] = "100" }, ct);
            var page = Json.Child(data, key);
            // The reply must echo the requested offset, give an integer total no smaller than the
            // rows collected so far, and not overshoot that total; the long cast keeps the sum
            // from overflowing.
            if (page.ValueKind != JsonValueKind.Array || Json.Number(data, "offset") != rows.Count
                || Json.Child(data, "total") is not { ValueKind: JsonValueKind.Number } totalElement || !totalElement.TryGetInt32(out var total)
                || total < rows.Count || rows.Count + (long)page.GetArrayLength() > total) throw InvalidReply();
            rows.AddRange(page.EnumerateArray().Select(parse));
            if (rows.Count == total) return rows;
            // An empty page while still short of the total would repeat the same offset forever,
            // so it is rejected.
            if (page.GetArrayLength() == 0) throw InvalidReply();
        }
    }
    public Task<List<FileFavorite>> FavoritesAsync(CancellationToken ct) => List<FileFavorite>("Favorite", 2, "favorites",
        item => new(Required(item, "name"), FileStation.ValidatePath(Required(item, "path"), false), Json.Text(item, "status") == "valid" && ExtrasReader.Boolean(item, "isdir") == true), ct);
    public async Task SetFavoriteAsync(string path, bool add, CancellationToken ct)
    {
        FileStation.ValidatePath(path, false);
        var args = new Dictionary<string, string> { ["path"] = Encode(path) };
        // The favorite's display name is the last path segment, e.g. "2020" for "/photo/2020".
        if (add) args["name"] = Encode(path.Split('/')[^1]);
        await Call("Favorite", 2, add ? "add" : "delete", args, ct);
        // Re-reads the full list and requires the path to be present after an add and absent after
        // a delete.
        if ((await FavoritesAsync(ct)).Any(row => row.Path == path) != add) throw InvalidReply();
    }
    public Task<List<FileBackgroundTask>> BackgroundTasksAsync(CancellationToken ct) => List<FileBackgroundTask>("BackgroundTask", 3, "tasks",
        item => { var api = Required(item, "api"); var p = Json.Number(item, "progress");
            // Progress is kept only inside 0 to 1 and never for compress tasks; otherwise it is
            // null.
            return new(Required(item, "taskid"), api, ExtrasReader.Boolean(item, "finished"), api != "SYNO.FileStation.Compress" && p is >= 0 and <= 1 ? p : null); }, ct);
    public async Task<long> DirectorySizeAsync(string path, CancellationToken ct)
    {
        var result = await FollowAsync("DirSize", 2, new() { ["path"] = Encode(new[] { FileStation.ValidatePath(path, false) }) }, ct);
        if (Json.Child(result, "total_size") is not { ValueKind: JsonValueKind.Number } v || !v.TryGetInt64(out var size) || size < 0) throw InvalidReply();
        return size;
    }
    public async Task CompressAsync(string[] paths, string target, CancellationToken ct)
    {
        FileStation.RequireChild(target); if (paths.Length == 0 || !target.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(FileToolsText.Get("ZipName"));
        // The "/" suffix makes the prefix test match whole segments: source "/a/b" blocks
        // "/a/b/x.zip" but not "/a/bc.zip".
        foreach (var item in paths) { FileStation.ValidatePath(item, false); if (item == target || target.StartsWith(item + "/", StringComparison.Ordinal)) throw new ArgumentException(FileToolsText.Get("ZipOutside")); }
        var result = await FollowAsync("Compress", 3, new() { ["path"] = Encode(paths), ["dest_file_path"] = Encode(target), ["mode"] = "add", ["format"] = "zip" }, ct);
        if (Json.Text(result, "dest_file_path") != target) throw InvalidReply();
    }
    public async Task ExtractAsync(string path, string destination, CancellationToken ct)
    {
        FileStation.RequireChild(path); FileStation.ValidatePath(destination, false);
        var result = await FollowAsync("Extract", 2, new() { ["file_path"] = Encode(path), ["dest_folder_path"] = Encode(destination), ["create_subfolder"] = "true", ["keep_dir"] = "true", ["overwrite"] = "false" }, ct);
        if (Json.Text(result, "dest_folder_path") != destination) throw InvalidReply();
    }
    private async Task<JsonElement> FollowAsync(string name, int version, Dictionary<string, string> args, CancellationToken ct)
    {
        var start = await Call(name, version, "start", args, ct); var taskId = Required(start, "taskid");
        var taskArgs = new Dictionary<string, string> { ["taskid"] = Encode(taskId) }; bool completed = false;
        try {
            while (true) { var status = await Call(name, version, "status", taskArgs, ct);
                // A missing finished flag is treated as a bad reply rather than as unfinished.
                var done = ExtrasReader.Boolean(status, "finished") ?? throw InvalidReply();
                if (done) { completed = true; return status; }
                await Task.Delay(TimeSpan.FromSeconds(1), ct); } }
        finally {
            // completed stays false when polling ends by cancellation or by an exception, so only
            // those exits of a DirSize task send a stop.
            if (name == "DirSize" && !completed) {
                // A separate five-second token is used because ct may already be cancelled.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { if (directorySizeCleanup is not null) await directorySizeCleanup.RequestAsync($"{Prefix}{name}", "stop", version, taskArgs, cleanup.Token);
                    else await Call(name, version, "stop", taskArgs, cleanup.Token); }
                catch (Exception cleanupFailure) when (cleanupFailure is IOException or HttpRequestException or JsonException or DsmException or InvalidOperationException or OperationCanceledException or TimeoutException) { }
            }
        }
    }
}

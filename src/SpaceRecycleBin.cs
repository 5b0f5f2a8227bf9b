/*
 * Inspects and empties a shared folder's recycle bin over DSM, and checks the session and the
 * share before and after each step. InspectAsync first confirms the share still matches, then
 * reads the first name-sorted page of its #recycle folder into a SpaceRecyclePreview. EmptyAsync
 * inspects again, claims the preview once and sends the start request. VerifyAsync then reads the
 * bin to report the outcome.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace NasDesk;

internal sealed class SpaceRecyclePreview
{
    /// <summary>
    /// Holds 0 until Consume claims the preview, then 1; it is an int so that
    /// Interlocked.CompareExchange can switch it.
    /// </summary>
    private int used;
    internal SpaceRecycleBin Owner { get; }
    public ManagedShare Share { get; }
    public string Path { get; }
    public int Total { get; }
    public IReadOnlyList<string> Names { get; }

    internal bool IsUsed => Volatile.Read(ref used) != 0;
    /// <summary>
    /// Set just before the start request is sent and cleared only when DSM refuses it; VerifyAsync
    /// returns Unknown while it is false.
    /// </summary>
    internal bool NeedsVerification { get; private set; }

    internal void MarkSubmitted() => NeedsVerification = true;
    internal void MarkRejected() => NeedsVerification = false;

    internal SpaceRecyclePreview(SpaceRecycleBin owner, ManagedShare share, string path, int total, string[] names)
    {
        Owner = owner;
        Share = share;
        Path = path;
        Total = total;
        Names = Array.AsReadOnly(names);
    }

    /// <summary>
    /// Returns true for exactly one caller: the first exchange of 0 for 1 succeeds, and every later
    /// call sees 1.
    /// </summary>
    internal bool Consume() => Interlocked.CompareExchange(ref used, 1, 0) == 0;
}

internal sealed class SpaceRecycleBin
{
    private const string RecycleApi = "SYNO.Core.RecycleBin";
    private const string ListApi = "SYNO.FileStation.List";
    private const int PreviewLimit = 12;
    private readonly IDsmOperations api;
    private readonly Func<string, bool> usesJson;
    private readonly Func<bool> current;
    private readonly Func<bool> canWrite;

    public SpaceRecycleBin(FileOperationBinding binding, Func<bool> canWrite)
        : this(binding.Operations, binding.Client.UsesJsonArguments, () => binding.IsCurrent, canWrite) { }

    internal SpaceRecycleBin(IDsmOperations operations, Func<string, bool> usesJsonArguments,
        Func<bool> isCurrent, Func<bool> canWrite)
    {
        api = operations; usesJson = usesJsonArguments; current = isCurrent; this.canWrite = canWrite;
    }

    private static InvalidOperationException Changed() => new(ShareManagementText.Get("Changed"));
    private static InvalidDataException Invalid() => new(ShareManagementText.Get("InvalidData"));

    /// <summary>
    /// Volume must be "/volume" followed only by ASCII digits: "/volume1" passes, while "/volume"
    /// (length 7) and "/volumeX" fail. "home" and "homes" are refused in any letter case.
    /// </summary>
    public bool CanInspect(ManagedShare share) => current() && ShareManagement.ValidNewName(share.Name, true) &&
        !string.Equals(share.Name, "home", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(share.Name, "homes", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(share.Uuid) && share.Volume.StartsWith("/volume", StringComparison.Ordinal) &&
        share.Volume.Length > 7 && share.Volume[7..].All(char.IsAsciiDigit) &&
        api.Supports("SYNO.Core.Share", 1) && api.Supports(ListApi, 2);

    /// <summary>
    /// ReferenceEquals ties a preview to the instance that created it, so a preview from another
    /// instance is never emptied here.
    /// </summary>
    public bool CanEmpty(SpaceRecyclePreview preview) => ReferenceEquals(preview.Owner, this) &&
        !preview.IsUsed && preview.Total > 0 && canWrite() && CanInspect(preview.Share) &&
        api.Supports(RecycleApi, 1);

    private void RequireCurrent(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!current()) throw new DsmException(FileToolsText.Get("SessionChanged"), 106);
    }

    /// <summary>Applies DSM's JSON string encoding only when the endpoint requires it.</summary>
    private string Encode(string endpoint, string value) => usesJson(endpoint) ? JsonSerializer.Serialize(value) : value;

    private async Task RequireSameShareAsync(ManagedShare share, CancellationToken ct)
    {
        // Checked both before and after the request, because the session can change while the
        // request is awaited.
        RequireCurrent(ct);
        if (!CanInspect(share)) throw Changed();
        JsonElement item = await api.RequestAsync("SYNO.Core.Share", "get", 1, new Dictionary<string, string>
        {
            ["name"] = Encode("SYNO.Core.Share", share.Name), ["additional"] = "[\"recyclebin\"]"
        }, ct);
        RequireCurrent(ct);
        // A null enable_recycle_bin fails the same way as false. Any mismatch in name, UUID or
        // volume path means this is no longer the inspected share.
        if (Json.Text(item, "name") != share.Name || Json.Text(item, "uuid") != share.Uuid ||
            Json.Text(item, "vol_path") != share.Volume || ExtrasReader.Boolean(item, "enable_recycle_bin") != true)
            throw Changed();
    }

    /// <summary>Builds one inspection from one sorted first page and trusts only its returned total/path/names. The display copy is capped while the total stays exact.</summary>
    private async Task<SpaceRecyclePreview> ReadBinAsync(ManagedShare share, CancellationToken ct)
    {
        RequireCurrent(ct);
        string path = "/" + share.Name + "/#recycle";
        JsonElement raw = await api.RequestAsync(ListApi, "list", 2, new Dictionary<string, string>
        {
            ["folder_path"] = Encode(ListApi, path), ["offset"] = "0", ["limit"] = PreviewLimit.ToString(CultureInfo.InvariantCulture),
            ["sort_by"] = "name", ["sort_direction"] = "asc"
        }, ct);
        RequireCurrent(ct);
        JsonElement totalElement = Json.Child(raw, "total"), offsetElement = Json.Child(raw, "offset"), files = Json.Child(raw, "files");
        // The files array must hold exactly min(12, total) entries: a total of 30 needs 12, 5
        // needs 5 and 0 needs none. A non-integer total, a negative total or a nonzero offset is
        // rejected.
        if (totalElement.ValueKind != JsonValueKind.Number || !totalElement.TryGetInt32(out int total) || total < 0 ||
            offsetElement.ValueKind != JsonValueKind.Number || !offsetElement.TryGetInt32(out int offset) || offset != 0 ||
            files.ValueKind != JsonValueKind.Array || files.GetArrayLength() != Math.Min(PreviewLimit, total)) throw Invalid();
        List<string> names = [];
        foreach (JsonElement item in files.EnumerateArray())
        {
            string name = Json.Text(item, "name");
            // Each entry must be a direct child of the bin: for share "media" and name "a.txt" the
            // path must be "/media/#recycle/a.txt". Duplicate names are refused.
            if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 ||
                name.Any(char.IsControl) || Json.Text(item, "path") != path + "/" + name || names.Contains(name)) throw Invalid();
            names.Add(name);
        }
        return new SpaceRecyclePreview(this, share, path, total, [.. names]);
    }

    public async Task<SpaceRecyclePreview> InspectAsync(ManagedShare share, CancellationToken ct)
    {
        await RequireSameShareAsync(share, ct);
        return await ReadBinAsync(share, ct);
    }

    /// <summary>Empties the inspected bin once, only while DSM still shows what was inspected. A refused request needs no
    /// verification; any other failure leaves the preview marked for it. Empty or Pending tells what a read after the request saw.</summary>
    public async Task<SpaceRecycleResult> EmptyAsync(SpaceRecyclePreview preview, CancellationToken ct)
    {
        if (!CanEmpty(preview)) throw Changed();
        SpaceRecyclePreview now = await InspectAsync(preview.Share, ct);
        // CanEmpty runs again after the awaited read, and Consume comes last so that only a
        // matching bin claims the preview. A concurrent second call fails here or earlier.
        if (now.Total != preview.Total || !now.Names.SequenceEqual(preview.Names) || !CanEmpty(preview) || !preview.Consume()) throw Changed();
        // Marked before the request is sent, so a cancellation or transport failure during the
        // request leaves the preview needing verification.
        preview.MarkSubmitted();
        try
        {
            await api.RequestAsync(RecycleApi, "start", 1, new Dictionary<string, string> { ["id"] = Encode(RecycleApi, preview.Share.Name) }, ct);
        }
        catch (DsmException)
        {
            preview.MarkRejected();
            throw;
        }
        // Cleaned maps to Empty, Rejected (the total is still above zero) maps to Pending, and an
        // unreadable bin maps to Unknown.
        return await VerifyAsync(preview, ct) switch
        {
            SpaceRecycleResult.Cleaned => SpaceRecycleResult.Empty,
            SpaceRecycleResult.Rejected => SpaceRecycleResult.Pending,
            _ => SpaceRecycleResult.Unknown
        };
    }

    public async Task<SpaceRecycleResult> VerifyAsync(SpaceRecyclePreview preview, CancellationToken ct)
    {
        // Returns Unknown without sending any request when the preview is foreign or was never
        // submitted, the session has changed or the token is cancelled.
        if (!ReferenceEquals(preview.Owner, this) || !preview.NeedsVerification || !current() || ct.IsCancellationRequested) return SpaceRecycleResult.Unknown;
        try
        {
            SpaceRecyclePreview observed = await InspectAsync(preview.Share, ct);
            // InspectAsync checks the share before its read; this repeat confirms it still matches
            // afterwards, so the total belongs to the same share.
            await RequireSameShareAsync(preview.Share, ct);
            return observed.Total == 0 ? SpaceRecycleResult.Cleaned : SpaceRecycleResult.Rejected;
        }
        catch (Exception error) when (ReadFailure(error)) { return SpaceRecycleResult.Unknown; }
    }

    /// <summary>
    /// Only these exception types turn into Unknown; any other exception propagates out of
    /// VerifyAsync.
    /// </summary>
    private static bool ReadFailure(Exception error) => error is DsmException or IOException or InvalidDataException or InvalidOperationException or HttpRequestException or System.Text.Json.JsonException or OperationCanceledException or TimeoutException;
}

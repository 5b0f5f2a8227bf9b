/*
 * Keeps an hourly, per-volume history of storage usage for each NAS profile in a JSON file, and
 * reads it back. RecordAsync turns a snapshot into validated points, then, holding a one-slot
 * semaphore, merges them into the profile's file. The merge keeps at most one point per volume per
 * hour and drops points older than 90 days. A cached copy of the current hour's points lets
 * unchanged snapshots skip file work. The path of the last failed write is kept for
 * LastWriteFailed.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NasDesk;

public static class StorageHistory
{
  private static readonly SemaphoreSlim Gate = new(1, 1);
  private static readonly TimeSpan Retention = TimeSpan.FromDays(90);
  /// <summary>
  /// Cache from the last successful merge: the file, its Unix hour and the newest point per volume
  /// in that hour.
  /// </summary>
  private static string? cachedFile;
  private static long cachedHour;
  private static Dictionary<string, StorageHistoryPoint> cachedVolumes = new(StringComparer.Ordinal);
  private static string? failedFile;

  /// <summary>
  /// Returns null unless the client session's address and user match the settings and a fingerprint
  /// is set.
  /// </summary>
  public static string? ProfileFile(DsmClient? client, Settings settings)
  {
    var session = client?.Session;
    if (session is null || string.IsNullOrWhiteSpace(session.User) || string.IsNullOrWhiteSpace(settings.Fingerprint) ||
        !Uri.TryCreate(settings.Address, UriKind.Absolute, out var address) || address != client!.Address ||
        !Uri.TryCreate(session.Address, UriKind.Absolute, out var sessionAddress) || sessionAddress != address ||
        !string.Equals(settings.User, session.User, StringComparison.Ordinal)) return null;
    // Hashing the fields as a JSON array keeps different triples from producing the same key text.
    // Upper-casing the fingerprint keeps letter case from splitting one profile into two files.
    var fields = new[] { address.AbsoluteUri, settings.Fingerprint.ToUpperInvariant(), session.User };
    var key = System.Text.Json.JsonSerializer.Serialize(fields);
    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
    return Path.Combine(Settings.Folder, "storage-history", hash + ".json");
  }

  /// <summary>
  /// Whole hours since the Unix epoch; 7,200 to 10,799 seconds all give hour 2.
  /// </summary>
  private static long Hour(DateTimeOffset time) => time.ToUnixTimeSeconds() / 3600;

  private static bool Valid(StorageHistoryPoint point) =>
    point is not null && !string.IsNullOrWhiteSpace(point.Volume) && point.Volume.Length <= 256 &&
    double.IsFinite(point.Used) && double.IsFinite(point.Total) && point.Total > 0 && point.Used >= 0 && point.Used <= point.Total;

  /// <summary>
  /// Blank, over-long or control-character values and the all-zero GUID give null. Other GUIDs come
  /// back in "D" form, so different spellings compare equal, and non-GUID text is returned
  /// unchanged.
  /// </summary>
  internal static string? VolumeIdentity(string? value)
  {
    if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Any(char.IsControl)) return null;
    if (!Guid.TryParse(value, out var id)) return value;
    return id == Guid.Empty ? null : id.ToString("D");
  }

  /// <summary>
  /// Used space is not compared, so a point that changes only in used space counts as already
  /// recorded.
  /// </summary>
  private static bool AlreadyRecorded(Dictionary<string, StorageHistoryPoint> saved, StorageHistoryPoint point) =>
    saved.TryGetValue(point.Volume, out var current) &&
    (current.Time > point.Time || (current.VolumeUuid == point.VolumeUuid && current.Total == point.Total));

  public static async Task RecordAsync(DsmClient? client, Settings settings, Snapshot snapshot, CancellationToken ct)
  {
    var file = ProfileFile(client, settings);
    if (file is null) return;
    var timestamp = new DateTimeOffset(snapshot.Time).ToUniversalTime();
    // UUIDs shared by several volumes are dropped, and volumes sharing a name are skipped, so each
    // point maps to one volume.
    var identities = snapshot.Volumes.Select(v => VolumeIdentity(v.Uuid)).OfType<string>()
      .CountBy(value => value, StringComparer.Ordinal).Where(pair => pair.Value == 1).Select(pair => pair.Key)
      .ToHashSet(StringComparer.Ordinal);
    var points = snapshot.Volumes
      .GroupBy(v => v.Name, StringComparer.Ordinal).Where(group => group.Count() == 1).Select(group => group.First())
      .Where(v => v.Used is not null && v.Total is not null)
      .Select(v => new StorageHistoryPoint(timestamp, v.Name, v.Used!.Value, v.Total!.Value)
      { VolumeUuid = VolumeIdentity(v.Uuid) is string id && identities.Contains(id) ? id : null })
      .Where(Valid).ToArray();
    if (points.Length == 0) return;
    var hour = Hour(timestamp);
    await Gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      if (cachedFile == file && cachedHour == hour && points.All(p => AlreadyRecorded(cachedVolumes, p))) return;
      // Parsing and serializing can grow to tens of megabytes. Do not hold the
      // synchronization context or keep the request's UI dispatcher thread
      // blocked for that synchronous filesystem and CPU work.
      await Task.Run(async () =>
      {
        // Retention is measured from the snapshot time. Pruned points are written out only when a
        // change forces a rewrite.
        var all = (await ReadFileAsync(file, ct).ConfigureAwait(false)).Where(p => p.Time >= timestamp - Retention).ToList();
        var saved = all.Where(p => Hour(p.Time) == hour).GroupBy(p => p.Volume, StringComparer.Ordinal)
          .ToDictionary(group => group.Key, group => group.MaxBy(p => p.Time)!, StringComparer.Ordinal);
        var changes = points.Where(p => !AlreadyRecorded(saved, p)).ToArray();
        if (changes.Length > 0)
        {
          var changed = changes.Select(p => p.Volume).ToHashSet(StringComparer.Ordinal);
          all.RemoveAll(p => Hour(p.Time) == hour && changed.Contains(p.Volume));
          all.AddRange(changes);
          foreach (StorageHistoryPoint change in changes) saved[change.Volume] = change;
          Directory.CreateDirectory(Path.GetDirectoryName(file)!);
          // Moving a finished temp file over the target keeps readers from seeing a half-written
          // file. The finally removes the temp if serialization or the move fails.
          var temp = file + ".tmp";
          try
          {
            await using (FileStream output = new(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
              await System.Text.Json.JsonSerializer.SerializeAsync(output, all, cancellationToken: ct).ConfigureAwait(false);
            File.Move(temp, file, true);
          }
          finally
          {
            File.Delete(temp);
          }
        }
        cachedFile = file;
        cachedHour = hour;
        cachedVolumes = saved;
        if (failedFile == file) Volatile.Write(ref failedFile, null);
      }, ct).ConfigureAwait(false);
    }
    catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
    {
      // Only file and data errors mark the file as failed; cancellation propagates to the caller.
      Volatile.Write(ref failedFile, file);
    }
    finally
    {
      Gate.Release();
    }
  }

  public static bool LastWriteFailed(string? file) => Volatile.Read(ref failedFile) == file;

  /// <summary>
  /// Keeps points from the last 90 days up to now, newest first, with ties ordered by volume name.
  /// </summary>
  public static async Task<StorageHistoryPoint[]> ReadAsync(string file, DateTimeOffset now, CancellationToken ct) =>
    (await ReadFileAsync(file, ct).ConfigureAwait(false)).Where(p => p.Time >= now - Retention && p.Time <= now)
      .OrderByDescending(p => p.Time).ThenBy(p => p.Volume, StringComparer.Ordinal).ToArray();

  private static async Task<StorageHistoryPoint[]> ReadFileAsync(string file, CancellationToken ct)
  {
    const int Limit = 64 * 1024 * 1024;
    try
    {
      await using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920,
        FileOptions.Asynchronous | FileOptions.SequentialScan);
      // Oversized files, a null array or any invalid point raise InvalidDataException, which
      // RecordAsync treats as a failed write.
      if (stream.Length > Limit) throw new InvalidDataException();
      var points = await System.Text.Json.JsonSerializer.DeserializeAsync<StorageHistoryPoint[]>(stream, cancellationToken: ct)
        .ConfigureAwait(false);
      if (points is null || points.Any(p => !Valid(p))) throw new InvalidDataException();
      return points;
    }
    catch (FileNotFoundException)
    {
      return [];
    }
    catch (DirectoryNotFoundException)
    {
      return [];
    }
  }

  /// <summary>
  /// Compares hour numbers: 10:59 to 12:00 spans two and is a gap, while 10:00 to 11:59 spans one
  /// and is not.
  /// </summary>
  public static bool HasGap(DateTimeOffset newer, DateTimeOffset older) => Hour(newer) - Hour(older) > 1;
}

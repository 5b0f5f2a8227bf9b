/*
 * Starts a backup task on the remote backup API once and later works out whether that run
 * finished, with a small JSON "pending" record on disk as the link between the two steps.
 * StartAsync checks the job again against fresh status, writes the record, then sends the request.
 * CheckAsync and Inspect compare later job status with the timestamps saved in the record.
 * AcknowledgeAsync or ClearAsync deletes the record only if its Attempt id still matches, so a
 * stale caller cannot remove a newer attempt's record.
 */
using System.Linq;

namespace NasDesk
{
public sealed record PendingBackup(
  int JobId,
  string Name,
  System.DateTime? PreviousEnd,
  System.DateTime? PreviousSuccess,
  System.Guid Attempt
);
public sealed class BackupRun(IDsmOperations api, string profileFile)
{
  /// <summary>
  /// Shared by every BackupRun in the process, so checks and deletes of pending records cannot
  /// interleave.
  /// </summary>
  static readonly System.Threading.SemaphoreSlim ReleaseGate = new(1, 1);
  /// <summary>
  /// Example: profile C:\p\home.json and job 7 give C:\p\home.backup-7.pending.
  /// </summary>
  string FileFor(int jobId) => System.IO.Path.Combine(
    System.IO.Path.GetDirectoryName(profileFile),
    System.IO.Path.GetFileNameWithoutExtension(profileFile)
      + ".backup-" + jobId.ToString(System.Globalization.CultureInfo.InvariantCulture)
      + ".pending"
  );
  /// <summary>
  /// A job qualifies only when its id is confirmed, it is backupable and idle, and it has either
  /// never run (result "none", no finish time) or finished with a success or a known failure
  /// result.
  /// </summary>
  public static bool CanStart(BackupJob job) =>
    job.ConfirmedId
    && job.State == "backupable"
    && job.Activity == "none"
    && (
      job.Result == "none" && job.LastFinish == null
      || (
        job.LastFinish != null
        && (job.Result is "done" or "success" || IsFailure(job.Result))
      )
    );
  static bool IsFailure(string result) =>
    result is "fail" or "failed" or "cancel" or "interrupt"
      or "partial" or "cksum_failed" or "dest_missing" or "failed_checking";
  public async System.Threading.Tasks.Task<PendingBackup> ReadPendingAsync(
    int jobId,
    System.Threading.CancellationToken ct
  )
  {
    try
    {
      // FileShare.Delete lets ClearAsync remove the file while another reader has it open.
      await using System.IO.FileStream file = new(
        FileFor(jobId),
        System.IO.FileMode.Open,
        System.IO.FileAccess.Read,
        System.IO.FileShare.Read | System.IO.FileShare.Delete,
        4096,
        System.IO.FileOptions.Asynchronous
      );
      // Files over 64 KiB are refused before parsing. Records with the wrong job id, an empty
      // Attempt or no name are also rejected. Only a missing file or folder counts as "no pending
      // run".
      if (file.Length > 65536)
        throw new System.IO.InvalidDataException();
      PendingBackup pending = await System.Text.Json.JsonSerializer.DeserializeAsync<PendingBackup>(
        file,
        cancellationToken: ct
      );
      if (
        pending == null
        || pending.JobId != jobId
        || pending.Attempt == System.Guid.Empty
        || string.IsNullOrEmpty(pending.Name)
      )
        throw new System.IO.InvalidDataException();
      return pending;
    }
    catch (System.IO.FileNotFoundException) { return null; }
    catch (System.IO.DirectoryNotFoundException) { return null; }
  }
  public async System.Threading.Tasks.Task StartAsync(
    BackupJob selected,
    System.Func<bool> current,
    System.Threading.CancellationToken ct
  )
  {
    ct.ThrowIfCancellationRequested();
    if (!current() || !CanStart(selected))
      throw new System.InvalidOperationException();
    // The job is looked up again by id and name, and its LastFinish and LastSuccess must be the
    // ones the caller saw, so a run the user did not see cannot slip in between the last display
    // and the start.
    BackupJob listed = (
      await BackupStatusReader.ListAsync(api, ct)
    ).SingleOrDefault(
      j => j.Id == selected.Id && j.Name == selected.Name
    );
    if (listed == null || !current())
      throw new System.InvalidOperationException();
    BackupJob fresh = await BackupStatusReader.ReadAsync(api, listed, ct);
    if (
      !current()
      || !CanStart(fresh)
      || fresh.LastFinish != selected.LastFinish
      || fresh.LastSuccess != selected.LastSuccess
    )
      throw new System.InvalidOperationException();

    PendingBackup pending = new(
      fresh.Id,
      fresh.Name,
      fresh.LastFinish,
      fresh.LastSuccess,
      System.Guid.NewGuid()
    );
    string file = FileFor(fresh.Id);
    await System.Threading.Tasks.Task.Run(() =>
    {
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
      // The temporary name includes the attempt id, and Move does not overwrite, so an existing
      // pending record for this job makes Move throw IOException and a second start is blocked.
      string temporary = file + "." + pending.Attempt.ToString("N") + ".tmp";
      try
      {
        using (System.IO.FileStream stream = new(
          temporary,
          System.IO.FileMode.CreateNew,
          System.IO.FileAccess.Write,
          System.IO.FileShare.None
        ))
        {
          System.Text.Json.JsonSerializer.Serialize(stream, pending);
          // The data is flushed to disk before the rename, so the record exists before the request
          // is sent.
          stream.Flush(true);
        }
        System.IO.File.Move(temporary, file, false);
      }
      finally
      {
        // After a successful Move the temporary file is already gone, and deleting a missing file
        // does not throw.
        System.IO.File.Delete(temporary);
      }
    }, ct);
    // If the caller is no longer current, or was cancelled while writing, the record is removed
    // without a token so the removal itself is not cancelled.
    if (!current() || ct.IsCancellationRequested)
    {
      await ClearAsync(pending, System.Threading.CancellationToken.None);
      throw new System.OperationCanceledException();
    }
    try
    {
      await api.RequestAsync("SYNO.Backup.Task", "backup", 1,
        new System.Collections.Generic.Dictionary<string, string> {
          ["task_id"] = fresh.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        }, ct);
    }
    catch (DsmException ex) when (
      ex.Code is >= 102 and <= 107 or 119
    )
    {
      await ClearAsync(pending, System.Threading.CancellationToken.None);
      throw;
    }
  }
  public static BackupRunState Inspect(PendingBackup before, BackupJob job)
  {
    // A job whose identity no longer matches gives Unknown, not a verdict about some other job.
    if (
      !job.ConfirmedId
      || job.Id != before.JobId
      || job.Name != before.Name
    )
      return BackupRunState.Unknown;
    if (job.Activity == "backingup")
      return BackupRunState.Running;
    // A finish time that is not later than the recorded one means no new run has finished yet.
    // Example: recorded end 10:00 and current 10:00 gives Unknown; current 10:30 with result
    // "failed" gives Failed.
    if (
      job.Activity != "none"
      || job.LastFinish is not { } newEnd
      || before.PreviousEnd is { } oldEnd && newEnd <= oldEnd
    )
      return BackupRunState.Unknown;
    // Success also needs LastSuccess to move past the recorded value, or to be the job's first
    // success.
    if (
      job.Result is "done" or "success"
      && job.LastSuccess is { } newSuccess
      && (before.PreviousSuccess == null || newSuccess > before.PreviousSuccess)
    )
      return BackupRunState.Successful;
    return IsFailure(job.Result)
      ? BackupRunState.Failed
      : BackupRunState.Unknown;
  }
  public async System.Threading.Tasks.Task<BackupRunState> CheckAsync(
    PendingBackup pending,
    System.Threading.CancellationToken ct
  )
  {
    BackupJob listed = (
      await BackupStatusReader.ListAsync(api, ct)
    ).SingleOrDefault(
      j => j.Id == pending.JobId && j.Name == pending.Name
    );
    // A job that can no longer be found by id and name gives Unknown instead of throwing.
    if (listed == null)
      return BackupRunState.Unknown;
    return Inspect(
      pending,
      await BackupStatusReader.ReadAsync(api, listed, ct)
    );
  }
  public async System.Threading.Tasks.Task<BackupJob> AcknowledgeAsync(
    PendingBackup pending,
    System.Func<bool> current,
    System.Threading.CancellationToken ct
  )
  {
    if (!current())
      throw new System.InvalidOperationException();
    BackupJob listed = (
      await BackupStatusReader.ListAsync(api, ct)
    ).SingleOrDefault(
      j => j.Id == pending.JobId && j.Name == pending.Name
    );
    if (listed == null || !current())
      throw new System.InvalidOperationException();
    BackupJob status = await BackupStatusReader.ReadAsync(api, listed, ct);
    // The record is cleared only when the job is idle and startable again, and the refreshed
    // status is returned for display.
    if (!CanStart(status) || !current())
      throw new System.InvalidOperationException();
    await ClearAsync(pending, ct);
    return status;
  }
  public async System.Threading.Tasks.Task ClearAsync(
    PendingBackup pending,
    System.Threading.CancellationToken ct
  )
  {
    await ReleaseGate.WaitAsync(ct);
    try
    {
      // A record whose Attempt differs belongs to a newer start and is left in place.
      System.Guid? current = (
        await ReadPendingAsync(pending.JobId, ct)
      )?.Attempt;
      if (current == pending.Attempt)
        System.IO.File.Delete(FileFor(pending.JobId));
    }
    finally { ReleaseGate.Release(); }
  }
}
}

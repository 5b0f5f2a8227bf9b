using System.IO;

namespace NasDesk;

/// <summary>
/// Uploads files and folders dropped from Windows: each folder is made on the NAS (or merged with one that is
/// already there), then the files are uploaded into it.
/// </summary>
internal static class LocalDropUpload
{
    /// <summary>Everything under the dropped paths, each folder before its contents.</summary>
    internal static List<DropUploadEntry> Prepare(string[] paths, string target, CancellationToken ct)
    {
        FileStation.ValidatePath(target);
        var entries = new List<DropUploadEntry>();
        foreach (var path in paths) Add(Path.GetFullPath(path), target);
        return entries;

        void Add(string local, string parent)
        {
            ct.ThrowIfCancellationRequested();
            string name = FileStation.ValidateName(Path.GetFileName(local));
            bool directory = Directory.Exists(local);
            if (!directory && !File.Exists(local)) throw new FileNotFoundException(null, local);
            entries.Add(new DropUploadEntry(local, parent, name, directory));
            // A linked folder is made empty on the NAS: following links could go round in circles.
            if (!directory || File.GetAttributes(local).HasFlag(FileAttributes.ReparsePoint)) return;
            foreach (var child in Directory.EnumerateFileSystemEntries(local).Order(StringComparer.Ordinal))
                Add(child, FileStation.Child(parent, name));
        }
    }

    /// <summary>Makes the folders and uploads the files in order; <paramref name="upload"/> sends one opened file.</summary>
    internal static async Task ExecuteAsync(List<DropUploadEntry> entries, FileStation station,
        Func<DropUploadEntry, FileStream, CancellationToken, Task> upload, CancellationToken ct)
    {
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            if (entry.IsDirectory)
            {
                try
                {
                    await station.CreateFolderAsync(entry.Parent, entry.Name, ct);
                }
                catch (DsmException error) when ((error.DetailCode ?? error.Code) == 414)
                {
                    // The folder is already there: the dropped one is merged into it.
                }
                continue;
            }
            await using var stream = new FileStream(entry.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
            await upload(entry, stream, ct);
        }
    }
}

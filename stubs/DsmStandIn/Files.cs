// Part of the stand-in DSM (see StandInDsm.cs): SYNO.FileStation.* over real files. The shared folders live in a
// temporary folder made at start (<root>/volume1/<share>/…) and deleted when the stand-in is disposed. Copy,
// move, delete, zip, extract, folder size and search run as background tasks: the work is done when the task
// starts, and the task reports progress for half a second before it says it has finished.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Text.Json;

namespace DsmStandIn;

/// <summary>A shared folder of the stand-in: its name (its NAS path is /name) and the volume it is on.</summary>
public sealed record StandInShare(string Name, string Volume);

public sealed partial class StandInDsm
{
    private const string FileStation = "SYNO.FileStation.";
    private const string Pixel = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
    private static readonly string[] ImageTypes = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];
    private readonly ConcurrentDictionary<string, StandInShare> shares = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, FileTask> fileTasks = new(StringComparer.Ordinal);
    private readonly List<(string User, string Name, string Path)> favorites = [];

    /// <summary>The temporary folder that holds the shared folders, one folder per volume (volume1/photos, …).</summary>
    public string FilesRoot { get; private set; } = "";

    /// <summary>The shared folders by name; <see cref="AddShare"/> adds one.</summary>
    public IReadOnlyDictionary<string, StandInShare> Shares => shares;

    /// <summary>Adds a shared folder on a volume (its folder is made if new) and returns its local folder.</summary>
    public string AddShare(string name, string volume = "/volume1")
    {
        string local = Directory.CreateDirectory(Path.Combine(FilesRoot, volume.Trim('/'), name)).FullName;
        shares[name] = new StandInShare(name, volume);
        return local;
    }

    /// <summary>The local file or folder behind a NAS path such as /photos/a.png: DSM's 418 for an unclean path, 408 outside the shares.</summary>
    public string LocalPath(string nasPath)
    {
        string[] parts = nasPath.Split('/');
        if (parts.Length < 2 || parts[0] != "" || parts.Skip(1).Any(part => part is "" or "." or ".." || part.Contains('\\')))
            throw new DsmError(418);
        if (!shares.TryGetValue(parts[1], out var share))
            throw new DsmError(408);
        return Path.Combine([FilesRoot, share.Volume.Trim('/'), .. parts[1..]]);
    }

    private void AddFiles()
    {
        FilesRoot = Directory.CreateTempSubdirectory("dsm-stand-in-").FullName;
        foreach (var (api, max) in new[] { ("List", 2), ("Search", 2), ("CreateFolder", 2), ("Rename", 2), ("Delete", 2), ("CopyMove", 3),
                     ("Upload", 2), ("Download", 2), ("DirSize", 2), ("Favorite", 2), ("BackgroundTask", 3), ("Compress", 3), ("Extract", 2), ("Thumb", 2) })
            Api(FileStation + api, 1, max);
        On(FileStation + "List", "list_share", ListShares);
        On(FileStation + "List", "list", ListFolder);
        On(FileStation + "List", "getinfo", call => new { files = Strings(call, "path").Select(path => Entry(Existing(path), path, Additional(call), call.User)).ToArray() });
        On(FileStation + "Search", "start", StartSearch);
        On(FileStation + "Search", "list", SearchResults);
        On(FileStation + "Search", "stop", call =>
        {
            FindTask(call); // a stopped search keeps its results until it is cleaned
            return null;
        });
        On(FileStation + "Search", "clean", StopTask);
        On(FileStation + "CreateFolder", "create", CreateFolder);
        On(FileStation + "Rename", "rename", Rename);
        On(FileStation + "Delete", "start", call =>
        {
            var locals = Strings(call, "path").Select(Existing).ToArray();
            foreach (var local in locals) Remove(local);
            return StartTask(call, []);
        });
        On(FileStation + "CopyMove", "start", CopyMove);
        On(FileStation + "Upload", "upload", Upload);
        On(FileStation + "Download", "download", Download);
        On(FileStation + "DirSize", "start", call =>
        {
            var items = Strings(call, "path").Select(Existing)
                .SelectMany(local => Directory.Exists(local) ? Directory.EnumerateFileSystemEntries(local, "*", SearchOption.AllDirectories).Prepend(local) : [local])
                .ToArray();
            var folders = items.Where(Directory.Exists).ToArray();
            return StartTask(call, new()
            {
                ["total_size"] = items.Except(folders).Sum(file => new FileInfo(file).Length),
                ["num_dir"] = folders.Length,
                ["num_file"] = items.Length - folders.Length,
            });
        });
        On(FileStation + "Favorite", "list", ListFavorites);
        On(FileStation + "Favorite", "add", call => ChangeFavorite(call, true));
        On(FileStation + "Favorite", "delete", call => ChangeFavorite(call, false));
        On(FileStation + "BackgroundTask", "list", call =>
        {
            var (page, offset, total) = Page(fileTasks.Values.Where(task => task.Listed).OrderBy(task => task.Started).ToArray(), call);
            return new { tasks = page.Select(task => new { taskid = task.Id, api = task.Api, finished = task.Finished, progress = task.Progress }), offset, total };
        });
        On(FileStation + "Compress", "start", Compress);
        On(FileStation + "Extract", "start", Extract);
        On(FileStation + "Thumb", "get", call =>
        {
            string local = Existing(One(call, "path"));
            if (!File.Exists(local) || !ImageTypes.Contains(Path.GetExtension(local).ToLowerInvariant())) throw new DsmError(400);
            // The whole image is sent unscaled, and the size argument is ignored, whereas DSM
            // returns a thumbnail scaled to the requested size.
            return Results.File(File.ReadAllBytes(local), "image/" + Path.GetExtension(local).TrimStart('.').ToLowerInvariant());
        });
        foreach (var api in new[] { "Delete", "CopyMove", "DirSize", "Compress", "Extract" })
        {
            On(FileStation + api, "status", call =>
            {
                var task = FindTask(call);
                return new Dictionary<string, object?>(task.Result) { ["finished"] = task.Finished, ["progress"] = task.Progress };
            });
            On(FileStation + api, "stop", StopTask);
        }

        string photos = AddShare("photos"), home = AddShare("home");
        Directory.CreateDirectory(Path.Combine(photos, "2024"));
        File.WriteAllBytes(Path.Combine(photos, "2024", "beach.png"), Convert.FromBase64String(Pixel));
        Directory.CreateDirectory(Path.Combine(home, "documents"));
        File.WriteAllText(Path.Combine(home, "documents", "report.txt"), "Quarterly report\n");
        File.WriteAllText(Path.Combine(home, "notes.txt"), "Milk, bread, coffee.\n");
    }

    private void DeleteFiles()
    {
        if (FilesRoot.Length > 0 && Directory.Exists(FilesRoot)) Directory.Delete(FilesRoot, true);
    }

    private object ListShares(DsmCall call)
    {
        var all = Sorted(shares.Keys.Select(name => "/" + name), call);
        var (page, offset, total) = Page(all, call);
        var additional = Additional(call);
        return new { shares = page.Select(path => Entry(LocalPath(path), path, additional, call.User)), offset, total };
    }

    private object ListFolder(DsmCall call)
    {
        string folder = One(call, "folder_path"), local = Existing(folder);
        if (!Directory.Exists(local)) throw new DsmError(408);
        string? pattern = call.Args.ContainsKey("pattern") ? One(call, "pattern") : null;
        var all = Sorted(Directory.EnumerateFileSystemEntries(local).Select(Path.GetFileName)
            .Where(name => Matches(pattern, name!)).Select(name => folder + "/" + name), call);
        var (page, offset, total) = Page(all, call);
        var additional = Additional(call);
        return new { files = page.Select(path => Entry(LocalPath(path), path, additional, call.User)), offset, total };
    }

    private object StartSearch(DsmCall call)
    {
        string pattern = One(call, "pattern");
        var found = Strings(call, "folder_path").SelectMany(root =>
        {
            string local = Existing(root);
            return Directory.EnumerateFileSystemEntries(local, "*", SearchOption.AllDirectories)
                .Where(entry => Matches(pattern, Path.GetFileName(entry)))
                .Select(entry => root + "/" + Path.GetRelativePath(local, entry).Replace(Path.DirectorySeparatorChar, '/'));
        }).ToArray();
        return StartTask(call, [], found);
    }

    private object SearchResults(DsmCall call)
    {
        var task = FindTask(call);
        var additional = Additional(call);
        var (page, offset, total) = task.Finished
            ? Page(Sorted(task.Found.Where(path => File.Exists(LocalPath(path)) || Directory.Exists(LocalPath(path))), call), call)
            : ([], 0, 0);
        return new { files = page.Select(path => Entry(LocalPath(path), path, additional, call.User)), offset, total, finished = task.Finished };
    }

    private object CreateFolder(DsmCall call)
    {
        string[] parents = Strings(call, "folder_path"), names = Strings(call, "name");
        bool force = call.Args.GetValueOrDefault("force_parent") == "true";
        var made = new List<object>();
        for (int i = 0; i < parents.Length; i++)
        {
            string name = Name(names.Length == 1 ? names[0] : names.ElementAtOrDefault(i)), path = parents[i] + "/" + name, target = LocalPath(path);
            if (!force && !Directory.Exists(LocalPath(parents[i]))) throw new DsmError(408);
            if (File.Exists(target) || !force && Directory.Exists(target)) throw new DsmError(414);
            Directory.CreateDirectory(target);
            made.Add(new { path, name, isdir = true });
        }
        return new { folders = made };
    }

    private object Rename(DsmCall call)
    {
        string[] paths = Strings(call, "path"), names = Strings(call, "name");
        var renamed = new List<object>();
        for (int i = 0; i < paths.Length; i++)
        {
            string local = Existing(paths[i]), name = Name(names.ElementAtOrDefault(i));
            string path = paths[i][..paths[i].LastIndexOf('/')] + "/" + name, target = LocalPath(path);
            if (File.Exists(target) || Directory.Exists(target)) throw new DsmError(414);
            bool folder = Directory.Exists(local);
            if (folder) Directory.Move(local, target);
            else File.Move(local, target);
            renamed.Add(new { path, name, isdir = folder });
        }
        return new { files = renamed };
    }

    // Without overwrite DSM refuses any name already in the destination (1003); overwrite=false skips those.
    private object CopyMove(DsmCall call)
    {
        string destination = One(call, "dest_folder_path"), folder = Existing(destination);
        string? overwrite = call.Args.GetValueOrDefault("overwrite");
        bool move = call.Args.GetValueOrDefault("remove_src") == "true";
        if (!Directory.Exists(folder)) throw new DsmError(408);
        var pairs = Strings(call, "path").Select(path => (From: Existing(path), To: Path.Combine(folder, path[(path.LastIndexOf('/') + 1)..]))).ToArray();
        if (overwrite is null && pairs.Any(pair => Path.Exists(pair.To))) throw new DsmError(1003);
        foreach (var (from, to) in pairs)
        {
            if (Path.Exists(to))
            {
                if (overwrite != "true") continue;
                Remove(to);
            }
            if (!move) Copy(from, to);
            else if (Directory.Exists(from)) Directory.Move(from, to);
            else File.Move(from, to);
        }
        return StartTask(call, new() { ["dest_folder_path"] = destination });
    }

    // Without an overwrite argument an existing name is refused (1805); overwrite=false skips the file.
    private object? Upload(DsmCall call)
    {
        string folder = LocalPath(call.Args.GetValueOrDefault("path") ?? throw new DsmError(101));
        if (call.Args.GetValueOrDefault("create_parents") == "true") Directory.CreateDirectory(folder);
        if (!Directory.Exists(folder)) throw new DsmError(408);
        var file = call.Http.Request.Form.Files.GetFile("file") ?? throw new DsmError(114);
        string target = Path.Combine(folder, Name(file.FileName));
        string? overwrite = call.Args.GetValueOrDefault("overwrite");
        if (Path.Exists(target) && overwrite != "true")
        {
            if (overwrite == "false") return null;
            throw new DsmError(1805);
        }
        using var output = File.Create(target);
        file.CopyTo(output);
        return null;
    }

    // One file comes as it is; a folder, or several items, as a zip.
    private object Download(DsmCall call)
    {
        string[] paths = Strings(call, "path");
        var locals = paths.Select(Existing).ToArray();
        if (locals is [var single] && File.Exists(single))
            return Results.File(File.ReadAllBytes(single), "application/octet-stream", Path.GetFileName(single));
        using var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var local in locals) Zip(zip, local, Path.GetFileName(local));
        }
        return Results.File(bytes.ToArray(), "application/zip", Path.GetFileName(locals[0]) + ".zip");
    }

    private object Compress(DsmCall call)
    {
        string destination = One(call, "dest_file_path"), target = LocalPath(destination);
        var locals = Strings(call, "path").Select(Existing).ToArray();
        if (!Directory.Exists(Path.GetDirectoryName(target))) throw new DsmError(408);
        // The result is always a zip archive, and the format, level and password arguments DSM
        // accepts are ignored here.
        using (var zip = ZipFile.Open(target, ZipArchiveMode.Update))
        {
            foreach (var local in locals) Zip(zip, local, Path.GetFileName(local));
        }
        return StartTask(call, new() { ["dest_file_path"] = destination });
    }

    // Extracts into a folder named after the archive (create_subfolder); existing files are kept unless overwrite.
    private object Extract(DsmCall call)
    {
        string archive = Existing(One(call, "file_path")), destination = One(call, "dest_folder_path"), folder = Existing(destination);
        if (!Directory.Exists(folder)) throw new DsmError(408);
        if (call.Args.GetValueOrDefault("create_subfolder") == "true") folder = Path.Combine(folder, Path.GetFileNameWithoutExtension(archive));
        bool overwrite = call.Args.GetValueOrDefault("overwrite") == "true";
        try
        {
            // Only zip archives can be read; an archive in another format DSM can extract (7z,
            // tar, rar) fails to open as a zip and is answered with 1401 here.
            using var zip = ZipFile.OpenRead(archive);
            foreach (var entry in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                if (!target.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new DsmError(1400);
                Directory.CreateDirectory(entry.FullName.EndsWith('/') ? target : Path.GetDirectoryName(target)!);
                if (!entry.FullName.EndsWith('/') && (overwrite || !File.Exists(target))) entry.ExtractToFile(target, true);
            }
        }
        catch (InvalidDataException)
        {
            throw new DsmError(1401);
        }
        return StartTask(call, new() { ["dest_folder_path"] = destination });
    }

    private object ListFavorites(DsmCall call)
    {
        lock (favorites)
        {
            var (page, offset, total) = Page(favorites.Where(item => item.User == call.User).ToArray(), call);
            return new
            {
                favorites = page.Select(item =>
                {
                    bool folder = IsFolder(item.Path);
                    return new { name = item.Name, path = item.Path, status = folder ? "valid" : "broken", isdir = folder };
                }),
                offset,
                total,
            };
        }
    }

    // Adding a favourite twice is DSM's 800; removing one that is not there, 408.
    private object? ChangeFavorite(DsmCall call, bool add)
    {
        string path = One(call, "path");
        lock (favorites)
        {
            int index = favorites.FindIndex(item => item.User == call.User && item.Path == path);
            if (!add)
            {
                if (index < 0) throw new DsmError(408);
                favorites.RemoveAt(index);
                return null;
            }
            Existing(path);
            if (index >= 0) throw new DsmError(800);
            favorites.Add((call.User!, One(call, "name"), path));
        }
        return null;
    }

    private bool IsFolder(string path)
    {
        try
        {
            return Directory.Exists(LocalPath(path));
        }
        catch (DsmError)
        {
            return false;
        }
    }

    private object Entry(string local, string path, HashSet<string> additional, string? user)
    {
        bool folder = Directory.Exists(local);
        FileSystemInfo item = folder ? new DirectoryInfo(local) : new FileInfo(local);
        var extra = new Dictionary<string, object>();
        if (additional.Contains("size")) extra["size"] = folder ? 0 : ((FileInfo)item).Length;
        if (additional.Contains("time"))
        {
            extra["time"] = new
            {
                atime = Unix(item.LastAccessTimeUtc), mtime = Unix(item.LastWriteTimeUtc),
                ctime = Unix(item.LastWriteTimeUtc), crtime = Unix(item.CreationTimeUtc),
            };
        }
        if (additional.Contains("real_path")) extra["real_path"] = shares[path.Split('/')[1]].Volume + path;
        // The owner is always the calling user with group users and fixed ids, whatever owns the
        // file, unlike DSM, which reports the entry's actual owner.
        if (additional.Contains("owner")) extra["owner"] = new { user, group = "users", uid = 1024, gid = 100 };
        if (additional.Contains("perm"))
        {
            // Permissions are fixed (777 for folders, 644 for files, full ACL rights) rather than
            // read from the entry as DSM does.
            extra["perm"] = new
            {
                posix = folder ? 777 : 644, share_right = "RW", is_acl_mode = true,
                acl = new { append = true, del = true, exec = true, read = true, write = true },
            };
        }
        if (additional.Contains("type")) extra["type"] = folder ? "" : Path.GetExtension(local).TrimStart('.').ToUpperInvariant();
        return new { path, name = path[(path.LastIndexOf('/') + 1)..], isdir = folder, additional = extra };
    }

    private object StartTask(DsmCall call, Dictionary<string, object?> result, string[]? found = null)
    {
        var task = new FileTask(NewId(), call.Api, DateTime.UtcNow, result, found ?? []);
        fileTasks[task.Id] = task;
        return new { taskid = task.Id };
    }

    private FileTask FindTask(DsmCall call) =>
        fileTasks.TryGetValue(One(call, "taskid"), out var task) && task.Api == call.Api ? task : throw new DsmError(599);

    private object? StopTask(DsmCall call)
    {
        fileTasks.TryRemove(FindTask(call).Id, out _);
        return null;
    }

    private string Existing(string path)
    {
        string local = LocalPath(path);
        return Path.Exists(local) ? local : throw new DsmError(408);
    }

    private static string Name(string? name) =>
        string.IsNullOrEmpty(name) || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 ? throw new DsmError(419) : name;

    // DSM sends a path list as JSON ("/a" or ["/a","/b"]); plain text is taken as one item.
    private static string[] Strings(DsmCall call, string key)
    {
        string text = call.Args.GetValueOrDefault(key) ?? throw new DsmError(101);
        try
        {
            return text.StartsWith('[') ? JsonSerializer.Deserialize<string[]>(text)!
                : text.StartsWith('"') ? [JsonSerializer.Deserialize<string>(text)!] : [text];
        }
        catch (JsonException)
        {
            throw new DsmError(101);
        }
    }

    private static string One(DsmCall call, string key) => Strings(call, key) is [var one] ? one : throw new DsmError(101);

    private static HashSet<string> Additional(DsmCall call) =>
        call.Args.ContainsKey("additional") ? [.. Strings(call, "additional")] : [];

    // A pattern without * or ? matches any name that contains it, as in DSM.
    private static bool Matches(string? pattern, string name) => string.IsNullOrEmpty(pattern) ||
        FileSystemName.MatchesSimpleExpression(pattern.IndexOfAny(['*', '?']) < 0 ? "*" + pattern + "*" : pattern, name, ignoreCase: true);

    private string[] Sorted(IEnumerable<string> paths, DsmCall call)
    {
        // Only the sort keys listed here are honoured; DSM's user, group and posix sort keys fall
        // through to sorting by name in this stub.
        Func<string, object> key = call.Args.GetValueOrDefault("sort_by") switch
        {
            "size" => path => File.Exists(LocalPath(path)) ? new FileInfo(LocalPath(path)).Length : 0L,
            "type" => path => Directory.Exists(LocalPath(path)) ? "" : Path.GetExtension(path),
            "mtime" or "ctime" => path => File.GetLastWriteTimeUtc(LocalPath(path)),
            "atime" => path => File.GetLastAccessTimeUtc(LocalPath(path)),
            "crtime" => path => File.GetCreationTimeUtc(LocalPath(path)),
            _ => path => path[(path.LastIndexOf('/') + 1)..],
        };
        var order = Comparer<object>.Create((a, b) => a is string x && b is string y
            ? StringComparer.OrdinalIgnoreCase.Compare(x, y) : Comparer<object>.Default.Compare(a, b));
        var sorted = paths.OrderBy(key, order).ThenBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        if (call.Args.GetValueOrDefault("sort_direction") == "desc") Array.Reverse(sorted);
        return sorted;
    }

    private static (T[] Page, int Offset, int Total) Page<T>(IReadOnlyList<T> all, DsmCall call)
    {
        int offset = Math.Max(0, int.TryParse(call.Args.GetValueOrDefault("offset"), out int o) ? o : 0);
        int limit = int.TryParse(call.Args.GetValueOrDefault("limit"), out int l) && l > 0 ? l : int.MaxValue;
        return (all.Skip(offset).Take(limit).ToArray(), offset, all.Count);
    }

    private static void Zip(ZipArchive zip, string local, string name)
    {
        if (File.Exists(local))
        {
            zip.CreateEntryFromFile(local, name);
            return;
        }
        zip.CreateEntry(name + "/");
        foreach (var child in Directory.EnumerateFileSystemEntries(local)) Zip(zip, child, name + "/" + Path.GetFileName(child));
    }

    private static void Copy(string from, string to)
    {
        if (File.Exists(from))
        {
            File.Copy(from, to, true);
            return;
        }
        Directory.CreateDirectory(to);
        foreach (var child in Directory.EnumerateFileSystemEntries(from)) Copy(child, Path.Combine(to, Path.GetFileName(child)));
    }

    private static void Remove(string local)
    {
        if (Directory.Exists(local)) Directory.Delete(local, true);
        else File.Delete(local);
    }

    private static long Unix(DateTime utc) => new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds();

    private sealed record FileTask(string Id, string Api, DateTime Started, Dictionary<string, object?> Result, string[] Found)
    {
        public double Progress => Math.Min(1, (DateTime.UtcNow - Started).TotalSeconds / 0.5);

        public bool Finished => Progress >= 1;

        // DSM's background task list holds file operations, not searches or size counts.
        public bool Listed => Api is "SYNO.FileStation.CopyMove" or "SYNO.FileStation.Delete" or "SYNO.FileStation.Compress" or "SYNO.FileStation.Extract";
    }
}

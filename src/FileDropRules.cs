/*
 * Decides whether a set of selected NAS items may be transferred into a destination folder, and
 * whether a string is an absolute, fully normalized Windows drive path. Both checks answer false
 * instead of throwing when validation fails.
 */
using System.Resources;
using System.IO;

namespace NasDesk;

internal static class FileDropRules
{
    internal static readonly ResourceManager Text = new("NasDesk.Resources.FileDrop", typeof(FileDropRules).Assembly);

    internal static bool CanTransfer(IReadOnlyList<NasFile> selected, string destination)
    {
        // An empty selection can never be transferred.
        if (selected.Count == 0) return false;
        try
        {
            FileStation.ValidatePath(destination, allowRoot: false);
            // The ordinal set finds duplicate selections here and is reused below to find items
            // nested inside other selected items.
            var sources = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in selected)
            {
                FileStation.RequireChild(item.Path);
                // Each item is rejected if it is a duplicate, is the destination itself, already
                // sits directly in the destination, or contains the destination; for example, item
                // "/a" with destination "/a/b" fails, and the "/" suffix keeps "/ab" from
                // matching.
                if (!sources.Add(item.Path)
                    || item.Path == destination
                    || FileStation.Parent(item.Path) == destination
                    || destination.StartsWith(item.Path + "/", StringComparison.Ordinal)) return false;
            }
            foreach (var path in sources)
            {
                // Walks each path's ancestors up to the root, so selecting both "/a" and "/a/b"
                // fails.
                for (var parent = FileStation.Parent(path); parent != "/"; parent = FileStation.Parent(parent))
                    if (sources.Contains(parent)) return false;
            }
            return true;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    internal static bool IsLocalFilePath(string path)
    {
        // Requires a drive prefix such as "C:\" followed by at least one more character.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 4 || !char.IsAsciiLetter(path[0])
            || path[1] != ':' || path[2] != '\\') return false;
        try
        {
            foreach (var segment in path[3..].Split('\\')) LocalFileAccess.ValidateWindowsSegment(segment);
            // Any form that GetFullPath would rewrite, such as a relative or dotted path, fails
            // this comparison.
            return path == Path.GetFullPath(path);
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or
            IOException or NotSupportedException)
        {
            return false;
        }
    }
}

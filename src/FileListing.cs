using System.Collections.ObjectModel;
using System.IO.Enumeration;

namespace NasDesk;

/// <summary>
/// One listing the file browser shows, read page by page into <see cref="Rows"/>: a folder (filtered by a
/// name pattern), the shared folders, or a search through the folder's subfolders (through all shared
/// folders at the top).
/// </summary>
internal sealed class FileListing(FileStation station, string folder, string pattern, bool recursive, NasFile[] shares, FileListSort sort)
    : IAsyncDisposable
{
    private FileSearchResults? search;

    public ObservableCollection<NasFile> Rows { get; } = [];

    public int Total { get; private set; }

    public bool HasMore { get; private set; } = true;

    public async Task<FilePage> ReadNextAsync(CancellationToken ct)
    {
        // The offset is the number of rows already read, so each page continues where the previous
        // one ended.
        int offset = Rows.Count;
        FilePage page;
        if (recursive && pattern.Length > 0)
        {
            // The search is started once and reused for later pages. At the root it runs through
            // every shared folder.
            search ??= await station.StartSearchAsync(folder == "/" ? shares.Select(share => share.Path).ToArray() : [folder], pattern, ct);
            page = await search.ReadAsync(offset, sort, ct);
        }
        else if (folder == "/")
        {
            // The shared folders are already known; DSM's share list takes no pattern.
            var matches = sort.Apply(shares.Where(share => Matches(share.Name))).ToArray();
            // All matching shares arrive in one page, so Total equals its length and HasMore
            // becomes false after the first read.
            page = new FilePage(matches, matches.Length, 0);
        }
        else
        {
            page = await station.ListAsync(folder, offset, pattern, sort, ct);
        }
        // The check rejects a page that starts elsewhere, or an empty page while rows remain.
        // Without the second test HasMore would stay true and callers would keep requesting the
        // same offset.
        if (page.Offset != offset || page.Files.Length == 0 && offset < page.Total)
            throw new InvalidOperationException(DesktopText.Get("FileStation.InvalidListing"));
        // File sizes are completed before any row is shown.
        await station.CompleteFileSizesAsync(page.Files, ct);
        foreach (var file in page.Files) Rows.Add(file);
        Total = page.Total;
        HasMore = Rows.Count < Total;
        return page;
    }

    // DSM's rule for a name pattern: a glob, or a part of the name when it has no * or ?.
    private bool Matches(string name) => FileSystemName.MatchesSimpleExpression(
        pattern.IndexOfAny(['*', '?']) < 0 ? "*" + pattern + "*" : pattern, name, ignoreCase: true);

    /// <summary>
    /// Only a search holds anything to release.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (search is not null) await search.DisposeAsync();
    }
}

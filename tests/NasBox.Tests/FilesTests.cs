using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using DsmStandIn;

namespace NasDesk.Tests;

public class FilesTests
{
    /// <summary>
    /// Shorthand so every call below can pass "None" as its cancellation token.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    private static async Task<string[]> Paths(FileStation station, string folder) =>
        (await station.ListAsync(folder, 0, "", None)).Files.Select(file => file.Path).ToArray();

    [Fact]
    public async Task TheSharesAreListedAndAFolderPagesThroughInEverySortOrder()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        string local = Directory.CreateDirectory(Path.Combine(nas.LocalPath("/home"), "many")).FullName;
        // 37, 53 and 205 share no factor, so i*37%205 and i*53%205 each run through 0..204 once:
        // all 205 names, sizes and times are distinct, and no sort order can tie.
        for (int i = 0; i < 205; i++)
        {
            // For example, i=1 gives file-037.b and i=6 gives 222%205=17, so file-017.a; the
            // extension cycles a, b, c so the type sort has three groups.
            string file = Path.Combine(local, $"file-{i * 37 % 205:D3}.{"abc"[i % 3]}");
            File.WriteAllBytes(file, new byte[i]);
            // Each file is i bytes long and modified i*53%205 hours after the base time, so i=1 is
            // 53 hours later.
            File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(i * 53 % 205));
        }
        var station = new FileStation(client);
        // Listing "/" returns the shares; they are handed to every FileListing below.
        var shares = (await station.ListAsync("/", 0, "", None)).Files;
        Assert.Equal(["/home", "/photos"], shares.Select(share => share.Path));

        // Strings are compared ordinally with case ignored, and every other key, such as sizes,
        // times or null, uses the default comparer.
        var order = Comparer<object?>.Create((a, b) => a is string x && b is string y
            ? StringComparer.OrdinalIgnoreCase.Compare(x, y) : Comparer<object?>.Default.Compare(a, b));
        // Seven fields in both directions make 14 separate listings of the same folder.
        foreach (var field in new[] { "name", "size", "type", "mtime", "crtime", "atime", "ctime" })
        foreach (var descending in new[] { false, true })
        {
            await using var listing = new FileListing(station, "/home/many", "", false, shares, new FileListSort(field, descending));
            // The first read stops at 200 rows of 205, so HasMore must be true and the second read
            // brings the last 5.
            Assert.Equal(200, (await listing.ReadNextAsync(None)).Files.Length);
            Assert.True(listing.HasMore);
            await listing.ReadNextAsync(None);
            Assert.False(listing.HasMore);
            // Counting distinct paths over both pages shows the two reads neither repeat nor skip
            // a row.
            Assert.Equal(205, listing.Rows.Select(row => row.Path).Distinct().Count());
            // Picks the row property that matches the sort field, so the check below compares what
            // the server sorted on.
            var keys = listing.Rows.Select(row => field switch
            {
                "name" => row.Name, "size" => row.Size, "type" => row.Kind, "mtime" => row.Modified,
                "crtime" => row.Created, "atime" => row.Accessed, _ => (object?)row.MetadataChanged,
            }).ToArray();
            // In descending order the comparison is negated, so each neighbouring pair must
            // compare at most 0 in both directions.
            for (int i = 1; i < keys.Length; i++)
                Assert.True(order.Compare(keys[i - 1], keys[i]) * (descending ? -1 : 1) <= 0, $"{field} {descending} at {i}");
        }
    }

    [Fact]
    public async Task FoldersAndFilesAreCreatedRenamedCopiedMovedAndDeleted()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var station = new FileStation(client);
        var progress = new List<string>();

        // CreateFolderAsync returns the full path of the new folder.
        Assert.Equal("/home/trip", await station.CreateFolderAsync("/home", "trip", None));
        await station.RenameAsync("/home/notes.txt", "list.txt", None);
        // With false, list.txt stays in /home as well as being placed in trip; with true,
        // documents leaves /home, as the listings below assert.
        await station.CopyMoveAsync(["/home/list.txt"], "/home/trip", false, false, progress.Add, None);
        await station.CopyMoveAsync(["/home/documents"], "/home/trip", true, false, progress.Add, None);
        // Together these asserts show the rename, the copy and the move in one go.
        Assert.Equal(["/home/list.txt", "/home/trip"], await Paths(station, "/home"));
        Assert.Equal(["/home/trip/documents", "/home/trip/list.txt"], await Paths(station, "/home/trip"));
        Assert.Equal(["/home/trip/documents/report.txt"], await Paths(station, "/home/trip/documents"));

        // Deleting trip removes everything copied or moved into it, leaving only the renamed file.
        await station.DeleteAsync(["/home/trip"], progress.Add, None);
        Assert.Equal(["/home/list.txt"], await Paths(station, "/home"));
        Assert.NotEmpty(progress);
        // The copy and move run as background tasks, and at least one CopyMove task must still be
        // listed as finished.
        Assert.Contains(await new FileToolsService(client).BackgroundTasksAsync(None),
            task => task.Api == "SYNO.FileStation.CopyMove" && task.Finished == true);
    }

    [Fact]
    public async Task AnUploadDownloadsBackByteForByteAndAnExistingNameNeedsOverwrite()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        // A fresh temp folder keeps the source and the downloaded files apart from other tests.
        string work = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string source = Path.Combine(work, "data.bin");
            // 300,000 random bytes, so a byte-for-byte match cannot come from a repeating pattern.
            byte[] bytes = RandomNumberGenerator.GetBytes(300_000);
            File.WriteAllBytes(source, bytes);
            // The first upload succeeds without overwrite because data.bin does not yet exist in
            // documents.
            await client.UploadFileAsync(source, "/home/documents", false, null, None);
            // The same upload again, still without overwrite, must fail with DSM code 1805.
            var refused = await Assert.ThrowsAsync<DsmException>(() => client.UploadFileAsync(source, "/home/documents", false, null, None));
            Assert.Equal(1805, refused.Code);
            // With overwrite set, the same upload is accepted.
            await client.UploadFileAsync(source, "/home/documents", true, null, None);

            string back = Path.Combine(work, "back.bin");
            await client.DownloadFileAsync("/home/documents/data.bin", back, false, null, None);
            Assert.Equal(bytes, File.ReadAllBytes(back));
            Assert.Equal(File.ReadAllBytes(nas.LocalPath("/photos/2024/beach.png")), await client.ReadImageFileAsync("/photos/2024/beach.png", null, None));

            string zip = Path.Combine(work, "documents.zip");
            // Downloading a folder path yields a zip whose entries are prefixed with the folder
            // name, documents/.
            await client.DownloadFileAsync("/home/documents", zip, false, null, None);
            using var archive = ZipFile.OpenRead(zip);
            Assert.Equal(bytes.Length, archive.GetEntry("documents/data.bin")!.Length);
            Assert.NotNull(archive.GetEntry("documents/report.txt"));
        }
        finally
        {
            // Removes the temp folder even when an assertion fails.
            Directory.Delete(work, true);
        }
    }

    [Fact]
    public async Task APatternFiltersAFolderTheSharesOrASearchThroughEveryShare()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var station = new FileStation(client);
        var shares = (await station.ListAsync("/", 0, "", None)).Files;

        async Task<string[]> Found(string folder, string pattern, bool recursive)
        {
            await using var listing = new FileListing(station, folder, pattern, recursive, shares, FileListSort.Default);
            await listing.ReadNextAsync(None);
            return listing.Rows.Select(row => row.Path).ToArray();
        }

        // A search from "/" with recursion crosses every share, and "BEACH" matches beach.png with
        // case ignored.
        Assert.Equal(["/photos/2024/beach.png"], await Found("/", "BEACH", true));
        // With recursion, a match in a subfolder is found after the file directly in /home.
        Assert.Equal(["/home/notes.txt", "/home/documents/report.txt"], await Found("/home", "*.txt", true));
        // Without recursion, only the folder's own entries are filtered, so report.txt is left
        // out.
        Assert.Equal(["/home/notes.txt"], await Found("/home", "*.txt", false));
        // At "/" the share list itself is filtered, and a plain "pho" without a wildcard matches
        // part of "photos".
        Assert.Equal(["/photos"], await Found("/", "pho", false));
    }

    [Fact]
    public async Task AFolderSizeCountsEveryFileBeneathIt()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        // A 70,000-byte file in a subfolder makes the total depend on recursion into documents.
        File.WriteAllBytes(Path.Combine(nas.LocalPath("/home/documents"), "big.bin"), new byte[70_000]);
        // The expected size is the sum of every file length under /home on disk, at any depth.
        long expected = Directory.EnumerateFiles(nas.LocalPath("/home"), "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
        Assert.Equal(expected, await new FileToolsService(client).DirectorySizeAsync("/home", None));
    }

    [Fact]
    public async Task AFavouriteIsAddedAndRemoved()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var tools = new FileToolsService(client);
        await tools.SetFavoriteAsync("/home/documents", true, None);
        // FileFavorite compares by value, so the name, path and flag returned must all match.
        Assert.Equal([new FileFavorite("documents", "/home/documents", true)], await tools.FavoritesAsync(None));
        await tools.SetFavoriteAsync("/home/documents", false, None);
        Assert.Empty(await tools.FavoritesAsync(None));
    }

    [Fact]
    public async Task ZippedItemsExtractIntoAFolderNamedAfterTheArchive()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var tools = new FileToolsService(client);
        // Compresses one folder and one file into a single archive.
        await tools.CompressAsync(["/home/documents", "/home/notes.txt"], "/home/bundle.zip", None);
        // Extracting into /photos creates a folder named after the archive, bundle, instead of
        // scattering entries into /photos.
        await tools.ExtractAsync("/home/bundle.zip", "/photos", None);
        Assert.Equal(["/photos/bundle/documents", "/photos/bundle/notes.txt"], await Paths(new FileStation(client), "/photos/bundle"));
        // Comparing the text shows the file survived the compress and extract round trip intact.
        Assert.Equal(File.ReadAllText(nas.LocalPath("/home/documents/report.txt")), File.ReadAllText(nas.LocalPath("/photos/bundle/documents/report.txt")));
    }

    [Fact]
    public async Task ADroppedFolderIsMadeOnTheNasAndMergedWhenDroppedAgain()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        string work = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Creating album/inner in one call also creates album; Parent then gives the album
            // folder.
            string album = Directory.CreateDirectory(Path.Combine(work, "album", "inner")).Parent!.FullName;
            File.WriteAllText(Path.Combine(album, "a.txt"), "a");
            File.WriteAllText(Path.Combine(album, "inner", "b.txt"), "b");
            // Prepare flattens the dropped folder into entries with a NAS parent and a name, each
            // folder before its contents.
            var entries = LocalDropUpload.Prepare([album], "/photos", None);
            Assert.Equal(["/photos/album", "/photos/album/a.txt", "/photos/album/inner", "/photos/album/inner/b.txt"],
                entries.Select(entry => entry.Parent + "/" + entry.Name));

            var station = new FileStation(client);
            // Uploads with overwrite on and passes the open stream that ExecuteAsync provides for
            // each file entry.
            Task Upload(DropUploadEntry entry, FileStream stream, CancellationToken ct) =>
                client.UploadFileCoreAsync(entry.LocalPath, entry.Parent, true, null, ct, stream);
            await LocalDropUpload.ExecuteAsync(entries, station, Upload, None);
            // Changing b.txt and running the same entries again must merge into the existing
            // folders and replace the file.
            File.WriteAllText(Path.Combine(album, "inner", "b.txt"), "b2");
            await LocalDropUpload.ExecuteAsync(entries, station, Upload, None);
            Assert.Equal("b2", File.ReadAllText(nas.LocalPath("/photos/album/inner/b.txt")));
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }

    [Fact]
    public async Task APathOutsideTheSharesIsRefused()
    {
        await using var nas = await StandInDsm.StartAsync();
        using var client = await SignedIn(nas);
        var station = new FileStation(client);
        // A path under no share must be refused with DSM code 408, both when listing and when
        // creating a folder.
        Assert.Equal(408, (await Assert.ThrowsAsync<DsmException>(() => station.ListAsync("/elsewhere", 0, "", None))).Code);
        Assert.Equal(408, (await Assert.ThrowsAsync<DsmException>(() => station.CreateFolderAsync("/elsewhere", "x", None))).Code);
    }

    [Fact]
    public async Task AMoveIntoItselfOrItsParentABadNameAndAPublicMappedHostAreRefused()
    {
        // One folder, b, whose current parent is /docs/a.
        NasFile[] folder = [new("b", "/docs/a/b", true, null, null)];
        // The folder cannot go into itself, into a folder beneath it, or into its current parent.
        Assert.False(FileDropRules.CanTransfer(folder, "/docs/a/b"));
        Assert.False(FileDropRules.CanTransfer(folder, "/docs/a/b/c"));
        Assert.False(FileDropRules.CanTransfer(folder, "/docs/a"));
        // The share /docs itself cannot be moved anywhere.
        Assert.False(FileDropRules.CanTransfer([new("docs", "/docs", true, null, null)], "/photos"));
        // A sibling folder of b is an allowed target.
        Assert.True(FileDropRules.CanTransfer(folder, "/docs/a/sibling"));
        // Empty names and names containing a slash are rejected.
        Assert.Throws<ArgumentException>(() => FileStation.ValidateName(""));
        Assert.Throws<ArgumentException>(() => FileStation.ValidateName("a/b"));

        var nas = new Uri("https://192.168.1.20:5001/");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LocalFileAccess.ResolveMappedAsync("/docs/a.txt", "/docs=\\\\203.0.113.5\\docs", nas, "https://192.168.1.20:5001", None));
        // A mapping to a host on the private 192.168.x.x range is accepted, and the rest of the
        // path is appended with backslashes.
        Assert.Equal(@"\\192.168.1.5\docs\a.txt",
            await LocalFileAccess.ResolveMappedAsync("/docs/a.txt", "/docs=\\\\192.168.1.5\\docs", nas, "https://192.168.1.20:5001", None));
    }

    [Fact]
    public void BackAndForwardFollowTheVisitedFolders()
    {
        // A new history has no folder to go back to.
        var history = new FileNavigationHistory();
        Assert.Null(history.BackTarget);
        history.Commit("/a", 0);
        history.Commit("/a/b", 0);
        // A step of -1 means going back, so /a/b becomes the forward target and "/" the back
        // target.
        history.Commit("/a", -1);
        Assert.Equal(("/", "/a/b"), (history.BackTarget, history.ForwardTarget));
        // A normal step after going back drops the forward entry.
        history.Commit("/c", 0);
        Assert.Equal(("/a", null), (history.BackTarget, history.ForwardTarget));
        history.Reset();
        Assert.Equal((null, null), (history.BackTarget, history.ForwardTarget));
    }

    [Fact]
    public void WindowsPathsComeFromTheMappingsOfThisNasOrFromItsShares()
    {
        var nas = new Uri("https://192.168.1.20:5001/");
        // The mapping text has a blank line, spaces around "=" and a trailing backslash, which
        // parsing must all accept.
        string mappings = "/photos=\\\\DISKSTATION\\photos\r\n\r\n/photos/2024 = \\\\archive\\pics\\\n";
        Assert.Equal(@"\\DISKSTATION\photos\a\b.jpg", LocalFileAccess.Resolve("/photos/a/b.jpg", mappings, nas, "https://192.168.1.20:5001"));
        // The longer prefix /photos/2024 wins over /photos, and a trailing slash on the address
        // still matches.
        Assert.Equal(@"\\archive\pics\x.jpg", LocalFileAccess.Resolve("/photos/2024/x.jpg", mappings, nas, "https://192.168.1.20:5001/"));
        Assert.Throws<InvalidOperationException>(() => LocalFileAccess.Resolve("/photos/a.jpg", mappings, nas, "https://192.168.1.21:5001"));
        // An unmapped share throws.
        Assert.Throws<InvalidOperationException>(() => LocalFileAccess.Resolve("/home/a.txt", mappings, nas, "https://192.168.1.20:5001"));
        // A left side without a leading slash is not a valid mapping.
        Assert.Throws<InvalidOperationException>(() => LocalFileAccess.Resolve("/photos/a.jpg", "photos=\\\\x\\y", nas, "https://192.168.1.20:5001"));
        // "con" is a reserved Windows device name, so the path is rejected.
        Assert.Throws<ArgumentException>(() => LocalFileAccess.Resolve("/photos/con.txt", mappings, nas, "https://192.168.1.20:5001"));

        var roots = new Dictionary<string, string> { ["/photos"] = "photos" };
        // When the given address matches the NAS, the host name DISKSTATION is used.
        Assert.Equal(@"\\DISKSTATION\photos\a.jpg", LocalFileAccess.BuildAutomaticPath("/photos/a.jpg", nas, roots, "DISKSTATION", "https://192.168.1.20:5001"));
        // When the address differs, the NAS's own IP from its URI is used.
        Assert.Equal(@"\\192.168.1.20\photos", LocalFileAccess.BuildAutomaticPath("/photos", nas, roots, "DISKSTATION", "https://10.0.0.9:5001"));
        // A path under no share in roots throws.
        Assert.Throws<InvalidOperationException>(() => LocalFileAccess.BuildAutomaticPath("/home/a", nas, roots, "", ""));
    }
}

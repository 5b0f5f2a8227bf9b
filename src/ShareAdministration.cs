/*
 * Reads shared folders with owner and permission details from the NAS file API in pages of up to
 * 200 and turns them into validated records. LoadAsync checks before and after each request that
 * the token is not cancelled and that the current callback still returns true. It checks each
 * page's offset, total and length against the shares collected so far, and rejects invalid or
 * repeated share paths. Error messages come from a resource table through ShareAdministrationText.
 */
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.Json;

namespace NasDesk;

public sealed record ShareAdministrationItem(string Name, string Path, string? Owner, string? Group,
    string ShareRight, bool? AclMode, bool? Read, bool? Write, bool? Append, bool? Delete);

public static class ShareAdministrationText
{
    static readonly ResourceManager Resources = new(
        "NasDesk.Resources.ShareAdministration", typeof(ShareAdministrationText).Assembly);

    /// <summary>
    /// A missing resource key throws with the key as its message instead of returning null.
    /// </summary>
    public static string Get(string key, CultureInfo? culture = null) =>
        Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException(key);

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}

/// <summary>
/// current is checked around every request, so a reply is not used once it returns false.
/// </summary>
public sealed class ShareAdministration(IDsmOperations api, Func<bool> current)
{
    const string ListApi = "SYNO.FileStation.List";

    public async Task<IReadOnlyList<ShareAdministrationItem>> LoadAsync(CancellationToken ct)
    {
        // Requires version 2 of the list API and throws before any request otherwise.
        if (!api.Supports(ListApi, 2))
            throw new NotSupportedException(ShareAdministrationText.Get("Unsupported"));
        var shares = new List<ShareAdministrationItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        JsonElement data;
        JsonElement items;
        int offset;
        int total;
        do
        {
            EnsureCurrent(ct);
            // The requested offset is the number of shares already collected, so each page
            // continues where the last one ended.
            data = await api.RequestAsync(ListApi, "list_share", 2, new()
            {
                ["additional"] = """["owner","perm"]""",
                ["sort_by"] = "name",
                ["sort_direction"] = "asc",
                ["offset"] = shares.Count.ToString(CultureInfo.InvariantCulture),
                ["limit"] = 200.ToString(CultureInfo.InvariantCulture)
            }, ct);
            EnsureCurrent(ct);
            items = Json.Child(data, "shares");
            // A page is valid only when its reported offset equals the count collected, total is
            // not below offset, and it holds no more items than remain. An empty page before total
            // is reached is also rejected, which stops the loop from requesting the same page
            // forever. For example, with 200 collected and a total of 250, a page at offset 200
            // may hold at most 50 items.
            if (items.ValueKind != JsonValueKind.Array || !TryInt(data, "offset", out offset) ||
                !TryInt(data, "total", out total) || offset != shares.Count || total < offset ||
                items.GetArrayLength() > total - offset || items.GetArrayLength() == 0 && offset < total)
                throw InvalidResponse();
            foreach (var share in items.EnumerateArray())
            {
                var path = Json.Text(share, "path");
                var name = Json.Text(share, "name");
                try
                {
                    FileStation.ValidatePath(path, false);
                    FileStation.ValidateName(name);
                }
                catch (ArgumentException)
                {
                    throw InvalidResponse();
                }
                // Each share must sit directly under the root and appear only once across all
                // pages; ordinal comparison treats paths that differ only in case as distinct.
                if (FileStation.Parent(path) != "/" || !seen.Add(path)) throw InvalidResponse();
                var additional = Json.Child(share, "additional");
                var owner = Json.Child(additional, "owner");
                var perm = Json.Child(additional, "perm");
                var posix = Json.Child(perm, "acl");
                shares.Add(new(name, path,
                    Json.Text(owner, "user"), Json.Text(owner, "group"), Json.Text(perm, "share_right"),
                    Flag(perm, "is_acl_mode"), Flag(posix, "read"), Flag(posix, "write"),
                    Flag(posix, "append"), Flag(posix, "del")));
            }
        }
        while (shares.Count != total);
        return shares.AsReadOnly();
    }

    void EnsureCurrent(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!current()) throw new InvalidOperationException(ShareAdministrationText.Get("Session"));
    }

    static InvalidDataException InvalidResponse() =>
        new(ShareAdministrationText.Get("InvalidResponse"));

    /// <summary>
    /// Only a JSON number that fits in Int32 counts, so a string or fractional offset or total
    /// makes the page invalid.
    /// </summary>
    static bool TryInt(JsonElement data, string key, out int value)
    {
        value = 0;
        var item = Json.Child(data, key);
        return item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out value);
    }

    /// <summary>
    /// Any value other than a JSON boolean, including a missing one, gives null rather than false.
    /// </summary>
    static bool? Flag(JsonElement parent, string key) => Json.Child(parent, key).ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}

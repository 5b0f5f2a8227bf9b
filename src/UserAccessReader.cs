/*
 * Reads local user accounts, group memberships, role grants, the role catalogue and per-share
 * permissions from the NAS API, and turns the JSON replies into sorted arrays or dictionaries.
 * Each public method makes one request through ReadAsync, except UsersAsync, which pages until the
 * reported total is reached. All of them check the reply's shape through shared helpers and throw
 * InvalidDataException on a missing field, a wrong type, a blank or control-character name, or a
 * duplicate. Names are matched case-insensitively, and role identifiers are matched exactly.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NasDesk;

internal sealed record UserRoleInfo(string? Title, string? Description);

/// <summary>
/// Direct and Inherited are null when the reply gives no recognised right for that share.
/// </summary>
internal sealed record UserShareAccess(string Name, ShareRight? Direct, ShareRight? Inherited);

/// <summary>
/// The callback decides, per endpoint name, whether string arguments must be sent JSON-quoted;
/// Encode applies it.
/// </summary>
internal sealed class UserAccessReader(IDsmOperations api, Func<string, bool> usesJsonArguments)
{
    internal const string UsersApi = "SYNO.Core.User";
    private const string GroupsApi = "SYNO.Core.User.Group";
    private const string RolesApi = "SYNO.Core.ActionPriv";
    /// <summary>
    /// Used for user, group, accessor and share names, so values differing only in case count as
    /// duplicates.
    /// </summary>
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

    internal async Task<string[]> UsersAsync(CancellationToken ct)
    {
        var users = new HashSet<string>(Names);
        int? expectedTotal = null;
        // The next offset is the number of unique users gathered so far. With a total of 450,
        // pages are requested at offsets 0, 200 and 400, and the loop ends after the third page
        // returns 50 users.
        while (true)
        {
            var page = await ReadAsync(UsersApi, "list", new()
            {
                ["type"] = Encode(UsersApi, "local"),
                ["limit"] = "200",
                ["offset"] = users.Count.ToString(CultureInfo.InvariantCulture)
            }, ct);
            var listed = ArrayField(page, "users");
            var total = Json.Child(page, "total");
            var offset = Json.Child(page, "offset");
            // The offset is optional, but when present it must match the offset that was sent.
            if (offset.ValueKind != JsonValueKind.Undefined && Count(offset) != users.Count)
            {
                throw Invalid();
            }

            var count = Count(total);
            // The reply is rejected if the total changes between pages, if a page holds more rows
            // than remain, or if an empty page arrives before the total is reached; the last check
            // prevents an endless loop. A total of 0 with an empty page returns an empty array.
            if (expectedTotal is not null && expectedTotal != count ||
                listed.GetArrayLength() > count - users.Count ||
                listed.GetArrayLength() == 0 && users.Count < count)
            {
                throw Invalid();
            }

            expectedTotal = count;
            foreach (var row in listed.EnumerateArray())
            {
                // A name seen on an earlier page fails here, so a shifting listing cannot silently
                // inflate the count.
                if (!users.Add(Identity(Json.Child(row, "name"))))
                {
                    throw Invalid();
                }
            }
            if (users.Count >= expectedTotal)
            {
                return users.OrderBy(static name => name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            }
        }
    }

    internal async Task<string[]> GroupsAsync(string user, CancellationToken ct)
    {
        var data = await ReadAsync(GroupsApi, "get", new()
        {
            ["name"] = Encode(GroupsApi, user)
        }, ct);
        var groups = ArrayField(data, "groups");
        return ReadIdentities(groups, Names, Identity)
            .OrderBy(static name => name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    internal async Task<UserRoleGrant[]> RolesAsync(string user, IReadOnlyList<string>? groups, CancellationToken ct)
    {
        var data = await ReadAsync(RolesApi, "preview", new()
        {
            ["roles"] = "false", ["local"] = "true", ["directory"] = "false"
        }, ct);
        var grants = new List<UserRoleGrant>();
        // A null list skips the group rows entirely. An empty list still reads and validates them
        // but selects none.
        var memberGroups = groups?.ToHashSet(Names);
        Read("user");
        if (memberGroups is not null)
        {
            Read("group");
        }
        void Read(string kind)
        {
            var accessorIsGroup = kind == "group";
            var accessors = new HashSet<string>(Names);
            foreach (var row in ArrayField(data, kind).EnumerateArray())
            {
                var accessor = Identity(Json.Child(row, "name"));
                // Duplicate accessors are rejected before filtering, so rows for other users are
                // checked too.
                if (!accessors.Add(accessor))
                {
                    throw Invalid();
                }
                var selected = !accessorIsGroup ? Names.Equals(accessor, user) : memberGroups!.Contains(accessor);
                if (!selected)
                {
                    continue;
                }
                foreach (var role in ReadIdentities(ArrayField(row, "priv_id"), StringComparer.Ordinal, RoleId))
                {
                    // A null Group marks a direct grant. Under ThenBy, null sorts before any group
                    // name for the same role.
                    grants.Add(new(role, accessorIsGroup ? accessor : null));
                }
            }
        }

        return grants.OrderBy(static grant => grant.RoleId, StringComparer.Ordinal)
            .ThenBy(static grant => grant.Group, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    internal async Task<IReadOnlyDictionary<string, UserRoleInfo>> RoleCatalogAsync(CancellationToken ct)
    {
        var data = await ReadAsync("SYNO.Core.ActionPriv.Role", "list", new(), ct);
        var result = new Dictionary<string, UserRoleInfo>(StringComparer.Ordinal);
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in ArrayField(data, "roles").EnumerateArray())
        {
            var identifier = RoleId(Json.Child(row, "priv_id"));
            if (!identifiers.Add(identifier))
            {
                throw Invalid();
            }
            var title = LiteralText(row, "title");
            var description = LiteralText(row, "desc");
            // Roles with neither usable text are left out, so a lookup may find no entry for a
            // valid identifier.
            if (title is null && description is null)
            {
                continue;
            }
            result.Add(identifier, new(title, description));
        }
        return result;
    }

    private static string? LiteralText(JsonElement row, string key)
    {
        var text = Json.Child(row, key).ValueKind == JsonValueKind.String ? Json.Child(row, key).GetString() : null;
        if (text is null || string.IsNullOrWhiteSpace(text) || text.Any(char.IsControl)) { return null; }
        // Text with a colon and no whitespace, such as "a:b", is dropped; "Note: b" is kept.
        return text.Contains(':') && !text.Any(char.IsWhiteSpace) ? null : text;
    }

    internal async Task<UserShareAccess[]> SharesAsync(string user, CancellationToken ct)
    {
        var data = await ReadAsync("SYNO.Core.Share.Permission", "list_by_user", new()
        {
            ["name"] = Encode("SYNO.Core.Share.Permission", user),
            ["user_group_type"] = Encode("SYNO.Core.Share.Permission", "local_user"),
            ["share_type"] = "[\"dec\",\"local\",\"usb\",\"sata\",\"cluster\",\"c2\",\"cold_storage\",\"worm\"]",
            ["additional"] = "[\"hidden\",\"encryption\",\"is_aclmode\"]"
        }, ct);
        var shares = ArrayField(data, "shares");
        var total = Json.Child(data, "total");
        // The total is optional, but when present it must equal the number of rows returned.
        if (total.ValueKind != JsonValueKind.Undefined && Count(total) != shares.GetArrayLength()) { throw Invalid(); }
        var result = new Dictionary<string, UserShareAccess>(Names);
        foreach (var row in shares.EnumerateArray())
        {
            var share = Identity(Json.Child(row, "name"));
            // Unrecognised or missing inherit codes give null rather than an error.
            ShareRight? inheritedRight = Json.Text(row, "inherit") switch
            {
                "na" => ShareRight.Deny,
                "rw" => ShareRight.ReadWrite,
                "ro" => ShareRight.ReadOnly,
                "cu" => ShareRight.Custom,
                "-" => ShareRight.Unassigned,
                _ => null
            };
            if (!result.TryAdd(share, new(share, ShareManagement.ReadRight(row), inheritedRight)))
            {
                throw Invalid();
            }
        }
        return result.Values.OrderBy(static share => share.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    private async Task<JsonElement> ReadAsync(string endpoint, string method,
        Dictionary<string, string> args, CancellationToken ct)
    {
        // Cancellation is checked again after the request, so a reply arriving after cancellation
        // is discarded.
        ct.ThrowIfCancellationRequested();
        if (!api.Supports(endpoint, 1))
        {
            throw new NotSupportedException(ShareManagementText.Get("Unsupported"));
        }
        var result = await api.RequestAsync(endpoint, method, 1, args, ct);
        ct.ThrowIfCancellationRequested();
        return result;
    }

    private string Encode(string endpoint, string text)
        => usesJsonArguments(endpoint) ? JsonSerializer.Serialize(text) : text;

    private static InvalidDataException Invalid() => new(ShareManagementText.Get("InvalidData"));

    /// <summary>
    /// Only non-negative numbers that fit an int are accepted; a missing field is Undefined and
    /// throws.
    /// </summary>
    private static int Count(JsonElement field)
        => field.ValueKind == JsonValueKind.Number && field.TryGetInt32(out var count) && count >= 0
            ? count : throw Invalid();

    private static JsonElement ArrayField(JsonElement item, string key)
    {
        var result = Json.Child(item, key);
        return result.ValueKind == JsonValueKind.Array ? result : throw Invalid();
    }

    private static string Identity(JsonElement field)
    {
        var result = field.ValueKind == JsonValueKind.String ? field.GetString() : null;
        if (result is null || string.IsNullOrWhiteSpace(result) || result.Any(char.IsControl)) { throw Invalid(); }
        return result;
    }

    private static string RoleId(JsonElement field)
        => field.ValueKind == JsonValueKind.Number && field.TryGetUInt64(out _)
            ? field.GetRawText() : Identity(field);

    private static HashSet<string> ReadIdentities(JsonElement rows, StringComparer comparer,
        Func<JsonElement, string> read)
    {
        var result = new HashSet<string>(comparer);
        foreach (var row in rows.EnumerateArray())
        {
            if (!result.Add(read(row)))
            {
                throw Invalid();
            }
        }
        return result;
    }
}

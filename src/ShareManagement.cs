/*
 * Wraps the NAS management API for listing and changing shared folders, local groups, group
 * membership and per-share user or group rights. Read methods parse replies strictly: they throw
 * InvalidDataException on missing fields, a total that does not match the rows, or repeated names.
 * Each mutating method first re-reads current state and throws if the caller's snapshot no longer
 * matches. It then sends one write through ApplyOnceAsync and returns the result of re-reading the
 * state. Every request passes through Call, which checks cancellation and endpoint support before
 * sending.
 */
namespace NasDesk;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

public enum SharePrincipal { User, Group }
/// <summary>
/// Custom is only ever read; SetRightAsync refuses it both as the current and as the requested
/// right.
/// </summary>
public enum ShareRight { Unassigned, ReadOnly, ReadWrite, Deny, Custom }

/// <summary>
/// ShareExistsAsync compares whole records, so name, volume and uuid must all still match.
/// </summary>
public sealed record ManagedShare(string Name, string Volume, string Uuid);
public sealed record GroupAccount(string Name, bool IsMember, bool Builtin = false);
/// <summary>
/// Id is compared with Name in GroupExistsAsync, so a group recreated under the same name with a
/// new gid counts as gone.
/// </summary>
public sealed record ManagedGroup(string Name, long Id, string Description);
public sealed record ShareAssignment(string Name, ShareRight Right);

/// <summary>
/// DSM share, group, and per-share permission API wrapper.
/// </summary>
public sealed class ShareManagement(IDsmOperations api) {
	/// <summary>
	/// Every endpoint is called at version 1, the same version the Supported properties test.
	/// </summary>
	public const string SharesApi = "SYNO.Core.Share";
	public const string GroupsApi = "SYNO.Core.Group";
	public const string MembersApi = "SYNO.Core.Group.Member";
	public const string RightsApi = "SYNO.Core.Share.Permission";
	public const string StorageApi = "SYNO.Storage.CGI.Storage";

	public bool SharesSupported => api.Supports(SharesApi, 1);
	public bool GroupsSupported => api.Supports(GroupsApi, 1);
	/// <summary>
	/// Share rights also require the share API, because SetRightAsync re-reads the share list
	/// before and after writing.
	/// </summary>
	public bool RightsSupported => SharesSupported && api.Supports(RightsApi, 1);

	/// <summary>
	/// Returns false when currentUser is blank or the group is users (case-insensitive). In
	/// administrators it forbids admin, guest and the caller; any other group allows any user.
	/// Example: group "Administrators", user "ADMIN" gives false.
	/// </summary>
	public static bool CanChangeMembership(ManagedGroup group, string user, string currentUser) {
		var comparer = StringComparer.OrdinalIgnoreCase;
		if (string.IsNullOrWhiteSpace(currentUser) || comparer.Equals(group.Name, "users")) return false;
		return !comparer.Equals(group.Name, "administrators") ||
			!comparer.Equals(user, "admin") && !comparer.Equals(user, "guest") && !comparer.Equals(user, currentUser);
	}

	public async Task<GroupAccount[]> MembershipAsync(ManagedGroup group, CancellationToken ct) {
		var byName = new Dictionary<string, GroupAccount>(StringComparer.OrdinalIgnoreCase);
		// The ingroup=false pages are intentionally required even though they normally
		// contain no members.  They fail closed when DSM removes the non-member listing
		// contract, while deduplication keeps these builtin accounts from appearing twice.
		foreach (bool inGroup in new[] { true, false }) {
			var users = Rows(await Call(MembersApi, "list",
				new() { ["group"] = group.Name, ["ingroup"] = inGroup ? "true" : "false" }, ct), "users");
			foreach (var row in users.EnumerateArray()) {
				string name = Required(row, "name");
				// A repeated name throws when it repeats within the member pass or when both
				// copies come from the non-member pass. A non-member row naming someone already
				// listed as a member is skipped, and the member entry is kept.
				if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl) ||
					!byName.TryAdd(name, new(name, inGroup)) && (inGroup || !byName[name].IsMember)) throw Invalid();
			}
		}
		// Keys are case-insensitive, so names differing only in case cannot both appear.
		return [.. byName.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)];
	}

	/// <summary>
	/// Changes exactly one account, then verifies that the group still exists and that
	/// this account is now in the requested member state.
	/// </summary>
	public async Task<bool> ChangeMembershipAsync(ManagedGroup group, GroupAccount original,
		string currentUser, CancellationToken ct) {
		if (!CanChangeMembership(group, original.Name, currentUser)) throw new InvalidOperationException(T("ProtectedMember"));
		// The current record must equal original field by field. If the account has vanished, the
		// lookup returns null and the check fails.
		if (!await GroupExistsAsync(group, ct) ||
			await SingleMembershipAsync(group, original.Name, ct) != original) Changed();
		var account = JsonSerializer.Serialize(new[] { original.Name });
		// Toggles membership: a member is sent in remove_member and a non-member in add_member,
		// with the other list empty. For example, (alice, true) sends remove ["alice"] and must
		// verify as (alice, false).
		return await ApplyOnceAsync(() => Call(MembersApi, "change", new() {
			["group"] = group.Name,
			["add_member"] = original.IsMember ? "[]" : account,
			["remove_member"] = original.IsMember ? account : "[]"
		}, ct), async () => await GroupExistsAsync(group, ct) &&
			await SingleMembershipAsync(group, original.Name, ct) == (original with { IsMember = !original.IsMember }), ct);
	}

	/// <summary>Strict parser for a share permission row; null when the flags form no known right.</summary>
	internal static ShareRight? ReadRight(JsonElement row) {
		// Any value that is not a JSON true or false reads as null, so a missing flag never
		// matches a combination below.
		bool? Read(string key) => Json.Child(row, key).ValueKind switch {
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => null
		};
		var custom = Read("is_custom");
		// Rows go further only when is_custom is explicitly false. If it is true the right is
		// Custom; if it is missing or not a boolean the result is null.
		if (custom != false) return custom == true ? ShareRight.Custom : null;
		var readOnly = Read("is_readonly");
		var writable = Read("is_writable");
		var deny = Read("is_deny");
		// Exactly one of the four flag combinations is accepted. For example, readonly true with
		// writable true gives null, and the caller turns that into InvalidDataException.
		if (readOnly == true && writable == false && deny == false) return ShareRight.ReadOnly;
		if (readOnly == false && writable == true && deny == false) return ShareRight.ReadWrite;
		if (readOnly == false && writable == false && deny == true) return ShareRight.Deny;
		if (readOnly == false && writable == false && deny == false) return ShareRight.Unassigned;
		return null;
	}

	public async Task<ManagedShare[]> SharesAsync(CancellationToken ct) {
		var data = await Call(SharesApi, "list", new(), ct);
		var rows = Rows(data, "shares");
		if (Number(data, "total") != rows.GetArrayLength()) throw Invalid();
		var shares = rows.EnumerateArray().Select(row => new ManagedShare(
			Required(row, "name"), Json.Text(row, "vol_path"), Json.Text(row, "uuid"))).ToArray();
		// Share names must be unique ignoring case.
		if (shares.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != shares.Length) throw Invalid();
		return shares;
	}

	/// <summary>
	/// Reads every unique normal storage volume visible through share and storage APIs.
	/// Shares are mandatory.  Storage is optional; its DSM errors 102 to 105 are tolerated
	/// when the shares already yield at least one volume.
	/// </summary>
	public async Task<string[]> VolumesAsync(CancellationToken ct) {
		// Share volumes that fail IsVolume are dropped.
		var volumes = (await SharesAsync(ct)).Select(s => s.Volume).Where(IsVolume)
			.ToHashSet(StringComparer.Ordinal);
		// Storage is queried only when supported, so its absence never raises
		// NotSupportedException here.
		if (api.Supports(StorageApi, 1)) {
			try {
				var loaded = await Call(StorageApi, "load_info", new(), ct);
				foreach (JsonElement row in Rows(loaded, "volumes").EnumerateArray()) {
					// Takes the first candidate key whose value passes IsVolume; a row with none
					// is skipped.
					string? path = new[] { "vol_path", "volume_path", "mount_point", "path" }
						.Select(key => Json.Text(row, key)).FirstOrDefault(IsVolume);
					if (path != null) volumes.Add(path);
				}
			} catch (DsmException e) when (e.Code is >= 102 and <= 105 && volumes.Count > 0) {}
		}
		// Ordinal order puts "/volume10" before "/volume2".
		return [.. volumes.Order(StringComparer.Ordinal)];
	}

	public async Task<ManagedGroup[]> GroupsAsync(CancellationToken ct) {
		var data = await Call(GroupsApi, "list", new() {
			["type"] = "local", ["name_only"] = "false", ["offset"] = "0", ["limit"] = "-1"
		}, ct);
		var rows = Rows(data, "groups");
		// Requested as one unpaged list, so the reported total must equal the rows returned.
		if (Number(data, "total") != rows.GetArrayLength()) throw Invalid();
		var groups = rows.EnumerateArray().Select(row => new ManagedGroup(
			Required(row, "name"), Number(row, "gid"), Json.Text(row, "description"))).ToArray();
		if (groups.Select(g => g.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != groups.Length) throw Invalid();
		return groups;
	}

	/// <summary>
	/// Pages of 200, with the offset equal to the entries already read. For example, a total of 450
	/// takes offsets 0, 200 and 400.
	/// </summary>
	public async Task<ShareAssignment[]> AssignmentsAsync(ManagedShare share, SharePrincipal kind, CancellationToken ct) {
		var entries = new List<ShareAssignment>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		long? expectedTotal = null;
		do {
			var data = await Call(RightsApi, "list", new() {
			["name"] = JsonSerializer.Serialize(share.Name),
			["user_group_type"] = JsonSerializer.Serialize(Kind(kind)),
			["offset"] = entries.Count.ToString(CultureInfo.InvariantCulture),
			["limit"] = "200"
			}, ct);
			long total = Number(data, "total");
			JsonElement rules = Rows(data, "items");
			// Fails when the total changes between pages, when a page overshoots the total, or
			// when an empty page arrives before the total is reached. A total of 0 therefore needs
			// an empty first page and ends the loop.
			if (expectedTotal is long expected && expected != total ||
				entries.Count + rules.GetArrayLength() > total ||
				entries.Count < total && rules.GetArrayLength() == 0) throw Invalid();
			expectedTotal = total;
			foreach (var row in rules.EnumerateArray()) {
				string name = Required(row, "name");
				// Names must be unique ignoring case across all pages.
				if (!seen.Add(name)) throw Invalid();
				entries.Add(new(name, ReadRight(row) ?? throw Invalid()));
			}
		} while (entries.Count < expectedTotal);
		return [.. entries];
	}

	public async Task<bool> CreateShareAsync(string name, string volume, CancellationToken ct) {
		if (!ValidNewName(name, share: true)) throw new ArgumentException(T("NameInvalid"));
		if (!IsVolume(volume)) throw new ArgumentException(T("VolumeInvalid"));
		// The volume must be listed now; otherwise the call throws Changed.
		if (!(await VolumesAsync(ct)).Contains(volume, StringComparer.Ordinal)) Changed();
		if ((await SharesAsync(ct)).Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
			throw new InvalidOperationException(T("Exists"));
		// Creates an unencrypted share with the recycle bin on and limited to admins.
		var info = new { name, vol_path = volume, encryption = 0, enable_recycle_bin = true, recycle_bin_admin_only = true };
		return await ApplyOnceAsync(() => Call(SharesApi, "create", new() {
			["name"] = JsonSerializer.Serialize(name), ["shareinfo"] = JsonSerializer.Serialize(info)
		}, ct), async () => {
			// Verification requires the exact name and volume, a non-empty uuid, encryption
			// reported as 0 or false, and both recycle-bin flags true.
			var share = await Call(SharesApi, "get", new() {
				["name"] = JsonSerializer.Serialize(name), ["additional"] = "[\"encryption\",\"recyclebin\"]"
			}, ct);
			return Json.Text(share, "name") == name && Json.Text(share, "vol_path") == volume &&
				Json.Text(share, "uuid").Length > 0 && (Json.Number(share, "encryption") is 0 ||
				Json.Child(share, "encryption").ValueKind == JsonValueKind.False) &&
				ExtrasReader.Boolean(share, "enable_recycle_bin") == true &&
				ExtrasReader.Boolean(share, "recycle_bin_admin_only") == true;
		}, ct);
	}

	public async Task<bool> CreateGroupAsync(string name, CancellationToken ct) {
		if (!ValidNewName(name, share: false)) throw new ArgumentException(T("NameInvalid"));
		if ((await GroupsAsync(ct)).Any(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
			throw new InvalidOperationException(T("Exists"));
		// The name is sent as plain text, not JSON-encoded as share names are. Verification needs
		// an exact-case match, while the clash check ignores case.
		return await ApplyOnceAsync(() => Call(GroupsApi, "create", new() { ["name"] = name }, ct),
			async () => (await GroupsAsync(ct)).Any(g => g.Name == name), ct);
	}

	public async Task<bool> SetRightAsync(ManagedShare share, SharePrincipal kind, ShareAssignment before, ShareRight wanted, CancellationToken ct) {
		// Refuses a share with no uuid, Custom on either side, an undefined enum value, and any
		// request that changes nothing.
		if (share.Uuid.Length == 0 || before.Right == ShareRight.Custom || wanted == ShareRight.Custom || !Enum.IsDefined(wanted) || wanted == before.Right) Changed();
		if (!await ShareExistsAsync(share, ct) ||
			await SingleAssignmentAsync(share, kind, before.Name, ct) != before) Changed();
		// Unassigned sends all three flags false.
		var entry = new { name = before.Name, is_readonly = wanted == ShareRight.ReadOnly,
			is_writable = wanted == ShareRight.ReadWrite, is_deny = wanted == ShareRight.Deny };
		return await ApplyOnceAsync(() => Call(RightsApi, "set", new() {
			["name"] = JsonSerializer.Serialize(share.Name),
			["user_group_type"] = JsonSerializer.Serialize(Kind(kind)),
			["permissions"] = JsonSerializer.Serialize(new[] { entry })
		}, ct), async () => await ShareExistsAsync(share, ct) &&
			await SingleAssignmentAsync(share, kind, before.Name, ct) is { } after && after.Right == wanted, ct);
	}

	private Task<JsonElement> Call(string endpoint, string method, Dictionary<string, string> args, CancellationToken ct) {
		ct.ThrowIfCancellationRequested();
		if (!api.Supports(endpoint, 1)) throw new NotSupportedException(T("Unsupported"));
		return api.RequestAsync(endpoint, method, 1, args, ct);
	}

	/// <summary>Applies the shared-folder UI's stricter local validation.</summary>
	public static bool ValidNewName(string name, bool share) {
		if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name[0] == '-' ||
			name is "." or ".." || name.EnumerateRunes().Count() > 32 ||
			name.Any(ch => char.IsControl(ch) || "!\"#%&'()*+,/:;<=>?@[\\]^{|}~".Contains(ch))) return false;
		int dollar = name.IndexOf('$');
		// '$' is allowed only in share names and only as the last character: "data$" passes,
		// "da$ta" and a group named "x$" fail. A backtick is rejected for shares but allowed for
		// groups.
		if (dollar >= 0 && (!share || dollar != name.Length - 1)) return false;
		return !share || !name.Contains('`');
	}

	private static string Required(JsonElement row, string field) {
		var value = Json.Child(row, field);
		return value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : throw Invalid();
	}

	/// <summary>
	/// The value must be an integer that fits in a long and is not negative, so 1.5 or -1 fails.
	/// </summary>
	private static long Number(JsonElement row, string field) {
		var value = Json.Child(row, field);
		return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number) && number >= 0 ? number : throw Invalid();
	}

	private static JsonElement Rows(JsonElement data, string field) {
		var value = Json.Child(data, field);
		return value.ValueKind == JsonValueKind.Array ? value : throw Invalid();
	}

	/// <summary>
	/// Accepts "/volume" followed only by ASCII digits, the first not 0. "/volume1" and "/volume12"
	/// pass; "/volume", "/volume0", "/volume01" and "/volume1/x" fail.
	/// </summary>
	private static bool IsVolume(string path) =>
		path.StartsWith("/volume", StringComparison.Ordinal) && path.Length > 7 && path[7] != '0' && path[7..].All(char.IsAsciiDigit);


	/// <summary>
	/// Runs a DSM mutation once.  Write responses are not safely blindly retried, but
	/// some NAS/session conditions can report a failure after the setting was committed.
	/// A caller-requested cancellation is never masked as an apply failure.
	/// </summary>
	private static async Task<bool> ApplyOnceAsync(Func<Task<JsonElement>> send,
		Func<Task<bool>> verify, CancellationToken ct) {
		// A DsmException with code 0 skips this filter and is handled like a transport failure by
		// the next one.
		try { await send(); } catch (DsmException e) when (e.Code != 0) {
			// A well-defined DSM error proves that no write was accepted.
			throw;
		} catch (Exception e) when (!ct.IsCancellationRequested && Expected(e)) { }
		// The verifier's answer is the result, so true means the re-read state matches, even when
		// sending appeared to fail. Unexpected exceptions, or any exception after cancellation,
		// propagate.
		try { return await verify(); } catch (Exception e) when (!ct.IsCancellationRequested && Expected(e)) { return false; }
	}

	/// <summary>
	/// InvalidOperationException and NotSupportedException are listed so a verifier hitting a
	/// duplicate match in SingleOrDefault, or a withdrawn endpoint, yields false.
	/// </summary>
	private static bool Expected(Exception e) => e is DsmException or HttpRequestException or IOException or
		InvalidDataException or OperationCanceledException or JsonException or InvalidOperationException or NotSupportedException;
	/// <summary>
	/// Always throws; callers use it as a statement.
	/// </summary>
	private static void Changed() { throw new InvalidOperationException(T("Changed")); }
	private static string T(string key) => ShareManagementText.Get(key, null);
	/// <summary>
	/// Returns rather than throws, so callers write throw Invalid().
	/// </summary>
	private static InvalidDataException Invalid() => new(T("InvalidData"));

	private string Kind(SharePrincipal kind) => kind switch {
		SharePrincipal.Group => "local_group",
		SharePrincipal.User => "local_user",
		_ => throw new ArgumentOutOfRangeException(nameof(kind))
	};

	private async Task<bool> GroupExistsAsync(ManagedGroup group, CancellationToken ct) =>
		(await GroupsAsync(ct)).Any(g => g.Name == group.Name && g.Id == group.Id);

	/// <summary>
	/// The name match is exact and case-sensitive; null means the account is absent.
	/// </summary>
	private async Task<GroupAccount?> SingleMembershipAsync(ManagedGroup group, string name, CancellationToken ct) =>
		(await MembershipAsync(group, ct)).SingleOrDefault(a => a.Name == name);

	/// <summary>
	/// Uses record equality, so a share whose volume or uuid has changed counts as missing.
	/// </summary>
	private async Task<bool> ShareExistsAsync(ManagedShare share, CancellationToken ct) =>
		(await SharesAsync(ct)).Contains(share);

	private async Task<ShareAssignment?> SingleAssignmentAsync(ManagedShare share, SharePrincipal kind, string name, CancellationToken ct) =>
		(await AssignmentsAsync(share, kind, ct)).SingleOrDefault(p => p.Name == name);
}

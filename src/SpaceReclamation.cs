/*
 * Reads DSM's space-reclaim status and schedule together and turns them into one SpaceReclaimInfo,
 * leaving any field null when it fails its checks.
 */
using System.Globalization;
using System.Text.Json;

namespace NasDesk;

internal sealed record SpaceReclaimInfo(bool Running, bool Delayed, long? PendingSubvolumes,
    DateTimeOffset? DelayedUntil, int? ScheduledHours, string State);

internal static class SpaceReclamation
{
    internal static async Task<SpaceReclaimInfo> ReadAsync(IDsmOperations client, CancellationToken ct)
    {
        Task<JsonElement> status = client.RequestAsync("SYNO.Storage.CGI.SpaceReclaim", "get_space_reclaim_status", 1, [], ct);
        Task<JsonElement> schedule = client.RequestAsync("SYNO.Storage.CGI.SpaceReclaim", "get_space_reclaim_schedule", 1, [], ct);
        // Both requests have already started, so they run at the same time; WhenAll surfaces a
        // failure from either one before any result is read.
        await Task.WhenAll(status, schedule).ConfigureAwait(false);
        return Parse(await status.ConfigureAwait(false), await schedule.ConfigureAwait(false));
    }

    internal static SpaceReclaimInfo Parse(JsonElement status, JsonElement schedule)
    {
        string raw = Json.Text(status, "state");
        // A state that is empty, longer than 64 characters or holds control characters becomes
        // null, which makes both Running and Delayed false.
        string state = raw is { Length: > 0 and <= 64 } && !raw.Any(char.IsControl) ? raw : null;
        string table = Json.Text(schedule, "schedule_table");
        // Only a string of exactly 168 '0'/'1' characters is accepted; ten '1's give 10, and
        // anything else gives null.
        int? hours = table.Length == 168 && table.All(c => c is '0' or '1') ? table.Count(c => c == '1') : null;
        long? remaining = Nonnegative(status, "num_subvolume_remain");
        long? delayEnd = Nonnegative(status, "delay_end_time");
        const long decemberThirtyOne9999Utc = 253402300799;
        // FromUnixTimeSeconds throws past this bound, and the time is kept only while the state is
        // "delay".
        DateTimeOffset? until = state == "delay" && delayEnd is > 0 and <= decemberThirtyOne9999Utc ? DateTimeOffset.FromUnixTimeSeconds(delayEnd.Value) : null;
        return new(state == "running", state == "delay", remaining, until, hours, state);
    }

    // Only [0, Int64.Max] is a valid count or Unix time.
    private static long? Nonnegative(JsonElement source, string field) =>
        long.TryParse(Json.Text(source, field), NumberStyles.None, CultureInfo.InvariantCulture, out long value) ? value : null;
}

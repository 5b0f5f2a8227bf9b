/*
 * Keeps a persisted list of pending container restarts in settings. Each entry is keyed by
 * address, the current fingerprint, account and container id. Reserve records the container's
 * known start time, Get finds the entry later and Release removes it. Both writes go through Save,
 * which restores the previous list if persisting fails, so the in-memory list does not drift from
 * the saved one.
 */
namespace NasDesk;

/// <summary>The small amount of state needed to wait for one confirmed container restart across
/// a DSM reboot without trusting a restarted Docker API to remember its own start time.</summary>
public sealed record ContainerRestartReceipt(string Address, string Fingerprint, string Account,
    string Id, DateTimeOffset Started)
{
    /// <summary>
    /// All four keys must match, and the fingerprint is read from settings, so receipts made under
    /// another fingerprint are not found; null entries are skipped.
    /// </summary>
    public static ContainerRestartReceipt? Get(Settings settings, Uri address, string user, string id)
        => settings.PendingContainerRestarts.FirstOrDefault(receipt => receipt is not null
            && receipt.Address == address.AbsoluteUri && receipt.Fingerprint == settings.Fingerprint
            && receipt.Account == user && receipt.Id == id);

    public static void Reserve(Settings settings, Uri address, string user, AdministrationRow row)
    {
        // Refuses when the start time is unknown or a receipt already exists for the same key, so
        // there is at most one receipt per container.
        if (row.Started is not { } started || Get(settings, address, user, row.Id) is not null)
            throw new InvalidOperationException(UiText.Get("Ops.RestartUnknown"));
        Save(settings, [.. settings.PendingContainerRestarts,
            new(address.AbsoluteUri, settings.Fingerprint, user, row.Id, started)]);
    }

    /// <summary>
    /// Removes entries by record value equality, so every entry equal to the receipt goes,
    /// duplicates included.
    /// </summary>
    public static void Release(Settings settings, ContainerRestartReceipt receipt)
        => Save(settings, [.. settings.PendingContainerRestarts.Where(item => item != receipt)]);

    private static void Save(Settings settings, ContainerRestartReceipt[] next)
    {
        var previous = settings.PendingContainerRestarts;
        settings.PendingContainerRestarts = next;
        try { settings.Save(); }
        catch { settings.PendingContainerRestarts = previous; throw; }
    }
}

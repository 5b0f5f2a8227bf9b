/*
 * Defines the built-in dashboard cards with localized titles and descriptions. It also turns a
 * stored selection into a list of known card ids, keeping the stored order. Get uses the explicit
 * DashboardCards list when one is present and otherwise falls back to six boolean flags.
 */
namespace NasDesk;

/// <summary>One normalized editor and dashboard model for the built-in cards.</summary>
public static class DashboardLayout
{
    /// <summary>
    /// Id is the value stored in settings; Normalize keeps the caller's order, not the order of
    /// this array.
    /// </summary>
    public static readonly (string Id, string Title, string Description)[] Cards =
    [
        ("health", DesktopText.Get("DashboardHome.NasOverview"),
         DesktopText.Get("DashboardHome.OverviewDescription")),
        ("cpu", DesktopText.Get("DashboardHome.Processor"), DesktopText.Get("DashboardHome.ProcessorDescription")),
        ("memory", DesktopText.Get("DashboardHome.Memory"), DesktopText.Get("DashboardHome.MemoryDescription")),
        ("network", DesktopText.Get("DashboardHome.Network"), DesktopText.Get("DashboardHome.NetworkDescription")),
        ("storage", DesktopText.Get("DashboardHome.Storage"), DesktopText.Get("DashboardHome.StorageDescription")),
        ("updates", DesktopText.Get("DashboardHome.Updates"), DesktopText.Get("DashboardHome.UpdatesDescription")),
        ("disks", DesktopText.Get("DashboardHome.DriveHealth"), DesktopText.Get("DashboardHome.DriveHealthDescription")),
        ("services", DesktopText.Get("DashboardHome.DsmServices"),
         DesktopText.Get("DashboardHome.DsmServicesDescription")),
        ("packages", DesktopText.Get("DashboardHome.Packages"),
         DesktopText.Get("DashboardHome.PackagesDescription"))
    ];

    /// <summary>
    /// Drops unknown ids and empty strings and keeps the first occurrence of each, so
    /// ["cpu","x","cpu","health"] becomes ["cpu","health"].
    /// </summary>
    public static string[] Normalize(IEnumerable<string> ids)
        => ids.Where(id => Cards.Any(c => c.Id == id)).Distinct().ToArray();

    /// <summary>
    /// Only a null DashboardCards falls back to the flags, and an empty list stays empty. Each
    /// cleared flag yields "", which Normalize removes, and the disks, services and packages cards
    /// cannot be selected through the flags.
    /// </summary>
    public static string[] Get(Settings s) => Normalize(s.DashboardCards ?? [
        s.ShowOverview ? "health" : "", s.ShowCpu ? "cpu" : "", s.ShowMemory ? "memory" : "",
        s.ShowNetwork ? "network" : "", s.ShowStorage ? "storage" : "", s.ShowUpdates ? "updates" : ""]);
}

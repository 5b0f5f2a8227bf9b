using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>The dashboard's Packages tab: the DSM and package updates, each package's update button, and the installed packages.</summary>
public sealed class PackageBrowserView : ContentControl
{
    public void Update(ExtrasSnapshot? data, string error, bool stale, bool showPackages, bool showUpdates, bool canUpdate, double width, Action<PackageUpdate>? update)
    {
        StackPanel root = new();
        // The update action is passed only when updating is allowed and the data is not stale.
        // Otherwise the update buttons get no action.
        if (showUpdates) root.Children.Add(DashboardView.Updates(data, error, stale, canUpdate && !stale ? update : null));
        // Packages need a snapshot. When neither section shows, one status line shows the error,
        // or the waiting text if there is no error.
        if (showPackages && data is not null)
        {
            root.Children.Add(Studio.Heading(MonitoringText.Get("Packages")));
            root.Children.Add(Studio.TileGrid(data.AllPackages.Select(package => Studio.Card(new StackPanel
            {
                Children =
                {
                    Theme.Label(package.Name, 14),
                    Theme.Label(package.Version + " · " + PackageState.Display(package.State), 11, Theme.Muted),
                    Theme.Label(package.Available.Length > 0 ? "→ " + package.Available : "", 11, Theme.Warning),
                },
            }, 14)), width, 220, 4));
        }
        else if (!showUpdates) root.Children.Add(Theme.Label(error.Length > 0 ? error : MonitoringText.Get("AwaitingDsm"), 12, Theme.Muted));
        // The whole view is rebuilt and replaced on every call. No control is kept between
        // updates.
        Content = root;
    }
}

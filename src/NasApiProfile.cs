/*
 * An expander that shows, for each API in a fixed list, what the current client has seen for its
 * session: the latest error, otherwise the latest successful reply, otherwise the advertised
 * version range or a not-advertised note, plus any verified change. SetSource tracks both the
 * client and its session, and any change collapses the expander and clears it. Entries are built
 * only when the expander opens, and again when SetSource is called while it is open.
 */
using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>Displays the observed API replies for the active NAS session.</summary>
internal sealed class NasApiProfile : Expander
{
    /// <summary>
    /// Display order follows this list.
    /// </summary>
    private static readonly string[] ProfileApis =
    [
        "SYNO.FileStation.Favorite", "SYNO.FileStation.Compress", "SYNO.FileStation.Extract",
        "SYNO.FileStation.BackgroundTask", "SYNO.Backup.Task", "SYNO.Core.ExternalDevice.UPS",
        "SYNO.Docker.Container", "SYNO.Docker.Project", "SYNO.Core.TaskScheduler", "SYNO.DownloadStation.Task",
        "SYNO.Virtualization.API.Guest", "SYNO.Virtualization.API.Guest.Action",
        "SYNO.SurveillanceStation.Camera", "SYNO.SurveillanceStation.Recording",
        "SYNO.Cal.Event", "SYNO.SynologyDrive.TeamFolders", "SYNO.Core.Share", "SYNO.Core.Group"
    ];
    private DsmClient? source;
    private Session? session;
    private readonly StackPanel entries = new();

    public NasApiProfile()
    {
        SetResourceReference(StyleProperty, typeof(Expander));
        Header = UiText.Get("Ops.Profile");
        Margin = new(0, 8, 0, 0);
        Content = entries;
        Expanded += (_, _) => RenderEntries();
    }

    internal void SetSource(DsmClient? client)
    {
        // Both checks compare by reference, so a new session on the same client resets the view
        // too.
        if (!ReferenceEquals(source, client) || !ReferenceEquals(session, client?.Session))
        {
            IsExpanded = false;
            entries.Children.Clear();
            source = client;
            session = client?.Session;
        }
        // Hidden whenever there is no session.
        Visibility = session == null ? Visibility.Collapsed : Visibility.Visible;
        if (IsExpanded) RenderEntries();
    }

    private void RenderEntries()
    {
        entries.Children.Clear();
        // Renders nothing if the client's session has changed since SetSource captured it.
        if (source is null || source.Session is null || !ReferenceEquals(session, source.Session)) return;
        entries.Children.Add(Theme.Label(UiText.Get("Ops.ProfileHelp"), 12, Theme.Muted));
        foreach (string api in ProfileApis)
        {
            ApiProfile profile = source.ProfileFor(api);
            // An error reply takes precedence over a successful one, which takes precedence over
            // the advertised range.
            string text = profile.LatestReply is { ErrorCode: { } denial } reply
                ? UiText.Format("Ops.ProfileError", reply.Method, denial, reply.Time.LocalDateTime.ToShortTimeString())
                : profile.LatestReply is { } successful
                    ? UiText.Format("Ops.ProfileReply", successful.Method, successful.Time.LocalDateTime.ToShortTimeString())
                    : profile.Advertised
                        ? UiText.Format("Ops.ProfileVersions", profile.Minimum, profile.Maximum)
                        : UiText.Get("Ops.NotAdvertised");
            entries.Children.Add(Theme.Label(api, 12));
            entries.Children.Add(Theme.Label(text, 12, Theme.Muted));
            // A verified change is listed in addition to the reply line.
            if (profile.VerifiedChange is { } verified)
                entries.Children.Add(Theme.Label(UiText.Format("Ops.VerifiedChange", verified.Method,
                    verified.Time.LocalDateTime.ToShortTimeString()), 12, Theme.Success));
        }
    }
}

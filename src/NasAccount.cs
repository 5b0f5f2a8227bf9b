namespace NasDesk;

/// <summary>
/// A saved login: location, account, certificate identity, and remembered services.
/// </summary>
/// <remarks>
/// Switching profiles replaces all account-bound settings, including local sharing,
/// so data from one NAS or user is never used after changing the login.
/// </remarks>
public sealed record NasAccount(string Address, string User, string Fingerprint)
{
    public bool RememberSession { get; init; } = true;
    public string ProtectedSession { get; init; } = "";
    public string LocalShareMappings { get; init; } = "";
    public string LocalShareAddress { get; init; } = "";
    public string LocalFileHost { get; init; } = "";
    public string LocalFileHostAddress { get; init; } = "";
    public WidgetShortcut Shortcut { get; init; } = default;
    public PendingUpdate? PendingUpdate { get; init; }
    /// <summary>
    /// Defaults to empty so a record built without it never holds null.
    /// </summary>
    public string[] AnnouncedUpdates { get; init; } = [];

    /// <summary>
    /// Never written to disk; a live session outlives the process only if remembered through
    /// ProtectedSession.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Session? TemporarySession { get; init; }

    /// <summary>Text shown wherever this login is chosen.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => new Uri(Address).Authority + " · " + User;

    /// <summary>A saved update remains owned by the login that discovered it.</summary>
    public bool SameLogin(NasAccount other) =>
        Address == other.Address && User == other.User &&
        string.Equals(Fingerprint, other.Fingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>A remembered or current verified session valid for this account.</summary>
    public Session? GetSession()
    {
        // The in-memory session takes precedence over the remembered one.
        Session? session = TemporarySession ??
            (RememberSession ? Settings.UnprotectSession(ProtectedSession) : null);
        // Only a session issued for this exact address and user is returned; a stored or temporary
        // one from another login yields null.
        return session?.Address == Address && session.User == User ? session : null;
    }

    /// <summary>Captures the current settings without storing the password.</summary>
    public static NasAccount Capture(Settings s, Session? live = null) => new(
        s.Address, s.User, s.Fingerprint)
    {
        RememberSession = s.RememberSession,
        ProtectedSession = s.RememberSession ? s.ProtectedSession : "",
        TemporarySession = live?.Address == s.Address && live.User == s.User ? live : null,
        LocalShareAddress = s.LocalShareAddress,
        LocalShareMappings = s.LocalShareMappings,
        LocalFileHost = s.LocalFileHost,
        LocalFileHostAddress = s.LocalFileHostAddress,
        Shortcut = s.Shortcut,
        PendingUpdate = s.PendingUpdate,
        AnnouncedUpdates = s.AnnouncedUpdates
    };

    /// <summary>Whether the address, user, and certificate fingerprint are well formed.</summary>
    public bool IsValid() =>
        Uri.TryCreate(Address, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 &&
        uri.AbsolutePath == "/" && uri.Fragment.Length == 0 && uri.Query.Length == 0 &&
        uri.AbsoluteUri == Address && !string.IsNullOrWhiteSpace(User) &&
        Fingerprint is { Length: 64 } && Fingerprint.All(char.IsAsciiHexDigit);

    /// <summary>Restores a saved login into the current settings.</summary>
    internal void Apply(Settings s)
    {
        // Add any new account-bound field here and in Capture, or it carries over across profile
        // switches.
        s.Address = Address;
        s.User = User;
        s.Fingerprint = Fingerprint;
        s.RememberSession = RememberSession;
        // A protected session is kept only while RememberSession is set, so turning it off drops
        // the stored session.
        s.ProtectedSession = RememberSession ? ProtectedSession : "";
        s.LocalFileHost = LocalFileHost;
        s.LocalFileHostAddress = LocalFileHostAddress;
        s.LocalShareAddress = LocalShareAddress;
        s.LocalShareMappings = LocalShareMappings;
        s.Shortcut = Shortcut;
        s.PendingUpdate = PendingUpdate;
        // A JSON null overrides the empty-array default, so null is normalized here.
        s.AnnouncedUpdates = AnnouncedUpdates ?? [];
    }
}

namespace NasDesk;

/// <summary>
/// Ties a file operation to the client and view state it was started from: once that state has moved on
/// (another session, folder or NAS), <see cref="IsCurrent"/> turns false and every call through
/// <see cref="Operations"/> is refused.
/// </summary>
public sealed class FileOperationBinding
{
    private readonly Func<bool> current;

    public FileOperationBinding(DsmClient client, Func<bool> current)
    {
        Client = client;
        this.current = current;
        // SessionOperations is given RequireCurrent as its check, so each call made through a
        // stale binding is refused.
        Operations = new SessionOperations(client, RequireCurrent);
    }

    public DsmClient Client { get; }

    /// <summary>The DSM calls of this binding; each one checks before and after that it is still current.</summary>
    public IDsmOperations Operations { get; }

    public bool IsCurrent => current();

    public void RequireCurrent()
    {
        // The state is read again on each call, so a binding can go stale between two calls.
        if (!IsCurrent) throw new InvalidOperationException(FileToolsText.Get("SessionChanged"));
    }
}

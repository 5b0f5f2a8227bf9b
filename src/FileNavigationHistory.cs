namespace NasDesk;

/// <summary>The file browser's back and forward list; it starts at the shared folders ("/").</summary>
internal sealed class FileNavigationHistory
{
    private readonly List<string> entries = ["/"];
    private int index;

    public string? BackTarget => index > 0 ? entries[index - 1] : null;

    public string? ForwardTarget => index + 1 < entries.Count ? entries[index + 1] : null;

    public void Reset()
    {
        entries.RemoveRange(1, entries.Count - 1);
        entries[0] = "/";
        index = 0;
    }

    /// <summary>Records a shown folder: direction −1 or +1 when it was reached by Back or Forward, 0 for a new visit.</summary>
    public void Commit(string path, int direction)
    {
        // A Back or Forward that lands on the expected neighbour only moves the cursor; any other
        // outcome, such as a failed or redirected load, is recorded as a new visit.
        if (direction != 0 && (direction < 0 ? BackTarget : ForwardTarget) == path)
        {
            index += direction;
            return;
        }
        if (entries[index] == path) return;
        // A new visit drops every forward entry, so Forward is empty afterwards.
        entries.RemoveRange(index + 1, entries.Count - index - 1);
        entries.Add(path);
        index++;
    }
}

namespace NasDesk;

/// <summary>Bytes moved so far, out of an optional total.</summary>
public sealed record TransferProgress(long Bytes, long? Total)
{
    /// <summary>
    /// A null, zero or negative total shows only the bytes moved.
    /// </summary>
    public string Text => Display.Bytes(Bytes) + (Total is > 0 ? " / " + Display.Bytes(Total) : "");
}

using System.IO;

namespace NasDesk;

/// <summary>One file or folder on the NAS, as FileStation lists it.</summary>
public sealed record NasFile(string Name, string Path, bool IsDirectory, long? Size, DateTimeOffset? Modified)
{
    public DateTimeOffset? Created { get; init; }
    public DateTimeOffset? Accessed { get; init; }
    public DateTimeOffset? MetadataChanged { get; init; }
    public DirectorySizeState DirectorySizeState { get; init; }

    /// <summary>The type column: a file's extension in capitals; folders have none and sort first.</summary>
    public string Kind => IsDirectory ? "" : System.IO.Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();
}

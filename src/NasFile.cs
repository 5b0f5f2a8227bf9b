using System.Globalization;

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

    // Bound from the browser's grid and its templates.
    public bool IsImage => !IsDirectory && ImagePreview.CanOpen(Path);
    /// <summary>
    /// Only a folder whose size is still null asks to be measured. A file with no size just shows a
    /// blank.
    /// </summary>
    public bool NeedsDirectorySize => IsDirectory && Size is null;
    public bool IsMeasuringDirectory => DirectorySizeState == DirectorySizeState.Calculating;
    /// <summary>
    /// While measuring, the working word replaces any known size. A null size reads as blank, not
    /// as 0 bytes.
    /// </summary>
    public string SizeText => IsMeasuringDirectory ? FileToolsText.Get("Working") : Size is null ? "" : Display.Bytes(Size);
    public string ModifiedText => Text(Modified);
    public string CreatedText => Text(Created);
    public string AccessedText => Text(Accessed);
    public string MetadataChangedText => Text(MetadataChanged);

    /// <summary>
    /// A null time renders blank. "g" is the culture's short date plus short time, shown in the
    /// machine's local zone.
    /// </summary>
    private static string Text(DateTimeOffset? time) => time?.LocalDateTime.ToString("g", CultureInfo.CurrentCulture) ?? "";
}

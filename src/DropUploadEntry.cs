namespace NasDesk;

/// <summary>One dropped item to upload: its local path, the NAS folder it goes into, its name there, and whether it is a folder.</summary>
internal sealed record DropUploadEntry(string LocalPath, string Parent, string Name, bool IsDirectory);

namespace NasDesk;

/// <summary>What the compact shortcut window opens.</summary>
public enum ShortcutTarget { Overview, Folder, FileTools, Health, Modules, Packages, Administration }

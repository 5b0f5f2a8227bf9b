namespace NasDesk;

/// <summary>What can be done to a module item; the names are resource keys.</summary>
public enum NasModuleAction { Pause, Resume, Start, Shutdown }

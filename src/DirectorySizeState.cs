namespace NasDesk;

/// <summary>Where measuring a folder's size stands.</summary>
public enum DirectorySizeState { None, Calculating, TimedOut, Busy }

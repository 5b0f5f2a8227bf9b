namespace NasDesk;

/// <summary>The colour scheme the person chose.</summary>
public enum AppearanceMode { Light, Dark, System }

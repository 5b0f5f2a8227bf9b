namespace NasDesk;

/// <summary>How one part of a saved NAS's health reading ended.</summary>
public enum FleetHealthState { Ready, Waiting, Invalid, Unsupported, Denied, Failed, Unavailable }

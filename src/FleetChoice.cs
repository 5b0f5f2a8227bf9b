namespace NasDesk;

/// <summary>What the fleet window's person chose.</summary>
public enum FleetChoice { Add, SignIn, UseSaved }

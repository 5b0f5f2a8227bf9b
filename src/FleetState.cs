namespace NasDesk;

/// <summary>How a saved NAS answered its fleet reading.</summary>
public enum FleetState { Measured, NoResponse, Unreachable }

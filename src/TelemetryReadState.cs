namespace NasDesk;

/// <summary>How the last Pro telemetry read ended; Stale, the first, is also the state before any read.</summary>
public enum TelemetryReadState { Stale, Ready, SignIn, AccessDenied, FileUnavailable, TimedOut, InvalidFile, ReadFailed }

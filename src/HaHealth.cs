namespace NasDesk;

/// <summary>The health of a high-availability cluster or its heartbeat.</summary>
public enum HaHealth { Unknown, None, Healthy, Warning, Critical, Processing, Updating, Abnormal, Disconnected }

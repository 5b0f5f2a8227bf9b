namespace NasDesk;

/// <summary>How a backup started from NasBox stands.</summary>
public enum BackupRunState { Unknown, Running, Successful, Failed }

namespace NasDesk;

/// <summary>The pages of the health window; the numbers are the page indexes.</summary>
public enum HealthPage { History = 0, Backup = 1, Ups = 2, Forecast = 3 }

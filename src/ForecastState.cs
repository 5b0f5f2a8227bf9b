namespace NasDesk;

/// <summary>What a volume's storage history allows the forecast to say.</summary>
public enum ForecastState { NoIdentity, Stale, Reached, Collecting, NoGrowth, Uneven, BeyondHorizon, Due, Estimate }

namespace NasDesk;

/// <summary>A NAS service: on, off or unknown (null), its port, and why it is unknown.</summary>
public sealed record ServiceState(string Name, bool? Enabled, string Port, string Explanation)
{
    /// <summary>
    /// Unlike the positional members, this can be set after construction.
    /// </summary>
    public bool ControlSupported { get; set; }
}

namespace NasDesk;

/// <summary>The NAS modules, in tab order.</summary>
public enum NasModule { Downloads, Machines, Cameras, Recordings }

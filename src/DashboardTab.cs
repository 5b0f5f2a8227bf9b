namespace NasDesk;

/// <summary>The dashboard's tabs, in tab order.</summary>
public enum DashboardTab { Home, Resources, Ram, Dsm, Disks, Packages, Services }

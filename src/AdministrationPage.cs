namespace NasDesk;

/// <summary>The tabs of the administration window, in tab order.</summary>
public enum AdministrationPage { Containers, Projects, Schedule, Calendar, Drive }

namespace NasDesk;

/// <summary>How a call may affect what the person sees of the session.</summary>
public enum ClientInterference { Background }

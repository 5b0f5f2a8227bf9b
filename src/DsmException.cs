namespace NasDesk;

/// <summary>A DSM refusal (Code is DSM's error code) or a local one (Code 0).</summary>
public sealed class DsmException : Exception
{
    public DsmException(string message) : this(message, 0) { }
    public DsmException(string message, int code) : this(message, code, null) { }
    public DsmException(string message, int code, int? detail) : base(message)
    {
        Code = code;
        DetailCode = detail;
    }

    public int Code { get; }
    public int? DetailCode { get; }
    /// <summary>
    /// These codes count as a lost session; ExtrasReader lets such errors escape rather than
    /// recording them per read.
    /// </summary>
    public bool SessionExpired => Code is 106 or 107 or 119;
}

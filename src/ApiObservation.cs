using System.Net.Http;
using System.Net.Security;
using System.Text.Json;

namespace NasDesk;

public sealed record ApiObservation(string Method, DateTimeOffset Time, int? ErrorCode);

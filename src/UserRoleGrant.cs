using System.IO.Packaging;
using System.Net.Http;
using System.Net.Security;
using System.Text.Json;

namespace NasDesk;

internal sealed record UserRoleGrant(string RoleId, string? Group);

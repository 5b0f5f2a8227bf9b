/*
 * Holds a role id and an optional group for one user grant.
 */
namespace NasDesk;

internal sealed record UserRoleGrant(string RoleId, string? Group);

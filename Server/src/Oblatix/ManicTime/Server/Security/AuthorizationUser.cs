/*
 * Carries a user's id, server status, demo-admin flag and demo role for authorization.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public record AuthorizationUser(int UserId, ServerUserStatus Status, bool? IsDemoAdmin, int DemoUserRole);

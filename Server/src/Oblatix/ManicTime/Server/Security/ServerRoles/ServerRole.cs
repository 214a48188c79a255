/*
 * Defines the fixed server roles and the record for one role membership. Each role lists what its
 * members may do, plus a shorter list for members who are archived. Roles are looked up by id
 * through Get.
 */
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
    public static class DemoUserRole
    {
        /// <summary>
        /// This value equals Administrator's ServerRoleId.
        /// </summary>
        public const int Admin = 1;
    }

    /// <summary>
    /// The roles a user can hold on the server, each with its permissions and the permissions left
    /// to a member who is archived.
    /// </summary>
    public record ServerRole(int ServerRoleId, string Name, Operation[] Permissions, Operation[] PermissionsWhenMemberArchived)
    {
        /// <summary>
        /// Built once from the enum when the type loads, so a new Operation value joins
        /// Administrator's permissions without any change here.
        /// </summary>
        private static readonly Operation[] AllButModifyNotAllowed = Enum.GetValues<Operation>().Where(a => a != Operation.ModifyNotAllowed).ToArray();

        public static readonly ServerRole Administrator = new(1, "Administrator", AllButModifyNotAllowed, new[] { Operation.ViewTimelines });
        /// <summary>
        /// Unlike Administrator, this role holds every value, ModifyNotAllowed included.
        /// </summary>
        public static readonly ServerRole AnonymousAdmin = new(2, "AnonymousAdmin", Enum.GetValues<Operation>(), new[] { Operation.ViewTimelines, Operation.ModifyNotAllowed });
        public static readonly ServerRole AnonymousRegular = new(3, "AnonymousRegular", new[] { Operation.ModifyNotAllowed }, new[] { Operation.ModifyNotAllowed });

        public static readonly ServerRole[] All = { Administrator, AnonymousAdmin, AnonymousRegular };

        /// <summary>
        /// Single throws InvalidOperationException for any id other than 1, 2 or 3.
        /// </summary>
        public static ServerRole Get(int serverRoleId) => All.Single(a => a.ServerRoleId == serverRoleId);
    }

    public record ServerRoleMember(int Id, int ServerRoleId, int UserId);
}

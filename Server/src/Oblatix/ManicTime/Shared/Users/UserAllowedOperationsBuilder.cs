namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// Decides one operation on one user for the signed-in caller. Users of the server's own type
    /// ("ManicTime") have e-mail addresses and passwords kept here only while that is the
    /// authentication type; other users (e.g. "Windows") come from their directory.
    /// </summary>
    public class UserAllowedOperationsBuilder
    {
        private readonly string _authenticationType;
        private readonly int _currentUserId;
        private readonly bool _userCountBelowLicenseLimit;

        public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool userCountBelowLicenseLimit)
        {
            _authenticationType = authenticationType;
            _currentUserId = currentUserId;
            _userCountBelowLicenseLimit = userCountBelowLicenseLimit;
        }

        public bool IsAllowed(ServerUser user, ServerUserOperation operation)
        {
            if (user.Deleted)
                return false;

            var ownType = _authenticationType == "ManicTime" && user.UserType == "ManicTime";
            var self = user.UserId == _currentUserId;
            return operation switch
            {
                ServerUserOperation.Edit => true,
                ServerUserOperation.ChangeEmail => ownType,
                ServerUserOperation.ResetPassword => ownType && user.Status == ServerUserStatus.Active,
                ServerUserOperation.ResendInvitation => ownType && user.Status == ServerUserStatus.Locked,
                ServerUserOperation.Lock => ownType && !self && user.Status == ServerUserStatus.Active,
                ServerUserOperation.Archive => !self && user.Status != ServerUserStatus.Archived,
                ServerUserOperation.Unarchive => user.Status == ServerUserStatus.Archived && _userCountBelowLicenseLimit,
                ServerUserOperation.Delete => !self,
                _ => false
            };
        }
    }

    /// <summary>
    /// Lists every operation that <see cref="UserAllowedOperationsBuilder"/> allows on a user.
    /// </summary>
    public class UsersAllowedOperationsBuilder
    {
        private readonly UserAllowedOperationsBuilder _userBuilder;

        public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
        {
            _userBuilder = userBuilder;
        }

        public HashSet<ServerUserOperation> GetAllowedOperations(ServerUser user)
            => Enum.GetValues<ServerUserOperation>().Where(a => _userBuilder.IsAllowed(user, a)).ToHashSet();
    }
}

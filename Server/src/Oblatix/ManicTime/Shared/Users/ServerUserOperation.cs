namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// What a caller can do with a user on the users page.
    /// </summary>
    public enum ServerUserOperation
    {
        Edit,
        ChangeEmail,
        ResetPassword,
        ResendInvitation,
        Lock,
        Archive,
        Unarchive,
        Delete
    }
}

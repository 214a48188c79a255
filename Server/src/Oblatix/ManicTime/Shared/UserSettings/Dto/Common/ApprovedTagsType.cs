namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common
{
    /// <summary>
    /// How the tracker uses the tags approved on the server: offered as suggestions, or the only
    /// tags allowed.
    /// </summary>
    public enum ApprovedTagsType
    {
        Suggest,
        Enforce
    }
}

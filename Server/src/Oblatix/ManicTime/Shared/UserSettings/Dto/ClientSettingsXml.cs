/*
 * Plain classes that XmlSerializer maps to the tracker's settings XML, one class per section.
 * Element names come from the property names. XmlArrayItem sets the child element names inside
 * lists. The ShouldSerialize methods leave out optional values that have not been set.
 */
using System.Xml.Serialization;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto
{
    /// <summary>
    /// The XML settings file of the older desktop trackers, as the obsolete setup page hands it out.
    /// Absent elements leave the tracker's own defaults.
    /// </summary>
    public class ManicTimeSettings
    {
        public ManicTimeSettingsUpgrade Upgrade { get; set; }
        public ManicTimeSettingsGeneral General { get; set; }
        public ManicTimeSettingsTracking Tracking { get; set; }
        public ManicTimeSettingsScreenshots Screenshots { get; set; }
        public ManicTimeSettingsServer Server { get; set; }
    }

    public class ManicTimeSettingsUpgrade
    {
        /// <summary>
        /// Non-nullable bool and int properties are always written, false and 0 included, so every
        /// setting they hold is sent explicitly.
        /// </summary>
        public bool Check { get; set; }
    }

    public class ManicTimeSettingsGeneral
    {
        public string License { get; set; }
        public string DataDir { get; set; }
        public string DatabasePassword { get; set; }
        public bool ShowTrayIcon { get; set; }
        public bool ShowAwayView { get; set; }
        public bool AllowUserSettingsEdit { get; set; }
    }

    public class ManicTimeSettingsTracking
    {
        public bool AllowOffTheRecord { get; set; }
        public int AwayWhenInactiveFor { get; set; }
        public bool TrackPrivateBrowsing { get; set; }

        /// <summary>
        /// Written as a Schedule element holding one Day element per entry; the other lists follow
        /// the same pattern with Process, Website or Timeline.
        /// </summary>
        [XmlArrayItem("Day")]
        public ScheduleDay[] Schedule { get; set; }

        [XmlArrayItem("Process")]
        public string[] ProcessWhitelist { get; set; }

        [XmlArrayItem("Process")]
        public string[] ProcessBlacklist { get; set; }

        [XmlArrayItem("Website")]
        public string[] WebsiteWhitelist { get; set; }

        [XmlArrayItem("Website")]
        public string[] WebsiteBlacklist { get; set; }
    }

    public class ManicTimeSettingsScreenshots
    {
        public bool Enabled { get; set; }
    }

    public class ManicTimeSettingsServer
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool PublishScreenshots { get; set; }
        /// <summary>
        /// Nullable so an unset interval can be left out entirely instead of being written as 0.
        /// </summary>
        public int? SyncInterval { get; set; }
        public ApprovedTagsType? ApproveTagsType { get; set; }

        [XmlArrayItem("Timeline")]
        public TimelineSetting[] Timelines { get; set; }

        /// <summary>
        /// XmlSerializer calls a method named ShouldSerialize plus the property name to decide
        /// whether to write that element. Here a null SyncInterval is omitted.
        /// </summary>
        public bool ShouldSerializeSyncInterval() => SyncInterval.HasValue;

        public bool ShouldSerializeApproveTagsType() => ApproveTagsType.HasValue;
    }
}

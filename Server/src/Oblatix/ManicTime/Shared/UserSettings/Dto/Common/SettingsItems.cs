using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common
{
    /// <summary>
    /// One day of the tracking schedule: tracking is on from From to To ("hh:mm").
    /// </summary>
    public class ScheduleDay
    {
        /// <summary>0 = Sunday … 6 = Saturday.</summary>
        [XmlAttribute]
        public int Day { get; set; }

        [XmlAttribute]
        public string From { get; set; }

        [XmlAttribute]
        public string To { get; set; }
    }

    public class TimelineSetting
    {
        [XmlAttribute]
        public string SchemaName { get; set; }

        /// <summary>"server" when the timeline lives on the server; absent when only published.</summary>
        [XmlAttribute]
        public string Home { get; set; }
    }
}

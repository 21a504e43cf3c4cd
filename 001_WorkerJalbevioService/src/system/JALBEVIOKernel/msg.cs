/*
 * XML object model of the messages passed to and from the reader API, with msg as the root. Each
 * section is optional and a null one is not written, so a message holds just the sections that are
 * set, such as config, config_reply, restore, task_complete or devices.
 */
using System.Xml.Serialization;

namespace system.JALBEVIOKernel
{
    [XmlRoot("msg")]
    public class msg
    {
        public msgConfig config { get; set; }

        public msgConfig_reply config_reply { get; set; }

        public msgRestore restore { get; set; }

        public msgTask_complete task_complete { get; set; }

        /// <summary>
        /// Written as a devices element holding one device element per entry.
        /// </summary>
        [XmlArrayItem("device")]
        public msgDevice[] devices { get; set; }
    }

    public class msgConfig
    {
        public int app_id { get; set; }

        public int provider { get; set; }
    }

    public class msgConfig_reply
    {
        public string key { get; set; }
    }

    public class msgRestore
    {
        public msgRestoreCard card { get; set; }

        public string dump { get; set; }
    }

    public class msgRestoreCard
    {
        public uint chip_low { get; set; }

        /// <summary>
        /// XmlSerializer writes chip_low only when this flag is true, and sets the flag on reading
        /// when the element was present; the other Specified flags below do the same for their
        /// fields.
        /// </summary>
        [XmlIgnore]
        public bool chip_lowSpecified { get; set; }

        public sbyte network_id { get; set; }

        [XmlIgnore]
        public bool network_idSpecified { get; set; }

        public sbyte provider { get; set; }

        [XmlIgnore]
        public bool providerSpecified { get; set; }

        public uint sn { get; set; }

        [XmlIgnore]
        public bool snSpecified { get; set; }
    }

    public class msgTask_complete
    {
        public string type { get; set; }

        public int result { get; set; }

        public msgRestoreCard card { get; set; }

        public string dump { get; set; }
    }

    public class msgDevice
    {
        public string type { get; set; }

        public int result { get; set; }

        public string version { get; set; }
    }
}

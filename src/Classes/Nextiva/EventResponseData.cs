using System;
using System.Xml.Serialization;

namespace CloudPhoneSystems.Classes.Nextiva
{
    /// <summary>
    /// Event reply body; EventId maps to the element eventID.
    /// </summary>
    [Serializable()]
    [XmlRoot("EventResponse", Namespace = "http://schema.broadsoft.com/xsi")]
    public class EventResponseData
    {
        [XmlElement("eventID")]
        public string EventId { get; set; }
    }
}

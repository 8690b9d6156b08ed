/*
 * Defines the XML shape of a channel reply in the xsi namespace: a Channel root holding channelId
 * text and an integer expires.
 */
using System;
using System.Xml.Serialization;

namespace CloudPhoneSystems.Classes.Nextiva
{
    [Serializable()]
    [XmlRoot(ElementName = "Channel", Namespace = "http://schema.broadsoft.com/xsi", IsNullable = false)]
    [XmlType("Channel")]
    public class ChannelResponseData
    {
        [XmlElement("channelId")]
        public string ChannelId { get; set; }
        [XmlElement("expires")]
        public int Expires { get; set; }
    }
}

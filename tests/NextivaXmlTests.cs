/*
 * Checks the Nextiva XML types without a server: CallEventData reading an xsi:Event, and
 * XmlCustomSerializer writing a channel request and reading channel and event replies.
 */
using System.Xml.Linq;
using CloudPhoneSystems.Classes.Nextiva;
using Entities.CallCenter.Classes;
using Xunit;

namespace CloudPhoneSystems.Tests
{
    public class NextivaXmlTests
    {
        private static readonly XNamespace Xsi = "http://schema.broadsoft.com/xsi";

        /// <summary>
        /// Wraps event content in an xsi:Event root declaring the xsi namespace and xsi1 for XML
        /// Schema instance, which the eventData type attribute uses.
        /// </summary>
        private static CallEventData Event(string eventData) => new CallEventData(
            "<xsi:Event xmlns:xsi='http://schema.broadsoft.com/xsi' xmlns:xsi1='http://www.w3.org/2001/XMLSchema-instance'>"
            + eventData + "</xsi:Event>");

        /// <summary>
        /// The type attribute, xsi:CallReceivedEvent or xsi:CallOriginatedEvent, is what selects
        /// the direction asserted below.
        /// </summary>
        private static string EventData(string type) =>
            "<xsi:eventID>ev-1</xsi:eventID><xsi:eventData xsi1:type='xsi:" + type + "'><xsi:call><xsi:remoteParty>"
            + "<xsi:name>Ann Caller</xsi:name><xsi:address>tel:+15550111</xsi:address></xsi:remoteParty></xsi:call></xsi:eventData>";

        [Fact]
        public void CallEventDataReadsDirectionNumberAndName()
        {
            var received = Event(EventData("CallReceivedEvent"));
            Assert.Equal("ev-1", received.EventId);
            Assert.Equal(CallDirection.Inbound, received.CallDirection);
            // The address tel:+15550111 comes back as 15550111, digits only.
            Assert.Equal("15550111", received.PhoneNumber);
            Assert.Equal("Ann Caller", received.CallerName);

            Assert.Equal(CallDirection.Outbound, Event(EventData("CallOriginatedEvent")).CallDirection);

            // An event with no eventID or eventData gives Unknown and an empty id, not null.
            var empty = Event("");
            Assert.Equal(CallDirection.Unknown, empty.CallDirection);
            Assert.Equal("", empty.EventId);
        }

        [Fact]
        public void SerializerWritesRequestsAsUtf8AndReadsReplies()
        {
            var xml = XmlCustomSerializer.SerializeData(new CreateChannelRequest { ChannelSetId = "set-1", Priority = 1, Weight = 50, Expires = 5000 });
            // The request must start with an XML declaration naming utf-8.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
            var channel = XDocument.Parse(xml).Root;
            Assert.Equal(Xsi + "Channel", channel.Name);
            // Priority has no assert; only the set id, weight and expires elements are checked, in
            // the xsi namespace.
            Assert.Equal("set-1", (string)channel.Element(Xsi + "channelSetId"));
            Assert.Equal(50, (int)channel.Element(Xsi + "weight"));
            Assert.Equal(5000, (int)channel.Element(Xsi + "expires"));

            // Replies use the xsi namespace as default, and their lower camel case elements map to
            // the properties.
            var reply = XmlCustomSerializer.DeserializeData<ChannelResponseData>(
                "<Channel xmlns='http://schema.broadsoft.com/xsi'><channelId>c-1</channelId><expires>3600</expires></Channel>");
            Assert.Equal("c-1", reply.ChannelId);
            Assert.Equal(3600, reply.Expires);
            Assert.Equal("ev-1", XmlCustomSerializer.DeserializeData<EventResponseData>(
                "<EventResponse xmlns='http://schema.broadsoft.com/xsi'><eventID>ev-1</eventID></EventResponse>").EventId);
        }
    }
}

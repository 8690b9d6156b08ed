/*
 * Reads one call event XML document and exposes its parts as properties. The constructor parses
 * the text once and keeps the root. Each property then walks from that root through eventData,
 * call and remoteParty in the xsi namespace on every read, so nothing is cached between reads.
 * Absent elements give empty strings or Unknown, and PhoneNumber and CallerName read their values
 * from the children of RemotePartyElement.
 */
using System;
using System.Xml.Linq;

namespace CloudPhoneSystems.Classes.Nextiva
{
    public class CallEventData
    {
        private readonly XNamespace _xsiNamespace;
        private readonly XElement _rootNode;
        private readonly XNamespace _schemaInstanceNamespace;
        public CallEventData(string data)
        {
            var doc = XDocument.Parse(data);
            // Element names are matched within these namespaces, so an event whose elements lack
            // the xsi namespace finds nothing and falls through to the empty or Unknown results.
            _xsiNamespace = "http://schema.broadsoft.com/xsi";
            _schemaInstanceNamespace = "http://www.w3.org/2001/XMLSchema-instance";
            _rootNode = doc.Root;
        }

        /// <summary>
        /// Value is the text of the root and of all its descendants joined together, not its
        /// markup.
        /// </summary>
        public string XML => _rootNode.Value;

        public string EventId
        {
            get
            {
                // Looks only at direct children of the root; an absent eventID gives an empty
                // string.
                var eventIdElement = _rootNode.Element(_xsiNamespace + "eventID");
                if (eventIdElement != null)
                    return eventIdElement.Value;
                return string.Empty;
            }
        }

        public Entities.CallCenter.Classes.CallDirection CallDirection
        {
            get
            {
                var eventDataElement = _rootNode.Element(_xsiNamespace + "eventData");
                if (eventDataElement != null)
                {
                    var typeAttribute = eventDataElement.Attribute(_schemaInstanceNamespace + "type");
                    if (typeAttribute == null)
                    {
                        return Entities.CallCenter.Classes.CallDirection.Unknown;
                    }
                    var typeValue = typeAttribute.Value;
                    // The type is matched by substring: "xsi:CallReceivedEvent" gives Inbound,
                    // "xsi:CallOriginatedEvent" gives Outbound, and any other type falls to
                    // Unknown below.
                    if (typeValue.Contains("CallReceivedEvent"))
                    {
                        return Entities.CallCenter.Classes.CallDirection.Inbound;
                    }
                    if (typeValue.Contains("OriginatedEvent"))
                    {
                        return Entities.CallCenter.Classes.CallDirection.Outbound;
                    }

                }
                return Entities.CallCenter.Classes.CallDirection.Unknown;
            }
        }

        /// <summary>
        /// Returns null as soon as eventData or call is absent; otherwise it returns the
        /// remoteParty child, which may itself be null.
        /// </summary>
        public XElement RemotePartyElement
        {
            get
            {
                var eventDataElement = _rootNode.Element(_xsiNamespace + "eventData");
                if (eventDataElement == null) return null;
                var callElement = eventDataElement.Element(_xsiNamespace + "call");
                if (callElement == null) return null;
                return callElement.Element(_xsiNamespace + "remoteParty");
            }
        }

        public string PhoneNumber
        {
            get
            {
                var element = RemotePartyElement.Element(_xsiNamespace + "address");
                if (element == null)
                    return string.Empty;
                // Strips the scheme and plus sign: "tel:+15551234567" becomes "15551234567".
                return element.Value.Replace("tel:", "").Replace("+", "");
            }
        }

        public string CallerName
        {
            get
            {
                // An absent name element gives an empty string rather than null.
                var element = RemotePartyElement.Element(_xsiNamespace + "name");
                if (element == null)
                    return string.Empty;
                return element.Value;
            }
        }
    }
}

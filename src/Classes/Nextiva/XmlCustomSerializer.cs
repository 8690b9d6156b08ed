/*
 * Converts objects to and from XML text with XmlSerializer, writing through Utf8TextWriter so the
 * declaration names UTF-8.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CloudPhoneSystems.Classes.Nextiva
{
    public static class XmlCustomSerializer
    {
        public static T DeserializeData<T>(string serializedData) where T : class, new()
        {
            var serializer = new XmlSerializer(typeof(T));
            return serializer.Deserialize(new StringReader(serializedData)) as T;
        }
        
        public static string SerializeData<T>(T data)
        {
            using (var textWriter = new Utf8TextWriter())
            {
                // Uses the runtime type of data rather than T, so a derived object is written with
                // its own members.
                var serializer = new XmlSerializer(data.GetType());
                // The XmlWriter is disposed before ToString so its buffered output reaches the
                // text writer.
                using (XmlWriter xmlWriter = XmlWriter.Create(textWriter))
                {
                    serializer.Serialize(xmlWriter, data);
                }
                return textWriter.ToString();
            }
        }
    }
}

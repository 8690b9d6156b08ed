/*
 * A StringWriter that reports UTF-8, so an XmlWriter over it declares utf-8 rather than utf-16.
 */
using System.IO;
using System.Text;

namespace CloudPhoneSystems.Classes.Nextiva
{
    public class Utf8TextWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}

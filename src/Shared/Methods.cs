using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace Entities
{
    public static class Methods
    {
        /// <summary>
        /// The number's digits only, for example "(555) 010-7788" yields "5550107788".
        /// </summary>
        public static string RemovePhoneFormatting(string phoneNumber)
        {
            return new string(phoneNumber.Where(char.IsDigit).ToArray());
        }
    }
}

namespace Entities.Classes
{
    public static class XmlNodeExtensions
    {
        /// <summary>
        /// First child element with that name, or null.
        /// </summary>
        public static XmlNode GetChildByName(this XmlNode node, string name)
        {
            return node.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.Name == name);
        }
    }
}

namespace Common
{
    public static class Methods
    {
        /// <summary>
        /// Runs the method on the control's UI thread.
        /// </summary>
        public static void InvokeMethod(MethodInvoker method, Control control)
        {
            if (control.InvokeRequired)
                control.BeginInvoke(method);
            else
                method();
        }
    }
}

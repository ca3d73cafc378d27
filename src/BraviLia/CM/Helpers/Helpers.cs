using System.Linq;
using System.Xml;

namespace BraviLia.CM.Helpers
{
    public static class Helpers
    {
        public static int CountTrue(bool[] values) => values.Count(v => v);
    }

    public static class XmlHelper
    {
        /// <summary>
        /// Returns null when the node or the attribute is missing.
        /// </summary>
        public static string GetAttributeValue(XmlDocument xmlDocument, string xpath, string attributeName)
        {
            return xmlDocument.SelectSingleNode(xpath)?.Attributes?[attributeName]?.Value;
        }
    }
}

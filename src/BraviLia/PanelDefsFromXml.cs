/*
 * Plain data holder with public fields for an XmlDocument, a list of PanelDef entries and three
 * path strings that start out empty.
 */
using System.Collections.Generic;
using System.Xml;
using SignsCommon;

namespace BraviLia
{
    public class PanelDefsFromXml
    {
        public XmlDocument Doc;
        public List<PanelDef> panelDefs;
        public string DocPath = string.Empty;
        public string DocFolder = string.Empty;
        public string DefaultsPath = string.Empty;
    }
}

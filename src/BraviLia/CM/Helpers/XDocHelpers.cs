/*
 * Loads an XML file into an XDocument and takes its root element, returning null instead of
 * throwing on failure and showing an error box only when the caller asks for one.
 */
using System.Xml.Linq;
using System.Windows;

namespace BraviLia.CM.Helpers
{
    public static class XDocHelpers
    {
        public static XDocument LoadXDocument(string path, bool showMessageBox = false)
        {
            XDocument xdoc = null;
            // Any exception from the load (missing file, unreadable path, malformed XML) ends in
            // the catch, so callers only need to test for null.
            try
            {
                xdoc = XDocument.Load(path);
            }
            catch
            {
                if (showMessageBox) MessageBox.Show("Failed to load \"" + path + "\".", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            return xdoc;
        }
        public static XElement SetSettingsXE(XDocument xdocument, bool showMessageBox = false)
        {
            // A null document from LoadXDocument passes through as null with no message box.
            if (xdocument == null) return null;
            XElement settings = xdocument.Root;
            if (settings == null)
            {
                if (showMessageBox) MessageBox.Show("Failed to load \".xml file\".", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            return settings;
        }
    }
}

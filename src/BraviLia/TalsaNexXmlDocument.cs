/*
 * Loads TalsaNex.xml from the application folder into an XmlDocument and checks that its root
 * element is ApplicationSettings. The document object exists from construction, so call
 * LoadTalsaNexXmlDocument before IsValidTalsaNexXmlDocument.
 */
using System;
using System.Xml;
using APP.TalsaNex;

namespace BraviLia
{
    public class TalsaNexXmlDocument
    {

        public XmlDocument TalsaNexXmlDoc { get; set; }
        public string TalsaNexXmlDocPath
        {
            get
            {
                // Reading the path sets ApplicationFolders.AssemblyLocation to this assembly's
                // location before AppExecutable is read, so every call changes that shared value.
                ApplicationFolders.AssemblyLocation = this.GetType().Assembly.Location;
                return ApplicationFolders.AppExecutable + @"\TalsaNex.xml";
            }
        }
        public bool IsTalsaNexXmlDocLoaded()
        {
            // Tests only for null. The constructor assigns a document, so this is true even before
            // any load.
            if (TalsaNexXmlDoc == null)
            {
                return false;
            }

            return true;
        }
        public bool IsDocPathFound()
        {
            return System.IO.File.Exists(TalsaNexXmlDocPath);
        }

        public bool IsValidTalsaNexXmlDocument()
        {
            // An unloaded document has no root element, so this returns false rather than
            // throwing.
            if (TalsaNexXmlDoc.SelectSingleNode("/ApplicationSettings") == null)
                return false;

            return true;
        }

        public TalsaNexXmlDocument()
        {
            TalsaNexXmlDoc = new System.Xml.XmlDocument();
        }

        public bool LoadTalsaNexXmlDocument()
        {
            try
            {
                TalsaNexXmlDoc.Load(TalsaNexXmlDocPath);
                return true;
            }
            catch (XmlException e)
            {
                // Catch clauses are tried in order, so ArgumentNullException and
                // PathTooLongException must stay before their base types ArgumentException and
                // IOException. IOException also covers a missing file. Any other exception type
                // propagates to the caller.
                Console.WriteLine("XmlException: " + e.Message);
            }
            catch (ArgumentNullException e)
            {
                Console.WriteLine("ArgumentNullException: " + e.Message);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("ArgumentException: " + e.Message);
            }
            catch (System.IO.PathTooLongException e)
            {
                Console.WriteLine("PathTooLongException: " + e.Message);
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine("IOException: " + e.Message);
            }
            catch (System.UnauthorizedAccessException e)
            {
                Console.WriteLine("UnauthorizedAccessException: " + e.Message);
            }
            catch (System.NotSupportedException e)
            {
                Console.WriteLine("NotSupportedException: " + e.Message);
            }
            catch (System.Security.SecurityException e)
            {
                Console.WriteLine("SecurityException: " + e.Message);
            }

            return false;
        }
    }
}

using System;
using System.Xml;
using BraviLia;

namespace SignsCommon
{
    /// <summary>
    /// Wraps the settings XmlDocument and where it lives; the document is created empty in the
    /// constructor, so it is never null unless a caller sets it so.
    /// </summary>
    public class TalsaNexXmlDocument
    {
        /// <summary>
        /// Gets or Sets the TalsaNexXmlDoc file which is an instance of XmlDocument
        /// </summary>
        public XmlDocument TalsaNexXmlDoc { get; set; }

        /// <summary>
        /// Gets Peltelin.SignsXmlDoc path - read-only
        /// </summary>
        public string TalsaNexXmlDocPath
        {
            get 
            {
                // The executable folder is derived from this assembly's location, so it is set on
                // every read before AppExecutable is used.
                ApplicationFolders.AssemblyLocation = GetType().Assembly.Location;
                return ApplicationFolders.AppExecutable + "\\TalsaNex.xml";
            }
        }

        /// <summary>
        /// Determines if TalsaNexXmlDoc has been loaded
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsTalsaNexXmlDocLoaded()
        {
            // Only a null check; an empty XmlDocument that failed to load still counts as loaded.
            if (TalsaNexXmlDoc == null) return false; // not loaded
            return true;
        }
    
        /// <summary>
        /// Determines if the TalsaNex.xml file is found at ApplicationFolders.AppExecutable + "\\TalsaNex.xml"
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsDocPathFound()
        {
            return System.IO.File.Exists(TalsaNexXmlDocPath);
        }

        /// <summary>
        /// Determines if the file contains the root node of the document (/ApplicationSettings) as required
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsValidTalsaNexXmlDocument()
        {
            // Throws if TalsaNexXmlDoc is null; call after a successful load.
            XmlNode rootNode = TalsaNexXmlDoc.SelectSingleNode("/ApplicationSettings");
            if (rootNode == null) return false; // invalid file - missing root object
            return true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public TalsaNexXmlDocument()
        {
            TalsaNexXmlDoc = new XmlDocument();
        }

        /// <summary>
        /// Loads the TalsaNex.xml document for access via the class
        /// </summary>
        /// <returns>bool, indicating success or failure</returns>
        public bool LoadTalsaNexXmlDocument()
        {
            // load the TalsaNex.xml.
            try { TalsaNexXmlDoc.Load(TalsaNexXmlDocPath); return true; }
            catch (System.Xml.XmlException xmlex)
            {
                // Every failure is only written to the console and reported as false, so callers
                // must check the result.
                Console.WriteLine("XmlException: " + xmlex.Message);
            }
            catch (ArgumentNullException argNullEx)
            {
                Console.WriteLine("ArgumentNullException: " + argNullEx.Message);
            }
            catch (ArgumentException argEx)
            {
                Console.WriteLine("ArgumentException: " + argEx.Message);
            }
            catch (System.IO.PathTooLongException pathTooLongEx)
            {
                Console.WriteLine("PathTooLongException: " + pathTooLongEx.Message);
            }
            catch (System.IO.IOException ioEx)
            {
                Console.WriteLine("IOException: " + ioEx.Message);
            }
            catch (UnauthorizedAccessException unAuthAccEx)
            {
                Console.WriteLine("UnauthorizedAccessException: " + unAuthAccEx.Message);
            }
            catch (NotSupportedException notSuppEx)
            {
                Console.WriteLine("NotSupportedException: " + notSuppEx.Message);
            }
            catch (System.Security.SecurityException secEx)
            {
                Console.WriteLine("SecurityException: " + secEx.Message);
            }
            // Reached only after one of the caught exceptions; any other exception type
            // propagates.
            return false;
        }
    }
}

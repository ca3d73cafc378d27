/*
 * Locates and loads two XML databases into shared static state: the pay item database goes into
 * the private pid field, and the AEC merge database goes into SignsApp.aecdb. Both loaders try a
 * configuration variable first, then the path saved in user settings, then a folder under the
 * organization path, and finally a file dialog, recording the chosen path in settings. Once pid is
 * loaded, InitializeCategories flattens its category tree into masterListOfCategories, which the
 * lookup helpers scan. GetUnitOfMeasureFromAECMerge reads units from the merge database and falls
 * back to "EA".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;
using Bentley.ECObjects.Schema;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using BraviLia;
using Bentley.DgnPlatformNET.DgnEC;
using System.IO;
using System.Xml;
using Common.AECObjects;
using Properties = BraviLia.Properties;

namespace Common
{
    /// <summary>
    /// Receives the angle in degrees, rounded to three decimals, that RotationAngle computes from
    /// two picked points.
    /// </summary>
    public delegate void RotationAngleSelected(double angle);

    public class PayItemDBUtility
    {                
        /// <summary>
        /// Flat pre-order list of every category in the pay item database. InitializeCategories
        /// fills it once, and this class never clears it, so it keeps the first database's
        /// categories even after SetActivePID loads another.
        /// </summary>
        public static List<Category> masterListOfCategories = new List<Category>();
        /// <summary>
        /// The most recently deserialized pay item database. Only SetActivePID assigns it, so it is
        /// null until that method succeeds.
        /// </summary>
        private static PayitemDatabase pid { get; set; }
       
        /// <summary>
        /// Loads the AEC merge database, then builds the category list from pid. pid must already
        /// hold a database (see InitializePayItemDatabase), because InitializeCategories
        /// dereferences it.
        /// </summary>
        public static void InitializeControls()
        {
            // Initialize AEC Merge db for unit of measures
            InitializeAECMergeDatabase();

            // Initialize list of Categories
            InitializeCategories();
        }

        /// <summary>
        /// Returns the loaded database, or null when every location fails and the browse is
        /// cancelled or yields a missing file. Order: PELTELIN_STANDARDSDATA, the saved setting,
        /// the organization StandardsData folder, then a dialog.
        /// </summary>
        public static PayitemDatabase InitializePayItemDatabase()
        {
            //default location is path referenced in user settings
            string pwItemDBLoc = Properties.Settings.Default.userPayItemDatabaseLocation;

            // When the variable is defined, its folder wins outright. The file's existence is not
            // checked, so a missing payitemdb.xml makes SetActivePID throw. The setting is
            // assigned without calling Save here.
            if (ConfigurationManager.IsVariableDefined("PELTELIN_STANDARDSDATA"))
            {
                //hand jam the path to the per user settings.
                string standardsData = ConfigurationManager.GetVariable("PELTELIN_STANDARDSDATA");
                Properties.Settings.Default.userPayItemDatabaseLocation = Path.Combine(standardsData, @"payitemdb.xml");
              
                return SetActivePID(Properties.Settings.Default.userPayItemDatabaseLocation);
            }

            if (File.Exists(pwItemDBLoc)) //good. no more work. 
            {
                return SetActivePID(pwItemDBLoc);
            }

            // The saved path no longer exists, so it is cleared and persisted before the other
            // locations are tried; if they all fail, the setting stays empty.
            Properties.Settings.Default.userPayItemDatabaseLocation = String.Empty;
            Properties.Settings.Default.Save();

            // Builds the organization folder returned by OrganizationUtility plus
            // PELTELIN\StandardsData\payitemdb.xml.
            pwItemDBLoc = Path.Combine(OrganizationUtility.PELTELINOrganization(),
                       @"PELTELIN\StandardsData\payitemdb.xml");
            if (File.Exists(pwItemDBLoc))
            {
                Properties.Settings.Default.userPayItemDatabaseLocation = pwItemDBLoc;
                Properties.Settings.Default.Save();
                return SetActivePID(pwItemDBLoc);                
            }

            // else, cannot use project wise lookup. Set default to selected file dialog
            if (!File.Exists(pwItemDBLoc))
            {
                // BrowseForDbPath returns an empty string on cancel, which File.Exists rejects, so
                // a cancel returns null without touching settings.
                pwItemDBLoc = BrowseForDbPath("Payitem Database");
                if (!File.Exists(pwItemDBLoc)) return null;
            }

            Properties.Settings.Default.userPayItemDatabaseLocation = pwItemDBLoc;
            Properties.Settings.Default.Save();

            return SetActivePID(pwItemDBLoc);
        }

        /// <summary>
        /// Deserializes the whole file and replaces pid, discarding any earlier database. File or
        /// XML errors propagate to the caller; because the assignment follows Deserialize, the
        /// previous pid stays in place on failure.
        /// </summary>
        public static PayitemDatabase SetActivePID(string fullPath)
        {
            // lets rebuild engineering-side payitemdb
            using (TextReader txtReader = new StreamReader(fullPath))
            {
                XmlSerializer xmls = new XmlSerializer(typeof(PayitemDatabase));
                pid = (PayitemDatabase)xmls.Deserialize(txtReader);
                return pid;
            }
        }

        /// <summary>
        /// Shows a modal single-file dialog filtered to XML. Returns the chosen path, or an empty
        /// string when the result is anything other than OK.
        /// </summary>
        public static string BrowseForDbPath(string title)
        {
            // Show the dialog and get result.
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Xml file (*.xml)|*.xml|All files (*.*)|*.*";
            dlg.Multiselect = false;
            dlg.Title = title;

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                return dlg.FileName;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only a call made while the list is empty walks the tree; later calls do nothing, even if
        /// pid has since been replaced.
        /// </summary>
        private static void InitializeCategories()
        {
            if (masterListOfCategories.Count == 0)
                GetCategories(pid.Categories);
        }

        /// <summary>
        /// Returns the first category, in masterListOfCategories order, that contains a pay item
        /// whose Block equals cellName and whose Description equals memberDisplay (case-sensitive,
        /// ordinal), or null. Nested categories are in the list, so a parent is tested before its
        /// children. A null memberDisplay throws from the regex match.
        /// </summary>
        private static Category FindCategoryFromBlockMemberDisplay(string memberDisplay, string cellName)
        {
            string pinumber = PiNumberFromMemberDisplay(memberDisplay);
            foreach (Common.Category c in masterListOfCategories)
            {               
                foreach (Common.PayItem pi in c.PayItems)
                {
                    if (string.Equals(pi.attributes.Block, cellName))
                    {
                        if (string.Equals(pi.attributes.Description, memberDisplay))
                        {
                            return c;
                        }                        
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the same Block and Description test as FindCategoryFromBlockMemberDisplay, but
        /// only to the given category's direct PayItems. A null category or no match returns null.
        /// </summary>
        private static Common.PayItem FindPayItemFromCellNameAndCategory(Common.Category cat, string cellName, string memberDisplay)
        {
            if (cat == null)
                return null;

            foreach (Common.PayItem item in cat.PayItems)
            {
                if (string.Equals(item.attributes.Block, cellName) && string.Equals(item.attributes.Description, memberDisplay))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the text inside the last parenthesized group. RightToLeft starts the search at
        /// the end, and the lazy .*? stops at the nearest '(' to the left. Example: "Post (A)
        /// (B12)" gives "B12". With no parentheses, the failed match yields an empty string.
        /// </summary>
        private static string PiNumberFromMemberDisplay(string description)
        {
            Regex re = new Regex(@"\((.*?)\)", RegexOptions.RightToLeft);
            return re.Match(description).Groups[1].Value;
        }

        // We need to find out if the Item has an actual Id. This checks
        // to make sure we can pull information on this item from the database
        private static bool PIEqualsCellName(Common.PayItem pi, string cellname)
        {
            // True only when Block is non-blank and equals cellname exactly (case-sensitive). A
            // null or whitespace Block always gives false, even against a blank cellname.
            if (string.IsNullOrWhiteSpace(pi.attributes.Block))
                return false;

            if (pi.attributes.Block.Equals(cellname))            
                return true;
            
            return false;                    
        }

        private static bool PIMatchSelectedCombo(Common.PayItem pi, string pinumber)
        {
            // Blank Ids never match, so an empty pinumber from PiNumberFromMemberDisplay matches
            // no pay item; otherwise the comparison is exact and case-sensitive.
            if (string.IsNullOrWhiteSpace(pi.attributes.Id))
                return false;

            if (pi.attributes.Id.Equals(pinumber))
                return true;

            return false;
        }



        // This is recursive, but, only has to get called Once.
        // Eventually all PayItems get looped through building up a master Category List
        // Then all future calls will make use of this master list
        private static void GetCategories(List<Category> cats)
        {
            // Depth-first and pre-order: each category is added before its subcategories, so a
            // tree A{B, C{D}} becomes A, B, C, D.
            foreach (Common.Category cat in cats)
            {
                masterListOfCategories.Add(cat);
                GetCategories(cat.Categories);
            }
        }

        /// <summary>
        /// Finds the first merge pay item whose PayItemID.ID equals payitemnumber (ordinal ==) and
        /// returns its units attribute. A missing item returns "EA", and so does any exception,
        /// such as an unloaded aecdb or an item without PayItemID or UnitOfMeasure. An item whose
        /// UnitOfMeasure lacks the units attribute returns null instead.
        /// </summary>
        public static string GetUnitOfMeasureFromAECMerge(string payitemnumber)
        {
            try
            {                
                Common.AECObjects.PayItem payItem = SignsApp.aecdb.payItems.FirstOrDefault(pitem => pitem.payItemID.ID == payitemnumber);

                if (payItem == null)
                    return "EA";

                return payItem.unitOfMeasure.units;
            }
            catch (Exception)
            {
                return "EA";
            }
            
        }

        /// <summary>
        /// Uses the same lookup order as InitializePayItemDatabase, but for AECMERGE.XML, and loads
        /// into SignsApp.aecdb. Every path returns true, including a cancelled browse that loads
        /// nothing.
        /// </summary>
        public static bool InitializeAECMergeDatabase()
        {

            // -- initialize local variables--
            string dbLocation = string.Empty;

            // -- Attempt ASSET MANAGER config variable--
            if (ConfigurationManager.IsVariableDefined("PELTELIN_ASSETMANAGER"))
            {
                // As with the pay item database, the variable's folder is used without an
                // existence check, so a missing AECMERGE.XML throws from SetActiveAECMergeDb.
                string aecMerge = ConfigurationManager.GetVariable("PELTELIN_ASSETMANAGER");
                Properties.Settings.Default.userAECMergeDatabaseLocation = Path.Combine(aecMerge, "AECMERGE.XML");
                SetActiveAECMergeDb(Properties.Settings.Default.userAECMergeDatabaseLocation);
                return true;
            }

            // -- Check local settings --
            dbLocation = Properties.Settings.Default.userAECMergeDatabaseLocation;
            if (File.Exists(dbLocation))
            {
                SetActiveAECMergeDb(dbLocation);
                return true;
            }

            // -- Reset current location --
            Properties.Settings.Default.userAECMergeDatabaseLocation = string.Empty;
            // Persisting the cleared value first means a failed search leaves the setting empty
            // rather than pointing at the missing file.
            Properties.Settings.Default.Save();

            dbLocation = Path.Combine(OrganizationUtility.PELTELINOrganization(), @"PELTELIN\Asset Manager\AECMERGE.XML");
            if (File.Exists(dbLocation))
            {
                Properties.Settings.Default.userAECMergeDatabaseLocation = dbLocation;
                Properties.Settings.Default.Save();
                SetActiveAECMergeDb(Properties.Settings.Default.userAECMergeDatabaseLocation);

                return true;
            }

            if (!File.Exists(dbLocation))
            {
                // A cancelled dialog returns empty text, which fails File.Exists. The method then
                // returns before any load or settings change, leaving aecdb as it was.
                dbLocation = BrowseForDbPath("AEC Merge Database");
                if (!File.Exists(dbLocation))
                {
                    return true;
                }
            }

            SetActiveAECMergeDb(dbLocation);
            Properties.Settings.Default.userAECMergeDatabaseLocation = dbLocation;
            Properties.Settings.Default.Save();
            return true;
        }

        /// <summary>
        /// Deserializes the file and replaces the shared SignsApp.aecdb. Errors propagate, and the
        /// previous value stays because the assignment follows Deserialize.
        /// </summary>
        private static void SetActiveAECMergeDb(string fullPath)
        {            
            using (TextReader txtReader = new StreamReader(fullPath))
            {
                XmlSerializer xmls = new XmlSerializer(typeof(AECMergeDatabase));
                BraviLia.SignsApp.aecdb = (AECMergeDatabase)xmls.Deserialize(txtReader);                
            }
        }

        /// <summary>
        /// Resolves dbFileName to a full path without loading it. A path under
        /// PELTELIN_STANDARDSDATA is returned unchecked, while the organization fallback is
        /// returned only if the file exists. An empty string means no location was found; a blank
        /// organization value is also logged.
        /// </summary>
        public static string GetDatabaseLocation(string dbFileName)
        {
            if (ConfigurationManager.IsVariableDefined("PELTELIN_STANDARDSDATA"))
            {
                return Path.Combine(ConfigurationManager.GetVariable("PELTELIN_STANDARDSDATA"), dbFileName);
            }

            // registry default method
            string peltelinOrganization = OrganizationUtility.PELTELINOrganization();
            if (String.IsNullOrWhiteSpace(peltelinOrganization))
            {
                LogUtility.LogTrace("Unable to find registry key,  PELTELIN_ORGANIZATION");
                return String.Empty;
            }

            var dblocation = Path.Combine(peltelinOrganization,
                                                       @"PELTELIN\StandardsData\" + dbFileName);
            if (File.Exists(dblocation) == false)
                return string.Empty;

            return dblocation;

        }
    }
}

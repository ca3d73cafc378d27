/*
 * Holds a lazily built singleton pay item catalogue deserialized from two XML files, the pay item
 * database and the mast arm database. The first file found becomes the instance. The subcategories
 * of the second file's Signalization category are then appended to the first file's Signalization
 * category. Every public lookup goes through the first top-level category whose title contains
 * "Signalization".
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System;
using System.Xml;

using Bentley.DgnPlatformNET;
using Common;
using Properties = BraviLia.Properties;



namespace Common
{
    [System.Serializable]
    [XmlRoot("PayitemDatabase")]
    public class PayitemDatabase
    {
        /// <summary>
        /// Stays null when neither database file exists. Each later read of Instance then runs the
        /// whole initialization again.
        /// </summary>
        private static PayitemDatabase _instance;

        [XmlElement("Category")]
        public List<Category> Categories
        {
            get;
            set;
        }

        private protected PayitemDatabase() { }

        private static void InitializeInstance()
        {
            // Both locations are cleared and saved, then resolved fresh through
            // GetDatabaseLocation and saved again. Each initialization therefore re-resolves the
            // files rather than reusing stored paths.
            Properties.Settings.Default.userPayItemDatabaseLocation = string.Empty;
            Properties.Settings.Default.userMastArmDatabaseLocation = string.Empty;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.userPayItemDatabaseLocation = PayItemDBUtility.GetDatabaseLocation("payitemdb.xml");
            Properties.Settings.Default.userMastArmDatabaseLocation = PayItemDBUtility.GetDatabaseLocation("MastArmsDB.xml");
            Properties.Settings.Default.Save();
            // The order matters: payitemdb.xml is read first and becomes the instance when it
            // exists. If only the mast arm file exists, that file becomes the instance instead.
            ReadInstance(Properties.Settings.Default.userPayItemDatabaseLocation);
            ReadInstance(Properties.Settings.Default.userMastArmDatabaseLocation);
        }
        
        private static void ReadInstance(string fullPath)
        {
            if (!File.Exists(fullPath)) // check it exist or not, before set it
            {
                return;
            }

            using (TextReader stream = new StreamReader(fullPath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(PayitemDatabase));
                PayitemDatabase database = (PayitemDatabase)serializer.Deserialize(stream);
                if (_instance == null)
                {
                    _instance = database;
                }
                else
                {
                    // Merging needs a Signalization category in both files. Otherwise
                    // GetSignalization returns null and the NullReferenceException escapes to the
                    // caller of Instance, since nothing here catches it.
                    _instance.GetSignalization().Categories.AddRange(database.GetSignalization().Categories);
                }
            }
        }

        public static PayitemDatabase Instance
        {
            get
            {
                if (_instance == null)
                {
                    InitializeInstance();

                }
                return _instance;
            }
        }

        private Category GetSignalization()
        {
            // string.Contains is an ordinal, case-sensitive match, so a title like "Traffic
            // Signalization" qualifies. The result is null when no category matches, and callers
            // then throw.
            return Categories.Find(x => x.Title.Contains("Signalization"));
        }

        public List<Category> GetCategories()
        {
            return GetSignalization().Categories;
        }

        /// <summary>
        /// For example, filter "Poles" picks the first Signalization subcategory whose title
        /// contains "Poles" and returns that subcategory's children. No match gives an empty list.
        /// </summary>
        private List<Category> GetCategories(string filter)
        {
            Category result = GetCategories().Find(x => x.Title.Contains(filter));
            if (result == null)
            {
                return new List<Category>();
            }
            return result.Categories;
        }

        private List<PayItem> GetPayItems(string filter)
        {
            Category result = GetSignalization().Categories.Find(x => x.Title.Contains(filter));
            if (result == null)
            {
                return new List<PayItem>();
            }
            return result.PayItems;
        }

    } // end of PayitemDatabase class
} // end of namespace Common

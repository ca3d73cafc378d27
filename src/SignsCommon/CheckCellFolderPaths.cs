/*
 * Compares the configured panel, post and guide-sign cell library settings with default locations
 * under a workspace folder two levels above the application folder. The static constructor fixes
 * that workspace path once, before any member is used. The class also reads and writes the
 * updateCellPaths flag in SettingsDefault.xml and lists the post cell names from that file that
 * exist in the configured post cell library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml;

using BraviLia.SignsCell;
using Bentley.Interop.MicroStationDGN;
using BraviLia;

namespace SignsCommon
{
    /// <summary>
    /// This file is to see if the new install has a path to our cells.
    /// It tells whether the configured cell paths are still the default ones.
    /// </summary>
    public static class CheckCellFolderPaths
    {

        // set in the static constructor
        private static string workspacepath { get; set; }

        /// <summary>
        /// SettingsDefault.xml is expected directly in the application executable folder.
        /// </summary>
        public static string SettingsDefaultLocation => $@"{ApplicationFolders.AppExecutable}\SettingsDefault.xml";

        /// <summary>
        /// If AppExecutable is C:\W\APPS\TalsaNex, workspacepath is C:\W, so this gives
        /// C:\W\APPS\TalsaNex\ and the panel path is C:\W\Cell\.
        /// </summary>
        public static string ExpectedBrowsePath => $@"{workspacepath}\APPS\TalsaNex\";
        public static string ExpectedPanelPath => $@"{workspacepath}\Cell\";
        public static string ExpectedPostPath => $@"{workspacepath}\Cell\PavementMarkings.cel";
        public static string ExpectedGuideSignsPath => $@"{workspacepath}\Cell\mutcd.cel";

        /// <summary>
        /// Defaults to true when the file is missing or cannot be read, has no root, or lacks
        /// updateCellPaths; otherwise true only when the element text is "true" in any case.
        /// </summary>
        public static bool GetUpdateCellPathsValue
        {
            get
            {
                if (!File.Exists(SettingsDefaultLocation)) return true;
                try
                {
                    XDocument xml = XDocument.Load(SettingsDefaultLocation);
                    if (xml == null) return true;
                    XElement settingsRootElement = xml.Root;
                    if (settingsRootElement == null) return true;
                    if (settingsRootElement.Element("updateCellPaths") != null)
                        return (settingsRootElement.Element("updateCellPaths").Value.ToLower() == "true") ? true : false;

                }
                catch (Exception e)
                {
                    Common.LogUtility.LogEx(e);
                }
                return true;
            }
        }
        /// <summary>
        /// Writes the current updateCellPaths setting only into an element that already exists; if
        /// the file or the element is missing, nothing is created or saved.
        /// </summary>
        public static void SaveUpdateCellPathsValue()
        {
            if (!File.Exists(SettingsDefaultLocation)) return;
            try
            {
                XDocument xml = XDocument.Load(SettingsDefaultLocation);
                if (xml == null) return;
                XElement settingsRootElement = xml.Root;
                if (settingsRootElement == null) return;

                if (settingsRootElement.Element("updateCellPaths") != null)
                {
                    settingsRootElement.SetElementValue("updateCellPaths", BraviLia.Properties.Settings.Default.updateCellPaths.ToString());
                    xml.Save(SettingsDefaultLocation);
                }
            }
            catch (Exception e)
            {
                Common.LogUtility.LogEx(e);
            }
        }




        /// <summary>
        /// Trimmed, case-insensitive comparison with the expected path; a null setting throws,
        /// since this getter has no exception handling.
        /// </summary>
        public static bool IsCustomGuidePathDefault
        {
            get
            {
                string pathCleaned = BraviLia.Properties.Settings.Default.userCustomGuide;
                if (pathCleaned.Trim().ToLower().Equals(ExpectedGuideSignsPath.Trim().ToLower())) return true;
                return false;
            }
        }

        public static bool IsPostBlockPathDefault
        {
            get
            {
                string pathCleaned = BraviLia.Properties.Settings.Default.userPostBlockLib;
                if (pathCleaned.Trim().ToLower().Equals(ExpectedPostPath.Trim().ToLower())) return true;
                return false;
            }
        }

        /// <summary>
        /// The trailing separator counts in this comparison, so a setting of C:\W\Cell without the
        /// final backslash does not match the default.
        /// </summary>
        public static bool IsPanelBlockPathDefault
        {
            get
            {
                string pathCleaned = BraviLia.Properties.Settings.Default.userPanelBlockFolder;
                if (pathCleaned.Trim().ToLower().Equals(ExpectedPanelPath.Trim().ToLower())) return true;
                return false;
            }
        }

        static CheckCellFolderPaths()
        {
            // Set our location that will be determined after our DLL gets loaded...
            // Location of our assembly
            ApplicationFolders.AssemblyLocation = typeof(CheckCellFolderPaths).Assembly.Location;

            // workspace path is two directories above the application folder
            workspacepath = Directory.GetParent(Directory.GetParent(ApplicationFolders.AppExecutable).FullName).FullName;


        }

        /// <summary>
        /// Attaches the post block library before enumerating its cells; returns an empty list
        /// without touching MicroStation when the setting is blank or the file is missing.
        /// </summary>
        private static List<string> GetAllCellNames()
        {
            List<string> results = new List<string>();
            if (string.IsNullOrWhiteSpace(BraviLia.Properties.Settings.Default.userPostBlockLib)) return results;
            if (!File.Exists(BraviLia.Properties.Settings.Default.userPostBlockLib)) return results;
            BraviLia.SignsApp.microstation.AttachCellLibrary(BraviLia.Properties.Settings.Default.userPostBlockLib, MsdConversionMode.msdConversionModeNone);
            CellInformationEnumerator enumerator = BraviLia.SignsApp.microstation.GetCellInformationEnumerator(true, false);
            while (enumerator.MoveNext())
            {
                results.Add(enumerator.Current.Name);
            }

            return results;
        }


        /// <summary>
        /// Keeps XML order and keeps only names found, case-sensitively, in the post library, which
        /// is attached only when at least one name is listed; XML load errors are not caught and
        /// reach the caller.
        /// </summary>
        public static List<string> GetPostCellNamesFromXml()
            {
            List<string> results = new List<string>();
            if (!File.Exists(SettingsDefaultLocation)) return results;
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(SettingsDefaultLocation);
            XmlNodeList postCellNodes = xDoc.SelectNodes("Settings/postCells/name");
            if (postCellNodes.Count == 0) return results;
            List<String> validPostCells = GetAllCellNames();
            foreach (XmlNode node in postCellNodes)
            {
                String name = node.InnerText;
                if (validPostCells.Contains(name))
                    results.Add(name);
            }

            return results;
        }

    }
}
